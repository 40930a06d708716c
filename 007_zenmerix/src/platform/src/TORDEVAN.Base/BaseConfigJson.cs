/*
 * JSON root document: an id, optional servers and meta, and a task list. The id defaults to "0"
 * and the task list starts empty. The default file name is stored beside the data but is never
 * serialized.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace TORDEVAN;

public class BaseConfigJson<DXTask> where DXTask : BaseConfigTaskJson
{
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, Order = -3)]
    public List<BaseConfigServerJson> servers { get; set; }

    [JsonProperty(Order = -4)]
    public string id { get; set; }

    [JsonProperty(NullValueHandling = NullValueHandling.Ignore, Order = -2)]
    public BaseConfigMeta meta { get; set; }

    [JsonProperty(Order = 1)]
    public List<DXTask> task { get; set; }

    public BaseConfigJson()
    {
        id = "0";
        task = new List<DXTask>();
    }

    protected string defaultFilename { get; set; }

    public void SetDefaultFilename(string name)
    {
        this.defaultFilename = name;
    }

    /// <summary>
    /// A blank or whitespace-only name counts as unset, so the shared constant is returned.
    /// </summary>
    public string GetDefaultFilename()
    {
        if (!string.IsNullOrWhiteSpace(defaultFilename))
            return defaultFilename;
        return Common.Constant.DEFAULTCSV_FILENAME;
    }
}
