using TORDEVAN;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using System.Net;
using System.Globalization;
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;

namespace dxsnmp
{
    public class Snmp : DXDriver<SnmpConfig, SnmpConfigTask, SnmpConfigJson, SnmpConfigTaskJson>
    {

        protected override ModuleType DEFAULT_MODULETYPE => ModuleType.SNMP;
        protected override string DEFAULT_ADDINNAME => "Snmp";
        /// <summary>
        /// Header row used when a tag CSV has to be created.
        /// </summary>
        protected override string CSV_DEFAULT_CONTENT => "disable,name,description,address,type,length,default,scale\n";

        private const int CIRCUIT_BREAKER_THRESHOLD = 3;    // failures before opening circuit
        private const int CIRCUIT_BREAKER_RECOVERY_MS = 30000;  // retry interval when circuit is open (30s)

        private ConcurrentDictionary<string, SnmpSharpNet.UdpTarget> snmpTargets = new();

        public Snmp(CommandLineOption _cmdline, ILogger<Snmp> _logger, IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime){}

        /// <summary>
        /// The trigger runs ProcessRead on each firing, and the write process hands a name-to-value
        /// map to ProcessWrite; client is not used, and StartTask passes null.
        /// </summary>
        protected override void IOBuilder(dynamic client, SnmpConfigTask task, CancellationToken token)
        {
            TriggerTask (task, token, () => ProcessRead(task));
            WriteProcess (task, token, name2val => ProcessWrite(task, name2val, token));
        }
        protected override bool StartTask(SnmpConfigTask task, CancellationToken token)
        {
            IOBuilder (null, task, token);
            // The returned task is not awaited, so everything before its final delay, including
            // the walk, runs before StartTask returns.
            BrowseSNMP(task, token);
            return true;
        }

        protected override void StopDevices()
        {
            status.LogInformation("Stopping SNMP Devices...");
            // Each cached target is closed before the map is cleared.
            foreach (var kvp in snmpTargets)
            {
                kvp.Value.Close();
            }
            snmpTargets.Clear();
        }

        public async Task BrowseSNMP(SnmpConfigTask device, CancellationToken token)
        {
            try
            {
                // ReadServerSetting splits url into host and port with 163 as the default port;
                // host.Any() requires a non-empty host, and IPAddress.Parse throws for a host that
                // is not an IP literal, which lands in the catch.
                if (Common.ReadServerSetting(
                    device.url, out string host, out int port, 163) 
                    && host.Any() && port <= 65535
                ) {
                    var target = new IPEndPoint(IPAddress.Parse(host.ToString()), port);
                    OctetString community = new OctetString(device.community);
                    ObjectIdentifier section = new ObjectIdentifier("1.3.6.1."); 
                    IList<Variable> result = new List<Variable>();
                    var AllAddress = new List<DriverConfigDataCsv>();
                    // Walks with SNMP v1 the whole subtree under the root, filling result in
                    // place, with a 60000 ms timeout.
                    Messenger.Walk(VersionCode.V1, target, community, section, result, 60000, WalkMode.WithinSubtree);
                    int idx = 1;
                    // Rows are named tag1, tag2, ... in walk order, with the OID as address and
                    // the runtime type name of the data (such as Integer32) as type.
                    foreach (Variable var in result) {
                        AllAddress.Add(new DriverConfigDataCsv{
                            disable = "false",
                            name = $"tag{idx++}",
                            description = "",
                            address = $"{var.Id}",
                            type = $"{var.Data.GetType().Name}"
                        });
                    }
                    // The dump goes next to the config file; for task plc1 it is
                    // dxsnmp_plc1.all.csv.
                    var csvPath = Path.Combine(Path.GetDirectoryName(cmdline.config), $"dxsnmp_{device.id}.all.csv");
                    // Written only when the walk found something and the file does not exist yet,
                    // so an earlier dump is kept.
                    if (result.Any() && !File.Exists(csvPath)) {
                        using (var writer = File.Open(csvPath, FileMode.Create))
                            using (TextWriter txtWriter = new StreamWriter(writer))
                                using (var csv = new CsvHelper.CsvWriter(txtWriter, System.Globalization.CultureInfo.InvariantCulture, false)) {
                                    csv.WriteRecords (AllAddress);
                                }
                        status.LogDebug("Successfully listed all available address from the interrogation");
                        AllAddress.Clear();
                    }
                } 
            }
            catch (Exception e)
            {
                // Any failure, such as a bad host or a walk timeout, is logged and swallowed, so
                // task startup continues.
                status.LogError($"SNMP error: {e.Message}");
            }
            await Task.Delay(TimeSpan.FromMilliseconds(10), token);
        }

        /// <summary>
        /// Updates circuit breaker state after a read cycle.
        /// Opens circuit on consecutive failures; closes when target is reachable again.
        /// </summary>
        private void UpdateCircuitBreaker(SnmpConfigTask device, bool hadSuccess)
        {
            if (hadSuccess)
            {
                if (device.circuitOpen)
                {
                    device.circuitOpen = false;
                    // A success while the circuit is open means a recovery attempt worked, so
                    // polling returns to every trigger.
                    status.LogSuccess($"Target {device.url} recovered, resuming normal polling.");
                }
                device.consecutiveFailures = 0;
                return;
            }

            // Example: three failed cycles in a row take the count to 1, 2, 3, and on the third
            // the circuit opens and the time is recorded; a success at any point resets the count
            // to 0.
            device.consecutiveFailures++;
            // The !circuitOpen test makes the warning fire once; later failures while open only
            // move circuitOpenedAt forward, so each failed recovery attempt starts a fresh 30 s
            // wait.
            if (device.consecutiveFailures >= CIRCUIT_BREAKER_THRESHOLD && !device.circuitOpen)
            {
                device.circuitOpen = true;
                device.circuitOpenedAt = DateTime.Now;
                status.LogWarning($"Target {device.url} unreachable after {CIRCUIT_BREAKER_THRESHOLD} cycles. Polling suspended for {CIRCUIT_BREAKER_RECOVERY_MS / 1000}s.");
            }
            else if (device.circuitOpen)
            {
                device.circuitOpenedAt = DateTime.Now;  // extend the suspend window
            }
        }

        private void ProcessRead(SnmpConfigTask task)
        {
            // Cycles inside the recovery window return without touching the device or the
            // counters; with the circuit opened at time T, a trigger at T+10 s is skipped and one
            // at T+31 s reads all tags as a trial.
            if (task.circuitOpen)
            {
                if ((DateTime.Now - task.circuitOpenedAt).TotalMilliseconds < CIRCUIT_BREAKER_RECOVERY_MS)
                    return;
                status.LogInformation($"Circuit breaker recovery attempt for {task.url}...");
            }

            // One readable tag makes the whole cycle a success; a cycle where every tag fails, or
            // a task with no tags, counts as a failure.
            bool hadSuccess = false;
            task.dataVal.ForEach (data => { if (Read(data, task.url, task.community)) hadSuccess = true; });

            UpdateCircuitBreaker(task, hadSuccess);
        }

        /// <summary>
        /// Returns true only when a value was read and published through SetTag.
        /// </summary>
        private bool Read(SnmpConfigData x, string url, string scommunity)
        {
            TagData tag = null;
            try
            {
                if (Common.ReadServerSetting(
                    url, out string host, out int port, 163) 
                    && host.Any() && port <= 65535
                ) {
                    var target = new IPEndPoint(IPAddress.Parse(host.ToString()), port);
                    OctetString community = new OctetString(scommunity); 
                    // One GET per tag, carrying a single variable built from the tag's address
                    // OID.
                    IList<Variable> result = new List<Variable>() { new Variable(new ObjectIdentifier((x as SnmpConfigData).address)) }; 
                    // SNMP v2 with a fixed 6000 ms timeout; the first returned variable holds the
                    // value.
                    var snmpv2 = Messenger.Get(VersionCode.V2, target, community, result, 6000)[0];
                    var name = (x as SnmpConfigData).name;
                    // Convert.ToString uses the data object's ToString, so every tag value is
                    // published as a string.
                    var val = Convert.ToString(snmpv2.Data);
                    tag = new(name, DateTime.Now, val);
                }
                else {
                    // An unparsable url or out-of-range port logs the address and returns false.
                    status.LogError("Failed to read from address " + (x as SnmpConfigData).address + ". ");
                }
                if (tag != null) {
                    SetTag (tag);
                }
                return tag != null;
            }
            catch (Exception e)
            {
                // Timeouts and OID or host parse errors end here: the address is logged and the
                // read counts as failed.
                status.LogException (e, "Please check " + (x as SnmpConfigData).address + " address accessibility");
                tag = new(x.name, DateTime.Now, null);
                return false;
            }
        }

        private void ProcessWrite (SnmpConfigTask device, Dictionary<string, dynamic> name2value, CancellationToken token)
        {
            // Only tags whose name is a key in name2value are written, in dataVal order; keys with
            // no configured tag are ignored, and ToList fixes the matches before any write.
            foreach (var x in device.dataVal.Where(x => name2value.ContainsKey(x.name)).ToList()) {
                // Cancellation is checked between tags, so a SET already sent is not interrupted.
                if (token.IsCancellationRequested)
                    return;
                var address = new ObjectIdentifier((x as SnmpConfigData).address);
                // Every value is sent as an octet string of its string form, whatever type the tag
                // is configured with.
                var str = new OctetString(Convert.ToString(name2value[x.name])); 
                Variable variable= new(address, str);

                // A url that fails these checks skips the tag without a log entry, unlike Read.
                if (Common.ReadServerSetting(
                    device.url, out string host, out int port, 163) 
                    && host.Any() && port <= 65535
                ) {
                    var target = new IPEndPoint(IPAddress.Parse(host.ToString()), port);
                    // SET uses the community private, not the task's configured community.
                    OctetString community = new OctetString("private"); 
                    Variable[] result = new Variable [] { variable };
                    var error = Messenger.Set(VersionCode.V2, target, community, result, 3000);
                    // A non-null result from Set is logged as success and a null one as failure.
                    if (error != null)
                        status.LogSuccess($"Successfully wrote to address {(x as SnmpConfigData).address}.");
                    else
                        status.LogError($"Failed to write address {(x as SnmpConfigData).address}");
                }
            }
        }
    }
}
