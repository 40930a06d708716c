/*
 * Defines the JSON-shaped settings for an MQTT module and turns them into runtime config objects.
 * MqttConfigJson, MqttConfigTaskJson and MqttConfigDataCsv hold values as read; MqttConfig,
 * MqttConfigTask and MqttConfigData are built from them through constructors that copy fields and
 * fill in fallbacks. Each task gets a broker server, a ConnectorOption limited to its one topic,
 * and a Store. The Create overrides build each level from dynamic input by forwarding to the typed
 * constructors.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using TORDEVAN;

namespace calrinex
{
    #region json config

    #region json config - subclasses

    #endregion subclasses

    public class MqttConfigJson : BaseConfigJson<MqttConfigTaskJson>
    {
        public List<string> update { get; set; }

        public static MqttConfigJson Default()
        {
            return new MqttConfigJson ()
            {
                id = "Mqtt",

                meta = new BaseConfigMeta ()
                {
                    name = "calrinex",
                },

                update = new List<string> ()
                {
                    "1000",
                },

                task = new List<MqttConfigTaskJson>()
                {
                    new MqttConfigTaskJson ()
                    {
                        enable = true,
                        id = "plc1",
                        server = new BaseConfigServerJson ()
                        {
                            url = "127.0.0.1:1883",
                        },
                        topic = "",
                        data = new List<Dictionary<string, object>> ()
                        {
                            new Dictionary<string, object>
                            {
                                { "$csv", "calrinex.csv" },
                            },
                        },
                    },
                },
            };
        }

        /// <summary>
        /// Starts update as an empty list, so a config read without an update key still gives
        /// MqttConfig a non-null list to test with Any().
        /// </summary>
        public MqttConfigJson()
        {
            update = new List<string> ();
        }
    }

    public class MqttConfigTaskJson : BaseConfigTaskJson
    {
        /// <summary>
        /// These properties hide the base members of the same name with the new keyword, so code
        /// that uses this type reads these declarations.
        /// </summary>
        public new BaseConfigServerJson server { get; set; }
        public new string topic { get; set; }
        public new bool readOnly { get; set; }
        /// <summary>
        /// A null role is left out when serializing, and a null role in the input is skipped.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string role { get; set; }

        public bool retain { get; set; }

        /// <summary>
        /// readOnly and retain start as true; Json.NET sets properties after the constructor runs,
        /// so values present in the input replace these.
        /// </summary>
        public MqttConfigTaskJson()
        {
            readOnly = true;

            retain = true;
        }
    }

    public class MqttConfigDataCsv : BaseConfigDataCsv
    {
        public string address { get; set; }
        public string time { get; set; }
    }

    public class MqttConfigData : BaseConfigData<MqttConfigData>
    {
        public string address { get; set; }

        public string time { get; set; }

        public MqttConfigData()
        {
        }

        /// <summary>
        /// A null row returns early and leaves address and time unset.
        /// </summary>
        public MqttConfigData(MqttConfigDataCsv src) : base(src)
        {
            if (src == null)
                return;

            this.address = src.address;
            this.time = src.time;
        }

        /// <summary>
        /// src is dynamic, so the constructor overload is bound at runtime from its actual type.
        /// </summary>
        public override MqttConfigData Create(dynamic src, string moduleId, string taskId)
        {
            return new MqttConfigData(src);
        }
    }

    #endregion json config

    #region user config

    public class MqttConfigTask : BaseConfigTask<MqttConfigTask, MqttConfigData, MqttConfigDataCsv>
    {

        #region user config - subclasses

        #endregion subclasses

        public new BaseConfigServer server {get; set;}
        public string                       topic { get; set; }
        public string role { get; set; }
        public Store store { get; set; }

        public bool readOnly { get; set; }
        public Tag client { get; set; }

        public bool retain { get; set; }

        public ConnectorOption connector {get;set;}


        /// <summary>
        /// Each task owns its own monitor, created with the task and never replaced.
        /// </summary>
        public UnmappedIngestMonitor unmapped { get; } = new UnmappedIngestMonitor();

        public MqttConfigTask()
        {
            // Nothing to do
        }

        /// <summary>
        /// A null src returns at once and leaves every property at its default.
        /// </summary>
        public MqttConfigTask(MqttConfigTaskJson src, string srcPath, string moduleId, ref List<StatusMessage> msg)
            : base (src, srcPath, moduleId, ref msg, false)
        {
            if (src == null)
                return;

            this.retain = src.retain;
            this.topic  = src.topic;

            this.server = src.server != null
                ? new BaseConfigServer(src.server, ref msg)
                : new BaseConfigServer(new BaseConfigServerJson() { url = "127.0.0.1:1883" }, ref msg);
            this.readOnly = src.readOnly;
            // server and readOnly must be set before this point, because the initializer reads
            // them. customTopics holds only this task's topic; for example, moduleId "Mqtt" gives
            // projectName "MQTTMP.Mqtt".
            this.connector = new ConnectorOption(this.server, srcPath)
            {
                projectName = $"MQTTMP.{moduleId}",
                application = "calrinex",
                allowDataBounceBack = false,
                debugLog = false,
                customTopicsOnly = true,
                readOnly = readOnly,
                customTopics = new HashSet<string>() { topic }
            };
            this.role = src.role;
            this.store = new Store(false, true, false);
        }

        public override MqttConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<StatusMessage> msg)
        {
            return new MqttConfigTask(src, srcPath, moduleId, ref msg);
        }
    }

    public class MqttConfig: BaseConfig<MqttConfig, MqttConfigTask, MqttConfigTaskJson>
    {
        public Trigger update { get; set; }

        public MqttConfig()
        {
        }

        public MqttConfig(MqttConfigJson src, string srcPath, ref List<StatusMessage> msg)
            : base (src, srcPath, ref msg)
        {
            if ( src == null )
                return;

            // The trigger is created whenever src is non-null, but entries are registered only if
            // the list has any; Default supplies "1000".
            this.update = new Trigger ();

            if (src.update.Any())
                this.update.Register (src.update, 10);

            if (src.task == null)
            {
                base.task.Add(new MqttConfigTask(new MqttConfigTaskJson ()
                {
                    enable = true,
                    id = "default",
                    data = new List<Dictionary<string, object>> ()
                    {
                        new Dictionary<string, object>
                        {
                            { "$csv", "calrinex.csv" },
                        },
                    },
                }, srcPath, base.id, ref msg));
            }
        }

        public override MqttConfig Create(dynamic src, string srcPath, ref List<StatusMessage> msg)
        {
            return new MqttConfig(src, srcPath, ref msg);
        }
    }

#endregion user config
}
