/*
 * Abstract base for typed configuration records, filled from one CSV row when a row is given; each
 * subclass supplies Create to build its own record type from a source object plus module and task
 * ids.
 */
namespace TORDEVAN;

public abstract class BaseConfigData<DXData> : IConfigData<DXData> where DXData : IConfigData<DXData>
{
    public bool enable { get; set; }

    public string name { get; set; }

    public string description { get; set; }
    public string @default { get; set; }

    public BaseConfigData() { }

    public BaseConfigData(BaseConfigDataCsv src)
    {
        if (src != null)
        {
            // The CSV column is a disable flag, so enable holds its inverse.
            enable = !ParseAPI.ToBool(src.disable);
            name = src.name;
            description = src.description;
            @default = src.@default;
        }
    }

    public abstract DXData Create(object src, string moduleId, string taskId);
}
