using System;
using System.Collections.Generic;
using TORDEVAN;

namespace dxiec104
{
    /// <summary>
    /// Represents IEC 60870-5-104 master application configuration to set up JSON file for the DataLogger. It builds up on <see cref="DriverConfigJson{TTask}"/>
    /// </summary>
    public class IEC104ConfigJson : DriverConfigJson<IEC104ConfigTaskJson>
    {

        /// <summary>
        /// Builds the sample configuration for a new install. The task values match the
        /// IEC104ConfigTaskJson constructor defaults, so the sample and a task that omits fields
        /// read the same.
        /// </summary>
        public static IEC104ConfigJson Default()
        {
            IEC104ConfigJson cfg = new IEC104ConfigJson();
            cfg.id = "module01";
            cfg.update = new List<string> { "1000" };
            cfg.meta = new BaseConfigMeta {
                name = "dxiec104"
            };
            cfg.task = new List<IEC104ConfigTaskJson>
            {
                new IEC104ConfigTaskJson
                {
                    enable = true,
                    id = "device01",
                    desc = "IEC 60870-5-104 Master",
                    url = "127.0.0.1",
                    trigger = 1000,
                    maxPoll = 0,
                    sizeOfCOT = 2,
                    originatorAddress = 0,
                    t0 = 30,
                    t1 = 15,
                    t2 = 10,
                    t3 = 20,
                    k = 12,
                    w = 8,
                    commonAddress = 1,
                    readOnly = false,
                    watchdog = 5000,
                    timeout = 3000,
                    data = new List<Dictionary<string, object>>
                    {
                        new Dictionary<string, object>
                        {
                            { @"$csv", @"dxiec104.csv" }
                        }
                    }
                }
            };

            return cfg;
        }

    }

    /// <summary>
    /// IEC 60870-5-104 master connection configuration for JSON configuration file. It builds up on <see cref="DriverConfigTaskJson"/>
    /// </summary>
    public class IEC104ConfigTaskJson : DriverConfigTaskJson
    {
        /// <summary>
        /// Maximum number of simultaneous polling services. Pass this to CS104_Connection_SetMaxOutstandingCommands.
        /// </summary>
        public int maxPoll { get; set; }

        /// <summary>
        /// Set number of octets used for the Cause of Transmission field of this application. 
        /// If using 2 octets, the 2nd octet will always be transmitted as zero. 
        /// By default sizeOfCOT contains the standard value (2).
        /// </summary>
        public int sizeOfCOT { get; set; }

        /// <summary>
        /// Set the originator address for this application. By default originatorAddress contains the standard value (0).
        /// </summary>
        public int originatorAddress { get; set; }

        /// <summary>
        /// Connection timeout in seconds
        /// </summary>
        /// <remarks>
        /// IEC 60870-5-104 t0
        /// </remarks>
        public int t0 { get; set; }

        /// <summary>
        /// Message timeout in seconds
        /// </summary>
        /// <remarks>
        /// IEC 60870-5-104 t1
        /// </remarks>
        public int t1 { get; set; }

        /// <summary>
        /// Timeout for sending the acknowledge in case of received I messages if no data message is sent in seconds. 
        /// Please note that this time shall be always smaller than t1/2.
        /// </summary>
        /// <remarks>
        /// IEC 60870-5-104 t2
        /// </remarks>
        public int t2 { get; set; }

        /// <summary>
        /// Timeout for sending test frames in case of a long idle time in seconds.
        /// </summary>
        /// <remarks>
        /// IEC 60870-5-104 t3
        /// </remarks>
        public int t3 { get; set; }

        /// <summary>
        /// Maximum number of I message waiting for confirmation (confirmations from server)
        /// </summary>
        /// <remarks>
        /// IEC 60870-5-104 k
        /// </remarks>
        public int k { get; set; }

        /// <summary>
        /// Maximum number of unconfirmed (received from server) received I format APDUs
        /// </summary>
        public int w { get; set; }

        /// <summary>
        /// Common address (ASDU) to use in data request
        /// </summary>
        public int commonAddress { get; set; }

        public int timeout { get; set; }

        /// <summary>
        /// Sets the defaults a task starts from. Fields left out of an object initializer keep
        /// these values, for example t0, timeout and watchdog in the fallback task built by
        /// IEC104Config.
        /// </summary>
        public IEC104ConfigTaskJson()
        {
            id = "device01";
            desc = "IEC 60870-5-104 Master";
            maxPoll = 0;
            sizeOfCOT = 2;
            originatorAddress = 0;
            t0 = 30;
            t1 = 15;
            t2 = 10;
            t3 = 20;
            k = 12;
            w = 8;
            commonAddress = 1;
            timeout = 3000;
            watchdog = 5000;
        }

    }

    /// <summary>
    /// Data configuration populated from CSV file. Represents one IEC-104 monitor point. It builds up on <see cref="DriverConfigDataCsv"/>
    /// </summary>
    public class IEC104ConfigDataCsv : DriverConfigDataCsv
    {
        /// <summary>
        /// ASDU Common Address for the IOA, per-point override on <see cref="IEC104ConfigTask.commonAddress"/>
        /// </summary>
        public string ca { get; set; }
    }

    /// <summary>
    /// Represents one IEC-104 monitor point object. It builds up on <see cref="DriverConfigData{TConfigData}"/>
    /// </summary>
    public class IEC104ConfigData : DriverConfigData<IEC104ConfigData>
    {
        /// <summary>
        /// Matched case-insensitively against the text before the first '.' of an address, so
        /// "m_sp_na.100" counts as "M_SP_NA". An address not in either set only raises a warning;
        /// the point is kept.
        /// </summary>
        public static readonly HashSet<string> KnownMonitorPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "M_SP_NA", "M_SP_TB",
            "M_DP_NA", "M_DP_TB",
            "M_ST_NA", "M_ST_TB",
            "M_ME_NA", "M_ME_TD", "M_ME_NB", "M_ME_TE", "M_ME_NC", "M_ME_TF",
            "M_IT_NA", "M_IT_TB"
        };

        public static readonly HashSet<string> KnownCommandPrefixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "C_SC_NA", "C_SC_TA", "C_DC_NA", "C_DC_TA",
            "C_SE_NA", "C_SE_TA", "C_SE_NB", "C_SE_TB", "C_SE_NC", "C_SE_TC"
        };

        /// <summary>
        /// ASDU Common Address for the IOA, per-point override on <see cref="IEC104ConfigTask.commonAddress"/>
        /// </summary>
        public int ca { get; set; }

        /// <summary>
        /// Stores the original invalid ca value from CSV (e.g. non-numeric text) so a warning can be logged during validation; kept for diagnostics only
        /// </summary>
        public string caError { get; set; }

        public IEC104ConfigData()              
        {
        }

        /// <summary>
        /// A ca of -1 marks "inherit the task commonAddress". Blank and non-numeric text both map
        /// to it, and only non-numeric text is kept in caError for the warning. A CSV value of "-1"
        /// also parses to -1, so it inherits too.
        /// </summary>
        public IEC104ConfigData(IEC104ConfigDataCsv src, string moduleId, string taskId)
            : base(src, moduleId, taskId)
        {
            if (src != null)
            {
                if (string.IsNullOrWhiteSpace(src.ca))
                {
                    ca = -1;
                }
                else if (int.TryParse(src.ca.Trim(), out int parsedCa))
                {
                    ca = parsedCa;
                }
                else
                {
                    ca = -1;
                    caError = src.ca;
                }
            }
        }

        public override IEC104ConfigData Create(object src, string moduleId, string taskId)
        {
            // The dynamic cast picks the constructor overload from the runtime type of src. Any
            // type other than IEC104ConfigDataCsv fails at run time with a binder exception.
            return new IEC104ConfigData((dynamic) src, moduleId, taskId);
        }

    }

    /// <summary>
    /// Task configuration populated from JSON file. Represents one IEC-104 device (task). It builds up on <see cref="DriverConfigTask{TTask, TConfigData, TConfigDataCsv}"/>.
    /// </summary>
    public class IEC104ConfigTask : DriverConfigTask<IEC104ConfigTask, IEC104ConfigData, IEC104ConfigDataCsv>
    {
        /// <summary>
        /// Maximum number of simultaneous polling services. Pass this to CS104_Connection_SetMaxOutstandingCommands.
        /// </summary>
        public int maxPoll { get; set; }

        /// <summary>
        /// Set number of octets used for the Cause of Transmission field of this application. 
        /// If using 2 octets, the 2nd octet will always be transmitted as zero. 
        /// By default sizeOfCOT contains the standard value (2).
        /// </summary>
        public int sizeOfCOT { get; set; }

        /// <summary>
        /// Set the originator address for this application. By default originatorAddress contains the standard value (0).
        /// </summary>
        public int originatorAddress { get; set; }

        /// <summary>
        /// Connection timeout in seconds
        /// </summary>
        /// <remarks>
        /// IEC 60870-5-104 t0
        /// </remarks>
        public int t0 { get; set; }

        /// <summary>
        /// Message timeout in seconds
        /// </summary>
        /// <remarks>
        /// IEC 60870-5-104 t1
        /// </remarks>
        public int t1 { get; set; }

        /// <summary>
        /// Timeout for sending the acknowledge in case of received I messages if no data message is sent in seconds. 
        /// Please note that this time shall be always smaller than t1/2.
        /// </summary>
        /// <remarks>
        /// IEC 60870-5-104 t2
        /// </remarks>
        public int t2 { get; set; }

        /// <summary>
        /// Timeout for sending test frames in case of a long idle time in seconds.
        /// </summary>
        /// <remarks>
        /// IEC 60870-5-104 t3
        /// </remarks>
        public int t3 { get; set; }

        /// <summary>
        /// Maximum number of I message waiting for confirmation (confirmations from server)
        /// </summary>
        /// <remarks>
        /// IEC 60870-5-104 k
        /// </remarks>
        public int k { get; set; }

        /// <summary>
        /// Maximum number of unconfirmed (received from server) received I format APDUs
        /// </summary>
        public int w { get; set; }

        /// <summary>
        /// Common address (ASDU) to use in data request
        /// </summary>
        public int commonAddress { get; set; }

        public int timeout { get; set; }

        public IEC104ConfigTask()
        {
        }

        /// <summary>
        /// ValidateData must run after commonAddress is copied, because points with ca -1 take that
        /// value. When src is null nothing is copied and no validation runs.
        /// </summary>
        public IEC104ConfigTask(IEC104ConfigTaskJson src, string configPath, string moduleId, ref List<StatusMessage> msg)
            : base(src, configPath, moduleId, ref msg)
        {
            if(src != null)
            {
                maxPoll = src.maxPoll;      
                sizeOfCOT = src.sizeOfCOT;
                originatorAddress = src.originatorAddress;
                t0 = src.t0;
                t1 = src.t1;
                t2 = src.t2;
                t3 = src.t3;
                k = src.k;
                w = src.w;
                commonAddress = src.commonAddress;
                timeout = src.timeout;

                // Validation only adds warnings and tidies fields; no point is removed from
                // dataVal.
                ValidateData(msg);
            }
        }

        private void ValidateData(List<StatusMessage> msg)
        {
            // Keys are "address|ca", for example "M_SP_NA.100|1", compared case-insensitively. The
            // value is the name of the first point that used the key.
            var seen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (IEC104ConfigData data in dataVal)
            {
                // The fallback comes before the caError warning so the message reports the
                // substituted address. It also comes before the duplicate key so that inherited
                // and explicit CAs compare equal.
                if (data.ca == -1)
                {
                    data.ca = commonAddress;
                }

                if (!string.IsNullOrEmpty(data.caError))
                {
                    msg.Add(new StatusMessage
                    {
                        Type = StatusType.Warning,
                        Message = $"Invalid ca '{data.caError}' on {data.name}, using {data.ca}."
                    });
                }

                if (string.IsNullOrWhiteSpace(data.address))
                {
                    msg.Add(new StatusMessage
                    {
                        Type = StatusType.Warning,
                        Message = $"Missing address on {data.name}."
                    });
                    // A point with no address skips the type and duplicate checks but stays in the
                    // list.
                    continue;
                }

                // Only ASCII spaces are removed, so "M_SP_NA. 100" becomes "M_SP_NA.100". Tabs and
                // other whitespace stay, and the cleaned value is written back to the point.
                string cleaned = data.address.Replace(" ", string.Empty);
                if (!string.Equals(cleaned, data.address, StringComparison.Ordinal))
                {
                    msg.Add(new StatusMessage
                    {
                        Type = StatusType.Warning,
                        Message = $"Address '{data.address}' on {data.name} contains whitespace, using '{cleaned}'."
                    });
                    data.address = cleaned;
                }

                // With no '.', Split returns the whole address, so the entire string is checked as
                // the type.
                string ioaType = cleaned.Split('.')[0];
                if (!IEC104ConfigData.KnownMonitorPrefixes.Contains(ioaType) && !IEC104ConfigData.KnownCommandPrefixes.Contains(ioaType))
                {
                    msg.Add(new StatusMessage
                    {
                        Type = StatusType.Warning,
                        Message = $"Unrecognized address type '{ioaType}' on {data.name}."
                    });
                }

                string key = cleaned + "|" + data.ca;
                // On a duplicate both points are kept. The warning names the current point and the
                // first one seen.
                if (seen.TryGetValue(key, out string existing))
                {
                    msg.Add(new StatusMessage
                    {
                        Type = StatusType.Warning,
                        Message = $"Duplicate address {cleaned} CA {data.ca} on {data.name} and {existing}."
                    });
                }
                else
                {
                    seen[key] = data.name;
                }
            }
        }

        /// <summary>
        /// As in IEC104ConfigData.Create, the dynamic cast resolves the constructor at run time.
        /// src must be an IEC104ConfigTaskJson.
        /// </summary>
        public override IEC104ConfigTask Create(object src, string srcPath, string moduleId, ref List<StatusMessage> msg)
        {
            return new IEC104ConfigTask((dynamic) src, srcPath, moduleId, ref msg);
        }

    }

    /// <summary>
    /// Represents IEC 60870-5-104 master application configuration. It builds up on <see cref="DriverConfig{TConfig, TTask, TConfigTaskJson}"/>
    /// </summary>
    public class IEC104Config : DriverConfig<IEC104Config, IEC104ConfigTask, IEC104ConfigTaskJson>
    {

        public IEC104Config()
        {
        }

        public IEC104Config(IEC104ConfigJson src, string srcPath, ref List<StatusMessage> msg)
            : base(src, srcPath, ref msg)
        {
            // Runs only when the JSON has no task property at all; an empty task list adds
            // nothing. Fields not set here (t0, timeout, watchdog, desc) keep the
            // IEC104ConfigTaskJson constructor defaults. This gives t0 30, timeout 3000 and
            // watchdog 5000.
            if(src != null && src.task == null)
            {
                task.Add(new IEC104ConfigTask(new IEC104ConfigTaskJson
                {
                    enable = true,
                    id = "device01",
                    url = "127.0.0.1",
                    trigger = 1000,
                    maxPoll = 0,
                    sizeOfCOT = 2,
                    originatorAddress = 0,
                    t1 = 15,
                    t2 = 10,
                    t3 = 20,
                    k = 12,
                    w = 8,
                    commonAddress = 1,
                    readOnly = false,
                    data = new List<Dictionary<string, object>>
                        {
                            new Dictionary<string, object>
                            {
                                { @"$csv", @"dxiec104.csv" }
                            }
                        }
                }, srcPath, id, ref msg));
            }
        }

        /// <summary>
        /// The dynamic cast binds the IEC104ConfigJson constructor at run time, so src of another
        /// type fails with a binder exception.
        /// </summary>
        public override IEC104Config Create(object src, string srcPath, ref List<StatusMessage> msg)
        {
            return new IEC104Config((dynamic)src, srcPath, ref msg);
        }

    }
}
