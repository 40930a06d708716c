/*
 * Defines the configuration types for a PROFINET driver: the JSON shapes with their defaults, the
 * runtime task that holds connection settings and per-type read caches, and the data rows. Loading
 * starts with ProfinetConfigJson, which goes to the ProfinetConfig constructor, and each task JSON
 * becomes a ProfinetConfigTask through the base classes. The Create overrides rebuild objects from
 * untyped sources through dynamic dispatch. Imported payloads are matched to CSV rows by position,
 * and each row's address is then normalized.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using TORDEVAN;

namespace dxprofinet
{
    /// <summary>
    /// Typed form of one imported entry: ImportIGXtoDX takes the address from path and the row
    /// length from length.
    /// </summary>
    public class JALBEDEXProfinetPayload : JALBEDEXDriverPayload
    {
        public string path { get; set; }
        public int batch { get; set; }
        public int length { get; set; }
    }

    public class ProfinetConfigJson : DriverConfigJson<ProfinetConfigTaskJson>
    {
        /// <summary>
        /// Each call builds a new instance holding one task whose data comes from the CSV file
        /// named by its "$csv" entry.
        /// </summary>
        public static ProfinetConfigJson Default()
        {
            return new ProfinetConfigJson()
            {
                id = "profinet",
                update = new List<string>() { "1000" },
                meta = new BaseConfigMeta() { name = "dxprofinet" },
                task = new List<ProfinetConfigTaskJson>()
                {
                    new ProfinetConfigTaskJson
                    {
                        id = "plc1",
                        url = "127.0.0.1:102",
                        slot = 0,
                        trigger = new object[] { 1000 },
                        timeout = 3000,
                        data = new List<Dictionary<string, object>>{new Dictionary<string, object>(){ { "$csv", "dxprofinet.csv" } } }
                    }
                }
            };
        }
    }

    public class ProfinetConfigTaskJson : DriverConfigTaskJson
    {
        public string model { get; set; } = "S7-1200";

        public int localTSAP { get; set; } = 4096;
        public int destTSAP { get; set; } = 768; //0x0300;


        public byte rack { get; set; }
        public byte slot { get; set; }
        /// <summary>
        /// Declared as object so the JSON can hold any value here; the task copies it unchanged.
        /// </summary>
        public object timeout { get; set; } = 3000;
    }

    public class ProfinetConfigData : DriverConfigData<ProfinetConfigData>
    {
        public ProfinetConfigData()
        {

        }

        public ProfinetConfigData(DriverConfigDataCsv src, string moduleId, string taskId) : base(src, moduleId, taskId)
        {

        }

        /// <summary>
        /// Casting to dynamic picks the constructor at runtime from the actual type of src; a src
        /// that is not a DriverConfigDataCsv has no matching overload and fails with a binder
        /// exception.
        /// </summary>
        public override ProfinetConfigData Create(object src, string moduleId, string taskId)
        {
            return new ProfinetConfigData((dynamic)src, moduleId, taskId);
        }
    }

    public class ProfinetConfigTask : DriverConfigTask<ProfinetConfigTask, ProfinetConfigData, DriverConfigDataCsv>
    {
        public string model { get; set; }

        // Circuit breaker state
        public int consecutiveFailures { get; set; }
        public bool circuitOpen { get; set; }
        public DateTime circuitOpenedAt { get; set; }

        // Pre-computed batch lists per type
        public List<KeyValuePair<string, string>> boolBatch { get; set; }
        public List<KeyValuePair<string, string>> doubleBatch { get; set; }
        public List<KeyValuePair<string, string>> floatBatch { get; set; }
        public List<KeyValuePair<string, string>> int16Batch { get; set; }
        public List<KeyValuePair<string, string>> int32Batch { get; set; }
        public List<KeyValuePair<string, string>> int64Batch { get; set; }
        public List<KeyValuePair<string, string>> uint16Batch { get; set; }
        public List<KeyValuePair<string, string>> uint32Batch { get; set; }
        public List<KeyValuePair<string, string>> uint64Batch { get; set; }
        /// <summary>
        /// The batch lists above pair string keys with string values.
        /// </summary>
        public HashSet<string> batchTagNames { get; set; }

        // Per-type address arrays, per-address result index and contiguous ranges.
        public string[] doublePaddedAddresses { get; set; }
        public Dictionary<string, int> doubleAddressIndex { get; set; }
        /// <summary>
        /// Each range holds a start register and a count that must fit in a ushort (0–65535).
        /// </summary>
        public List<(string register, ushort count)> doubleRanges { get; set; }

        public string[] floatPaddedAddresses { get; set; }
        public Dictionary<string, int> floatAddressIndex { get; set; }
        public List<(string register, ushort count)> floatRanges { get; set; }

        public string[] int16Addresses { get; set; }
        public Dictionary<string, int> int16AddressIndex { get; set; }
        public List<(string register, ushort count)> int16Ranges { get; set; }

        public string[] int32PaddedAddresses { get; set; }
        public Dictionary<string, int> int32AddressIndex { get; set; }
        public List<(string register, ushort count)> int32Ranges { get; set; }

        public string[] int64PaddedAddresses { get; set; }
        public Dictionary<string, int> int64AddressIndex { get; set; }
        public List<(string register, ushort count)> int64Ranges { get; set; }

        public string[] uint16Addresses { get; set; }
        public Dictionary<string, int> uint16AddressIndex { get; set; }
        public List<(string register, ushort count)> uint16Ranges { get; set; }

        public string[] uint32PaddedAddresses { get; set; }
        public Dictionary<string, int> uint32AddressIndex { get; set; }
        public List<(string register, ushort count)> uint32Ranges { get; set; }

        public string[] uint64PaddedAddresses { get; set; }
        public Dictionary<string, int> uint64AddressIndex { get; set; }
        public List<(string register, ushort count)> uint64Ranges { get; set; }

        public int localTSAP { get; set; }
        public int destTSAP { get; set; }

        public byte rack { get; set; }
        public byte slot { get; set; }
        public object timeout { get; set; }

        public ProfinetConfigTask()
        {

        }

        /// <summary>
        /// The base constructor runs first; with a null src only the base fields are set, so model
        /// stays null, both TSAPs 0 and timeout null.
        /// </summary>
        public ProfinetConfigTask(ProfinetConfigTaskJson src, string configPath, string moduleId, ref List<StatusMessage> msg) : base(src, configPath, moduleId, ref msg)
        {
            if (src != null)
            {
                this.model = src.model;
                this.localTSAP = src.localTSAP;
                this.destTSAP = src.destTSAP;
                this.rack = src.rack;
                this.slot = src.slot;
                this.timeout = src.timeout;
            }
        }

        /// <summary>
        /// Each raw object is serialized and deserialized again to turn it into a typed payload.
        /// Payloads are paired with rows by index, so rawData needs at least csvData.Count entries
        /// or the indexer throws, and extra raw entries are ignored. Rows are changed in place.
        /// </summary>
        public override void ConvertJALBEDEXData(ref List<DriverConfigDataCsv> csvData, List<object> rawData)
        {
            List<JALBEDEXProfinetPayload> jalbedexData = rawData.Select(x => (JALBEDEXProfinetPayload)JsonConvert.DeserializeObject<JALBEDEXProfinetPayload>(JsonConvert.SerializeObject(x))).ToList();

            for (int i = 0; i < csvData.Count; i++)
            {
                ImportIGXtoDX(csvData[i], jalbedexData[i]);
            }
        }

        public void ImportIGXtoDX(DriverConfigDataCsv dxData, JALBEDEXProfinetPayload jalbedexData)
        {
            // The base import runs first, so the path and length set below override anything it
            // wrote.
            base.ImportIGXtoDX(dxData, jalbedexData);

            // A blank or whitespace path keeps the current address.
            if (!string.IsNullOrWhiteSpace(jalbedexData.path))
            {
                dxData.address = jalbedexData.path;
            }
            // Zero or a negative length keeps the current length; a positive value is stored as
            // text, e.g. 4 becomes "4".
            if (jalbedexData.length > 0)
            {
                dxData.length = jalbedexData.length.ToString();
            }

            // Remove a period that follows a segment ending in a letter and precedes a
            // numeric segment, e.g. `DB1.DBW.10` becomes `DB1.DBW10`.
            string pattern = @"(?<=(?:^|\.)[^.]*[A-Za-z])\.(?=\d+(?:\.|$))";
            // Runs after the path override, so imported and existing addresses are both
            // normalized; a null address makes Regex.Replace throw. The lookbehind needs the
            // segment before the dot to end in a letter, and the lookahead needs digits followed
            // by a dot or the end. So `DB1.DBX.0.1` becomes `DB1.DBX0.1`, while the dot in
            // `DB1.10` stays because "DB1" ends in a digit.
            dxData.address = System.Text.RegularExpressions.Regex.Replace(dxData.address, pattern, "");
        }

        public override ProfinetConfigTask Create(object src, string srcPath, string moduleId, ref List<StatusMessage> msg)
        {
            // Dynamic dispatch picks the JSON constructor when src is a ProfinetConfigTaskJson;
            // another type has no matching overload and throws at runtime.
            return new ProfinetConfigTask((dynamic)src, srcPath, moduleId, ref msg);
        }
    }

    public class ProfinetConfig : DriverConfig<ProfinetConfig, ProfinetConfigTask, ProfinetConfigTaskJson>
    {
        public ProfinetConfig()
        {
        }

        public ProfinetConfig(ProfinetConfigJson src, string srcPath, ref List<StatusMessage> msg) : base(src, srcPath, ref msg)
        {
            // The fallback task is added only when a JSON object exists but has no task list; a
            // null src adds nothing. The task gets this.id as its moduleId, and its url has no
            // port, unlike the one in Default.
            if (src != null && src.task == null)
            {
                this.task.Add(new ProfinetConfigTask(new ProfinetConfigTaskJson
                {
                    enable = true,
                    id = "plc1",
                    url = "127.0.0.1",
                    trigger = new object[] { 1000 },
                    timeout = 3000,
                    readOnly = false,
                    data = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "$csv", "dxprofinet.csv" } } }
                }, srcPath, this.id, ref msg));
            }
        }

        public override ProfinetConfig Create(object src, string srcPath, ref List<StatusMessage> msg)
        {
            // Like the other Create overrides, this relies on src being a ProfinetConfigJson at
            // runtime.
            return new ProfinetConfig((dynamic)src, srcPath, ref msg);
        }
    }
}
