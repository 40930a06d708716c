// Plain stand-in for UnifiedAutomation.UaServer (commercial OPC UA SDK, not served): a server manager holding an
// in-memory address space built by node managers, served to the stand-in client (UaClient.cs) over line-JSON on TCP:
// hello (user identity, namespace table), browse, read, write and data monitoring with pushed data changes.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using UnifiedAutomation.UaBase;

namespace UnifiedAutomation.UaServer
{
    public class RequestContext { }
    public class NodeAttributeHandle { public NodeId NodeId { get; internal set; } public object UserData { get; set; } }
    public class MonitoredItemHandle { public NodeAttributeHandle NodeHandle { get; internal set; } public uint MonitoredItemId { get; internal set; } }
    public class DataMonitoringResult { public StatusCode StatusCode { get; set; } }
    public delegate void DataChangeEventHandler(RequestContext context, MonitoredItemHandle itemHandle, DataValue value, bool doNotBlockThread);
    public class AnalogItemModel<T> { public UaBase.Range EURange { get; set; } }

    public class CreateObjectSettings
    {
        public NodeId ParentNodeId { get; set; }
        public NodeId ReferenceTypeId { get; set; }
        public NodeId RequestedNodeId { get; set; }
        public QualifiedName BrowseName { get; set; }
        public LocalizedText DisplayName { get; set; }
        public NodeId TypeDefinitionId { get; set; }
    }

    public class CreateVariableSettings : CreateObjectSettings
    {
        public bool ParentAsOwner { get; set; }
        public NodeId DataType { get; set; }
        public NodeId ModellingRuleId { get; set; }
        public int ValueRank { get; set; }
        public byte AccessLevel { get; set; }
    }

    internal class Node
    {
        public ObjectNode Info;
        public NodeClass Class;
        public NodeAttributeHandle Handle;
        public BaseNodeManager Owner;
        public DataValue Value = new();
        public List<NodeId> Children = new();
    }

    public class BaseNodeManager : IDisposable
    {
        public class MappedNode { public NodeMapping Mapping { get; set; } }
        public class NodeMapping { public object Instance { get; set; } }

        public ServerManager Server { get; }

        public BaseNodeManager(ServerManager server, params string[] namespaceUris)
        {
            Server = server;
            foreach (var uri in namespaceUris)
                AddNamespaceUri(uri);
            server.NodeManagers.Add(this);
        }

        public virtual void Startup() { }
        public virtual void Shutdown() { }
        public void Dispose() => Dispose(true);
        protected virtual void Dispose(bool disposing) { }
        public ushort AddNamespaceUri(string uri) => Server.AddNamespaceUri(uri);

        internal T AddNode<T>(T info, NodeClass nodeClass, NodeId parent) where T : ObjectNode
        {
            var node = new Node { Info = info, Class = nodeClass, Owner = this, Handle = new NodeAttributeHandle { NodeId = info.NodeId } };
            if (!Server.Nodes.TryAdd(info.NodeId, node))
                throw new InvalidOperationException("BadNodeIdExists: " + info.NodeId);
            if (parent != null)
                Server.Nodes[parent].Children.Add(info.NodeId);
            return info;
        }

        public ObjectNode CreateObject(RequestContext context, CreateObjectSettings settings) => AddNode(new ObjectNode
        {
            NodeId = settings.RequestedNodeId, BrowseName = settings.BrowseName, DisplayName = settings.DisplayName ?? new LocalizedText(settings.BrowseName.Name)
        }, NodeClass.Object, settings.ParentNodeId);

        public VariableNode CreateVariable(RequestContext context, CreateVariableSettings settings) => AddNode(new VariableNode
        {
            NodeId = settings.RequestedNodeId, BrowseName = settings.BrowseName, DisplayName = settings.DisplayName ?? new LocalizedText(settings.BrowseName.Name),
            DataType = settings.DataType, ValueRank = settings.ValueRank, AccessLevel = settings.AccessLevel
        }, NodeClass.Variable, settings.ParentNodeId);

        /// <summary>Hands reads, writes and monitoring of the node's value to this manager with the given user data.</summary>
        public void SetVariableConfiguration(NodeId nodeId, uint options, object userData) => Server.Nodes[nodeId].Handle.UserData = userData;

        protected virtual DataValue Read(RequestContext context, NodeAttributeHandle nodeHandle, string indexRange, QualifiedName dataEncoding)
        {
            var node = Server.Nodes[nodeHandle.NodeId];
            return node.Class != NodeClass.Variable ? new DataValue(0x80350000) : ApplyIndexRangeAndEncoding(nodeHandle, node.Value, indexRange, dataEncoding); // BadAttributeIdInvalid
        }

        protected virtual StatusCode? Write(RequestContext context, NodeAttributeHandle nodeHandle, string indexRange, DataValue value)
        {
            var node = Server.Nodes[nodeHandle.NodeId];
            if (node.Class != NodeClass.Variable)
                return 0x803B0000; // BadNotWritable
            node.Value = new DataValue { WrappedValue = value.WrappedValue, StatusCode = value.StatusCode, SourceTimestamp = DateTime.UtcNow, ServerTimestamp = DateTime.UtcNow };
            return 0u;
        }

        protected DataValue ApplyIndexRangeAndEncoding(NodeAttributeHandle nodeHandle, DataValue value, string indexRange, QualifiedName dataEncoding)
        {
            if (string.IsNullOrEmpty(indexRange))
                return value;
            return new DataValue { WrappedValue = new Variant(NumericRange.Parse(indexRange).Apply(value.Value)), StatusCode = value.StatusCode, SourceTimestamp = value.SourceTimestamp, ServerTimestamp = value.ServerTimestamp };
        }

        protected virtual DataMonitoringResult StartDataMonitoring(RequestContext context, MonitoredItemHandle itemHandle, MonitoredItemCreateRequest settings, DataChangeEventHandler callback)
        {
            callback(context, itemHandle, Read(context, itemHandle.NodeHandle, settings.ItemToMonitor.IndexRange, settings.ItemToMonitor.DataEncoding), false);
            return new DataMonitoringResult();
        }

        protected virtual DataMonitoringResult ModifyDataMonitoring(RequestContext context, MonitoredItemHandle itemHandle, MonitoredItemModifyRequest settings) => new();
        protected virtual StatusCode? StopDataMonitoring(RequestContext context, MonitoredItemHandle itemHandle) => 0u;
        protected virtual StatusCode? SetDataMonitoringMode(RequestContext context, MonitoredItemHandle itemHandle, MonitoringMode monitoringMode, MonitoringParameters parameters) => 0u;

        internal DataValue DoRead(RequestContext c, NodeAttributeHandle h, string range) => Read(c, h, range, null);
        internal StatusCode DoWrite(RequestContext c, NodeAttributeHandle h, DataValue v) => Write(c, h, null, v) ?? 0u;
        internal DataMonitoringResult DoStart(RequestContext c, MonitoredItemHandle h, MonitoredItemCreateRequest s, DataChangeEventHandler cb) => StartDataMonitoring(c, h, s, cb);
        internal void DoStop(RequestContext c, MonitoredItemHandle h) => StopDataMonitoring(c, h);
    }

    /// <summary>Holds namespace 0: the Objects folder.</summary>
    public class RootNodeManager : BaseNodeManager
    {
        internal RootNodeManager(ServerManager server) : base(server)
        {
            AddNode(new ObjectNode { NodeId = ObjectIds.ObjectsFolder, BrowseName = new QualifiedName("Objects"), DisplayName = new LocalizedText("Objects") }, NodeClass.Object, null);
        }
    }

    public class ServerManager
    {
        internal readonly ConcurrentDictionary<NodeId, Node> Nodes = new();
        internal readonly List<BaseNodeManager> NodeManagers = new();
        readonly List<string> namespaceUris = new() { "http://opcfoundation.org/UA/" };
        readonly ConcurrentDictionary<string, TcpListener> listeners = new();
        readonly ConcurrentDictionary<TcpClient, bool> sessions = new();
        int lastItemId;

        public ApplicationInstanceBase Application { get; private set; }
        public RequestContext DefaultRequestContext { get; } = new();
        public TypeManager TypeManager { get; } = new();

        /// <summary>Called once the Objects folder exists: the place to start the server's own node managers.</summary>
        protected virtual void OnRootNodeManagerStarted(RootNodeManager nodeManager) { }

        /// <summary>Accepts a user name logon when it returns true (anonymous logons are governed by the settings only).</summary>
        protected virtual bool ImpersonateUser(string userName, string password) => true;

        internal ushort AddNamespaceUri(string uri)
        {
            lock (namespaceUris)
            {
                if (!namespaceUris.Contains(uri))
                    namespaceUris.Add(uri);
                return (ushort)namespaceUris.IndexOf(uri);
            }
        }

        internal void Start(ApplicationInstanceBase application)
        {
            Application = application;
            AddNamespaceUri(application.ApplicationSettings.ApplicationUri);
            var root = new RootNodeManager(this);
            root.Startup();
            OnRootNodeManagerStarted(root);
            foreach (var url in application.ApplicationSettings.BaseAddresses)
            {
                var (host, port) = Wire.ParseUrl(url);
                var address = Dns.GetHostAddresses(host).OrderBy(a => a.AddressFamily != AddressFamily.InterNetwork).First();
                var listener = new TcpListener(address, port);
                listener.Start();
                listeners[url] = listener;
                application.Endpoints.Add(new EndpointDescription { EndpointUrl = url });
                _ = Task.Run(() => Accept(listener));
            }
        }

        internal bool IsListening(string url) => listeners.ContainsKey(url);

        public void Stop()
        {
            foreach (var l in listeners.Values)
                l.Stop();
            listeners.Clear();
            foreach (var c in sessions.Keys)
                c.Close();
            NodeManagers.ForEach(m => m.Shutdown());
            Application.Endpoints.Clear();
            Application.IsStarted = false;
            Application.Server = null;
        }

        public DataMonitoringResult ValidateDataMonitoringRequest(RequestContext context, NodeAttributeHandle nodeHandle, ReadValueId itemToMonitor, MonitoringParameters parameters, object filterResult)
            => new() { StatusCode = itemToMonitor != null && itemToMonitor.AttributeId != Attributes.Value ? 0x80350000u : 0u }; // BadAttributeIdInvalid

        async Task Accept(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            }
            catch (Exception) { } // listener stopped
        }

        void Serve(TcpClient client)
        {
            sessions[client] = true;
            var items = new Dictionary<uint, MonitoredItemHandle>();
            var context = new RequestContext();
            bool activated = false;
            try
            {
                using var stream = client.GetStream();
                using var reader = new StreamReader(stream);
                var writer = new StreamWriter(stream);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var request = JObject.Parse(line);
                    var op = (string)request["op"];
                    var reply = new JObject { ["id"] = request["id"] };
                    if (op == "hello")
                    {
                        var code = Activate(request);
                        activated = code.IsGood();
                        reply["s"] = code.Code;
                        reply["ns"] = new JArray(namespaceUris.ToArray());
                    }
                    else if (!activated)
                        reply["s"] = 0x80270000u; // BadSessionNotActivated
                    else
                    {
                        reply["s"] = 0u;
                        reply["r"] = new JArray(((JArray)request["r"]).Select(r => Handle(op, r, context, items, writer)));
                    }
                    Wire.Send(writer, reply);
                }
            }
            catch (Exception) { } // session closed
            finally
            {
                foreach (var item in items.Values)
                    Nodes[item.NodeHandle.NodeId].Owner.DoStop(context, item);
                sessions.TryRemove(client, out _);
                client.Close();
            }
        }

        StatusCode Activate(JObject hello)
        {
            var identity = Application.ApplicationSettings.ServerSettings.UserIdentity;
            var type = (string)hello["type"];
            if (type == "Anonymous" && identity.EnableAnonymous)
                return 0u;
            if (type == "UserName" && identity.EnableUserName && ImpersonateUser((string)hello["user"], (string)hello["password"]))
                return 0u;
            return 0x80210000u; // BadIdentityTokenRejected
        }

        JToken Handle(string op, JToken r, RequestContext context, Dictionary<uint, MonitoredItemHandle> items, StreamWriter writer)
        {
            if (op == "unmon")
            {
                if (items.Remove((uint)r, out var item))
                    Nodes[item.NodeHandle.NodeId].Owner.DoStop(context, item);
                return 0u;
            }
            if (!Nodes.TryGetValue(NodeId.Parse((string)r["n"]), out var node))
                return op == "read" ? Wire.Encode(new DataValue(0x80340000)) : 0x80340000u; // BadNodeIdUnknown
            switch (op)
            {
                case "browse":
                    return new JArray(node.Children.Select(c => Nodes[c]).Select(c => new JObject { ["n"] = c.Info.NodeId.ToString(), ["c"] = (int)c.Class, ["d"] = c.Info.DisplayName.Text }));
                case "read":
                    return Wire.Encode((uint)r["a"] != Attributes.Value ? new DataValue(0x80350000) : node.Owner.DoRead(context, node.Handle, (string)r["ir"]));
                case "write":
                    return (uint)r["a"] != Attributes.Value ? 0x80350000u : node.Owner.DoWrite(context, node.Handle, Wire.DecodeDataValue(r["v"])).Code;
                default: // mon
                    var clientHandle = (uint)r["h"];
                    var handle = new MonitoredItemHandle { NodeHandle = node.Handle, MonitoredItemId = (uint)Interlocked.Increment(ref lastItemId) };
                    var request = new MonitoredItemCreateRequest { ItemToMonitor = new ReadValueId { NodeId = node.Info.NodeId }, MonitoringMode = MonitoringMode.Reporting, RequestedParameters = new MonitoringParameters() };
                    var result = node.Owner.DoStart(context, handle, request, (c, h, value, b) => Wire.Send(writer, new JObject { ["op"] = "dc", ["h"] = clientHandle, ["v"] = Wire.Encode(value) }));
                    if (result.StatusCode.IsGood())
                        items[handle.MonitoredItemId] = handle;
                    return new JObject { ["s"] = result.StatusCode.Code, ["id"] = handle.MonitoredItemId };
            }
        }
    }
}
