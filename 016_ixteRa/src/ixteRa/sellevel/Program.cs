/*
 * Starts a driver module and defines its configuration types. Main hands a driver type, a built-in
 * default configuration, a description and the command-line args to Module.Start. The JSON classes
 * describe the configuration file: one module holds a list of tasks, and each task adds a CPU
 * number and a timeout. The runtime task class copies those two values from its JSON task and
 * holds mutable per-task state, plus typed batch and address tables. Each Create override lets the
 * generic base build the concrete type from a dynamic source.
 */
using TORDEVAN;

namespace sellevel;

class Program
{
    public static async Task Main(string[] args)
    {
        // Main only waits on Module.Start, so the process runs until that call finishes.
        await Module.Start<YokogawaLT>(YLTConfigJson.Default(), "performs read/write data from/to YogokawaLinkTcp for TORDEVAN project.", args);
    }
}

public class YLTConfigJson : DriverConfigJson<YLTConfigTaskJson>
{
    public static YLTConfigJson Default()
    {
        var r = new YLTConfigJson
        {
            id = "ylt",
            update = new List<string>{ "1000" },
            meta = new BaseConfigMeta { name = "sellevel" },
            task = new List<YLTConfigTaskJson>
            {
                new()
                {
                    id = "plc1",
                    url = "127.0.0.1:12289",
                    CpuNumber = 1,
                    trigger = 1000,
                    timeout = 3000,
                    data = new List<Dictionary<string, object?>?>
                    {
                        new()
                        {
                            // The "$csv" key makes this data entry name a CSV file, sellevel.csv,
                            // in place of inline tag rows.
                            ["$csv"] = "sellevel.csv"
                        }
                    }
                }
            }
        };
        return r;
    }
}

public class YLTConfigTaskJson : DriverConfigTaskJson
{
    public byte CpuNumber { get; set; }
    /// <summary>
    /// Typed object? so the JSON value is kept as given, and here it holds the int 3000.
    /// </summary>
    public object? timeout { get; set; }

    public YLTConfigTaskJson()
    {
        // An object built through this constructor from JSON that omits these fields keeps CPU 1
        // and a timeout of 3000.
        CpuNumber = 1;
        timeout = 3000;
    }
}

public class YLTConfigData : DriverConfigData<YLTConfigData>
{
    public YLTConfigData()
    {
    }

    public YLTConfigData(DriverConfigDataCsv src, string moduleId, string taskid) : base(src, moduleId, taskid)
    {
    }

    public override YLTConfigData Create(dynamic src, string moduleId, string taskid)
    {
        // Because src is dynamic, the constructor is chosen at run time, and only a
        // DriverConfigDataCsv source matches the three-argument overload.
        return new YLTConfigData(src, moduleId, taskid);
    }
}

public class YLTConfigTask : DriverConfigTask<YLTConfigTask, YLTConfigData, DriverConfigDataCsv>
{
    public byte CpuNumber { get; set; }
    public object? timeout { get; set; }

    /// <summary>
    /// Per-task state starts with zero failures, a closed circuit and DateTime.MinValue until some
    /// code changes it.
    /// </summary>
    public int consecutiveFailures { get; set; } = 0;
    public bool circuitOpen { get; set; } = false;
    public DateTime circuitOpenedAt { get; set; } = DateTime.MinValue;

    /// <summary>
    /// One list of string pairs for each value type, all null until assigned.
    /// </summary>
    public List<KeyValuePair<string, string>>? boolBatch   { get; set; }
    public List<KeyValuePair<string, string>>? doubleBatch  { get; set; }
    public List<KeyValuePair<string, string>>? floatBatch   { get; set; }
    public List<KeyValuePair<string, string>>? int16Batch   { get; set; }
    public List<KeyValuePair<string, string>>? int32Batch   { get; set; }
    public List<KeyValuePair<string, string>>? int64Batch   { get; set; }
    public List<KeyValuePair<string, string>>? uint16Batch  { get; set; }
    public List<KeyValuePair<string, string>>? uint32Batch  { get; set; }
    public List<KeyValuePair<string, string>>? uint64Batch  { get; set; }

    public HashSet<string>? batchTagNames { get; set; }

    /// <summary>
    /// Each numeric type has an address array, a string-to-int index and a list of (range, count)
    /// pairs, all null at first. The 16-bit types name their arrays without "Padded".
    /// </summary>
    public string[]? doublePaddedAddresses  { get; set; }
    public Dictionary<string, int>? doubleAddressIndex { get; set; }
    public List<(string Range, ushort Count)>? doubleRanges { get; set; }

    public string[]? floatPaddedAddresses   { get; set; }
    public Dictionary<string, int>? floatAddressIndex  { get; set; }
    public List<(string Range, ushort Count)>? floatRanges  { get; set; }

    public string[]? int16Addresses         { get; set; }
    public Dictionary<string, int>? int16AddressIndex  { get; set; }
    public List<(string Range, ushort Count)>? int16Ranges  { get; set; }

    public string[]? int32PaddedAddresses   { get; set; }
    public Dictionary<string, int>? int32AddressIndex  { get; set; }
    public List<(string Range, ushort Count)>? int32Ranges  { get; set; }

    public string[]? int64PaddedAddresses   { get; set; }
    public Dictionary<string, int>? int64AddressIndex  { get; set; }
    public List<(string Range, ushort Count)>? int64Ranges  { get; set; }

    public string[]? uint16Addresses        { get; set; }
    public Dictionary<string, int>? uint16AddressIndex { get; set; }
    public List<(string Range, ushort Count)>? uint16Ranges { get; set; }

    public string[]? uint32PaddedAddresses  { get; set; }
    public Dictionary<string, int>? uint32AddressIndex { get; set; }
    public List<(string Range, ushort Count)>? uint32Ranges { get; set; }

    public string[]? uint64PaddedAddresses  { get; set; }
    public Dictionary<string, int>? uint64AddressIndex { get; set; }
    public List<(string Range, ushort Count)>? uint64Ranges { get; set; }

    public YLTConfigTask()
    {
    }

    /// <summary>
    /// The base constructor runs first. With a null src, CpuNumber stays 0 and timeout stays null.
    /// </summary>
    public YLTConfigTask(YLTConfigTaskJson src, string configPath, string moduleId, ref List<StatusMessage> msg) : base(src, configPath, moduleId, ref msg)
    {
        if (src != null)
        {
            CpuNumber = src.CpuNumber;
            timeout   = src.timeout;
        }
    }

    public override YLTConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<StatusMessage> msg)
    {
        return new YLTConfigTask(src, srcPath, moduleId, ref msg);
    }
}

public class YLTConfig : DriverConfig<YLTConfig, YLTConfigTask, YLTConfigTaskJson>
{
    public YLTConfig()
    {
    }

    public YLTConfig(YLTConfigJson src, string srcPath, ref List<StatusMessage> msg) : base(src, srcPath, ref msg)
    {
        // The fallback task is added only when src exists and its task list is null. An empty list
        // gets no task. The fallback uses id "ylt1", port 11289 and an object-array trigger.
        if (src != null && src.task == null)
        {
            task.Add(new YLTConfigTask(new YLTConfigTaskJson
            {
                enable    = true,
                id        = "ylt1",
                url       = "127.0.0.1:11289",
                CpuNumber = 1,
                trigger   = new object[] { 1000 },
                timeout   = 3000,
                readOnly  = false,
                data      = new List<Dictionary<string, object?>?>
                {
                    new()
                    {
                        ["$csv"] = "sellevel.csv"
                    }
                }
            }, srcPath, id, ref msg));
        }
    }

    public override YLTConfig Create(dynamic src, string srcPath, ref List<StatusMessage> msg)
    {
        // As with the other factories, src binds at run time, so it must match YLTConfigJson.
        return new YLTConfig(src, srcPath, ref msg);
    }
}
