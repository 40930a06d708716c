/*
 * One task entry: enabled by default, with id "0" and watchdog 5000. The Order values write enable
 * and id first and data last, and data stays null unless set.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TORDEVAN;

public class BaseConfigTaskJson
{
    [JsonProperty(Order = -10)]
    public bool enable { get; set; }

    public string desc { get; set; }

    [JsonProperty(Order = -9)]
    public string id { get; set; }

    public int watchdog { get; set; }

    [JsonProperty(Order = 1)]
    public List<Dictionary<string, object>> data { get; set; }

    public BaseConfigTaskJson()
    {
        enable = true;
        desc = "";
        id = "0";
        watchdog = 5000;
    }
}
