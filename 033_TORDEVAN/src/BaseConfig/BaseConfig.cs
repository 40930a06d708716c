using System.Collections.Generic;

namespace TORDEVAN
{
    public abstract class BaseConfig<DXConfig, DXTask, DXJsonTask> : IConfig<DXConfig, DXTask>
        where DXConfig : IConfig<DXConfig, DXTask>
        where DXTask : IConfigTask<DXTask>, new()
        where DXJsonTask : BaseConfigTaskJson
    {
        public List<BaseConfigServer> servers { get; set; }
        public string id { get; set; }
        public BaseConfigMeta meta { get; set; }
        public List<DXTask> task { get; set; }
        public HashSet<string> projects { get; set; }

        public HashSet<string> customServers { get; set; }
        public HashSet<string> csvList { get; set; }
        public HashSet<string> taskIdList { get; set; }
        public HashSet<string> uniqueTaskIdList { get; set; }
        public bool IsDefault { get; set; }
        public string path { get; set; }

        public BaseConfig() { }

        public abstract DXConfig Create(object src, string srcPath, ref List<StatusMessage> msg);
    }

    public abstract class DriverConfig<DXConfig, DXTask, DXJsonTask> : BaseConfig<DXConfig, DXTask, DXJsonTask>, IDriverConfig<DXConfig, DXTask>
        where DXConfig : IConfig<DXConfig, DXTask>
        where DXTask : IConfigTask<DXTask>, new()
        where DXJsonTask : BaseConfigTaskJson
    {
        public Trigger update { get; set; }
        public int watchdog { get; set; }

        public DriverConfig() : base() { }

        public DriverConfig(DriverConfigJson<DXJsonTask> src, string srcPath, ref List<StatusMessage> msg) : base(src, srcPath, ref msg)
        {
            update = new Trigger();

            if (src != null)
            {
                if (ParseAPI.CheckValid(src.update))
                {
                    update.Register(src.update, 500);
                }

                watchdog = src.watchdog;
            }
        }
    }
}
