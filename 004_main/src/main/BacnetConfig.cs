using System.IO.BACnet;
using TORDEVAN;
using Newtonsoft.Json;

namespace quaneno
{

    /// <summary>
    /// Properties are strings so symbolic and numeric values both arrive as text. They are resolved
    /// later by MapObjectTypeName, MapPropertyName and BacnetConfigData.
    /// </summary>
    public class JALBEDEXBacnetPayload : JALBEDEXDriverPayload
    {
        public string? object_type { get; set; }
        public string? object_instance { get; set; }
        public string? object_property { get; set; }
        public string? object_index { get; set; }
    }


    public class BacnetConfigJson : DriverConfigJson<BacnetConfigTaskJson>
    {
        public static new BacnetConfigJson Default()
        {
            // Hides the base Default with new, so callers must name BacnetConfigJson.Default to
            // get this BACnet sample config.
            BacnetConfigJson config = new()
            {
                id = "module01",
                update = new List<string> { "1000" },
                meta = new()
                {
                    name = "quaneno"
                },
                task = new List<BacnetConfigTaskJson>
                {
                    new BacnetConfigTaskJson
                    {
                        enable = true,
                        id = "bacnet01",
                        url = "127.0.0.1:47808",
                        trigger = new List<string> { "1000" },
                        readOnly = false,
                        subscription = true,
                        watchdog = 1000,
                        deviceId = 0,
                        retry = 3,
                        data = new List<Dictionary<String, Object>> {
                            new() {
                                { "$csv", "quaneno.csv" }
                            }
                        }
                    }
                }
            };

            return config;
        }
    }

    /// <summary>Task-level (root) configuration: connection settings plus defaults.</summary>
    public class BacnetConfigTaskJson : DriverConfigTaskJson
    {
        /// <summary>Per-request retry count before reporting a tag as offline.</summary>
        public int retry { get; set; }
        /// <summary>Whether COV subscription is enabled for this task.</summary>
        public bool subscription { get; set; }

        /// <summary>Default device instance.</summary>
        public int deviceId { get; set; }
        /// <summary>MS/TP baud rate. Ignored for BACnet/IP.</summary>
        public int baudRate { get; set; }
        /// <summary>This node's own MS/TP MAC address (0-127). Ignored for BACnet/IP.</summary>
        public int master { get; set; }
        /// <summary>Highest MAC address polled by token passing (1-127). Ignored for BACnet/IP.</summary>
        public int max { get; set; }
        public int batch { get; set; }

        /// <summary>
        /// Newtonsoft builds this through the parameterless constructor, so keys missing from the
        /// JSON keep these defaults.
        /// </summary>
        public BacnetConfigTaskJson()
        {
            retry = 3;
            subscription = true;
            baudRate = 38400;
            master = 127;
            max = 127;
            batch = 1;
        }
    }

    /// <summary>CSV row for a single BACnet tag.</summary>
    public class BacnetConfigDataCsv : DriverConfigDataCsv
    {
        public uint objectType { get; set; }
        /// <summary>Property identifier, symbolic (presentValue, priorityArray, relinquishDefault)
        /// or numeric (85, 87, 104), passed straight to the engine.</summary>
        public string? property { get; set; }
        /// <summary>Array index into the property; 1-16 selects a priority-array slot, blank/0
        /// reads the whole array. Applies only to the priorityArray property.</summary>
        public string? index { get; set; }
        /// <summary>Write priority 1-16 for writes to the priority array (0 = engine default 16).
        /// Applies only to presentValue tags and is ignored for indexed (array-slot) tags, whose
        /// write path uses the slot index.</summary>
        public string? priority { get; set; }
    }

    /// <summary>A single BACnet tag. Inherits device + value locators from DriverConfigData.</summary>
    public class BacnetConfigData : DriverConfigData<BacnetConfigData>
    {
        public uint objectType { get; set; }

        public uint address { get; set; }

        /// <summary>Property identifier from CSV, symbolic (presentValue, priorityArray,
        /// relinquishDefault) or numeric (85, 87, 104); passed straight to the engine. Defaults to
        /// presentValue (85).</summary>
        public uint property { get; set; } = 85u;

        /// <summary>Array index into the property; 1-16 selects a priority-array slot, 0 means
        /// "no index" (read/write the whole Priority_Array as JSON).</summary>
        public uint index { get; set; }

        /// <summary>Write priority 1-16 for outgoing writes to the priority array (0 = engine default 16).</summary>
        public uint priority { get; set; }

        public BacnetConfigData()
        {
        }

        public BacnetConfigData(BacnetConfigDataCsv src, string moduleId, string taskId) : base(src, moduleId, taskId)
        {
            objectType = src.objectType;
            // Blank, non-numeric or negative text gives 0. The same applies to index and priority
            // below.
            address = uint.TryParse(src.address, out var addr) ? addr : 0;
            property = ParseProperty(src.property);
            // An unspecified property (or presentValue) means "use the object type's value property";
            // any other property - symbolic name or numeric id - is honoured verbatim.
            if (property == 85u)
                property = DefaultValueProperty(objectType);
            index = uint.TryParse(src.index, out var idx) ? idx : 0;
            priority = uint.TryParse(src.priority, out var pri) ? pri : 0;
        }

        /// <summary>
        /// The property a CSV row represents when none is specified. Program objects read
        /// Program_State (92); all other object types read Present_Value (85).
        /// </summary>
        internal static uint DefaultValueProperty(uint objectType)
        {
            return objectType switch
            {
                // Program (16) -> Program_State (92).
                16u => 92u,

                // Everything else reads Present_Value (85).
                _ => 85u,
            };
        }

        /// <summary>
        /// Resolves the CSV <c>property</c> cell to a numeric property identifier. Accepts a numeric
        /// id verbatim, or a symbolic name ("presentValue", "priorityArray", "relinquishDefault"),
        /// matched case-insensitively with spaces/underscores/hyphens ignored. Blank or unrecognised
        /// symbolic names default to presentValue.
        /// </summary>
        internal static uint ParseProperty(string? property)
        {
            if (string.IsNullOrWhiteSpace(property))
                return 85u;

            // Strips only spaces, underscores and hyphens, which is narrower than Normalize. Names
            // coming through MapPropertyName are already in canonical form.
            string norm = property.Trim().Replace(" ", "").Replace("_", "").Replace("-", "").ToLowerInvariant();
            switch (norm)
            {
                case "presentvalue": return 85u;
                case "priorityarray": return 87u;
                case "relinquishdefault": return 104u;
            }
            // Parses the untrimmed original, which works because uint.TryParse's default style
            // allows surrounding whitespace. Unrecognised names such as "statusFlags" fall through
            // to 85 without a warning.
            if (uint.TryParse(property, out var id)) return id;
            return 85u;
        }

        public override BacnetConfigData Create(dynamic src, string moduleId, string taskId)
        {
            // Src is dynamic, so the constructor is bound at runtime from its actual type, which
            // must be a BacnetConfigDataCsv.
            BacnetConfigData data = new(src, moduleId, taskId);
            return data;
        }


    }

    /// <summary>
    /// A single BACnet task: connection settings (built-in), writable flag, and the data collection.
    /// DataTask is autonomously created from the json model (initially read from json config file and later from configChange message).
    /// </summary>
    public class BacnetConfigTask : DriverConfigTask<BacnetConfigTask, BacnetConfigData, BacnetConfigDataCsv>
    {
        // shared config
        public int retry { get; set; }
        public uint deviceId { get; set; }
        public bool subscription { get; set; }

        public int baudRate { get; set; }
        public int master { get; set; }
        public int max { get; set; }
        public int batch { get; set; }

        public BacnetConfigTask()
        {
            retry = 3;
            subscription = true;

            baudRate = 38400;
            master = 127;
            max = 127;
            batch = 1;
        }

        public BacnetConfigTask(BacnetConfigTaskJson? src, string configPath, string moduleId, ref List<StatusMessage>? msg)
            : base(src, configPath, moduleId, ref msg)
        {
            // When src is null, retry, deviceId, subscription, baudRate, master, max and batch
            // keep their type defaults (0, false), not the values the parameterless constructor
            // sets, because this constructor does not chain to it.
            if (src != null)
            {
                // Retry is copied as-is, so 0 or a negative count is not replaced by the default.
                retry = src.retry;
                // Unchecked cast: a negative deviceId wraps, e.g. -1 becomes 4294967295.
                deviceId = (uint)src.deviceId;
                subscription = src.subscription;
                baudRate = src.baudRate > 0 ? src.baudRate : 38400;
                // Out-of-range values fall back to 127 rather than being clamped, so master 200
                // gives 127 and so does max 0. Master accepts 0, but max needs at least 1.
                master = (src.master >= 0 && src.master <= 127) ? src.master : 127;
                max = (src.max >= 1 && src.max <= 127) ? src.max : 127;
                batch = src.batch > 0 ? src.batch : 1;
            }
            // Runs whether or not src is null, and returns early while dataVal is null.
            ValidatePriorityConfig(ref msg);
        }

        /// <summary>
        /// Validates <c>index</c> and <c>priority</c> against BACnet semantics, resetting an
        /// out-of-range or conflicting field to 0 (read-/write-whole / engine default) with a
        /// warning. Each is meaningful only in its own context: <c>index</c> is an array slot into
        /// the priority array (1-16) and applies only to the priorityArray property; <c>priority</c>
        /// is a write level (1-16) applied only for presentValue tags, since indexed (array-slot)
        /// writes use the slot index instead.
        /// </summary>
        internal void ValidatePriorityConfig(ref List<StatusMessage>? msg)
        {
            if (dataVal == null) return;
            foreach (BacnetConfigData d in dataVal)
            {
                bool isPriorityArray = d.property == 87u;

                // index: only meaningful for property priorityArray; otherwise nothing reads a slot.
                if (d.index > 0 && !isPriorityArray)
                {
                    msg?.Add(new StatusMessage { Type = StatusType.TASK_WARNING,
                        Message = $"Tag '{d.name}': 'index' applies only to property 'priorityArray'; ignored."
                    });
                    d.index = 0;
                }
                else if (d.index > 16)
                {
                    msg?.Add(new StatusMessage { Type = StatusType.TASK_WARNING,
                        Message = $"Tag '{d.name}': 'index' must be 1-16; reading the whole Priority_Array as JSON instead."
                    });
                    d.index = 0;
                }

                // priority: a write level for presentValue, not valid for array properties or for an
                // indexed (array-slot) tag - the array-write path's priority is implicit in the slot
                // index and is ignored there.
                if (d.priority > 16)
                {
                    msg?.Add(new StatusMessage { Type = StatusType.TASK_WARNING,
                        Message = $"Tag '{d.name}': 'priority' must be 1-16; writes will not specify a priority."
                    });
                    d.priority = 0;
                }
                else if (d.priority != 0 && isPriorityArray && d.index > 0)
                {
                    msg?.Add(new StatusMessage { Type = StatusType.TASK_WARNING,
                        Message = $"Tag '{d.name}': 'priority' is ignored on a priority-array slot tag; writes use the slot index {d.index}."
                    });
                    d.priority = 0;
                }
                else if (d.priority != 0 && d.property != 85u)
                {
                    msg?.Add(new StatusMessage { Type = StatusType.TASK_WARNING,
                        Message = $"Tag '{d.name}': 'priority' applies only to presentValue tags; ignored."
                    });
                    d.priority = 0;
                }
            }
        }

        // convert "jalbedex_xxx" value's of JALBEDEX (Newtonsoft.JSON) to BacnetConfigDataCsv
        public override void ConvertJALBEDEXData(ref List<BacnetConfigDataCsv> csvData, List<Object> rawData)
        {
            // Deserialize raw Newtonsoft values into typed payloads
            var callTask = rawData
                .Select(x => JsonConvert.DeserializeObject<JALBEDEXBacnetPayload>(JsonConvert.SerializeObject(x)))
                .ToList();

            // Update the CSV entries
            for (int i = 0; i < csvData.Count; i++)
                ImportIGXtoDX(csvData[i], callTask[i]!);
        }

        // convert "jalbedex_xxx" data from JALBEDEX (Newtonsoft.JSON) to BacnetConfigDataCsv
        // BACnet-specific jalbedex_* keys:
        //   jalbedex_object_type     -> objectType (object-type names such as ANALOG_INPUT, or numeric type)
        //   jalbedex_object_instance -> address
        //   jalbedex_object_property -> property (presentValue, priorityArray, relinquishDefault, or a numeric id)
        //   jalbedex_object_index    -> index     (1-16 priority-array slot; -1 -> read whole Priority_Array)
        public void ImportIGXtoDX(BacnetConfigDataCsv dxData, JALBEDEXBacnetPayload jalbedexData)
        {
            // Applied after the base import, so any non-blank jalbedex_* value below overwrites
            // what the base set on the same field. Blank values leave the field untouched.
            base.ImportIGXtoDX(dxData, jalbedexData);

            if (!string.IsNullOrWhiteSpace(jalbedexData.object_type))
                dxData.objectType = MapObjectTypeName(jalbedexData.object_type);

            if (!string.IsNullOrWhiteSpace(jalbedexData.object_instance))
                dxData.address = jalbedexData.object_instance.Trim();

            if (!string.IsNullOrWhiteSpace(jalbedexData.object_property))
                dxData.property = MapPropertyName(jalbedexData.object_property);

            // jalbedex_object_index: "-1" is the JALBEDEX sentinel for "no index" (read the whole array as
            // JSON); blank shares that meaning.
            var idx = jalbedexData.object_index?.Trim();
            // Only the exact text "-1" means no index. "-2" is copied through, then fails uint
            // parsing in BacnetConfigData, which also gives index 0.
            if (!string.IsNullOrWhiteSpace(idx) && idx != "-1")
                dxData.index = idx;
        }

        /// <summary>
        /// Resolves a BACnet object-type name (ANALOG_INPUT, analog_input, "analog input") to its
        /// numeric type via BacnetObjectTypes; a numeric string is accepted verbatim. Falls back to
        /// 0 (unrecognised).
        /// </summary>
        internal static uint MapObjectTypeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return 0;

            string norm = Normalize(name);
            foreach (BacnetObjectTypes t in Enum.GetValues(typeof(BacnetObjectTypes)))
            {
                string member = t.ToString();
                if (!member.StartsWith("OBJECT_")) continue;
                // Only OBJECT_* members are candidates. The prefix is dropped and both sides are
                // normalised, so "Analog Input", "analog-input" and "ANALOG_INPUT" all match
                // OBJECT_ANALOG_INPUT.
                if (Normalize(member["OBJECT_".Length..]) == norm)
                    return (uint)t;
            }
            // Numeric text is tried only after no name matched. Unrecognised names and other
            // non-numeric text give 0.
            return uint.TryParse(name.Trim(), out var v) ? v : 0;
        }

        /// <summary>
        /// Resolves an jalbedex_object_property value to the CSV <c>property</c> representation: blank
        /// (or the presentValue alias) for Present_Value, a symbolic name (priorityArray,
        /// relinquishDefault) or a numeric property id passed through. BacnetConfigData then parses
        /// it via <see cref="BacnetConfigDataCsv.property"/>/<c>ParseProperty</c>.
        /// </summary>
        internal static string MapPropertyName(string property)
        {
            if (string.IsNullOrWhiteSpace(property)) return "";

            switch (Normalize(property))
            {
                // Returns blank rather than "presentValue" so the value-property default still
                // applies later. Object_type PROGRAM with object_property presentValue ends up
                // reading property 92.
                case "presentvalue":      return "";   // blank -> Present_Value
                case "priorityarray":     return "priorityArray";
                case "relinquishdefault": return "relinquishDefault";
                default:                  return property.Trim();
            }
        }

        /// <summary>
        /// char.IsLetterOrDigit keeps any Unicode letter or digit and drops all punctuation and
        /// whitespace.
        /// </summary>
        private static string Normalize(string s)
            => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

        public override BacnetConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<StatusMessage>? msg)
        {
            BacnetConfigTask task = new(src, srcPath, moduleId, ref msg);
            return task;
        }
    }

    /// <summary>
    /// BacnetConfig is the root level config (file).
    /// </summary>
    public class BacnetConfig : DriverConfig<BacnetConfig, BacnetConfigTask, BacnetConfigTaskJson>
    {
        public BacnetConfig()
        {
        }

        public BacnetConfig(BacnetConfigJson? src, string srcPath, ref List<StatusMessage>? msg)
            : base(src, srcPath, ref msg)
        {
            // Only a missing task list triggers this; an empty list yields no tasks. Fields not
            // set below take the BacnetConfigTaskJson constructor defaults (subscription true,
            // baudRate 38400, master and max 127, batch 1) and deviceId 0.
            if (src != null && src.task == null)
            {
                // Synthesise a default task from the module root when no tasks are declared.
                task.Add(new BacnetConfigTask(
                    new BacnetConfigTaskJson
                    {
                        enable = true,
                        id = "bacnet01",
                        url = "47808", // IANA default BACnet/IP port
                        trigger = new List<string> { "1000" },
                        retry = 3,
                        watchdog = 1000,
                        readOnly = false,
                        data = new List<Dictionary<String, Object>>
                        {
                            new() {
                                { "$csv", "quaneno.csv" }
                            }
                        },
                    },
                    srcPath,
                    id,
                    ref msg));
            }
        }

        public override BacnetConfig Create(dynamic src, string srcPath, ref List<StatusMessage>? msg)
        {
            BacnetConfig cfg = new(src, srcPath, ref msg);
            return cfg;
        }
    }
}
