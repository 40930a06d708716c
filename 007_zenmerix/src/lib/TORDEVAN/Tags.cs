using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TORDEVAN
{
    public class Tags
    {
        private Dictionary<string, Tag> tags;
        private bool mqttDefaultConnected = false;
        private bool opcDefaultConnected = false;
        private bool connectionStateChanged = false;
        private int mqttDefaultPort = 1883;
        private int opcDefaultPort = 3881;
        /// <summary>
        /// Tracks connection state of servers.
        /// </summary>
        private readonly Dictionary<string, bool> connectionState = new Dictionary<string, bool>();
        public bool AnyConnected => connectionState.Values.Any(e => e);

        /// <summary>
        /// Specifc to the server to use for connection. If not set, it defaults to localhost mqtt and opc
        /// </summary>
        public HashSet<string> PromptConnection { get; set; } = new HashSet<string>();

        /// <summary>
        /// Track if `default added` to avoid stacking up on re-connect
        /// </summary>
        public bool DefaultAdded { get; set; }

        /// <summary>
        /// Specifes which topic inbound to subscribe to.
        /// </summary>
        public HashSet<string> customTopicsToSubscribe { get; set; }
        public bool customTopicsOnly { get; set; }

        /// <summary>
        /// Invoked under the gate lock on every Connected callback, including reconnects. It is
        /// called without a null check, so it must be set before Connect.
        /// </summary>
        public Action processOnConnect { get; set; }

        /// <summary>
        /// Lookups are case-insensitive because keys are stored lowercased. Returns null for a
        /// blank server or before Connect.
        /// </summary>
        public Tag Item(string server)
        {
            if (string.IsNullOrWhiteSpace(server))
            {
                return null;
            }
            if (tags is not null && tags.TryGetValue(server.ToLower(), out var cTag))
            {
                return cTag;
            }

            return null;
        }   

        /// <summary>
        /// HashSet of servers for which a dropped Last Will has already been logged.
        /// </summary>
        private readonly HashSet<string> logLwtDropped = new HashSet<string>();
        private readonly object gate = new object();
        private HashSet<string> logFailedConnections = new HashSet<string>();

        /// <summary>
        /// Connect to MQTT and OPC servers and subscribe to topics
        /// </summary>
        /// <param name="option">Properties to setup connection.</param>
        /// <param name="status">Logger adapter for connection status.</param>
        /// <param name="cbData">Logic to process on tag data response.</param>
        /// <param name="token">Cancellation token for graceful thread stoppage.</param>
        /// <returns>True once the connections have been started; they are established asynchronously.</returns>
        /// <exception cref="System.InvalidOperationException"></exception>
        public bool Connect(ConnectorOptionEx option, Status status, OnChange cbData, CancellationToken token)
        {
            if (tags is not null)
            {
                throw new InvalidOperationException("Server already connected. Disconnect before reconnect.");
            }

            if (option is null)
            {
                throw new ArgumentNullException("Option is required.");
            }

            if (option.servers is null || !option.servers.Any())
            {
                throw new ArgumentNullException("option.servers", "Server setting is required.");
            }

            if (string.IsNullOrWhiteSpace(option.configFile))
            {
                throw new ArgumentNullException("option.configFile", "Config file path is required.");
            }

            // A non-null tags marks this instance as connected. The guard above rejects a second
            // Connect until Disconnect sets it back to null.
            tags = new Dictionary<string, Tag>();

            // Reset MQTT license session for new connections
            Tag.ResetLicenseSession();

            option.servers.ForEach(async server =>
            {
                try
                {
                    // EstablishConnection returns at its first await, so this loop does not wait
                    // for any connection. Results arrive through OnTagConnection.
                    EstablishConnection(server, option, status, cbData, new OnConnect(OnTagConnection));
                }
                catch (Exception ex)
                {
                    var logServer = $"server {server.url}:{server.port} project {server.project}";
                    status.LogException(ex, $"Failed to connect to {logServer}:\n{ex.Message}");
                }
            });

            // True only means the attempts were started.
            return true;

            // Log connection status. If connection failed, mark the flag to connect to default OPC and MQTT.
            // e: Connection state.
            // server: Server uri with port combined.
            void OnTagConnection(ConnectionState e, string server)
            {
                // After cancellation, callbacks change no state and start no fallback.
                if(token.IsCancellationRequested)            
                    return;
                var project = Item(server).ProjectName;
                var log = $"server {server} project {project}";
                Common.ReadServerSetting(server, out string serverMqtt, out int serverPort, 3881);

                // Handle sequential connections to local MQTT broker
                lock (gate)
                {
                    // Callbacks from several tags can arrive concurrently. gate also guards the
                    // adds in EstablishConnection and the clear in Disconnect.
                    if (e == ConnectionState.Connected)
                    {
                        // Check for default MQTT (1883)
                            if (server.Equals($"127.0.0.1:{mqttDefaultPort}"))
                            {
                                if (!mqttDefaultConnected)
                                {
                                    // Set only on a not-connected to connected transition.
                                    // ReintializeCheck reads and clears it, so repeated Connected
                                    // events for the same default report one change.
                                    connectionStateChanged = true;
                                }
                                mqttDefaultConnected = true;
                            }
                            // Check for default OPC (3881)
                            else if (server.Equals($"127.0.0.1:{opcDefaultPort}"))
                            {
                                if (!opcDefaultConnected)
                                {
                                    connectionStateChanged = true;
                                }
                                opcDefaultConnected = true;
                            }
                            // Check custom server connections
                            else
                            {
                                // Indexer read: the server must already be in connectionState,
                                // which EstablishConnection guarantees for keys built from the
                                // same server:port text.
                                if (!connectionState[server]) // Different from previous state
                                {
                                    connectionStateChanged = true;
                                }
                            }
                            // Always update the new connection state
                            connectionState[server] = true;
                            // Removing the server lets a later failure of it be logged again.
                            logFailedConnections.Remove(server);
                            status.LogSuccess($"Connected to {log}.");

                            // Log a dropped Last Will once per server
                            if (Item(server).connector.lwtDropped && !logLwtDropped.Contains(server))
                            {
                                status.LogInformation($"Last Will not accepted by {log} — connected without it (LWT dropped).");
                                logLwtDropped.Add(server);
                            }

                            // Call process for data request if required
                            processOnConnect();
                    }
                    else
                    {
                        connectionState[server] = false;
                        if (serverMqtt == "127.0.0.1")
                        {
                            if (serverPort == mqttDefaultPort)
                            {
                                mqttDefaultConnected = false;
                            }
                            else if (serverPort == opcDefaultPort)
                            {
                                opcDefaultConnected = false;
                            }
                        }

                        var all_fails = PromptConnection.Contains(server);
                        var any_success = connectionState.Values.Any(e => e);
                        // An error is logged when the server was given in PromptConnection or when
                        // nothing is connected at all. Otherwise a failure is silent while another
                        // server is up.
                        if (all_fails || !any_success)
                        {
                            // Log connection failed once
                            if (!logFailedConnections.Contains(server))
                            {
                                // Logged once until the server connects again.
                                status.LogError($"Failed to connect to {log}. {Item(server).connector.failedReason}");
                                logFailedConnections.Add(server);
                            }
                        }

                        // Only proceed connecting to default if all user defined connection fails.
                        if (!connectionState.Values.Any(e => e)
                            && !DefaultAdded
                            && !PromptConnection.Any())
                        {
                            DefaultAdded = true;

                            // MQTT default
                            if (!connectionState.ContainsKey($"127.0.0.1:{mqttDefaultPort}"))
                            {
                                // This runs while gate is held. EstablishConnection takes gate
                                // again on this same thread before its first await, and Monitor
                                // locks are re-entrant, so the call does not block. The
                                // ContainsKey check above keeps its Dictionary.Add from throwing
                                // for a default that is already configured.
                                EstablishConnection(new BaseConfigServer { url = "127.0.0.1", port = mqttDefaultPort }, option, status, cbData, new OnConnect(OnTagConnection));
                            }

                            // OPC default
                            if (!connectionState.ContainsKey($"127.0.0.1:{opcDefaultPort}"))
                            {
                                EstablishConnection(new BaseConfigServer { url = "127.0.0.1", port = opcDefaultPort }, option, status, cbData, new OnConnect(OnTagConnection));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// async void: the caller cannot await or catch it. It runs synchronously up to the first
        /// await, so the entries below are registered before it returns, and every exception is
        /// logged by the catch.
        /// </summary>
        private async void EstablishConnection(BaseConfigServer server, ConnectorOptionEx option, Status status, OnChange cbData, OnConnect tagOnConnectCb)
        {
            string logServer = $"server {server.url}:{server.port} project {server.project}";

            try
            {
                // Clone paremeter for Tag to route each to the MQTT.
                ConnectorOption connectorOption = new ConnectorOption(server, option.configFile)
                {
                    application = option.application,
                    allowDataBounceBack = option.allowDataBounceBack,
                    debugLog = option.debugLog,

                    willMsg = option.willMsg,
                    willTopic = option.willTopic,
                    customTopics = customTopicsToSubscribe,
                    customTopicsOnly = customTopicsOnly,
                    uniqueId = option.uniqueId,
                    configHash = option.configHash,
                    redundancyGuid = option.redundancyGuid,
                    fallbackAccount = option.fallbackAccount,
                    licenseFree = option.licenseFree
                };

                bool status1, status2;
                status1 = false;
                status2 = false;
                bool success = false;

                status?.LogTrace($"Connecting to {logServer}...");

                // Initialize the tag.
                Tag t = new Tag();
                lock (gate)
                {
                    // The entry must exist before t.Connect, because OnTagConnection calls
                    // Item(server) for this key. The key is lowercased to match Item. A duplicate
                    // server:port throws ArgumentException here, which the catch below logs.
                    tags.Add($"{connectorOption.server}:{connectorOption.port}".ToLower(), t);
                    connectionState.Add($"{connectorOption.server}:{connectorOption.port}", false); // not connected yet, init to false.
                }

                // Connect the tag objects.
                t.status = status;
                status1 = await t.Connect(connectorOption, cbData, tagOnConnectCb, null);

                if (status1)
                {
                    // The status manager is attached only when the tag itself connected.
                    status2 = status.Connect(t.connector);
                }

                success = status1 & status2;
                if (!status1)
                {
                    status.LogWarning("Failed to connect to tag manager.");
                }
                if (!status2)
                {
                    status.LogWarning("Failed to connect to status manager.");
                }
                if (!success)
                {
                    status.LogError($"Failed to connect to {logServer}.");
                    
                    // Disconnect is required to release allocated system resources.
                    if (status1)
                    {
                        // Only a tag that connected holds resources to release. It stays in tags
                        // and connectionState.
                        await t.Disconnect();
                        t = null;
                    }
                }
            }
            catch (Exception ex)
            {
                status.LogException(ex);
            }
        }

        /// <summary>
        /// Disconnect to MQTT and OPC servers.
        /// </summary>
        public void Disconnect()
        {
            var instances = tags?.ToList();
            if (instances is null)
            {
                return;
            }
            int i = 0;
            while (i < instances.Count)
            {
                var task = instances[i].Value.Disconnect();
                
                // Prevent deadlocking since it's awaiting for the completion.
                task.Wait();

                if (task.IsCompleted)
                {
                    i++;
                }
            }

            // Only tags and connectionState are reset. DefaultAdded, the default flags and the
            // log-once sets keep their values across a reconnect.
            lock (gate)
            {
                tags = null;
                connectionState.Clear();
            }
        }

        /// <summary>
        /// Check whether a default connection state changed since the last check.
        /// </summary>
        /// <returns></returns>
        public bool ReintializeCheck()
        {
            // Read-and-clear: returns true once per recorded change.
            if (connectionStateChanged)
            {
                connectionStateChanged = false;
                return true;
            }

            return false;
        }

        #region Wrapper for common methods. 

        /// <summary>
        /// Register user physical tags to target topic to receive data in good quality..
        /// </summary>
        /// <param name="tag">Physical tag path that is registered at a topic.</param>
        /// <param name="option">Topic to subscribe.</param>
        public void Register(string tag, OnChangeEnum option)
        {
            // Applied to every tag; a no-op before Connect or after Disconnect.
            tags?.ToList().ForEach(_ => { _.Value.Register(tag, option); });
        }

        /// <summary>
        /// Register user physical tags to target topic to receive data in good quality..
        /// </summary>
        /// <param name="tag">List of physical tag paths that is registered at a topic.</param>
        /// <param name="option">Topic to subscribe.</param>
        public void Register(List<string> tag, OnChangeEnum option)
        {
            tags?.ToList().ForEach(_ => { _.Value.Register(tag, option); });
        }

        /// <summary>
        /// Remove listed fqdns from registry.
        /// </summary>
        /// <param name="tag">FQDN to unregister.</param>
        public void Unregister(List<string> tag)
        {
            tags?.ToList().ForEach(_ => { _.Value.Unregister(tag); });
        }

        /// <summary>
        /// Remove listed fqdns from registry.
        /// </summary>
        public void UnregisterAll()
        {
            tags?.ToList().ForEach(_ => { _.Value.UnregisterAll(); });
        }

        /// <summary>
        /// Get a tag data from received dictionary.
        /// </summary>
        /// <param name="tag">Tag's path.</param>
        /// <param name="option">Tag's data request option.</param>
        public TagData Get(string tag, OnChangeEnum option = OnChangeEnum.Both, long delay = 0)
        {
            TagData result = null;
            // Returns the first non-null result in dictionary enumeration order.
            if (tags is not null && tags.Any())
            {
                foreach (var obj in tags)
                {
                    result = obj.Value.Get(tag, option, delay);
                    if (result is not null)
                    {
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Get tag data from received dictionary.
        /// </summary>
        /// <param name="tag">Tag path names.</param>
        /// <param name="option">Tag's data request option.</param>
        public List<TagData> Get(List<string> tagnames, OnChangeEnum option = OnChangeEnum.Both, long delay = 0)
        {
            var result = new List<TagData>();
            if (tags is not null && tags.Any())
            {
                foreach (var obj in tags)
                {
                    // Each following tag is asked only for names still missing. Example: for A, B,
                    // C, if the first tag returns A, the next is asked for B and C. Except also
                    // drops duplicate names.
                    var resultNames = result.Select(_ => _.Name);
                    var missingTags = tagnames.Except(resultNames);
                    if (!missingTags.Any())
                    {
                        break;
                    }

                    var data = obj.Value.Get(missingTags.ToList(), option, delay);
                    if (data.Any())
                    {
                        result.AddRange(data);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Send request to update data in MQTT and OPC. Data is treated as one batch.
        /// </summary>
        /// <param name="val">Object containing name that lead to it's target.</param>
        /// <param name="options">MqttOption on transmitting as OPC doesn't change.</param>
        public void Set(TagData val, SetOption options = null)
        {
            // Sent to every connected tag, not just one.
            tags?.ToList().ForEach(_ => {
                _.Value.Set(val, options);
            });
        }

        /// <summary>
        /// Send request to update data in MQTT and OPC. Data is treated as one batch.
        /// </summary>
        /// <param name="val">Object containing name that lead to it's target.</param>
        /// <param name="options">MqttOption on transmitting as OPC doesn't change.</param>
        public void Set(List<TagData> vals, SetOption options = null)
        {
            tags?.ToList().ForEach(_ => {
                _.Value.Set(vals, options);
            });
        }
        #endregion
    }
}
