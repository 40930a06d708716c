/*
 * Defines the Modbus driver's configuration at two levels: plain JSON shapes, and runtime objects
 * built from them through the shared driver base classes. A deserialized ModbusConfigJson goes
 * into the ModbusConfig constructor, which adds one default task when the task list is missing.
 * Each ModbusConfigTask copies its serial and protocol settings from a ModbusConfigTaskJson and
 * normalizes parity and byte order. Point rows are read as ModbusConfigDataCsv strings and parsed
 * into ModbusConfigData integers. The Create overrides let generic base code build these types
 * from an untyped object.
 */
using TORDEVAN;
using HslCommunication;
using HslCommunication.Core;
using HslCommunication.ModBus;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;

namespace veldevan
{
    public class ModbusConfigJson : DriverConfigJson<ModbusConfigTaskJson>
    {
        /// <summary>
        /// Builds a sample configuration with one enabled task aimed at the loopback address. Its
        /// single data entry names a CSV file after the namespace, so it reads "veldevan.csv" here.
        /// </summary>
        public static ModbusConfigJson Default()
        {
            var json = new ModbusConfigJson()
            {
                id = "module01",
                update = new List<string>() { "1000" },
                meta = new BaseConfigMeta()
                {
                    name = typeof(ModbusConfigJson).Namespace
                }
            };

            json.task = new List<ModbusConfigTaskJson>()
            {
                new ModbusConfigTaskJson()
                {
                    enable = true,
                    id = "device01",
                    desc = "Modbus TCP driver",
                    url = "127.0.0.1",
                    baudRate = 9600,
                    dataBits = 8,
                    stopBits = 1,
                    parity = "none",
                    trigger = 1000,
                    maxPoll = 0, //最大响应速度
                    stationId = 1,
                    timeout = 2000,
                    readOnly = false,
                    offset = 0,
                    dataFormat = "ABCD",
                    watchdog = 5000,
                    data = new List<Dictionary<string, object>>()
                    {
                        new Dictionary<string,object>()
                        {
                            {"$csv",typeof(ModbusConfigJson).Namespace + ".csv"}
                        }
                    }
                }
            };

            return json;
        }
    }

    public class ModbusConfigTaskJson : DriverConfigTaskJson
    {
        public bool rtu { get; set; }
        /// <summary>
        /// When a JSON document leaves out one of these properties, Newtonsoft keeps the
        /// initializer value, so an omitted baudRate stays 9600.
        /// </summary>
        public int baudRate { get; set; } = 9600;
        public int dataBits { get; set; } = 8;
        public double stopBits { get; set; } = 1;
        public string parity { get; set; } = "none";
        public byte stationId { get; set; } = 1;
        /// <summary>
        /// Has no initializer, so an omitted timeout deserializes as 0 and not the 2000 that
        /// Default writes.
        /// </summary>
        public int timeout { get; set; }
        public int offset { get; set; } = 0;
        public string dataFormat { get; set; } = "ABCD";
        public int maxPoll { get; set; }

        /// <summary>
        /// With Populate, a missing property is set from the DefaultValue attribute, false here,
        /// which also matches the bool default.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue(false)]
        public bool udp { get; set; }

        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        [DefaultValue(false)]
        public bool shortConnection { get; set; }
    }

    public class ModbusConfigDataCsv : DriverConfigDataCsv
    {
        public string addressEx { get; set; }
    }

    public class ModbusConfigData : DriverConfigData<ModbusConfigData>
    {
        public int address { get; set; }

        public int addressEx { get; set; }

        public ModbusConfigData()
        {
        }

        /// <summary>
        /// When src is null, the base constructor still runs and both addresses stay 0.
        /// </summary>
        public ModbusConfigData(ModbusConfigDataCsv src, string moduleId, string taskid) : base(src, moduleId, taskid)
        {
            if (src != null)
            {
                // Text that does not parse as an integer falls back to 1 for address and 0 for
                // addressEx. For example, "40001" gives 40001, while an empty cell gives address
                // 1.
                this.address = Int32.TryParse(src.address, out var address) ? address : 1;
                this.addressEx = Int32.TryParse(src.addressEx, out var addressEx) ? addressEx : 0;
            }
        }

        public override ModbusConfigData Create(object src, string moduleId, string taskid)
        {
            // The dynamic cast picks the constructor at run time. Only a ModbusConfigDataCsv
            // argument matches, and any other type raises a RuntimeBinderException.
            return new ModbusConfigData((dynamic)src, moduleId, taskid);
        }
    }

    public class ModbusConfigTask : DriverConfigTask<ModbusConfigTask, ModbusConfigData, ModbusConfigDataCsv>
    {
        /// <summary>
        /// Starts at 9999999999 instead of 0, so the value only means something once a smaller time
        /// has been stored.
        /// </summary>
        public long minCylcleTime { get; set; } = 9999999999;

        public List<(int, int, int, string, int)> cycleReadErrors { get; set; } = new List<(int, int, int, string, int)>();
        public string lastReadErrorSignature { get; set; } = "";

        public bool rtu { get; set; }
        public int baudRate { get; set; }
        public int dataBits { get; set; }
        public double stopBits { get; set; }
        public string parity { get; set; }
        public byte stationId { get; set; }
        public int timeout { get; set; }
        public int offset { get; set; }
        public string dataFormat { get; set; }
        public bool shortConnection { get; set; }
        public int maxPoll { get; set; }

        public int batch { get; set; }
        public long recvCount { get; set; }
        public long sendCount { get; set; }
        public long maxCycleTime { get; set; }
        /// <summary>
        /// These three dictionaries are created only in the converting constructor. A task made
        /// with the parameterless constructor leaves them null.
        /// </summary>
        public ConcurrentDictionary<int, long> totalCycleTime { get; set; }
        public ConcurrentDictionary<int, int> batchCount { get; set; }
        public ConcurrentDictionary<String, Int64> sendTime { get; set; }
        public bool udp { get; set; }

        /// <summary>
        /// Nothing in this class sets the failure count, the circuit fields or the connection, so
        /// they start as 0, false, MinValue and null.
        /// </summary>
        public int consecutiveFailures { get; set; }
        public bool circuitOpen { get; set; }
        public DateTime circuitOpenedAt { get; set; }

        public HslCommunication.ModBus.IModbus activeConnection { get; set; }

        public ModbusConfigTask()
        {
        }

        public ModbusConfigTask(ModbusConfigTaskJson src, string configPath, string moduleId, ref List<StatusMessage> msg) : base(src, configPath, moduleId, ref msg)
        {
            if (src != null)
            {
                this.udp = src.udp;

                this.sendTime = new ConcurrentDictionary<string, long>();
                this.batchCount = new ConcurrentDictionary<int, int>();
                this.totalCycleTime = new ConcurrentDictionary<int, long>();
                this.rtu = src.rtu;
                this.baudRate = src.baudRate;
                this.dataBits = src.dataBits;
                this.stopBits = src.stopBits;
                // A blank or whitespace parity becomes "none".
                this.parity = (!string.IsNullOrWhiteSpace(src.parity)) ? src.parity : "none";
                this.stationId = src.stationId;
                this.timeout = src.timeout;
                this.offset = src.offset;
                this.shortConnection = src.shortConnection;
                this.dataFormat = (!string.IsNullOrWhiteSpace(src.dataFormat)) ? src.dataFormat : "ABCD";
                // Byte order is matched without regard to case and stored in upper case. For
                // example, "cdab" becomes "CDAB", while an unknown value such as "AB" becomes
                // "ABCD".
                switch (this.dataFormat.ToUpper())
                {
                    case "ABCD":
                        this.dataFormat = "ABCD";
                        break;
                    case "BADC":
                        this.dataFormat = "BADC";
                        break;
                    case "CDAB":
                        this.dataFormat = "CDAB";
                        break;
                    case "DCBA":
                        this.dataFormat = "DCBA";
                        break;
                    default:
                        this.dataFormat = "ABCD";
                        break;
                }

                this.maxPoll = src.maxPoll;
            }
        }

        /*
        特定驱动程序用于由IGX工程文件导入为DX点表的配置,如果IGX工程文件的点表与DX的格式相同,则不需要配置该方法。
        如果格式不相同,则需要配置该方法用于格式转换,具体规则按照FIELD进行转换。
        */
        public override void ImportIGXtoDX(ModbusConfigDataCsv dxData, JALBEDEXDriverPayload jalbedexData)
        {
            // The base call fills dxData first, and only then is addressEx derived from it.
            base.ImportIGXtoDX(dxData, jalbedexData);

            // 如果addressEx列不为空,则使用addressEx列的值
            if (!String.IsNullOrWhiteSpace(dxData.addressEx))
            {
                return;
            }

            var readOnlyTag = false;
            // When attribute is present, its JSON must hold a ReadOnlyTag key, or the dictionary
            // indexer throws KeyNotFoundException. Without an attribute, the tag counts as
            // writable.
            if (jalbedexData.attribute != null)
            {
                var attribute = JsonFile.DeserializeObject<Dictionary<string, bool>>(jalbedexData.attribute, true);
                readOnlyTag = attribute["ReadOnlyTag"];
            }
            // The type match is case-sensitive. "Bool" therefore takes the non-bool branch, and a
            // read-only "Bool" point gets "3" instead of "1".
            if (dxData.type == "bool" || dxData.type == "boolean")
            {
                // Bool points get "1" when read-only and "0" otherwise.
                dxData.addressEx = readOnlyTag ? "1" : "0";
            }
            else
            {
                // All other types get "3" when read-only and "4" otherwise.
                dxData.addressEx = readOnlyTag ? "3" : "4";
            }
        }

        public override ModbusConfigTask Create(object src, string srcPath, string moduleId, ref List<StatusMessage> msg)
        {
            // Resolves at run time to the constructor that takes a ModbusConfigTaskJson. The msg
            // list is passed by reference so that status messages from the base constructor reach
            // the caller.
            return new ModbusConfigTask((dynamic)src, srcPath, moduleId, ref msg);
        }
    }

    public class ModbusConfig : DriverConfig<ModbusConfig, ModbusConfigTask, ModbusConfigTaskJson>
    {
        public ModbusConfig()
        {
        }

        /// <summary>
        /// The default task is added only when task is null. An empty JSON array leaves the
        /// configuration with no tasks.
        /// </summary>
        public ModbusConfig(ModbusConfigJson src, string srcPath, ref List<StatusMessage> msg) : base(src, srcPath, ref msg)
        {
            if (src != null)
            {
                if (src.task == null)
                {
                    // The serial settings of this fallback task come from the ModbusConfigTaskJson
                    // initializers: 9600 baud, 8 data bits, 1 stop bit and parity "none". Its
                    // module id is this.id, which the base constructor has already set.
                    this.task.Add(new ModbusConfigTask(new ModbusConfigTaskJson()
                    {
                        enable = true,
                        id = "device01",
                        url = "127.0.0.1",
                        stationId = 1,
                        timeout = 2000,
                        readOnly = false,
                        offset = 0,
                        dataFormat = "ABCD",
                        trigger = 2000,
                        maxPoll = 0, //最大响应速度
                        data = new List<Dictionary<string, object>>()
                        {
                            new Dictionary<string,object>()
                            {
                                {"$csv","veldevan.csv" }
                            }
                        }
                    }, srcPath, this.id, ref msg));
                }
            }
        }

        public override ModbusConfig Create(object src, string srcPath, ref List<StatusMessage> msg)
        {
            // The dynamic dispatch needs src to be a ModbusConfigJson, since no other constructor
            // with three arguments exists.
            return new ModbusConfig((dynamic)src, srcPath, ref msg);
        }
    }
}
