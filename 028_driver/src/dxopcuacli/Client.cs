/*
 * Wraps an OPC UA client session for a driver: it connects with endless retry, sets the user
 * identity, browses the address space into comma-separated tag lines, reads and writes values, and
 * subscribes to data changes that are scaled and passed on through the SetTag delegate. The
 * Session property creates one session on first use, and every operation shares it; Shutdown
 * disposes that session, and the next access builds a new one. SDK events for connection status
 * and data changes become calls to the host delegates (InitializeTag, SetTaskStatusCode,
 * SetStatus, SetDeviceOffline, SetTag), so those delegates must be assigned before connecting. The
 * usual order is identity or certificate setup, then Connect, then CreateSubscription and
 * AddMonitoredItems. The configured ReadVariableIds and tagsConfig lists are matched by position.
 * Most operations log errors through the status object and swallow them, returning an empty result
 * or a ClientState.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

using UnifiedAutomation.UaBase;
using UnifiedAutomation.UaClient;

namespace dxopcuacli
{
    public class Client
    {
        /// <summary>
        /// Numbered from 0 upward, so Connected is 4 and Shutdown is 9; the methods here only ever
        /// return Disconnected, Connected or Shutdown.
        /// </summary>
        public enum ClientState : int
        {
            Disconnected = 0,
            StartDiscovery,
            GetEndpointsDone,
            FindServersDone,
            Connected,
            BrowseDone,
            HistoryReadDone,
            HistoryReadEventsDone,
            AcknowledgeAlarms,
            Shutdown
        }

        /// <summary>
        /// Connect sends None to an unsecured selection; Sign, SignAndEncrypt and Best all end up
        /// with the best available endpoint.
        /// </summary>
        public enum SecurityMode : int
        {
            None = 0,
            Sign,
            SignAndEncrypt,
            Best
        }


        /// <summary>
        /// Backing field for the Session property. Browse, Shutdown, GetConnectionStatus and
        /// OnDataChanged read it directly, so those calls never create a session as a side effect.
        /// </summary>
        Session m_session;
        TORDEVAN.Tags tags;
        TORDEVAN.Status status;
        OpcUaConfig config;
        TORDEVAN.Store store;
        /// <summary>
        /// Created on first use of the DataTypeManager property and bound to whichever session
        /// exists at that moment.
        /// </summary>
        DataTypeManager m_dataTypeManager;

        /// <summary>
        /// Host callbacks fired from connection events and failed connect attempts. They are
        /// invoked without a null check, so all four must be assigned before Connect.
        /// </summary>
        public System.Action InitializeTag { get; set; }
        public System.Action<byte, string> SetTaskStatusCode { get; set; }
        public System.Action<bool> SetStatus { get; set; }
        public System.Action SetDeviceOffline { get; set; }
        /// <summary>
        /// Static, so every Client instance shares one continuation point. Browse drains it
        /// completely before recursing into children, so each nested call starts with it empty.
        /// </summary>
        private static byte[] m_continuationPoint = null;
        /// <summary>
        /// One lock shared by all instances; it serialises data-change handling and console output.
        /// </summary>
        private static readonly Object ConsoleLock = new Object();
        /// <summary>
        /// Null until CreateSubscription succeeds; DeleteSubscription and a failed create set it
        /// back to null.
        /// </summary>
        public Subscription m_subscription;

        /// <summary>
        /// Walks hierarchical references recursively from nodeToBrowse, descending into Object
        /// nodes and writing one line per Variable node to hFile. parentNode builds the
        /// display-name path used only for logging, such as " =&gt; Plant =&gt; Line1". Each
        /// recursive call has its own try, so an exception ends the walk only at that level and is
        /// logged.
        /// </summary>
        public void Browse(NodeId nodeToBrowse, StreamWriter hFile, string parentNode = "")
        {
            BrowseContext browseContext = new BrowseContext();
            browseContext.BrowseDirection = BrowseDirection.Forward;
            browseContext.ReferenceTypeId = ReferenceTypeIds.HierarchicalReferences;
            browseContext.IncludeSubtypes = true;
            // The server returns only Variables and Objects; methods and other node classes are
            // filtered out before the results arrive.
            browseContext.NodeClassMask = (uint)(NodeClass.Variable | NodeClass.Object);
            browseContext.ResultMask = (uint)(BrowseResultMask.DisplayName | BrowseResultMask.NodeClass);
            // Zero asks for no per-call limit; the server may still split the result, which the
            // continuation loop below collects.
            browseContext.MaxReferencesToReturn = 0;

            List<ReferenceDescription> references = null;

            try
            {
                if (m_session != null)
                {
                    references = m_session.Browse(nodeToBrowse, browseContext, null, out m_continuationPoint);
                    // BrowseNext updates the continuation point by ref, and the loop ends when the
                    // server returns a null or empty point.
                    while (m_continuationPoint != null && m_continuationPoint.Length > 0)
                    {
                        references.AddRange(m_session.BrowseNext(ref m_continuationPoint));
                    }
                }

                // The root call passes an empty path and is not logged.
                if (parentNode != "")
                {
                    status.LogDebug("Browsing" + parentNode);
                }

                for (int ii = 0; ii < references.Count; ii++)
                {
                    if (references[ii].NodeClass == NodeClass.Object)
                    {
                        var nodeid = new NodeId(references[ii].NodeId.IdType, references[ii].NodeId.Identifier, references[ii].NodeId.NamespaceIndex);
                        if (references[ii].NodeClass == NodeClass.Object)
                        {
                            // The child path appends this object's display name, so a nested
                            // object is logged under all of its ancestors.
                            Browse(nodeid, hFile, parentNode + " => " + references[ii].DisplayName.ToString());
                        }
                    }
                    else if (references[ii].NodeClass == NodeClass.Variable)
                    {
                        var nodeid = new NodeId(references[ii].NodeId.IdType, references[ii].NodeId.Identifier, references[ii].NodeId.NamespaceIndex);
                        // Each variable costs one extra Read round trip, made only to learn its
                        // data type.
                        var value = ReadAttribute(nodeid);
                        var name = references[ii].DisplayName.ToString();
                        // The name is passed by ref and may be rewritten into a valid tag name
                        // before it is written out.
                        TORDEVAN.Common.GetValidTagName(ref name);
                        var type = TranslateBuiltInType(value.WrappedValue.DataType);
                        // Seven comma-separated fields: a literal false, the tag name, an empty
                        // field, the node id text, the type name, then two empty fields. A Double
                        // variable named Temp gives "false,Temp,,<node id>,real64,,".
                        string output = string.Format("false,{0},,{1},{2},,", name, references[ii].NodeId.ToString(), type);
                        hFile.WriteLine(output);
                    }
                }
            }
            catch (Exception ex)
            {
                status.LogDebug("Browse failed with message {0}", new object[] { ex.Message });
            }
        }
        /// <summary>
        /// Prints each node id prefixed by its index, holding ConsoleLock so the lines cannot
        /// interleave with data-change handling.
        /// </summary>
        void PrintBrowseResults(List<ReferenceDescription> values)
        {
            lock (ConsoleLock)
            {
                for (int ii = 0; ii < values.Count; ii++)
                {
                    Console.WriteLine("{0}:" + values[ii].NodeId.ToString(), ii);
                }
            }
        }

        /// <summary>
        /// Maps an OPC UA built-in type to the tag type names used in the browse output; any type
        /// not listed, such as DateTime or String, falls to the default and becomes "string".
        /// </summary>
        public static string TranslateBuiltInType(BuiltInType type)
        {
            switch (type)
            {
                default: return "string";
                case BuiltInType.Boolean: return "boolean";
                case BuiltInType.SByte: return "int8";
                case BuiltInType.Byte: return "uint8";
                case BuiltInType.Int16: return "int16";
                case BuiltInType.UInt16: return "uint16";
                case BuiltInType.Int32: return "int32";
                case BuiltInType.UInt32: return "uint32";
                case BuiltInType.Float: return "real32";
                case BuiltInType.Int64: return "int64";
                case BuiltInType.UInt64: return "uint64";
                case BuiltInType.Double: return "real64";
            }
        }

        /// <summary>
        /// Stores the collaborators only; no session exists until some member touches the Session
        /// property.
        /// </summary>
        public Client(dxopcuacli.Configuration.IClientConfiguration settings, TORDEVAN.Tags _tags, TORDEVAN.Status _status, OpcUaConfig _config, TORDEVAN.Store _store)
        {
            Settings = settings;
            tags = _tags;
            status = _status;
            config = _config;
            store = _store;
            State = ClientState.Disconnected;
        }

        public ClientState Connect(SecurityMode mode)
        {
            return SimpleConnect(mode);
        }
        /// <summary>
        /// Retries without limit, sleeping 5 seconds between attempts, and returns only once
        /// Session.Connect succeeds, so the calling thread blocks while the server is unreachable.
        /// </summary>
        private ClientState SimpleConnect(SecurityMode mode)
        {
            ClientState result;
            while (true)
            {
                try
                {
                    // Set on every attempt. After this loop has returned, later connection drops
                    // are reported through OnConnectionStatusUpdate rather than here.
                    Session.AutomaticReconnect = true;

                    var selection = mode == SecurityMode.None
                        ? SecuritySelection.None
                        : SecuritySelection.BestAvailable;

                    // Sign and SignAndEncrypt do not pick a matching endpoint; they only log a
                    // warning and then use the same best-available selection as Best.
                    if (mode == SecurityMode.Sign || mode == SecurityMode.SignAndEncrypt)
                    {
                        status.LogWarning("Security mode '{0}' is not yet endpoint-selected; using best available.", new object[] { mode });
                    }

                    Session.Connect(Settings.Connection.DiscoveryUrl, selection);
                    // The watchdog is configured only after connecting; OnConnectionStatusUpdate
                    // treats a watchdog-timeout warning as online.
                    Session.WatchdogCycleTime = 5000;
                    Session.WatchdogTimeout = 5000;

                    try
                    {
                        // Copies the server's namespace table into the settings. A failure here is
                        // only logged, and the connection still counts as successful.
                        Settings.CurrentNamespaceTable = Session.NamespaceUris;
                    }
                    catch (Exception)
                    {
                        status.LogDebug("Mapping of nodes failed. Check the configuration.");
                    }

                    result = ClientState.Connected;
                    break;
                }
                catch (Exception ex)
                {
                    status.LogError("Connecting to {0} failed. Error: {1}.", new object[] { Settings.Connection.DiscoveryUrl, ex.Message });
                    // Reports the failure to the host as code 0 with the exception text, then
                    // waits for the next attempt.
                    SetTaskStatusCode(0, ex.Message);
                    SetStatus(false);
                    System.Threading.Thread.Sleep(5000);
                    continue;
                }
            }
            return result;
        }

        /// <summary>
        /// Goes through the Session property, so calling it before any connect first creates a
        /// session. On failure it logs and returns the stored State, which nothing shown changes
        /// after the constructor sets it to Disconnected.
        /// </summary>
        public ClientState Disconnect()
        {
            try
            {
                Session.Disconnect();
                status.LogInformation("Disconnected from {0}.", new object[] { Settings.Connection.DiscoveryUrl });
                return ClientState.Disconnected;
            }
            catch (Exception ex)
            {
                status.LogError("Disconnected from {0} failed. Error: {1}.", new object[] { Settings.Connection.DiscoveryUrl, ex.Message });
                return State;
            }
        }

        /// <summary>
        /// Switches the identity to user name and password taken from the settings. The identity
        /// lives on the same session Connect uses, so it applies to the next connection. Always
        /// returns Disconnected.
        /// </summary>
        public ClientState SetUsername()
        {
            if (Session.UserIdentity == null)
            {
                Session.UserIdentity = new UserIdentity();
            }

            Session.UserIdentity.IdentityType = UserIdentityType.UserName;
            Session.UserIdentity.UserName = Settings.Connection.UserName;
            Session.UserIdentity.Password = Settings.Connection.Password;

            return ClientState.Disconnected;
        }

        /// <summary>
        /// Builds a Certificate from the given string and sets it, together with a fixed
        /// application URI, on the session's application object. Always returns Disconnected.
        /// </summary>
        public ClientState SetApplicationCertificate(string certificate)
        {
            var Cert = new Certificate(certificate);
            Session.Application.ApplicationCertificate = Cert;
            Session.Application.ApplicationUri = "urn:localhost:Lanvilor:dxopcuacli";
            return ClientState.Disconnected;
        }

        /// <summary>
        /// Same pattern as SetUsername, but with a certificate identity; if no identity object
        /// exists yet, one is created so the assignments have a target.
        /// </summary>
        public ClientState SetUserCertificate(string certificate)
        {
            if (Session.UserIdentity == null)
            {
                Session.UserIdentity = new UserIdentity();
            }

            Session.UserIdentity.IdentityType = UserIdentityType.Certificate;
            Session.UserIdentity.Certificate = new Certificate(certificate);
            return ClientState.Disconnected;
        }

        /// <summary>
        /// Changes only the identity type; any user name, password or certificate set earlier stays
        /// on the object but is no longer the selected type.
        /// </summary>
        public ClientState SetUserToAnonymous()
        {
            if (Session.UserIdentity == null)
            {
                Session.UserIdentity = new UserIdentity();
            }

            Session.UserIdentity.IdentityType = UserIdentityType.Anonymous;
            return ClientState.Disconnected;
        }

        /// <summary>
        /// Ignores repeated notifications of an unchanged status and any update that arrives before
        /// an endpoint is known. Connected and the watchdog-timeout warning mark the device online.
        /// TransportReconnectWillBeAttempted is ignored, so a pending reconnect does not flag the
        /// device offline. Every other change marks it offline.
        /// </summary>
        private void OnConnectionStatusUpdate(Session sender, ServerConnectionStatusUpdateEventArgs e)
        {
            if (e.PreviousStatus != e.Status && sender.EndpointDescription != null)
            {
                if (e.Status == ServerConnectionStatus.Connected || e.Status == ServerConnectionStatus.ConnectionWarningWatchdogTimeout)
                {
                    status.LogSuccess(e.Status.ToString() + " to " + sender.EndpointDescription.EndpointUrl);
                    // Tags are initialised before the host is told the connection is up.
                    InitializeTag();
                    SetTaskStatusCode(1, "");
                    SetStatus(true);
                }
                else
                {
                    if (e.Status != ServerConnectionStatus.TransportReconnectWillBeAttempted)
                    {
                        var error = "Lost connection to " + sender.EndpointDescription.EndpointUrl;
                        status.LogError(error);
                        SetStatus(false);
                        SetTaskStatusCode(0, error);
                        SetDeviceOffline();
                    }
                }
            }
        }

        /// <summary>
        /// Replaced through UpdateSetting; Connect, Write and the configuration helpers read it at
        /// call time, so a new value applies to their next call.
        /// </summary>
        private dxopcuacli.Configuration.IClientConfiguration Settings { get; set; }
        private ClientState State { get; set; }

        /// <summary>
        /// Creates the session on first access and attaches OnConnectionStatusUpdate once to each
        /// session it creates. After Shutdown clears the field, the next access builds and hooks a
        /// fresh session.
        /// </summary>
        private Session Session
        {
            get
            {
                if (m_session == null)
                {
                    m_session = new UnifiedAutomation.UaClient.Session(ApplicationInstanceBase.Default);
                    // These options are set before any caller receives the session, so they are in
                    // place for the first connect.
                    m_session.UseDnsNameAndPortFromDiscoveryUrl = true;
                    m_session.AllowInsecureCredentials = false;
                    m_session.ConnectionStatusUpdate += OnConnectionStatusUpdate;
                }
                return m_session;
            }
        }

        /// <summary>
        /// Disconnects only if not already disconnected, then disposes the session and clears the
        /// field. Always returns Shutdown, even when no session existed.
        /// </summary>
        public ClientState Shutdown()
        {
            if (m_session != null)
            {
                if (m_session.ConnectionStatus != ServerConnectionStatus.Disconnected)
                {
                    m_session.Disconnect();
                }
                m_session.Dispose();
                m_session = null;
            }
            return ClientState.Shutdown;
        }

        /// <summary>
        /// Reads the field directly, so querying the status never creates a session; no session
        /// counts as Disconnected.
        /// </summary>
        public ServerConnectionStatus GetConnectionStatus()
        {
            if (m_session != null)
            {
                return m_session.ConnectionStatus;
            }
            return ServerConnectionStatus.Disconnected;
        }

        /// <summary>
        /// A null argument is ignored and the current settings are kept.
        /// </summary>
        public void UpdateSetting(dxopcuacli.Configuration.IClientConfiguration settings)
        {
            if (settings != null)
            {
                Settings = settings;
            }
        }

        public dxopcuacli.Configuration.IClientConfiguration GetSetting()
        {
            return Settings;
        }

        public NamespaceTable getNamespaces()
        {
            return Session.NamespaceUris;
        }

        /// <summary>
        /// Created on first access and bound to the session that exists at that moment.
        /// </summary>
        DataTypeManager DataTypeManager
        {
            get
            {
                if (m_dataTypeManager == null)
                {
                    m_dataTypeManager = new DataTypeManager(Session);
                }
                return m_dataTypeManager;
            }
        }

        /// <summary>
        /// Reads the given nodes, or every configured ReadVariableIds node when the list is null or
        /// empty. Any exception is logged, and an empty list is returned instead.
        /// </summary>
        public List<DataValue> Read(IList<ReadValueId> list = null)
        {
            var result = new List<DataValue>(); ;
            try
            {
                if (list != null && list.Any())
                {
                    result = Session.Read(list);
                }
                else
                {
                    var nodesToRead = NodesToReadFromConfiguration();
                    result = Session.Read(nodesToRead);
                }
            }
            catch (Exception ex)
            {
                status.LogError("Read failed with message {0}.", new object[] { ex.Message });
            }
            return result;
        }

        /// <summary>
        /// Uses the same selection rules as Read, but runs the blocking Session.Read on a
        /// thread-pool task so the caller can await it.
        /// </summary>
        public async Task<List<DataValue>> ReadAsync(IList<ReadValueId> list = null)
        {
            var results = new List<DataValue>(); ;
            try
            {
                var nodesToRead = (list != null && list.Any())
                    ? list
                    : NodesToReadFromConfiguration();
                results = await Task.Run(() => { return Session.Read(nodesToRead); });
            }
            catch (Exception ex)
            {
                status.LogError("Read failed with message {0}.", new object[] { ex.Message });
            }
            return results;
        }

        /// <summary>
        /// Reads the Value attribute of one node. If the read throws, or returns anything other
        /// than exactly one result, a new empty DataValue is returned.
        /// </summary>
        public DataValue ReadAttribute(NodeId nodeId)
        {
            var results = new List<DataValue>();
            var result = new DataValue();
            try
            {
                var nodes = new List<ReadValueId>();
                nodes.Add(new ReadValueId() { AttributeId = Attributes.Value, NodeId = nodeId });

                results = Session.Read(nodes);

                if (results.Any() && results.Count == 1)
                {
                    result = results.FirstOrDefault();
                }
            }
            catch (Exception ex)
            {
                status.LogError("Read failed with message {0}.", new object[] { ex.Message });
            }

            return result;
        }

        /// <summary>
        /// Writes the Value attribute of every entry, whatever AttributeId the caller set. Returns
        /// the per-item statuses from the server, or an empty list if the call throws.
        /// </summary>
        public IList<StatusCode> Write(IList<WriteValue> WriteVariables)
        {
            IList<StatusCode> result = new List<StatusCode>();
            try
            {
                List<WriteValue> lst = new List<WriteValue>();
                foreach (WriteValue val in WriteVariables)
                {
                    // If a configured read node has the same identifier, its namespace index
                    // replaces the caller's. A write to ns=0;s=Pump1 with ns=3;s=Pump1 configured
                    // is sent to ns=3;s=Pump1. With several matches the first in configuration
                    // order wins; with none, the caller's index stays.
                    var defaultNsIdx = val.NodeId.NamespaceIndex;
                    var found = Settings.ReadVariableIds.Where(x => x.Identifier.Equals(val.NodeId.Identifier));
                    if (found.Any() && found.Count() >= 1)
                    {
                        defaultNsIdx = found.FirstOrDefault().NamespaceIndex;
                    }

                    lst.Add(new WriteValue()
                    {
                        NodeId = new NodeId(val.NodeId.IdType, val.NodeId.Identifier, defaultNsIdx),
                        AttributeId = Attributes.Value,
                        Value = val.Value,
                    });
                }

                WriteVariables = lst;

                var nodes = WriteVariables;

                // Logged before the request is actually sent, so it appears even when the write
                // then throws.
                status.LogDebug("Command sent successfully.");

                result = Session.Write(nodes);

                status.LogDebug("Write command response received.");
            }
            catch (Exception ex)
            {
                status.LogError("Write failed with message {0}.", new object[] { ex.Message });
            }
            return result;
        }

        /// <summary>
        /// Builds one Value-attribute read per configured node id, in configuration order; an empty
        /// configuration gives an empty list.
        /// </summary>
        public IList<ReadValueId> NodesToReadFromConfiguration()
        {
            var nodeIdsToRead = Settings.ReadVariableIds;
            var nodes = new List<ReadValueId>();
            foreach (var nodeId in nodeIdsToRead)
            {
                nodes.Add(new ReadValueId() { AttributeId = Attributes.Value, NodeId = nodeId });
            }

            return nodes;
        }

        void PrintReadResults(IList<DataValue> values, IList<ReadValueId> nodes)
        {
            lock (ConsoleLock)
            {
                for (int ii = 0; ii < values.Count; ii++)
                {
                    _ = values[ii].WrappedValue.DataType;
                }
            }
        }

        /// <summary>
        /// Receives each decoded value, or a null for a bad-status sample, from OnDataChanged; it
        /// must be assigned before monitored items report data.
        /// </summary>
        public Action<TORDEVAN.TagData> SetTag { get; set; }

        /// <summary>
        /// Creates one subscription that publishes every 1000 ms; a second call only logs a
        /// warning. Both handlers are attached before Create is called. On failure the field is
        /// reset to null so a later call can try again. Always returns Connected.
        /// </summary>
        public ClientState CreateSubscription()
        {
            if (m_subscription == null)
            {
                try
                {
                    m_subscription = new Subscription(Session);
                    m_subscription.PublishingEnabled = true;
                    m_subscription.PublishingInterval = 1000;
                    m_subscription.DataChanged += OnDataChanged;
                    m_subscription.Recreated += OnSubRecreate;
                    m_subscription.Create();
                    status.LogInformation("Create subscription succeeded.");
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Create subscription failed with message.");
                    m_subscription = null;
                }
            }
            else
            {
                status.LogWarning("Aborted by client. Subscription already created.");
            }
            return ClientState.Connected;
        }

        void OnSubRecreate(Subscription subscription, SubscriptionRecreatedEventArgs e)
        {
            status.LogInformation("Subscription Recreated...");
        }

        /// <summary>
        /// Holds ConsoleLock, so batches are processed one at a time and this handler never touches
        /// BadStatusSubscriptionTag concurrently. Each change is matched to its tag through the
        /// monitored item's UserData.
        /// </summary>
        void OnDataChanged(Subscription subscription, DataChangedEventArgs e)
        {
            lock (ConsoleLock)
            {
                for (int ii = 0; ii < e.DataChanges.Count; ii++)
                {
                    // Once the session is not Connected, the rest of the batch is dropped, not
                    // just the current item.
                    if (m_session.ConnectionStatus != ServerConnectionStatus.Connected)
                    {
                        return;
                    }

                    var opcTag = e.DataChanges[ii].MonitoredItem.UserData as OpcUaConfigData;
                    List<string> monitoredTagList = new List<string>();
                    // Changes whose UserData is not an OpcUaConfigData are skipped without any tag
                    // update.
                    if (opcTag != null)
                    {
                        // A bad-status sample adds the tag to BadStatusSubscriptionTag and is
                        // passed on as a null value stamped with the current local time.
                        if (e.DataChanges[ii].Value.StatusCode.IsBad())
                        {
                            monitoredTagList.Add(opcTag.name);
                            BadStatusSubscriptionTag.Add(opcTag.name);
                            SetTag(new TORDEVAN.TagData(opcTag.name, DateTime.Now, null));
                        }
                        else
                        {
                            // A good sample for a tag previously marked bad clears the mark, and
                            // the recovery is logged further down.
                            if (BadStatusSubscriptionTag.Contains(opcTag.name))
                            {
                                monitoredTagList.Add(opcTag.name);
                                BadStatusSubscriptionTag.Remove(opcTag.name);
                            }

                            if (e.DataChanges[ii].MonitoredItem.UserData != null)
                            {
                                var val = e.DataChanges[ii].Value.WrappedValue;
                                // Array values are skipped: continue jumps past SetTag, so no
                                // update is sent for them.
                                if (val.IsArray) continue;

                                // The source timestamp, converted to local time, becomes the tag
                                // timestamp.
                                DateTime timestamp = e.DataChanges[ii].Value.SourceTimestamp.ToLocalTime();
                                DateTime timestampSvr = e.DataChanges[ii].Value.ServerTimestamp;
                                TORDEVAN.TagData data = null;

                                // Numeric values are scaled by the tag's scale factor and cast
                                // back to the original type, which drops the fraction. An Int16
                                // raw value of 255 with scale 0.1 gives 25.5 and is sent as 25.
                                // Any type not listed leaves data null, and SetTag is then called
                                // with null.
                                switch (val.DataType)
                                {
                                    case BuiltInType.Boolean:
                                        {
                                            var btData = val.ToBoolean();
                                            data = new TORDEVAN.TagData(opcTag.name, timestamp, btData);
                                        }; break;
                                    case BuiltInType.SByte:
                                        {
                                            sbyte ui = val.ToSByte();
                                            sbyte _ui = (sbyte)(opcTag.scale * ui);
                                            data = new TORDEVAN.TagData(opcTag.name, timestamp, _ui);
                                        }; break;
                                    case BuiltInType.Byte:
                                        {
                                            var _bt = val.ToByte();
                                            var _nbyte = (byte)(opcTag.scale * _bt);
                                            data = new TORDEVAN.TagData(opcTag.name, timestamp, _nbyte);
                                        }; break;
                                    case BuiltInType.Int16:
                                        {
                                            short rawValue = val.ToInt16();
                                            short scaledValue = (short)(opcTag.scale * (double)rawValue);
                                            data = new TORDEVAN.TagData(opcTag.name, timestamp, scaledValue);
                                        }; break;
                                    case BuiltInType.UInt16:
                                        {
                                            ushort rawValue = val.ToUInt16();
                                            ushort scaledValue = (ushort)(opcTag.scale * (double)rawValue);
                                            data = new TORDEVAN.TagData(opcTag.name, timestamp, scaledValue);
                                        }; break;
                                    // Integer and Enumeration values are read as 32-bit signed
                                    // numbers and scaled the same way as Int32.
                                    case BuiltInType.Int32:
                                    case BuiltInType.Integer:
                                    case BuiltInType.Enumeration:
                                        {
                                            int rawValue = val.ToInt32();
                                            int scaledValue = (int)(opcTag.scale * (double)rawValue);
                                            data = new TORDEVAN.TagData(opcTag.name, timestamp, scaledValue);
                                        }; break;
                                    case BuiltInType.UInt32:
                                    case BuiltInType.UInteger:
                                        {
                                            uint rawValue = val.ToUInt32();
                                            uint scaledValue = (uint)(opcTag.scale * (double)rawValue);
                                            data = new TORDEVAN.TagData(opcTag.name, timestamp, scaledValue);
                                        }; break;
                                    case BuiltInType.Float:
                                        {
                                            float rawValue = val.ToFloat();
                                            float scaledValue = (float)(opcTag.scale * (double)rawValue);
                                            data = new TORDEVAN.TagData(opcTag.name, timestamp, scaledValue);
                                        }; break;
                                    case BuiltInType.Int64:
                                        {
                                            long rawValue = val.ToInt64();
                                            long scaledValue = (long)(opcTag.scale * (double)rawValue);
                                            data = new TORDEVAN.TagData(opcTag.name, timestamp, scaledValue);
                                        }; break;
                                    // Number values are read as unsigned 64-bit numbers.
                                    case BuiltInType.UInt64:
                                    case BuiltInType.Number:
                                        {
                                            ulong rawValue = val.ToUInt64();
                                            ulong scaledValue = (ulong)(opcTag.scale * (double)rawValue);
                                            data = new TORDEVAN.TagData(opcTag.name, timestamp, scaledValue);
                                        }; break;
                                    case BuiltInType.Double:
                                        {
                                            double rawValue = val.ToDouble();
                                            double scaledValue = (double)(opcTag.scale * (double)rawValue);
                                            data = new TORDEVAN.TagData(opcTag.name, timestamp, scaledValue);
                                        }; break;


                                    // These types are passed on unscaled, in their string form.
                                    case BuiltInType.String:
                                    case BuiltInType.DateTime:
                                    case BuiltInType.Guid:
                                    case BuiltInType.ByteString:
                                    case BuiltInType.XmlElement:
                                        {
                                            var _str = val.ToString();
                                            data = new TORDEVAN.TagData(opcTag.name, timestamp, _str);
                                        }; break;
                                    case BuiltInType.StatusCode:
                                        {
                                            // Formatted as eight uppercase hex digits; a code of
                                            // 2147483648 becomes "0x80000000".
                                            var _str = string.Format("0x{0:X8}", val.ToStatusCode().Code);
                                            data = new TORDEVAN.TagData(opcTag.name, timestamp, _str);
                                        }; break;
                                    case BuiltInType.QualifiedName:
                                        {
                                            // The namespace index followed by the quoted name;
                                            // index 2 with name Speed gives 2,"Speed".
                                            var _str = string.Format("{0},\"{1}\"", val.ToQualifiedName().NamespaceIndex, val.ToQualifiedName().Name);
                                            data = new TORDEVAN.TagData(opcTag.name, timestamp, _str);
                                        }; break;
                                    case BuiltInType.LocalizedText:
                                        {
                                            // The quoted locale followed by the quoted text, for
                                            // example "en","Running".
                                            var _str = string.Format("\"{0}\",\"{1}\"", val.ToLocalizedText().Locale, val.ToLocalizedText().Text);
                                            data = new TORDEVAN.TagData(opcTag.name, timestamp, _str);
                                        }; break;
                                    case BuiltInType.NodeId:
                                        {
                                            var _str = val.ToNodeId().ToString();
                                            data = new TORDEVAN.TagData(opcTag.name, timestamp, _str);
                                        }; break;
                                    case BuiltInType.ExpandedNodeId:
                                        {
                                            var expandExNodeId = val.ToExpandedNodeId();
                                            // Only the id type, identifier and namespace index are
                                            // carried into a plain NodeId before formatting.
                                            var expandNodeId = new NodeId(expandExNodeId.IdType, expandExNodeId.Identifier, expandExNodeId.NamespaceIndex);
                                            var _str = expandNodeId.ToString();
                                            data = new TORDEVAN.TagData(opcTag.name, timestamp, _str);
                                        }; break;
                                }
                                SetTag(data);
                            }
                        }
                    }

                    //Log the list of monitored tag received
                    if (monitoredTagList.Any())
                    {
                        // The list is rebuilt for every change, so it holds at most the current
                        // tag, logged with its present Good or Bad state.
                        StringBuilder str = new StringBuilder();
                        foreach (var res in monitoredTagList)
                        {
                            str.Append(res + " status: " + (BadStatusSubscriptionTag.Contains(res) ? "Bad" : "Good"));
                            status.LogDebug("Monitoring: \n" + str.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Names of tags whose most recent sample had bad status; OnDataChanged is the only code
        /// that changes it, always under ConsoleLock.
        /// </summary>
        HashSet<string> BadStatusSubscriptionTag = new HashSet<string>();

        /// <summary>
        /// Deletes the server subscription and clears the field in finally, so even a failed delete
        /// leaves the client ready to create a new one. Always returns Connected.
        /// </summary>
        public ClientState DeleteSubscription()
        {
            if (m_subscription != null)
            {
                try
                {
                    m_subscription.Delete();
                    status.LogInformation("Delete Subscription succeeded.");
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Delete Subscription failed with message.");
                }
                finally
                {
                    m_subscription = null;
                }
            }
            else
            {
                status.LogWarning("Aborted by client. Subscription has not been created.");
            }
            return ClientState.Connected;
        }

        /// <summary>
        /// Creates the subscription first if none exists, then registers one item per configured
        /// node. The log pairs each item's name with the result at the same index.
        /// </summary>
        public ClientState AddMonitoredItems()
        {
            if (m_subscription == null) CreateSubscription();
            var monitoredItems = ItemsToMonitorFromConfiguration();

            try
            {
                if (monitoredItems.Any())
                {
                    var results = m_subscription.CreateMonitoredItems(monitoredItems);
                    status.LogInformation("Create Monitored Items succeeded.");
                    StringBuilder str = new StringBuilder();
                    for (int ii = 0; ii < monitoredItems.Count; ii++)
                    {
                        var monitor = monitoredItems[ii].UserData;
                        // Reads a property named exactly "name" by reflection; a null property
                        // value prints as an empty name.
                        var prop = monitor.GetType().GetProperty("name");
                        str.Append(prop.GetValue(monitor, null)?.ToString() + " status: " + results[ii] + " ");
                    }
                    status.LogDebug("Monitoring: \n" + str.ToString());
                }
                else
                {
                    status.LogWarning("Create Monitored Items failed: At least one monitored item must be specified. (Parameter 'monitoredItems').");
                }
            }
            catch (Exception ex)
            {
                status.LogError("Create Monitored Items failed: {0}", new object[] { ex.Message });
            }
            return ClientState.Connected;
        }

        static void PrintCreateMonitoredItemsResult(IList<MonitoredItem> monitoredItems, List<StatusCode> results)
        {
            lock (ConsoleLock)
            {
                for (int ii = 0; ii < results.Count; ii++)
                {
                    _ = StatusCode.IsBad(results[ii]);
                }
            }
        }

        /// <summary>
        /// Removes every item from the current subscription but keeps the subscription itself. With
        /// no subscription it does nothing, and with no items it only logs. Failures are logged at
        /// debug level.
        /// </summary>
        public ClientState DeleteMonitoredItems()
        {
            try
            {
                if (m_subscription != null)
                {
                    // The items are copied into a separate list, and that list is passed to the
                    // delete call.
                    var monitoredItems = new List<MonitoredItem>();
                    foreach (var monitor in m_subscription.MonitoredItems)
                    {
                        monitoredItems.Add(monitor);
                    }
                    if (monitoredItems.Any())
                    {
                        m_subscription.DeleteMonitoredItems(monitoredItems);
                        status.LogInformation("Stop Monitoring the above Items succeeded.");
                    }
                    else
                    {
                        status.LogDebug("Delete Monitored Items failed: At least one monitored item must be specified. (Parameter 'monitoredItems').");
                    }
                }
            }
            catch (Exception ex)
            {
                status.LogDebug("Delete Monitored Items failed: {0}.", new object[] { ex.Message });
            }
            return ClientState.Connected;
        }

        /// <summary>
        /// Builds one DataMonitoredItem per configured node id and attaches the tag config at the
        /// same position, so ReadVariableIds and tagsConfig must be in matching order. For example,
        /// the third node id gets tagsConfig element 2. If tagsConfig is shorter, UserData is null,
        /// and OnDataChanged skips that item's changes.
        /// </summary>
        private IList<MonitoredItem> ItemsToMonitorFromConfiguration()
        {
            // Create the MonitoredItems:
            IList<MonitoredItem> monitoredItems = new List<MonitoredItem>();
            var index = 0;
            foreach (var read in Settings.ReadVariableIds)
            {
                var monitoredItem = new DataMonitoredItem(read);

                monitoredItem.UserData = Settings.tagsConfig.ElementAtOrDefault(index);
                monitoredItems.Add(monitoredItem);

                index++;
            }

            return monitoredItems;
        }
    }
}
