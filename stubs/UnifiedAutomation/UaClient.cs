// Plain stand-in for UnifiedAutomation.UaClient (commercial OPC UA SDK, not served): a session that talks to the
// stand-in server (UaServer.cs) over line-JSON on TCP, with browse/read/write, subscriptions whose data changes are
// published every publishing interval, and automatic reconnect (monitored items are created again on the server).
using System.Collections.Concurrent;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using UnifiedAutomation.UaBase;

namespace UnifiedAutomation.UaClient
{
    public enum ServerConnectionStatus { Disconnected, Connecting, Connected, ConnectionWarningWatchdogTimeout, ConnectionErrorClientReconnect, TransportReconnectWillBeAttempted }
    public enum SecuritySelection { None, BestPerformance, BestAvailable }
    public enum UserIdentityType { Anonymous, UserName, Certificate }

    public class UserIdentity
    {
        public UserIdentityType IdentityType { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public Certificate Certificate { get; set; }
    }

    public class RequestSettings { }
    public class DataTypeManager { public DataTypeManager(Session session) { } }

    public class ServerConnectionStatusUpdateEventArgs : EventArgs
    {
        public ServerConnectionStatus PreviousStatus { get; init; }
        public ServerConnectionStatus Status { get; init; }
    }
    public delegate void ServerConnectionStatusUpdateEventHandler(Session sender, ServerConnectionStatusUpdateEventArgs e);

    public class Session : IDisposable
    {
        const int RequestTimeoutMs = 10000;
        TcpClient tcp;
        StreamWriter writer;
        string url;
        volatile bool closing;
        int lastRequestId, lastHandle;
        readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> pending = new();
        internal readonly List<Subscription> Subscriptions = new();

        public Session(ApplicationInstanceBase application) { Application = application; }
        public ApplicationInstanceBase Application { get; }
        public bool UseDnsNameAndPortFromDiscoveryUrl { get; set; }
        public bool AllowInsecureCredentials { get; set; }
        public bool AutomaticReconnect { get; set; }
        public int WatchdogCycleTime { get; set; } = 5000;
        public int WatchdogTimeout { get; set; } = 10000;
        public UserIdentity UserIdentity { get; set; }
        public EndpointDescription EndpointDescription { get; private set; }
        public NamespaceTable NamespaceUris { get; private set; }
        public ServerConnectionStatus ConnectionStatus { get; private set; }
        public event ServerConnectionStatusUpdateEventHandler ConnectionStatusUpdate;

        public void Connect(string discoveryUrl, SecuritySelection selection)
        {
            closing = false;
            url = discoveryUrl;
            Open();
            SetStatus(ServerConnectionStatus.Connected);
        }

        void Open()
        {
            var (host, port) = Wire.ParseUrl(url);
            var client = new TcpClient();
            try
            {
                client.Connect(host, port);
                tcp = client;
                writer = new StreamWriter(client.GetStream());
                _ = Task.Run(() => Receive(client));
                var identity = UserIdentity ?? new UserIdentity();
                var reply = Call("hello", new JObject { ["type"] = identity.IdentityType.ToString(), ["user"] = identity.UserName, ["password"] = identity.Password });
                NamespaceUris = new NamespaceTable();
                NamespaceUris.AddRange(reply["ns"].Values<string>());
                EndpointDescription = new EndpointDescription { EndpointUrl = url };
            }
            catch
            {
                tcp = null; // a failed open starts no reconnect of its own: the caller's or Reconnect's loop goes on
                client.Close();
                throw;
            }
        }

        void SetStatus(ServerConnectionStatus status)
        {
            var previous = ConnectionStatus;
            ConnectionStatus = status;
            ConnectionStatusUpdate?.Invoke(this, new ServerConnectionStatusUpdateEventArgs { PreviousStatus = previous, Status = status });
        }

        void Receive(TcpClient client)
        {
            try
            {
                using var reader = new StreamReader(client.GetStream());
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var message = JObject.Parse(line);
                    if ((string)message["op"] == "dc")
                    {
                        lock (Subscriptions)
                            Subscriptions.ForEach(s => s.Notify((uint)message["h"], Wire.DecodeDataValue(message["v"])));
                    }
                    else if (pending.TryRemove((int)message["id"], out var request))
                        request.TrySetResult(message);
                }
            }
            catch (Exception) { }
            if (client != tcp)
                return;
            foreach (var id in pending.Keys)
                if (pending.TryRemove(id, out var request))
                    request.TrySetException(new IOException("BadConnectionClosed"));
            if (closing)
                return;
            SetStatus(AutomaticReconnect ? ServerConnectionStatus.ConnectionErrorClientReconnect : ServerConnectionStatus.Disconnected);
            if (AutomaticReconnect)
                _ = Task.Run(Reconnect);
        }

        async Task Reconnect()
        {
            while (!closing)
            {
                await Task.Delay(Math.Max(1000, WatchdogCycleTime));
                try
                {
                    Open();
                }
                catch (Exception)
                {
                    continue;
                }
                SetStatus(ServerConnectionStatus.Connected);
                Subscription[] subscriptions;
                lock (Subscriptions)
                    subscriptions = Subscriptions.ToArray();
                foreach (var s in subscriptions)
                    s.Recreate();
                return;
            }
        }

        internal uint NextHandle() => (uint)Interlocked.Increment(ref lastHandle);

        internal JObject Call(string op, JObject message)
        {
            var id = Interlocked.Increment(ref lastRequestId);
            var request = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            pending[id] = request;
            message["id"] = id;
            message["op"] = op;
            Wire.Send(writer ?? throw new IOException("BadNotConnected"), message);
            if (!request.Task.Wait(RequestTimeoutMs))
            {
                pending.TryRemove(id, out _);
                throw new TimeoutException("BadTimeout");
            }
            var reply = request.Task.Result;
            StatusCode status = (uint)reply["s"];
            if (status.IsBad())
                throw new InvalidOperationException(op + " failed: " + status);
            return reply;
        }

        internal JArray CallEach(string op, IEnumerable<JToken> items) => (JArray)Call(op, new JObject { ["r"] = new JArray(items) })["r"];

        public List<DataValue> Read(IList<ReadValueId> nodesToRead) => CallEach("read",
            nodesToRead.Select(r => new JObject { ["n"] = r.NodeId.ToString(), ["a"] = r.AttributeId, ["ir"] = r.IndexRange })).Select(Wire.DecodeDataValue).ToList();

        public List<StatusCode> Write(IList<WriteValue> nodesToWrite) => CallEach("write",
            nodesToWrite.Select(w => new JObject { ["n"] = w.NodeId.ToString(), ["a"] = w.AttributeId, ["v"] = Wire.Encode(w.Value) })).Select(s => (StatusCode)(uint)s).ToList();

        public List<ReferenceDescription> Browse(NodeId nodeToBrowse, BrowseContext context, RequestSettings settings, out byte[] continuationPoint)
        {
            continuationPoint = null;
            var references = (JArray)CallEach("browse", new[] { new JObject { ["n"] = nodeToBrowse.ToString() } })[0];
            return references.Select(r => new ReferenceDescription
            {
                NodeId = new ExpandedNodeId(NodeId.Parse((string)r["n"])), NodeClass = (NodeClass)(int)r["c"], DisplayName = new LocalizedText((string)r["d"])
            }).Where(r => context.NodeClassMask == 0 || ((uint)r.NodeClass & context.NodeClassMask) != 0).ToList();
        }

        // the stand-in's Browse hands out every reference at once, so there is never a rest to fetch
        public List<ReferenceDescription> BrowseNext(ref byte[] continuationPoint)
        {
            continuationPoint = null;
            return new List<ReferenceDescription>();
        }

        public void Disconnect()
        {
            closing = true;
            tcp?.Close();
            ConnectionStatus = ServerConnectionStatus.Disconnected;
        }

        public void Dispose() => Disconnect();
    }

    public class MonitoredItem
    {
        public NodeId NodeId { get; }
        public object UserData { get; set; }
        internal uint ClientHandle, ServerId;
        public MonitoredItem(NodeId nodeId) { NodeId = nodeId; }
    }

    public class DataMonitoredItem : MonitoredItem
    {
        public DataMonitoredItem(NodeId nodeId) : base(nodeId) { }
    }

    public class DataChange
    {
        public MonitoredItem MonitoredItem { get; init; }
        public DataValue Value { get; init; }
    }

    public class DataChangedEventArgs : EventArgs { public List<DataChange> DataChanges { get; init; } }
    public class SubscriptionRecreatedEventArgs : EventArgs { }
    public delegate void DataChangedEventHandler(Subscription subscription, DataChangedEventArgs e);
    public delegate void SubscriptionRecreatedEventHandler(Subscription subscription, SubscriptionRecreatedEventArgs e);

    public class Subscription
    {
        readonly Session session;
        readonly List<MonitoredItem> items = new();
        readonly List<DataChange> queue = new();
        Timer timer;

        public Subscription(Session session) { this.session = session; }
        public bool PublishingEnabled { get; set; }
        public double PublishingInterval { get; set; } = 1000;
        public event DataChangedEventHandler DataChanged;
        public event SubscriptionRecreatedEventHandler Recreated;
        public MonitoredItem[] MonitoredItems { get { lock (items) return items.ToArray(); } }

        public void Create()
        {
            lock (session.Subscriptions)
                session.Subscriptions.Add(this);
            timer = new Timer(_ => Publish(), null, (int)PublishingInterval, (int)PublishingInterval);
        }

        public List<StatusCode> CreateMonitoredItems(IList<MonitoredItem> monitoredItems)
        {
            foreach (var item in monitoredItems)
                item.ClientHandle = session.NextHandle();
            lock (items)
                items.AddRange(monitoredItems);
            return Monitor(monitoredItems);
        }

        List<StatusCode> Monitor(IList<MonitoredItem> monitoredItems)
        {
            var results = session.CallEach("mon", monitoredItems.Select(i => new JObject { ["h"] = i.ClientHandle, ["n"] = i.NodeId.ToString() }));
            for (int i = 0; i < monitoredItems.Count; i++)
                monitoredItems[i].ServerId = results[i] is JObject r ? (uint)r["id"] : 0;
            return results.Select(r => (StatusCode)(uint)(r is JObject o ? o["s"] : r)).ToList();
        }

        public List<StatusCode> DeleteMonitoredItems(IList<MonitoredItem> monitoredItems)
        {
            lock (items)
                items.RemoveAll(monitoredItems.Contains);
            return session.CallEach("unmon", monitoredItems.Select(i => (JToken)i.ServerId)).Select(s => (StatusCode)(uint)s).ToList();
        }

        public void Delete()
        {
            if (MonitoredItems.Length > 0 && session.ConnectionStatus == ServerConnectionStatus.Connected)
                DeleteMonitoredItems(MonitoredItems);
            timer?.Dispose();
            lock (session.Subscriptions)
                session.Subscriptions.Remove(this);
        }

        internal void Notify(uint clientHandle, DataValue value)
        {
            var item = MonitoredItems.FirstOrDefault(i => i.ClientHandle == clientHandle);
            if (item != null)
                lock (queue)
                    queue.Add(new DataChange { MonitoredItem = item, Value = value });
        }

        void Publish()
        {
            List<DataChange> changes;
            lock (queue)
            {
                if (!PublishingEnabled || queue.Count == 0)
                    return;
                changes = new List<DataChange>(queue);
                queue.Clear();
            }
            DataChanged?.Invoke(this, new DataChangedEventArgs { DataChanges = changes });
        }

        internal void Recreate()
        {
            Monitor(MonitoredItems);
            Recreated?.Invoke(this, new SubscriptionRecreatedEventArgs());
        }
    }
}
