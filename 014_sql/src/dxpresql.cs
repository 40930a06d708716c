/*
 * Defines the JSON shapes and runtime config objects for the dxpresql driver, built on the
 * TORDEVAN driver config base classes. A PreSQLConfigJson is turned into a PreSQLConfig, which
 * creates PreSQLConfigTask objects; each task's CSV rows become PreSQLConfigData entries that
 * carry a SQL string and a trigger. Triggers are set in two stages: a row's own trigger cell is
 * registered first, and then the task's trigger fills in any row that is still unconfigured. When
 * the JSON has no task list, PreSQLConfig adds a fallback task.
 */
using System.Collections.Generic;

using Newtonsoft.Json;
using MoreLinq.Extensions;

namespace dxpresql
{
    public class PreSQLConfigJson : TORDEVAN.DriverConfigJson<TORDEVAN.DriverConfigTaskJson>
    {
        /// <summary>
        /// Builds a sample config with module id "my" and update list ["100"]. It has one task
        /// "pre" whose trigger is "100" and whose only data entry names dxpresql.csv under the
        /// "$csv" key.
        /// </summary>
        public static PreSQLConfigJson Default()
        {
            var config = new dxpresql.PreSQLConfigJson
            {
                id = "my",
                update = new System.Collections.Generic.List<string>
                {
                    "100"
                },
                meta = new TORDEVAN.BaseConfigMeta
                {
                    name = "dxpresql"
                },
                task = new System.Collections.Generic.List<TORDEVAN.DriverConfigTaskJson>
                {
                    new TORDEVAN.DriverConfigTaskJson
                    {
                        id="pre",
                        url="",
                        trigger = new List<object>{ "100" },
                        data = new List<Dictionary<string, object>>
                        {
                            new Dictionary<string, object>
                            {
                                ["$csv"] = "dxpresql.csv"
                            }
                        }
                    }
                }
            };
            return config;
        }
        public PreSQLConfigJson() { }
    }
    public class PreSQLConfigTaskJson : TORDEVAN.DriverConfigTaskJson
    {
        /// <summary>
        /// Only presets the task id to "sql01"; every other field keeps its base default.
        /// </summary>
        public PreSQLConfigTaskJson()
        {
            id = "sql01";
        }
    }
    public class PreSQLConfigDataCsv : TORDEVAN.BaseConfigDataCsv
    {
        public string sql { get; set; }
        public string trigger { get; set; }
        public PreSQLConfigDataCsv() { }
    }
    public class PreSQLConfigData : TORDEVAN.BaseConfigData<PreSQLConfigData>
    {
        public string sql { get; set; }
        public TORDEVAN.Trigger triggerObj = new TORDEVAN.Trigger();
        public PreSQLConfigData() { }
        /// <summary>
        /// A row gets a trigger only when its trigger cell has non-blank text. Blank cells leave
        /// triggerObj unconfigured, so the owning task can supply its trigger later. With a null
        /// src, sql stays null and nothing is registered.
        /// </summary>
        public PreSQLConfigData(PreSQLConfigDataCsv src) : base(src)
        {
            if (src != null)
            {
                sql = src.sql;
                if (!string.IsNullOrWhiteSpace(src.trigger))
                {
                    triggerObj.Register(src.trigger, 10);
                }
            }
        }
        /// <summary>
        /// Ignores moduleId and taskId; the dynamic src is bound at run time to the CSV-row
        /// constructor.
        /// </summary>
        public override PreSQLConfigData Create(dynamic src, string moduleId, string taskId)
        {
            return new PreSQLConfigData(src);
        }
    }
    public class PreSQLConfigTask : TORDEVAN.DriverConfigTask<PreSQLConfigTask, PreSQLConfigData, PreSQLConfigDataCsv>, TORDEVAN.IDriverTask<PreSQLConfigTask>, TORDEVAN.IConfigTask<PreSQLConfigTask>
    {
        public PreSQLConfigTask()
        {
        }
        public PreSQLConfigTask(
            TORDEVAN.DriverConfigTaskJson src,
            string configPath,
            string moduleId,
            ref List<TORDEVAN.StatusMessage> msg
            ) : base(src, configPath, moduleId, ref msg)
        {
            // Reads dataVal as the base constructor left it, so this runs after the rows exist.
            url = src.url;
            // Row-level triggers win. For example, a row whose CSV trigger was "5" keeps it, while
            // a row with a blank trigger gets the task's src.trigger, registered with the same
            // second argument 10.
            foreach (var item in this.dataVal)
            {
                if (!item.triggerObj.configured)
                {
                    item.triggerObj.Register(src.trigger, 10);
                }
            }
        }
        public override PreSQLConfigTask Create(
            dynamic src,
            string srcPath,
            string moduleId,
            ref List<TORDEVAN.StatusMessage> msg
            )
        {
            // Factory hook that lets the generic base build tasks of this concrete type.
            return new PreSQLConfigTask(src, srcPath, moduleId, ref msg);
        }
    }
    public class PreSQLConfig : TORDEVAN.DriverConfig<PreSQLConfig, PreSQLConfigTask, TORDEVAN.DriverConfigTaskJson>
    {
        public PreSQLConfig()
        {
        }
        public PreSQLConfig(
            PreSQLConfigJson src,
            string srcPath,
            ref List<TORDEVAN.StatusMessage> msg
            ) : base(src, srcPath, ref msg)
        {
            if (src != null)
            {
                // A missing task list gets a fallback task "presql01" with trigger "1000" that
                // reads dxpresql.csv. It relies on the base constructor having already set this.id
                // and a non-null this.task.
                if (src.task == null)
                {
                    var task = new PreSQLConfigTask(
                        new TORDEVAN.DriverConfigTaskJson
                        {
                            id = "presql01",
                            url = "",
                            trigger = new List<object> { "1000" },
                            data = new List<Dictionary<string, object>>
                            {
                                new Dictionary<string, object>
                                {
                                    ["$csv"] = "dxpresql.csv"
                                }
                            }
                        },
                        srcPath,
                        this.id,
                        ref msg
                        );
                    this.task.Add(task);
                }
            }
        }
        /// <summary>
        /// The dynamic src is bound at run time, so it must fit the PreSQLConfigJson constructor.
        /// </summary>
        public override PreSQLConfig Create(dynamic src, string srcPath, ref List<TORDEVAN.StatusMessage> msg)
        {
            return new PreSQLConfig(src, srcPath, ref msg);
        }
    }
}
