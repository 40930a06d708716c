/*
 * Wraps an OPC UA client library as a driver: for each configured task it builds a Client from the
 * task's JSON settings, connects it with a chosen certificate, user identity and security mode,
 * and stores it in opcuacli_list by task id. InitializeLicense has to run first, because it sets
 * up the shared application instance, certificate stores and security provider that
 * ConnectSelection and Connect then use. Once a client is connected, IOBuilder hooks it into the
 * base driver's loops: a background browse that writes a CSV tag list, periodic reads guarded by a
 * per-task circuit breaker, on-demand tag requests that reshape the subscription, and batched
 * writes. Read results go through ProcessReadResult, which pairs each returned DataValue by
 * position with a configured tag, converts and scales it, and publishes it with SetTag.
 * StopDevices removes subscriptions and closes sessions for every stored client.
 */
using TORDEVAN;
using dxopcuacli.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnifiedAutomation.UaBase;
using UnifiedAutomation.UaClient;
using UaSchema = UnifiedAutomation.UaSchema;

namespace dxopcuacli
{
    /// <summary>
    /// TORDEVAN driver wrapper for Unified Automation UA Client SDK v5.x.
    /// Integrates UA connectivity with the TORDEVAN framework.
    /// </summary>
    public class OpcUaClient : DXDriver<OpcUaConfig, OpcUaConfigTask, OpcUaConfigJson, OpcUaConfigTaskJson>
    {
        /// <summary>
        /// Number of consecutive read cycles with no good value before UpdateCircuitBreaker opens
        /// the circuit; with 3, the first two empty or all-bad cycles only raise the count and the
        /// third suspends polling.
        /// </summary>
        private const int CIRCUIT_BREAKER_THRESHOLD = 3;
        /// <summary>
        /// Milliseconds during which ProcessReadAsync skips reads after the circuit opens or after
        /// each failed probe; 30000 / 1000 gives the 30s shown in the warning text.
        /// </summary>
        private const int CIRCUIT_BREAKER_RECOVERY_MS = 30000;

        /// <summary>
        /// Live Client per task id, filled by StartTask; StopDevices walks it to disconnect each
        /// client and then empties it.
        /// </summary>
        private ConcurrentDictionary<string, Client> opcuacli_list = new ConcurrentDictionary<string, Client>();
        /// <summary>
        /// Connection status per task id, reset to Disconnected each time StartTask starts or
        /// restarts that task.
        /// </summary>
        private ConcurrentDictionary<string, ServerConnectionStatus> opcuacli_prevConnStat = new ConcurrentDictionary<string, ServerConnectionStatus>();
        /// <summary>
        /// Tag names currently monitored per task id, seeded from the task's configured tags in
        /// StartTask. Order matters: the oldest names sit at the front and the most recently
        /// requested at the end, so UpdateMonitorItems trims from index 0 when the maxPoll cap is
        /// hit, and OnDemandTag moves re-requested names to the end.
        /// </summary>
        private ConcurrentDictionary<string, List<string>> opcuacli_monitoredItemsList = new ConcurrentDictionary<string, List<string>>();

        /// <summary>
        /// Default module type for domain library organization.
        /// </summary>
        protected override ModuleType DEFAULT_MODULETYPE => ModuleType.InputOutput;

        /// <summary>
        /// Default addin name displayed in TORDEVAN UI.
        /// </summary>
        protected override string DEFAULT_ADDINNAME => "OPC UA Client";

        /// <summary>
        /// CSV template content for tag definitions.
        /// </summary>
        protected override string CSV_DEFAULT_CONTENT => "disable,name,description,address,type,default,scale\n";

        /// <summary>
        /// Constructor for OpcUaClient.
        /// </summary>
        public OpcUaClient(CommandLineOption _cmdline, ILogger<OpcUaClient> _logger, IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime)
        {
        }

        /// <summary>
        /// Initialize UA SDK license and trust list before starting devices.
        /// </summary>
        protected override void InitializeLicense()
        {
            // Load license and certificate trust list
            ApplicationLicenseManager.AddProcessLicenses(PlatformUtils.GetAssembly(typeof(OpcUaClient)), "License.lic");
            // The in-memory configuration supplies the certificate store paths, trace settings and
            // reconnect and watchdog timing used by the shared application instance.
            UaSchema.IConfiguration certConfig = LoadInMemoryConfiguration();

            // Automatic application certificate creation and trust list of sample UA client is handled in ApplicationInstanceBase.
            if (!ApplicationInstanceBase.Default.IsStarted)
            {
                // Settings are applied only while the shared instance has not started yet; on a
                // later call the settings already in place are kept.
                ApplicationInstanceBase.Default.SetApplicationSettings(certConfig);
            }

            // The subset of .NET cryptography features, which require .NET Framework 4.7.2 are not available on .NET Core.
            // Therefore, another security provider providing .NET like signature/verification algorithms is used here.
            // BouncyCastleSecurityProvider is an alternative implementation based on the peer reviewed, open source
            // implementation from https://www.bouncycastle.org/. See also https://github.com/bcgit/bc-csharp
            BouncyCastleSecurityProvider securityProvider = new BouncyCastleSecurityProvider();
            // The provider is set on the shared default instance, so it applies to every Client
            // this driver creates.
            ApplicationInstanceBase.Default.SecurityProvider = securityProvider;

            // To avoid popup dialog shows when discovery server returns untrusted CA signed certificate.
            ApplicationInstanceBase.Default.UntrustedCertificate += Application_UntrustedCertificate;
        }

        /// <summary>
        /// Builds IO - implements the actual communication with UA servers.
        /// </summary>
        protected override void IOBuilder(dynamic client, OpcUaConfigTask task, CancellationToken token)
        {
            // The base passes the client as dynamic; StartTask passes the Client it created, so
            // this assignment converts it at run time.
            Client opcuacli = client;

            // Call browse to create node tag templates
            // An issue is if ns=0;i=84 root folder is added during subscription.
            // This will cause a 5s delay when a read request is triggered.
            Task.Run(async () => { await Browse(opcuacli, config.id, task.id, token); }, token);

            // Client Read Request
            TriggerTaskAsync(task, token, () => ProcessReadAsync(opcuacli, task));

            // Client On Demand Tags
            TriggerUpdate(token, () => OnDemandTag(opcuacli, task, opcuacli_monitoredItemsList, token));

            // Client Write Request
            WriteProcess(task, token, (Dictionary<string, object> name2value) => { Write(opcuacli, task, name2value, token); });
        }

        /// <summary>
        /// Start an UA client.
        /// </summary>
        protected override bool StartTask(OpcUaConfigTask task, CancellationToken token)
        {
            // Parse configuration from JSON config file
            IClientConfiguration settings = Settings.LoadConfig(task, status, null, null);
            // The monitored list is seeded only when at least one tag is configured; with none the
            // task gets no entry, so OnDemandTag's TryGetValue fails for it and its subscription
            // is never reshaped.
            if (settings.tagsConfig.Any())
            {
                opcuacli_monitoredItemsList[task.id] = settings.tagsConfig.Select(x => x.name).ToList();
            }

            // Start UA client.
            Client opcuacli = new Client(settings, tags, status, config, store);
            // These delegates route tag values, task status codes, status flags and offline state
            // from the Client back to the driver base's methods for this task.
            opcuacli.SetTag = (TagData data) => { SetTag(data); };
            // InitializeTag does a blocking full read through AutoRead and publishes the results
            // through ProcessReadResult.
            opcuacli.InitializeTag = () => { ProcessReadResult(opcuacli, AutoRead(opcuacli)); };
            opcuacli.SetTaskStatusCode = (byte state, string msg) => { SetTaskStatusCode(task, state, msg); };
            opcuacli.SetStatus = (bool state) => { SetTaskStatus(task, state); };
            opcuacli.SetDeviceOffline = () => { SetDeviceOffline(task); };

            // Connect to UA server.
            ConnectSelection(opcuacli, settings, task);

            // Replace existing client.
            if (opcuacli_list.ContainsKey(task.id))
            {
                // Overwrites any client left from an earlier start of the same task id; both
                // branches leave exactly one entry for the task.
                opcuacli_list[task.id] = opcuacli;
            }
            else
            {
                opcuacli_list.TryAdd(task.id, opcuacli);
            }

            // Add task id to connection status list
            if (opcuacli_prevConnStat.ContainsKey(task.id))
            {
                // Both branches reset the stored status for this task to Disconnected.
                opcuacli_prevConnStat[task.id] = ServerConnectionStatus.Disconnected;
            }
            else
            {
                opcuacli_prevConnStat.TryAdd(task.id, ServerConnectionStatus.Disconnected);
            }

            // Start IO builder
            if (opcuacli.GetConnectionStatus() == ServerConnectionStatus.Connected)
            {
                // Update browsed nodeids after connected
                IClientConfiguration newSetting = Settings.LoadConfig(task, status, opcuacli.getNamespaces(), null);
                // A null result keeps the settings the client was built with.
                if (newSetting != null)
                {
                    opcuacli.UpdateSetting(newSetting);
                }

                // The subscription is created before monitored items are added to it; IOBuilder's
                // periodic reads are set up whether or not subscription is enabled.
                if (task.subscription)
                {
                    opcuacli.CreateSubscription(); 
                    opcuacli.AddMonitoredItems();
                }
                // IOBuilder runs only for a client that is connected at this point; a task that
                // fails to connect gets no browse, read, on-demand or write loops here.
                IOBuilder(opcuacli, task, token);
            }

            // Returns true only if the client is connected after setup, which is how the base
            // learns whether the task started.
            return opcuacli.GetConnectionStatus() == ServerConnectionStatus.Connected;
        }

        void Application_MissingApplicationCertificate(object sender, CreateCertificateEventArgs e)
        {
            // Subscribed in ConnectSelection; the body does nothing for either value of Silent.
            if (e.Silent) { }
        }

        /// <summary>
        /// Stops all devices and releases resources.
        /// </summary>
        protected override void StopDevices()
        {
            // With no clients stored, neither the log line nor the loop runs.
            if (opcuacli_list.Any())
            {
                status.LogInformation($"Stopping OPC UA client(s)...");
                foreach (KeyValuePair<string, Client> dev in opcuacli_list)
                {
                    // Subscription cleanup is attempted only for connected clients; every client
                    // is then disconnected and shut down whatever its status.
                    if (dev.Value.GetConnectionStatus() == ServerConnectionStatus.Connected)
                    {
                        // Cleanup subscription if present
                        if (dev.Value.m_subscription != null)
                        {
                            // Monitored items are deleted before the subscription itself, and only
                            // when there are any.
                            if (dev.Value.m_subscription.MonitoredItems.Length > 0)
                            {
                                dev.Value.DeleteMonitoredItems();
                            }
                            dev.Value.DeleteSubscription();
                            // UpdateMonitorItems checks this field for null, so clearing it keeps
                            // that method away from the deleted subscription.
                            dev.Value.m_subscription = null;
                        }
                    }
                    dev.Value.Disconnect();
                    dev.Value.Shutdown();
                }
                // All entries are removed after shutdown.
                opcuacli_list.Clear();
            }
        }

        private void ConnectSelection(Client opcuacli, IClientConfiguration settings, OpcUaConfigTask task)
        {
            // A configured application certificate turns off automatic certificate creation on the
            // shared instance; with no path, the instance is allowed to create one.
            string certPath = ResolveCertPath(task.appCert);
            ApplicationInstanceBase.Default.AutoCreateCertificate = string.IsNullOrWhiteSpace(certPath);
            ApplicationInstanceBase.Default.MissingApplicationCertificate += Application_MissingApplicationCertificate;
            if (!string.IsNullOrWhiteSpace(certPath))
            {
                opcuacli.SetApplicationCertificate(certPath);
            }

            string userCertPath = ResolveCertPath(task.userCert);
            // User identity is chosen in priority order: a user certificate path first, then a
            // user name with a non-blank password, otherwise anonymous; a user name without a
            // password falls back to anonymous.
            if (!string.IsNullOrWhiteSpace(userCertPath))
            {
                opcuacli.SetUserCertificate(userCertPath);
            }
            else if (!string.IsNullOrWhiteSpace(settings.Connection.UserName) && !string.IsNullOrWhiteSpace(settings.Connection.Password))
            {
                opcuacli.SetUsername();
            }
            else
            {
                opcuacli.SetUserToAnonymous();
            }

            // The task's security mode string is mapped before connecting; an unrecognised value
            // connects with no security.
            opcuacli.Connect(ParseSecurityMode(task.securityMode));
        }

        private static Client.SecurityMode ParseSecurityMode(string s)
        {
            // Matching trims and ignores case, and null becomes empty: " SignAndEncrypt " gives
            // SignAndEncrypt, while null, "" or "encrypt" fall through to None.
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "sign":
                    return Client.SecurityMode.Sign;
                case "signandencrypt":
                    return Client.SecurityMode.SignAndEncrypt;
                case "best":
                    return Client.SecurityMode.Best;
                default:
                    return Client.SecurityMode.None;
            }
        }

        private string ResolveCertPath(string path)
        {
            // Blank or null input returns null, which ConnectSelection treats as no certificate
            // configured.
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            // Absolute paths are returned unchanged.
            if (System.IO.Path.IsPathRooted(path))
            {
                return path;
            }
            // Relative paths resolve against the folder of the config file: with config at
            // cfg/app.json and path certs/client.der, the result is the full path of
            // cfg/certs/client.der.
            return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(cmdline.config)), path);
        }

        private async Task Browse(Client opcuacli, string rootId, string configId, CancellationToken token)
        {
            // Nothing is browsed if the client is not connected when this background task runs.
            if (opcuacli.GetConnectionStatus() == ServerConnectionStatus.Connected)
            {
                // Builds the name from the config id and task id: "plant" and "t1" give
                // "plant.t1.all.csv"; blank ids are left out, so two blank ids give "all.csv".
                string filename = (string.IsNullOrWhiteSpace(rootId) ? string.Empty : rootId + ".") + (string.IsNullOrWhiteSpace(configId) ? string.Empty : configId + ".") + "all.csv";
                string filePath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(cmdline.config)), filename);
                // An existing tag list is not regenerated; the browse runs only while the CSV is
                // absent.
                if (!File.Exists(filePath))
                {
                    status.LogInformation($"Start creating OPC UA server taglist file ({filePath})...");
                    // The CSV is first written into a Temp folder under the parent of the config
                    // folder and then moved into place, so the final path only receives a finished
                    // file.
                    string arc = Directory.GetParent(Path.GetDirectoryName(Path.GetFullPath(cmdline.config))).ToString() + @"\Temp";
                    // create temp file path
                    if (!Directory.Exists(arc))
                    {
                        Directory.CreateDirectory(arc);
                    }
                    string tempPath = Path.Combine(arc, filename);
                    // The header row matches CSV_DEFAULT_CONTENT, so the browsed file has the same
                    // columns as the tag template.
                    StreamWriter writer = File.CreateText(tempPath);
                    var header = "disable,name,description,address,type,default,scale";
                    writer.WriteLine(header);

                    // Set browse node
                    var root = new NodeId(Objects.ObjectsFolder);

                    // Default browse: Objects folder browse
                    opcuacli.Browse(root, writer, "");
                    // Closing flushes the writer before the file is moved.
                    writer.Close();

                    // Passing true overwrites any file already at the target path.
                    File.Move(tempPath, filePath, true);
                    status.LogInformation($"Successfully created OPC UA server taglist file ({filePath}).");

                    // Delete existing temp file.
                    if (File.Exists(tempPath))
                    {
                        // A leftover temp file is removed; a failure to delete it is logged, not
                        // thrown.
                        try
                        {
                            File.Delete(tempPath);
                        }
                        catch (IOException e)
                        {
                            status.LogException(e, $"Failed to delete OPC UA server taglist temporary file ({filename}).");
                        }
                    }

                    // Delete existing temp folder.
                    if (Directory.Exists(arc) && !Directory.EnumerateFileSystemEntries(arc).Any())
                    {
                        // The Temp folder is removed only when it is empty, so other entries in it
                        // are kept.
                        try
                        {
                            Directory.Delete(arc, false);
                        }
                        catch (IOException e)
                        {
                            status.LogException(e, $"Failed to delete OPC UA server taglist file ({filename}) temporary folder.");
                        }
                    }
                }
                // Short cancellable pause; a cancelled token makes the awaited delay throw.
                await Task.Delay(TimeSpan.FromMilliseconds(10), token);
            }
        }

        /// <summary>
        /// Handles pending on-demand requests from onchange_demandTags, whose values are JSON
        /// queries; once any requests are present, the queue is cleared at the end whether or not
        /// they named configured tags.
        /// </summary>
        private void OnDemandTag(Client opcuacli, OpcUaConfigTask device, ConcurrentDictionary<string, List<string>> opcuacli_monitoredItemsList, CancellationToken token)
        {
            // Process on demand tags
            if (onchange_demandTags != null && onchange_demandTags.Any())
            {
                // Collects names from every query; duplicates across queries are kept at this
                // stage.
                List<string> onDemandTagsList = new List<string>();
                // Iterates over a snapshot copy of the queue.
                foreach (var i in onchange_demandTags.ToList())
                {
                    if (!string.IsNullOrWhiteSpace(i.Value))
                    {
                        List<string> onDemandList = GetOnDemandTags(i.Value);
                        if (onDemandList.Any())
                        {
                            onDemandTagsList.AddRange(onDemandList);
                        }
                    }
                }

                if (onDemandTagsList.Any())
                {
                    var namelist = device.dataVal.Select(x => x.name).Distinct();
                    // Drops names not configured for this task, so an unknown name never reaches
                    // the subscription or the initial read.
                    var onDemandTagsListFiltered = onDemandTagsList.Where(x => namelist.Contains(x)).ToList();

                    // Update client subscription monitored items, for UA client, if there are new on demand tags, subscription needs updates
                    if (device.maxPoll > 0)
                    {
                        if (opcuacli_monitoredItemsList.TryGetValue(device.id, out var monitoredItemsList))
                        {
                            // Update monitored item if there are new tags
                            if (onDemandTagsListFiltered.Where(x => !monitoredItemsList.Contains(x)).Distinct().Count() > 0)
                            {
                                UpdateMonitorItems(opcuacli, device, opcuacli_monitoredItemsList, onDemandTagsListFiltered, token);
                            }
                            else
                            {
                                // Prioritise recently added tags
                                opcuacli_monitoredItemsList[device.id] = monitoredItemsList.Except(onDemandTagsListFiltered).ToList();
                                // Together with the line above, this moves re-requested names to
                                // the end: monitored [a,b,c] and request [a] give [b,c,a], so a
                                // becomes the last to be trimmed; Except also drops duplicates
                                // from the remaining names.
                                opcuacli_monitoredItemsList[device.id].AddRange(onDemandTagsListFiltered);
                            }
                        }
                    }

                    // While init is true and the client is connected, the requested tags are read
                    // once directly and published; init is then set to false, so later batches
                    // skip this read.
                    if (opcuacli.GetConnectionStatus() == ServerConnectionStatus.Connected && init)
                    {
                        List<OpcUaConfigData> cs = device.dataVal.Distinct().ToList();
                        List<OpcUaConfigData> initRequests = new List<OpcUaConfigData>();
                        cs.ForEach(t => { if (onDemandTagsListFiltered.Contains(t.name)) { initRequests.Add(t); } });
                        if (initRequests.Any())
                        {
                            List<NodeId> nodeids = new List<NodeId>();
                            IList<ReadValueId> readValueIds = new List<ReadValueId>();
                            List<DataValue> results = new List<DataValue>();
                            initRequests.ForEach(i => { nodeids.Add(NodeId.Parse(i.address)); });
                            // Attribute id 13 is the OPC UA Value attribute, the same attribute
                            // Write targets through Attributes.Value.
                            nodeids.ForEach(n => { readValueIds.Add(new ReadValueId() { AttributeId = 13, NodeId = n }); });
                            if (opcuacli.GetConnectionStatus() == ServerConnectionStatus.Connected)
                            {
                                // If the connection dropped between the two checks, results stays
                                // empty and ProcessReadResult publishes nothing.
                                results = opcuacli.Read(readValueIds);
                            }
                            // Passing initRequests makes ProcessReadResult pair the results with
                            // these tags in the order the ReadValueIds were built.
                            ProcessReadResult(opcuacli, results, initRequests);
                        }
                        init = false;
                    }
                }

                if (onchange_demandTags.Any())
                {
                    onchange_demandTags.Clear();
                }
            }
        }

        /// <summary>
        /// Synchronous full read used by the InitializeTag callback; it returns an empty list when
        /// disconnected, or after logging when the read throws.
        /// </summary>
        private List<DataValue> AutoRead(Client opcuacli)
        {
            List<DataValue> results = new List<DataValue>();
            try
            {
                if (opcuacli.GetConnectionStatus() == ServerConnectionStatus.Connected)
                {
                    results = opcuacli.Read(null); // Monitor all tags
                }
            }
            catch (Exception e)
            {
                status.LogException(e, $"Failed to perform OPC UA client read request.");
            }
            return results;
        }

        /// <summary>
        /// Async counterpart used by ProcessReadAsync, with the same empty-list result when
        /// disconnected or when the read fails.
        /// </summary>
        private async Task<List<DataValue>> AutoReadAsync(Client opcuacli)
        {
            List<DataValue> results = new List<DataValue>();
            try
            {
                if (opcuacli.GetConnectionStatus() == ServerConnectionStatus.Connected)
                {
                    results = await opcuacli.ReadAsync(null);
                }
            }
            catch (Exception e)
            {
                status.LogException(e, $"Failed to perform OPC UA client read request.");
            }
            return results;
        }

        private async Task ProcessReadAsync(Client opcuacli, OpcUaConfigTask device)
        {
            // While the circuit is open, reads are skipped until CIRCUIT_BREAKER_RECOVERY_MS has
            // passed since circuitOpenedAt; then a single probe read runs, and a failed probe
            // restarts the wait in UpdateCircuitBreaker.
            if (device.circuitOpen && DateTime.Now - device.circuitOpenedAt < TimeSpan.FromMilliseconds(CIRCUIT_BREAKER_RECOVERY_MS))
            {
                return;
            }

            List<DataValue> results = await AutoReadAsync(opcuacli);
            // A cycle counts as a success if at least one value has a status that is not bad; an
            // empty list, from disconnection or a failed read, counts as a failure.
            bool hadSuccess = results.Any(r => !r.StatusCode.IsBad());

            // Process results only without waiting for write operations
            ProcessReadResult(opcuacli, results);

            // The breaker is updated after publishing, so bad values from a failing cycle still
            // reach ProcessReadResult and are set to null.
            UpdateCircuitBreaker(device, hadSuccess);
        }

        /// <summary>
        /// Trace with threshold 3: failures 1 and 2 only raise consecutiveFailures; failure 3 opens
        /// the circuit and stamps circuitOpenedAt; a failed probe after the wait refreshes the
        /// stamp; any success closes the circuit and zeroes the count.
        /// </summary>
        private void UpdateCircuitBreaker(OpcUaConfigTask device, bool hadSuccess)
        {
            if (hadSuccess)
            {
                if (device.circuitOpen)
                {
                    device.circuitOpen = false;
                    status.LogSuccess($"Target {device.url} recovered, resuming normal polling.");
                }
                device.consecutiveFailures = 0;
                return;
            }

            device.consecutiveFailures++;
            // The !circuitOpen check limits the warning to one per opening; later failures take
            // the branch below.
            if (device.consecutiveFailures >= CIRCUIT_BREAKER_THRESHOLD && !device.circuitOpen)
            {
                device.circuitOpen = true;
                device.circuitOpenedAt = DateTime.Now;
                status.LogWarning($"Target {device.url} unreachable after {CIRCUIT_BREAKER_THRESHOLD} cycles. Polling suspended for {CIRCUIT_BREAKER_RECOVERY_MS / 1000}s.");
            }
            else if (device.circuitOpen)
            {
                device.circuitOpenedAt = DateTime.Now;
            }
        }

        /// <summary>
        /// Pairs dataValues with tags strictly by position, so dataValues[i] must belong to the
        /// i-th tag of the chosen list; a non-empty initRequests replaces the client's configured
        /// tags as that list.
        /// </summary>
        private void ProcessReadResult(Client opcuacli, IList<DataValue> dataValues, List<OpcUaConfigData> initRequests = null)
        {
            try
            {
                IClientConfiguration cs = opcuacli.GetSetting();
                List<OpcUaConfigData> list = new List<OpcUaConfigData>();
                if (initRequests != null && initRequests.Any())
                {
                    list = initRequests;
                }
                else if (cs != null)
                {
                    list = cs.tagsConfig.ToList();
                }

                // Nothing is published when either list is empty, as after a read on a
                // disconnected client.
                if (list.Any() && dataValues.Any())
                {
                    // i has to advance once per tag on every path, including skips and exceptions,
                    // or each later value would be published under the wrong tag name.
                    int i = 0;
                    List<string> badResults = new List<string>();
                    foreach (var dev in list)
                    {
                        try
                        {
                            Variant variant = dataValues[i].WrappedValue;
                            UnifiedAutomation.UaBase.StatusCode statusCode = dataValues[i].StatusCode;
                            // The source timestamp is converted to local time before it is
                            // attached to the tag.
                            DateTime sourceTiming = dataValues[i].SourceTimestamp.ToLocalTime();
                            // Bad values are collected and published as null after the loop.
                            if (statusCode.IsBad())
                            {
                                badResults.Add(dev.name);
                            }
                            else
                            {
                                // Matrices and empty arrays produce no tag update.
                                if (variant.IsMatrix || variant.ArrayLength == 0)
                                {
                                    // Skip 2D Arrays and len == 0 arrays, this should be handled by applications.
                                    i++;
                                    continue;
                                }

                                // ExtensionObject values also produce no tag update; for other
                                // arrays the cases below take element 0.
                                if (variant.DataType != BuiltInType.ExtensionObject)
                                {
                                    // Single dimension arrays. Only take the first element of the array.
                                    TagData newTag = null;
                                    switch (variant.DataType)
                                    {
                                        case BuiltInType.Boolean:
                                            // Booleans are published without scaling.
                                            bool b = variant.IsArray ? variant.ToBooleanArray()[0] : variant.ToBoolean();
                                            newTag = new TagData(dev.name, sourceTiming, b);
                                            break;
                                        case BuiltInType.SByte:
                                            sbyte sb = variant.IsArray ? variant.ToSByteArray()[0] : variant.ToSByte();
                                            // Numeric values are multiplied by the tag's scale and
                                            // cast back to the source type, truncating toward
                                            // zero: Int16 raw 15 with scale 0.5 gives 7.5, stored
                                            // as 7; with scale 2 it gives 30.
                                            sbyte sbScalary = (sbyte)(dev.scale * sb);
                                            newTag = new TagData(dev.name, sourceTiming, sbScalary);
                                            break;
                                        case BuiltInType.Byte:
                                            var bb = variant.IsArray ? variant.ToByteArray()[0] : variant.ToByte();
                                            byte byteScaled = (byte)(dev.scale * bb);
                                            newTag = new TagData(dev.name, sourceTiming, byteScaled);
                                            break;
                                        case BuiltInType.Int16:
                                            short s = variant.IsArray ? variant.ToInt16Array()[0] : variant.ToInt16();
                                            short sScaled = (short)(dev.scale * s);
                                            newTag = new TagData(dev.name, sourceTiming, sScaled);
                                            break;
                                        case BuiltInType.UInt16:
                                            ushort us = variant.IsArray ? variant.ToUInt16Array()[0] : variant.ToUInt16(); ;
                                            ushort ushortScaled = (ushort)(dev.scale * us);
                                            newTag = new TagData(dev.name, sourceTiming, ushortScaled);
                                            break;
                                        case BuiltInType.Int32:
                                        // Integer and Enumeration are read the same way as Int32.
                                        case BuiltInType.Integer:
                                        case BuiltInType.Enumeration:
                                            int i32 = variant.IsArray ? variant.ToInt32Array()[0] : variant.ToInt32();
                                            int i32Scaled = (int)(dev.scale * i32);
                                            newTag = new TagData(dev.name, sourceTiming, i32Scaled);
                                            break;
                                        case BuiltInType.UInt32:
                                        case BuiltInType.UInteger:
                                            uint uin32 = variant.IsArray ? variant.ToUInt32Array()[0] : variant.ToUInt32(); ;
                                            uint uin32Scaled = (uint)(dev.scale * uin32);
                                            newTag = new TagData(dev.name, sourceTiming, uin32Scaled);
                                            break;
                                        case BuiltInType.Float:
                                            float f = variant.IsArray ? variant.ToFloatArray()[0] : variant.ToFloat();
                                            float fScaled = (float)(dev.scale * f);
                                            newTag = new TagData(dev.name, sourceTiming, fScaled);
                                            break;
                                        case BuiltInType.Int64:
                                            long i64 = variant.IsArray ? variant.ToInt64Array()[0] : variant.ToInt64(); ;
                                            long i64Scaled = (long)(dev.scale * i64);
                                            newTag = new TagData(dev.name, sourceTiming, i64Scaled);
                                            break;
                                        case BuiltInType.UInt64:
                                        // Number is read through the UInt64 path.
                                        case BuiltInType.Number:
                                            ulong uint64 = variant.IsArray ? variant.ToUInt64Array()[0] : variant.ToUInt64(); ;
                                            ulong uint64Scaled = (ulong)(dev.scale * uint64);
                                            newTag = new TagData(dev.name, sourceTiming, uint64Scaled);
                                            break;
                                        case BuiltInType.Double:
                                            double db = variant.IsArray ? variant.ToDoubleArray()[0] : variant.ToDouble();
                                            double dbScaled = (double)(dev.scale * db);
                                            newTag = new TagData(dev.name, sourceTiming, dbScaled);
                                            break;
                                        case BuiltInType.String:
                                        case BuiltInType.Guid:
                                        case BuiltInType.ByteString:
                                        case BuiltInType.XmlElement:
                                        case BuiltInType.DateTime:
                                            // These types are published as text through ToString,
                                            // with no scaling.
                                            string str = variant.IsArray ? variant.ToStringArray()[0] : variant.ToString();
                                            newTag = new TagData(dev.name, sourceTiming, str);
                                            break;
                                        case BuiltInType.StatusCode:
                                            // Published as 0x followed by the 32-bit code in eight
                                            // upper-case hex digits; a code of 0 gives
                                            // "0x00000000".
                                            string statusCodeHex = string.Format("0x{0:X8}", variant.IsArray ? variant.ToStatusCodeArray()[0].Code : variant.ToStatusCode().Code);
                                            newTag = new TagData(dev.name, sourceTiming, statusCodeHex);
                                            break;
                                        case BuiltInType.QualifiedName:
                                            var qn = variant.IsArray ? (QualifiedName)variant.ToQualifiedNameArray()[0] : (QualifiedName)variant.ToQualifiedName();
                                            // Namespace index, then the quoted name: index 2 with
                                            // name Temp gives 2,"Temp".
                                            string qnname = string.Format("{0},\"{1}\"", qn.NamespaceIndex, qn.Name);
                                            newTag = new TagData(dev.name, sourceTiming, qnname);
                                            break;
                                        case BuiltInType.LocalizedText:
                                            var loc = variant.IsArray ? (LocalizedText)variant.ToLocalizedTextArray()[0] : (LocalizedText)variant.ToLocalizedText();
                                            // Locale and text are both quoted, for example
                                            // "en","Hi".
                                            string lt = string.Format("\"{0}\",\"{1}\"", loc.Locale, loc.Text);
                                            newTag = new TagData(dev.name, sourceTiming, lt);
                                            break;
                                        case BuiltInType.NodeId:
                                            string nodeIdName = variant.IsArray ? variant.ToNodeIdArray()[0].ToString() : variant.ToNodeId().ToString();
                                            newTag = new TagData(dev.name, sourceTiming, nodeIdName);
                                            break;
                                        case BuiltInType.ExpandedNodeId:
                                            ExpandedNodeId expendedNodeId = variant.IsArray ? variant.ToExpandedNodeIdArray()[0] : variant.ToExpandedNodeId();
                                            // The ExpandedNodeId is rebuilt as a plain NodeId from
                                            // its id type, identifier and namespace index, so any
                                            // namespace URI or server index it carries is not part
                                            // of the string.
                                            string tempExpNodeId = new NodeId(expendedNodeId.IdType, expendedNodeId.Identifier, expendedNodeId.NamespaceIndex).ToString();
                                            newTag = new TagData(dev.name, sourceTiming, tempExpNodeId);
                                            break;
                                    }

                                    // A type not handled above leaves newTag null, and nothing is
                                    // published for that tag.
                                    if (newTag != null)
                                    {
                                        // While init is true, the value is also stored in tags
                                        // directly before SetTag.
                                        if (init)
                                        {
                                            tags.Set(newTag);
                                        }
                                        SetTag(newTag);
                                    }
                                }
                            }
                            i++;
                        }
                        catch (Exception e)
                        {
                            // A failure for one tag is logged with its name and the index still
                            // advances, keeping later tags aligned.
                            i++;
                            status.LogException(e, $"Tag: {dev.name}. Failed to process OPC UA client read response.");
                        }
                    }

                    if (badResults.Any())
                    {
                        status.LogDebug("Failed to read tags due to bad status:\n" + String.Join(", ", badResults));
                        foreach (string bad in badResults)
                        {
                            // Each bad tag is published with a null value and the current local
                            // time in place of a source timestamp.
                            SetTag(new TagData(bad, DateTime.Now, null));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                status.LogException(e, $"Failed to process OPC UA client read response.");
            }
        }

        /// <summary>
        /// Builds one batch from the name-to-value map by visiting each configured tag whose name
        /// is a key; map names that match no configured tag are ignored.
        /// </summary>
        private void Write(Client opcuacli, OpcUaConfigTask device, Dictionary<string, object> name2value, CancellationToken token)
        {
            List<WriteValue> WriteVariables = new List<WriteValue>();
            foreach (var dev in device.dataVal.Where(x => { return name2value.ContainsKey(x.name); }))
            {
                // On cancellation the loop stops, and the values queued so far are still written
                // below.
                if (token.IsCancellationRequested)
                {
                    break;
                }
                else
                {
                    if (name2value.TryGetValue(dev.name, out var v))
                    {
                        BuiltInType builtInType = TranslateType(dev.type);
                        status.LogDebug($"Received write request for tag {dev.name} with value => {v}, address => {dev.address}");
                        // An unsupported type is only logged here; GetWriteValue then returns its
                        // default Variant for it.
                        if (builtInType == BuiltInType.Null)
                        {
                            status.LogDebug("Failed to write tag due to " + dev.type + " is not being a supported type format. Please change to:\n boolean/bool, int8, uint8, int16, uint16, int32, uint32, real32, int64, uint64,\u00A0string/str");
                        }
                        // The value is divided by the tag's scale, reversing the multiplication
                        // done in ProcessReadResult.
                        Variant writeValue = GetWriteValue(v, builtInType, dev.scale);
                        // Only non-null Variants are queued.
                        if (!writeValue.IsNull)
                        {
                            WriteVariables.Add(new WriteValue()
                            {
                                NodeId = NodeId.Parse(dev.address),
                                AttributeId = Attributes.Value,
                                Value = new DataValue() { WrappedValue = writeValue },
                                UserData = dev
                            });
                        }
                    }
                }
            }
            // All queued values go out in one Write call; an empty batch sends nothing.
            if (WriteVariables.Any())
            {
                ManualWrite(opcuacli, WriteVariables, token);
            }
        }

        private void ManualWrite(Client opcuacli, IList<WriteValue> WriteVariables, CancellationToken token)
        {
            try
            {
                // Any exception from the write is logged and not rethrown.
                opcuacli.Write(WriteVariables);
                Task.Delay(TimeSpan.FromMilliseconds(10), token);
            }
            catch (Exception e)
            {
                status.LogException(e, $"Failed to perform OPC UA client write request.");
            }
        }

        /// <summary>
        /// Rejects every untrusted certificate, does not persist that decision, and prints the
        /// certificate to the console.
        /// </summary>
        private static void Application_UntrustedCertificate(object sender, UntrustedCertificateEventArgs e)
        {
            Console.WriteLine("Certificate is not in the trust list and was rejected: {0}", e.Certificate);
            e.Accept = false;
            e.Persist = false;
        }

        /// <summary>
        /// Load in memory configuration for certificate checking.
        /// </summary>
        public static UaSchema.IConfiguration LoadInMemoryConfiguration()
        {
            // A new configuration object is built on each call; all four certificate stores are
            // directories under the common application data folder, and the client settings turn
            // on automatic reconnect with the watchdog and session timing below.
            ConfigurationInMemory configuration = new ConfigurationInMemory
            {
                ApplicationName = "TORDEVAN OPC UA Client",
                ApplicationType = UaSchema.ApplicationType.Client,
                ApplicationUri = "urn:Lanvilor:TordevanOpcUaClient",
                ProductName = "TORDEVAN OPC UA Client",
                ApplicationCertificate = new UaSchema.CertificateIdentifier()
                {
                    StorePath = PlatformUtils.CombinePath("%CommonApplicationData%", "unifiedautomation", "UaSdkNet", "pkiclient", "own"),
                    StoreType = "Directory",
                    SubjectName = "CN=ConsoleClient/O=UnifiedAutomation/DC=localhost"
                },
                CertificateCheckSettings = new UaSchema.CertificateCheckSettings()
                {
                    Default = new UaSchema.SingleCertificateCheckSettings()
                },
                TrustedCertificateStore = new UaSchema.CertificateStoreIdentifier()
                {
                    StorePath = PlatformUtils.CombinePath("%CommonApplicationData%", "UnifiedAutomation", "UaSdkNet", "pkiclient", "trusted"),
                    StoreType = "Directory"
                },
                IssuerCertificateStore = new UaSchema.CertificateStoreIdentifier()
                {
                    StoreType = "Directory",
                    StorePath = PlatformUtils.CombinePath("%CommonApplicationData%", "UnifiedAutomation", "UaSdkNet", "pkiclient", "issuers")
                },
                RejectedCertificatesStore = new UaSchema.CertificateStoreIdentifier()
                {
                    StoreType = "Directory",
                    StorePath = PlatformUtils.CombinePath("%CommonApplicationData%", "UnifiedAutomation", "UaSdkNet", "pkiclient", "rejected")
                },
                TraceSettings = new UaSchema.TraceSettings()
                {
                    MasterTraceEnabled = true,
                    DefaultTraceLevel = UaSchema.TraceLevel.Info,
                    TraceFile = PlatformUtils.CombinePath("%CommonApplicationData%", "UnifiedAutomation", "logs", "UaSdkNet", "ConsoleClient.txt"),
                    ModuleSettings = new UaSchema.ModuleTraceSettings[]
                    {
                        new UaSchema.ModuleTraceSettings()
                        {
                            ModuleName = "UnifiedAutomation.Stack"
                        }
                    }
                },
                ClientSettings = new UaSchema.ClientSettings()
                {
                    AutomaticReconnect = true,
                    WatchdogCycleTime = 5000,
                    WatchdogTimeout = 10000,
                    SessionTimeout = 30000
                }
            };
            return configuration;
        }

        /// <summary>
        /// Translate PLC type to UA BuiltInType.
        /// </summary>
        public static BuiltInType TranslateType(string type)
        {
            // Comparison ignores case, so "Real32" and "REAL32" both map to Float; any name not
            // listed returns Null.
            switch (type.ToLower())
            {
                case "boolean":
                case "bool":
                    return BuiltInType.Boolean;
                case "int8":
                    return BuiltInType.SByte;
                case "uint8":
                    return BuiltInType.Byte;
                case "int16":
                    return BuiltInType.Int16;
                case "uint16":
                    return BuiltInType.UInt16;
                case "int32":
                    return BuiltInType.Int32;
                case "uint32":
                    return BuiltInType.UInt32;
                case "real32":
                    return BuiltInType.Float;
                case "int64":
                    return BuiltInType.Int64;
                case "uint64":
                    return BuiltInType.UInt64;
                case "real64":
                    return BuiltInType.Double;
                case "string":
                case "str":
                    return BuiltInType.String;
                default:
                    return BuiltInType.Null;
            }
        }

        /// <summary>
        /// Gets the write value allocation.
        /// </summary>
        public static Variant GetWriteValue(object source, BuiltInType targetType, double scale)
        {
            // Starts as a default Variant, which is returned unchanged for any type not handled
            // below.
            Variant value = new Variant();
            switch (targetType)
            {
                case BuiltInType.Boolean:
                    // Booleans are not scaled.
                    value = Convert.ToBoolean(source);
                    break;
                case BuiltInType.SByte:
                    sbyte s = Convert.ToSByte(source);
                    // Writes divide by scale and truncate: input 25 with scale 0.5 gives 50, and
                    // with scale 2 gives 12 from 12.5; a scale of 0 writes 0 instead of dividing.
                    value = (sbyte)((scale != 0) ? (s / scale) : 0);
                    break;
                case BuiltInType.Byte:
                    // Conversion to the target type happens before scaling, so the incoming value
                    // itself must fit the type: Byte input 300 throws OverflowException even with
                    // a scale of 2.
                    byte b = Convert.ToByte(source);
                    value = (byte)((scale != 0) ? (b / scale) : 0);
                    break;
                case BuiltInType.Int16:
                    short i = Convert.ToInt16(source);
                    value = (short)((scale != 0) ? (i / scale) : 0);
                    break;
                case BuiltInType.UInt16:
                    ushort u = Convert.ToUInt16(source);
                    value = (ushort)((scale != 0) ? (u / scale) : 0);
                    break;
                case BuiltInType.Int32:
                    int i32 = Convert.ToInt32(source);
                    value = (int)((scale != 0) ? (i32 / scale) : 0);
                    break;
                case BuiltInType.UInt32:
                    uint ui = Convert.ToUInt32(source);
                    value = (uint)((scale != 0) ? (ui / scale) : 0);
                    break;
                case BuiltInType.Float:
                    float f;
                    // Float input is parsed from its string form; text that does not parse becomes
                    // 0 instead of throwing.
                    if (float.TryParse(source.ToString(), out float dev))
                    {
                        f = dev;
                    }
                    else
                    {
                        f = 0;
                    }
                    value = (float)((scale != 0) ? (f / scale) : 0);
                    break;
                case BuiltInType.Int64:
                    long l = Convert.ToInt64(source);
                    value = (long)((scale != 0) ? (l / scale) : 0);
                    break;
                case BuiltInType.UInt64:
                    ulong li = Convert.ToUInt64(source);
                    value = (ulong)((scale != 0) ? (li / scale) : 0);
                    break;
                case BuiltInType.Double:
                    double d = Convert.ToDouble(source);
                    value = (double)((scale != 0) ? (d / scale) : 0);
                    break;
                case BuiltInType.String:
                    // Strings go through Convert.ToString with no scaling.
                    value = Convert.ToString(source);
                    break;
            }
            return value;
        }

        /// <summary>
        /// Gets the tag names requested in an on-demand JSON query.
        /// </summary>
        private List<string> GetOnDemandTags(string query)
        {
            // Only the top-level keys of the JSON object are used and the values are ignored:
            // {"t1":1,"t2":null} gives [t1, t2]; a blank query or the JSON literal null gives an
            // empty list.
            Dictionary<string, object> p1 = new Dictionary<string, object>();
            if (!string.IsNullOrWhiteSpace(query))
            {
                p1 = JsonConvert.DeserializeObject<Dictionary<string, object>>(query);
            }
            List<string> list = new List<string>();
            if (p1 != null && p1.Any())
            {
                list = p1.Select(x => x.Key).ToList();
            }
            return list;
        }

        /// <summary>
        /// Rebuilds the task's subscription around a new on-demand batch: the existing monitored
        /// items are deleted, the name list is recomputed under the maxPoll cap, settings are
        /// reloaded for those names, and AddMonitoredItems runs at the end whether or not the list
        /// changed.
        /// </summary>
        private void UpdateMonitorItems(Client opcuacli, OpcUaConfigTask device, ConcurrentDictionary<string, List<string>> opcuacli_monitoredItemsList, List<string> onDemandTagsList, CancellationToken token)
        {
            if (opcuacli.GetConnectionStatus() == ServerConnectionStatus.Connected)
            {
                if (opcuacli.m_subscription != null)
                {
                    opcuacli.DeleteMonitoredItems();
                    Task.Delay(TimeSpan.FromMilliseconds(1), token);
                    if (opcuacli_monitoredItemsList.TryGetValue(device.id, out var monitoredItemsList))
                    {
                        if (monitoredItemsList.Any() && onDemandTagsList.Any())
                        {
                            int onDemandCount = onDemandTagsList.Count;
                            // When the batch is at least as large as the current list, the list is
                            // replaced by the first maxPoll requested names: maxPoll 3, current
                            // [a,b] and request [c,d,e,f] give [c,d,e].
                            if (onDemandCount >= monitoredItemsList.Count)
                            {
                                // New on demand tags must exceed/equal old ones, take the latest maxPoll only
                                var str = string.Join(",", monitoredItemsList);
                                status.LogDebug($"Stop Monitoring Items ({monitoredItemsList.Count}): {str}.");
                                monitoredItemsList.Clear();
                                monitoredItemsList.AddRange(onDemandTagsList.GetRange(0, Math.Min(device.maxPoll, onDemandCount)));
                            }
                            else
                            {
                                // Remove tags that need to be monitored
                                var str = string.Join(",", monitoredItemsList.GetRange(0, onDemandCount));
                                status.LogDebug($"Stop Monitoring Items ({onDemandCount}): {str}.");
                                // Otherwise requested names leave their old positions, the oldest
                                // names are trimmed from the front, and the batch is appended:
                                // maxPoll 5, current [a,b,c,d] and request [e,f] make 6, so one is
                                // trimmed, giving [b,c,d,e,f].
                                monitoredItemsList = monitoredItemsList.Except(onDemandTagsList).ToList();

                                // If existing + latest monitor tags exceed maxPoll, remove existing ones
                                int roughCount = monitoredItemsList.Count + onDemandCount;
                                int removeCount = 0;
                                if (roughCount > device.maxPoll)
                                {
                                    removeCount = roughCount - device.maxPoll;
                                }
                                // Math.Min keeps RemoveRange within the list's bounds when the
                                // computed surplus exceeds the names left.
                                monitoredItemsList.RemoveRange(0, Math.Min(removeCount, monitoredItemsList.Count));
                                monitoredItemsList.AddRange(onDemandTagsList);
                            }
                            // The else branch builds a new list, so it has to be stored back; the
                            // first branch changed the stored list in place.
                            opcuacli_monitoredItemsList[device.id] = monitoredItemsList;

                            // Update new subscription monitored items
                            IClientConfiguration newSetting = Settings.LoadConfig(device, status, opcuacli.getNamespaces(), monitoredItemsList);
                            if (newSetting != null)
                            {
                                opcuacli.UpdateSetting(newSetting);
                            }
                        }
                    }
                    // Re-adds monitored items from the current settings after the deletion above.
                    opcuacli.AddMonitoredItems();
                }
            }
        }
    }
}
