/*
 * Driver root document, adding an update list that starts empty and a watchdog that is omitted
 * from JSON when it is 0.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;

namespace TORDEVAN;

public class DriverConfigJson<DXTask> : BaseConfigJson<DXTask> where DXTask : BaseConfigTaskJson
{
    public List<string> update { get; set; }

    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    [DefaultValue(0)]
    public int watchdog { get; set; }

    public DriverConfigJson()
    {
        update = new List<string>();
    }
}
