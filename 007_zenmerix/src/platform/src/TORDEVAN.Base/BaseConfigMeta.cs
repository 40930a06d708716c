/*
 * JSON metadata block; id is omitted from output when null.
 */
using Newtonsoft.Json;

namespace TORDEVAN;

public class BaseConfigMeta
{
    public string name { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string id { get; set; }
}
