using System.Collections.Generic;
using System.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace evnoto;


/// <summary>
/// Omron FINS protocol driver configuration (local/PC-side).
/// Common settings are provided by DriverConfigJson's `meta` and `task`.
/// </summary>
public class FinsConfigJson : TORDEVAN.DriverConfigJson<FinsConfigTaskJson> {

    /// <summary>
    /// Default Omron FINS driver configuration.
    /// </summary>
    public static FinsConfigJson Default() {
        // The header bytes match the FinsConfigTaskJson constructor defaults, so saving this
        // config and loading it back gives the same values. If either default set is changed, the
        // other should be changed with it.
        FinsConfigJson cfg = new() { id = "fins", meta = new TORDEVAN.BaseConfigMeta { name = "evnoto" }, update = new() { "1000" }, task = new() {
            new() { enable = true, id = "fins01", desc = "Omron FINS driver", url = "127.0.0.1:9600", trigger = new List<string> { "1000" },
                DA1 = 0x00, DA2 = 0x00, DNA = 0x00, ICF = 0x80, SA1 = 0x67, SA2 = 0x00, SNA = 0x00, SID = 0x00, readOnly = false,
                data = new() { new() { { "$csv", "evnoto.csv" } } }
            }
        } };
        return cfg;
    }

}

/// <summary>
/// <inheritdoc/> Task configuration.
/// </summary>
public class FinsConfigTaskJson : TORDEVAN.DriverConfigTaskJson {

    /// <summary>DA1: destination unit address (PC).</summary>
    public byte DA1 { get; set; }

    /// <summary>DA2: reserved (typically 0x00).</summary>
    public byte DA2 { get; set; }

    /// <summary>DNA: reserved (typically 0x00).</summary>
    public byte DNA { get; set; }

    /// <summary>ICF: Information Control Field.</summary>
    public byte ICF { get; set; }

    /// <summary>SA1: source unit address (PLC).</summary>
    public byte SA1 { get; set; }

    /// <summary>SA2: reserved (typically 0x00).</summary>
    public byte SA2 { get; set; }

    /// <summary>SNA: source network address.</summary>
    public byte SNA { get; set; }

    /// <summary>SID: service ID.</summary>
    public byte SID { get; set; }

    /// <summary>
    /// Reverse mode. Defines how multi-byte/consecutive bit addresses are interpreted. Default is false.
    /// </summary>
    [DefaultValue(false), JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
    public new bool reverse { get; set; }

    /// <summary>
    /// Use UDP communication. Default is false.
    /// </summary>
    [DefaultValue(false), JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
    public bool udp { get; set; }

    /// <summary>
    /// TCP read/write timeout (ms). Default is 500.
    /// </summary>
    [DefaultValue(500), JsonProperty(DefaultValueHandling = DefaultValueHandling.Include)]
    public int timeout { get; set; } = 500;

    /// <summary>
    /// Data format for byte arrays (multi-register words and multi-byte int/float/double). Supported: ABCD, BADC, CDAB, DCBA. Default is CDAB;
    /// </summary>
    public string? dataFormat { get; set; }

    /// <summary>
    /// Initialization function.
    /// </summary>
    public FinsConfigTaskJson() {
        // Default values
        DA1 = 0x00;
        DA2 = 0x00;
        DNA = 0x00;
        ICF = 0x80;
        SA1 = 0x67;
        SA2 = 0x00;
        SNA = 0x00;
        SID = 0x00;
        // Json.NET runs this constructor before applying JSON values. Every header byte and
        // dataFormat therefore keeps the value set here when its key is missing from the file.
        dataFormat = "CDAB";
    }
}

/// <summary>
/// CSV data item configuration (FINS).
/// </summary>
public class FinsConfigDataCsv : TORDEVAN.DriverConfigDataCsv {

    /// <summary>
    /// Maximum number of addresses to include in each FINS read request for this tag. −1 means inherit from device default.
    /// </summary>
    public string? batch { get; set; }
}

/// <summary>
/// <inheritdoc/> Configuration item.
/// </summary>
public class FinsConfigData : TORDEVAN.DriverConfigData<FinsConfigData> {

    /// <summary>
    /// Maximum number of addresses per request for this tag. -1 inherits from task settings.
    /// </summary>
    public int batch { get; set; }

    /// <summary>
    /// Initialization (empty constructor).
    /// </summary>
    public FinsConfigData() : base() { }

    /// <summary>
    /// Initialization (from CSV data item configuration).
    /// </summary>
    public FinsConfigData(FinsConfigDataCsv src, string moduleId, string deviceId) : base(src, moduleId, deviceId) {
        if (src != null) {
            // A null, empty or non-numeric batch value fails TryParse and becomes -1, which marks
            // the item as inheriting the task setting. When src is null, the constructor leaves
            // batch at 0 instead.
            batch = int.TryParse(src.batch, out int val) ? val : -1;
        }
    }

    /// <summary>
    /// FINS data item dynamic creator.
    /// </summary>
    /// <inheritdoc/>
    public override FinsConfigData Create(dynamic src, string moduleId, string taskId)
        => new(src, moduleId, taskId);
}

/// <summary>
/// <inheritdoc/> Configuration item.
/// </summary>
public class FinsConfigTask : TORDEVAN.DriverConfigTask<FinsConfigTask, FinsConfigData, FinsConfigDataCsv> {

    /// <summary>
    /// DA1: destination unit address (PC). Default is 0x00 (PC).
    /// </summary>
    public byte DA1 { get; set; }

    /// <summary>
    /// DA2: reserved (typically 0x00).
    /// </summary>
    public byte DA2 { get; set; }

    /// <summary>
    /// DNA: reserved (typically 0x00).
    /// </summary>
    public byte DNA { get; set; }

    /// <summary>
    /// ICF: Information Control Field.
    /// </summary>
    public byte ICF { get; set; }

    /// <summary>
    /// SA1: source unit address (PLC).
    /// </summary>
    public byte SA1 { get; set; }

    /// <summary>
    /// SA2: reserved (typically 0x00).
    /// </summary>
    public byte SA2 { get; set; }

    /// <summary>
    /// SNA: source network address.
    /// </summary>
    public byte SNA { get; set; }

    /// <summary>
    /// SID: service ID.
    /// </summary>
    public byte SID { get; set; }

    /// <summary>
    /// Reverse mode. Defines how multi-byte/consecutive bit addresses are interpreted.
    /// </summary>
    public bool reverse { get; set; }

    /// <summary>
    /// Use UDP communication.
    /// </summary>
    public bool udp { get; set; }

    /// <summary>
    /// Default maximum number of addresses per read for all items in this task.
    /// </summary>
    public int batch { get; set; }

    /// <summary>
    /// Timeout in milliseconds for FINS TCP communication.
    /// </summary>
    public int timeout { get; set; }

    /// <summary>
    /// Data format for byte arrays (multi-register words and multi-byte int/float/double). Supported: ABCD, BADC, CDAB, DCBA. Default is ABCD;
    /// </summary>
    public HslCommunication.Core.DataFormat dataFormat { get; set; }

    /// <summary>
    /// Number of consecutive failures in connecting or communicating with workstation or equipment.
    /// </summary>
    public int consecutiveFailures { get; set; }

    /// <summary>
    /// Circuit breaker is on?
    /// </summary>
    public bool circuitOpen { get; set; }

    /// <summary>
    /// If the circuit breaker is on, which time to open?
    /// </summary>
    public System.DateTime circuitOpenedAt { get; set; }


    /// <summary>
    /// These counters are long, so they are not expected to overflow during long-running operation.
    /// </summary>
    public long recvCount { get; set; }
    public long sendCount { get; set; }
    public long maxCycleTime { get; set; }
    /// <summary>
    /// This starts above any realistic cycle time, so the first measured cycle always replaces it
    /// as the minimum. The literal needs the L suffix because it exceeds the int range.
    /// </summary>
    public long minCylcleTime { get; set; } = 9999999999L;
    public System.Collections.Concurrent.ConcurrentDictionary<int, long> totalCycleTime { get; set; }
    public System.Collections.Concurrent.ConcurrentDictionary<int, int> batchCount { get; set; }
    public System.Collections.Concurrent.ConcurrentDictionary<string, long> sendTime { get; set; }


    // Separate lists by datatype
    public List<KeyValuePair<string, string>> boolBatch { get; set; }
    public List<KeyValuePair<string, string>> doubleBatch { get; set; }
    public List<KeyValuePair<string, string>> floatBatch { get; set; }
    public List<KeyValuePair<string, string>> int16Batch { get; set; }
    public List<KeyValuePair<string, string>> int32Batch { get; set; }
    public List<KeyValuePair<string, string>> int64Batch { get; set; }
    public List<KeyValuePair<string, string>> uint16Batch { get; set; }
    public List<KeyValuePair<string, string>> uint32Batch { get; set; }
    public List<KeyValuePair<string, string>> uint64Batch { get; set; }

    // === Word area fields ===
    // Tags for D, DM, W, H, AR areas (1 word each)
    public List<KeyValuePair<string, string>> wordTags { get; set; }

    // Extracted boolean ranges from word areas
    public List<(string areaType, ushort address)> wordBoolRanges { get; set; }

    // Word headers (D000000, W010100, ...)
    public string[] wordHeaders { get; set; }

    // Word header uniqueness checking
    public Dictionary<string, int> wordHeaderIndex { get; set; }

    // === Direct-bit area fields ===
    // Tags for CIO, WR, TR, DR areas (direct bit, 1 byte each)
    public List<KeyValuePair<string, string>> directBooleanTags { get; set; }

    // Timer tags
    public List<KeyValuePair<string, string>> timTags { get; set; }

    // Direct boolean range
    public List<(string areaType, ushort address)> directBoolRanges { get; set; }

    // Direct-bit area headers (CIOaddress.bit, WRaddress.bit, ...)
    public string[] directUniqueAddresses { get; set; }

    // Direct-bit area uniqueness checking
    public Dictionary<string, int> directAddressIndex { get; set; }

    // === DOUBLE ranges === 
    public List<(string registerType, ushort address)> doubleRanges { get; set; }
    public string[] doublePaddedAddresses { get; set; }
    public Dictionary<string, int> doubleAddressIndex { get; set; }

    // === FLOAT ranges ===
    public List<(string registerType, ushort address)> floatRanges { get; set; }
    public string[] floatPaddedAddresses { get; set; }
    public Dictionary<string, int> floatAddressIndex { get; set; }

    // === INT16 ranges ===
    public List<(string registerType, ushort address)> int16Ranges { get; set; }
    public string[] int16Addresses { get; set; }
    public Dictionary<string, int> int16AddressIndex { get; set; }

    // === INT32 ranges ===
    public List<(string registerType, ushort address)> int32Ranges { get; set; }
    public string[] int32PaddedAddresses { get; set; }
    public Dictionary<string, int> int32AddressIndex { get; set; }

    // === INT64 ranges ===
    public List<(string registerType, ushort address)> int64Ranges { get; set; }
    public string[] int64PaddedAddresses { get; set; }
    public Dictionary<string, int> int64AddressIndex { get; set; }

    // === UINT16 ranges ===
    public List<(string registerType, ushort address)> uint16Ranges { get; set; }
    public string[] uint16Addresses { get; set; }
    public Dictionary<string, int> uint16AddressIndex { get; set; }

    // === UINT32 ranges ===
    public List<(string registerType, ushort address)> uint32Ranges { get; set; }
    public string[] uint32PaddedAddresses { get; set; }
    public Dictionary<string, int> uint32AddressIndex { get; set; }

    // === UINT64 ranges ===
    public List<(string registerType, ushort address)> uint64Ranges { get; set; }
    public string[] uint64PaddedAddresses { get; set; }
    public Dictionary<string, int> uint64AddressIndex { get; set; }


    /// <summary>
    /// Task-level Omron FINS configuration class.
    /// </summary>
    public FinsConfigTask() : base() { }

    /// <summary>
    /// Create task configuration from a JSON config item.
    /// </summary>
    public FinsConfigTask(FinsConfigTaskJson src, string configPath, string moduleId, ref List<TORDEVAN.StatusMessage> msg) : base(src, configPath, moduleId, ref msg) {
        // When src is null, every collection below stays null, including the statistics
        // dictionaries and the per-type batch lists. Code using this task must not assume they
        // were created.
        if (src != null) {

            // Initialize cycle statistics
            sendTime = new System.Collections.Concurrent.ConcurrentDictionary<string, long>();
            batchCount = new System.Collections.Concurrent.ConcurrentDictionary<int, int>();
            totalCycleTime = new System.Collections.Concurrent.ConcurrentDictionary<int, long>();

            // The header bytes are copied unchanged. No range or consistency check is made here.
            DA1 = src.DA1;
            DA2 = src.DA2;
            DNA = src.DNA;
            ICF = src.ICF;
            SA1 = src.SA1;
            SA2 = src.SA2;
            SNA = src.SNA;
            SID = src.SID;

            // src is typed as FinsConfigTaskJson, so this reads the `new` reverse declared there,
            // not the hidden base member. Casting src to the base type would read a different
            // property.
            reverse = src.reverse;
            udp = src.udp;

            // FINS TCP timeout default 500 ms
            timeout = src.timeout <= 0 ? 500 : src.timeout;

            // Parse dataFormat: support ABCD, BADC, CDAB, DCBA (case-insensitive)
            dataFormat = HslCommunication.Core.DataFormat.ABCD; // default
            // A null, empty or whitespace value skips the switch and keeps ABCD. A JSON task
            // object built by its constructor carries "CDAB" unless the file overrides it, so the
            // CDAB default only reaches this point when that constructor ran.
            if (!string.IsNullOrWhiteSpace(src.dataFormat)) {
                // Matching is case-insensitive, so "cdab" selects CDAB. Any string other than the
                // four names falls back to ABCD without adding a status message.
                switch (src.dataFormat.ToUpper()) {
                    case "ABCD": dataFormat = HslCommunication.Core.DataFormat.ABCD; break;
                    case "BADC": dataFormat = HslCommunication.Core.DataFormat.BADC; break;
                    case "CDAB": dataFormat = HslCommunication.Core.DataFormat.CDAB; break;
                    case "DCBA": dataFormat = HslCommunication.Core.DataFormat.DCBA; break;
                    default: dataFormat = HslCommunication.Core.DataFormat.ABCD; break;
                }
            }

            // Initialize lists by datatype
            boolBatch = new();
            doubleBatch = new();
            floatBatch = new();
            int16Batch = new();
            int32Batch = new();
            int64Batch = new();
            uint16Batch = new();
            uint32Batch = new();
            uint64Batch = new();
        }
    }

    /// <summary>
    /// FINS task configuration dynamic creator.
    /// </summary>
    public override FinsConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<TORDEVAN.StatusMessage> msg)
      => new(src, srcPath, moduleId, ref msg);

}


/// <summary>
/// <inheritdoc/> Configuration.
/// </summary>
public class FinsConfig : TORDEVAN.DriverConfig<FinsConfig, FinsConfigTask, FinsConfigTaskJson> {

    /// <summary>
    /// Initialization (empty constructor).
    /// </summary>
    public FinsConfig() : base() { }

    /// <summary>
    /// Create configuration from a JSON config item.
    /// </summary>
    public FinsConfig(FinsConfigJson src, string srcPath, ref List<TORDEVAN.StatusMessage> msg) : base(src, srcPath, ref msg) {
        // The default device is added only when task is null. An empty task list is kept as is and
        // yields no tasks. This default url has no port, unlike the one from Default().
        if (src != null && src.task == null) {
            // The config's own id is passed as the moduleId of the generated task.
            task.Add(new(new() {
                enable = true, id = "device01", desc = "Omron FINS driver", url = "127.0.0.1", trigger = new List<string> { "1000" },
                DA1 = 0x00, DA2 = 0x00, DNA = 0x00, ICF = 0x80, SA1 = 0x67, SA2 = 0x00, SNA = 0x00, SID = 0x00, readOnly = false,
                data = new() { new() { { "$csv", "evnoto.csv" } } }
            }, srcPath, id, ref msg));
        }
    }

    /// <summary>
    /// FINS configuration dynamic creator.
    /// </summary>
    public override FinsConfig Create(dynamic src, string srcPath, ref List<TORDEVAN.StatusMessage> msg) => new(src, srcPath, ref msg);

}
