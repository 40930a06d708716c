/*
 * Base classes that turn CSV rows into typed tag definitions. BaseConfigData copies the shared
 * columns, and DriverConfigData adds the driver columns and parses their numeric text. Subclasses
 * supply Create as the factory for their own concrete type.
 */
namespace TORDEVAN {
    public abstract class BaseConfigData<DXData> : IConfigData<DXData> where DXData : IConfigData<DXData> {
        public bool enable { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string @default { get; set; }

        public BaseConfigData () { }

        public BaseConfigData (BaseConfigDataCsv src) {
            if (src != null) {
                // The CSV holds a disable flag, so enable is its inverse: a row whose disable
                // parses as true becomes disabled.
                this.enable = !ParseAPI.ToBool (src.disable);
                this.name = src.name;
                this.description = src.description;
                this.@default = src.@default;
            }
        }

        public abstract DXData Create (object src, string moduleId, string taskId);
    }

    public abstract class DriverConfigData<DXData> : BaseConfigData<DXData> where DXData : IConfigData<DXData> {
        public string address { get; set; }
        public string type { get; set; }
        public int length { get; set; }
        public double scale { get; set; }

        public DriverConfigData () { }

        public DriverConfigData (DriverConfigDataCsv src, string moduleId, string taskId) : base (src) {
            if (src != null) {
                // Replaces the plain name set by the base constructor with one composed from the
                // module id, task id and row name.
                this.name = Common.ComposeTagName (moduleId, taskId, src.name);
                this.address = src.address;
                this.type = src.type;
                // An empty or unparsable length becomes -1, e.g. "abc" gives -1.
                this.length = int.TryParse (src.length, out var len) ? len : -1;
                // Uses the invariant culture and allows a sign, exponent and thousands separators,
                // so "1,000.5" gives 1000.5 and "1e-3" gives 0.001. Anything unparsable gives 1.
                this.scale = double.TryParse (src.scale, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var _scale) ? _scale : 1;
            }
        }
    }
}
