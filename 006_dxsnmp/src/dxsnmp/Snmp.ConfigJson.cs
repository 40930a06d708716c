using TORDEVAN;
namespace dxsnmp
{
    /// <summary>
    /// Contains configuration settings for the Snmp driver
    /// </summary>
    public class SnmpConfigJson : DriverConfigJson<SnmpConfigTaskJson>
    {
        public static SnmpConfigJson Default() {
            var json = new SnmpConfigJson {
                id = "snmp",
                update = new List<string>{ "1000" },
                meta = new BaseConfigMeta {
                    name = "dxsnmp"
                },
                task = new List<SnmpConfigTaskJson>{
                    new SnmpConfigTaskJson {
                        id = "plc1",
                        url = "127.0.0.1:163",
                        community = "public",
                        slot = "1",
                        trigger = new object[]{1000},
                        timeout = 3000,
                        data = new List<Dictionary<string, object>> {
                            new () {
                                ["$csv"] = "dxsnmp.csv"
                            }
                        }
                    }
                }
            };
            return json;
        }
    }

    /// <summary>
    /// Contains settings of each Task (Device) to Setup
    /// </summary>
    public class SnmpConfigTaskJson : DriverConfigTaskJson
    {
        public string community {get;set;}
        public string slot {get;set;}
        public dynamic timeout {get;set;}
        public SnmpConfigTaskJson() {
            // An empty community is the preset; Default() and the fallback task in SnmpConfig set
            // public.
            community = "";
            slot = "1";
            timeout = 3000; // 3 seconds
        }
    }
}
