using System.Collections.Generic;
using TORDEVAN;

namespace dxdnp3
{
    public class DNP3ConfigJson : DriverConfigJson<DNP3ConfigTaskJson>
    {
        public static DNP3ConfigJson Default()
        {
            return new()
            {
                id = "module01",
                update = new() { "1000" },
                meta = new() { name = "dxdnp3" },
                task = new()
                {
                    new DNP3ConfigTaskJson()
                    {
                        enable = true,
                        id = "device01",
                        url = "127.0.0.1",
                        trigger = 1000,
                        readOnly = false,
                        data = new List<Dictionary<string, object>>()
                            { new Dictionary<string, object>() { ["$csv"] = "dxdnp3.csv" } }
                    }
                }
            };
        }
    }


    /// <summary>
    /// Adds no fields; DNP3 tasks use the base task JSON as is.
    /// </summary>
    public class DNP3ConfigTaskJson : DriverConfigTaskJson
    {
    }
}
