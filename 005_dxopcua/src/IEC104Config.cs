using TORDEVAN;

namespace dxiec104
{
    /// <summary>
    /// Represents a configuration tag with extended properties, inheriting from BaseConfigData.
    /// </summary>
    public partial class IEC104ConfigData : BaseConfigData<IEC104ConfigData>
    {
        /// <summary>
        /// Common Address of the object.
        /// </summary>
        public int ca { get; set; }
        /// <summary>
        /// Value scaling factor.
        /// </summary>
        public double scale { get; set; }

        /// <summary>
        /// ParseFromMap
        /// </summary>
        /// <param name="map"></param>
        /// <returns></returns>
        static public IEC104ConfigData ParseFromMap(Dictionary<string, string> map)
        {
            // Maps one CSV row to a tag, with keys matching CSV_DEFAULT_CONTENT:
            // disable,name,description,address,length,default,scale,ca. The "default" column fills
            // constant. Monitored addresses take the form "<type>.<ioa>", for example
            // "M_ME_NC.1001". They are matched without regard to case, and only together with ca.
            // Command addresses take the form "<type>.<ioa>[.SelectExecuteValue][.<pulse>]". scale
            // multiplies received measured values and divides setpoint writes, so a scale of 0
            // reads every measured value as 0 and sends every setpoint as 0.
            return new IEC104ConfigData()
            {
                disable = ParseAPI.ParseValueOrDefaultToFalse(ref map, "disable"),
                name = ParseAPI.ParseValueOrDefaultToEmpty(ref map, "name"),
                description = ParseAPI.ParseValueOrDefaultToEmpty(ref map, "description"),
                address = ParseAPI.ParseValueOrDefaultToEmpty(ref map, "address"),
                length = ParseAPI.ParseValueOrDefaultToZero(ref map, ["length"]),
                constant = ParseAPI.ParseValueOrDefaultToNull(ref map, "default"),
                scale = ParseAPI.ParseValueOrDefaultToZero(ref map, "scale"),
                ca = ParseAPI.ParseValueOrDefaultToZero(ref map, "ca")
            };
        }
    }

    /// <summary>
    /// Represents a configuration csv file interrogated output
    /// </summary>
    public class IEC104ConfigDataCsv
    {
        /// <summary>
        /// signalAddress.
        /// </summary>
        public required string SignalIOA { get; set; }
        /// <summary>
        /// asduAddress.
        /// </summary>
        public int CA { get; set; }
        /// <summary>
        /// SignalType
        /// </summary>
        public required string SignalType { get; set; }
        /// <summary>
        /// Value
        /// </summary>
        public required string Value { get; set; }
    }

    /// <summary>
    /// Represents a configuration grouping tags with extended properties, inheriting from BaseConfigTask.
    /// </summary>
    public class IEC104ConfigTask : BaseConfigTask<IEC104ConfigTask, IEC104ConfigData, IEC104ConfigDataCsv>
    {
        /// <summary>
        /// Gets or sets t0timeout_s — the connection establishment timeout (T₀), in seconds.
        /// </summary>
        public int t0 { get; set; } = 10;

        /// <summary>
        /// Gets or sets t1timeout_s — the send or test APDU timeout (T₁), in seconds.
        /// </summary>
        public int t1 { get; set; } = 15;

        /// <summary>
        /// Gets or sets t2timeout_s — the confirmation timeout for I-format APDUs (T₂), in seconds.
        /// </summary>
        public int t2 { get; set; } = 10;

        /// <summary>
        /// Gets or sets t3timeout_s — the idle timeout triggering a test frame (T₃), in seconds.
        /// </summary>
        public int t3 { get; set; } = 20;

        /// <summary>
        /// Gets or sets k — the maximum number of unacknowledged I-format APDUs a sender may have outstanding. Must be ≥ 1.
        /// </summary>
        public int k { get; set; } = 12;

        /// <summary>
        /// Gets or sets w — the acknowledgment window; must be ≤ 2/3 of k.
        /// </summary>
        public int w { get; set; } = 8;

        /// <summary>
        /// SizeOfCOT.
        /// </summary>
        public int sizeOfCOT { get; set; } = 1;
        /// <summary>
        /// OriginatorAddress.
        /// </summary>
        public int originatorAddress { get; set; } = 0;

        /// <summary>
        /// ParseFromMap to config task
        /// </summary>
        /// <param name="map"></param>
        /// <returns></returns>
        static public IEC104ConfigTask ParseFromMap(Dictionary<string, string> map)
        {
            // Each timer accepts any of its listed key spellings. The fallback values (10, 15, 10,
            // 20, 12, 8, 1, 0) repeat the property initializers, so change both together. Keep w
            // at or below two thirds of k: k 12 allows w up to 8. Tasks that share a url use only
            // the first registered task's link parameters. data starts empty and is filled after
            // this call.
            return new IEC104ConfigTask()
            {
                disable = ParseAPI.ParseValueOrDefaultToFalse(ref map, "disable"),
                id = ParseAPI.ParseValueOrDefaultToEmpty(ref map, "id"),
                name = ParseAPI.ParseValueOrDefaultToEmpty(ref map, "name"),
                url = ParseAPI.ParseValueOrDefaultToEmpty(ref map, "url"),
                scanrate = ParseAPI.ParseValueOrDefaultToZero(ref map, "scanrate_ms", "scanrate_s", "scanrate"),
                timeout = ParseAPI.ParseValueOrDefaultToZero(ref map, "timeout_ms", "timeout_s", "timeout"),
                maxPoll = ParseAPI.ParseValueOrDefaultToZero(ref map, "maxPoll", "pollSize"),

                t0 = ParseAPI.ParseValueOrDefaultTo(ref map, 10, "t0timeout_ms", "t0timeout_s", "t0timeout"),
                t1 = ParseAPI.ParseValueOrDefaultTo(ref map, 15, "t1timeout_ms", "t1timeout_s", "t1timeout"),
                t2 = ParseAPI.ParseValueOrDefaultTo(ref map, 10, "t2timeout_ms", "t2timeout_s", "t2timeout"),
                t3 = ParseAPI.ParseValueOrDefaultTo(ref map, 20, "t3timeout_ms", "t3timeout_s", "t3timeout"),
                k = ParseAPI.ParseValueOrDefaultTo(ref map, 12, "k"),
                w = ParseAPI.ParseValueOrDefaultTo(ref map, 8, "w"),
                sizeOfCOT = ParseAPI.ParseValueOrDefaultTo(ref map, 1, "sizeOfCOT"),
                originatorAddress = ParseAPI.ParseValueOrDefaultTo(ref map, 0, "originatorAddress"),

                data = new()
            };
        }
    }

    /// <summary>
    /// Represents a configuration tag with extended properties for JSON serialization.
    /// </summary>
    public class IEC104ConfigDataJson
    {
        /// <summary>
        /// Common Address of the object.
        /// </summary>
        public int ca { get; set; }
        /// <summary>
        /// Value scaling factor.
        /// </summary>
        public double scale { get; set; }
    }

    /// <summary>
    /// Represents a configuration grouping tags with extended properties for JSON serialization.
    /// </summary>
    public class IEC104ConfigTaskJson
    {
        /// <summary>
        /// Gets or sets t0 — the connection establishment timeout (T₀), in seconds.
        /// </summary>
        public int t0 { get; set; } = 10;

        /// <summary>
        /// Gets or sets t1 — the send or test APDU timeout (T₁), in seconds.
        /// </summary>
        public int t1 { get; set; } = 15;

        /// <summary>
        /// Gets or sets t2 — the confirmation timeout for I-format APDUs (T₂), in seconds.
        /// </summary>
        public int t2 { get; set; } = 10;

        /// <summary>
        /// Gets or sets t3 — the idle timeout triggering a test frame (T₃), in seconds.
        /// </summary>
        public int t3 { get; set; } = 20;

        /// <summary>
        /// Gets or sets k — the maximum number of unacknowledged I-format APDUs a sender may have outstanding. Must be ≥ 1.
        /// </summary>
        public int k { get; set; } = 12;

        /// <summary>
        /// Gets or sets w — the acknowledgment window; must be ≤ 2/3 of k.
        /// </summary>
        public int w { get; set; } = 8;
        /// <summary>
        /// SizeOfCOT.
        /// </summary>
        public int sizeOfCOT { get; set; } = 1;
        /// <summary>
        /// OriginatorAddress.
        /// </summary>
        public int originatorAddress { get; set; } = 0;
    }
}
