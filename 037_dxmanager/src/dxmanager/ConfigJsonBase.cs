/*
 * Defines the dxmanager configuration in two layers. ManagerConfigJson, ManagerConfigTaskJson and
 * ManagerConfigDataCsv hold values in the shape they are read in, and ManagerConfig,
 * ManagerConfigTask and ManagerConfigData are the runtime forms built from them. Each runtime
 * class has a constructor that takes its JSON or CSV counterpart and a Create override that calls
 * it, so the generic base classes can build the concrete type from a dynamic source. A list of
 * status messages is passed by ref from the config through to each task.
 */
using System.Collections.Generic;
using TORDEVAN;

namespace dxmanager
{
    public class ManagerConfigJson : BaseConfigJson<ManagerConfigTaskJson>
    {
        /// <summary>
        /// Gives one task whose values match the ManagerConfigTaskJson defaults, plus a watchdog of
        /// 5000 and one data entry naming dxmanager.csv; mode is not set here, so it keeps the
        /// constructor's "service".
        /// </summary>
        public static ManagerConfigJson Default() => new ManagerConfigJson()
        {
            id = "module01",
            meta = new BaseConfigMeta()
            {
                name = "dxmanager"
            },
            task = new List<ManagerConfigTaskJson>()
            {
                new ManagerConfigTaskJson()
                {
                    id = "manager01",
                    desc = "DX Manager",
                    tcpip = 3881,
                    websocket = 4881,
                    pwdFile = "",
                    cert = "",
                    watchdog = 5000,
                    data = new List<Dictionary<string, object>>()
                    {
                        new Dictionary<string, object> { { "$csv", "dxmanager.csv" } }
                    }
                },
            },
        };
    }

    public class ManagerConfigTaskJson : BaseConfigTaskJson
    {
        public int tcpip { get;set; }
        public int websocket { get; set; }
        public string pwdFile { get; set; }
        public string cert { get; set; }
        public string mode { get; set; }

        /// <summary>
        /// These values apply to any task object created without explicit settings.
        /// </summary>
        public ManagerConfigTaskJson() : base()
        {
            tcpip = 3881;
            websocket = 4881;
            pwdFile = "";
            cert = "";
            mode = "service";
        }
    }

    public class ManagerConfigDataCsv : BaseConfigDataCsv
    {
        public string mode { get; set; }
        public string verbose { get; set; }
    }

    public class ManagerConfigData : BaseConfigData<ManagerConfigData>
    {
        public string mode { get; set; }
        public string verbose { get; set; }

        public ManagerConfigData() { }

        /// <summary>
        /// With a null src, mode and verbose stay null, but src is still passed to the base
        /// constructor.
        /// </summary>
        public ManagerConfigData(ManagerConfigDataCsv src): base(src)
        {
            if (src != null)
            {
                mode = src.mode;
                verbose = src.verbose;
            }
        }

        /// <summary>
        /// moduleId and taskid are ignored; because src is dynamic, the constructor overload is
        /// chosen at runtime from src's actual type.
        /// </summary>
        public override ManagerConfigData Create(dynamic src, string moduleId, string taskid)
        {
            return new ManagerConfigData(src);
        }
    }

    public class ManagerConfigTask : BaseConfigTask<ManagerConfigTask, ManagerConfigData, ManagerConfigDataCsv>
    {
        public int tcpip { get; set; }
        public int websocket { get; set; }
        public string pwdFile { get; set; }
        public string cert { get; set; }
        public string mode { get; set; }

        public ManagerConfigTask() : base() { }

        public ManagerConfigTask(ManagerConfigTaskJson src, string configPath, string moduleId, ref List<StatusMessage> msg)
            : base(src, configPath, moduleId, ref msg)
        {
            // With a null src, the ports stay 0 and the strings stay null, not the JSON defaults.
            if (src != null)
            {
                tcpip = src.tcpip;
                websocket = src.websocket;
                pwdFile = src.pwdFile;
                cert = src.cert;
                mode = src.mode;
            }
        }

        /// <summary>
        /// srcPath is passed on as the task's configPath.
        /// </summary>
        public override ManagerConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<StatusMessage> msg)
        {
            return new ManagerConfigTask(src, srcPath, moduleId, ref msg);
        }
    }


    public class ManagerConfig : BaseConfig<ManagerConfig, ManagerConfigTask, ManagerConfigTaskJson>
    {
        public ManagerConfig() { }

        public ManagerConfig(ManagerConfigJson src, string srcPath, ref List<StatusMessage> msg)
            : base(src, srcPath, ref msg)
        {
            if (src != null)
            {
                // Only a missing task list triggers this: one task is added with the same values
                // as Default() plus enable = true, using this config's id as the module id.
                if (src.task == null)
                {
                    task.Add(new ManagerConfigTask(new ManagerConfigTaskJson()
                    {
                        enable = true,
                        id = "manager01",
                        desc = "DX Manager",
                        tcpip = 3881,
                        websocket = 4881,
                        pwdFile = "",
                        cert = "",
                        watchdog = 5000,
                        data = new List<Dictionary<string, object>>()
                        {
                            new Dictionary<string, object> { { "$csv", "dxmanager.csv" } }
                        }
                    }, srcPath, id, ref msg)); //reference to main task in case creation of config is necessary
                }
            }
        }

        /// <summary>
        /// Lets the generic base build a ManagerConfig from a dynamic source; overload resolution
        /// happens at runtime.
        /// </summary>
        public override ManagerConfig Create(dynamic src, string srcPath, ref List<StatusMessage> msg)
        {
            return new ManagerConfig(src, srcPath, ref msg);
        }
    }
}
