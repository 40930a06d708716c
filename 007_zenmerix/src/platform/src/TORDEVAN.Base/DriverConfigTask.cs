/*
 * Task entries for drivers and historians. Each adds url and trigger, ordered right after enable
 * and id. Trigger is typed object, so it holds whatever shape deserialization produces.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TORDEVAN;

public class DriverConfigTaskJson : BaseConfigTaskJson
{
    [JsonProperty(Order = -8)]
    public string url { get; set; }

    [JsonProperty(Order = -7)]
    public object trigger { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public bool? readOnly { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string @default { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string role { get; set; }

    public DriverConfigTaskJson()
    {
        readOnly = false;
        // Without a trigger from the source, a driver task gets the single value "1000", and
        // readOnly is false rather than null.
        trigger = new List<string>() { "1000" };
    }
}

public class HistorianConfigTaskJson : BaseConfigTaskJson
{
    [JsonProperty(Order = -8)]
    public string url { get; set; }

    [JsonProperty(Order = -7)]
    public object trigger { get; set; }

    /// <summary>
    /// A historian task defaults to an empty url and an empty trigger list.
    /// </summary>
    public HistorianConfigTaskJson()
    {
        url = "";
        trigger = new List<string>();
    }
}
