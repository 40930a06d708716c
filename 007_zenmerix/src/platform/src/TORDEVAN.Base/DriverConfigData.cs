/*
 * Driver tag record built from a CSV row, adding address, type, length and scale to the base
 * fields.
 */
namespace TORDEVAN;

public abstract class DriverConfigData<DXData> : BaseConfigData<DXData> where DXData : IConfigData<DXData>
{
    public string address { get; set; }

    public string type { get; set; }

    public int length { get; set; }

    public double scale { get; set; }

    public DriverConfigData() { }

    public DriverConfigData(DriverConfigDataCsv src, string moduleId, string taskId) : base(src)
    {
        if (src != null)
        {
            // This runs after the base constructor, so it replaces the plain CSV name with the
            // composed tag name.
            this.name = Common.ComposeTagName(moduleId, taskId, src.name);
            this.address = src.address;
            this.type = src.type;
            this.length = int.TryParse(src.length, out var len) ? len : -1;
            // Parsing uses invariant culture with thousands separators allowed, so "1,000.5" gives
            // 1000.5. Unparsable text gives 1, just as unparsable length gives -1.
            this.scale = double.TryParse(src.scale, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var scale) ? scale : 1;
        }
    }
}
