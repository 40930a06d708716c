/*
 * Drives Modbus slave devices as a master. Each configured task gets a client for serial RTU, RTU
 * over TCP, UDP or TCP; read blocks are built from its tag list, polled, and turned into scaled
 * tag values, while tag writes are packed into coil and register images and sent. StartTask
 * resolves the URL and calls ConnectSerialPort or ConnectTcp, which share one client per endpoint
 * key in modbusnet_list and then call IOBuilder to register ReadAsync, ProcessOndemandTag and
 * Write with the base driver. The read path runs LoadReadRequests, then AutoReadAsync,
 * ProcessReadResult and ReportReadErrors each cycle, with a per-task circuit breaker. Written tags
 * are stamped in writeHoldoff so ProcessReadResult can drop reads that began before the write.
 */
using TORDEVAN;

using HslCommunication;
using HslCommunication.Core.Net;
using HslCommunication.ModBus;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace veldevan
{
    /// <summary>
    /// The four generic arguments bind this driver to the Modbus config, task and JSON types. Every
    /// task's state that changes at run time (status, failure count, circuit flag, cycle errors,
    /// error signature, active connection) lives on the ModbusConfigTask object, while the
    /// dictionaries below hold what has to be found by task id or endpoint key.
    /// </summary>
    public class ModbusMaster : DXDriver<ModbusConfig, ModbusConfigTask, ModbusConfigJson, ModbusConfigTaskJson>
    {
        protected override ModuleType DEFAULT_MODULETYPE { get { return ModuleType.Server; } }
        protected override string DEFAULT_ADDINNAME { get { return "Modbus Master"; } }
        /// <summary>
        /// Header row for a new tag list. Of these columns, address, type, length, scale and
        /// addressEx are the ones that the read and write builders in this class act on, with
        /// addressEx choosing the Modbus space (0 coils, 1 discrete inputs, 3 input registers, 4
        /// holding registers).
        /// </summary>
        protected override string CSV_DEFAULT_CONTENT { get { return "disable,name,description,address,type,length,default,scale,addressEx\n"; } }

        /// <summary>
        /// Clients keyed by endpoint: "host:port" (optionally with "/interval"), "RTU/host:port"
        /// for RTU over TCP, or the serial device path. Tasks whose keys match share one client, so
        /// settings applied by one task are seen by the others. StopDevices closes the clients and
        /// clears the map.
        /// </summary>
        private ConcurrentDictionary<string, IModbus> modbusnet_list = new ConcurrentDictionary<string, IModbus>();
        /// <summary>
        /// Last cycle's DeviceStatus per task id. IOBuilder seeds it to Normal, and Read/ReadAsync
        /// compare against it to detect changes between online and offline.
        /// </summary>
        private ConcurrentDictionary<string, DeviceStatus> modbusnet_prevDeviceStatus = new ConcurrentDictionary<string, DeviceStatus>();
        /// <summary>
        /// Names of the tags being polled for a task when maxPoll limits the poll list. IOBuilder
        /// sets an entry only when the first read list is non-empty, and UpdateRequest rewrites it
        /// when on-demand tags arrive.
        /// </summary>
        private ConcurrentDictionary<string, List<string>> modbusnet_monitoredItemsList = new ConcurrentDictionary<string, List<string>>();
        /// <summary>
        /// Read plan per task id. typeBlock maps addressEx to batch index to addresses. batchBlock
        /// maps register space 3 or 4 to type name to start address to addresses. ReadAsync looks
        /// the entry up on every cycle, so ProcessOndemandTag can swap in a new plan.
        /// </summary>
        private ConcurrentDictionary<string, (Dictionary<int, Dictionary<int, int[]>> typeBlock, Dictionary<int, Dictionary<string, Dictionary<int, int[]>>> batchBlock)> modbusnet_readBlocks = new ConcurrentDictionary<string, (Dictionary<int, Dictionary<int, int[]>> typeBlock, Dictionary<int, Dictionary<string, Dictionary<int, int[]>>> batchBlock)>();

        /// <summary>
        /// Tag name to the time of its last write and the value written. ProcessReadResult uses an
        /// entry to ignore reads that started before the write, or that still show the old value,
        /// until WRITE_HOLDOFF_MS has passed or the device shows the new value.
        /// </summary>
        private ConcurrentDictionary<string, (DateTime writeTime, object value)> writeHoldoff = new ConcurrentDictionary<string, (DateTime, object)>();
        /// <summary>
        /// Taken around writeHoldoff updates in Write and around the check-then-set in
        /// ProcessReadResult, so that a read result and a write for the same tag do not interleave
        /// between the check and SetTag.
        /// </summary>
        private readonly object writeHoldoffLock = new object();

        /// <summary>
        /// Number of consecutive failed read cycles that opens a task's circuit; for example,
        /// failures on cycles 1 and 2 change nothing, and the third sets circuitOpen and stamps
        /// circuitOpenedAt.
        /// </summary>
        private const int CIRCUIT_BREAKER_THRESHOLD = 3;
        /// <summary>
        /// While the circuit is open, cycles that start within this many milliseconds of
        /// circuitOpenedAt are skipped entirely. A failed cycle after the window restamps the time,
        /// so a dead target is retried about once every 30 seconds.
        /// </summary>
        private const int CIRCUIT_BREAKER_RECOVERY_MS = 30000;
        /// <summary>
        /// Attempts per block read, used by GetReadAttempts unless the task has a daisy-chain
        /// interval.
        /// </summary>
        private const int MAX_RETRY_ATTEMPTS = 3;
        /// <summary>
        /// Pause between two attempts of the same block; no pause follows the last attempt.
        /// </summary>
        private const int RETRY_DELAY_MS = 100;
        /// <summary>
        /// Length of the write holdoff window in milliseconds. LoadReadRequests also divides coil
        /// and discrete addresses by this value to split them into batch indices.
        /// </summary>
        private const int WRITE_HOLDOFF_MS = 2000;

        /// <summary>
        /// All setup is left to the base constructor; connections are created later, per task, in
        /// StartTask.
        /// </summary>
        public ModbusMaster(CommandLineOption _cmdline, ILogger<ModbusMaster> _logger, IHostApplicationLifetime _appLifetime)
            : base(_cmdline, _logger, _appLifetime)
        {
        }

        /// <summary>
        /// Binds an opened client to a task. It routes library logging to WriteLog, builds the
        /// first read plan and registers the read, on-demand and write actions. The read plan and
        /// activeConnection must be stored before the read action can run, because ReadAsync and
        /// ExecuteReadWithRetryAsync take them from the shared map and the task.
        /// </summary>
        protected override void IOBuilder(object client, ModbusConfigTask task, CancellationToken token)
        {
            // Every connect path passes one of the HslCommunication Modbus clients, which all
            // implement IModbus, so this cast holds for them.
            IModbus modbusnet = (IModbus)client;
            // A LogNetSingle is created with an empty path, and its BeforeSaveToFile event is used
            // to get each library log message into WriteLog, where timing is measured and the
            // message is logged.
            modbusnet.LogNet = new HslCommunication.LogNet.LogNetSingle("");
            modbusnet.LogNet.BeforeSaveToFile += delegate (object sender, HslCommunication.LogNet.HslEventArgs e)
            {
                WriteLog(e, task);
            };

            // TryAdd keeps an existing status if the task is bound again. Starting at Normal means
            // the first failed cycle counts as a change from Normal and marks the task offline.
            modbusnet_prevDeviceStatus.TryAdd(task.id, DeviceStatus.Normal);

            // Builds the initial plan. With maxPoll > 0 and no monitored list yet, this is the
            // first maxPoll tags; otherwise it is every tag.
            var read = this.LoadReadRequests(task, out var typeBlock, out var batchBlock);
            if (read.Any())
            {
                // Left unset when nothing is read, in which case ProcessOndemandTag finds no entry
                // for the task and never rebuilds its plan.
                modbusnet_monitoredItemsList[task.id] = read.Select(t => t.name).ToList();
            }

            // ExecuteReadWithRetryAsync reads from this property on every attempt, so it must
            // point at the client before the first read runs.
            task.activeConnection = modbusnet;
            modbusnet_readBlocks[task.id] = (typeBlock, batchBlock);

            // The lambda reads modbusnet_readBlocks[task.id] each time it runs, so a plan replaced
            // by ProcessOndemandTag takes effect on the next cycle. Passing the local typeBlock
            // here would freeze the initial plan.
            this.TriggerTaskAsync(task, token, () => this.ReadAsync(task, modbusnet_prevDeviceStatus, modbusnet_readBlocks[task.id].typeBlock, modbusnet_readBlocks[task.id].batchBlock, token));
            // ProcessOndemandTag is given the initial typeBlock; its later reassignment of that
            // parameter stays local, and the new plan reaches reads only through
            // modbusnet_readBlocks.
            this.TriggerUpdate(token, () => this.ProcessOndemandTag(task, this.modbusnet_monitoredItemsList, typeBlock, token));
            // The write closure captures this task's client, so writes go to the same shared
            // client the reads use.
            this.WriteProcess(task, token, (name2value) => this.Write(modbusnet, task, name2value, token));
        }

        /// <summary>
        /// Passes the authorization string to HslCommunication at start-up; if the library rejects
        /// it, only an error is logged and the driver keeps running.
        /// </summary>
        protected override void InitializeLicense()
        {
            if (!HslCommunication.Authorization.SetAuthorizationCode("YOUR-HSL-AUTHORIZATION-CODE")) { this.status.LogError("Authorization failed! The current program only run for 8 hours every time it is started!"); }
        }

        /// <summary>
        /// Turns library log messages into cycle timing when verbose is 2. A "Send" message stores
        /// its time under a key token; the matching "Recv" computes the elapsed microseconds and
        /// adds them to a per-thread total. When a thread has counted task.batch receptions, the
        /// total is checked against the task's max and min cycle time and reset. At any other
        /// verbosity the method does nothing.
        /// </summary>
        private void WriteLog(HslCommunication.LogNet.HslEventArgs e, ModbusConfigTask task)
        {
            // Splits on runs of colons and whitespace and returns the token at index 2; a message
            // with fewer than three tokens makes the index throw.
            String GetSecondByteViaSplit(string hexString)
            {
                string[] parts = Regex.Split(hexString.Trim(), "[:\\s]+");
                return parts[2];
            }

            // Every step below, including the debug log of the raw message, is limited to
            // verbosity 2.
            if (this.cmdline.verbose == 2)
            {
                var block = e.HslMessage;
                // Both branches use the same key token, so a receive is paired with the send that
                // carried the same token.
                if (block.Text.Contains("Send"))
                {
                    String temp = GetSecondByteViaSplit(block.Text);
                    // TryAdd then overwrite works as an upsert: a later send with the same key
                    // replaces the earlier time.
                    if (!task.sendTime.TryAdd(temp, ParseAPI.ToEpochMicrosecond(block.Time)))
                    {
                        task.sendTime[temp] = ParseAPI.ToEpochMicrosecond(block.Time);
                    }
                }
                else if (block.Text.Contains("Recv"))
                {
                    // Get the second byte
                    String temp = GetSecondByteViaSplit(block.Text);

                    // Compute the difference if send time available
                    if (!task.sendTime.ContainsKey(temp)) return;

                    // Microsecond difference. For example, a send at 1,000,000 and its receive at
                    // 1,004,500 give 4500.
                    long difference = ParseAPI.ToEpochMicrosecond(block.Time) - task.sendTime[temp];

                    // Compute Total Cycle Time
                    if (!task.totalCycleTime.ContainsKey(block.ThreadId))
                    {
                        // First reception on this thread starts its total and count; the count
                        // starts at 1 so it matches the number of differences added.
                        task.totalCycleTime.TryAdd(block.ThreadId, difference);
                        task.batchCount.TryAdd(block.ThreadId, 1);
                    }
                    else
                    {
                        // Later receptions add to the running total and count for the same thread
                        // id.
                        task.totalCycleTime[block.ThreadId] += difference;
                        task.batchCount[block.ThreadId]++;
                    }

                    // Compute min and max cycle time
                    if (task.batchCount[block.ThreadId] == task.batch)
                    {
                        // Example: with task.batch = 3 and differences of 4000, 5000 and 6000 µs
                        // on one thread, the third reception gives 15000, which raises
                        // maxCycleTime if above it and lowers minCylcleTime if below it.
                        if (task.maxCycleTime < task.totalCycleTime[block.ThreadId])
                        {
                            task.maxCycleTime = task.totalCycleTime[block.ThreadId];
                        }
                        if (task.minCylcleTime > task.totalCycleTime[block.ThreadId])
                        {
                            task.minCylcleTime = task.totalCycleTime[block.ThreadId];
                        }

                        // Zeroing both makes the next group of task.batch receptions start from
                        // scratch instead of adding to the previous total.
                        task.totalCycleTime[block.ThreadId] = 0;
                        task.batchCount[block.ThreadId] = 0;
                    }
                }

                // Logged for every message at this verbosity, whether it was a send, a receive or
                // something else.
                status.LogDebug(block.ToString());
            }
        }

        /// <summary>
        /// Prepares a task's URL and tag addresses and picks the transport. Serial paths go to
        /// ConnectSerialPort, host:port values to ConnectTcp, and anything else only logs a
        /// warning. It returns true in every branch, so a bad URL is reported through the log, not
        /// the return value.
        /// </summary>
        protected override bool StartTask(ModbusConfigTask x, CancellationToken token)
        {
            if (!string.IsNullOrWhiteSpace(x.url))
            {
                // The match ignores case, but the Replace below matches case-sensitively, so a URL
                // that spells it in another case keeps that spelling.
                if (x.url.Contains("localhost", StringComparison.InvariantCultureIgnoreCase))
                {
                    foreach (var ip in Dns.GetHostAddresses("localhost"))
                    {
                        if (ip.AddressFamily == AddressFamily.InterNetwork)
                        {
                            // After the first IPv4 address is substituted the text no longer
                            // contains "localhost", so only the first IPv4 address the resolver
                            // returns takes effect.
                            x.url = x.url.Replace("localhost", ip.ToString());
                        }
                    }
                }

                // Shifts every tag address by the task offset, in place on the task's tag list, so
                // reads, writes and the block builders all see shifted addresses. For example,
                // offset -1 turns a configured 40 into 39.
                x.dataVal.ForEach(data => data.address = data.address + x.offset);

                // Tested before host parsing so that device paths such as /dev/ttyUSB0 or COM3 are
                // never treated as host names.
                if (IsSerialPort(x.url))
                {
                    this.ConnectSerialPort(x, token);
                }
                else if (Common.ReadServerSetting(x.url, out string server, out int port, 502) && server.Any() && port <= 65535)
                {
                    // ReadServerSetting is given 502 as the default port. The server must be
                    // non-empty and the port at most 65535 before a TCP-family client is built.
                    this.ConnectTcp(x, server, port, token);
                }
                else
                {
                    this.status.LogWarning("Failed to load Modbus Master " + x.id + ". Invalid URL: " + x.url + ".");
                }
            }
            else
            {
                this.status.LogWarning("Failed to load Modbus Master " + x.id + ". URL is not configured.");
            }
            return true;
        }

        private void ConnectTcp(ModbusConfigTask device, string server, int port, CancellationToken token)
        {
            string modbusnetKey = server + ":" + port.ToString();

            // Only the first daisy-chain interval goes into the key, so tasks on one endpoint with
            // different first intervals get separate clients.
            if (device.triggerObj.DaisyChain_Interval.Any())
            {
                modbusnetKey += "/" + device.triggerObj.DaisyChain_Interval.First();
            }
            
            // The rtu flag is checked before udp, so a task with both set uses RTU over TCP.
            if (device.rtu)
            {
                ModbusRtuOverTcp modbusnet = null;

                modbusnetKey = "RTU/" + modbusnetKey;
                // A reused client keeps the settings of the task that created it; this branch sets
                // nothing on an existing client.
                if (modbusnet_list.ContainsKey(modbusnetKey)) 
                {
                    modbusnet = (ModbusRtuOverTcp)modbusnet_list[modbusnetKey]; 
                }
                else
                {
                    modbusnet = new ModbusRtuOverTcp(server, port);
                    // Any format other than exactly "ABCD" (case-sensitive) sets IsStringReverse,
                    // which changes how the library orders string bytes.
                    if (device.dataFormat != "ABCD") { modbusnet.IsStringReverse = true; }
                    // If another thread added the same key first, TryAdd fails and that thread's
                    // client is used, so only one client per key is ever kept.
                    if(!modbusnet_list.TryAdd(modbusnetKey, modbusnet)) modbusnet = (ModbusRtuOverTcp)modbusnet_list[modbusnetKey];
                }

                this.status.LogSuccess("Successfully loaded Modbus RTU/TCP Master " + device.id + $" at URL: {device.url}.");
                
                // In this branch no timeout is applied and ConnectServer is not called before the
                // client is handed to IOBuilder.
                this.IOBuilder(modbusnet, device, token);
            }
            else if(device.udp)
            {
                // Unlike the RTU branch, the settings below are applied to the client even when it
                // was reused, so the last task attached to a shared key decides them.
                ModbusUdpNet modbusnet = null;

                if (modbusnet_list.ContainsKey(modbusnetKey))
                {
                    modbusnet = (ModbusUdpNet)modbusnet_list[modbusnetKey];
                }
                else
                {
                    modbusnet = new ModbusUdpNet(server, port);

                    if (!modbusnet_list.TryAdd(modbusnetKey, modbusnet)) { modbusnet = (ModbusUdpNet)modbusnet_list[modbusnetKey]; }
                }

                // Normalises the timeout in the task itself: 0 becomes 1000 ms, and any value
                // under 500 (negative included) becomes 500, so 200 ends up as 500 with an
                // information message.
                if (device.timeout == 0)
                {
                    device.timeout = 1000;
                }
                else if (device.timeout < 500)
                {
                    device.timeout = 500;
                    this.status.LogInformation("Timeout set is less than 500 for " + device.id + ", default to 500ms.");
                }


                // Set only, never cleared, so once any task with a non-ABCD format touches a
                // shared client, string reversal stays on for all its tasks.
                if (device.dataFormat != "ABCD") { modbusnet.IsStringReverse = true; }
                modbusnet.ConnectTimeOut = device.timeout;
                modbusnet.ReceiveTimeOut = device.timeout;
                // A short connection makes the library connect per request; otherwise the
                // connection is opened here at once, and the result of ConnectServer is not
                // checked.
                if (device.shortConnection == true) { modbusnet.CommunicationPipe.IsPersistentConnection = false; }
                else { modbusnet.ConnectServer(); }

                this.status.LogSuccess("Successfully loaded Modbus TCP Master " + device.id + $" at URL: {device.url}.");

                this.IOBuilder(modbusnet, device, token);
            }
            else
            {
                // Same setup as the UDP branch with a ModbusTcpNet; the reuse and settings rules
                // above apply unchanged.
                ModbusTcpNet modbusnet = null;

                if (modbusnet_list.ContainsKey(modbusnetKey))
                {
                    modbusnet = (ModbusTcpNet)modbusnet_list[modbusnetKey];
                }
                else
                {
                    modbusnet = new ModbusTcpNet(server, port);

                    if (!modbusnet_list.TryAdd(modbusnetKey, modbusnet)) { modbusnet = (ModbusTcpNet)modbusnet_list[modbusnetKey]; }
                }

                if (device.timeout == 0)
                {
                    device.timeout = 1000;
                }
                else if (device.timeout < 500)
                {
                    device.timeout = 500;
                    this.status.LogInformation("Timeout set is less than 500 for " + device.id + ", default to 500ms.");
                }

                if (device.dataFormat != "ABCD") { modbusnet.IsStringReverse = true; }
                modbusnet.ConnectTimeOut = device.timeout;
                modbusnet.ReceiveTimeOut = device.timeout;
                if (device.shortConnection == true) { modbusnet.CommunicationPipe.IsPersistentConnection = false; }
                else { modbusnet.ConnectServer(); }

                this.status.LogSuccess("Successfully loaded Modbus TCP Master " + device.id + $" at URL: {device.url}.");

                this.IOBuilder(modbusnet, device, token);
            }
        }

        /// <summary>
        /// Builds or reuses a serial RTU client keyed by the device path and hands it to IOBuilder.
        /// A new client is configured from the task's port settings and opened once the port is
        /// free. On Linux, for plain paths, it waits until no other process holds the port.
        /// </summary>
        private void ConnectSerialPort(ModbusConfigTask task, CancellationToken token)
        {
            ModbusRtu modbusnet = null;

            // Keyed by the raw URL, so two tasks on one port share the client and the serial
            // settings of whichever task created it.
            if (!modbusnet_list.ContainsKey(task.url))
            {
                // The task's station id is given to the constructor; each read and write also
                // passes s= with the same id.
                modbusnet = new ModbusRtu(task.stationId);
                StopBits stopBits = StopBits.One;
                // Maps the numeric setting: 1 gives One, 2 gives Two, 1.5 or 3 give OnePointFive,
                // and any other value gives One.
                switch (task.stopBits)
                {
                    case 1.0:
                        stopBits = StopBits.One;
                        break;
                    case 2.0:
                        stopBits = StopBits.Two;
                        break;
                    case 1.5:
                    case 3.0:
                        stopBits = StopBits.OnePointFive;
                        break;
                    default:
                        stopBits = StopBits.One;
                        break;
                }

                // Case-insensitive letter or word: "n"/"none", "o"/"odd", "e"/"even", "s"/"space",
                // "m"/"mark"; anything else, such as "E1", falls back to None. For example "EVEN"
                // gives Parity.Even.
                Parity parity = Parity.None; if (String.Compare(task.parity, "n", true) == 0 || String.Compare(task.parity, "none", true) == 0) { parity = Parity.None; } else if (String.Compare(task.parity, "o", true) == 0 || String.Compare(task.parity, "odd", true) == 0) { parity = Parity.Odd; } else if (String.Compare(task.parity, "e", true) == 0 || String.Compare(task.parity, "even", true) == 0) { parity = Parity.Even; } else if (String.Compare(task.parity, "s", true) == 0 || String.Compare(task.parity, "space", true) == 0) { parity = Parity.Space; } else if (String.Compare(task.parity, "m", true) == 0 || String.Compare(task.parity, "mark", true) == 0) { parity = Parity.Mark; } else { parity = Parity.None; }

                // Applies path, baud rate, data bits and the mapped stop bits and parity before
                // the port is opened below.
                modbusnet.SerialPortInni(task.url, task.baudRate, task.dataBits, stopBits, parity);
                // Same case-sensitive "ABCD" test as the network clients: any other format turns
                // string reversal on.
                if (task.dataFormat != "ABCD") { modbusnet.IsStringReverse = true; }

                // Remembers whether the port was busy on the previous pass, so the "occupied"
                // warning is logged once per busy stretch instead of every five seconds.
                bool linuxProcessLocked = false;
                // Cancellation is checked only here, so shutdown may wait for a running lsof call
                // plus up to one five-second sleep.
                while (!token.IsCancellationRequested)
                {
                    // Only plain device paths are passed to the shell
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && Regex.IsMatch(task.url, @"^[A-Za-z0-9_./\-]+$"))
                    {
                        // lsof lists processes that have the file open; its output naming the path
                        // is taken to mean another program holds the port.
                        string processName = "sudo lsof " + task.url;
                        // .Result blocks the calling thread until the command finishes.
                        string processOut = LinuxProcess.ReadCommand(processName).Result;
                        // Output that does not contain the path, including empty output, clears
                        // the busy flag so the port is opened on this pass.
                        if (processOut.Contains(task.url))
                        {
                            if (!linuxProcessLocked) this.status.LogWarning("Serial port " + task.url + " is being occupied by another program");

                            linuxProcessLocked = true;
                        }
                        else
                        {
                            linuxProcessLocked = false;
                        }
                    }

                    // On other platforms, or for paths with other characters, the flag stays false
                    // and the port is opened on the first pass.
                    if (!linuxProcessLocked)
                    {
                        modbusnet.Open();

                        // If another task stored a client for this path meanwhile, that one is
                        // used; the client opened here is not added to the map.
                        if (!modbusnet_list.TryAdd(task.url, modbusnet)) modbusnet = (ModbusRtu)modbusnet_list[task.url];
                        break;
                    }

                    // Retry interval while the port is busy.
                    Thread.Sleep(5000);
                }
            }
            else
            {
                // A reused serial client is not reopened or reconfigured.
                modbusnet = (ModbusRtu)modbusnet_list[task.url];
            }

            this.status.LogSuccess("Successfully loaded Modbus RTU Master " + task.id + $" at URL: {task.url}.");

            // Logged and bound even when cancellation ended the wait loop before the port was
            // opened.
            this.IOBuilder(modbusnet, task, token);
        }

        /// <summary>
        /// The serial overload closes only an open port; the network overloads call ConnectClose
        /// without checking.
        /// </summary>
        private void CloseConnection(ModbusRtu modbusnet) { if (modbusnet.IsOpen()) { modbusnet.Close(); } }
        private void CloseConnection(ModbusRtuOverTcp modbusnet) { modbusnet.ConnectClose(); }
        private void CloseConnection(ModbusTcpNet modbusnet) { modbusnet.ConnectClose(); }
        private void CloseConnection(ModbusUdpNet modbusnet) { modbusnet.ConnectClose(); }
        /// <summary>
        /// Closes each client whose exact runtime type is ModbusRtu, ModbusRtuOverTcp or
        /// ModbusTcpNet, then empties the client map. Clearing writeHoldoff means no holdoff from
        /// before a restart can hide reads afterwards.
        /// </summary>
        protected override void StopDevices()
        {
            if (modbusnet_list.Any())
            {
                this.status.LogInformation("Stopping Modbus RTU Master(s)...");
                foreach (var item in modbusnet_list)
                {
                    // Exact type comparison, not "is", so only these three concrete classes are
                    // matched.
                    if (item.Value.GetType() == typeof(ModbusRtu)) { CloseConnection((ModbusRtu)item.Value); }
                    else if (item.Value.GetType() == typeof(ModbusRtuOverTcp)) { CloseConnection((ModbusRtuOverTcp)item.Value); }
                    else if (item.Value.GetType() == typeof(ModbusTcpNet)) { CloseConnection((ModbusTcpNet)item.Value); }
                }
                modbusnet_list.Clear();
            }
            this.writeHoldoff.Clear();
        }

        /// <summary>
        /// Stamps the holdoff with the current time and the value written. A null value leaves any
        /// earlier entry in place, and a second write to the same tag restarts the window.
        /// </summary>
        private void RecordWriteHoldoff(string tagName, object writtenValue, int timeout)
        {
            if (writtenValue != null)
            {
                writeHoldoff[tagName] = (DateTime.Now, writtenValue);
            }
        }

        /// <summary>
        /// Three-way result: null means the tag has no entry, true means the entry is under
        /// WRITE_HOLDOFF_MS old, and false means it has expired and is removed here. For example,
        /// an entry written at t gives true at t+1500 ms and false at t+2500 ms, after which the
        /// next call gives null. The out values are filled whenever an entry existed.
        /// </summary>
        private bool? CheckWriteHoldoff(string tagName, int timeout, out object expectedValue, out DateTime? writeTime)
        {
            expectedValue = null;
            writeTime = null;

            if (writeHoldoff.TryGetValue(tagName, out var entry))
            {
                expectedValue = entry.value;
                writeTime = entry.writeTime;
                var elapsed = (DateTime.Now - entry.writeTime).TotalMilliseconds;
                if (elapsed < WRITE_HOLDOFF_MS)
                {
                    return true;
                }
                // Removed on expiry so later cycles see null and treat the tag as normal.
                writeHoldoff.TryRemove(tagName, out _);
                return false;
            }
            return null;
        }

        /// <summary>
        /// One attempt per block when a daisy-chain interval is configured, otherwise
        /// MAX_RETRY_ATTEMPTS; a null triggerObj counts as no interval.
        /// </summary>
        private int GetReadAttempts(ModbusConfigTask device)
        {
            if (device.triggerObj != null && device.triggerObj.DaisyChain_Interval.Any())
            {
                return 1;
            }
            return MAX_RETRY_ATTEMPTS;
        }

        /// <summary>
        /// Runs a read up to maxAttempts times and returns on the first success. The message and
        /// code returned are those of the first failed attempt with a non-null result, or empty and
        /// 0 if there was none. For example, attempts failing with "timeout", then "crc", then
        /// succeeding return the success together with "timeout".
        /// </summary>
        public static async System.Threading.Tasks.Task<(HslCommunication.OperateResult<T>, string, int)> RunReadWithRetriesAsync<T>(Func<Task<HslCommunication.OperateResult<T>>> readAttempt, int maxAttempts, Func<Task> delayBetween, CancellationToken token)
        {
            // If cancellation is requested before the first attempt, the loop never runs and this
            // null is returned.
            HslCommunication.OperateResult<T> result = null!;
            string firstErrorMessage = string.Empty;
            int firstErrorCode = 0;
            bool captured = false;

            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                // Checked before each attempt, so a cancel stops further retries but not an
                // attempt already in progress.
                if (token.IsCancellationRequested)
                {
                    break;
                }

                // A null result counts as a failure but leaves no message or code to capture.
                result = await readAttempt();
                if (result != null && result.IsSuccess)
                {
                    return (result, firstErrorMessage, firstErrorCode);
                }

                // Only the first failure is kept, because retries of the same block usually repeat
                // or mask the original cause.
                if (!captured && result != null)
                {
                    firstErrorMessage = result.Message;
                    firstErrorCode = result.ErrorCode;
                    captured = true;
                }

                // The delay runs only between attempts, never after the last one.
                if (attempt < maxAttempts && delayBetween != null)
                {
                    await delayBetween();
                }
            }

            // After every attempt fails, this is the last attempt's result paired with the first
            // failure's message and code.
            return (result, firstErrorMessage, firstErrorCode);
        }

        /// <summary>
        /// Synchronous retry around one block read, with a blocking sleep between attempts. On
        /// success it returns at once. Otherwise it records one entry (space, start address,
        /// quantity, first message, first code) in device.cycleReadErrors and returns the last
        /// result. The ref client is passed to each attempt but never reassigned.
        /// </summary>
        private HslCommunication.OperateResult<T> ExecuteReadWithRetry<T>(Func<IModbus, HslCommunication.OperateResult<T>> readFunc, ref IModbus modbusnet, ModbusConfigTask device, int typeKey, int address, int quantity, CancellationToken token)
        {
            HslCommunication.OperateResult<T> result = null;
            string firstErrorMessage = string.Empty;
            int firstErrorCode = 0;
            bool errorCaptured = false;
            // Daisy-chained tasks get a single attempt; others get three.
            int maxRetries = GetReadAttempts(device);

            for (int i = 0; i < maxRetries; i++)
            {
                if (token.IsCancellationRequested) break;

                // Each attempt calls the read delegate again with the same client and address
                // string.
                result = readFunc(modbusnet);
                if (result.IsSuccess) return result;

                if (!errorCaptured)
                {
                    firstErrorMessage = result.Message;
                    firstErrorCode = result.ErrorCode;
                    errorCaptured = true;
                }

                // Sleeps only when another attempt will follow.
                if (i < maxRetries - 1)
                {
                    Thread.Sleep(RETRY_DELAY_MS);
                }
            }

            // One entry per failed block per cycle; ReportReadErrors builds its summary from these
            // entries.
            device.cycleReadErrors.Add((typeKey, address, quantity, firstErrorMessage, firstErrorCode));
            return result;
        }

        /// <summary>
        /// Async retry wrapper used by AutoReadAsync. It reads device.activeConnection on each
        /// attempt and waits RETRY_DELAY_MS between attempts with the cycle's token, so a cancel
        /// during the wait throws OperationCanceledException, which AutoReadAsync catches.
        /// </summary>
        private async Task<HslCommunication.OperateResult<T>> ExecuteReadWithRetryAsync<T>(Func<IModbus, Task<HslCommunication.OperateResult<T>>> readFunc, ModbusConfigTask device, int typeKey, int address, int quantity, CancellationToken token)
        {
            var outcome = await RunReadWithRetriesAsync<T>(() => readFunc(device.activeConnection), GetReadAttempts(device), () => Task.Delay(RETRY_DELAY_MS, token), token);
            HslCommunication.OperateResult<T> result = outcome.Item1;
            string firstErrorMessage = outcome.Item2;
            int firstErrorCode = outcome.Item3;

            // A null result (cancelled before any attempt) is recorded as a failure too, with
            // empty message and code 0.
            if (result == null || !result.IsSuccess)
            {
                device.cycleReadErrors.Add((typeKey, address, quantity, firstErrorMessage, firstErrorCode));
            }
            return result;
        }

        /// <summary>
        /// Treats a URL as serial if it contains ttyS, ttyUSB or ttyAMA anywhere, or is a Windows
        /// COM name with an optional \\.\ prefix followed only by digits. For example "\\.\COM12"
        /// gives true, while "COM" (too short) and "COMX1" give false.
        /// </summary>
        private static bool IsSerialPort(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;

            if (url.Contains("ttyS", StringComparison.InvariantCultureIgnoreCase)
                || url.Contains("ttyUSB", StringComparison.InvariantCultureIgnoreCase) 
                || url.Contains("ttyAMA", StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            // The prefix is compared case-sensitively and removed before the COM test, so both
            // "COM3" and "\\.\COM3" pass.
            const string dosPrefix = @"\\.\";
            string normalized = url.StartsWith(dosPrefix) ? url.Substring(dosPrefix.Length) : url;
            if (normalized.Length > 3 && normalized.StartsWith("COM", StringComparison.InvariantCultureIgnoreCase))
            {
                // Every character after "COM" must be a digit, so "COM3:" is rejected.
                return normalized.Substring(3).All(Char.IsDigit);
            }
            return false;
        }

        /// <summary>
        /// One synchronous poll cycle for a task. It skips the cycle when there is no read plan or
        /// the circuit is within its recovery window, runs AutoRead, updates task status and the
        /// circuit breaker from the result, passes the data to ProcessReadResult, reports block
        /// errors, and stores the new status for the next cycle.
        /// </summary>
        private void Read(IModbus modbusnet, ModbusConfigTask device, ConcurrentDictionary<string, DeviceStatus> modbustcpnet_prevDeviceStatus, Dictionary<int, Dictionary<int, int[]>> typeBlock, Dictionary<int, Dictionary<string, Dictionary<int, int[]>>> batchBlock, CancellationToken token)
        {
            // With no read plan there is nothing to poll, and status, breaker and tags all stay as
            // they are.
            if (typeBlock is null || !typeBlock.Any()) { return; }
            // While the circuit is open and under CIRCUIT_BREAKER_RECOVERY_MS old, the cycle
            // returns before any I/O, so the status and failure count stay frozen too.
            if (device.circuitOpen && (DateTime.Now - device.circuitOpenedAt) < TimeSpan.FromMilliseconds(CIRCUIT_BREAKER_RECOVERY_MS)) return;

            DateTime readStartTime = DateTime.Now;

            // Taken before the read so ProcessReadResult can tell whether a write happened after
            // this read began.
            DeviceStatus deviceStatus = AutoRead(ref modbusnet, device, typeBlock, batchBlock, out Dictionary<int, bool> data_0x, out Dictionary<int, bool> data_1x, out Dictionary<int, object> data_3x, out Dictionary<int, object> data_4x, token);

            // A task with no stored status counts as previously offline, so its first good cycle
            // logs a success line.
            DeviceStatus prevStatus = DeviceStatus.Offline;
            if (modbustcpnet_prevDeviceStatus.TryGetValue(device.id, out DeviceStatus currentStatus))
            {
                prevStatus = currentStatus;
            }

            // Only a change from Normal to failing sets the offline status; a failure that follows
            // a failure does nothing here, so the offline calls are not repeated each cycle.
            if (deviceStatus != DeviceStatus.Normal && prevStatus == DeviceStatus.Normal)
            {
                this.SetTaskStatusCode(device, 0);
                this.SetTaskStatus(device, false);
                this.SetDeviceOffline(device);
            }
            else if (deviceStatus == DeviceStatus.Normal)
            {
                // Status true and code 1 are set on every good cycle, but the success line is
                // logged only when coming back from a non-Normal state.
                this.SetTaskStatus(device, true);
                this.SetTaskStatusCode(device, 1);
                if (prevStatus != DeviceStatus.Normal)
                {
                    this.status.LogSuccess("Task " + this.GetStatusID(device) + " run success.");
                }
            }
            
            // Breaker bookkeeping: a good cycle closes the circuit and resets the count; a failed
            // one raises the count and opens the circuit when it reaches the threshold.
            if (deviceStatus == DeviceStatus.Normal)
            {
                // The recovery message is logged once, on the first good cycle after the circuit
                // had been open.
                if (device.circuitOpen) { device.circuitOpen = false; this.status.LogSuccess($"Target {device.url}/{device.stationId} recovered, resuming normal polling."); }
                device.consecutiveFailures = 0;
            }
            else
            {
                // While the circuit is already open, a failed cycle restamps circuitOpenedAt, so
                // the next try is another full recovery window later.
                device.consecutiveFailures++;
                if (device.consecutiveFailures >= CIRCUIT_BREAKER_THRESHOLD && !device.circuitOpen)
                {
                    device.circuitOpen = true; device.circuitOpenedAt = DateTime.Now;
                    this.status.LogWarning($"Target {device.url}/{device.stationId} unreachable after {CIRCUIT_BREAKER_THRESHOLD} cycles. Polling suspended for {CIRCUIT_BREAKER_RECOVERY_MS / 1000}s.");
                }
                else if (device.circuitOpen) { device.circuitOpenedAt = DateTime.Now; }
            }

            // Runs even after a failed cycle; with empty maps every tag is skipped, so no tag is
            // set from missing data.
            ProcessReadResult(device.uniqueTaskId, device.dataVal, data_0x, data_1x, data_3x, data_4x, device.role, device.timeout, readStartTime, token);
            // Called every cycle so that a cycle with no block errors can report recovery.
            ReportReadErrors(device);

            // Read-then-write upsert of this cycle's status, which the next cycle uses as
            // prevStatus.
            if (modbustcpnet_prevDeviceStatus.TryGetValue(device.id, out DeviceStatus currentStatus2))
            {
                modbustcpnet_prevDeviceStatus[device.id] = deviceStatus;
            }
            else
            {
                modbustcpnet_prevDeviceStatus.TryAdd(device.id, deviceStatus);
            }
        }

        /// <summary>
        /// Async twin of Read and the method IOBuilder registers. It follows the same skip rules,
        /// status changes, breaker steps and result handling, but awaits AutoReadAsync, which uses
        /// device.activeConnection instead of a passed-in client.
        /// </summary>
        private async System.Threading.Tasks.Task ReadAsync(ModbusConfigTask device, ConcurrentDictionary<string, DeviceStatus> modbustcpnet_prevDeviceStatus, Dictionary<int, Dictionary<int, int[]>> typeBlock, Dictionary<int, Dictionary<string, Dictionary<int, int[]>>> batchBlock, CancellationToken token)
        {
            // Same empty-plan and open-circuit guards as Read, again checked before any I/O.
            if (typeBlock is null || !typeBlock.Any()) { return; }
            if (device.circuitOpen && (DateTime.Now - device.circuitOpenedAt) < TimeSpan.FromMilliseconds(CIRCUIT_BREAKER_RECOVERY_MS)) return;

            DateTime readStartTime = DateTime.Now;

            // Any single good block makes the cycle Normal; failed blocks in that cycle show up
            // only through cycleReadErrors.
            var (deviceStatus, data_0x, data_1x, data_3x, data_4x) = await AutoReadAsync(device, typeBlock, batchBlock, token);

            DeviceStatus prevStatus = DeviceStatus.Offline;
            if (modbustcpnet_prevDeviceStatus.TryGetValue(device.id, out DeviceStatus currentStatus))
            {
                prevStatus = currentStatus;
            }

            // Same change rules as Read: offline is set only on the change from Normal, and the
            // success line only on the change back.
            if (deviceStatus != DeviceStatus.Normal && prevStatus == DeviceStatus.Normal)
            {
                this.SetTaskStatusCode(device, 0);
                this.SetTaskStatus(device, false);
                this.SetDeviceOffline(device);
            }
            else if (deviceStatus == DeviceStatus.Normal)
            {
                this.SetTaskStatus(device, true);
                this.SetTaskStatusCode(device, 1);
                if (prevStatus != DeviceStatus.Normal)
                {
                    this.status.LogSuccess("Task " + this.GetStatusID(device) + " run success.");
                }
            }

            // Same breaker steps as Read: reset on success, open at the third straight failure,
            // restamp while open.
            if (deviceStatus == DeviceStatus.Normal)
            {
                if (device.circuitOpen) { device.circuitOpen = false; this.status.LogSuccess($"Target {device.url}/{device.stationId} recovered, resuming normal polling."); }
                device.consecutiveFailures = 0;
            }
            else
            {
                device.consecutiveFailures++;
                if (device.consecutiveFailures >= CIRCUIT_BREAKER_THRESHOLD && !device.circuitOpen)
                {
                    device.circuitOpen = true; device.circuitOpenedAt = DateTime.Now;
                    this.status.LogWarning($"Target {device.url}/{device.stationId} unreachable after {CIRCUIT_BREAKER_THRESHOLD} cycles. Polling suspended for {CIRCUIT_BREAKER_RECOVERY_MS / 1000}s.");
                }
                else if (device.circuitOpen) { device.circuitOpenedAt = DateTime.Now; }
            }

            // Processed whether or not the cycle succeeded; tags with no data in the maps are
            // skipped.
            ProcessReadResult(device.uniqueTaskId, device.dataVal, data_0x, data_1x, data_3x, data_4x, device.role, device.timeout, readStartTime, token);
            ReportReadErrors(device);

            // Stored last so this cycle's own status checks compared against the previous cycle.
            if (modbustcpnet_prevDeviceStatus.TryGetValue(device.id, out DeviceStatus currentStatus2))
            {
                modbustcpnet_prevDeviceStatus[device.id] = deviceStatus;
            }
            else
            {
                modbustcpnet_prevDeviceStatus.TryAdd(device.id, deviceStatus);
            }
        }

        /// <summary>
        /// Grows or rotates a task's polled tag list from pending on-demand requests, then rebuilds
        /// and publishes its read plan. Each pending value is a JSON object whose keys are tag
        /// names. Nothing changes unless maxPoll is positive, the task has a monitored list, and at
        /// least one requested configured tag is not yet polled. Pending requests are cleared at
        /// the end in either case.
        /// </summary>
        private void ProcessOndemandTag(ModbusConfigTask device, ConcurrentDictionary<string, List<string>> modbustcpnet_monitoredItemsList, Dictionary<int, Dictionary<int, int[]>> typeBlock, CancellationToken token)
        {
            // With no pending requests the method returns at once and leaves the request
            // collection alone.
            if (onchange_demandTags != null && onchange_demandTags.Any())
            {
                List<string> ondemandTagsList = new List<string>();
                // ToList takes a snapshot so the collection can change while it is iterated.
                foreach (var onchange_demandTag in onchange_demandTags.ToList())
                {
                    if (!string.IsNullOrWhiteSpace(onchange_demandTag.Value))
                    {
                        // GetOnDemandTags throws on malformed JSON, and nothing in this method
                        // catches it.
                        List<string> onDemandTags = GetOnDemandTags(onchange_demandTag.Value);
                        if (onDemandTags.Any())
                        {
                            ondemandTagsList.AddRange(onDemandTags);
                        }
                    }
                }

                // Without a maxPoll limit every tag is already read, so requests only matter when
                // polling is limited.
                if (ondemandTagsList.Any() && device.maxPoll > 0)
                {
                    if (modbustcpnet_monitoredItemsList.TryGetValue(device.id, out List<string> monitoredItemsList))
                    {
                        // Requested names that are not configured on this task are dropped here.
                        IEnumerable<string> namelist = device.dataVal.Select(x => x.name).Distinct();
                        List<string> tagsToRead = ondemandTagsList.Where(x => namelist.Contains(x)).ToList();
                        // If every requested tag is already polled, the list and plan are left
                        // untouched.
                        if (tagsToRead.Where(x => monitoredItemsList.Contains(x) == false).Distinct().Count() > 0)
                        {
                            // Rewrites the monitored list in place, as shown in UpdateRequest.
                            UpdateRequest(device, modbustcpnet_monitoredItemsList, tagsToRead, token);

                            if (modbustcpnet_monitoredItemsList.TryGetValue(device.id, out List<string> monitoredItemsList2))
                            {
                                // Rebuilds blocks from the updated monitored names; the returned
                                // tag list is not needed here.
                                LoadReadRequests(device, out var typeBlock2, out var batchBlock2, monitoredItemsList2);
                                if (typeBlock2.Any())
                                {
                                    // Reassigning the parameter affects only this call; the plan
                                    // that reads use is the one stored on the next line.
                                    typeBlock = typeBlock2;
                                    // An empty rebuilt plan is not published, so the old plan
                                    // keeps running.
                                    modbusnet_readBlocks[device.id] = (typeBlock2, batchBlock2);
                                }
                            }
                        }
                    }
                }

                // Clears all pending requests, including those for tags of other tasks that this
                // task did not use.
                if (onchange_demandTags.Any())
                {
                    onchange_demandTags.Clear();
                }
            }
        }

        /// <summary>
        /// Chooses which tags a task polls and builds its read plan. typeBlock maps addressEx to
        /// batches of addresses. For register spaces 3 and 4, batchBlock holds the same tags
        /// grouped by data type into runs of consecutive values, which is what AutoRead actually
        /// walks for those spaces. Returns the chosen tags after dropping 8-bit types.
        /// </summary>
        private List<ModbusConfigData> LoadReadRequests(ModbusConfigTask device, out Dictionary<int, Dictionary<int, int[]>> typeBlock, out Dictionary<int, Dictionary<string, Dictionary<int, int[]>>> batchBlock, List<string> monitoredItemsList = null)
        {
            typeBlock = new Dictionary<int, Dictionary<int, int[]>>();
            batchBlock = new Dictionary<int, Dictionary<string, Dictionary<int, int[]>>>();

            List<ModbusConfigData> read = new List<ModbusConfigData>();

            // maxPoll > 0 limits polling: a non-empty monitored list picks tags by name; otherwise
            // the first maxPoll tags are taken, so 50 tags with maxPoll 10 read tags 0 to 9.
            // maxPoll 0 or below reads all tags.
            if (device.maxPoll > 0)
            {
                if (monitoredItemsList != null && monitoredItemsList.Count > 0)
                {
                    read = device.dataVal.Where(d => monitoredItemsList.Contains(d.name)).ToList();
                }
                else
                {
                    read = device.dataVal.GetRange(0, Math.Min(device.maxPoll, device.dataVal.Count));
                }
            }
            else
            {
                read = device.dataVal;
            }

            try
            {
                // Case-sensitive substring test, so both "int8" and "uint8" are dropped while
                // "INT8" passes.
                read = read.Where(x => !x.type.Contains("int8")).ToList();

                // One group per addressEx value.
                foreach (IGrouping<int, ModbusConfigData> items in read.GroupBy(x => x.addressEx)) // each of the function types, with their configs
                {
                    List<ModbusConfigData> listitems = new List<ModbusConfigData>();
                    // Sorted, distinct base addresses. String extensions are appended below, after
                    // the sort.
                    List<int> addresslist = items.Select(c => c.address).Distinct().OrderBy(c => c).ToList();

                    foreach (ModbusConfigData item in items)
                    {
                        listitems.Add(item);
                        // Only 16-bit and string types enter this branch; 32- and 64-bit tags add
                        // just their base address to addresslist.
                        if (String.Compare(item.type, "int32", true) != 0 && String.Compare(item.type, "uint32", true) != 0 && String.Compare(item.type, "real32", true) != 0 && String.Compare(item.type, "int64", true) != 0 && String.Compare(item.type, "uint64", true) != 0 && String.Compare(item.type, "real64", true) != 0)
                        {
                            if (String.Compare(item.type, "string", true) == 0 || String.Compare(item.type, "str", true) == 0)
                            {
                                // A string of length 2 to 120 adds address+1 up to
                                // address+length-1, so a string at 100 with length 3 covers 100,
                                // 101 and 102. Longer or shorter lengths add nothing.
                                if (item.length > 1 && item.length <= 120)
                                {
                                    for (int i = 1; i < item.length; i++) { addresslist.Add(item.address + i); }
                                }
                                continue;
                            }
                            continue;
                        }
                    }

                    // 0 coils, 1 discrete inputs, 3 input registers, 4 holding registers; other
                    // values are logged as invalid.
                    switch (items.Key)
                    {
                        case 0:
                            if (addresslist.Any())
                            {
                                int nStartingAddress = addresslist.FirstOrDefault();
                                // Batch index = (address - first) / 2000. For example, first 5
                                // with addresses 5, 1999 and 2005 gives indices 0, 0 and 1, and
                                // AutoRead reads each batch from its first to its last address.
                                var typeBatch = addresslist.GroupBy(v => (v - nStartingAddress) / WRITE_HOLDOFF_MS)
                                                .ToDictionary(c => c.Key, c => c.ToArray());
                                // Added with Add, which is safe because GroupBy yields each
                                // addressEx key only once.
                                typeBlock.Add(0, typeBatch);
                            }
                            break;

                        case 1:
                            if (addresslist.Any())
                            {
                                int nStartingAddress = addresslist.FirstOrDefault();
                                var typeBatch = addresslist.GroupBy(v => (v - nStartingAddress) / WRITE_HOLDOFF_MS)
                                                .ToDictionary(c => c.Key, c => c.ToArray());
                                typeBlock.Add(1, typeBatch);
                            }
                            break;

                        case 3:
                            if (addresslist.Any())
                            {
                                int nStartingAddress = addresslist.FirstOrDefault();
                                // Registers are split into spans of 120 from the first address;
                                // for example, first 100 with addresses 100, 150 and 230 gives
                                // indices 0, 0 and 1.
                                var typeBatch = addresslist.GroupBy(v => (v - nStartingAddress) / 120)
                                                .ToDictionary(c => c.Key, c => c.ToArray());
                                typeBlock.Add(3, typeBatch);

                                // AutoRead reads spaces 3 and 4 from this per-type grouping; the
                                // typeBlock entry for these spaces only marks that the space is
                                // present.
                                batchBlock.Add(3, GroupByType(listitems));
                            }
                            break;

                        case 4:
                            if (addresslist.Any())
                            {
                                int nStartingAddress = addresslist.FirstOrDefault();
                                var typeBatch = addresslist.GroupBy(v => (v - nStartingAddress) / 120)
                                                .ToDictionary(c => c.Key, c => c.ToArray());
                                typeBlock.Add(4, typeBatch);

                                batchBlock.Add(4, GroupByType(listitems));
                            }
                            break;

                        // Tags with another addressEx, such as 2, are never read, and one error is
                        // logged per group.
                        default:
                            this.status.LogError("Failed to read tag(s). Invalid Modbus Master tag's addressEx setting.");
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure keeps whatever blocks were already added, and the tags chosen so far
                // are still returned.
                this.status.LogException(ex, "Failed to load Modbus Master read request.");
            }

            // The returned list is what IOBuilder uses for the initial monitored names.
            return read;
        }

        #region switch read function
        /// <summary>
        /// Coil and discrete overloads for one client type each; the address string is
        /// "s=&lt;station&gt;;&lt;start&gt;", and dataformat is not used in it.
        /// </summary>
        private OperateResult<bool[]> ReadCoil(ModbusTcpNet modbusnet, string dataformat, int stationId, int nStartingAddress, ushort nQuantity)
        {
            return modbusnet.ReadCoil($"s={stationId};{nStartingAddress}", (ushort)nQuantity);
        }
        private OperateResult<bool[]> ReadCoil(ModbusRtuOverTcp modbusnet, string dataformat, int stationId, int nStartingAddress, ushort nQuantity)
        {
            return modbusnet.ReadCoil($"s={stationId};{nStartingAddress}", (ushort)nQuantity);
        }

        private OperateResult<bool[]> ReadCoil(ModbusRtu modbusnet, string dataformat, int stationId, int nStartingAddress, ushort nQuantity)
        {
            return modbusnet.ReadCoil($"s={stationId};{nStartingAddress}", (ushort)nQuantity);
        }

        private OperateResult<bool[]> ReadDiscrete(ModbusTcpNet modbusnet, string dataformat, int stationId, int nStartingAddress, ushort nQuantity)
        {
            return modbusnet.ReadDiscrete($"s={stationId};{nStartingAddress}", (ushort)nQuantity);
        }

        private OperateResult<bool[]> ReadDiscrete(ModbusRtuOverTcp modbusnet, string dataformat, int stationId, int nStartingAddress, ushort nQuantity)
        {
            return modbusnet.ReadDiscrete($"s={stationId};{nStartingAddress}", (ushort)nQuantity);
        }

        private OperateResult<bool[]> ReadDiscrete(ModbusRtu modbusnet, string dataformat, int stationId, int nStartingAddress, ushort nQuantity)
        {
            return modbusnet.ReadDiscrete($"s={stationId};{nStartingAddress}", (ushort)nQuantity);
        }

        /// <summary>
        /// Synchronous read of one cycle's plan. Coils and discrete inputs are read as spans taken
        /// from typeBlock, and registers per data type from batchBlock, with each value stored at
        /// its register address in the matching output map. The result is Normal if any block
        /// succeeded and Offline if none did or an exception was thrown; the maps keep whatever was
        /// read before a failure.
        /// </summary>
        private DeviceStatus AutoRead(ref IModbus modbustcpnet, ModbusConfigTask device, Dictionary<int, Dictionary<int, int[]>> typeBlock, Dictionary<int, Dictionary<string, Dictionary<int, int[]>>> batchBlock, out Dictionary<int, bool> data_0x, out Dictionary<int, bool> data_1x, out Dictionary<int, object> data_3x, out Dictionary<int, object> data_4x, CancellationToken token)
        {
            data_0x = new Dictionary<int, bool>();
            data_1x = new Dictionary<int, bool>();
            data_3x = new Dictionary<int, object>();
            data_4x = new Dictionary<int, object>();

            // Cleared at the start of each cycle so ReportReadErrors compares only this cycle's
            // failures against the last signature.
            device.cycleReadErrors.Clear();

            // Stays Offline unless a block succeeds, so an empty plan also yields Offline.
            DeviceStatus result = DeviceStatus.Offline;

            try
            {
                if (typeBlock.Any())
                {
                    foreach (var type in typeBlock)
                    {
                        switch (type.Key)
                        {
                            // Coil batches come straight from typeBlock.
                            case 0: /* Read Coils */
                                foreach (var batch in type.Value.Values)
                                {
                                    if (token.IsCancellationRequested) break;
                                    // Batches are in address order, so the first element is the
                                    // lowest address.
                                    int nStartingAddress = batch.FirstOrDefault();
                                    // The read covers the whole span, gaps included. For example,
                                    // batch [10, 11, 15] reads 6 coils from 10 and fills data_0x
                                    // for 10 to 15, so addresses 12 to 14 get values even though
                                    // no tag uses them.
                                    ushort nQuantity = Convert.ToUInt16(batch[batch.Length - 1] - nStartingAddress + 1);

                                    // Picks the overload by exact runtime type; any client that is
                                    // not ModbusTcpNet or ModbusRtuOverTcp is cast to ModbusRtu.
                                    var read = ExecuteReadWithRetry(m =>
                                        m.GetType() == typeof(ModbusTcpNet)
                                        ? this.ReadCoil((ModbusTcpNet)m, device.dataFormat, device.stationId, nStartingAddress, nQuantity)
                                        : m.GetType() == typeof(ModbusRtuOverTcp)
                                        ? this.ReadCoil((ModbusRtuOverTcp)m, device.dataFormat, device.stationId, nStartingAddress, nQuantity)
                                        : this.ReadCoil((ModbusRtu)m, device.dataFormat, device.stationId, nStartingAddress, nQuantity),
                                        ref modbustcpnet, device, type.Key, nStartingAddress, nQuantity, token);
                                    // A failed block leaves its addresses out of data_0x, so
                                    // ProcessReadResult skips those tags and keeps their last
                                    // values.
                                    if (read.IsSuccess)
                                    {
                                        // Content index j tracks the offset from the span start.
                                        for (int address = nStartingAddress, j = 0; address < nStartingAddress + nQuantity; address++, j++)
                                        {
                                            data_0x[address] = read.Content[j];
                                        }
                                        result = DeviceStatus.Normal;
                                    }
                                    Task.Delay(TimeSpan.FromMilliseconds(10));
                                }
                                break;
                            case 1: /* Read Discrete Input */
                                foreach (var batch in type.Value.Values)
                                {
                                    if (token.IsCancellationRequested) break;
                                    int nStartingAddress = batch.FirstOrDefault();
                                    ushort nQuantity = Convert.ToUInt16(batch[batch.Length - 1] - nStartingAddress + 1);

                                    var read = ExecuteReadWithRetry(m =>
                                        m.GetType() == typeof(ModbusTcpNet)
                                        ? this.ReadDiscrete((ModbusTcpNet)m, device.dataFormat, device.stationId, nStartingAddress, nQuantity)
                                        : m.GetType() == typeof(ModbusRtuOverTcp)
                                        ? this.ReadDiscrete((ModbusRtuOverTcp)m, device.dataFormat, device.stationId, nStartingAddress, nQuantity)
                                        : this.ReadDiscrete((ModbusRtu)m, device.dataFormat, device.stationId, nStartingAddress, nQuantity),
                                        ref modbustcpnet, device, type.Key, nStartingAddress, nQuantity, token);
                                    if (read.IsSuccess)
                                    {
                                        for (int address = nStartingAddress, j = 0; address < nStartingAddress + nQuantity; address++, j++)
                                        {
                                            data_1x[address] = read.Content[j];
                                        }
                                        result = DeviceStatus.Normal;
                                    }
                                    Task.Delay(TimeSpan.FromMilliseconds(10));
                                }
                                break;
                            // Input registers; the typeBlock batches for this space are not used,
                            // only the per-type runs in batchBlock.
                            case 3:
                                if (batchBlock.TryGetValue(type.Key, out Dictionary<string, Dictionary<int, int[]>> batchByType))
                                {
                                    foreach (var batchType in batchByType)
                                    {
                                        if (token.IsCancellationRequested) break;
                                        // Type names are compared ignoring case; types not listed
                                        // here (none are produced by GroupByType) are skipped.
                                        if (String.Compare(batchType.Key, "int16", true) == 0)
                                        {
                                            foreach (var batch in batchType.Value)
                                            {
                                                // The "x=4" part of the address asks the library for
                                                // function code 4, the input-register read; the
                                                // length is the number of int16 values in the run.
                                                var read = ExecuteReadWithRetry(m =>
                                                    m.ReadInt16($"s={device.stationId};x=4;{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                    ref modbustcpnet, device, type.Key, batch.Key, batch.Value.Length, token);
                                                if (read.IsSuccess)
                                                {
                                                    // One value per register, so values land at start,
                                                    // start+1 and so on.
                                                    int j = batch.Key;
                                                    foreach (var value in read.Content)
                                                    {
                                                        data_3x[j] = value;
                                                        j++;
                                                    }
                                                    result = DeviceStatus.Normal;
                                                }
                                                Task.Delay(TimeSpan.FromMilliseconds(10));
                                            }
                                            continue;
                                        }
                                        if (String.Compare(batchType.Key, "uint16", true) == 0)
                                        {
                                            foreach (var batch in batchType.Value)
                                            {
                                                var read = ExecuteReadWithRetry(m =>
                                                    m.ReadUInt16($"s={device.stationId};x=4;{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                    ref modbustcpnet, device, type.Key, batch.Key, batch.Value.Length, token);
                                                if (read.IsSuccess)
                                                {
                                                    int j = batch.Key;
                                                    foreach (var value in read.Content)
                                                    {
                                                        data_3x[j] = value;
                                                        j++;
                                                    }
                                                    result = DeviceStatus.Normal;
                                                }
                                                Task.Delay(TimeSpan.FromMilliseconds(10));
                                            }
                                            continue;
                                        }
                                        // For 32-bit types the format= part tells the library the
                                        // word order to use when decoding.
                                        if (String.Compare(batchType.Key, "int32", true) == 0)
                                        {
                                            foreach (var batch in batchType.Value)
                                            {
                                                // Length counts values, not registers. Run [200,
                                                // 202, 204] reads three int32 values, and the loop
                                                // below stores them at 200, 202 and 204.
                                                var read = ExecuteReadWithRetry(m =>
                                                    m.ReadInt32($"format={device.dataFormat};s={device.stationId};x=4;{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                    ref modbustcpnet, device, type.Key, batch.Key, batch.Value.Length, token);
                                                if (read.IsSuccess)
                                                {
                                                    // Steps by 2 because each 32-bit value spans two
                                                    // registers.
                                                    int j = batch.Key;
                                                    foreach (var value in read.Content)
                                                    {
                                                        data_3x[j] = value;
                                                        j += 2;
                                                    }
                                                    result = DeviceStatus.Normal;
                                                }
                                                Task.Delay(TimeSpan.FromMilliseconds(10));
                                            }
                                            continue;
                                        }
                                        if (String.Compare(batchType.Key, "uint32", true) == 0)
                                        {
                                            foreach (var batch in batchType.Value)
                                            {
                                                var read = ExecuteReadWithRetry(m =>
                                                    m.ReadUInt32($"format={device.dataFormat};s={device.stationId};x=4;{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                    ref modbustcpnet, device, type.Key, batch.Key, batch.Value.Length, token);
                                                if (read.IsSuccess)
                                                {
                                                    int j = batch.Key;
                                                    foreach (var value in read.Content)
                                                    {
                                                        data_3x[j] = value;
                                                        j += 2;
                                                    }
                                                    result = DeviceStatus.Normal;
                                                }
                                                Task.Delay(TimeSpan.FromMilliseconds(10));
                                            }
                                            continue;
                                        }
                                        if (String.Compare(batchType.Key, "real32", true) == 0)
                                        {
                                            foreach (var batch in batchType.Value)
                                            {
                                                var read = ExecuteReadWithRetry(m =>
                                                    m.ReadFloat($"format={device.dataFormat};s={device.stationId};x=4;{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                    ref modbustcpnet, device, type.Key, batch.Key, batch.Value.Length, token);
                                                if (read.IsSuccess)
                                                {
                                                    int j = batch.Key;
                                                    foreach (var value in read.Content)
                                                    {
                                                        data_3x[j] = value;
                                                        j += 2;
                                                    }
                                                    result = DeviceStatus.Normal;
                                                }
                                                Task.Delay(TimeSpan.FromMilliseconds(10));
                                            }
                                            continue;
                                        }
                                        // 64-bit runs step by 4 registers per value, matching
                                        // BatchingByGroup's stride for these types.
                                        if (String.Compare(batchType.Key, "int64", true) == 0)
                                        {
                                            foreach (var batch in batchType.Value)
                                            {
                                                var read = ExecuteReadWithRetry(m =>
                                                    m.ReadInt64($"format={device.dataFormat};s={device.stationId};x=4;{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                    ref modbustcpnet, device, type.Key, batch.Key, batch.Value.Length, token);
                                                if (read.IsSuccess)
                                                {
                                                    int j = batch.Key;
                                                    foreach (var value in read.Content)
                                                    {
                                                        data_3x[j] = value;
                                                        j += 4;
                                                    }
                                                    result = DeviceStatus.Normal;
                                                }
                                                Task.Delay(TimeSpan.FromMilliseconds(10));
                                            }
                                            continue;
                                        }
                                        if (String.Compare(batchType.Key, "uint64", true) == 0)
                                        {
                                            foreach (var batch in batchType.Value)
                                            {
                                                var read = ExecuteReadWithRetry(m =>
                                                    m.ReadUInt64($"format={device.dataFormat};s={device.stationId};x=4;{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                    ref modbustcpnet, device, type.Key, batch.Key, batch.Value.Length, token);
                                                if (read.IsSuccess)
                                                {
                                                    int j = batch.Key;
                                                    foreach (var value in read.Content)
                                                    {
                                                        data_3x[j] = value;
                                                        j += 4;
                                                    }
                                                    result = DeviceStatus.Normal;
                                                }
                                                Task.Delay(TimeSpan.FromMilliseconds(10));
                                            }
                                            continue;
                                        }
                                        if (String.Compare(batchType.Key, "real64", true) == 0)
                                        {
                                            foreach (var batch in batchType.Value)
                                            {
                                                var read = ExecuteReadWithRetry(m =>
                                                    m.ReadDouble($"format={device.dataFormat};s={device.stationId};x=4;{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                    ref modbustcpnet, device, type.Key, batch.Key, batch.Value.Length, token);
                                                if (read.IsSuccess)
                                                {
                                                    int j = batch.Key;
                                                    foreach (var value in read.Content)
                                                    {
                                                        data_3x[j] = value;
                                                        j += 4;
                                                    }
                                                    result = DeviceStatus.Normal;
                                                }
                                                Task.Delay(TimeSpan.FromMilliseconds(10));
                                            }
                                            continue;
                                        }
                                        // Each string tag is its own entry, keyed by its start
                                        // address with its tag length as the array length.
                                        if (String.Compare(batchType.Key, "string", true) == 0)
                                        {
                                            foreach (var batch in batchType.Value)
                                            {
                                                // The length given to the library is the tag's
                                                // length field, read from the string's start
                                                // address.
                                                var read = ExecuteReadWithRetry(m =>
                                                    m.ReadString($"s={device.stationId};x=4;{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                    ref modbustcpnet, device, type.Key, batch.Key, batch.Value.Length, token);
                                                if (read.IsSuccess)
                                                {
                                                    // The whole string is stored under the start address
                                                    // only, since ProcessReadResult looks tags up by
                                                    // base address.
                                                    data_3x[batch.Key] = read.Content;
                                                    result = DeviceStatus.Normal;
                                                }
                                                Task.Delay(TimeSpan.FromMilliseconds(10));
                                            }
                                        }
                                    }
                                }
                                break;
                            // Holding registers follow the same per-type steps as space 3, without
                            // x=4, so the library's default holding-register read is used.
                            case 4:
                                if (batchBlock.TryGetValue(type.Key, out Dictionary<string, Dictionary<int, int[]>> batchByType2))
                                {
                                    foreach (var batchType in batchByType2)
                                    {
                                        if (token.IsCancellationRequested) break;
                                        // Run lengths, strides and value placement match the
                                        // input-register branches above.
                                        if (String.Compare(batchType.Key, "int16", true) == 0)
                                        {
                                            foreach (var batch in batchType.Value)
                                            {
                                                // Address string "s=<station>;<start>" with no
                                                // function selector.
                                                var read = ExecuteReadWithRetry(m =>
                                                    m.ReadInt16($"s={device.stationId};{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                    ref modbustcpnet, device, type.Key, batch.Key, batch.Value.Length, token);
                                                if (read.IsSuccess)
                                                {
                                                    int j = batch.Key;
                                                    foreach (var value in read.Content)
                                                    {
                                                        data_4x[j] = value;
                                                        j++;
                                                    }
                                                    result = DeviceStatus.Normal;
                                                }
                                                Task.Delay(TimeSpan.FromMilliseconds(10));
                                            }
                                            continue;
                                        }
                                        if (String.Compare(batchType.Key, "uint16", true) == 0)
                                        {
                                            foreach (var batch in batchType.Value)
                                            {
                                                var read = ExecuteReadWithRetry(m =>
                                                    m.ReadUInt16($"s={device.stationId};{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                    ref modbustcpnet, device, type.Key, batch.Key, batch.Value.Length, token);
                                                if (read.IsSuccess)
                                                {
                                                    int j = batch.Key;
                                                    foreach (var value in read.Content)
                                                    {
                                                        data_4x[j] = value;
                                                        j++;
                                                    }
                                                    result = DeviceStatus.Normal;
                                                }
                                                Task.Delay(TimeSpan.FromMilliseconds(10));
                                            }
                                            continue;
                                        }
                                        if (String.Compare(batchType.Key, "int32", true) == 0)
                                        {
                                            foreach (var batch in batchType.Value)
                                            {
                                                var read = ExecuteReadWithRetry(m =>
                                                    m.ReadInt32($"format={device.dataFormat};s={device.stationId};{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                    ref modbustcpnet, device, type.Key, batch.Key, batch.Value.Length, token);
                                                if (read.IsSuccess)
                                                {
                                                    int j = batch.Key;
                                                    foreach (var value in read.Content)
                                                    {
                                                        data_4x[j] = value;
                                                        j += 2;
                                                    }
                                                    result = DeviceStatus.Normal;
                                                }
                                                Task.Delay(TimeSpan.FromMilliseconds(10));
                                            }
                                            continue;
                                        }
                                        if (String.Compare(batchType.Key, "uint32", true) == 0)
                                        {
                                            foreach (var batch in batchType.Value)
                                            {
                                                var read = ExecuteReadWithRetry(m =>
                                                    m.ReadUInt32($"format={device.dataFormat};s={device.stationId};{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                    ref modbustcpnet, device, type.Key, batch.Key, batch.Value.Length, token);
                                                if (read.IsSuccess)
                                                {
                                                    int j = batch.Key;
                                                    foreach (var value in read.Content)
                                                    {
                                                        data_4x[j] = value;
                                                        j += 2;
                                                    }
                                                    result = DeviceStatus.Normal;
                                                }
                                                Task.Delay(TimeSpan.FromMilliseconds(10));
                                            }
                                            continue;
                                        }
                                        if (String.Compare(batchType.Key, "real32", true) == 0)
                                        {
                                            foreach (var batch in batchType.Value)
                                            {
                                                var read = ExecuteReadWithRetry(m =>
                                                    m.ReadFloat($"format={device.dataFormat};s={device.stationId};{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                    ref modbustcpnet, device, type.Key, batch.Key, batch.Value.Length, token);
                                                if (read.IsSuccess)
                                                {
                                                    int j = batch.Key;
                                                    foreach (var value in read.Content)
                                                    {
                                                        data_4x[j] = value;
                                                        j += 2;
                                                    }
                                                    result = DeviceStatus.Normal;
                                                }
                                                Task.Delay(TimeSpan.FromMilliseconds(10));
                                            }
                                            continue;
                                        }
                                        if (String.Compare(batchType.Key, "int64", true) == 0)
                                        {
                                            foreach (var batch in batchType.Value)
                                            {
                                                var read = ExecuteReadWithRetry(m =>
                                                    m.ReadInt64($"format={device.dataFormat};s={device.stationId};{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                    ref modbustcpnet, device, type.Key, batch.Key, batch.Value.Length, token);
                                                if (read.IsSuccess)
                                                {
                                                    int j = batch.Key;
                                                    foreach (var value in read.Content)
                                                    {
                                                        data_4x[j] = value;
                                                        j += 4;
                                                    }
                                                    result = DeviceStatus.Normal;
                                                }
                                                Task.Delay(TimeSpan.FromMilliseconds(10));
                                            }
                                            continue;
                                        }
                                        if (String.Compare(batchType.Key, "uint64", true) == 0)
                                        {
                                            foreach (var batch in batchType.Value)
                                            {
                                                var read = ExecuteReadWithRetry(m =>
                                                    m.ReadUInt64($"format={device.dataFormat};s={device.stationId};{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                    ref modbustcpnet, device, type.Key, batch.Key, batch.Value.Length, token);
                                                if (read.IsSuccess)
                                                {
                                                    int j = batch.Key;
                                                    foreach (var value in read.Content)
                                                    {
                                                        data_4x[j] = value;
                                                        j += 4;
                                                    }
                                                    result = DeviceStatus.Normal;

                                                }
                                                Task.Delay(TimeSpan.FromMilliseconds(10));
                                            }
                                            continue;
                                        }
                                        if (String.Compare(batchType.Key, "real64", true) == 0)
                                        {
                                            foreach (var batch in batchType.Value)
                                            {
                                                var read = ExecuteReadWithRetry(m =>
                                                    m.ReadDouble($"format={device.dataFormat};s={device.stationId};{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                    ref modbustcpnet, device, type.Key, batch.Key, batch.Value.Length, token);
                                                if (read.IsSuccess)
                                                {
                                                    int j = batch.Key;
                                                    foreach (var value in read.Content)
                                                    {
                                                        data_4x[j] = value;
                                                        j += 4;
                                                    }
                                                    result = DeviceStatus.Normal;
                                                }
                                                Task.Delay(TimeSpan.FromMilliseconds(10));
                                            }
                                            continue;
                                        }
                                        // As in space 3, each string is read as one block and
                                        // stored whole at its start address.
                                        if (String.Compare(batchType.Key, "string", true) == 0)
                                        {
                                            foreach (var batch in batchType.Value)
                                            {
                                                var read = ExecuteReadWithRetry(m =>
                                                    m.ReadString($"s={device.stationId};{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                    ref modbustcpnet, device, type.Key, batch.Key, batch.Value.Length, token);
                                                if (read.IsSuccess)
                                                {
                                                    data_4x[batch.Key] = read.Content;
                                                    result = DeviceStatus.Normal;
                                                }
                                                Task.Delay(TimeSpan.FromMilliseconds(10));
                                            }

                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
            }
            catch (OperationCanceledException) { return DeviceStatus.Offline; }
            catch (Exception ex) { status?.LogException(ex, "Failed to perform Modbus Master read request."); result = DeviceStatus.Offline; return result; }
            // Normal here means at least one block succeeded during this cycle.
            return result;
        }

        /// <summary>
        /// Async twin of AutoRead that ReadAsync uses. It follows the same plan walk, span and
        /// stride rules, but reads through device.activeConnection, also handles ModbusUdpNet for
        /// coils and discrete inputs, and awaits the 10 ms gap between blocks with the token. A
        /// cancel during a gap or retry wait returns Offline with the data gathered so far.
        /// </summary>
        private async Task<(DeviceStatus deviceStatus, Dictionary<int, bool> data_0x, Dictionary<int, bool> data_1x, Dictionary<int, object> data_3x, Dictionary<int, object> data_4x)> AutoReadAsync(ModbusConfigTask device, Dictionary<int, Dictionary<int, int[]>> typeBlock, Dictionary<int, Dictionary<string, Dictionary<int, int[]>>> batchBlock, CancellationToken token)
        {
            Dictionary<int, bool> data_0x = new Dictionary<int, bool>();
            Dictionary<int, bool> data_1x = new Dictionary<int, bool>();
            Dictionary<int, object> data_3x = new Dictionary<int, object>();
            Dictionary<int, object> data_4x = new Dictionary<int, object>();

            // Reset per cycle for the same reason as in AutoRead.
            device.cycleReadErrors.Clear();

            // Set to Normal by any successful block; stays Offline for an empty plan or when all
            // blocks fail.
            DeviceStatus deviceStatus = DeviceStatus.Offline;

            try
            {
                if (typeBlock.Any())
                {
                    foreach (var type in typeBlock)
                    {
                        switch (type.Key)
                        {
                            case 0:
                                {
                                    var batchGroup = type.Value;
                                    foreach (var batch in batchGroup.Values)
                                    {
                                        if (token.IsCancellationRequested) break;
                                        int nStartingAddress = batch.FirstOrDefault();
                                        ushort nQuantity = Convert.ToUInt16(batch[batch.Length - 1] - nStartingAddress + 1);

                                        // The client is chosen by pattern match. ModbusUdpNet is
                                        // matched explicitly here, and anything else falls through
                                        // to the ModbusRtu cast.
                                        var read = await ExecuteReadWithRetryAsync(async m =>
                                        {
                                            // The quantity is the span from first to last address,
                                            // as in AutoRead.
                                            if (m is ModbusTcpNet m1) return await m1.ReadCoilAsync($"s={device.stationId};{nStartingAddress}", nQuantity);
                                            if (m is ModbusRtuOverTcp m2) return await m2.ReadCoilAsync($"s={device.stationId};{nStartingAddress}", nQuantity);
                                            if (m is ModbusUdpNet m3) return await m3.ReadCoilAsync($"s={device.stationId};{nStartingAddress}", nQuantity);
                                            return await ((ModbusRtu)m).ReadCoilAsync($"s={device.stationId};{nStartingAddress}", nQuantity);
                                        }, device, type.Key, nStartingAddress, nQuantity, token);
                                        if (read.IsSuccess)
                                        {
                                            for (int address = nStartingAddress, j = 0; address < nStartingAddress + nQuantity; address++, j++)
                                            {
                                                data_0x[address] = read.Content[j];
                                            }
                                            deviceStatus = DeviceStatus.Normal;
                                        }
                                        // The awaited gap paces block requests on a shared client,
                                        // and a cancel here throws to the catch below.
                                        await Task.Delay(TimeSpan.FromMilliseconds(10), token);
                                    }
                                }
                                break;
                            case 1:
                                {
                                    var batchGroup = type.Value;
                                    foreach (var batch in batchGroup.Values)
                                    {
                                        if (token.IsCancellationRequested) break;
                                        int nStartingAddress = batch.FirstOrDefault();
                                        ushort nQuantity = Convert.ToUInt16(batch[batch.Length - 1] - nStartingAddress + 1);

                                        var read = await ExecuteReadWithRetryAsync(async m =>
                                        {
                                            if (m is ModbusTcpNet m1) return await m1.ReadDiscreteAsync($"s={device.stationId};{nStartingAddress}", nQuantity);
                                            if (m is ModbusRtuOverTcp m2) return await m2.ReadDiscreteAsync($"s={device.stationId};{nStartingAddress}", nQuantity);
                                            if (m is ModbusUdpNet m3) return await m3.ReadDiscreteAsync($"s={device.stationId};{nStartingAddress}", nQuantity);
                                            return await ((ModbusRtu)m).ReadDiscreteAsync($"s={device.stationId};{nStartingAddress}", nQuantity);
                                        }, device, type.Key, nStartingAddress, nQuantity, token);
                                        if (read.IsSuccess)
                                        {
                                            for (int address = nStartingAddress, j = 0; address < nStartingAddress + nQuantity; address++, j++)
                                            {
                                                data_1x[address] = read.Content[j];
                                            }
                                            deviceStatus = DeviceStatus.Normal;
                                        }
                                        await Task.Delay(TimeSpan.FromMilliseconds(10), token);
                                    }
                                }
                                break;
                            // Input registers, walked from batchBlock with x=4, exactly as in
                            // AutoRead.
                            case 3:
                                {
                                    if (batchBlock.TryGetValue(type.Key, out Dictionary<string, Dictionary<int, int[]>> batchByType))
                                    {
                                        foreach (var batchType in batchByType)
                                        {
                                            if (token.IsCancellationRequested) break;
                                            // The same type branches as the sync version, in the
                                            // same order.
                                            if (String.Compare(batchType.Key, "int16", true) == 0)
                                            {
                                                foreach (var batch in batchType.Value)
                                                {
                                                    // The length is the number of int16 values in this
                                                    // consecutive run.
                                                    var read = await ExecuteReadWithRetryAsync(m => m.ReadInt16Async($"s={device.stationId};x=4;{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                        device, type.Key, batch.Key, batch.Value.Length, token);
                                                    if (read.IsSuccess)
                                                    {
                                                        int j = batch.Key;
                                                        foreach (var value in read.Content)
                                                        {
                                                            data_3x[j] = value;
                                                            j++;
                                                        }
                                                        deviceStatus = DeviceStatus.Normal;
                                                    }
                                                    await Task.Delay(TimeSpan.FromMilliseconds(10), token);
                                                }
                                                continue;
                                            }
                                            if (String.Compare(batchType.Key, "uint16", true) == 0)
                                            {
                                                foreach (var batch in batchType.Value)
                                                {
                                                    var read = await ExecuteReadWithRetryAsync(m => m.ReadUInt16Async($"s={device.stationId};x=4;{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                        device, type.Key, batch.Key, batch.Value.Length, token);
                                                    if (read.IsSuccess)
                                                    {
                                                        int j = batch.Key;
                                                        foreach (var value in read.Content)
                                                        {
                                                            data_3x[j] = value;
                                                            j++;
                                                        }
                                                        deviceStatus = DeviceStatus.Normal;
                                                    }
                                                    await Task.Delay(TimeSpan.FromMilliseconds(10), token);
                                                }
                                                continue;
                                            }
                                            if (String.Compare(batchType.Key, "int32", true) == 0)
                                            {
                                                foreach (var batch in batchType.Value)
                                                {
                                                    var read = await ExecuteReadWithRetryAsync(m => m.ReadInt32Async($"format={device.dataFormat};s={device.stationId};x=4;{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                        device, type.Key, batch.Key, batch.Value.Length, token);
                                                    if (read.IsSuccess)
                                                    {
                                                        int j = batch.Key;
                                                        foreach (var value in read.Content)
                                                        {
                                                            data_3x[j] = value;
                                                            j += 2;
                                                        }
                                                        deviceStatus = DeviceStatus.Normal;
                                                    }
                                                    await Task.Delay(TimeSpan.FromMilliseconds(10), token);
                                                }
                                                continue;
                                            }
                                            if (String.Compare(batchType.Key, "uint32", true) == 0)
                                            {
                                                foreach (var batch in batchType.Value)
                                                {
                                                    var read = await ExecuteReadWithRetryAsync(m => m.ReadUInt32Async($"format={device.dataFormat};s={device.stationId};x=4;{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                        device, type.Key, batch.Key, batch.Value.Length, token);
                                                    if (read.IsSuccess)
                                                    {
                                                        int j = batch.Key;
                                                        foreach (var value in read.Content)
                                                        {
                                                            data_3x[j] = value;
                                                            j += 2;
                                                        }
                                                        deviceStatus = DeviceStatus.Normal;
                                                    }
                                                    await Task.Delay(TimeSpan.FromMilliseconds(10), token);
                                                }
                                                continue;
                                            }
                                            if (String.Compare(batchType.Key, "real32", true) == 0)
                                            {
                                                foreach (var batch in batchType.Value)
                                                {
                                                    var read = await ExecuteReadWithRetryAsync(m => m.ReadFloatAsync($"format={device.dataFormat};s={device.stationId};x=4;{batch.Key}", Convert.ToUInt16(batch.Value.Length)),
                                                        device, type.Key, batch.Key, batch.Value.Length, token);
                                                    if (read.IsSuccess)
                                                    {
                                                        int j = batch.Key;
                                                        foreach (var value in read.Content)
                                                        {
                                                            data_3x[j] = value;
                                                            j += 2;
                                                        }
                                                        deviceStatus = DeviceStatus.Normal;
                                                    }
                                                    await Task.Delay(TimeSpan.FromMilliseconds(10), token);
                                                }
                                                continue;
                                            }
                                            if (String.Compare(batchType.Key, "int64", true) == 0)
                                            {
                                                foreach (var batch in batchType.Value)
                                                {
                                                    var read = await ExecuteReadWithRetryAsync(m => m.ReadInt64Async($"format={device.dataFormat};s={device.stationId};x=4;{batch.Key}", Convert.ToUInt16(batch.Value.Length)), device, type.Key, batch.Key, batch.Value.Length, token);
                                                    if (read.IsSuccess)
                                                    {
                                                        int j = batch.Key;
                                                        foreach (var value in read.Content)
                                                        {
                                                            data_3x[j] = value;
                                                            j += 4;
                                                        }
                                                        deviceStatus = DeviceStatus.Normal;
                                                    }
                                                    await Task.Delay(TimeSpan.FromMilliseconds(10), token);
                                                }
                                                continue;
                                            }
                                            if (String.Compare(batchType.Key, "uint64", true) == 0)
                                            {
                                                foreach (var batch in batchType.Value)
                                                {
                                                    var read = await ExecuteReadWithRetryAsync(m => m.ReadUInt64Async($"format={device.dataFormat};s={device.stationId};x=4;{batch.Key}", Convert.ToUInt16(batch.Value.Length)), device, type.Key, batch.Key, batch.Value.Length, token);
                                                    if (read.IsSuccess)
                                                    {
                                                        int j = batch.Key;
                                                        foreach (var value in read.Content)
                                                        {
                                                            data_3x[j] = value;
                                                            j += 4;
                                                        }
                                                        deviceStatus = DeviceStatus.Normal;
                                                    }
                                                    await Task.Delay(TimeSpan.FromMilliseconds(10), token);
                                                }
                                                continue;
                                            }
                                            if (String.Compare(batchType.Key, "real64", true) == 0)
                                            {
                                                foreach (var batch in batchType.Value)
                                                {
                                                    var read = await ExecuteReadWithRetryAsync(m => m.ReadDoubleAsync($"format={device.dataFormat};s={device.stationId};x=4;{batch.Key}", Convert.ToUInt16(batch.Value.Length)), device, type.Key, batch.Key, batch.Value.Length, token);
                                                    if (read.IsSuccess)
                                                    {
                                                        int j = batch.Key;
                                                        foreach (var value in read.Content)
                                                        {
                                                            data_3x[j] = value;
                                                            j += 4;
                                                        }
                                                        deviceStatus = DeviceStatus.Normal;
                                                    }
                                                    await Task.Delay(TimeSpan.FromMilliseconds(10), token);
                                                }
                                                continue;
                                            }
                                            if (String.Compare(batchType.Key, "string", true) == 0)
                                            {
                                                foreach (var batch in batchType.Value)
                                                {
                                                    var read = await ExecuteReadWithRetryAsync(m => m.ReadStringAsync($"s={device.stationId};x=4;{batch.Key}", Convert.ToUInt16(batch.Value.Length)), device, type.Key, batch.Key, batch.Value.Length, token);
                                                    if (read.IsSuccess)
                                                    {
                                                        data_3x[batch.Key] = read.Content;
                                                        deviceStatus = DeviceStatus.Normal;
                                                    }
                                                    await Task.Delay(TimeSpan.FromMilliseconds(10), token);
                                                }
                                            }
                                        }
                                    }
                                }
                                break;
                            // Holding registers without a function selector, as in AutoRead.
                            case 4:
                                {
                                    if (batchBlock.TryGetValue(type.Key, out Dictionary<string, Dictionary<int, int[]>> batchByType))
                                    {
                                        foreach (var batchType in batchByType)
                                        {
                                            if (token.IsCancellationRequested) break;
                                            if (String.Compare(batchType.Key, "int16", true) == 0)
                                            {
                                                foreach (var batch in batchType.Value)
                                                {
                                                    // Run length in values; each int16 value is stored
                                                    // at its own register address.
                                                    var read = await ExecuteReadWithRetryAsync(m => m.ReadInt16Async($"s={device.stationId};{batch.Key}", Convert.ToUInt16(batch.Value.Length)), device, type.Key, batch.Key, batch.Value.Length, token);
                                                    if (read.IsSuccess)
                                                    {
                                                        int j = batch.Key;
                                                        foreach (var value in read.Content)
                                                        {
                                                            data_4x[j] = value;
                                                            j++;
                                                        }
                                                        deviceStatus = DeviceStatus.Normal;
                                                    }
                                                    await Task.Delay(TimeSpan.FromMilliseconds(10), token);
                                                }
                                                continue;
                                            }
                                            if (String.Compare(batchType.Key, "uint16", true) == 0)
                                            {
                                                foreach (var batch in batchType.Value)
                                                {
                                                    var read = await ExecuteReadWithRetryAsync(m => m.ReadUInt16Async($"s={device.stationId};{batch.Key}", Convert.ToUInt16(batch.Value.Length)), device, type.Key, batch.Key, batch.Value.Length, token);
                                                    if (read.IsSuccess)
                                                    {
                                                        int j = batch.Key;
                                                        foreach (var value in read.Content)
                                                        {
                                                            data_4x[j] = value;
                                                            j++;
                                                        }
                                                        deviceStatus = DeviceStatus.Normal;
                                                    }
                                                    await Task.Delay(TimeSpan.FromMilliseconds(10), token);
                                                }
                                                continue;
                                            }
                                            if (String.Compare(batchType.Key, "int32", true) == 0)
                                            {
                                                foreach (var batch in batchType.Value)
                                                {
                                                    var read = await ExecuteReadWithRetryAsync(m => m.ReadInt32Async($"format={device.dataFormat};s={device.stationId};{batch.Key}", Convert.ToUInt16(batch.Value.Length)), device, type.Key, batch.Key, batch.Value.Length, token);
                                                    if (read.IsSuccess)
                                                    {
                                                        int j = batch.Key;
                                                        foreach (var value in read.Content)
                                                        {
                                                            data_4x[j] = value;
                                                            j += 2;
                                                        }
                                                        deviceStatus = DeviceStatus.Normal;
                                                    }
                                                    await Task.Delay(TimeSpan.FromMilliseconds(10), token);
                                                }
                                                continue;
                                            }
                                            if (String.Compare(batchType.Key, "uint32", true) == 0)
                                            {
                                                foreach (var batch in batchType.Value)
                                                {
                                                    var read = await ExecuteReadWithRetryAsync(m => m.ReadUInt32Async($"format={device.dataFormat};s={device.stationId};{batch.Key}", Convert.ToUInt16(batch.Value.Length)), device, type.Key, batch.Key, batch.Value.Length, token);
                                                    if (read.IsSuccess)
                                                    {
                                                        int j = batch.Key;
                                                        foreach (var value in read.Content)
                                                        {
                                                            data_4x[j] = value;
                                                            j += 2;
                                                        }
                                                        deviceStatus = DeviceStatus.Normal;
                                                    }
                                                    await Task.Delay(TimeSpan.FromMilliseconds(10), token);
                                                }
                                                continue;
                                            }
                                            if (String.Compare(batchType.Key, "real32", true) == 0)
                                            {
                                                foreach (var batch in batchType.Value)
                                                {
                                                    var read = await ExecuteReadWithRetryAsync(m => m.ReadFloatAsync($"format={device.dataFormat};s={device.stationId};{batch.Key}", Convert.ToUInt16(batch.Value.Length)), device, type.Key, batch.Key, batch.Value.Length, token);
                                                    if (read.IsSuccess)
                                                    {
                                                        int j = batch.Key;
                                                        foreach (var value in read.Content)
                                                        {
                                                            data_4x[j] = value;
                                                            j += 2;
                                                        }
                                                        deviceStatus = DeviceStatus.Normal;
                                                    }
                                                    await Task.Delay(TimeSpan.FromMilliseconds(10), token);
                                                }
                                                continue;
                                            }
                                            if (String.Compare(batchType.Key, "int64", true) == 0)
                                            {
                                                foreach (var batch in batchType.Value)
                                                {
                                                    var read = await ExecuteReadWithRetryAsync(m => m.ReadInt64Async($"format={device.dataFormat};s={device.stationId};{batch.Key}", Convert.ToUInt16(batch.Value.Length)), device, type.Key, batch.Key, batch.Value.Length, token);
                                                    if (read.IsSuccess)
                                                    {
                                                        int j = batch.Key;
                                                        foreach (var value in read.Content)
                                                        {
                                                            data_4x[j] = value;
                                                            j += 4;
                                                        }
                                                        deviceStatus = DeviceStatus.Normal;
                                                    }
                                                    await Task.Delay(TimeSpan.FromMilliseconds(10), token);
                                                }
                                                continue;
                                            }
                                            if (String.Compare(batchType.Key, "uint64", true) == 0)
                                            {
                                                foreach (var batch in batchType.Value)
                                                {
                                                    var read = await ExecuteReadWithRetryAsync(m => m.ReadUInt64Async($"format={device.dataFormat};s={device.stationId};{batch.Key}", Convert.ToUInt16(batch.Value.Length)), device, type.Key, batch.Key, batch.Value.Length, token);
                                                    if (read.IsSuccess)
                                                    {
                                                        int j = batch.Key;
                                                        foreach (var value in read.Content)
                                                        {
                                                            data_4x[j] = value;
                                                            j += 4;
                                                        }
                                                        deviceStatus = DeviceStatus.Normal;
                                                    }
                                                    await Task.Delay(TimeSpan.FromMilliseconds(10), token);
                                                }
                                                continue;
                                            }
                                            if (String.Compare(batchType.Key, "real64", true) == 0)
                                            {
                                                foreach (var batch in batchType.Value)
                                                {
                                                    var read = await ExecuteReadWithRetryAsync(m => m.ReadDoubleAsync($"format={device.dataFormat};s={device.stationId};{batch.Key}", Convert.ToUInt16(batch.Value.Length)), device, type.Key, batch.Key, batch.Value.Length, token);
                                                    if (read.IsSuccess)
                                                    {
                                                        int j = batch.Key;
                                                        foreach (var value in read.Content)
                                                        {
                                                            data_4x[j] = value;
                                                            j += 4;
                                                        }
                                                        deviceStatus = DeviceStatus.Normal;
                                                    }
                                                    await Task.Delay(TimeSpan.FromMilliseconds(10), token);
                                                }
                                                continue;
                                            }
                                            if (String.Compare(batchType.Key, "string", true) == 0)
                                            {
                                                foreach (var batch in batchType.Value)
                                                {
                                                    var read = await ExecuteReadWithRetryAsync(m => m.ReadStringAsync($"s={device.stationId};{batch.Key}", Convert.ToUInt16(batch.Value.Length)), device, type.Key, batch.Key, batch.Value.Length, token);
                                                    if (read.IsSuccess)
                                                    {
                                                        data_4x[batch.Key] = read.Content;
                                                        deviceStatus = DeviceStatus.Normal;
                                                    }
                                                    await Task.Delay(TimeSpan.FromMilliseconds(10), token);
                                                }

                                            }
                                        }
                                    }
                                }
                                // Every space walks its blocks in turn; there is no early exit on
                                // failure.
                                break;
                        }
                    }
                }
            }
            catch (OperationCanceledException) { return (DeviceStatus.Offline, data_0x, data_1x, data_3x, data_4x); }
            catch (Exception ex)
            {
                // An unexpected exception ends the cycle as Offline; values already gathered are
                // still returned and processed.
                status?.LogException(ex, "Failed to perform Modbus Master read request.");
                deviceStatus = DeviceStatus.Offline;
                return (deviceStatus, data_0x, data_1x, data_3x, data_4x);
            }
            // Normal when any block succeeded, even if others failed.
            return (deviceStatus, data_0x, data_1x, data_3x, data_4x);
        }
        #endregion switch read function

        /// <summary>
        /// Turns one cycle's raw maps into tag updates. Each tag is looked up by addressEx and
        /// address, numeric values are scaled, and strings have NUL characters stripped. The result
        /// is then checked against writeHoldoff. Tags with no data this cycle are skipped so they
        /// keep their previous values.
        /// </summary>
        private void ProcessReadResult(string taskid, List<ModbusConfigData> tTags, Dictionary<int, bool> data_0x, Dictionary<int, bool> data_1x, Dictionary<int, object> data_3x, Dictionary<int, object> data_4x, string role, int timeout, DateTime readStartTime, CancellationToken token)
        {
            try
            {
                if (tTags.Any())
                {
                    // The grouping is computed but its result is not used by the steps below.
                    GroupByType(tTags);

                    // Iterates the full configured tag list, so tags outside a limited poll list
                    // simply find no data and are skipped.
                    foreach (ModbusConfigData item in tTags)
                    {
                        if (token.IsCancellationRequested) break;
                        
                        // Check holdoff
                        var holdoffStatus = CheckWriteHoldoff(item.name, timeout, out object expectedValue, out DateTime? writeTime);
                        

                        // holdoffStatus, taken before the lock, is null with no entry, true inside
                        // the window, and false when CheckWriteHoldoff just found the entry
                        // expired and removed it. Only false reaches the verification block below.
                        int addr = item.addressEx;

                        // Stays null for addressEx values outside 0, 1, 3 and 4, which skips the
                        // tag.
                        object value = null;
                        switch (addr)
                        {
                            case 0:
                                // A missing address means the block holding it failed or was not
                                // read, so the tag is not updated.
                                if (data_0x.TryGetValue(item.address, out bool val0))
                                {
                                    value = val0;
                                }
                                else
                                {
                                    continue; 
                                }
                                break;
                            case 1:
                                if (data_1x.TryGetValue(item.address, out bool val1))
                                {
                                    value = val1;
                                }
                                else
                                {
                                    continue;
                                }
                                break;
                            case 3:
                                if (data_3x.TryGetValue(item.address, out object val3))
                                {
                                    // String tags are compared ignoring case against "string" or
                                    // "str"; any other type goes through numeric scaling.
                                    if (String.Compare(item.type, "string", true) == 0 || String.Compare(item.type, "str", true) == 0)
                                    {
                                        // Strips NUL padding, so a register pair holding "AB"
                                        // followed by zero bytes reads as "AB".
                                        value = val3.ToString().Replace("\0", "");
                                    }
                                    else
                                    {
                                        // Value = scale × raw. For example, raw 253 with scale 0.1
                                        // gives 25.3, and scale 0 gives 0. Coil and discrete
                                        // values are stored without scaling.
                                        value = item.scale * Convert.ToDouble(val3);
                                    }
                                }
                                else
                                {
                                    continue;
                                }
                                break;
                            case 4:
                                if (data_4x.TryGetValue(item.address, out object val4))
                                {
                                    if (String.Compare(item.type, "string", true) == 0 || String.Compare(item.type, "str", true) == 0)
                                    {
                                        value = val4.ToString().Replace("\0", "");
                                    }
                                    else
                                    {
                                        value = item.scale * Convert.ToDouble(val4);
                                    }
                                }
                                else
                                {
                                    continue;
                                }
                                break;
                        }

                        // Only a found value reaches the holdoff checks and SetTag.
                        if (value != null)
                        {
                            // Check to ensure the value read has not already expired and replaced by a new SetTag value
                            lock (writeHoldoffLock)
                            {
                                // First, check if we have a write holdoff and the read occured before the holdoff
                                bool isHoldoffActive = writeHoldoff.TryGetValue(item.name, out var holdoffEntry);
                                
                                // If the operation started before we wrote, and we are still in holdoff window, skip the tag
                                if (isHoldoffActive && readStartTime < holdoffEntry.writeTime)
                                {
                                    // A read that began before the last write, and is still within
                                    // WRITE_HOLDOFF_MS of it, may hold the old device value, so it
                                    // is dropped. Example: write at t, read started at t-50 ms and
                                    // processed at t+300 ms is skipped.
                                    var elapsedMs = (DateTime.Now - holdoffEntry.writeTime).TotalMilliseconds;
                                    if (elapsedMs <= WRITE_HOLDOFF_MS) 
                                    {
                                        continue;
                                    }
                                }

                                // If holdoff is active but the device returned the NEW value, we can clear it and accept the read
                                if (isHoldoffActive)
                                {
                                    // From here on a live entry means a write is waiting to be
                                    // confirmed; the tag is set only if the device now shows the
                                    // written value.
                                    bool matches = false;
                                    try 
                                    {
                                        object expectedVal = holdoffEntry.value;
                                        if (String.Compare(item.type, "string", true) == 0 || String.Compare(item.type, "str", true) == 0)
                                        {
                                            // Strings are compared trimmed.
                                            matches = Convert.ToString(value)?.Trim() == Convert.ToString(expectedVal)?.Trim();
                                        }
                                        else
                                        {
                                            // Numbers match within 0.000001. For example, 25.3
                                            // written and 25.3000000004 read counts as a match.
                                            matches = Math.Abs(Convert.ToDouble(value) - Convert.ToDouble(expectedVal)) < 0.000001;
                                        }
                                    }
                                    catch(Exception) { }

                                    // A conversion failure above leaves matches false.
                                    if (matches)
                                    {
                                        // The read confirmed the write. Clear holdoff and accept the value.
                                        writeHoldoff.TryRemove(item.name, out _);
                                        // A confirming read clears the holdoff early, so later
                                        // cycles skip the holdoff checks.
                                        this.SetTag(item.name, DateTime.Now, value, role, taskid);
                                    }
                                    // A value that does not match while the holdoff is live is
                                    // dropped, so the tag keeps the written value until the device
                                    // confirms it or the window ends.
                                    continue;
                                }

                                // The holdoff has just expired
                                if (holdoffStatus == false)
                                {
                                    // Skip a read that started before the write while still within the holdoff window
                                    if (writeTime.HasValue && readStartTime < writeTime.Value)
                                    {
                                        // The same stale-read check as above, applied to the entry
                                        // CheckWriteHoldoff just removed, using the time it
                                        // reported.
                                        if ((DateTime.Now - writeTime.Value).TotalMilliseconds <= WRITE_HOLDOFF_MS)
                                        {
                                            continue;
                                        }
                                    }

                                    // Verify if the read value matches expected (with tolerance for floats/scaling)
                                    // Otherwise we trust the device since timeout elapsed.
                                    bool matches = false;
                                    // Past the window the device value is accepted whether or not
                                    // it matches; the comparison only decides whether to log a
                                    // debug line.
                                    try
                                    {
                                        object expectedVal = expectedValue;
                                        
                                        if (String.Compare(item.type, "string", true) == 0 || String.Compare(item.type, "str", true) == 0)
                                        {
                                            matches = Convert.ToString(value)?.Trim() == Convert.ToString(expectedVal)?.Trim();
                                        }
                                        else
                                        {
                                            matches = Math.Abs(Convert.ToDouble(value) - Convert.ToDouble(expectedVal)) < 0.000001;
                                        }
                                    }
                                    catch { /* Ignore format issues */ }

                                    // A mismatch after the window is logged at debug level and the
                                    // device value still wins.
                                    if (!matches)
                                    {
                                        this.status.LogDebug($"Write verification failed for {item.name} at address {item.address}. Expected: {expectedValue}, Read: {value}");
                                    }
                                }
                                
                                // Reached with no holdoff entry, or after an expired holdoff, in
                                // both cases taking the device value.
                                this.SetTag(item.name, DateTime.Now, value, role, taskid);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception stops processing the remaining tags of this cycle; the ones already
                // set stay set.
                this.status.LogException(ex, "Failed to process Modbus Master read response.");
            }
        }

        /// <summary>
        /// Logs block read errors only when the set of failures changes. A new set logs one error
        /// summary and stores its signature; an unchanged set logs nothing; an empty set after
        /// errors logs one recovery line and clears the signature.
        /// </summary>
        private void ReportReadErrors(ModbusConfigTask device)
        {
            // Built from the entries recorded this cycle by the retry wrappers.
            var (signature, isNew, isCleared, summaryLines) = BuildReadErrorSummary(device.url, device.stationId, device.cycleReadErrors, device.lastReadErrorSignature);

            // Recovery: the stored signature is cleared so a later failure of the same blocks is
            // reported as new.
            if (isCleared)
            {
                this.status.LogSuccess($"{device.url}/{device.stationId} - read errors cleared, all blocks OK.");
                device.lastReadErrorSignature = string.Empty;
                return;
            }

            // An identical signature returns here, which keeps a steadily failing block from
            // flooding the log.
            if (!isNew) return;

            // Stored before logging, so the next cycle compares against this set.
            device.lastReadErrorSignature = signature;
            foreach (var line in summaryLines)
            {
                this.status.LogError(line);
            }
        }

        /// <summary>
        /// Pure helper that summarises a batch of read-error tuples (typeKey, address, quantity, Message, ErrorCode)
        /// into a single coalesced line appropriate for the heartbeat log. Identical-signature consecutive cycles
        /// are suppressed by the caller comparing the returned signature against its previous value; an empty error
        /// list yields a recovery signal.
        /// </summary>
        public static (string signature, bool isNew, bool isCleared, List<string> summaryLines) BuildReadErrorSummary(string url, byte stationId, IReadOnlyList<(int typeKey, int address, int quantity, string Message, int ErrorCode)> errors, string lastSignature)
        {
            // No errors yields isCleared only when a previous signature was stored, so a device
            // that was always healthy logs no recovery line.
            if (errors == null || errors.Count == 0)
            {
                bool wasErrored = !string.IsNullOrEmpty(lastSignature);
                return (string.Empty, false, wasErrored, new List<string>());
            }

            // Block IDs look like "4X100" (space, "X", start address). They are sorted as strings,
            // so "4X100" comes before "4X20".
            var distinctFailees = errors.Select(e => $"{e.typeKey}X{e.address}").Distinct().OrderBy(s => s).ToList();
            // Keeps duplicates so frequency can be counted; empty messages are dropped.
            var distinctMsgs = errors.Select(e => e.Message).Where(m => !string.IsNullOrEmpty(m)).ToList();
            // The most frequent message wins, with ties broken alphabetically. For example, two
            // "timeout" and one "crc" pick "timeout".
            var representativeMsg = distinctMsgs
                .GroupBy(m => m)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key)
                .Select(g => g.Key)
                .FirstOrDefault() ?? string.Empty;
            // Number of distinct messages, used for the "+N other errors" suffix.
            int msgCount = distinctMsgs.Distinct().Count();

            // The signature joins sorted block IDs and sorted distinct messages. The same blocks
            // failing with a new message therefore count as a change and are logged again.
            var newSignature = string.Join(",", distinctFailees) + "|" + string.Join(",", distinctMsgs.Distinct().OrderBy(m => m));
            // Unchanged signature: nothing new, nothing cleared.
            if (newSignature == lastSignature)
            {
                return (newSignature, false, false, new List<string>());
            }

            const int MAX_FAILEES = 8;
            // At most 8 block IDs are listed; for example, 11 failing blocks list the first 8
            // followed by ",+3 more".
            int shown = Math.Min(distinctFailees.Count, MAX_FAILEES);
            string faileeList = string.Join(",", distinctFailees.Take(shown));
            if (distinctFailees.Count > shown) faileeList += $",+{distinctFailees.Count - shown} more";
            string blockWord = distinctFailees.Count == 1 ? "block" : "blocks";

            // Example: errors at 3X10, 4X100 and 4X200 with messages timeout, timeout and crc give
            // "url/1 - Rd Err 3 blocks failing (3X10,4X100,4X200): "timeout" (+1 other error)".
            string summary = $"{url}/{stationId} - Rd Err {distinctFailees.Count} {blockWord} failing ({faileeList}): \"{representativeMsg}\"";
            if (msgCount > 1) summary += $" (+{msgCount - 1} other error{(msgCount - 1 == 1 ? "" : "s")})";

            return (newSignature, true, false, new List<string> { summary });
        }

        /// <summary>
        /// Groups one register space's tags by data type into runs of consecutive values keyed by
        /// run start. Addresses are deduplicated and sorted per type before BatchingByGroup, and
        /// each string tag becomes its own entry covering address to address+length-1. Tags of
        /// types not listed are left out.
        /// </summary>
        private Dictionary<string, Dictionary<int, int[]>> GroupByType(List<ModbusConfigData> tTags)
        {
            // Hash sets drop duplicate addresses within a type, so two tags on the same int16
            // register produce one read.
            var int16 = new HashSet<int>();
            var uint16 = new HashSet<int>();
            var int32 = new HashSet<int>();
            var uint32 = new HashSet<int>();
            var real32 = new HashSet<int>();
            var int64 = new HashSet<int>();
            var uint64 = new HashSet<int>();
            var real64 = new HashSet<int>();
            List<int> strAddress = new List<int>();
            List<int> strLength = new List<int>();

            // The type test ignores case; other types, such as bool on a register space, fall
            // through and are never read from batchBlock.
            for (int i = 0; i < tTags.Count; i++)
            {
                if (String.Compare(tTags[i].type, "int16", true) == 0)
                {
                    int16.Add(tTags[i].address);
                }
                else if (String.Compare(tTags[i].type, "uint16", true) == 0)
                {
                    uint16.Add(tTags[i].address);
                }
                else if (String.Compare(tTags[i].type, "int32", true) == 0)
                {
                    int32.Add(tTags[i].address);
                }
                else if (String.Compare(tTags[i].type, "uint32", true) == 0)
                {
                    uint32.Add(tTags[i].address);
                }
                else if (String.Compare(tTags[i].type, "real32", true) == 0)
                {
                    real32.Add(tTags[i].address);
                }
                else if (String.Compare(tTags[i].type, "int64", true) == 0)
                {
                    int64.Add(tTags[i].address);
                }
                else if (String.Compare(tTags[i].type, "uint64", true) == 0)
                {
                    uint64.Add(tTags[i].address);
                }
                else if (String.Compare(tTags[i].type, "real64", true) == 0)
                {
                    real64.Add(tTags[i].address);
                }
                else if (String.Compare(tTags[i].type, "string", true) == 0 || String.Compare(tTags[i].type, "str", true) == 0)
                {
                    // Strings are kept as parallel address and length lists, not sets, so each
                    // string tag gets its own entry.
                    strAddress.Add(tTags[i].address);
                    strLength.Add(tTags[i].length);
                    continue;
                }
            }

            // Copied to lists so they can be sorted, which BatchingByGroup's run detection relies
            // on.
            var _int16 = new List<int>(int16);
            var _uint16 = new List<int>(uint16);
            var _int32 = new List<int>(int32);
            var _uint32 = new List<int>(uint32);
            var _real32 = new List<int>(real32);
            var _int64 = new List<int>(int64);
            var _uint64 = new List<int>(uint64);
            var _real64 = new List<int>(real64);

            _int16.Sort();
            _uint16.Sort();
            _int32.Sort();
            _uint32.Sort();
            _real32.Sort();
            _int64.Sort();
            _uint64.Sort();
            _real64.Sort();

            // Only types that had at least one address get a key in the result.
            var batchByType = BatchingByGroup(_int16, _uint16, _int32, _uint32, _real32, _int64, _uint64, _real64);

            // The "string" key is added only when string tags exist, after the numeric types.
            if (strAddress.Any())
            {
                batchByType.Add("string", new Dictionary<int, int[]>());
                for (int i = 0; i < strAddress.Count; i++)
                {
                    // For example, a string at 300 with length 4 becomes key 300 with addresses
                    // 300 to 303; AutoRead uses the array length as its read length.
                    int[] str = new int[strLength[i]];
                    for (int j = 0; j < strLength[i]; j++)
                    {
                        str[j] = strAddress[i] + j;
                    }
                    batchByType["string"].Add(strAddress[i], str);
                }
            }

            return batchByType;
        }

        /// <summary>
        /// Splits each sorted, distinct address list into runs where neighbouring values sit
        /// exactly one value apart: stride 1 for 16-bit types, 2 for 32-bit and 4 for 64-bit. Each
        /// run is keyed by its first address. For example, int32 [100, 102, 104, 110] gives {100:
        /// [100, 102, 104], 110: [110]}.
        /// </summary>
        private Dictionary<string, Dictionary<int, int[]>> BatchingByGroup(List<int> int16, List<int> uint16, List<int> int32, List<int> uint32, List<int> real32, List<int> int64, List<int> uint64, List<int> real64)
        {
            Dictionary<int, int[]> batchByAddress_int16 = new Dictionary<int, int[]>();
            Dictionary<int, int[]> batchByAddress_uint16 = new Dictionary<int, int[]>();
            Dictionary<int, int[]> batchByAddress_int32 = new Dictionary<int, int[]>();
            Dictionary<int, int[]> batchByAddress_uint32 = new Dictionary<int, int[]>();
            Dictionary<int, int[]> batchByAddress_real32 = new Dictionary<int, int[]>();
            Dictionary<int, int[]> batchByAddress_int64 = new Dictionary<int, int[]>();
            Dictionary<int, int[]> batchByAddress_uint64 = new Dictionary<int, int[]>();
            Dictionary<int, int[]> batchByAddress_real64 = new Dictionary<int, int[]>();

            Dictionary<string, Dictionary<int, int[]>> batchByAddress = new Dictionary<string, Dictionary<int, int[]>>();

            // Empty types produce no key at all.
            if (int16.Count > 0)
            {
                int prev = 0, key = 0;
                for (int i = 0; i < int16.Count; i++)
                {
                    // Matching the first element by value is the same as i == 0 here, because the
                    // list has no duplicates; the zero start values of prev and key are
                    // overwritten on that step.
                    if (int16[i] == int16.FirstOrDefault())
                    {
                        int[] item = new int[] { int16[i] };
                        batchByAddress_int16.Add(int16[i], item);

                        prev = int16[i];
                        key = int16[i];
                        continue;
                    }
                    else if (int16[i] - prev == 1)
                    {
                        // Extends the current run; the array is rebuilt on every step, and key
                        // still names the run's first address.
                        List<int> itemlist = batchByAddress_int16[key].ToList();
                        itemlist.Add(int16[i]);
                        batchByAddress_int16[key] = itemlist.ToArray();
                        prev = int16[i];
                        continue;
                    }
                    // A gap other than the stride starts a new run keyed by this address.
                    int[] item_ = new int[] { int16[i] };
                    batchByAddress_int16.Add(int16[i], item_);

                    prev = int16[i];
                    key = int16[i];
                    continue;
                }
                // The int16 runs are published under "int16"; the branches below repeat the same
                // steps for the other types.
                batchByAddress.Add("int16", batchByAddress_int16);
            }

            if (uint16.Count > 0)
            {
                int prev = 0, key = 0;
                for (int i = 0; i < uint16.Count; i++)
                {
                    if (uint16[i] == uint16.FirstOrDefault())
                    {
                        int[] item = new int[] { uint16[i] };
                        batchByAddress_uint16.Add(uint16[i], item);

                        prev = uint16[i];
                        key = uint16[i];
                        continue;
                    }
                    else if (uint16[i] - prev == 1)
                    {
                        List<int> itemlist = batchByAddress_uint16[key].ToList();
                        itemlist.Add(uint16[i]);
                        batchByAddress_uint16[key] = itemlist.ToArray();
                        prev = uint16[i];
                        continue;
                    }
                    int[] item_ = new int[] { uint16[i] };
                    batchByAddress_uint16.Add(uint16[i], item_);

                    prev = uint16[i];
                    key = uint16[i];
                    continue;
                }
                batchByAddress.Add("uint16", batchByAddress_uint16);
            }

            // 32-bit types use a stride of 2 because each value fills two registers.
            if (int32.Count > 0)
            {
                int prev = 0, key = 0;
                for (int i = 0; i < int32.Count; i++)
                {
                    if (int32[i] == int32.FirstOrDefault())
                    {
                        int[] item = new int[] { int32[i] };
                        batchByAddress_int32.Add(int32[i], item);

                        prev = int32[i];
                        key = int32[i];
                        continue;
                    }
                    else if (int32[i] - prev == 2)
                    {
                        // Address 102 after 100 continues the run; 103 after 100 would start a new
                        // one.
                        List<int> itemlist = batchByAddress_int32[key].ToList();
                        itemlist.Add(int32[i]);
                        batchByAddress_int32[key] = itemlist.ToArray();
                        prev = int32[i];
                        continue;
                    }
                    int[] item_ = new int[] { int32[i] };
                    batchByAddress_int32.Add(int32[i], item_);

                    prev = int32[i];
                    key = int32[i];
                    continue;
                }
                batchByAddress.Add("int32", batchByAddress_int32);
            }

            if (uint32.Count > 0)
            {
                int prev = 0, key = 0;
                for (int i = 0; i < uint32.Count; i++)
                {
                    if (uint32[i] == uint32.FirstOrDefault())
                    {
                        int[] item = new int[] { uint32[i] };
                        batchByAddress_uint32.Add(uint32[i], item);

                        prev = uint32[i];
                        key = uint32[i];
                        continue;
                    }
                    else if (uint32[i] - prev == 2)
                    {
                        List<int> itemlist = batchByAddress_uint32[key].ToList();
                        itemlist.Add(uint32[i]);
                        batchByAddress_uint32[key] = itemlist.ToArray();
                        prev = uint32[i];
                        continue;
                    }
                    int[] item_ = new int[] { uint32[i] };
                    batchByAddress_uint32.Add(uint32[i], item_);

                    prev = uint32[i];
                    key = uint32[i];
                    continue;
                }
                batchByAddress.Add("uint32", batchByAddress_uint32);
            }

            if (real32.Count > 0)
            {
                int prev = 0, key = 0;
                for (int i = 0; i < real32.Count; i++)
                {
                    if (real32[i] == real32.FirstOrDefault())
                    {
                        int[] item = new int[] { real32[i] };
                        batchByAddress_real32.Add(real32[i], item);

                        prev = real32[i];
                        key = real32[i];
                        continue;
                    }
                    else if (real32[i] - prev == 2)
                    {
                        List<int> itemlist = batchByAddress_real32[key].ToList();
                        itemlist.Add(real32[i]);
                        batchByAddress_real32[key] = itemlist.ToArray();
                        prev = real32[i];
                        continue;
                    }
                    int[] item_ = new int[] { real32[i] };
                    batchByAddress_real32.Add(real32[i], item_);

                    prev = real32[i];
                    key = real32[i];
                    continue;
                }
                batchByAddress.Add("real32", batchByAddress_real32);
            }

            // 64-bit types use a stride of 4 registers.
            if (int64.Count > 0)
            {
                int prev = 0, key = 0;
                for (int i = 0; i < int64.Count; i++)
                {
                    if (int64[i] == int64.FirstOrDefault())
                    {
                        int[] item = new int[] { int64[i] };
                        batchByAddress_int64.Add(int64[i], item);

                        prev = int64[i];
                        key = int64[i];
                        continue;
                    }
                    else if (int64[i] - prev == 4)
                    {
                        // Address 104 after 100 joins the run; any other gap starts a new run.
                        List<int> itemlist = batchByAddress_int64[key].ToList();
                        itemlist.Add(int64[i]);
                        batchByAddress_int64[key] = itemlist.ToArray();
                        prev = int64[i];
                        continue;
                    }
                    int[] item_ = new int[] { int64[i] };
                    batchByAddress_int64.Add(int64[i], item_);

                    prev = int64[i];
                    key = int64[i];
                    continue;
                }
                batchByAddress.Add("int64", batchByAddress_int64);
            }

            if (uint64.Count > 0)
            {
                int prev = 0, key = 0;
                for (int i = 0; i < uint64.Count; i++)
                {
                    if (uint64[i] == uint64.FirstOrDefault())
                    {
                        int[] item = new int[] { uint64[i] };
                        batchByAddress_uint64.Add(uint64[i], item);

                        prev = uint64[i];
                        key = uint64[i];
                        continue;
                    }
                    else if (uint64[i] - prev == 4)
                    {
                        List<int> itemlist = batchByAddress_uint64[key].ToList();
                        itemlist.Add(uint64[i]);
                        batchByAddress_uint64[key] = itemlist.ToArray();
                        prev = uint64[i];
                        continue;
                    }
                    int[] item_ = new int[] { uint64[i] };
                    batchByAddress_uint64.Add(uint64[i], item_);

                    prev = uint64[i];
                    key = uint64[i];
                    continue;
                }
                batchByAddress.Add("uint64", batchByAddress_uint64);
            }

            if (real64.Count > 0)
            {
                int prev = 0, key = 0;
                for (int i = 0; i < real64.Count; i++)
                {
                    if (real64[i] == real64.FirstOrDefault())
                    {
                        int[] item = new int[] { real64[i] };
                        batchByAddress_real64.Add(real64[i], item);

                        prev = real64[i];
                        key = real64[i];
                        continue;
                    }
                    else if (real64[i] - prev == 4)
                    {
                        List<int> itemlist = batchByAddress_real64[key].ToList();
                        itemlist.Add(real64[i]);
                        batchByAddress_real64[key] = itemlist.ToArray();
                        prev = real64[i];
                        continue;
                    }
                    int[] item_ = new int[] { real64[i] };
                    batchByAddress_real64.Add(real64[i], item_);

                    prev = real64[i];
                    key = real64[i];
                    continue;
                }
                batchByAddress.Add("real64", batchByAddress_real64);
            }

            // Keys present are only those of types that had addresses.
            return batchByAddress;
        }

        /// <summary>
        /// Handles one write request for a task: picks configured tags named in the request
        /// (without 8-bit types), builds coil and register images, groups them into contiguous
        /// blocks, sends them, and then records a holdoff for each writable tag. The holdoff is
        /// recorded whatever the write outcome, since ManualWrite returns no result.
        /// </summary>
        private void Write(IModbus modbusnet, ModbusConfigTask task, Dictionary<string, object> name2value, CancellationToken token)
        {
            // Names that are not configured on this task are ignored.
            List<ModbusConfigData> tTags = task.dataVal.Where(x => name2value.ContainsKey(x.name)).Where(x => !x.type.Contains("int8")).ToList();

            if (tTags.Any())
            {
                // Converts each value to raw coil states or register words, keyed by address.
                LoadWriteTags(name2value, tTags, task.dataFormat, out Dictionary<int, bool> writedata_0x, out Dictionary<int, ushort> writedata_4x, token);
                // Groups the tags' register or coil addresses into contiguous blocks of spaces 0
                // and 4.
                LoadWriteRequest(tTags, out Dictionary<int, Dictionary<int, int[]>> typeBlock, token);

                // Sends each block on the task's shared client.
                ManualWrite(modbusnet, task, tTags, typeBlock, writedata_0x, writedata_4x, token);

                foreach (var item in tTags)
                {
                    // Read-only spaces 1 and 3 get no holdoff, since nothing was written to them.
                    if (item.addressEx != 1 && item.addressEx != 3 && name2value.TryGetValue(item.name, out object value))
                    {
                        lock (writeHoldoffLock)
                        {
                            RecordWriteHoldoff(item.name, value, task.timeout);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts request values to raw coil and register images. Numbers are divided by the
        /// tag's scale (raw = value / scale, or 0 when scale is 0), converted to the tag's type,
        /// and split into 16-bit words in the order the task's dataFormat requires. Conversion or
        /// overflow errors throw out of this method, and it does not catch them.
        /// </summary>
        private void LoadWriteTags(Dictionary<string, object> name2value, List<ModbusConfigData> tTags, string dataFormat, out Dictionary<int, bool> writedata_0x, out Dictionary<int, ushort> writedata_4x, CancellationToken token)
        {
            writedata_0x = new Dictionary<int, bool>();
            writedata_4x = new Dictionary<int, ushort>();

            foreach (ModbusConfigData item in tTags)
            {
                if (token.IsCancellationRequested) return;
                if (name2value.TryGetValue(item.name, out object value))
                {
                    // Coils take any value Convert.ToBoolean accepts: a non-zero number is true,
                    // and the strings "True" and "False" are parsed.
                    if (item.addressEx == 0)
                    {
                        writedata_0x.Add(item.address, Convert.ToBoolean(value));
                    }
                    else if (4 == item.addressEx)
                    {
                        // Example: value 25.3 with scale 0.1 gives 253. Convert.ToInt16 rounds to
                        // the nearest integer, with halves going to the even neighbour.
                        if (String.Compare(item.type, "int16", true) == 0)
                        {
                            double convert = Convert.ToDouble(value);
                            // Casting to ushort keeps the two's-complement bits, so -5 is stored
                            // as 65531.
                            ushort data = (ushort)Convert.ToInt16(item.scale != 0 ? convert / item.scale : 0);
                            writedata_4x.Add(item.address, data);
                        }
                        else if (String.Compare(item.type, "uint16", true) == 0)
                        {
                            double convert = Convert.ToDouble(value);
                            // Negative or too-large values make Convert.ToUInt16 throw.
                            UInt16 data = Convert.ToUInt16(item.scale != 0 ? convert / item.scale : 0);
                            writedata_4x.Add(item.address, data);
                        }
                        else if (String.Compare(item.type, "int32", true) == 0)
                        {
                            double convert = Convert.ToDouble(value);
                            // The (UInt32) cast keeps the signed bits, so -1 becomes 0xFFFFFFFF
                            // before the bytes are taken and reordered.
                            byte[] bytes = OrderWords(BitConverter.GetBytes((UInt32)Convert.ToInt32(item.scale != 0 ? convert / item.scale : 0)), dataFormat);
                            // Each word is built from two reordered bytes; the word at offset 0
                            // goes to the tag's address and the one at offset 2 to address+1.
                            ushort data1 = BitConverter.ToUInt16(bytes, 0);
                            ushort data2 = BitConverter.ToUInt16(bytes, 2);
                            // Add throws if another tag in the same request already filled this
                            // address.
                            writedata_4x.Add(item.address, data1);
                            writedata_4x.Add(item.address + 1, data2);
                        }
                        else if (String.Compare(item.type, "uint32", true) == 0)
                        {
                            double convert = Convert.ToDouble(value);
                            // Unsigned variant: values outside 0 to 4294967295 make
                            // Convert.ToUInt32 throw.
                            byte[] bytes = OrderWords(BitConverter.GetBytes(Convert.ToUInt32(item.scale != 0 ? convert / item.scale : 0)), dataFormat);
                            ushort data1 = BitConverter.ToUInt16(bytes, 0);
                            ushort data2 = BitConverter.ToUInt16(bytes, 2);
                            writedata_4x.Add(item.address, data1);
                            writedata_4x.Add(item.address + 1, data2);
                        }
                        else if (String.Compare(item.type, "real32", true) == 0)
                        {
                            // Real32 is scaled in single precision and sent as its IEEE bits, not
                            // as an integer.
                            float convert = Convert.ToSingle(value);
                            byte[] bytes = OrderWords(BitConverter.GetBytes((float)(item.scale != 0 ? convert / item.scale : 0)), dataFormat);
                            ushort data1 = BitConverter.ToUInt16(bytes, 0);
                            ushort data2 = BitConverter.ToUInt16(bytes, 2);
                            writedata_4x.Add(item.address, data1);
                            writedata_4x.Add(item.address + 1, data2);
                        }
                        else if (String.Compare(item.type, "int64", true) == 0)
                        {
                            double convert = Convert.ToDouble(value);
                            // 64-bit values produce four words written to address through
                            // address+3.
                            byte[] bytes = OrderWords(BitConverter.GetBytes((UInt64)Convert.ToInt64(item.scale != 0 ? convert / item.scale : 0)), dataFormat);
                            ushort data1 = BitConverter.ToUInt16(bytes, 0);
                            ushort data2 = BitConverter.ToUInt16(bytes, 2);
                            ushort data3 = BitConverter.ToUInt16(bytes, 4);
                            ushort data4 = BitConverter.ToUInt16(bytes, 6);
                            writedata_4x.Add(item.address, data1);
                            writedata_4x.Add(item.address + 1, data2);
                            writedata_4x.Add(item.address + 2, data3);
                            writedata_4x.Add(item.address + 3, data4);
                        }
                        else if (String.Compare(item.type, "uint64", true) == 0)
                        {
                            double convert = Convert.ToDouble(value);
                            byte[] bytes = OrderWords(BitConverter.GetBytes(Convert.ToUInt64(item.scale != 0 ? convert / item.scale : 0)), dataFormat);
                            ushort data1 = BitConverter.ToUInt16(bytes, 0);
                            ushort data2 = BitConverter.ToUInt16(bytes, 2);
                            ushort data3 = BitConverter.ToUInt16(bytes, 4);
                            ushort data4 = BitConverter.ToUInt16(bytes, 6);
                            writedata_4x.Add(item.address, data1);
                            writedata_4x.Add(item.address + 1, data2);
                            writedata_4x.Add(item.address + 2, data3);
                            writedata_4x.Add(item.address + 3, data4);
                        }
                        else if (String.Compare(item.type, "real64", true) == 0)
                        {
                            double convert = Convert.ToDouble(value);
                            // Doubles are scaled and sent as their IEEE bits over four registers.
                            byte[] bytes = OrderWords(BitConverter.GetBytes((double)(item.scale != 0 ? convert / item.scale : 0)), dataFormat);
                            ushort data1 = BitConverter.ToUInt16(bytes, 0);
                            ushort data2 = BitConverter.ToUInt16(bytes, 2);
                            ushort data3 = BitConverter.ToUInt16(bytes, 4);
                            ushort data4 = BitConverter.ToUInt16(bytes, 6);
                            writedata_4x.Add(item.address, data1);
                            writedata_4x.Add(item.address + 1, data2);
                            writedata_4x.Add(item.address + 2, data3);
                            writedata_4x.Add(item.address + 3, data4);
                        }
                        else if (String.Compare(item.type, "string", true) == 0 || String.Compare(item.type, "str", true) == 0)
                        {
                            // An empty or null string writes nothing for this tag.
                            var convert = Convert.ToString(value);
                            if (!String.IsNullOrEmpty(convert))
                            {
                                // Characters outside ASCII become '?' under ASCII encoding.
                                byte[] bytes = System.Text.Encoding.ASCII.GetBytes(convert);
                                // Odd-length text is padded with a zero byte so it fills whole
                                // registers.
                                if (bytes.Length % 2 != 0) bytes = bytes.Append((byte)0).ToArray();
                                if (bytes.Length != 0)
                                {
                                    ushort[] value_ = new ushort[(int)Math.Ceiling((double)bytes.Length / 2)];
                                    for (int i = 0; i < value_.Length; i++)
                                    {
                                        // The first character goes in the high byte. For example,
                                        // "ABC" becomes bytes 41 42 43 00 (hex) and registers
                                        // 0x4142 and 0x4300 at address and address+1.
                                        value_[i] = (ushort)((bytes[2 * i] << 8) + bytes[2 * i + 1]);
                                        writedata_4x.Add(item.address + i, value_[i]);
                                    }
                                }
                            }
                        }
                    }
                    else if (1 == item.addressEx || 3 == item.addressEx)
                    {
                        // Input registers and discrete inputs cannot be written; the tag is
                        // reported and skipped.
                        this.status.LogError("Failed to write read only tag " + item.name + ".");
                    }
                    else
                    {
                        // Any other addressEx is reported and skipped.
                        this.status.LogError("Failed to write to tag " + item.name + ".");
                    }
                }
            }
        }

        // BitConverter's bytes give the registers in CDAB order: reorder them as dataFormat says (as the reads take them)
        private static byte[] OrderWords(byte[] bytes, string dataFormat)
        {
            // Example with 0x11223344: BitConverter gives 44 33 22 11. Unchanged, the words are
            // 0x3344 then 0x1122 (CDAB). Reversing the 2-byte chunks gives 0x1122, 0x3344 for
            // ABCD.
            if (dataFormat == "ABCD" || dataFormat == "BADC") bytes = bytes.Chunk(2).Reverse().SelectMany(x => x).ToArray();
            // Swapping bytes within each chunk turns ABCD into BADC (0x2211, 0x4433) and CDAB into
            // DCBA (0x4433, 0x2211). Any other format string, such as "CDAB", leaves the bytes
            // unchanged.
            if (dataFormat == "BADC" || dataFormat == "DCBA") bytes = bytes.Chunk(2).SelectMany(x => x.Reverse()).ToArray();
            return bytes;
        }

        /// <summary>
        /// Builds write blocks for spaces 0 and 4 only. Each tag's base address is expanded to
        /// every register its type covers by inserting the extra addresses after it, then the list
        /// is split into runs of consecutive addresses keyed by their first address. For example,
        /// int32 at 100 and int16 at 102 give [100, 101, 102], one block; adding a tag at 110 makes
        /// a second block.
        /// </summary>
        private void LoadWriteRequest(List<ModbusConfigData> tTags, out Dictionary<int, Dictionary<int, int[]>> typeBlock, CancellationToken token)
        {
            typeBlock = new Dictionary<int, Dictionary<int, int[]>>();

            try
            {
                // One group per addressEx; read-only and unknown spaces are skipped below, having
                // already been reported by LoadWriteTags.
                var temp = tTags.GroupBy(x => x.addressEx);

                foreach (IGrouping<int, ModbusConfigData> items in temp) // each of the function types, with their configs
                {
                    int key = items.Key;
                    // Only coils and holding registers become write blocks.
                    if (key == 0 || key == 4)
                    {
                        // Sorted and distinct before the inserts, so the tag order in the request
                        // does not matter.
                        var addresslist = items.Select(c => c.address).Distinct().OrderBy(c => c).ToList();

                        foreach (var item in items)
                        {
                            if (token.IsCancellationRequested) break;

                            // Looked up again for each tag because earlier inserts shift indexes.
                            int index = addresslist.LastIndexOf(item.address);
                            // 32-bit tags take the following register too.
                            if (String.Compare(item.type, "int32", true) == 0 || String.Compare(item.type, "uint32", true) == 0 || String.Compare(item.type, "real32", true) == 0)
                            {
                                this.InsertAddressAtIndex(ref addresslist, index, item.address, 2);
                                continue;
                            }

                            // 64-bit tags take the following three registers.
                            if (String.Compare(item.type, "int64", true) == 0 || String.Compare(item.type, "uint64", true) == 0 || String.Compare(item.type, "real64", true) == 0)
                            {
                                this.InsertAddressAtIndex(ref addresslist, index, item.address, 4);
                                continue;
                            }

                            if (String.Compare(item.type, "string", true) == 0 || String.Compare(item.type, "str", true) == 0)
                            {
                                // Strings of length 2 to 120 reserve their full length; other
                                // lengths reserve only the start register.
                                if (item.length > 1 && item.length <= 120)
                                {
                                    this.InsertAddressAtIndex(ref addresslist, index, item.address, item.length);
                                }
                                continue;
                            }
                        }

                        // An empty list adds no block for this space.
                        if (addresslist.Any())
                        {
                            // Each run is keyed by its first address, and ManualWrite uses that as
                            // the starting address.
                            var typeBatch = this.GroupConsecutive(addresslist)
                                            .ToDictionary(c => c.FirstOrDefault(), c => c.ToArray());

                            typeBlock.Add(key, typeBatch);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure keeps the blocks built so far, so part of the request may still be
                // written.
                this.status.LogException(ex, "Failed to load Modbus Master write request.");
            }
        }

        /// <summary>
        /// Inserts address+1 to address+numoftimes-1 right after index, keeping the list in address
        /// order. For example, index 0, address 100 and numoftimes 4 insert 101, 102 and 103 at
        /// positions 1 to 3; a count of 1 or less inserts nothing.
        /// </summary>
        private void InsertAddressAtIndex(ref List<int> addresslist, int index, int address, int numoftimes)
        {
            for (int i = 1; i < numoftimes; i++)
            {
                // Each insert lands one place further on, right after the previous one.
                addresslist.Insert(index + i, address + i);
            }
        }

        /// <summary>
        /// Lazily splits a sequence into runs where each value is exactly one above the last. For
        /// example, [1, 2, 3, 7, 8] yields [1, 2, 3] and [7, 8]; a repeated or lower value also
        /// starts a new run.
        /// </summary>
        private IEnumerable<IEnumerable<int>> GroupConsecutive(IEnumerable<int> source)
        {
            // An empty source yields no runs, so the caller adds no block.
            if (!source.Any()) { yield break; }
            int prev = source.First();
            List<int> current = new List<int> { prev };
            // The remaining sequence is re-based with Skip each step instead of being indexed.
            source = source.Skip(1);

            while (source.Any())
            {
                int next = source.First();
                // Any step other than +1 closes the current run.
                if ((next - prev) != 1)
                {
                    yield return current;
                    current = new List<int>();
                }
                current.Add(next);
                source = source.Skip(1);
                prev = next;
            }
            // The last run is yielded after the loop ends.
            yield return current;
        }

        /// <summary>
        /// Sends each write block. Coil blocks use a single-coil or multi-coil write. Register
        /// blocks take their handling from the type of the tag at the block's starting address
        /// (int16 if none), and each sends the whole block image in one call. Addresses in a block
        /// with no value are sent as 0 or false. Each result is logged, and an exception stops the
        /// remaining blocks.
        /// </summary>
        private void ManualWrite(IModbus modbusnet, ModbusConfigTask device, List<ModbusConfigData> tTags, Dictionary<int, Dictionary<int, int[]>> typeBlock, Dictionary<int, bool> writedata_0x, Dictionary<int, ushort> writedata_4x, CancellationToken token)
        {
            try
            {
                // No blocks, nothing to send.
                if (typeBlock.Any())
                {
                    foreach (var type in typeBlock)
                    {
                        foreach (var batch in type.Value.Values)
                        {
                            if (token.IsCancellationRequested) break;
                            // A placeholder result that each branch replaces when it sends.
                            OperateResult operateResult = new OperateResult();
                            // Blocks come from GroupConsecutive in address order, so the first
                            // element is the lowest.
                            int nStartingAddress = batch.FirstOrDefault();
                            // For example, block [100, 101, 102] gives start 100 and quantity 3.
                            ushort nQuantity = Convert.ToUInt16(batch[batch.Length - 1] - nStartingAddress + 1);

                            bool data_isavailable = false;

                            // Only spaces 0 and 4 appear here, because LoadWriteRequest builds
                            // nothing else.
                            switch (type.Key)
                            {
                                case 0: /* Write Coil */
                                    // A single coil uses the single-value Write overload; spans
                                    // use the array overload below.
                                    if (nQuantity == 1)
                                    {
                                        bool value = false;
                                        if (writedata_0x.TryGetValue(nStartingAddress, out bool result_0x))
                                        {
                                            value = result_0x;
                                            data_isavailable = true;
                                        }
                                        if (data_isavailable)
                                        {
                                            operateResult = modbusnet.Write($"s={device.stationId};{nStartingAddress}", value);
                                            if (operateResult.IsSuccess)
                                            {
                                                this.status.LogDebug($"{device.url}/{device.stationId} - Wr {type.Key}X{nStartingAddress} x{nQuantity}: Success");
                                            }
                                            else
                                            {
                                                this.status.LogError($"{device.url}/{device.stationId} - Wr Err {type.Key}X{nStartingAddress} x{nQuantity}: \"{operateResult.Message}\".");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Coils without a value in the image stay false in the
                                        // array; the span is sent if at least one had a value.
                                        bool[] result_0x = new bool[nQuantity];
                                        for (int i = 0, j = Convert.ToUInt16(nStartingAddress); i < nQuantity; i++, j++)
                                        {
                                            if (writedata_0x.TryGetValue(j, out bool data_0x))
                                            {
                                                result_0x[i] = data_0x;
                                                data_isavailable = true;
                                            }
                                        }
                                        if (data_isavailable)
                                        {
                                            // The whole span goes in one multi-coil write.
                                            operateResult = modbusnet.Write($"s={device.stationId};{nStartingAddress}", result_0x);
                                            if (operateResult.IsSuccess)
                                            {
                                                this.status.LogDebug($"{device.url}/{device.stationId} - Wr {type.Key}X{nStartingAddress} x{nQuantity}: Success");
                                            }
                                            else
                                            {
                                                this.status.LogError($"{device.url}/{device.stationId} - Wr Err {type.Key}X{nStartingAddress} x{nQuantity}: \"{operateResult.Message}\".");
                                            }
                                        }
                                    }
                                    Task.Delay(TimeSpan.FromMilliseconds(10));
                                    break;
                                // Holding registers: one array call per block, with the log count
                                // depending on the type.
                                case 4: /* Write Holding Registers  */
                                    string type1 = "int16";
                                    // The whole block is handled by the type of the tag at its
                                    // first address, even when the block also holds tags of other
                                    // types.
                                    var match = tTags.Where(x => x.address == nStartingAddress);
                                    if (match.Any())
                                    {
                                        type1 = match.First().type;
                                    }
                                    // 16-bit and string blocks log the register count as the
                                    // quantity.
                                    if (String.Compare(type1, "int16", true) == 0 || String.Compare(type1, "uint16", true) == 0 || String.Compare(type1, "string", true) == 0 || String.Compare(type1, "str", true) == 0)
                                    {
                                        // Registers with no value in the image stay 0, for example
                                        // the unused tail of a string shorter than its configured
                                        // length.
                                        ushort[] result_4x = new ushort[nQuantity];
                                        for (int i = 0, j = Convert.ToUInt16(nStartingAddress); i < nQuantity; i++, j++)
                                        {
                                            if (writedata_4x.TryGetValue(j, out ushort temp))
                                            {
                                                result_4x[i] = temp;
                                                data_isavailable = true;
                                            }
                                        }
                                        if (data_isavailable)
                                        {
                                            // A one-register block uses the single-register
                                            // overload; longer blocks use the array overload.
                                            if (nQuantity == 1)
                                            {
                                                operateResult = modbusnet.Write($"s={device.stationId};{nStartingAddress}", result_4x[0]);
                                            }
                                            else
                                            {
                                                operateResult = modbusnet.Write($"s={device.stationId};{nStartingAddress}", result_4x);
                                            }

                                            if (operateResult.IsSuccess)
                                            {
                                                this.status.LogDebug($"{device.url}/{device.stationId} - Wr {type.Key}X{nStartingAddress} x{nQuantity}: Success");
                                            }
                                            else
                                            {
                                                this.status.LogError($"{device.url}/{device.stationId} - Wr Err {type.Key}X{nStartingAddress} x{nQuantity}: \"{operateResult.Message}\".");
                                            }
                                        }
                                    }
                                    else if (String.Compare(type1, "int32", true) == 0 || String.Compare(type1, "uint32", true) == 0 || String.Compare(type1, "real32", true) == 0)
                                    {
                                        // Same array building as the 16-bit branch; the words are
                                        // already in dataFormat order from LoadWriteTags.
                                        ushort[] result_4x = new ushort[nQuantity];
                                        for (int i = 0, j = Convert.ToUInt16(nStartingAddress); i < nQuantity; i++, j++)
                                        {
                                            if (writedata_4x.TryGetValue(j, out ushort temp1))
                                            {
                                                result_4x[i] = temp1;
                                                data_isavailable = true;
                                            }
                                        }
                                        if (data_isavailable)
                                        {
                                            // Both registers of every value are written
                                            operateResult = modbusnet.Write($"format={device.dataFormat};s={device.stationId};{nStartingAddress}", result_4x);

                                            if (operateResult.IsSuccess)
                                            {
                                                // Quantity is logged in values, at two registers
                                                // each: a 4-register block logs x2.
                                                this.status.LogDebug($"{device.url}/{device.stationId} - Wr {type.Key}X{nStartingAddress} x{nQuantity / 2}: Success");
                                            }
                                            else
                                            {
                                                this.status.LogError($"{device.url}/{device.stationId} - Wr Err {type.Key}X{nStartingAddress} x{nQuantity / 2}: \"{operateResult.Message}\".");
                                            }
                                        }
                                    }
                                    else if (String.Compare(type1, "int64", true) == 0 || String.Compare(type1, "uint64", true) == 0 || String.Compare(type1, "real64", true) == 0)
                                    {
                                        // 64-bit blocks are built the same way and logged as a
                                        // quarter of the register count.
                                        ushort[] result_4x = new ushort[nQuantity];
                                        for (int i = 0, j = Convert.ToUInt16(nStartingAddress); i < nQuantity; i++, j++)
                                        {
                                            if (writedata_4x.TryGetValue(j, out ushort temp1))
                                            {
                                                result_4x[i] = temp1;
                                                data_isavailable = true;
                                            }
                                        }
                                        if (data_isavailable)
                                        {
                                            // All four registers of every value are written
                                            operateResult = modbusnet.Write($"format={device.dataFormat};s={device.stationId};{nStartingAddress}", result_4x);

                                            if (operateResult.IsSuccess)
                                            {
                                                // A 4-register block logs x1.
                                                this.status.LogDebug($"{device.url}/{device.stationId} - Wr {type.Key}X{nStartingAddress} x{nQuantity / 4}: Success");
                                            }
                                            else
                                            {
                                                this.status.LogError($"{device.url}/{device.stationId} - Wr Err {type.Key}X{nStartingAddress} x{nQuantity / 4}: \"{operateResult.Message}\".");
                                            }
                                        }
                                    }
                                    Task.Delay(TimeSpan.FromMilliseconds(10));
                                    break;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The blocks already sent stay written, and the holdoffs are still recorded by
                // Write.
                this.status.LogException(ex, "Failed to perform Modbus Master write request.");
            }
        }

        /// <summary>
        /// Returns the top-level keys of a JSON object as tag names. For example,
        /// {"Temp":1,"Flow":2} gives ["Temp","Flow"]; blank input or a literal null gives an empty
        /// list.
        /// </summary>
        private List<string> GetOnDemandTags(string query)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            // Malformed JSON or a non-object value makes DeserializeObject throw, and this method
            // does not catch it.
            if (!string.IsNullOrWhiteSpace(query)) { dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(query); }
            List<string> result = new List<string>();

            // A null or empty object leaves the result empty.
            if (dict != null && dict.Any())
            {
                result = dict.Select(x => x.Key).ToList();
            }

            return result;
        }

        /// <summary>
        /// Rewrites a task's monitored tag list, in place, to include newly requested tags. When
        /// there are at least as many requests as monitored names, the list becomes the first
        /// maxPoll requests. Otherwise the oldest entries, as many as were requested, are dropped
        /// from the front and the requests appended. Nothing changes if the list is missing or
        /// empty.
        /// </summary>
        private void UpdateRequest(ModbusConfigTask device, ConcurrentDictionary<string, List<string>> modbustcpnet_monitoredItemsList, List<string> onDemandTagsList, CancellationToken token)
        {
            Task.Delay(TimeSpan.FromMilliseconds(100), token);

            // A task with no monitored entry keeps polling its current plan.
            if (modbustcpnet_monitoredItemsList.TryGetValue(device.id, out List<string> itemsInQueue))
            {
                // An empty list is left alone, so requests cannot grow a list that never had
                // entries.
                if (itemsInQueue.Any())
                {
                    if (onDemandTagsList.Any())
                    {
                        int onDemandTagsList_count = onDemandTagsList.Count;
                        // Example: monitored [A, B, C] with requests [W, X, Y, Z] and maxPoll 3
                        // gives [W, X, Y].
                        if (onDemandTagsList_count >= itemsInQueue.Count)
                        {
                            itemsInQueue.Clear();
                            // GetRange takes exactly maxPoll names from the start of the request
                            // list.
                            itemsInQueue.AddRange(onDemandTagsList.GetRange(0, device.maxPoll));
                        }
                        else
                        {
                            // Example: monitored [A, B, C, D, E] with requests [X, Y] gives [C, D,
                            // E, X, Y].
                            itemsInQueue.RemoveRange(0, onDemandTagsList_count);
                            itemsInQueue.AddRange(onDemandTagsList);
                        }

                        // Stores the same list instance back, so anything already holding a
                        // reference to it sees the change.
                        modbustcpnet_monitoredItemsList[device.id] = itemsInQueue;
                    }
                }
            }
        }
    }
}
