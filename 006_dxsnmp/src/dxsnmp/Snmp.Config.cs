/*
 * Turns the JSON driver configuration into runtime objects. SnmpConfig builds the task list, each
 * SnmpConfigTask copies community, slot and timeout from its task JSON, and SnmpConfigData wraps
 * one CSV address row. The Create overrides let the generic base classes build these subtypes from
 * dynamic input. Each task also holds mutable circuit-breaker state that the driver's read loop
 * updates.
 */
using TORDEVAN;
namespace dxsnmp
{
    public class SnmpConfigData: DriverConfigData<SnmpConfigData>
    {
        public SnmpConfigData() {}
        public SnmpConfigData(DriverConfigDataCsv src, string moduleId, string taskid) : base(src, moduleId, taskid) {}
        /// <summary>
        /// Factory the generic base calls to build this subtype from a dynamic CSV row.
        /// </summary>
        public override SnmpConfigData Create(dynamic src, string moduleId, string taskid) {
            return new SnmpConfigData(src, moduleId, taskid);
        }
    }

    public class SnmpConfigTask : DriverConfigTask<SnmpConfigTask, SnmpConfigData, DriverConfigDataCsv>
    {
        public string community {get;set;}
        public string slot {get;set;}
        public dynamic timeout {get;set;}

        // Circuit breaker: tracks consecutive cycle failures per device
        public int consecutiveFailures { get; set; } = 0;
        /// <summary>
        /// Set once consecutiveFailures reaches the driver's threshold; while true, reads are
        /// skipped until the recovery interval since circuitOpenedAt has passed.
        /// </summary>
        public bool circuitOpen { get; set; } = false;
        public DateTime circuitOpenedAt { get; set; } = DateTime.MinValue;

        public SnmpConfigTask(){}
        public SnmpConfigTask(SnmpConfigTaskJson src, string configPath, string moduleId, ref List<StatusMessage> msg) : base (src, configPath, moduleId, ref msg)
        {
            // A null source leaves community, slot and timeout null, while the base constructor
            // still receives the null.
            if (src != null) {
                community = src.community;
                slot = src.slot;
                timeout = src.timeout;
            }
        }

        /// <summary>
        /// Factory the generic base calls to build a task from its dynamic JSON, passing along the
        /// shared status message list.
        /// </summary>
        public override SnmpConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<StatusMessage> msg)
        {
            return new SnmpConfigTask(src, srcPath, moduleId, ref msg);
        }
    }

    public class SnmpConfig: DriverConfig<SnmpConfig,SnmpConfigTask, SnmpConfigTaskJson>
    {
        public SnmpConfig() {}
        public SnmpConfig(SnmpConfigJson src, string srcPath, ref List<StatusMessage> msg) : base (src, srcPath, ref msg)
        {
            // Only a missing task list triggers the fallback; an empty list is not null and adds
            // no task. The fallback task uses this config's id as its module id.
            if (src != null && src.task == null) {
                task.Add(new SnmpConfigTask (new SnmpConfigTaskJson {
                    enable = true,
                    id = "snmp1",
                    url = "127.0.0.1:163",
                    community = "public",
                    slot = "1",
                    trigger = new object[]{1000},
                    timeout = 3000,
                    readOnly = false,
                    data = new List<Dictionary<string, object>>{
                        new (){
                            ["$csv"] = "dxsnmp.csv"
                        }
                    }
                }, srcPath, id, ref msg));

            }
        }
        public override SnmpConfig Create(dynamic src, string srcPath, ref List<StatusMessage> msg) {
            return new SnmpConfig(src, srcPath, ref msg);
        }
    }
}
