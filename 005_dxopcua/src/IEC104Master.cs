/*
 * Connects this driver to IEC 60870-5-104 outstations and maps their process data to tags, and tag
 * writes to control commands. StartTask groups tasks by "ip:port" so tasks with the same URL share
 * one Connection. The Connection's ASDU callback reads the current tag shard for that key from
 * connection_tags, and asduReceivedHandler matches each information object to tags by a "TYPE.IOA"
 * address and common address, scales it, and pushes it through SetTag. ConnectionHandler follows
 * link events: it updates every sharing task's status and sends a station interrogation for each
 * configured CA after STARTDT confirmation. connectionLock guards the task lists and connection
 * creation, and ManualWrite turns an address such as "C_SC_NA.200.SelectExecuteValue.ShortPulse"
 * into a command.
 */
using CsvHelper;
using CsvHelper.Configuration;
using TORDEVAN;
using lib60870;
using lib60870.CS101;
using lib60870.CS104;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MoreLinq;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Globalization;
using static System.Net.Mime.MediaTypeNames;
using static System.Runtime.CompilerServices.RuntimeHelpers;

namespace dxiec104
{
    /// <summary>
    /// IEC 60870-5-104 Master driver. Inherits from DXDriver and implements task groups and tag collections.
    /// </summary>
    public class IEC104Master : DXDriver<IEC104Config, IEC104ConfigTask, IEC104ConfigJson, IEC104ConfigTaskJson>
    {
        // Tag shard shared by every task attached to a connection that carries no tags.
        private static readonly List<IEC104ConfigData> EmptyTags = new List<IEC104ConfigData>();

        /// <summary>
        /// Module type for IEC 60870-5-104
        /// </summary>
        protected override ModuleType DEFAULT_MODULETYPE => ModuleType.iec61850;

        /// <summary>
        /// Driver name
        /// </summary>
        protected override string DEFAULT_ADDINNAME => "IEC 60870-5-104 Master";

        /// <summary>
        /// CSV content
        /// </summary>
        protected override string CSV_DEFAULT_CONTENT => "disable,name,description,address,length,default,scale,ca";

        // IEC 60870-5-104 specific variables
        // One IEC 60870-5-104 client per (url, port); tasks sharing a --url reuse one socket and ASDU stream.
        private ConcurrentDictionary<string, Connection> connection_list = new ConcurrentDictionary<string, Connection>();
        // Tasks attached to each connection, in registration order — every ASDU received is dispatched to each of these tasks.
        private ConcurrentDictionary<string, List<IEC104ConfigTask>> connection_tasks = new ConcurrentDictionary<string, List<IEC104ConfigTask>>();
        // Shared tag shard per connection — the concatenation of the dataVal lists of all tasks attached to it.
        private ConcurrentDictionary<string, List<IEC104ConfigData>> connection_tags = new ConcurrentDictionary<string, List<IEC104ConfigData>>();
        private readonly object connectionLock = new object();          // guards concurrent monitoring of the shared list and connection creation
        private ConcurrentDictionary<string, bool> connectionCheck = new ConcurrentDictionary<string, bool>();   // previous link state per connection
        /// <summary>
        /// Rows for the interrogation listing CSV; WriteAllAvailableAddress writes them once per
        /// file name and then empties the list.
        /// </summary>
        private List<IEC104ConfigDataCsv> AllAddress = new List<IEC104ConfigDataCsv>();
        /// <summary>
        /// Names of the on-demand tags per task id: StartTask fills it with the first maxPoll
        /// names, and UpdateRequest rotates it with names from later requests.
        /// </summary>
        private Dictionary<string, List<string>> connection_monitoredItemsList = new Dictionary<string, List<string>>();

        /// <summary>
        /// Constructor: configures IEC 60870-5-104 module type and name.
        /// </summary>
        public IEC104Master(CommandLineOption _cmdline, ILogger<IEC104Master> _logger, IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime)
        {
        }

        /// <summary>
        /// Callback function for handling the received ASDU. connection is a background thread of the driver.
        /// </summary>
        /// <returns></returns>
        bool asduReceivedHandler(List<IEC104ConfigData> tTags, ASDU asdu)
        {
            // A station interrogation response (COT INTERROGATED_BY_STATION) also updates tags
            // configured with the matching timed address, and its per-value debug logging is
            // suppressed. Spontaneous and other causes update only the exact address.
            bool monitor = asdu.Cot == CauseOfTransmission.INTERROGATED_BY_STATION;
            // Values from all elements are collected here first and handed to SetTag together
            // after the type dispatch.
            List<TagData> tagData = new List<TagData>();
            string address = "";
            // Each branch casts every element to the lib60870 class for that TypeID and builds the
            // lookup key as prefix plus IOA. For example, IOA 100 gives "M_SP_NA.100", which
            // matches a tag whose address is "m_sp_na.100" (case ignored) only if the tag's ca
            // equals the ASDU's common address.
            if (asdu.TypeId == TypeID.M_SP_NA_1) // Single point information without time tag
            {
                for (int i = 0; i < asdu.NumberOfElements; i++)
                {
                    // The cast depends on TypeID; an element whose class does not match would
                    // throw here.
                    SinglePointInformation val = (SinglePointInformation)asdu.GetElement(i);
                    address = "M_SP_NA." + val.ObjectAddress.ToString();
                    List<IEC104ConfigData> cTags = tTags
                        .Where(x => x.address.Equals(address, StringComparison.InvariantCultureIgnoreCase) && asdu.Ca == x.ca)
                        .ToList();
                    // During an interrogation, a tag whose address is "M_SP_TB.100" also takes
                    // this untimed value, stamped with the local receive time.
                    if (monitor)
                    {
                        cTags.AddRange(
                            tTags.Where(x => x.address.Equals("M_SP_TB." + val.ObjectAddress.ToString(), StringComparison.InvariantCultureIgnoreCase) && asdu.Ca == x.ca));
                    }
                    if (cTags != null && cTags.Any())
                    {
                        // Untimed types carry no device time, so the local time of reception
                        // becomes the tag timestamp. The boolean state is stored unscaled.
                        cTags.Select(x => x.name).ForEach(x => tagData.Add(new TagData(x, DateTime.Now, val.Value)));
                        if (!monitor)
                        {
                            status?.LogDebug($"Read Successful for address {address} with value {val.Value}");
                        }
                    }
                }
            }
            else if (asdu.TypeId == TypeID.M_SP_TB_1) // Single point information with time tag CP56Time2a
            {
                // Timed single points match only their own "M_SP_TB." address; interrogation
                // duplication is done only from the untimed branches.
                for (int i = 0; i < asdu.NumberOfElements; i++)
                {
                    SinglePointWithCP56Time2a val = (SinglePointWithCP56Time2a)asdu.GetElement(i);
                    address = "M_SP_TB." + val.ObjectAddress.ToString();
                    IEnumerable<IEC104ConfigData>? cTags = tTags.Where(x => x.address.Equals(address, StringComparison.InvariantCultureIgnoreCase) && asdu.Ca == x.ca);
                    if (cTags != null && cTags.Any())
                    {
                        // The device's CP56Time2a timestamp goes through ChangeTimeFormat, which
                        // converts UTC to local time and replaces a time more than 5 seconds ahead
                        // with the current time.
                        cTags.Select(x => x.name).ForEach(x => tagData.Add(new TagData(x, ChangeTimeFormat(val.Timestamp.GetDateTime()), val.Value)));
                        if (!monitor)
                        {
                            status?.LogDebug($"Read Successful for address {address} with value {val.Value} with time {val.Timestamp.GetDateTime()}");
                        }
                    }
                }
            }
            else if (asdu.TypeId == TypeID.M_DP_NA_1) // Double point information without time tag
            {
                for (int i = 0; i < asdu.NumberOfElements; i++)
                {
                    // Double points follow the same pattern; during interrogation, tags addressed
                    // "M_DP_TB.<ioa>" are added as well.
                    DoublePointInformation val = (DoublePointInformation)asdu.GetElement(i);
                    address = "M_DP_NA." + val.ObjectAddress.ToString();
                    List<IEC104ConfigData> cTags = tTags
                        .Where(x => x.address.Equals(address, StringComparison.InvariantCultureIgnoreCase) && asdu.Ca == x.ca).ToList();
                    if (monitor)
                    {
                        cTags.AddRange(
                            tTags.Where(x => x.address.Equals("M_DP_TB." + val.ObjectAddress.ToString(), StringComparison.InvariantCultureIgnoreCase) && asdu.Ca == x.ca));
                    }
                    if (cTags != null && cTags.Any())
                    {
                        // The double-point state enum is stored as its byte value, unscaled.
                        cTags.Select(x => x.name).ForEach(x => tagData.Add(new TagData(x, DateTime.Now, (byte)val.Value)));
                        if (!monitor)
                        {
                            status?.LogDebug($"Read Successful for address {address} with value {val.Value}");
                        }
                    }
                }
            }
            else if (asdu.TypeId == TypeID.M_DP_TB_1) // Double point information with time tag CP56Time2a
            {
                for (int i = 0; i < asdu.NumberOfElements; i++)
                {
                    DoublePointWithCP56Time2a val = (DoublePointWithCP56Time2a)asdu.GetElement(i);
                    address = "M_DP_TB." + val.ObjectAddress.ToString();
                    IEnumerable<IEC104ConfigData>? cTags = tTags
                        .Where(x => x.address.Equals(address, StringComparison.InvariantCultureIgnoreCase) && asdu.Ca == x.ca);
                    if (cTags != null && cTags.Any())
                    {
                        // The device timestamp is normalised by ChangeTimeFormat, and the state is
                        // stored as a byte as in the untimed branch.
                        cTags.Select(x => x.name).ForEach(x => tagData.Add(new TagData(x, ChangeTimeFormat(val.Timestamp.GetDateTime()), (byte)val.Value)));
                        if (!monitor)
                        {
                            status?.LogDebug($"Read Successful for address {address} with value {val.Value} time {val.Timestamp.GetDateTime()}");
                        }
                    }
                }
            }
            else if (asdu.TypeId == TypeID.M_ME_NA_1) // Measured value, normalized value
            {
                for (int i = 0; i < asdu.NumberOfElements; i++)
                {
                    // Normalized measurements are multiplied by each tag's own scale, so tags on
                    // the same address may report different values.
                    MeasuredValueNormalized mnv = (MeasuredValueNormalized)asdu.GetElement(i);
                    address = "M_ME_NA." + mnv.ObjectAddress.ToString();
                    List<IEC104ConfigData> cTags = tTags
                        .Where(x => x.address.Equals(address, StringComparison.InvariantCultureIgnoreCase) && asdu.Ca == x.ca).ToList();
                    if (monitor)
                    {
                        cTags.AddRange(
                            tTags.Where(x => x.address.Equals("M_ME_TD." + mnv.ObjectAddress.ToString(), StringComparison.InvariantCultureIgnoreCase) && asdu.Ca == x.ca));
                    }
                    if (cTags != null && cTags.Any())
                    {
                        // The normalized value is read through the base class that has no quality
                        // field. It is then multiplied per tag: 0.25 with scale 400 gives 100, and
                        // a tag with scale 0 reports 0.
                        float value = ((MeasuredValueNormalizedWithoutQuality)mnv).NormalizedValue;
                        cTags.ForEach(x => tagData.Add(new TagData(x.name, DateTime.Now, (float)(value * x.scale))));
                        if (!monitor)
                        {
                            status?.LogDebug($"Read Successful for address {address} with value {value}");
                        }
                    }
                }
            }
            else if (asdu.TypeId == TypeID.M_ME_TD_1) // Measured value, normalized value with time tag CP56Time2a
            {
                for (int i = 0; i < asdu.NumberOfElements; i++)
                {
                    // For the timed normalized type, the value is read through the same base class
                    // as M_ME_NA, with the device timestamp taken from this element.
                    MeasuredValueNormalizedWithCP56Time2a mnv = (MeasuredValueNormalizedWithCP56Time2a)asdu.GetElement(i);
                    address = "M_ME_TD." + mnv.ObjectAddress.ToString();
                    IEnumerable<IEC104ConfigData>? cTags = tTags
                        .Where(x => x.address.Equals(address, StringComparison.InvariantCultureIgnoreCase) && asdu.Ca == x.ca);
                    if (cTags != null && cTags.Any())
                    {
                        float value = ((MeasuredValueNormalizedWithoutQuality)mnv).NormalizedValue;
                        // Each matching tag gets value × scale with the device time converted by
                        // ChangeTimeFormat.
                        cTags.ForEach(x => tagData.Add(new TagData(x.name, ChangeTimeFormat(mnv.Timestamp.GetDateTime()), (float)(value * x.scale))));
                        if (!monitor)
                        {
                            status?.LogDebug($"Read Successful for address {address} with value {value} time {mnv.Timestamp.GetDateTime()}");
                        }
                    }
                }
            }
            else if (asdu.TypeId == TypeID.M_ME_NB_1) // Measured value, scaled value
            {
                for (int i = 0; i < asdu.NumberOfElements; i++)
                {
                    // For scaled measurements, the tag's scale is applied and the product is
                    // truncated back to short.
                    MeasuredValueScaled msv = (MeasuredValueScaled)asdu.GetElement(i);
                    address = "M_ME_NB." + msv.ObjectAddress.ToString();
                    List<IEC104ConfigData> cTags = tTags
                        .Where(x => x.address.Equals(address, StringComparison.InvariantCultureIgnoreCase) && asdu.Ca == x.ca).ToList();
                    if (monitor)
                    {
                        cTags.AddRange(
                            tTags.Where(x => x.address.Equals("M_ME_TE." + msv.ObjectAddress.ToString(), StringComparison.InvariantCultureIgnoreCase) && asdu.Ca == x.ca));
                    }
                    if (cTags != null && cTags.Any())
                    {
                        // For example, raw 1000 with scale 0.1 gives 100. The product is cast to
                        // short after a double multiplication, so 1005 × 0.1 = 100.5 becomes 100.
                        short value = ((MeasuredValueScaled)msv).ScaledValue.ShortValue;
                        cTags.ForEach(x => tagData.Add(new TagData(x.name, DateTime.Now, (short)(value * x.scale))));
                        if (!monitor)
                        {
                            status?.LogDebug($"Read Successful for address {address} with value {value}");
                        }
                    }
                }
            }
            else if (asdu.TypeId == TypeID.M_ME_TE_1) // Measured value, scaled value with time tag CP56Time2a
            {
                for (int i = 0; i < asdu.NumberOfElements; i++)
                {
                    // The timed scaled value uses the same arithmetic as M_ME_NB, but with the
                    // device timestamp.
                    MeasuredValueScaledWithCP56Time2a msv = (MeasuredValueScaledWithCP56Time2a)asdu.GetElement(i);
                    address = "M_ME_TE." + msv.ObjectAddress.ToString();
                    IEnumerable<IEC104ConfigData>? cTags = tTags
                        .Where(x => x.address.Equals(address, StringComparison.InvariantCultureIgnoreCase) && asdu.Ca == x.ca);
                    if (cTags != null && cTags.Any())
                    {
                        short value = ((MeasuredValueScaled)msv).ScaledValue.ShortValue;
                        cTags.ForEach(x => tagData.Add(new TagData(x.name, ChangeTimeFormat(msv.Timestamp.GetDateTime()), (short)(value * x.scale))));
                        if (!monitor)
                        {
                            status?.LogDebug($"Read Successful for address {address} with value {value} time {msv.Timestamp.GetDateTime()}");
                        }
                    }
                }
            }
            else if (asdu.TypeId == TypeID.M_ME_NC_1) // Measured value, floating point
            {
                for (int i = 0; i < asdu.NumberOfElements; i++)
                {
                    // Short floating-point measurements are scaled as floats: 12.5 with scale 2
                    // gives 25.
                    MeasuredValueShort mfv = (MeasuredValueShort)asdu.GetElement(i);
                    address = "M_ME_NC." + mfv.ObjectAddress.ToString();
                    List<IEC104ConfigData> cTags = tTags
                        .Where(x => x.address.Equals(address, StringComparison.InvariantCultureIgnoreCase) && asdu.Ca == x.ca).ToList();
                    if (monitor)
                    {
                        cTags.AddRange(
                            tTags.Where(x => x.address.Equals("M_ME_TF." + mfv.ObjectAddress.ToString(), StringComparison.InvariantCultureIgnoreCase) && asdu.Ca == x.ca));
                    }
                    if (cTags != null && cTags.Any())
                    {
                        float value = mfv.Value;
                        cTags.ForEach(x => tagData.Add(new TagData(x.name, DateTime.Now, (float)(value * x.scale))));
                        if (!monitor)
                        {
                            status?.LogDebug($"Read Successful for address {address} with value {value}");
                        }
                    }
                }
            }
            else if (asdu.TypeId == TypeID.M_ME_TF_1) // Measured value, floating point with time tag CP56Time2a
            {
                for (int i = 0; i < asdu.NumberOfElements; i++)
                {
                    // Timed float measurements take the value through the MeasuredValueShort base
                    // class and the timestamp from this element.
                    MeasuredValueShortWithCP56Time2a mfv = (MeasuredValueShortWithCP56Time2a)asdu.GetElement(i);
                    address = "M_ME_TF." + mfv.ObjectAddress.ToString();
                    IEnumerable<IEC104ConfigData>? cTags = tTags
                        .Where(x => x.address.Equals(address, StringComparison.InvariantCultureIgnoreCase) && asdu.Ca == x.ca);
                    if (cTags != null && cTags.Any())
                    {
                        float value = ((MeasuredValueShort)mfv).Value;
                        cTags.ForEach(x => tagData.Add(new TagData(x.name, ChangeTimeFormat(mfv.Timestamp.GetDateTime()), (float)(value * x.scale))));
                        if (!monitor)
                        {
                            status?.LogDebug($"Read Successful for address {address} with value {value} time {mfv.Timestamp.GetDateTime()}");
                        }
                    }
                }
            }
            else if (asdu.TypeId == TypeID.M_IT_NA_1) // Integrated totals
            {
                for (int i = 0; i < asdu.NumberOfElements; i++)
                {
                    // For integrated totals, the binary counter reading's Value is scaled and
                    // truncated to int: 1234 with scale 0.1 gives 123.
                    IntegratedTotals itna = (IntegratedTotals)asdu.GetElement(i);
                    address = "M_IT_NA." + itna.ObjectAddress.ToString();
                    List<IEC104ConfigData> cTags = tTags
                        .Where(x => x.address.Equals(address, StringComparison.InvariantCultureIgnoreCase) && asdu.Ca == x.ca).ToList();
                    if (monitor)
                    {
                        cTags.AddRange(
                            tTags.Where(x => x.address.Equals("M_IT_TB." + itna.ObjectAddress.ToString(), StringComparison.InvariantCultureIgnoreCase) && asdu.Ca == x.ca));
                    }
                    if (cTags != null && cTags.Any())
                    {
                        // The counter is read from the BCR field of the element; this value is
                        // also what gets logged.
                        int value = itna.BCR.Value;
                        cTags.ForEach(x => tagData.Add(new TagData(x.name, DateTime.Now, (int)(value * x.scale))));
                        if (!monitor)
                        {
                            status?.LogDebug($"Read Successful for address {address} with value {value}");
                        }
                    }
                }
            }
            else if (asdu.TypeId == TypeID.M_IT_TB_1) // Integrated totals with time tag CP56Time2a
            {
                for (int i = 0; i < asdu.NumberOfElements; i++)
                {
                    // The timed counter uses the same BCR scaling as M_IT_NA, with the device
                    // timestamp.
                    IntegratedTotalsWithCP56Time2a ittb = (IntegratedTotalsWithCP56Time2a)asdu.GetElement(i);
                    address = "M_IT_TB." + ittb.ObjectAddress.ToString();
                    IEnumerable<IEC104ConfigData>? cTags = tTags
                        .Where(x => x.address.Equals(address, StringComparison.InvariantCultureIgnoreCase) && asdu.Ca == x.ca);
                    if (cTags != null && cTags.Any())
                    {
                        int value = ((IntegratedTotals)ittb).BCR.Value;
                        cTags.ForEach(x => tagData.Add(new TagData(x.name, ChangeTimeFormat(ittb.Timestamp.GetDateTime()), (int)(value * x.scale))));
                        if (!monitor)
                        {
                            status?.LogDebug($"Read Successful for address {address} with value {value} time {ittb.Timestamp.GetDateTime()}");
                        }
                    }
                }
            }
            else if (asdu.TypeId == TypeID.M_ST_NA_1) // Step position information
            {
                for (int i = 0; i < asdu.NumberOfElements; i++)
                {
                    // Step positions are stored unscaled; during interrogation, tags addressed
                    // "M_ST_TB.<ioa>" also take the value.
                    StepPositionInformation val = (StepPositionInformation)asdu.GetElement(i);
                    address = "M_ST_NA." + val.ObjectAddress.ToString();
                    List<IEC104ConfigData> cTags = tTags
                        .Where(x => x.address.Equals(address, StringComparison.InvariantCultureIgnoreCase) && asdu.Ca == x.ca).ToList();
                    if (monitor)
                    {
                        cTags.AddRange(
                            tTags.Where(x => x.address.Equals("M_ST_TB." + val.ObjectAddress.ToString(), StringComparison.InvariantCultureIgnoreCase) && asdu.Ca == x.ca));
                    }
                    if (cTags.Any())
                    {
                        cTags.Select(x => x.name).ForEach(x => tagData.Add(new TagData(x, DateTime.Now, val.Value)));
                        if (!monitor)
                        {
                            status?.LogDebug($"Read Successful for address {address} with value {val.Value}");
                        }
                    }
                }
            }
            else if (asdu.TypeId == TypeID.M_ST_TB_1) // Step position information with time tag CP56Time2a
            {
                for (int i = 0; i < asdu.NumberOfElements; i++)
                {
                    StepPositionWithCP56Time2a val = (StepPositionWithCP56Time2a)asdu.GetElement(i);
                    address = "M_ST_TB." + val.ObjectAddress.ToString();
                    IEnumerable<IEC104ConfigData>? cTags = tTags
                        .Where(x => x.address.Equals(address, StringComparison.InvariantCultureIgnoreCase) && asdu.Ca == x.ca);
                    if (cTags != null && cTags.Any())
                    {
                        // The value is read through StepPositionInformation, and the time through
                        // ChangeTimeFormat.
                        cTags.Select(x => x.name).ForEach(x => tagData.Add(new TagData(x, ChangeTimeFormat(val.Timestamp.GetDateTime()), ((StepPositionInformation)val).Value)));
                        if (!monitor)
                        {
                            status?.LogDebug($"Read Successful for address {address} with value {val.Value} with time {val.Timestamp.GetDateTime()}");
                        }
                    }
                }
            }
            else
            {
                // Any other TypeID produces no tag value and is only logged according to its cause
                // of transmission.
                HandleUnprocessedAsdu(asdu);
            }
            if (tagData.Any())
            {
                // Tags are written only after every element of the ASDU has been matched, one
                // SetTag per collected entry.
                tagData.ForEach(x => SetTag(x));
            }
            return true; // keep receiving ASDUs
        }

        /// <summary>
        /// Logs ASDUs that asduReceivedHandler does not map to tags. Most of these are command
        /// responses, so the cause of transmission decides the log level.
        /// </summary>
        private void HandleUnprocessedAsdu(ASDU asdu)
        {
            switch (asdu.Cot)
            {
                // A confirmation with the negative flag set means the outstation refused the
                // activation or deactivation. A positive one is only logged at debug level.
                case CauseOfTransmission.ACTIVATION_CON:
                case CauseOfTransmission.DEACTIVATION_CON:
                    if (asdu.IsNegative)
                    {
                        status?.LogWarning($"Command rejected by device. {asdu.TypeId} CA {asdu.Ca}.");
                    }
                    else
                    {
                        status?.LogDebug($"Command confirmed. {asdu.TypeId} CA {asdu.Ca}.");
                    }
                    break;
                case CauseOfTransmission.ACTIVATION_TERMINATION:
                    status?.LogDebug($"Command terminated. {asdu.TypeId} CA {asdu.Ca}.");
                    break;
                // These four causes are the outstation reporting that it did not recognise the
                // type, cause, common address or object address of a request, so they are logged
                // as warnings.
                case CauseOfTransmission.UNKNOWN_TYPE_ID:
                case CauseOfTransmission.UNKNOWN_CAUSE_OF_TRANSMISSION:
                case CauseOfTransmission.UNKNOWN_COMMON_ADDRESS_OF_ASDU:
                case CauseOfTransmission.UNKNOWN_INFORMATION_OBJECT_ADDRESS:
                    status?.LogWarning($"Device rejected request. {asdu.Cot} {asdu.TypeId} CA {asdu.Ca}.");
                    break;
                // Anything else, for example a spontaneous ASDU of an unmapped type, is logged
                // with its element count at debug level.
                default:
                    status?.LogDebug($"Unhandled type {asdu.TypeId} CA {asdu.Ca}, {asdu.NumberOfElements} element(s).");
                    break;
            }
        }

        /// <summary>
        /// IOBuilder
        /// </summary>
        /// <param name="client"></param>
        /// <param name="task"></param>
        /// <param name="token"></param>
        protected override void IOBuilder(object client, IEC104ConfigTask task, CancellationToken token)
        {
            // The client object passed in by the base class is always the lib60870 Connection
            // created in StartTask.
            Connection con = (Connection)client;
            // Registers with the base write pipeline a callback that routes each name-to-value map
            // to ManualWrite for this task and connection. StartTask calls it before connecting so
            // writes can be accepted from the first link open.
            WriteProcess(task, token, name2value => ManualWrite(con, task, name2value, token));
        }

        /// <summary>
        /// Start task
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        protected override bool StartTask(IEC104ConfigTask task, CancellationToken token)
        {
            // Assigned inside the lock, either from the existing entry for the key or as a new
            // Connection.
            Connection con;
            // Read the link target from the task URL
            if (!string.IsNullOrWhiteSpace(task.url))
            {
                // The URL must parse into a non-empty ip and a port of at most 65535; otherwise
                // the task is only logged as failed.
                if (Common.ReadServerSetting(task.url, out string ip, out int port, 3881)
                    && ip.Any() && port <= 65535)
                {
                    // The connection key, ip and port joined by ":", identifies a shared link; two
                    // tasks with the same URL host and port share one Connection.
                    string key = ip + ":" + port.ToString();
                    bool isNew;
                    // The lock makes lookup, creation and registration one step, so two tasks
                    // starting together cannot both create a Connection for the same key.
                    lock (connectionLock)
                    {
                        // The task list is created with the key, so list[0] below is always the
                        // task that created the Connection.
                        List<IEC104ConfigTask> list = connection_tasks.GetOrAdd(key, _ => new List<IEC104ConfigTask>());
                        // isNew also decides, after the lock, whether this call must run the
                        // blocking connect loop.
                        isNew = !connection_list.TryGetValue(key, out con);
                        if (isNew)
                        {
                            // Application-layer and APCI parameters come only from the task that
                            // creates the Connection; later tasks on the same key inherit them.
                            ApplicationLayerParameters cfg = new ApplicationLayerParameters();
                            cfg.SizeOfCOT = task.sizeOfCOT;
                            cfg.OA = task.originatorAddress;
                            APCIParameters aPCIParameters = new APCIParameters();
                            aPCIParameters.T0 = task.t0;
                            aPCIParameters.T1 = task.t1;
                            aPCIParameters.T2 = task.t2;
                            aPCIParameters.T3 = task.t3;
                            aPCIParameters.K = task.k;
                            aPCIParameters.W = task.w;
                            con = new Connection(ip, port, aPCIParameters, cfg);
                            // With AutoReconnect, the library reconnects by itself after a loss.
                            // ConnectServer below is only used for the first connection.
                            con.AutoReconnect = true; // reconnect runs on a background thread; SetConnectTimeout bounds each attempt
                            // The task's timeout is used both as the reconnect interval and as the
                            // per-attempt connect timeout.
                            con.ReconnectInterval = task.timeout;
                            con.SetConnectTimeout(task.timeout);
                            // Register both callbacks before connecting; they read the shard at event time,
                            // so tags added by later-registered tasks are dispatched too.
                            con.SetASDUReceivedHandler((_, asdu) =>
                                asduReceivedHandler(connection_tags.TryGetValue(key, out var tags) ? tags : EmptyTags, asdu), null);
                            // The handler captures the key, not a task, so link events are applied
                            // to whatever tasks are registered for the key at event time.
                            con.SetConnectionHandler((_, conEvent) => ConnectionHandler(con, key, conEvent, token), null);
                            // The Connection is stored before Connect is called, so tasks
                            // registered later while the first connect is still retrying find and
                            // reuse it.
                            connection_list[key] = con;
                            // Starting at true means the first CLOSED event, even before any
                            // OPENED, is logged once.
                            connectionCheck[key] = true;   // a fresh connection is still at the link-open default
                        }
                        else if (task.sizeOfCOT != list[0].sizeOfCOT || task.originatorAddress != list[0].originatorAddress)
                        {
                            // Only sizeOfCOT and originatorAddress are compared here; differing
                            // timeouts or k/w on a later task are silently ignored as well.
                            status?.LogWarning($"Task {task.id} shares {key} with {list[0].id} but its link parameters differ; the first task's parameters are used.");
                        }
                        // Order matters: the task is appended before the shard is rebuilt, so its
                        // tags are in the new list.
                        list.Add(task);
                        // The shard is replaced by a new flattened list instead of being changed
                        // in place, so the ASDU callback always iterates a complete list. For
                        // example, tasks with 3 and 5 tags give 8 entries in registration order.
                        connection_tags[key] = list.SelectMany(t => t.dataVal).ToList();
                    }
                    // Wire the write handler before the first link open.
                    IOBuilder(con, task, token);
                    // Only the creating call connects. ConnectServer blocks this StartTask until
                    // the link runs or the token is cancelled.
                    if (isNew)
                    {
                        // connect and keep retrying while not connected
                        ConnectServer(con, task, token);
                    }
                    else if (con.IsRunning)
                    {
                        // A later task on a link that is already up gets its CAs queried right
                        // away, since the STARTDT confirmation that normally triggers
                        // interrogation has already passed.
                        SendInterrogation(con, key, token);   // the server is already connected; include the new task's CA
                    }

                    // Logged even when the initial connect loop was cancelled rather than
                    // succeeding.
                    status?.LogSuccess($"Successfully loaded IEC 60870-5-104 Master {task.id} at {key}.");
                    // maxPoll limits the on-demand list only when it lies in 1..tag count. For
                    // example, maxPoll 5 with 20 tags keeps the first 5, while maxPoll 0 or 30
                    // keeps all 20.
                    List<IEC104ConfigData> onDemandTags = task.maxPoll > 0 && task.maxPoll <= task.dataVal.Count ?
                       task.dataVal.GetRange(0, task.maxPoll) : task.dataVal;
                    if (onDemandTags.Any())
                    {
                        // Entries are written only for tasks with at least one tag, keyed by task
                        // id.
                        connection_monitoredItemsList[task.id] = onDemandTags.Select(t => t.name).ToList();
                    }
                }
                else
                    status?.LogWarning($"Failed to load IEC 60870-5-104 Master {task.id}. Invalid URL: {task.url}.");
            }
            else
                status?.LogWarning($"Failed to load IEC 60870-5-104 Master {task.id}. URL is not configured.");
            // Returns true on every path, including invalid or missing URLs, which are only
            // logged.
            return true;
        }

        /// <summary>
        /// Stops IEC 60870-5-104 Masters.
        /// </summary>
        protected override void StopDevices()
        {
            // Does nothing when no connection was ever created.
            if (connection_list.Any())
            {
                status?.LogInformation($"Stopping IEC 60870-5-104 Master(s)...");
                foreach (var entry in connection_list)
                {
                    // Closing each Connection ends its background receive and reconnect activity
                    // before the maps that its callbacks read are cleared.
                    entry.Value.Close();
                }
                // Clearing all four connection maps lets a following StartTask create fresh
                // connections, since isNew depends on connection_list.
                connection_list.Clear();
                connection_tasks.Clear();
                connection_tags.Clear();
                connectionCheck.Clear();
            }
        }

        /// <summary>
        /// connect server
        /// </summary>
        public void ConnectServer(Connection con, IEC104ConfigTask task, CancellationToken token)
        {
            // Only the first failure in this loop is logged, so a long retry sequence does not
            // flood the log.
            bool onceLog = true;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Connect may either throw or return without the link running; both cases fall
                    // through to the wait and retry.
                    con.Connect();
                    if (con.IsRunning)
                    {
                        onceLog = true;
                        break;
                    }
                }
                catch (Exception ex)
                {
                    if (onceLog)
                    {
                        status?.LogDebug($"IEC 60870-5-104 Master {task.id} failed to connect to server {task.url}.\n{ex}");
                        onceLog = false;
                    }
                }
                // WaitOne takes milliseconds, so task.timeout is read as ms here, with 3000 ms
                // when it is zero or negative. Cancelling the token wakes the wait at once and
                // ends the loop.
                token.WaitHandle.WaitOne(task.timeout > 0 ? task.timeout : 3000);
            }
        }

        #region IEC104 handler to detect if the connection is established
        /// <summary>
        /// connection is a background thread of the driver 
        /// Server connection state change handler
        /// </summary>
        private void ConnectionHandler(Connection con, string key, ConnectionEvent connectionEvent, CancellationToken token)
        {
            // Tasks sharing this server connection — each of them follows the link state.
            if (!connection_tasks.TryGetValue(key, out var tasks))
            {
                // Events for a key with no registered tasks are ignored, for example after
                // StopDevices has cleared the maps.
                return;
            }
            lock (connectionLock)
            {
                // A copy is taken under the lock because StartTask may append to the same list
                // while this callback thread iterates it.
                tasks = tasks.ToList();
            }
            switch (connectionEvent)
            {
                case ConnectionEvent.OPENED:
                    status?.LogSuccess($"Connection to {key} is established.");
                    foreach (var tempTask in tasks)
                    {
                        // Every task sharing the link gets status code 1 and is marked connected.
                        SetTaskStatusCode(tempTask, 1);
                        SetTaskStatus(tempTask, true);
                    }
                    // Records the link as up, so the next CLOSED is logged as a loss.
                    connectionCheck[key] = true;
                    break;
                case ConnectionEvent.CLOSED:
                    // Only a link that was tracked as established (connectionCheck == true) is logged as a loss.
                    if (connectionCheck.TryGetValue(key, out bool stat) && stat)
                    {
                        // Only the up-to-down transition is logged; repeated CLOSED events during
                        // reconnect attempts stay silent because the flag is already false.
                        if (status != null)
                        {
                            // LastCloseReason decides the level: a known reason is a warning, and
                            // a plain close is informational.
                            if (!string.IsNullOrWhiteSpace(con.LastCloseReason))
                            {
                                status.LogWarning($"Connection to {key} is closed. Reason: {con.LastCloseReason}");
                            }
                            else
                            {
                                status.LogInformation($"Connection to {key} is closed.");
                            }
                        }
                        connectionCheck[key] = false;
                    }
                    foreach (var tempTask in tasks)
                    {
                        // Every sharing task is taken offline with code 0 and the close reason, or
                        // an empty string if there is none, on every CLOSED event, even the silent
                        // ones.
                        SetDeviceOffline(tempTask);
                        SetTaskStatusCode(tempTask, 0, con.LastCloseReason ?? "");
                        SetTaskStatus(tempTask, false);
                    }
                    break;
                case ConnectionEvent.STARTDT_CON_RECEIVED:
                    status?.LogInformation("STARTDT CON received.");
                    // Data transfer has been confirmed as started, so the general interrogation
                    // for all configured CAs is sent now.
                    SendInterrogation(con, key, token);
                    break;
                case ConnectionEvent.STOPDT_CON_RECEIVED:
                    status?.LogInformation("STOPDT CON received.");
                    break;
            }
        }

        /// <summary>
        /// Invoke IEC 60870-5-104 function
        /// </summary>
        private void SendInterrogation(Connection con, string key, CancellationToken token)
        {
            // Union of the common addresses of every task sharing this connection, interrogated once each.
            if (!con.IsRunning || !connection_tasks.TryGetValue(key, out var tasks))
            {
                // Nothing is sent on a link that is not running or for a key without tasks.
                return;
            }
            lock (connectionLock)
            {
                // Copied under the lock for the same reason as in ConnectionHandler.
                tasks = tasks.ToList();
            }
            // Each common address is interrogated once. For example, tags with ca 1, 1 and 2
            // across tasks lead to two commands, CA 1 then CA 2.
            foreach (var ca in tasks.SelectMany(t => t.dataVal).Select(x => x.ca).Distinct())
            {
                try
                {
                    // A failed send for one CA is logged and does not stop the remaining CAs.
                    con.SendInterrogationCommand(CauseOfTransmission.ACTIVATION, ca, QualifierOfInterrogation.STATION);
                    status?.LogDebug($"Interrogation sent to CA {ca}.");
                }
                catch (Exception ex)
                {
                    status?.LogWarning($"Failed to send interrogation to CA {ca}. {ex.Message}");
                }
            }
        }

        #endregion

        #region Write all available addresses to a csv file
        /// <summary>
        /// Writes the collected address rows once to "dxiec104_&lt;taskid&gt;.all.csv" in the
        /// working directory; a null taskid gives "dxiec104_.all.csv".
        /// </summary>
        private void WriteAllAvailableAddress(string? taskid)
        {
            string datapath = $"dxiec104_" + taskid + ".all.csv";
            // An existing file is never overwritten, and an empty list writes nothing.
            if (AllAddress.Any() && !File.Exists(datapath))
            {
                using (var w = File.Open(datapath, FileMode.Create))
                {
                    using (var textWriter = new StreamWriter(w))
                    {
                        using (var csvWriter = new CsvWriter(textWriter, CultureInfo.InvariantCulture, leaveOpen: false))
                        {
                            // CsvHelper writes a header from the IEC104ConfigDataCsv properties,
                            // then one row per entry, with invariant culture.
                            csvWriter.WriteRecords(AllAddress);
                        }
                    }
                }

                status?.LogDebug($"Successfully listed all available address from the interrogation");
                // The list is emptied only after a successful write, so a later call with the same
                // file name finds it empty.
                AllAddress.Clear();
            }
        }
        #endregion

        #region  manual write
        /// <summary>
        /// IEC104 write values of the tags. token reflect the cancellation requirements 
        /// </summary>
        /// <returns></returns>
        private void ManualWrite(Connection con, IEC104ConfigTask device, Dictionary<string, object> name2value, CancellationToken token)
        {
            // write each value to the tag whose name is a key of name2value.
            var writeList = device.dataVal.Where(x => name2value.ContainsKey(x.name));
            // Only tags of this task whose names appear in the request are written, in the task's
            // tag order.
            foreach (IEC104ConfigData iEC104ConfigData in writeList)
            {
                #region check if the write request cancel
                // Cancellation is checked before each tag, so tags after the cancel point are not
                // written.
                if (token.IsCancellationRequested)
                {
                    return;
                }
                #endregion
                status?.LogDebug($"Received write request from tag " + iEC104ConfigData.name);
                if (name2value.TryGetValue(iEC104ConfigData.name, out object? value))
                {
                    // These defaults hold until the address segments below change them: single
                    // command, IOA 1, direct execute, qualifier 0.
                    TypeID iNwriteType = TypeID.C_SC_NA_1; // single command unless the address names another command type
                    int ioa = 1;
                    bool isSelect = false;                 // Select false　Execute
                    // The qualifier accumulates over segments 3 and 4. For example, ".ShortPulse"
                    // gives 1 and ".Persistent" gives 3.
                    int qu = 0;
                    //Determine whether the write tag belongs to the defined command type according to the content of tag.address 
                    string[] commands = iEC104ConfigData.address.Replace(" ", string.Empty).Split(".");
                    for (int i = 0; i < commands.Length; i++)
                    {
                        if (i == 0)
                        {
                            // The timed and untimed prefixes both map to the untimed command type,
                            // and a prefix that matches none leaves the single-command default.
                            if (commands[i].Contains("C_SC_NA") || commands[i].Contains("C_SC_TA"))
                            {
                                iNwriteType = TypeID.C_SC_NA_1;
                            }
                            else if (commands[i].Contains("C_DC_NA") || commands[i].Contains("C_DC_TA"))
                            {
                                iNwriteType = TypeID.C_DC_NA_1;
                            }
                            else if (commands[i].Contains("C_SE_NA") || commands[i].Contains("C_SE_TA"))
                            {
                                iNwriteType = TypeID.C_SE_NA_1;
                            }
                            else if (commands[i].Contains("C_SE_NB") || commands[i].Contains("C_SE_TB"))
                            {
                                iNwriteType = TypeID.C_SE_NB_1;
                            }
                            else if (commands[i].Contains("C_SE_NC") || commands[i].Contains("C_SE_TC"))
                            {
                                iNwriteType = TypeID.C_SE_NC_1;
                            }
                        }
                        else if (i == 1)
                        {
                            // A non-numeric IOA falls back to 1 here, but the validation below
                            // rejects such an address anyway.
                            if (int.TryParse(commands[i], out int iktemp))
                            {
                                ioa = iktemp;
                            }
                            else
                            {
                                ioa = 1;
                            }
                        }
                        else if (i == 2)
                        {
                            // This is a case-insensitive comparison of up to the first 18
                            // characters of the segment with "SelectExecuteValue"; a match turns
                            // the command into select-then-execute.
                            if (string.Compare("SelectExecuteValue", 0, commands[i], 0, 18, true) == 0)
                            {
                                isSelect = true;
                            }
                        }
                        else if (i == 3 || i == 4)
                        {
                            if (commands[i].Contains("ShortPulse", StringComparison.InvariantCultureIgnoreCase))
                            {
                                qu += 1;
                            }
                            else if (commands[i].Contains("LongPulse", StringComparison.InvariantCultureIgnoreCase))
                            {
                                qu += 2;
                            }
                            else if (commands[i].Contains("Persistent", StringComparison.InvariantCultureIgnoreCase))
                            {
                                qu += 3;
                            }
                        }
                    }
                    // The first segment must be an exact entry of
                    // IEC104ConfigData.KnownCommandPrefixes, so an address that only contains a
                    // prefix, which was accepted by the Contains checks above, can still be
                    // refused here.
                    if (!IEC104ConfigData.KnownCommandPrefixes.Contains(commands.Length > 0 ? commands[0] : string.Empty))
                    {
                        status?.LogError($"Unrecognized command address {iEC104ConfigData.address}, not sent for {iEC104ConfigData.name}.");
                    }
                    else if (commands.Length < 2 || !int.TryParse(commands[1], out ioa))
                    {
                        // The IOA is parsed again here and overwrites the value from the loop. A
                        // missing or non-numeric second segment is rejected.
                        status?.LogError($"Invalid IOA in address {iEC104ConfigData.address}, not sent for {iEC104ConfigData.name}.");
                    }
                    else
                    {
                        try
                        {
                            if (iNwriteType == TypeID.C_SC_NA_1) // single command
                            {
                                // The request value is converted to a boolean state through
                                // ParseAPI.ToBool.
                                bool bytemp = ParseAPI.ToBool<object>(value);
                                SingleCommand sc = new SingleCommand(ioa, bytemp, isSelect, qu);
                                try
                                {
                                    // Sent as an activation to the tag's own common address; a
                                    // send failure is logged and does not end the loop.
                                    con.SendControlCommand(CauseOfTransmission.ACTIVATION, iEC104ConfigData.ca, sc);
                                    status?.LogDebug($"Command sent " + iEC104ConfigData.address + ".");
                                }
                                catch (Exception ex)
                                {
                                    status?.LogWarning($"Failed to send command " + iEC104ConfigData.address + ". " + ex.Message);
                                }
                                // it is a Select and Execution command
                                if (isSelect)
                                {
                                    // Select-before-operate: after the select, the code waits up
                                    // to 1 second, or less if cancelled, before sending the
                                    // execute.
                                    token.WaitHandle.WaitOne(1000);  // waiting server response
                                    // The same command object is reused with Select cleared, so
                                    // the execute carries the same IOA, state and qualifier.
                                    sc.Select = !isSelect;           // execution, send again
                                    try
                                    {
                                        con.SendControlCommand(CauseOfTransmission.ACTIVATION, iEC104ConfigData.ca, sc);
                                        status?.LogDebug($"Command sent " + iEC104ConfigData.address + ".");
                                    }
                                    catch (Exception ex)
                                    {
                                        status?.LogWarning($"Failed to send command " + iEC104ConfigData.address + ". " + ex.Message);
                                    }
                                }
                            }
                            else if (iNwriteType == TypeID.C_DC_NA_1)// double command
                            {
                                // The value's text is cut at the first '.' before conversion. For
                                // example, "2.7" gives 2 and "1" gives 1, so a fractional value is
                                // truncated, not rounded.
                                int intValue = value.ToString()!.IndexOf('.') < 0 ?
                                       Convert.ToInt32(value.ToString()) :
                                       Convert.ToInt32(value.ToString()!.Substring(0, value.ToString()!.IndexOf('.')));
                                DoubleCommand sc = new DoubleCommand(ioa, intValue, isSelect, qu);
                                try
                                {
                                    con.SendControlCommand(CauseOfTransmission.ACTIVATION, iEC104ConfigData.ca, sc);
                                    status?.LogDebug($"Command sent " + iEC104ConfigData.address + ".");
                                }
                                catch (Exception ex)
                                {
                                    status?.LogWarning($"Failed to send command " + iEC104ConfigData.address + ". " + ex.Message);
                                }

                                // it is a Select and Execution command
                                if (isSelect)
                                {
                                    token.WaitHandle.WaitOne(1000);     // waiting for the server response
                                    // A new DoubleCommand with select false is built as the
                                    // execute step, with the same IOA, state and qualifier.
                                    DoubleCommand dubsc2 = new DoubleCommand(ioa, intValue, false, qu);  // execution, send again
                                    try
                                    {
                                        con.SendControlCommand(CauseOfTransmission.ACTIVATION, iEC104ConfigData.ca, dubsc2);
                                        status?.LogDebug($"Command sent " + iEC104ConfigData.address + ".");
                                    }
                                    catch (Exception ex)
                                    {
                                        status?.LogWarning($"Failed to send command " + iEC104ConfigData.address + ". " + ex.Message);
                                    }
                                }
                            }
                            else if (iNwriteType == TypeID.C_SE_NA_1)// regulating step command
                            {
                                // The engineering value is divided by the tag's scale, the inverse
                                // of the read path. For example, 50 with scale 100 sends a
                                // normalized 0.5, and scale 0 sends 0.
                                float floatValue = Convert.ToSingle(value);
                                float normalizedValue = (float)(iEC104ConfigData.scale != 0 ? floatValue / iEC104ConfigData.scale : 0);
                                // The qualifier of set-point command is 0 for all three set-point
                                // types, and no select-before-operate is done for them.
                                SetpointCommandQualifier dimensionQualifier = new SetpointCommandQualifier((byte)0);
                                var setPointCommand = new SetpointCommandNormalized(ioa, normalizedValue, dimensionQualifier);
                                try
                                {
                                    con.SendControlCommand(CauseOfTransmission.ACTIVATION, iEC104ConfigData.ca, setPointCommand);
                                    status?.LogDebug($"Command sent " + iEC104ConfigData.address + ".");
                                }
                                catch (Exception ex)
                                {
                                    status?.LogWarning($"Failed to send command " + iEC104ConfigData.address + ". " + ex.Message);
                                }
                            }
                            else if (iNwriteType == TypeID.C_SE_NB_1)// regulating step command
                            {
                                // Convert.ToInt16 throws for values outside the short range or for
                                // fractional strings; the outer catch logs this as a failed write.
                                short shortValue = Convert.ToInt16(value);
                                // The division is done in double, then truncated to short. For
                                // example, 1000 with scale 10 gives 100, and 105 with scale 10
                                // gives 10.
                                var scaledValue = new ScaledValue((short)(iEC104ConfigData.scale != 0 ? shortValue / iEC104ConfigData.scale : 0));
                                SetpointCommandQualifier dimensionQualifier = new SetpointCommandQualifier((byte)0);
                                var setPointCommand = new SetpointCommandScaled(ioa, scaledValue, dimensionQualifier);
                                try
                                {
                                    con.SendControlCommand(CauseOfTransmission.ACTIVATION, iEC104ConfigData.ca, setPointCommand);
                                    status?.LogDebug($"Command sent " + iEC104ConfigData.address + ".");
                                }
                                catch (Exception ex)
                                {
                                    status?.LogWarning($"Failed to send command " + iEC104ConfigData.address + ". " + ex.Message);
                                }
                            }
                            else if (iNwriteType == TypeID.C_SE_NC_1)// regulating step command
                            {
                                // The float set point is divided by scale as well. For example,
                                // 12.5 with scale 2.5 sends 5.0, and scale 0 sends 0.
                                float floatValue = Convert.ToSingle(value);
                                var normalizedValue = (float)(iEC104ConfigData.scale != 0 ? floatValue / iEC104ConfigData.scale : 0);
                                SetpointCommandQualifier dimensionQualifier = new SetpointCommandQualifier((byte)0);
                                var setPointCommand = new SetpointCommandShort(ioa, normalizedValue, dimensionQualifier);
                                try
                                {
                                    con.SendControlCommand(CauseOfTransmission.ACTIVATION, iEC104ConfigData.ca, setPointCommand);
                                    status?.LogDebug($"Command sent " + iEC104ConfigData.address + ".");
                                }
                                catch (Exception ex)
                                {
                                    status?.LogWarning($"Failed to send command " + iEC104ConfigData.address + ". " + ex.Message);
                                }
                            }
                            else
                            {
                                status?.LogError($"Failed to write to tag " + iEC104ConfigData.name + ".");
                            }
                        }
                        catch (Exception ex)
                        {
                            // The outer catch covers conversion errors from the value casts, so
                            // one bad value does not stop the remaining tags.
                            status?.LogError($"Failed to write " + iEC104ConfigData.name + ". " + ex.Message);
                        }

                    }
                }
            }
        }
        #endregion

        #region get monitor tag

        /// <summary>
        /// Get the on-demand tags (Active) from websockets
        /// </summary>
        /// <param name="query"></param>
        /// <returns></returns>
        private List<string> GetOnDemandTags(string query)
        {
            // Returns the keys of a JSON object query. An empty or whitespace query gives an empty
            // list, as does a JSON null, because the null map is handled below.
            Dictionary<string, object> map = new Dictionary<string, object>();
            if (!string.IsNullOrWhiteSpace(query))
            {
                map = JsonConvert.DeserializeObject<Dictionary<string, object>>(query);
            }
            List<string> result = new List<string>();
            if (map != null && map.Any())
            {
                // Only the keys are used; the values in the request are ignored.
                result = map.Select(x => x.Key).ToList();
            }
            return result;
        }

        /// <summary>
        /// Update on demand tag request
        /// </summary>
        /// <param name="device"></param>
        /// <param name="connection_monitoredItemsList"></param>
        /// <param name="onDemandTagsList"></param>
        private void UpdateRequest(IEC104ConfigTask device, Dictionary<string, List<string>> connection_monitoredItemsList, List<string> onDemandTagsList)
        {
            // Updates only a task that already has a non-empty on-demand list, and only when the
            // request contains names.
            if (connection_monitoredItemsList.TryGetValue(device.id, out List<string>? monitorItemList)
              && monitorItemList.Any() && onDemandTagsList.Any())
            {
                int onDemandListCount = onDemandTagsList.Count;
                // A request at least as long as the current list replaces it with the request's
                // first maxPoll names. For example, with maxPoll 4, [p,q,r,s,t] gives [p,q,r,s].
                if (onDemandListCount >= monitorItemList.Count)
                {
                    monitorItemList.Clear();
                    monitorItemList.AddRange(onDemandTagsList.GetRange(0, device.maxPoll));
                }
                else
                {
                    // A shorter request drops that many names from the front and appends the new
                    // ones, so the list keeps its size. For example, [a,b,c,d] with [x,y] gives
                    // [c,d,x,y].
                    monitorItemList.RemoveRange(0, onDemandListCount);
                    monitorItemList.AddRange(onDemandTagsList);

                }
                // The list was changed in place; this reassignment stores the same reference under
                // the task id.
                connection_monitoredItemsList[device.id] = monitorItemList;
            }
        }
        #endregion

        #region Change the time format to the header time format
        /// <summary>
        /// Converts a device timestamp to local time; a timestamp more than 5 seconds in the future is replaced by the current time.
        /// </summary>
        internal static DateTime ChangeTimeFormat(DateTime time)
        {
            // Only UTC times are converted; Local and Unspecified kinds are returned as they are.
            if (time.Kind == DateTimeKind.Utc)
            {
                time = time.ToLocalTime();
            }
            // Device times more than 5 seconds ahead of the local clock are replaced, so a device
            // clock that runs ahead cannot put tag timestamps in the future. A time 3 seconds
            // ahead is kept.
            if (time > DateTime.Now.AddSeconds(5))
            {
                return DateTime.Now;
            }
            return time;
        }
        #endregion
    }
}
