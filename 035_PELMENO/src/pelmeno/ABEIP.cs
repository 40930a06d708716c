/*
 * Connects PLC targets and moves tag values between them and the DXDriver base, using
 * HslCommunication clients (AllenBradleyNet, AllenBradleySLCNet, AllenBradleyMicroCip,
 * AllenBradleyDF1Serial) or an Sres.Net EEIPClient, chosen by each task's deviceType. StartTask
 * parses the task url, builds and connects the matching client, stores it in a dictionary keyed by
 * task id, and calls IOBuilder, which hands read and write delegates to TriggerTaskAsync or
 * TriggerTask and to WriteProcess. A read pass walks the task's dataVal items. Addresses shaped
 * like CIP paths go to a per-task explicit EEIPClient, and all other items use the client's typed
 * reads, are multiplied by scale and are published through SetTag. Read outcomes drive a circuit
 * breaker whose state lives on the task object, writes divide by scale before converting to the
 * item's type, and StopDevices closes every stored client.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Extensions.Logging;
using TORDEVAN;
using HslCommunication;
using System.Threading;
using System.Collections.Concurrent;
using HslCommunication.Core;
using HslCommunication.Profinet.AllenBradley;
using Sres.Net.EEIP;
using Microsoft.Extensions.Hosting;
using System.Threading.Tasks;

namespace pelmeno
{
    /// <summary>
    /// One driver instance serves many tasks. It keeps one client per task id in the dictionaries
    /// below, chosen by the deviceType strings "1756/1769", "1747", "micro800", "df1serial" and
    /// "implicit". Breaker counters and timestamps are fields of ABEIPConfigTask, not of this
    /// class, so each task recovers on its own schedule.
    /// </summary>
    class ABEIP : DXDriver<ABEIPConfig, ABEIPConfigTask, ABEIPConfigJson, ABEIPConfigTaskJson>
    {
        /// <summary>
        /// Number of consecutive read passes with no successful item before UpdateCircuitBreaker
        /// opens a task's circuit. With 3, passes fail, fail, fail open it on the third, while
        /// fail, fail, succeed resets the count to zero.
        /// </summary>
        private const int CIRCUIT_BREAKER_THRESHOLD = 3;
        /// <summary>
        /// Milliseconds an open circuit suppresses read passes, measured by the read methods from
        /// circuitOpenedAt. With 30_000, the first pass that starts at least 30 seconds after the
        /// stamp becomes a recovery attempt, and earlier passes return without any request.
        /// </summary>
        private const int CIRCUIT_BREAKER_RECOVERY_MS = 30_000;
        protected override ModuleType DEFAULT_MODULETYPE => ModuleType.Driver;
        protected override string DEFAULT_ADDINNAME => "TORDEVAN AB Ethernet IP";

        /// <summary>
        /// Header written for a new tag CSV. Of these columns this class uses name (tag and write
        /// key), address and type (which read or write branch runs), length (string reads on
        /// "1747", "micro800" and "df1serial"), and scale (multiplies reads, divides writes).
        /// </summary>
        protected override string CSV_DEFAULT_CONTENT => "disable,name,description,address,type,length,scale\n";

        /// <summary>
        /// Connected clients keyed by task id, one dictionary per client type, filled by StartTask
        /// only after a successful connect and walked by StopDevices. TryAdd keeps an existing
        /// entry, so a second task with the same id does not replace the stored client.
        /// </summary>
        ConcurrentDictionary<string, AllenBradleyNet> abeipNet_list = new ConcurrentDictionary<string, AllenBradleyNet>();
        ConcurrentDictionary<string, AllenBradleySLCNet> abeipSLCNet_list = new ConcurrentDictionary<string, AllenBradleySLCNet>();
        ConcurrentDictionary<string, AllenBradleyMicroCip> abeipMicroCipNet_list = new ConcurrentDictionary<string, AllenBradleyMicroCip>();
        ConcurrentDictionary<string, AllenBradleyDF1Serial> abeipDF1Serial_list = new ConcurrentDictionary<string, AllenBradleyDF1Serial>();
        /// <summary>
        /// Implicit-messaging clients that completed RegisterSession and ForwardOpen in StartTask.
        /// Being present here is what StartTask reports as success for "implicit". StopDevices
        /// closes the connection and then the session for each.
        /// </summary>
        ConcurrentDictionary<string, EEIPClient> eeipClient_list = new ConcurrentDictionary<string, EEIPClient>();
        /// <summary>
        /// Explicit-messaging clients created lazily by GetOrCreateExplicitClient for CIP-path
        /// items, one per task id and reused on later passes. They only hold a registered session
        /// and no forward-open connection, so StopDevices just unregisters them.
        /// </summary>
        ConcurrentDictionary<string, EEIPClient> eeipExplicitClient_list = new ConcurrentDictionary<string, EEIPClient>();
        /// <summary>
        /// Forwards the command line, logger and lifetime to DXDriver, casting the logger to the
        /// base's generic ILogger type. No driver state is set here because every dictionary is
        /// initialized where it is declared.
        /// </summary>
        public ABEIP(CommandLineOption _cmdline, ILogger<ABEIP> _logger, IHostApplicationLifetime _appLifetime) :
        base(_cmdline, (ILogger<DXDriver<ABEIPConfig, ABEIPConfigTask, ABEIPConfigJson, ABEIPConfigTaskJson>>)_logger, _appLifetime)
        {

        }

        /// <summary>
        /// Registers an authorization code with HslCommunication before any client is created. A
        /// rejected code only produces the logged error, and startup continues.
        /// </summary>
        protected override void InitializeLicense()
        {
            if (!HslCommunication.Authorization.SetAuthorizationCode("YOUR-HSL-AUTHORIZATION-CODE"))
            {
                this.status.LogError("Authorization failed! The current program only run for 8 hours every time it is started");
            }
        }
        // PLC IO Task Builder
        //===============================================================================================================
        protected override void IOBuilder(object client, ABEIPConfigTask task, CancellationToken token)
        {
            // Dispatches on the same deviceType strings StartTask uses, and the object must be the
            // client type StartTask built for that string, otherwise the cast throws
            // InvalidCastException. Any other deviceType falls to default and wires nothing.
            switch (task.deviceType)
            {
                case "1756/1769":
                    {
                        var allenBradleyNet = (AllenBradleyNet)client;
                        // "1756/1769" reads go through the async overload, which also applies the
                        // circuit breaker. The lambda captures the typed client and task, so every
                        // trigger reuses the one connection opened in StartTask.
                        TriggerTaskAsync(task, token,
                            () => ProcessReadAsync(allenBradleyNet, task));
                        // Write requests arrive as a name-to-value dictionary. The token is passed
                        // on so ProcessWrite can stop between items once cancellation is
                        // requested.
                        WriteProcess(task, token,
                            (n2v) => ProcessWrite(allenBradleyNet, n2v, task, token));
                    }
                    break;
                case "1747":
                    {
                        var allenBradleyNet = (AllenBradleySLCNet)client;
                        // "1747" uses the same async read and write wiring, against
                        // AllenBradleySLCNet. Its read overload has no byte branch and sizes
                        // strings from the length column.
                        TriggerTaskAsync(task, token,
                            () => ProcessReadAsync(allenBradleyNet, task));
                        WriteProcess(task, token,
                            (n2v) => ProcessWrite(allenBradleyNet, n2v, task, token));
                    }
                    break;
                case "micro800":
                    {
                        var allenBradleyNet = (AllenBradleyMicroCip)client;
                        // "micro800" hands a synchronous ProcessRead to TriggerTask rather than
                        // TriggerTaskAsync. That overload still performs the breaker check and
                        // update itself.
                        TriggerTask(task, token,
                            () => ProcessRead(allenBradleyNet, task));
                        WriteProcess(task, token,
                            (n2v) => ProcessWrite(allenBradleyNet, n2v, task, token));
                    }
                    break;
                case "df1serial":
                    {
                        var allenBradleyNet = (AllenBradleyDF1Serial)client;
                        // "df1serial" is wired like "micro800" with synchronous reads. The client
                        // is a serial-line client opened with Open in StartTask, not a network
                        // connection.
                        TriggerTask(task, token,
                            () => ProcessRead(allenBradleyNet, task));
                        WriteProcess(task, token,
                            (n2v) => ProcessWrite(allenBradleyNet, n2v, task, token));
                    }
                    break;
                case "implicit":
                    {
                        var eeipClient = (EEIPClient)client;
                        // Implicit tasks get only a read trigger and no WriteProcess delegate, so
                        // write requests for these tasks are not routed into this class.
                        TriggerTask(task, token,
                            () => ProcessRead(eeipClient, task));
                    }
                    break;
                default:
                    break;
            }
        }

        // PLC/Module StartTask
        //===============================================================================================================
        protected override Boolean StartTask(ABEIPConfigTask task, CancellationToken token)
        {
            // Rejects the task before any client is built when ReadServerSetting fails, yields an
            // empty address, or yields a port above 65535; for example, a url ending in port 70000
            // returns false here. 44818 is passed as the method's last argument. The || chain
            // short-circuits, so address and port are only examined after ReadServerSetting
            // succeeded.
            if (!Common.ReadServerSetting(task.url, out string address, out int port, 44818) || !address.Any() || port > 65535)
            {
                this.status.LogWarning("Failed to load Ads. Invalid address " + task.url + ".");
                return false;
            }

            try
            {
                // Stays null for "implicit" and for unknown device types, because neither yields
                // an OperateResult. The return statement after the switch depends on that null.
                OperateResult res = null;
                switch (task.deviceType)
                {
                    case "1756/1769":
                        {
                            // Slot comes from task.deviceID and is set in the initializer, before
                            // ConnectServer, so the connection uses the configured slot.
                            var cp = new AllenBradleyNet(address, port)
                            {
                                Slot = task.deviceID,
                            };
                            // Connects synchronously. Only a successful result stores the client
                            // and wires its I/O, so a failed connect leaves no dictionary entry,
                            // and res carries the message logged after the switch.
                            res = cp.ConnectServer();
                            if (res.IsSuccess)
                            {
                                abeipNet_list.TryAdd(task.id, cp);

                                // Wiring happens after the client is stored, so the client is
                                // already reachable by StopDevices when its triggers begin.
                                IOBuilder(cp, task, token);
                            }
                        }
                        break;
                    case "1747":
                        {
                            // The "1747" client is built from address and port only. Unlike the
                            // "1756/1769" and "micro800" clients, it gets no slot from deviceID.
                            var slc = new AllenBradleySLCNet(address, port);
                            res = slc.ConnectServer();
                            if (res.IsSuccess)
                            {
                                abeipSLCNet_list.TryAdd(task.id, slc);

                                IOBuilder(slc, task, token);
                            }
                        }
                        break;
                    case "micro800":
                        {
                            // "micro800" follows the "1756/1769" pattern: slot from deviceID,
                            // synchronous connect, store and wire only on success.
                            var cp = new AllenBradleyMicroCip(address, port)
                            {
                                Slot = task.deviceID,
                            };
                            res = cp.ConnectServer();
                            if (res.IsSuccess)
                            {
                                abeipMicroCipNet_list.TryAdd(task.id, cp);

                                IOBuilder(cp, task, token);
                            }
                        }
                        break;
                    case "df1serial":
                        {
                            // For "df1serial" the address part parsed from task.url goes to
                            // SerialPortInni, the station number comes from deviceID, and Open
                            // stands in for ConnectServer. The parsed port is not used on this
                            // path.
                            var cp = new AllenBradleyDF1Serial();
                            cp.SerialPortInni(address);
                            cp.Station = task.deviceID;
                            res = cp.Open();
                            if (res.IsSuccess)
                            {
                                abeipDF1Serial_list.TryAdd(task.id, cp);

                                IOBuilder(cp, task, token);
                            }
                        }
                        break;
                    case "implicit":
                        {
                            // Implicit messaging returns no OperateResult, so res stays null. An
                            // exception from any setup call jumps to the catch below before the
                            // client reaches eeipClient_list.
                            var eeip = new EEIPClient();
                            eeip.IPAddress = address;
                            // TCPPort is a ushort. The earlier check keeps ports above 65535 away
                            // from this cast, so 44818 fits unchanged.
                            eeip.TCPPort = (ushort)port;

                            // The session must be registered before ForwardOpen and before the
                            // Detect_*_Length calls below, which talk to the target over this
                            // session.
                            eeip.RegisterSession();
                            this.status.LogSuccess("Session to " + task.url + " is registered successfull.");

                            eeip.O_T_InstanceID = task.O_T_InstanceID;
                            // The output length is detected from the target rather than
                            // configured, and the call comes after O_T_InstanceID is assigned.
                            eeip.O_T_Length = eeip.Detect_O_T_Length();
                            // The output direction uses the Header32Bit real-time format and the
                            // input direction (T_O) is Modeless. Both directions are
                            // point-to-point, fixed length and scheduled priority.
                            eeip.O_T_RealTimeFormat = RealTimeFormat.Header32Bit;
                            eeip.O_T_OwnerRedundant = false;
                            eeip.O_T_Priority = Priority.Scheduled;
                            eeip.O_T_VariableLength = false;
                            eeip.O_T_ConnectionType = ConnectionType.Point_to_Point;
                            eeip.RequestedPacketRate_O_T = 16000;
                            eeip.T_O_InstanceID = task.T_O_InstanceID;
                            // The input length is detected after T_O_InstanceID is set, mirroring
                            // the output side.
                            eeip.T_O_Length = eeip.Detect_T_O_Length();
                            eeip.T_O_RealTimeFormat = RealTimeFormat.Modeless;
                            eeip.T_O_OwnerRedundant = false;
                            eeip.T_O_Priority = Priority.Scheduled;
                            eeip.T_O_VariableLength = false;
                            eeip.T_O_ConnectionType = ConnectionType.Point_to_Point;
                            eeip.RequestedPacketRate_T_O = 16000;
                            // ForwardOpen sends every O_T and T_O setting above to the target, so
                            // all of them must be set before this call. StopDevices undoes it with
                            // ForwardClose.
                            eeip.ForwardOpen();
                            this.status.LogSuccess("Initiates Implicit Messaging to " + task.url + ".");
                            // The client is stored only after ForwardOpen returned, and its
                            // presence here decides the return value for this device type.
                            eeipClient_list.TryAdd(task.id, eeip);
                            IOBuilder(eeip, task, token);
                        }
                        break;
                    default:
                        // Unknown device types only log. res stays null and the id is absent from
                        // eeipClient_list, so the method returns false.
                        this.status.LogError("Device type " + task.deviceType + " is invalid");
                        break;

                }
                // Reached for the four OperateResult-based types when connect or open failed. The
                // library's message is appended to the log line.
                if (res != null && !res.IsSuccess)
                {
                    this.status.LogError("Failed loading AB Ethernet IP at " + task.url + ". " + res.Message);
                }
                // Example: a "1747" task whose connect failed returns res.IsSuccess, which is
                // false. An "implicit" task has res null, so ?? falls back to ContainsKey and
                // returns true once the client was stored.
                return res?.IsSuccess ?? eeipClient_list.ContainsKey(task.id);
            }
            catch (Exception ex)
            {
                // Any exception from client construction, connecting, serial setup or EEIP
                // negotiation lands here with this one message, and the task reports false.
                this.status.LogException(ex, "Please use a valid slot number.\nA valid slot number of " + task.id + " needs to be non-negative integer.");
            }
            return false;


        }

        // StopDevices
        //===============================================================================================================
        protected override void StopDevices()
        {
            // Closes clients type by type using each type's own close call. Entries are left in
            // the dictionaries.
            this.status.LogInformation("Stopping AB EthernetIP(s)...");
            if (abeipNet_list.Any())
            {
                foreach (var item in abeipNet_list)
                {
                    // ConnectClose ends the connection opened by ConnectServer in StartTask.
                    item.Value.ConnectClose();
                }
            }
            if (abeipSLCNet_list.Any())
            {
                foreach (var item in abeipSLCNet_list)
                {
                    item.Value.ConnectClose();
                }
            }
            if (abeipMicroCipNet_list.Any())
            {
                foreach (var item in abeipMicroCipNet_list)
                {
                    item.Value.ConnectClose();
                }
            }
            if (abeipDF1Serial_list.Any())
            {
                foreach (var item in abeipDF1Serial_list)
                {
                    // The serial client is closed with Close, matching the Open call StartTask
                    // used instead of ConnectServer.
                    item.Value.Close();
                }
            }
            if (eeipClient_list.Any())
            {
                foreach (var item in eeipClient_list)
                {
                    // Order matters: ForwardClose tears down the implicit connection while the
                    // session registered in StartTask is still valid, and only then does
                    // UnRegisterSession end that session.
                    item.Value.ForwardClose();
                    item.Value.UnRegisterSession();
                }
            }
            if (eeipExplicitClient_list.Any())
            {
                foreach (var item in eeipExplicitClient_list)
                {
                    // Only the session is released for explicit clients because they never opened
                    // a forward connection. The null-conditional covers a value that is null.
                    item.Value?.UnRegisterSession();
                }
            }
        }

        /// <summary>
        /// Applies one read pass's outcome to the breaker state held on the task. A pass with any
        /// successful item closes an open circuit with a recovery log and zeroes the failure count.
        /// A failed pass increments the count. Reaching CIRCUIT_BREAKER_THRESHOLD while closed
        /// opens the circuit and stamps circuitOpenedAt, and a failed pass while open restamps it.
        /// Example: three failed passes give count 3 and open it; 30 s later one attempt runs and
        /// fails, giving count 4 and a new stamp, so the next attempt waits another full period.
        /// </summary>
        private void UpdateCircuitBreaker(ABEIPConfigTask device, bool hadSuccess)
        {
            if (hadSuccess)
            {
                if (device.circuitOpen)
                {
                    device.circuitOpen = false;
                    this.status.LogSuccess("Target " + device.url + " recovered, resuming normal polling.");
                }
                // Zeroing on each success makes the threshold count consecutive failed passes
                // rather than total ones: fail, fail, succeed, fail leaves the count at 1.
                device.consecutiveFailures = 0;
            }
            else
            {
                device.consecutiveFailures++;
                // The !circuitOpen test limits the warning to one log per outage. Further failures
                // while open fall to the else branch instead.
                if (device.consecutiveFailures >= CIRCUIT_BREAKER_THRESHOLD && !device.circuitOpen)
                {
                    device.circuitOpen = true;
                    device.circuitOpenedAt = DateTime.Now;
                    this.status.LogWarning($"Target {device.url} unreachable after {CIRCUIT_BREAKER_THRESHOLD} cycles. Polling suspended for {CIRCUIT_BREAKER_RECOVERY_MS / 1000}s.");
                }
                else if (device.circuitOpen)
                {
                    // Only a failed recovery attempt reaches this line, because the read methods
                    // return before calling this method while the recovery period is still
                    // running.
                    device.circuitOpenedAt = DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Decides whether an item goes to explicit CIP messaging instead of a tag read. After
        /// trimming, the address must begin with the token 20 or 21, followed by at least one more
        /// whitespace-separated two-digit hex token, matched case-insensitively. For example "20 01
        /// 24 01 30 03" matches, while "20" alone, "2001" or a tag name do not and keep the typed
        /// read path.
        /// </summary>
        private static bool IsCipPath(string address)
        {
            if (string.IsNullOrWhiteSpace(address)) return false;
            return System.Text.RegularExpressions.Regex.IsMatch(address.Trim(), @"^(20|21)(\s+[0-9A-Fa-f]{2})+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Walks the space-separated hex tokens as CIP logical segments and fills the class,
        /// instance and attribute ids; an id whose segment is absent stays 0, and a repeated
        /// segment overwrites the earlier value. 8-bit segments take the next token as the value,
        /// while 16-bit segments skip one pad token and read a low byte, then a high byte. Example:
        /// "20 04 24 65 30 03" gives class 4, instance 0x65 = 101 and attribute 3. Unknown segment
        /// types and truncated segments return false.
        /// </summary>
        private static bool TryParseCipPath(string address, out ushort classId, out ushort instanceId, out ushort attributeId)
        {
            classId = 0;
            instanceId = 0;
            attributeId = 0;
            if (string.IsNullOrWhiteSpace(address)) return false;
            // RemoveEmptyEntries makes a run of spaces act as one separator, so "20  01" yields
            // the tokens 20 and 01.
            var segments = address.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            int i = 0;
            while (i < segments.Length)
            {
                // Every token is parsed as base-16. A token that is not valid hex throws
                // FormatException, which is caught by the caller's handler in
                // TryProcessReadCipPath.
                byte segType = Convert.ToByte(segments[i], 16);
                switch (segType)
                {
                    case 0x20: // 8-bit class
                        // Bounds check before the value token is read. If "20" is the last token,
                        // i + 1 equals the length and the path is rejected instead of indexing
                        // past the end.
                        if (i + 1 >= segments.Length) return false;
                        classId = Convert.ToByte(segments[i + 1], 16);
                        i += 2;
                        break;
                    case 0x21: // 16-bit class
                        // The 16-bit form needs three tokens after the segment type (pad, low,
                        // high), so i + 3 must still be inside the array.
                        if (i + 3 >= segments.Length) return false;
                        // Little-endian assembly from two tokens. Example "21 00 2C 01": the pad
                        // 00 is skipped, low 0x2C and high 0x01 give class 0x012C = 300, and i
                        // advances by 4 to the next segment.
                        classId = (ushort)(Convert.ToByte(segments[i + 2], 16) | (Convert.ToByte(segments[i + 3], 16) << 8));
                        i += 4;
                        break;
                    case 0x24: // 8-bit instance
                        if (i + 1 >= segments.Length) return false;
                        instanceId = Convert.ToByte(segments[i + 1], 16);
                        i += 2;
                        break;
                    case 0x25: // 16-bit instance
                        if (i + 3 >= segments.Length) return false;
                        // Same pad, low, high layout as the 16-bit class. For example "25 00 00
                        // 01" gives instance 0x0100 = 256.
                        instanceId = (ushort)(Convert.ToByte(segments[i + 2], 16) | (Convert.ToByte(segments[i + 3], 16) << 8));
                        i += 4;
                        break;
                    case 0x30: // 8-bit attribute
                        if (i + 1 >= segments.Length) return false;
                        attributeId = Convert.ToByte(segments[i + 1], 16);
                        i += 2;
                        break;
                    case 0x31: // 16-bit attribute
                        if (i + 3 >= segments.Length) return false;
                        // Same pad, low, high layout. For example "31 00 10 00" gives attribute
                        // 16.
                        attributeId = (ushort)(Convert.ToByte(segments[i + 2], 16) | (Convert.ToByte(segments[i + 3], 16) << 8));
                        i += 4;
                        break;
                    default:
                        return false;
                }
            }
            // A class id of 0 counts as a failed parse, so "20 00 24 01" is rejected although each
            // segment is well formed. Instance and attribute may still be 0 on success.
            return classId > 0;
        }

        /// <summary>
        /// Reads one attribute through GetAttributeSingle on an explicit session and decodes the
        /// reply bytes by the item's type name. It returns null when the path does not parse, when
        /// the reply is null or empty, or when the type matches none of the listed names, and the
        /// caller logs a null as a failed read. Numbers are decoded with BitConverter from offset
        /// 0, in the host's byte order. A reply shorter than the type needs throws
        /// ArgumentException, which reaches the caller's catch.
        /// </summary>
        private object ReadCipAttribute(EEIPClient eeipClient, string address, string type)
        {
            if (!TryParseCipPath(address, out ushort classId, out ushort instanceId, out ushort attributeId))
                return null;

            byte[] data = eeipClient.GetAttributeSingle(classId, instanceId, attributeId);
            if (data == null || data.Length == 0) return null;

            if (string.Compare(type, "bool", true) == 0 || string.Compare(type, "boolean", true) == 0)
                return data[0] != 0;
            if (string.Compare(type, "byte", true) == 0)
                return data[0];
            if (string.Compare(type, "int16", true) == 0 || string.Compare(type, "short", true) == 0)
                return BitConverter.ToInt16(data, 0);
            if (string.Compare(type, "uint16", true) == 0 || string.Compare(type, "ushort", true) == 0)
                return BitConverter.ToUInt16(data, 0);
            if (string.Compare(type, "int32", true) == 0 || string.Compare(type, "int", true) == 0)
                return BitConverter.ToInt32(data, 0);
            if (string.Compare(type, "uint32", true) == 0 || string.Compare(type, "uint", true) == 0)
                return BitConverter.ToUInt32(data, 0);
            if (string.Compare(type, "int64", true) == 0 || string.Compare(type, "long", true) == 0)
                return BitConverter.ToInt64(data, 0);
            if (string.Compare(type, "uint64", true) == 0 || string.Compare(type, "ulong", true) == 0)
                return BitConverter.ToUInt64(data, 0);
            if (string.Compare(type, "float", true) == 0 || string.Compare(type, "real32", true) == 0)
                return BitConverter.ToSingle(data, 0);
            if (string.Compare(type, "double", true) == 0 || string.Compare(type, "real64", true) == 0)
                return BitConverter.ToDouble(data, 0);
            if (string.Compare(type, "string", true) == 0 || string.Compare(type, "str", true) == 0)
                return System.Text.Encoding.ASCII.GetString(data).TrimEnd('\0');

            return null;
        }

        /// <summary>
        /// Returns the explicit-messaging client for a task, registering a session on first use;
        /// later calls for the same task id reuse the stored client without reconnecting. The url
        /// passes the same checks as in StartTask. If creation fails, the factory yields null,
        /// GetOrAdd stores that null, and the entry is removed right after, so the next read pass
        /// tries again instead of reusing the null.
        /// </summary>
        private EEIPClient GetOrCreateExplicitClient(ABEIPConfigTask task)
        {
            // GetOrAdd can run the factory more than once when two passes race on the same id, but
            // only one result is stored and returned to both callers.
            var explicitClient = eeipExplicitClient_list.GetOrAdd(task.id, _ =>
            {
                try
                {
                    if (Common.ReadServerSetting(task.url, out string addr, out int p, 44818) && addr.Any() && p <= 65535)
                    {
                        // This client is separate from any client StartTask created for the task,
                        // including an implicit one. It only registers a session for
                        // GetAttributeSingle requests.
                        var client = new EEIPClient { IPAddress = addr, TCPPort = (ushort)p };
                        client.RegisterSession();
                        this.status.LogSuccess($"Explicit messaging session to {addr}:{p} registered for CIP path reads.");
                        return client;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from url parsing or RegisterSession are logged and turned into a
                    // null result instead of escaping GetOrAdd.
                    this.status.LogException(ex, "Failed to create explicit messaging client for task " + task.id);
                }
                return null;
            });
            if (explicitClient == null)
            {
                // The KeyValuePair overload removes the entry only while its stored value is still
                // null, so a client another thread stored under the same id is left untouched.
                eeipExplicitClient_list.TryRemove(new KeyValuePair<string, EEIPClient>(task.id, null));
            }
            return explicitClient;
        }

        /// <summary>
        /// Three-way result shared by the tag read methods. null means the address is not a CIP
        /// path, so the caller continues with its typed read. true means a value was read and
        /// published. false means it was a CIP path but failed, which is already logged. Callers
        /// that track success count only true, so a failing CIP item counts like a failed tag read
        /// for the circuit breaker.
        /// </summary>
        private bool? TryProcessReadCipPath(ABEIPConfigData x, ABEIPConfigTask device)
        {
            if (!IsCipPath(x.address)) return null;

            try
            {
                // The client is looked up or created per item, but it is stored per task id, so
                // the session is registered once per task and reused.
                var client = GetOrCreateExplicitClient(device);
                if (client != null)
                {
                    object val = ReadCipAttribute(client, x.address, x.type);
                    if (val != null)
                    {
                        // CIP values are published exactly as decoded, without the scale factor
                        // that the typed read paths apply.
                        var tag = new TagData(x.name, DateTime.Now, val);
                        SetTag(tag, uniqueTaskId: device.uniqueTaskId);
                        return true;
                    }
                    else
                    {
                        this.status.LogError($"Failed to read CIP path {x.address}. No data returned.");
                    }
                }
                else
                {
                    this.status.LogError($"Failed to create explicit messaging client for CIP path {x.address}");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from path parsing, the attribute request or decoding end here, for
                // example a two-byte reply for an "int32" item, and the item yields false.
                this.status.LogException(ex, $"Failed to read CIP path {x.address}");
            }
            return false;
        }

        // ProcessRead
        //===============================================================================================================
        private void ProcessRead(AllenBradleyNet allenBradleyNet, ABEIPConfigTask device)
        {
            device.dataVal.ForEach(x =>
            {
                var cipResult = TryProcessReadCipPath(x, device);
                if (cipResult.HasValue)
                {
                    return;
                }

                object objVal = null;
                if (string.Compare(x.type, "bool", true) == 0 || string.Compare(x.type, "boolean", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadBool(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "byte", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadByte(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "double", true) == 0 || string.Compare(x.type, "real64", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadDouble(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "float", true) == 0 || string.Compare(x.type, "real32", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadFloat(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "int16", true) == 0 || string.Compare(x.type, "short", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadInt16(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "int32", true) == 0 || string.Compare(x.type, "int", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadInt32(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "int64", true) == 0 || string.Compare(x.type, "long", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadInt64(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "uint16", true) == 0 || string.Compare(x.type, "ushort", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadUInt16(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "uint32", true) == 0 || string.Compare(x.type, "uint", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadUInt32(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "uint64", true) == 0 || string.Compare(x.type, "ulong", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadUInt64(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "string", true) == 0 || string.Compare(x.type, "str", true) == 0)
                {
                    try
                    {
                        var lenOp = allenBradleyNet.ReadInt32(x.address + ".LEN");
                        if (lenOp.IsSuccess && lenOp.Content > 0)
                        {
                            int readLen = Math.Min(lenOp.Content, 82);
                            var dataOp = allenBradleyNet.Read(x.address + ".DATA", (ushort)readLen);
                            if (dataOp.IsSuccess)
                            {
                                objVal = Encoding.ASCII.GetString(dataOp.Content).TrimEnd('\0');
                                if (objVal is string s && s.Contains("\u0003"))
                                {
                                    objVal = s.Replace("\u0003", "");
                                }
                            }
                            else
                            {
                                this.status.LogError("Failed to read from address " + x.address + ".DATA. " + dataOp.Message);
                            }
                        }
                        else if (lenOp.IsSuccess && lenOp.Content == 0)
                        {
                            objVal = "";
                        }
                        else if (!lenOp.IsSuccess)
                        {
                            this.status.LogError("Failed to read from address " + x.address + ".LEN. " + lenOp.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }

                if (objVal is not null)
                {
                    if (x.scale != 1 && objVal is not bool && objVal is not string) objVal = Convert.ToDouble(objVal) * x.scale;
                    var tag = new TagData(x.name, DateTime.Now, objVal);
                    SetTag(tag, uniqueTaskId: device.uniqueTaskId);
                }
            });
        }

        /// <summary>
        /// One read pass for a "1756/1769" task. With the circuit open and less than
        /// CIRCUIT_BREAKER_RECOVERY_MS since circuitOpenedAt, it returns without reading or
        /// touching breaker state. Otherwise each item is read in configuration order, and each
        /// read is awaited before the next starts, so the connection handles one request at a time.
        /// hadSuccess turns true as soon as any item reads successfully, and the pass result goes
        /// to UpdateCircuitBreaker after the loop.
        /// </summary>
        private async Task ProcessReadAsync(AllenBradleyNet allenBradleyNet, ABEIPConfigTask device)
        {
            if (device.circuitOpen)
            {
                // Example: the circuit opened at t = 0 s. Passes at t = 10 s and t = 29 s return
                // here, and the first pass at t ≥ 30 s falls through as the recovery attempt.
                if ((DateTime.Now - device.circuitOpenedAt).TotalMilliseconds < CIRCUIT_BREAKER_RECOVERY_MS)
                    return;
                this.status.LogInformation("Circuit breaker recovery attempt for " + device.url + "...");
            }

            bool hadSuccess = false;

            // Sequential awaits mean a slow or timed-out item delays every later item in the same
            // pass.
            foreach (var x in device.dataVal)
            {
                // CIP-path items are handled entirely by TryProcessReadCipPath and skip the typed
                // branches. Only a true result counts toward hadSuccess.
                var cipResult = TryProcessReadCipPath(x, device);
                if (cipResult.HasValue)
                {
                    if (cipResult.Value) hadSuccess = true;
                    continue;
                }

                object objVal = null;
                // Type names are compared case-insensitively, and each branch accepts one or two
                // aliases ("bool"/"boolean", "int32"/"int", and so on). A type matching no branch
                // leaves objVal null, so the item is skipped without a log and does not count as
                // success.
                if (string.Compare(x.type, "bool", true) == 0 || string.Compare(x.type, "boolean", true) == 0)
                {
                    // Each item has its own try/catch, so an exception on one address loses only
                    // that item and the pass continues with the next.
                    try
                    {
                        var data = await allenBradleyNet.ReadBoolAsync(x.address);
                        // hadSuccess is set on the read result itself, before scaling or
                        // publishing, so one readable item keeps the circuit closed even if every
                        // other item fails.
                        if (data.IsSuccess) { hadSuccess = true; objVal = data.Content; }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "byte", true) == 0)
                {
                    try
                    {
                        // This path reads single bytes with ReadByteAsync. The "1747" overload has
                        // no byte branch at all.
                        var data = await allenBradleyNet.ReadByteAsync(x.address);
                        if (data.IsSuccess) { hadSuccess = true; objVal = data.Content; }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "double", true) == 0 || string.Compare(x.type, "real64", true) == 0)
                {
                    try
                    {
                        // A successful double is scaled below only when scale is not 1. Otherwise
                        // the raw double is published.
                        var data = await allenBradleyNet.ReadDoubleAsync(x.address);
                        if (data.IsSuccess) { hadSuccess = true; objVal = data.Content; }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "float", true) == 0 || string.Compare(x.type, "real32", true) == 0)
                {
                    try
                    {
                        var data = await allenBradleyNet.ReadFloatAsync(x.address);
                        if (data.IsSuccess) { hadSuccess = true; objVal = data.Content; }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "int16", true) == 0 || string.Compare(x.type, "short", true) == 0)
                {
                    try
                    {
                        var data = await allenBradleyNet.ReadInt16Async(x.address);
                        if (data.IsSuccess) { hadSuccess = true; objVal = data.Content; }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "int32", true) == 0 || string.Compare(x.type, "int", true) == 0)
                {
                    try
                    {
                        // Example with scale 0.1: a raw Int32 of 253 is published as the double
                        // 25.3. With scale 1 the value stays an int, so the published type depends
                        // on the scale column.
                        var data = await allenBradleyNet.ReadInt32Async(x.address);
                        if (data.IsSuccess) { hadSuccess = true; objVal = data.Content; }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "int64", true) == 0 || string.Compare(x.type, "long", true) == 0)
                {
                    try
                    {
                        var data = await allenBradleyNet.ReadInt64Async(x.address);
                        if (data.IsSuccess) { hadSuccess = true; objVal = data.Content; }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "uint16", true) == 0 || string.Compare(x.type, "ushort", true) == 0)
                {
                    try
                    {
                        // Unsigned 16-bit values keep their full 0..65535 range, because scaling
                        // converts to double rather than to a signed type.
                        var data = await allenBradleyNet.ReadUInt16Async(x.address);
                        if (data.IsSuccess) { hadSuccess = true; objVal = data.Content; }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "uint32", true) == 0 || string.Compare(x.type, "uint", true) == 0)
                {
                    try
                    {
                        var data = await allenBradleyNet.ReadUInt32Async(x.address);
                        if (data.IsSuccess) { hadSuccess = true; objVal = data.Content; }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "uint64", true) == 0 || string.Compare(x.type, "ulong", true) == 0)
                {
                    try
                    {
                        // UInt64 values above 2^53 lose precision when a scale other than 1
                        // converts them to double below.
                        var data = await allenBradleyNet.ReadUInt64Async(x.address);
                        if (data.IsSuccess) { hadSuccess = true; objVal = data.Content; }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "string", true) == 0 || string.Compare(x.type, "str", true) == 0)
                {
                    try
                    {
                        // Strings are read as two members: the Int32 at address.LEN gives the
                        // character count, then address.DATA is read with that length, capped at
                        // 82. Example: LEN 12 reads 12, and LEN 200 reads 82.
                        var lenOp = await allenBradleyNet.ReadInt32Async(x.address + ".LEN");
                        if (lenOp.IsSuccess && lenOp.Content > 0)
                        {
                            // Success is recorded once LEN reads, even if the DATA read that
                            // follows fails.
                            hadSuccess = true;
                            int readLen = Math.Min(lenOp.Content, 82);
                            var dataOp = await allenBradleyNet.ReadAsync(x.address + ".DATA", (ushort)readLen);
                            if (dataOp.IsSuccess)
                            {
                                // Trailing NULs are trimmed, and U+0003 characters are then
                                // removed wherever they appear in the text.
                                objVal = Encoding.ASCII.GetString(dataOp.Content).TrimEnd('\0');
                                if (objVal is string s && s.Contains("\u0003"))
                                {
                                    objVal = s.Replace("\u0003", "");
                                }
                            }
                            else
                            {
                                this.status.LogError("Failed to read from address " + x.address + ".DATA. " + dataOp.Message);
                            }
                        }
                        else if (lenOp.IsSuccess && lenOp.Content == 0)
                        {
                            hadSuccess = true;
                            objVal = "";
                        }
                        else if (!lenOp.IsSuccess)
                        {
                            // Only a failed LEN read is logged here. A successful LEN below zero
                            // matches none of these branches and yields no value.
                            this.status.LogError("Failed to read from address " + x.address + ".LEN. " + lenOp.Message);
                        }
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }

                if (objVal is not null)
                {
                    // Scaling converts numeric values to double and multiplies. bool and string
                    // values pass through unchanged, and with scale 1 the original numeric type is
                    // kept.
                    if (x.scale != 1 && objVal is not bool && objVal is not string) objVal = Convert.ToDouble(objVal) * x.scale;
                    // The timestamp is the local time at publish, taken after the read completed.
                    var tag = new TagData(x.name, DateTime.Now, objVal);
                    SetTag(tag, uniqueTaskId: device.uniqueTaskId);
                }
                objVal = null;
            }

            // Runs once for every pass that got past the breaker check. A pass with an empty
            // dataVal counts as a failure because hadSuccess stays false.
            UpdateCircuitBreaker(device, hadSuccess);
        }

        private void ProcessRead(AllenBradleySLCNet allenBradleyNet, ABEIPConfigTask device)
        {
            device.dataVal.ForEach(x =>
            {
                var cipResult = TryProcessReadCipPath(x, device);
                if (cipResult.HasValue)
                {
                    return;
                }

                object objVal = null;
                if (string.Compare(x.type, "bool", true) == 0 || string.Compare(x.type, "boolean", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadBool(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "double", true) == 0 || string.Compare(x.type, "real64", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadDouble(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "float", true) == 0 || string.Compare(x.type, "real32", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadFloat(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "int16", true) == 0 || string.Compare(x.type, "short", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadInt16(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "int32", true) == 0 || string.Compare(x.type, "int", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadInt32(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "int64", true) == 0 || string.Compare(x.type, "long", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadInt64(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "uint16", true) == 0 || string.Compare(x.type, "ushort", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadUInt16(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "uint32", true) == 0 || string.Compare(x.type, "uint", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadUInt32(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "uint64", true) == 0 || string.Compare(x.type, "ulong", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadUInt64(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "string", true) == 0 || string.Compare(x.type, "str", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadString(x.address, (ushort)x.length);
                        if (data.IsSuccess)
                        {
                            if (data.Content.ToString().Contains("\u0003"))
                            {
                                objVal = data.Content.ToString().Replace("\u0003", "");
                            }
                            else
                            {
                                objVal = data.Content;
                            }
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }

                if (objVal is not null)
                {
                    if (x.scale != 1 && objVal is not bool && objVal is not string) objVal = Convert.ToDouble(objVal) * x.scale;
                    var tag = new TagData(x.name, DateTime.Now, objVal);
                    SetTag(tag, uniqueTaskId: device.uniqueTaskId);
                }
            });
        }

        /// <summary>
        /// Same pass structure, sequential awaits and breaker handling as the "1756/1769" async
        /// read, against an AllenBradleySLCNet client. It has no byte branch, so "byte" items match
        /// nothing and are skipped. Strings are read in one call sized by the length column instead
        /// of a LEN/DATA pair.
        /// </summary>
        private async Task ProcessReadAsync(AllenBradleySLCNet allenBradleyNet, ABEIPConfigTask device)
        {
            if (device.circuitOpen)
            {
                // The breaker fields sit on the task object, so this check and the update at the
                // end use the same per-task state as the other read overloads.
                if ((DateTime.Now - device.circuitOpenedAt).TotalMilliseconds < CIRCUIT_BREAKER_RECOVERY_MS)
                    return;
                this.status.LogInformation("Circuit breaker recovery attempt for " + device.url + "...");
            }

            bool hadSuccess = false;

            foreach (var x in device.dataVal)
            {
                var cipResult = TryProcessReadCipPath(x, device);
                if (cipResult.HasValue)
                {
                    // A CIP item that succeeds counts toward the pass even when this SLC
                    // connection cannot be reached, because it uses a separate explicit client.
                    if (cipResult.Value) hadSuccess = true;
                    continue;
                }

                object objVal = null;
                if (string.Compare(x.type, "bool", true) == 0 || string.Compare(x.type, "boolean", true) == 0)
                {
                    try
                    {
                        // Bit addresses go straight to ReadBoolAsync. An address the client cannot
                        // parse comes back as a failed result and is logged, not thrown.
                        var data = await allenBradleyNet.ReadBoolAsync(x.address);
                        if (data.IsSuccess) { hadSuccess = true; objVal = data.Content; }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "double", true) == 0 || string.Compare(x.type, "real64", true) == 0)
                {
                    try
                    {
                        var data = await allenBradleyNet.ReadDoubleAsync(x.address);
                        if (data.IsSuccess) { hadSuccess = true; objVal = data.Content; }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "float", true) == 0 || string.Compare(x.type, "real32", true) == 0)
                {
                    try
                    {
                        var data = await allenBradleyNet.ReadFloatAsync(x.address);
                        if (data.IsSuccess) { hadSuccess = true; objVal = data.Content; }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "int16", true) == 0 || string.Compare(x.type, "short", true) == 0)
                {
                    try
                    {
                        var data = await allenBradleyNet.ReadInt16Async(x.address);
                        if (data.IsSuccess) { hadSuccess = true; objVal = data.Content; }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "int32", true) == 0 || string.Compare(x.type, "int", true) == 0)
                {
                    try
                    {
                        // Example with scale 2: a raw Int32 of 21 is published as the double 42.
                        var data = await allenBradleyNet.ReadInt32Async(x.address);
                        if (data.IsSuccess) { hadSuccess = true; objVal = data.Content; }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "int64", true) == 0 || string.Compare(x.type, "long", true) == 0)
                {
                    try
                    {
                        var data = await allenBradleyNet.ReadInt64Async(x.address);
                        if (data.IsSuccess) { hadSuccess = true; objVal = data.Content; }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "uint16", true) == 0 || string.Compare(x.type, "ushort", true) == 0)
                {
                    try
                    {
                        var data = await allenBradleyNet.ReadUInt16Async(x.address);
                        if (data.IsSuccess) { hadSuccess = true; objVal = data.Content; }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "uint32", true) == 0 || string.Compare(x.type, "uint", true) == 0)
                {
                    try
                    {
                        var data = await allenBradleyNet.ReadUInt32Async(x.address);
                        if (data.IsSuccess) { hadSuccess = true; objVal = data.Content; }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "uint64", true) == 0 || string.Compare(x.type, "ulong", true) == 0)
                {
                    try
                    {
                        var data = await allenBradleyNet.ReadUInt64Async(x.address);
                        if (data.IsSuccess) { hadSuccess = true; objVal = data.Content; }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "string", true) == 0 || string.Compare(x.type, "str", true) == 0)
                {
                    try
                    {
                        // The read size comes from the item's length column, cast to ushort, not
                        // from a length stored in the controller.
                        var data = await allenBradleyNet.ReadStringAsync(x.address, (ushort)x.length);
                        if (data.IsSuccess)
                        {
                            // Success is set before the text is post-processed, so a string read
                            // always counts for the breaker once the library reports success.
                            hadSuccess = true;
                            // Content is already a string. U+0003 characters are stripped, but
                            // unlike the LEN/DATA path, trailing NULs are not trimmed here.
                            if (data.Content.ToString().Contains("\u0003"))
                            {
                                objVal = data.Content.ToString().Replace("\u0003", "");
                            }
                            else
                            {
                                objVal = data.Content;
                            }
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }

                if (objVal is not null)
                {
                    // Same scaling rule as the other passes: numbers become double times scale
                    // unless scale is 1, while bools and strings are untouched.
                    if (x.scale != 1 && objVal is not bool && objVal is not string) objVal = Convert.ToDouble(objVal) * x.scale;
                    var tag = new TagData(x.name, DateTime.Now, objVal);
                    SetTag(tag, uniqueTaskId: device.uniqueTaskId);
                }
                objVal = null;
            }

            // Records this pass's outcome; a pass where every item failed moves the task one step
            // closer to an open circuit.
            UpdateCircuitBreaker(device, hadSuccess);
        }

        /// <summary>
        /// Synchronous read pass for "micro800" with the same breaker check and success accounting
        /// as the async passes, driven by List.ForEach. hadSuccess is captured by the lambda and
        /// set whenever an item produces a value, so the update after the loop sees the whole pass.
        /// </summary>
        private void ProcessRead(AllenBradleyMicroCip allenBradleyNet, ABEIPConfigTask device)
        {
            if (device.circuitOpen)
            {
                // The recovery window check is the same one used by the async passes, so a
                // "micro800" task resumes at most one pass per recovery period while open.
                if ((DateTime.Now - device.circuitOpenedAt).TotalMilliseconds < CIRCUIT_BREAKER_RECOVERY_MS)
                    return;
                this.status.LogInformation("Circuit breaker recovery attempt for " + device.url + "...");
            }

            bool hadSuccess = false;
            device.dataVal.ForEach(x =>
            {
                var cipResult = TryProcessReadCipPath(x, device);
                if (cipResult.HasValue)
                {
                    if (cipResult.Value) hadSuccess = true;
                    // return leaves only the current lambda call, so it acts like continue and the
                    // next item is still read.
                    return;
                }

                object objVal = null;
                if (string.Compare(x.type, "bool", true) == 0 || string.Compare(x.type, "boolean", true) == 0)
                {
                    try
                    {
                        // Each synchronous read blocks the triggering thread until the reply or a
                        // timeout, so one unreachable item slows the whole pass.
                        var data = allenBradleyNet.ReadBool(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "byte", true) == 0)
                {
                    try
                    {
                        // "micro800" supports single-byte reads like "1756/1769", unlike the
                        // "1747" and "df1serial" overloads.
                        var data = allenBradleyNet.ReadByte(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "double", true) == 0 || string.Compare(x.type, "real64", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadDouble(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "float", true) == 0 || string.Compare(x.type, "real32", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadFloat(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "int16", true) == 0 || string.Compare(x.type, "short", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadInt16(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "int32", true) == 0 || string.Compare(x.type, "int", true) == 0)
                {
                    try
                    {
                        // Example with scale 0.5: a raw Int32 of 10 is published as the double 5.
                        var data = allenBradleyNet.ReadInt32(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "int64", true) == 0 || string.Compare(x.type, "long", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadInt64(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "uint16", true) == 0 || string.Compare(x.type, "ushort", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadUInt16(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "uint32", true) == 0 || string.Compare(x.type, "uint", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadUInt32(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "uint64", true) == 0 || string.Compare(x.type, "ulong", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadUInt64(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "string", true) == 0 || string.Compare(x.type, "str", true) == 0)
                {
                    try
                    {
                        // Strings are sized by the length column cast to ushort, as on the "1747"
                        // path, rather than by a LEN member.
                        var data = allenBradleyNet.ReadString(x.address, (ushort)x.length);
                        if (data.IsSuccess)
                        {
                            if (data.Content.ToString().Contains("\u0003"))
                            {
                                objVal = data.Content.ToString().Replace("\u0003", "");
                            }
                            else
                            {
                                objVal = data.Content;
                            }
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }

                if (objVal is not null)
                {
                    if (x.scale != 1 && objVal is not bool && objVal is not string) objVal = Convert.ToDouble(objVal) * x.scale;
                    // Success is judged by a non-null value, which the typed branches set only
                    // when the read reported IsSuccess.
                    hadSuccess = true;
                    var tag = new TagData(x.name, DateTime.Now, objVal);
                    SetTag(tag, uniqueTaskId: device.uniqueTaskId);
                }
            });

            // Updates the breaker after ForEach has finished, so all items of the pass have
            // already been attempted.
            UpdateCircuitBreaker(device, hadSuccess);
        }

        /// <summary>
        /// Synchronous read pass for a DF1 serial client, following the "micro800" pass: same
        /// breaker gate, ForEach body and value-based success flag. There is no byte branch, so
        /// "byte" items are skipped. CIP-path items still go to an explicit EEIPClient built from
        /// task.url through GetOrCreateExplicitClient.
        /// </summary>
        private void ProcessRead(AllenBradleyDF1Serial allenBradleyNet, ABEIPConfigTask device)
        {
            if (device.circuitOpen)
            {
                // Serial timeouts make failed passes slow, so skipping passes while the circuit is
                // open avoids repeating those timeouts within the recovery period.
                if ((DateTime.Now - device.circuitOpenedAt).TotalMilliseconds < CIRCUIT_BREAKER_RECOVERY_MS)
                    return;
                this.status.LogInformation("Circuit breaker recovery attempt for " + device.url + "...");
            }

            bool hadSuccess = false;
            device.dataVal.ForEach(x =>
            {
                var cipResult = TryProcessReadCipPath(x, device);
                if (cipResult.HasValue)
                {
                    if (cipResult.Value) hadSuccess = true;
                    return;
                }

                object objVal = null;
                if (string.Compare(x.type, "bool", true) == 0 || string.Compare(x.type, "boolean", true) == 0)
                {
                    try
                    {
                        // Reads go over the serial link addressed by the Station set from deviceID
                        // in StartTask.
                        var data = allenBradleyNet.ReadBool(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "double", true) == 0 || string.Compare(x.type, "real64", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadDouble(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "float", true) == 0 || string.Compare(x.type, "real32", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadFloat(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "int16", true) == 0 || string.Compare(x.type, "short", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadInt16(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "int32", true) == 0 || string.Compare(x.type, "int", true) == 0)
                {
                    try
                    {
                        // Example with scale 10: a raw Int32 of 7 is published as the double 70.
                        var data = allenBradleyNet.ReadInt32(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "int64", true) == 0 || string.Compare(x.type, "long", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadInt64(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "uint16", true) == 0 || string.Compare(x.type, "ushort", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadUInt16(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "uint32", true) == 0 || string.Compare(x.type, "uint", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadUInt32(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "uint64", true) == 0 || string.Compare(x.type, "ulong", true) == 0)
                {
                    try
                    {
                        var data = allenBradleyNet.ReadUInt64(x.address);
                        if (data.IsSuccess)
                        {
                            objVal = data.Content;
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }
                else if (string.Compare(x.type, "string", true) == 0 || string.Compare(x.type, "str", true) == 0)
                {
                    try
                    {
                        // The length column sets the read size, cast to ushort, as on the other
                        // single-call string paths.
                        var data = allenBradleyNet.ReadString(x.address, (ushort)x.length);
                        if (data.IsSuccess)
                        {
                            if (data.Content.ToString().Contains("\u0003"))
                            {
                                objVal = data.Content.ToString().Replace("\u0003", "");
                            }
                            else
                            {
                                objVal = data.Content;
                            }
                        }
                        else
                            this.status.LogError("Failed to read from address " + x.address + ". " + data.Message);
                    }
                    catch (Exception ex)
                    {
                        this.status.LogException(ex, "Failed to read from address " + x.address);
                    }
                }

                if (objVal is not null)
                {
                    if (x.scale != 1 && objVal is not bool && objVal is not string) objVal = Convert.ToDouble(objVal) * x.scale;
                    // Counts toward the pass only when a value was produced, matching the
                    // "micro800" accounting.
                    hadSuccess = true;
                    var tag = new TagData(x.name, DateTime.Now, objVal);
                    SetTag(tag, uniqueTaskId: device.uniqueTaskId);
                }
            });

            // Pass result for the DF1 task goes to the shared breaker logic, and three empty
            // passes in a row open the circuit.
            UpdateCircuitBreaker(device, hadSuccess);
        }

        private void ProcessRead(EEIPClient eeipClient, ABEIPConfigTask device)
        {
            for (int i = 0; i < eeipClient.T_O_IOData.Length; i++)
            {
                status.LogInformation($"[{i}]: {eeipClient.T_O_IOData[i]}");
            }
        }

        // ProcessWrite
        //===============================================================================================================
        private void ProcessWrite(AllenBradleyNet allenBradleyNet, Dictionary<string, object> name2value, ABEIPConfigTask device, CancellationToken token)
        {
            // Only configured items whose name appears in name2value are written, in configuration
            // order. ToList snapshots that set before any write. Names in name2value with no
            // matching item are ignored, and an item whose type matches no branch is skipped
            // without a log.
            foreach (var x in device.dataVal.Where(x => name2value.ContainsKey(x.name)).ToList())
            {
                // Cancellation is checked before each item, so a stop in the middle of a batch
                // leaves the remaining items unwritten while writes already sent stay applied.
                if (token.IsCancellationRequested)
                    return;

                if (name2value.TryGetValue(x.name, out object objVal))
                {
                    if (string.Compare(x.type, "bool", true) == 0 || string.Compare(x.type, "boolean", true) == 0)
                    {
                        try
                        {
                            // Convert.ToBoolean accepts bools, numbers (nonzero is true) and the
                            // strings "True"/"False" in any case. Other strings throw
                            // FormatException, which the catch logs.
                            var data = allenBradleyNet.Write(x.address, Convert.ToBoolean(objVal));
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "byte", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            // Writes reverse the read scaling by dividing: with scale 0.5, a
                            // requested 10 becomes 20, and scale 0 writes 0. Convert.ToByte rounds
                            // to the nearest integer with ties to even, so 2.5 becomes 2, and a
                            // result outside 0..255 throws OverflowException, which is logged.
                            byte d = Convert.ToByte(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "double", true) == 0 || string.Compare(x.type, "real64", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            // Doubles are written without rounding: scale 2 and a request of 7
                            // write 3.5.
                            double d = (double)(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "float", true) == 0 || string.Compare(x.type, "real32", true) == 0)
                    {
                        try
                        {
                            // The request is narrowed to float before dividing, so precision is
                            // lost first; for example 16777217 becomes 16777216 before the
                            // division.
                            var val = Convert.ToSingle(objVal);
                            float d = (float)(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "int16", true) == 0 || string.Compare(x.type, "short", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            // Example: scale 0.1 and a request of 25.3 give a quotient of about
                            // 253, which Convert.ToInt16 rounds to 253. A quotient outside
                            // -32768..32767 throws OverflowException and nothing is written for
                            // that item.
                            short d = Convert.ToInt16(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "int32", true) == 0 || string.Compare(x.type, "int", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            // Same round-then-range rule with the Int32 range, so a quotient of
                            // 3e9 throws instead of wrapping.
                            int d = Convert.ToInt32(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "int64", true) == 0 || string.Compare(x.type, "long", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            // Int64 conversion rounds the double quotient, and large values carry
                            // the double's precision limits.
                            long d = Convert.ToInt64(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "uint16", true) == 0 || string.Compare(x.type, "ushort", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            // For unsigned types a negative quotient throws OverflowException (for
                            // example -1 with scale 1), while -0.4 rounds to 0 and is written.
                            ushort d = Convert.ToUInt16(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "uint32", true) == 0 || string.Compare(x.type, "uint", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            // Unsigned 32-bit range is 0..4294967295 after rounding, and anything
                            // outside throws before the write is sent.
                            uint d = Convert.ToUInt32(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "uint64", true) == 0 || string.Compare(x.type, "ulong", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            // The quotient is still a double, so UInt64 targets above 2^53 cannot
                            // be written exactly.
                            ulong d = Convert.ToUInt64(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "string", true) == 0 || string.Compare(x.type, "str", true) == 0)
                    {
                        try
                        {
                            // Strings are written unscaled through Convert.ToString, so a numeric
                            // request of 12 is written as "12" and a null request becomes an empty
                            // string.
                            var data = allenBradleyNet.Write(x.address, Convert.ToString(objVal));
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                }
            }
        }

        // ProcessWrite
        //===============================================================================================================
        private void ProcessWrite(AllenBradleySLCNet allenBradleyNet, Dictionary<string, object> name2value, ABEIPConfigTask device, CancellationToken token)
        {
            // Same filtering, cancellation, scaling and rounding rules as the "1756/1769" write,
            // applied to an AllenBradleySLCNet client.
            foreach (var x in device.dataVal.Where(x => name2value.ContainsKey(x.name)).ToList())
            {
                if (token.IsCancellationRequested)
                    return;

                if (name2value.TryGetValue(x.name, out object objVal))
                {
                    if (string.Compare(x.type, "bool", true) == 0 || string.Compare(x.type, "boolean", true) == 0)
                    {
                        try
                        {
                            var data = allenBradleyNet.Write(x.address, Convert.ToBoolean(objVal));
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "byte", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            byte d = Convert.ToByte(x.scale != 0 ? val / x.scale : 0);
                            // The byte is widened to short before writing, so the value goes out
                            // through the 16-bit Write overload; a request of 200 with scale 1 is
                            // written as the short 200.
                            var data = allenBradleyNet.Write(x.address, (short)d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "double", true) == 0 || string.Compare(x.type, "real64", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            double d = (double)(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "float", true) == 0 || string.Compare(x.type, "real32", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToSingle(objVal);
                            float d = (float)(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "int16", true) == 0 || string.Compare(x.type, "short", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            // Example: scale 0.01 and a request of 1.5 give 150, written as a
                            // 16-bit value; 400 with the same scale would exceed the short range
                            // and throw.
                            short d = Convert.ToInt16(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "int32", true) == 0 || string.Compare(x.type, "int", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            int d = Convert.ToInt32(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "int64", true) == 0 || string.Compare(x.type, "long", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            long d = Convert.ToInt64(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "uint16", true) == 0 || string.Compare(x.type, "ushort", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            ushort d = Convert.ToUInt16(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "uint32", true) == 0 || string.Compare(x.type, "uint", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            uint d = Convert.ToUInt32(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "uint64", true) == 0 || string.Compare(x.type, "ulong", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            ulong d = Convert.ToUInt64(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "string", true) == 0 || string.Compare(x.type, "str", true) == 0)
                    {
                        try
                        {
                            // The SLC string write takes the whole text. The length column used by
                            // the string read is not applied when writing.
                            var data = allenBradleyNet.Write(x.address, Convert.ToString(objVal));
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                }
            }
        }

        // ProcessWrite
        //===============================================================================================================
        private void ProcessWrite(AllenBradleyMicroCip allenBradleyNet, Dictionary<string, object> name2value, ABEIPConfigTask device, CancellationToken token)
        {
            // Same filtering, cancellation, scaling and rounding rules as the other writes,
            // applied to an AllenBradleyMicroCip client.
            foreach (var x in device.dataVal.Where(x => name2value.ContainsKey(x.name)).ToList())
            {
                if (token.IsCancellationRequested)
                    return;

                if (name2value.TryGetValue(x.name, out object objVal))
                {
                    if (string.Compare(x.type, "bool", true) == 0 || string.Compare(x.type, "boolean", true) == 0)
                    {
                        try
                        {
                            var data = allenBradleyNet.Write(x.address, Convert.ToBoolean(objVal));
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "byte", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            byte d = Convert.ToByte(x.scale != 0 ? val / x.scale : 0);
                            // Unlike the "1747" and "df1serial" writes, the byte goes through the
                            // byte Write overload without widening.
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "double", true) == 0 || string.Compare(x.type, "real64", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            double d = (double)(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "float", true) == 0 || string.Compare(x.type, "real32", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToSingle(objVal);
                            // Same float narrowing as the other writes: the request is converted
                            // to float before the division by scale.
                            float d = (float)(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "int16", true) == 0 || string.Compare(x.type, "short", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            short d = Convert.ToInt16(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "int32", true) == 0 || string.Compare(x.type, "int", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            // Example: scale 4 and a request of 10 give 2.5, which rounds to 2
                            // (ties to even) before the Int32 write.
                            int d = Convert.ToInt32(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "int64", true) == 0 || string.Compare(x.type, "long", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            long d = Convert.ToInt64(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "uint16", true) == 0 || string.Compare(x.type, "ushort", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            ushort d = Convert.ToUInt16(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "uint32", true) == 0 || string.Compare(x.type, "uint", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            uint d = Convert.ToUInt32(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "uint64", true) == 0 || string.Compare(x.type, "ulong", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            ulong d = Convert.ToUInt64(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "string", true) == 0 || string.Compare(x.type, "str", true) == 0)
                    {
                        try
                        {
                            // The string is passed to the client whole, and any length limit is
                            // left to the client and the controller.
                            var data = allenBradleyNet.Write(x.address, Convert.ToString(objVal));
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                }
            }
        }

        // ProcessWrite
        //===============================================================================================================
        private void ProcessWrite(AllenBradleyDF1Serial allenBradleyNet, Dictionary<string, object> name2value, ABEIPConfigTask device, CancellationToken token)
        {
            // Same filtering, cancellation, scaling and rounding rules as the other writes,
            // applied to the serial DF1 client opened in StartTask.
            foreach (var x in device.dataVal.Where(x => name2value.ContainsKey(x.name)).ToList())
            {
                if (token.IsCancellationRequested)
                    return;

                if (name2value.TryGetValue(x.name, out object objVal))
                {
                    if (string.Compare(x.type, "bool", true) == 0 || string.Compare(x.type, "boolean", true) == 0)
                    {
                        try
                        {
                            var data = allenBradleyNet.Write(x.address, Convert.ToBoolean(objVal));
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "byte", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            byte d = Convert.ToByte(x.scale != 0 ? val / x.scale : 0);
                            // As on the "1747" path, the byte is widened to short and sent through
                            // the 16-bit Write overload.
                            var data = allenBradleyNet.Write(x.address, (short)d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "double", true) == 0 || string.Compare(x.type, "real64", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            double d = (double)(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "float", true) == 0 || string.Compare(x.type, "real32", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToSingle(objVal);
                            float d = (float)(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "int16", true) == 0 || string.Compare(x.type, "short", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            // Example: scale 0.1 and a request of -3.2 give about -32, written as
                            // a 16-bit value. A failed serial write returns a result whose message
                            // is logged.
                            short d = Convert.ToInt16(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "int32", true) == 0 || string.Compare(x.type, "int", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            int d = Convert.ToInt32(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "int64", true) == 0 || string.Compare(x.type, "long", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            long d = Convert.ToInt64(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "uint16", true) == 0 || string.Compare(x.type, "ushort", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            // A request of 70000 with scale 1 throws OverflowException here and is
                            // logged, and the remaining items in the batch are still written.
                            ushort d = Convert.ToUInt16(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "uint32", true) == 0 || string.Compare(x.type, "uint", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            uint d = Convert.ToUInt32(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "uint64", true) == 0 || string.Compare(x.type, "ulong", true) == 0)
                    {
                        try
                        {
                            var val = Convert.ToDouble(objVal);
                            ulong d = Convert.ToUInt64(x.scale != 0 ? val / x.scale : 0);
                            var data = allenBradleyNet.Write(x.address, d);
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                    else if (string.Compare(x.type, "string", true) == 0 || string.Compare(x.type, "str", true) == 0)
                    {
                        try
                        {
                            // Strings are written unscaled through Convert.ToString, as in the
                            // other write overloads.
                            var data = allenBradleyNet.Write(x.address, Convert.ToString(objVal));
                            if (!data.IsSuccess)
                            {
                                this.status.LogError("Failed to write address " + x.address + ". " + data.Message);
                            }
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to write address " + x.address);
                        }
                    }
                }
            }
        }
    }
}
