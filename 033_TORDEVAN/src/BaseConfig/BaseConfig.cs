/*
 * Turns a deserialized module configuration into a runtime object. It records the source path and
 * builds server entries, falling back to Common.GetServers when none are given. It then collects
 * project names and custom endpoints, and creates one task per non-null JSON task entry while
 * indexing their ids and CSV paths. DriverConfig adds an update trigger and a watchdog value taken
 * from the same source. Messages from server and task construction are appended to the caller's
 * msg list.
 */
using System.Collections.Generic;
using System.Linq;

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

        public BaseConfig(BaseConfigJson<DXJsonTask> src, string srcPath, ref List<StatusMessage> msg)
        {
            path = srcPath;
            // The collections are created before the null check, so a config built from null still
            // has an empty task list, server list and lookup sets, while id, meta, projects and
            // customServers stay null.
            task = new List<DXTask>();
            servers = new List<BaseConfigServer>();
            csvList = new HashSet<string>();
            taskIdList = new HashSet<string>();
            uniqueTaskIdList = new HashSet<string>();
            if (src == null)
                return;

            // A blank or missing id becomes "0", which then prefixes every uniqueTaskId.
            id = string.IsNullOrWhiteSpace(src.id) ? "0" : src.id;
            meta = src.meta;
            // The config counts as default when servers are absent, empty, or the same sequence as
            // Common.GetServers; in that case customServers is left empty.
            IsDefault = src.servers == null || !src.servers.Any() || src.servers.SequenceEqual(Common.GetServers());
            foreach (var server in src.servers ?? Common.GetServers())
                servers.Add(new BaseConfigServer(server, ref msg));
            projects = new HashSet<string>(servers.Select(x => x.project));
            customServers = IsDefault ? new HashSet<string>() : new HashSet<string>(servers.Select(x => $"{x.url}:{x.port}"));

            var configIndex = 0;
            foreach (var taskJson in src.task ?? new List<DXJsonTask>())
            {
                if (taskJson != null)
                {
                    var t = new DXTask().Create(taskJson, srcPath, id, ref msg);
                    // index counts only the tasks created, while configIndex counts every source
                    // entry, so a null entry makes them differ: entries [A, null, B] give B index
                    // 1 and configIndex 2.
                    t.index = task.Count;
                    t.configIndex = configIndex;
                    t.uniqueTaskId = $"{id}.{t.id}";
                    // A duplicate id gets its source position appended: two tasks with id "a" at
                    // positions 0 and 1 in config "m1" become "m1.a" and "m1.a[1]".
                    if (!uniqueTaskIdList.Add(t.uniqueTaskId))
                    {
                        t.uniqueTaskId += $"[{configIndex}]";
                        uniqueTaskIdList.Add(t.uniqueTaskId);
                    }
                    taskIdList.Add(t.id);
                    t.csv?.ForEach(x => csvList.Add(x));
                    task.Add(t);
                }
                configIndex++;
            }
        }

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
                // The update trigger is registered only when ParseAPI.CheckValid accepts the
                // source value; otherwise it stays a fresh, unregistered Trigger.
                if (ParseAPI.CheckValid(src.update))
                {
                    update.Register(src.update, 500);
                }

                watchdog = src.watchdog;
            }
        }
    }
}
