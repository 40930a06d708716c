/*
 * Turns the driver's module JSON into its runtime configuration. When the JSON carries no task
 * list at all, it adds one enabled sample task so the module still has a task to run. Create lets
 * generic base code build this type from an untyped source.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;

namespace pelmeno
{
    public class ABEIPConfig : TORDEVAN.DriverConfig<ABEIPConfig, ABEIPConfigTask, ABEIPConfigTaskJson>
    {
        public ABEIPConfig() : base() { }
        public ABEIPConfig(ABEIPConfigJson src, string srcPath, ref List<TORDEVAN.StatusMessage> msg) : base(src, srcPath, ref msg)
        {
            if (src != null)
            {
                // Only a null list brings in the fallback task; an empty list is kept as is and
                // leaves the module with no tasks.
                if (src.task == null)
                {
                    this.task.Add(new ABEIPConfigTask(new ABEIPConfigTaskJson()
                    {
                        enable = true,
                        id = "abeip01",
                        deviceType = "1756/1769",
                        deviceID = 1,
                        url = "127.0.0.1",
                        trigger = new List<string>() { "1000" },
                        readOnly = false,
                        data = new List<Dictionary<string, object>>() { new Dictionary<string, object>() { { "$csv", "pelmeno.csv" } } }
                    }, srcPath, this.id, ref msg));
                }
            }
        }

        public override ABEIPConfig Create(dynamic src, string srcPath, ref List<TORDEVAN.StatusMessage> msg)
        {
            return new ABEIPConfig(src, srcPath, ref msg);
        }
    }
}
