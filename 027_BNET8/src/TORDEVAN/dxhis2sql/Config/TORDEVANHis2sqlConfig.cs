/*
 * Defines the JSON shape and the converted runtime objects for the dxhis2sql driver configuration:
 * a top-level JSON with a list of tasks, the task JSON, CSV-backed data rows, and the matching
 * config and task classes. Default builds a starter JSON with one enabled task whose data points
 * at a CSV file. The TORDEVANHis2sqlConfig constructor hands the JSON to its base class and, when
 * the JSON has no tasks, appends a task built from the same values Default uses. The task
 * constructor copies url, role, type and legacy from the task JSON after base construction. The
 * Create overrides build new instances from dynamic sources, so generic base-class code can
 * produce these types.
 */
using TORDEVAN;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using static TORDEVAN.BaseConfigMeta;
using bsonum = System.UInt32;

namespace dxhis2sql
{
    /// <summary>
    /// TORDEVAN his2sql設定ファイル用Json
    /// </summary>
    public class TORDEVANHis2sqlConfigJson : DriverConfigJson<TORDEVANHis2sqlConfigTaskJson>
    {
        /// <summary>
        /// Returns a new object on each call, with servers taken from Common.GetServers(), module
        /// id "my" and meta name "dxhis2sql".
        /// </summary>
        public static TORDEVANHis2sqlConfigJson Default()
        {
            var json = new TORDEVANHis2sqlConfigJson()
            {
                servers = Common.GetServers(),
                id = "my",
                update = new List<string>() { "1000" },
                meta = new BaseConfigMeta()
                {
                    name = "dxhis2sql"
                },
                task = new List<TORDEVANHis2sqlConfigTaskJson>()
                {
                    new TORDEVANHis2sqlConfigTaskJson()
                    {
                        // This task repeats the fallback task that the TORDEVANHis2sqlConfig
                        // constructor adds, so both paths give the same single task with one
                        // "$csv" data row naming dxhis2sql.csv.
                        enable = true,
                        id = "his2sql",
                        url = "",
                        role = new List<string>(),
                        type = "",
                        trigger = new List<dynamic>{ "1000" },
                        data = new List<Dictionary<string, dynamic>>
                        {
                            new Dictionary<string, dynamic>()
                            {
                                { "$csv", "dxhis2sql.csv" }
                            }
                        }
                    }
                },
            };
            return json;
        }
    }
    /// <summary>
    /// TORDEVAN his2sql設定ファイル用task Json
    /// </summary>
    public class TORDEVANHis2sqlConfigTaskJson : DriverConfigTaskJson
    {
        /// <summary>
        /// role用プロパティ。
        /// The property "role".
        /// </summary>
        public dynamic role { get; set; }
        public string type { get; set; }
        public bool legacy { get; set; }
        /// <summary>
        /// With Newtonsoft.Json the parameterless constructor runs before the properties are set,
        /// so any field missing from the JSON keeps these values, for example id "his2sql" and
        /// legacy false.
        /// </summary>
        public TORDEVANHis2sqlConfigTaskJson()
        {
            id = "his2sql";
            readOnly = null;
            type = "";
            legacy = false;
        }
    }
    public class TORDEVANHis2sqlConfigDataCsv : BaseConfigDataCsv
    {
        public TORDEVANHis2sqlConfigDataCsv() { }
    }
    public class TORDEVANHis2sqlConfigData : BaseConfigData<TORDEVANHis2sqlConfigData>
    {
        public TORDEVANHis2sqlConfigData() { }
        /// <summary>
        /// The cast selects the base constructor overload that takes the CSV type.
        /// </summary>
        public TORDEVANHis2sqlConfigData(TORDEVANHis2sqlConfigDataCsv src) : base((BaseConfigDataCsv)src) { }
        public override TORDEVANHis2sqlConfigData Create(dynamic src, string moduleId = "", string taskId = "")
        {
            // Because src is dynamic, the constructor overload is chosen at runtime from the
            // actual type of src.
            return new TORDEVANHis2sqlConfigData(src);
        }
    }
    public class TORDEVANHis2sqlConfigTask : DriverConfigTask<TORDEVANHis2sqlConfigTask, TORDEVANHis2sqlConfigData, TORDEVANHis2sqlConfigDataCsv>, IDriverTask<TORDEVANHis2sqlConfigTask>
    {
        /// <summary>
        /// role用プロパティ。
        /// The property "role".
        /// </summary>
        public dynamic role { get; set; }
        public string type { get; set; }
        public bool legacy { get; set; }
        public TORDEVANHis2sqlConfigTask() : base() { }
        public TORDEVANHis2sqlConfigTask(
            TORDEVANHis2sqlConfigTaskJson src,
            string srcPath,
            string moduleId,
            ref List<StatusMessage> msg
            ) : base((DriverConfigTaskJson)src, srcPath, moduleId, ref msg)
        {
            // With a null src only the base constructor runs, so role and type stay null and
            // legacy stays false.
            if (src != null)
            {
                // A task converted from JSON is set writable here, while the task JSON constructor
                // leaves readOnly null.
                readOnly = false;
                url = src.url;
                role = src.role;
                type = src.type;
                legacy = src.legacy;
            }
        }
        public override TORDEVANHis2sqlConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<StatusMessage> msg)
        {
            return new TORDEVANHis2sqlConfigTask(src, srcPath, moduleId, ref msg);
        }
    }
    /// <summary>
    /// Jsonを変換したc#オブジェクト、Configオブジェクト
    /// </summary>
    public class TORDEVANHis2sqlConfig : DriverConfig<TORDEVANHis2sqlConfig, TORDEVANHis2sqlConfigTask, TORDEVANHis2sqlConfigTaskJson>
    {
        public TORDEVANHis2sqlConfig() { }
        public TORDEVANHis2sqlConfig(TORDEVANHis2sqlConfigJson src, string srcPath, ref List<StatusMessage> msg) : base((DriverConfigJson<TORDEVANHis2sqlConfigTaskJson>)src, srcPath, ref msg)
        {
            // The fallback task is added only when src exists but lists no tasks; a null src adds
            // nothing. The fallback passes this.id as its module id, which is the value left by
            // the base constructor.
            if (src != null && (src.task == null || src.task.Any() == false))
            {
                this.task.Add(
                    new TORDEVANHis2sqlConfigTask(
                        new TORDEVANHis2sqlConfigTaskJson()
                        {
                            enable = true,
                            id = "his2sql",
                            url = "",
                            role = new List<string>(),
                            type = "",
                            trigger = new List<dynamic>{ "1000" },
                            data = new List<Dictionary<string, dynamic>>
                            {
                                new Dictionary<string, dynamic>()
                                {
                                    { "$csv", "dxhis2sql.csv" }
                                }
                            }
                        },
                        srcPath,
                        this.id,
                        ref msg
                        )
                    );
            }
        }
        /// <summary>
        /// Like the task Create, this delegates to the constructor, with overload resolution on the
        /// dynamic src done at runtime.
        /// </summary>
        public override TORDEVANHis2sqlConfig Create(dynamic src, string srcPath, ref List<StatusMessage> msg)
        {
            return new TORDEVANHis2sqlConfig(src, srcPath, ref msg);
        }
    }
}
