/*
 * Builds the configuration for the dxscript driver: a JSON task shape, the CSV row and data-row
 * types, a runtime task type and the module configuration. Default() produces a module with one
 * enabled task whose rows come from a CSV file. The task constructor turns a JSON task into
 * runtime state: it collects every row's role and gives rows that have no trigger of their own the
 * task-level trigger. The module constructor adds a fallback task when the JSON lists none, and
 * each Create override forwards its arguments to the matching constructor.
 */
using System.Text.Json.Serialization;
using Newtonsoft.Json;

namespace dxscript
{
    /// <summary>
    /// Configuration for TORDEVANScript
    /// </summary>
    public class TORDEVANScriptConfigJson : TORDEVAN.DriverConfigJson<TORDEVANScriptConfigTaskJson>
    {
        /// <summary>
        /// Static method for creating default TORDEVANScript
        /// configuration
        /// </summary>
        public static new TORDEVANScriptConfigJson Default()
        {
            var defConfig = new TORDEVANScriptConfigJson();
            defConfig.id = "my";
            // The module update value and the task trigger are both "1000", and the task's data
            // entry names a CSV file under the "$csv" key instead of listing rows inline.
            defConfig.update = ["1000"];
            defConfig.meta = new()
            {
                name = "dxscript"
            };
            defConfig.task =
            [
                new()
                {
                    // Object initializers run after the task constructor, so the id "logic" set
                    // here replaces the constructor default "script01".
                    enable = true,
                    id = "logic",
                    url = "js",
                    trigger = new List<object> { "1000" },
                    role = "",
                    data = new List<Dictionary<string, object>>{
                        new() { { "$csv", "dxscript.csv" } }
                    }
                }
            ];
            return defConfig;
        }
    }

    public class TORDEVANScriptConfigTaskJson : TORDEVAN.DriverConfigTaskJson
    {
        /// <summary>
        /// Newtonsoft's NullValueHandling.Ignore leaves these properties out of serialized JSON
        /// while they are null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public object? role { get; set; }

        [JsonProperty("event", NullValueHandling = NullValueHandling.Ignore)]
        public string? @event { get; set; }

        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string>? srcFilter { get; set; }

        /// <summary>
        /// Constructor for TORDEVANScriptConfigTask
        /// </summary>
        public TORDEVANScriptConfigTaskJson()
        {
            // set defaults
            this.id = "script01";
            // These defaults apply before any deserialized or initializer values, so JSON that
            // supplies id or readOnly overrides them.
            this.readOnly = null;
        }
    }

    /// <summary>
    /// CSV data for TORDEVANScriptConfigTask
    /// </summary>
    public class TORDEVANScriptConfigDataCsv : TORDEVAN.BaseConfigDataCsv
    {
        /// <summary>
        /// CSV columns arrive as raw strings; the data-row constructor converts the trigger text
        /// into a Trigger object.
        /// </summary>
        public string? trigger { get; set; }
        public string? type { get; set; }
        public string? expression { get; set; }
        public string? role { get; set; }
    }

    /// <summary>
    /// Represents a data definition for TORDEVANScriptConfigTask
    /// </summary>
    public class TORDEVANScriptConfigData :
        TORDEVAN.BaseConfigData<TORDEVANScriptConfigData>
    {
        // Public properties
        public string? role { get; set; }
        public string? content { get; set; }
        public string? expression { get; set; }
        public string? type { get; set; }
        public TORDEVAN.Trigger? triggerObj { get; set; }
        public string? csvTrigger { get; set; }

        // Constructors
        public TORDEVANScriptConfigData()
            : base()
        {

        }

        public TORDEVANScriptConfigData(TORDEVANScriptConfigDataCsv src)
            : base(src)
        {

            if (src != null)
            {
                type = src.type;
                expression = src.expression;
                role = src.role;
                // The raw trigger text is kept as an empty string instead of null when the column
                // is missing.
                csvTrigger = src.trigger ?? "";
                // A Trigger object is created for every CSV row, even one with no trigger text.
                // Such a row stays unconfigured and can later receive the task trigger.
                triggerObj = new();
                if (!String.IsNullOrEmpty(src.trigger))
                {
                    triggerObj.Register(src.trigger, 10);
                }

            }
        }

        /// <summary>
        /// Create TORDEVANScript <code>TORDEVANScriptConfigData</code> from <code>src</code> object
        /// </summary>
        /// <param name="src"></param>
        /// <param name="moduleId"></param>
        /// <param name="taskId"></param>
        /// <returns></returns>
        public override TORDEVANScriptConfigData Create(dynamic src, string moduleId, string taskId)
        {
            // Because src is dynamic, the constructor overload is chosen at run time, and only a
            // TORDEVANScriptConfigDataCsv value binds to the one-argument constructor.
            return new TORDEVANScriptConfigData(src);
        }

    }

    /// <summary>
    /// Task for TORDEVANScript
    /// </summary>
    public class TORDEVANScriptConfigTask :
        TORDEVAN.DriverConfigTask<TORDEVANScriptConfigTask,
            TORDEVANScriptConfigData, TORDEVANScriptConfigDataCsv>,
        TORDEVAN.IDriverTask<TORDEVANScriptConfigTask>
    {
        // Properties
        public dynamic role { get; set; } // role to use for this task
        /// <summary>
        /// Because this is a set, repeated role values collapse; for example, rows with roles "a",
        /// "a" and "" give the set {"", "a"}.
        /// </summary>
        public HashSet<string>? roleList { get; set; }
        public List<string>? roles { get; set; }
        public string? eventMode { get; set; }
        public List<string>? srcFilter { get; set; }

        /// <summary>
        /// Constructor for TORDEVANScriptConfigTask
        /// </summary>
        public TORDEVANScriptConfigTask()
            : base()
        {
        }

        /// <summary>
        /// Constructor for TORDEVANScriptConfigTask with additional parameters
        /// </summary>
        /// <param name="src">Configuration JSON</param>
        /// <param name="srcPath">Path to the configuration</param>
        /// <param name="moduleId">Module ID</param>
        public TORDEVANScriptConfigTask(
            TORDEVANScriptConfigTaskJson? src, string srcPath, string moduleId,
            ref List<TORDEVAN.StatusMessage> msg
            )
            : base(src, srcPath, moduleId, ref msg)
        {
            if (src != null)
            {
                this.tagList = new List<TORDEVAN.TagDef>();
                // readOnly is forced to false for a runtime task, whatever the JSON task held.
                this.readOnly = false;
                this.url = src.url;
                this.role = src.role;
                this.eventMode = src.@event;
                // srcFilter is never null after this constructor; an absent JSON value becomes an
                // empty list.
                this.srcFilter = src.srcFilter ?? new List<string>();
                // The set starts with the empty role, so "" is present even when every row names
                // another role.
                this.roleList = new() { "" };
                // roles starts empty and is not filled in this constructor.
                this.roles = new();
                this.dataVal.ForEach(x =>
                {

                    this.roleList.Add(x.role);
                    // A row receives the task-level trigger only if the task is enabled, the row's
                    // own trigger is unconfigured and the JSON task has a trigger. A row whose CSV
                    // trigger was registered keeps its own trigger.
                    if (this.enable && !x.triggerObj.configured && src.trigger != null)
                    {
                        x.triggerObj.Register(src.trigger, 10);
                    }

                });
            }
        }

        /// <summary>
        /// Create TORDEVANScript task from <code>src</code> object
        /// </summary>
        /// <param name="src"></param>
        /// <param name="srcPath"></param>
        /// <param name="moduleId"></param>
        /// <returns></returns>
        public override TORDEVANScriptConfigTask Create(
            dynamic src, string srcPath, string moduleId,
            ref List<TORDEVAN.StatusMessage> msg)
        {
            // Forwards to the JSON constructor above; src is dynamic, so the overload is resolved
            // at run time.
            return new TORDEVANScriptConfigTask(src, srcPath, moduleId, ref msg);
        }
    }

    /// <summary>
    /// Configuration for TORDEVANScript
    /// </summary>
    public class TORDEVANScriptConfig :
        TORDEVAN.DriverConfig<TORDEVANScriptConfig, TORDEVANScriptConfigTask, TORDEVANScriptConfigTaskJson>
    {

        #region Constructors
        public TORDEVANScriptConfig()
            : base()
        {

        }

        public TORDEVANScriptConfig(
            TORDEVANScriptConfigJson? src, string srcPath,
            ref List<TORDEVAN.StatusMessage> msg)
            : base(src, srcPath, ref msg)
        {
            if (src != null)
            {
                // A null or empty task list gets one fallback task. It is shaped like Default()'s
                // task but has the id "script01", and the module's own id is passed as its module
                // id.
                if (src.task == null || !src.task.Any())
                {
                    task.Add(new(
                        new()
                        {
                            enable = true,
                            id = "script01",
                            url = "js",
                            trigger = new List<object> { "1000" },
                            role = "",
                            data = new List<Dictionary<string, object>>{
                                new() { { "$csv", "dxscript.csv" } }
                            }
                        },
                        srcPath, this.id, ref msg
                    ));
                }
            }
        }
        #endregion

        /// <summary>
        /// Create TORDEVANScript module configuration from
        /// <code>src</code> object
        /// </summary>
        /// <param name="src"></param>
        /// <param name="srcPath"></param>
        /// <returns></returns>
        public override TORDEVANScriptConfig Create(dynamic src, string srcPath,
            ref List<TORDEVAN.StatusMessage> msg)
        {
            // Forwards to the constructor above, which adds the fallback task when src has no
            // tasks.
            return new TORDEVANScriptConfig(src, srcPath, ref msg);
        }
    }
}
