/*
 * Defines the historian query module's configuration: JSON-shaped classes matching the settings
 * file, and runtime classes built from them through the generic base config types. QueryConfig
 * holds QueryConfigTask objects built from QueryConfigTaskJson entries. Each task copies buffer
 * and rotation, creates its own file-request queue and count map, and puts a default role at the
 * front of its data list. If the JSON has no task list, QueryConfig adds one default task.
 * FileBatch is the unit queued on a task's fileRequests.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Transactions;
using System.Numerics;
using System.Dynamic;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;

using TORDEVAN;
using TORDEVAN.DXHist;

namespace dxhisque
{
    #region BaseConfigJson Classes
    public class QueryConfigJson : BaseConfigJson<QueryConfigTaskJson>
    {
        /// <summary>
        /// Returns a sample configuration with one task, "query", that uses trigger "500", an empty
        /// url and a single CSV data entry.
        /// </summary>
        public static QueryConfigJson Default()
        {
            return new QueryConfigJson
            {
                id = "query1",
                meta = new BaseConfigMeta
                {
                    name = "dxhisque"
                },
                task = new List<QueryConfigTaskJson>()
                {
                    new QueryConfigTaskJson()
                    {
                        // Each data entry is a dictionary; here the "$csv" key names the CSV file
                        // "dxhisque.csv".
                        data = new List<Dictionary<string, object>>(){
                            new Dictionary<string, object>(){{"$csv", "dxhisque.csv"}}
                        },
                        url = "",
                        trigger = new List<string>(){"500"},
                        id = "query"
                    }
                }
            };
        }
    }
    #endregion BaseConfigJson Classes

    #region ConfigTaskJson Classes
    public class QueryConfigTaskJson : HistorianConfigTaskJson
    {
        public int buffer { get; set; }
        public bool rotation { get; set; }
        public QueryConfigTaskJson()
        {
            // buffer is 90 unless the source sets it, and rotation stays false.
            buffer = 90;
        }
    }
    #endregion Config Classes

    #region ConfigDataCsv Classes
    public class QueryConfigData : BaseConfigData<QueryConfigData>
    {
        public QueryConfigData() { }
        public QueryConfigData(BaseConfigDataCsv src) : base(src) { }

        /// <summary>
        /// moduleId and taskId are ignored; the dynamic source binds at runtime to the constructor
        /// taking BaseConfigDataCsv.
        /// </summary>
        public override QueryConfigData Create(dynamic src, string moduleId, string taskId)
        {
            return new QueryConfigData(src);
        }
    }
    #endregion ConfigDataCsv Classes

    public class QueryConfigTask : HistorianConfigTask<QueryConfigTask, QueryConfigData, BaseConfigDataCsv>
    {
        public int buffer { get; set; }
        public bool rotation { get; set; }
        /// <summary>
        /// A ConcurrentQueue, so batches can be enqueued and dequeued from different threads
        /// without extra locking.
        /// </summary>
        public ConcurrentQueue<FileBatch> fileRequests { get; set; }

        public Dictionary<string, long> datacountInfo { get; set; }
        public AlarmIdMessageStore alarmIdMessageStore { get; set; }

        #region Public
        public QueryConfigTask() { }
        public QueryConfigTask(QueryConfigTaskJson src, string configPath, string moduleId, ref List<StatusMessage> msg) : base(src, configPath, moduleId, ref msg)
        {
            // With a null src the base constructor still runs, but fileRequests and datacountInfo
            // stay null, buffer is 0 and no default role is inserted. Otherwise an enabled
            // "default role" entry goes at index 0 of dataVal, ahead of any entries already there.
            if (src != null)
            {
                fileRequests = new ConcurrentQueue<FileBatch>();
                datacountInfo = new Dictionary<string, long>();

                this.buffer = src.buffer;
                this.rotation = src.rotation;

                // Role schema
                this.dataVal.Insert(0, new QueryConfigData()
                {
                    enable = true,
                    description = "default role"
                });
            }
        }
        #endregion Public

        #region Static
        public override QueryConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<StatusMessage> msg)
        {
            return new QueryConfigTask(src, srcPath, moduleId, ref msg);
        }
        #endregion Static
    }

    #region ConfigSchema Classes
    public class QueryConfig : BaseConfig<QueryConfig, QueryConfigTask, QueryConfigTaskJson>
    {

        #region Public
        public QueryConfig() { }
        public QueryConfig(QueryConfigJson src, string srcPath, ref List<StatusMessage> msg) : base(src, srcPath, ref msg)
        {
            // Only a missing task list triggers this; an empty list gets no default task. The url
            // is the "data" folder beside the config file, so "/opt/app/config.json" gives
            // "/opt/app/data".
            if (src != null && src.task == null)
            {
                var json0 = new QueryConfigTaskJson()
                {
                    id = "default",
                    url = Path.Combine(Path.GetDirectoryName(srcPath), "data"),
                    trigger = new List<string>() { "1000" },
                    data = new List<Dictionary<string, dynamic>>(){
                        new Dictionary<string, dynamic>(){{"$csv", "dxhisque.csv"}}
                    }
                };
                // Relies on the base constructor having created the task list, and passes this
                // config's id as the task's module id.
                this.task.Add(new QueryConfigTask(json0, srcPath, id, ref msg));
            }
        }
        #endregion Public

        #region Static
        public override QueryConfig Create(dynamic src, string srcPath, ref List<StatusMessage> msg)
        {
            return new QueryConfig(src, srcPath, ref msg);
        }
        #endregion Static
    }
    #endregion ConfigSchema Classes
    /////////////////////////////////////////////////////////////////////////////////////////////
    #region SuperLogger additional classes

    public class FileBatch
    {
        public List<System.Tuple<string, string>> files { get; set; }
        public string role { get; set; }
        public long maxData { get; set; }
        public bool retain { get; set; }
        /// <summary>
        /// The files list is stored as given, not copied, so later changes by the caller show up in
        /// the batch; maxData starts at 0 and retain at true.
        /// </summary>
        public FileBatch(List<System.Tuple<string, string>> files, string role)
        {
            this.files = files;
            this.role = role;
            maxData = 0;
            retain = true;
        }
    }
    #endregion SuperLogger additional classes

}
