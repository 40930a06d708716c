/*
 * Supplies the built-in default JSON configuration: module "module01" named dxsecsgem, with one
 * enabled task "secs01" that has an empty URL, trigger "1000" and rows from dxsecsgem.csv.
 */
using TORDEVAN;
using System.Collections.Generic;

namespace dxsecsgem
{
    public class TORDEVANSecsConfigJson : DriverConfigJson<TORDEVANSecsConfigTaskJson>
    {
        public static TORDEVANSecsConfigJson Default()
        {
            var json = new TORDEVANSecsConfigJson()
            {
                id = "module01",
                meta = new BaseConfigMeta()
                {
                    name = "dxsecsgem",
                },
                task = new List<TORDEVANSecsConfigTaskJson>()
                {
                    new TORDEVANSecsConfigTaskJson()
                    {
                        enable = true,
                        id = "secs01",
                        url = @"",
                        trigger = new List<dynamic>()
                        {
                            "1000",
                        },
                        data = new List<Dictionary<string, dynamic>>()
                        {
                            new Dictionary<string, dynamic>()
                            {
                                {"$csv", "dxsecsgem.csv"},
                            }
                        }
                    }
                },
            };
            // A new object is built on every call, so a caller that changes it does not affect
            // later defaults.
            return json;
        }
    }
}
