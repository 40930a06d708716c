/*
 * Holds the configuration model for an IEC 61850 master driver in two layers. JSON and CSV classes
 * carry raw settings, and runtime classes are built from them through base-class constructors.
 * Each runtime class has a Create override that casts its untyped source to dynamic, so the
 * matching typed constructor is picked at run time. Defaults are set in Default(), in the task
 * JSON constructor, and in the fallback task added when a parsed config has no task list.
 */
using TORDEVAN;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace dxiec61850
{
    public class IEC61850ConfigJson : DriverConfigJson<IEC61850ConfigTaskJson>
    {
        /// <summary>
        /// Builds a starter config with one enabled task whose data list names a CSV file under the
        /// "$csv" key. The update list holds the single interval "1000" as a string.
        /// </summary>
        public static IEC61850ConfigJson Default()
        {
            IEC61850ConfigJson json = new IEC61850ConfigJson();
            json.servers = Common.GetServers();
            json.id = "module01";
            json.meta = new BaseConfigMeta()
            {
                name = "dxiec61850"
            };
            json.update = new List<string>() { "1000" };
            json.task = new List<IEC61850ConfigTaskJson>() { new IEC61850ConfigTaskJson() {
                enable = true,
                id = "device01",
                desc = "IEC 61850 Master",
                url = "127.0.0.1",
                subcription = true,
                trigger = 5000,
                maxPoll = 0,
                maxPdu = 1200,
                readOnly = false,
                watchdog = 5000,
                data = new List<System.Collections.Generic.Dictionary<string, object>>()
                {
                    new(System.StringComparer.Ordinal) { { "$csv", "dxiec61850.csv" } },
                }
            } };
            return json;
        }
    }

    public class IEC61850ConfigTaskJson : DriverConfigTaskJson
    {
        /// <summary>
        /// Spelled as the JSON key; IEC61850ConfigTask copies it into its subscription property.
        /// </summary>
        public bool subcription { get; set; }
        public int maxPoll { get; set; }
        public int maxPdu { get; set; }
        public IEC61850ConfigTaskJson()
        {
            id = "device01";
            desc = "IEC 61850 Master";
            url = "127.0.0.1:102";
            subcription = true;
            maxPoll = 0;
            maxPdu = 1200;
        }
    }
    public class IEC61850ConfigDataCsv : DriverConfigDataCsv
    {
        public string fc { get; set; }
        public IEC61850ConfigDataCsv() : base() {}
    }

    public class IEC61850ConfigData : DriverConfigData<IEC61850ConfigData>
    {
        public string fc { get; set; }
        public IEC61850ConfigData() : base() {}
        /// <summary>
        /// The base constructor fills the shared fields; only fc is copied here, so a null src
        /// leaves fc null.
        /// </summary>
        public IEC61850ConfigData(IEC61850ConfigDataCsv src, string moduleId, string taskId) : base(src, moduleId, taskId)
        {
            if (src != null)
            {
                fc = src.fc;
            }
        }
        public override IEC61850ConfigData Create(object src, string moduleId, string taskid)
        {
            // Because of the dynamic cast, a source that is not an IEC61850ConfigDataCsv fails at
            // run time with a binder exception rather than at compile time.
            return new IEC61850ConfigData((dynamic)src, moduleId, taskid);
        }
    }   

    public class IEC61850ConfigTask : DriverConfigTask<IEC61850ConfigTask, IEC61850ConfigData, IEC61850ConfigDataCsv>
    {
        public bool subscription { get; set; }
        public int maxPoll { get; set; }
        public int maxPdu { get; set; }

        /// <summary>
        /// Get-only and assigned only in the constructor when src is non-null, so the parameterless
        /// constructor and a null src leave it null.
        /// </summary>
        public Dictionary<String, List<String>> tag_address_map { get; }

        public bool connected { get; set; }

        
        public IEC61850ConfigTask()
        {
        }
        public IEC61850ConfigTask(IEC61850ConfigTaskJson src, string configPath, string moduleId, ref List<StatusMessage> msg) : base(src, configPath, moduleId, ref msg)
        {
            if (src != null)
            {
                subscription = src.subcription;
                maxPoll = src.maxPoll;
                maxPdu = src.maxPdu;
                tag_address_map = new Dictionary<string, List<string>>();
            }
        }
        public override IEC61850ConfigTask Create(object src, string srcPath, string moduleId, ref List<StatusMessage> msg)
        {
            return new IEC61850ConfigTask((dynamic)src, srcPath, moduleId, ref msg);
        }
    }

    public class IEC61850Config : DriverConfig<IEC61850Config, IEC61850ConfigTask, IEC61850ConfigTaskJson>
    {
        public IEC61850Config() { }
        public IEC61850Config(IEC61850ConfigJson src, string srcPath, ref List<StatusMessage> msg) : base(src, srcPath, ref msg)
        {
            if (src != null)
            {
                // A default task is added only when the list is null, not when it is empty. This
                // relies on the base constructor having created task and set id, which is passed
                // here as the module id.
                if (src.task == null)
                {
                    var taskJson = new IEC61850ConfigTaskJson() {
                        enable = true,
                        id = "device01",
                        url = "127.0.0.1:102",
                        subcription = true,
                        trigger = 5000,
                        maxPoll = 0,
                        maxPdu = 1200,
                        readOnly = false,
                        data = new List<System.Collections.Generic.Dictionary<string, object>>()
                        {
                            new(System.StringComparer.Ordinal) { { "$csv", "dxiec61850.csv" } },
                        }
                    };
                    task.Add(new IEC61850ConfigTask(taskJson, srcPath, id, ref msg));
                }
                
            }
        }
        public override IEC61850Config Create(object src, string srcPath, ref List<StatusMessage> msg)
        {
            return new IEC61850Config((dynamic)src, srcPath, ref msg);
        }
    }
}
