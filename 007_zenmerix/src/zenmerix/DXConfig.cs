/*
 * Declares the configuration contracts as self-referencing generic interfaces. Data points, tasks
 * and whole configurations each expose a Create factory that builds the implementing type from an
 * untyped source object. The task and configuration factories also take the source path and a
 * by-reference StatusMessage list. IDriverTask and IDriverConfig extend these with driver members
 * such as url, trigger, tags, a write callback, an update trigger and a watchdog.
 */
using CsvHelper;
using CsvHelper.Configuration;
using Newtonsoft.Json;
using Quartz;
using System;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.IO.Compression;
using System.Xml.Serialization;

namespace TORDEVAN
{
	#region ConfigData

	/// <summary>
	/// The constraint DXData : IConfigData&lt;DXData&gt; lets Create return the concrete
	/// implementing type rather than the interface.
	/// </summary>
	public interface IConfigData<DXData> where DXData :  IConfigData<DXData>
	{
		bool enable { get; set; }
		string name { get; set; }
		string description { get; set; }
		string @default { get; set; }
		DXData Create(object src, string moduleId, string taskId);
	}
	#endregion

	#region ConfigTask

	public interface IConfigTask<DXTask> where DXTask : IConfigTask<DXTask>
	{
		bool enable { get; set; }
		string desc { get; set; }
		string id { get; set; }
		int watchdog { get; set; }
		List<string> csv { get; set; }
		List<string> dataList { get; set; }
		int index { get; set; }
		int configIndex { get; set; }
		string uniqueTaskId { get; set; }

		/// <summary>
		/// Besides the raw source, Create receives the source path and owning module id; msg is
		/// passed by ref, so an implementation may add to or replace the caller's list.
		/// </summary>
		DXTask Create(object src, string srcPath, string moduleId, ref List<StatusMessage> msg);
	}
	public interface IDriverTask<DXTask> : IConfigTask<DXTask> where DXTask : IConfigTask<DXTask>
	{
		string url { get; set; }
		Trigger triggerObj { get; set; }

		bool readOnly { get; set; }
		List<TagDef> tagList { get; set; }
		string @default { get; set; }
		string role { get; set; }
		Action<Dictionary<string, object>> writeBehaviour { get; set; }
	}
	#endregion

	#region Config

	public interface IConfig<DXConfig, DXTask> where DXConfig : IConfig<DXConfig, DXTask>
	{
		List<BaseConfigServer> servers { get; set; }
		HashSet<string> projects { get; set; }
		string id { get; set; }
		BaseConfigMeta meta { get; set; }
		List<DXTask> task { get; set; }
		bool IsDefault { get; set; }
		HashSet<string> customServers { get; set; }
		string path { get; set; }
		HashSet<string> csvList { get; set; }
		/// <summary>List of task ids . For duplicate detection in config - defined when creating config.. </summary>
		HashSet<string> taskIdList { get; set; }
		HashSet<string> uniqueTaskIdList { get; set; }

		DXConfig Create(object src, string srcPath, ref List<StatusMessage> msg);

	}
	public interface IDriverConfig<DXConfig, DXTask> : IConfig<DXConfig, DXTask> where DXConfig : IConfig<DXConfig, DXTask>
	{
		Trigger update { get; set; }
		int watchdog { get; set; }
		
	}

	#endregion
}
