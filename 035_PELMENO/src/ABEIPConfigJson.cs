/*
 * Builds a complete starter configuration: module id module01, update list {"1000"}, meta name
 * pelmeno, and one enabled task that points at 127.0.0.1.
 */
using System.Collections.Generic;

namespace pelmeno
{
    public class ABEIPConfigJson : TORDEVAN.DriverConfigJson<ABEIPConfigTaskJson>
    {
        public static ABEIPConfigJson Default()
        {
            ABEIPConfigJson src = new ABEIPConfigJson() { id = "module01" };

            src.update = new List<string>() { "1000" };

            src.meta = new TORDEVAN.BaseConfigMeta() { name = "pelmeno" };

            src.task = new List<ABEIPConfigTaskJson>();
            // These task values match the fallback task that ABEIPConfig adds when a loaded config
            // has no task list, so a change belongs in both places.
            src.task.Add(new ABEIPConfigTaskJson()
            {
                enable = true,
                id = "abeip01",
                deviceType = "1756/1769",
                deviceID = 1,
                url = "127.0.0.1",
                trigger = new List<string>() { "1000" },
                readOnly = false,
                data = new List<Dictionary<string, object>>() { new Dictionary<string, object>() { { "$csv", "pelmeno.csv" } } }
            });

            return src;
        }
    }
}
