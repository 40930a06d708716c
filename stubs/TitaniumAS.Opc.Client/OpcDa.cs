// Plain stand-in for TitaniumAS.Opc.Client (OPC DA over COM, Windows only, not served): the server is in memory, its
// items are the JSON file {"itemId": value, ...} named by the URL's path (opcda://localhost/<path>/items.json).
// Reads come from that file, writes go back into it; no COM, DCOM, quality or subscriptions.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TitaniumAS.Opc.Client.Common;

namespace TitaniumAS.Opc.Client.Common
{
    public struct HRESULT
    {
        public int Value;
        public HRESULT(int value) { Value = value; }
        public bool Failed => Value < 0;
        public bool Succeeded => Value >= 0;
        public static readonly HRESULT S_OK = new(0);
        public static readonly HRESULT E_UNKNOWNITEMID = new(unchecked((int)0xC0040007));
    }
}

namespace TitaniumAS.Opc.Client.Da
{
    public enum OpcDaDataSource { Cache = 1, Device = 2 }

    public class OpcDaServer
    {
        public Uri Uri { get; }
        public bool IsConnected { get; private set; }
        private readonly List<OpcDaGroup> groups = new();

        public OpcDaServer(Uri uri) { Uri = uri; }

        public void Connect()
        {
            if (!File.Exists(Uri.LocalPath)) throw new InvalidOperationException($"OPC DA server {Uri} not found");
            IsConnected = true;
        }

        public void Disconnect() { IsConnected = false; groups.Clear(); }

        public OpcDaGroup AddGroup(string name)
        {
            var group = new OpcDaGroup(this, name);
            groups.Add(group);
            return group;
        }

        // The item table, read afresh on every call so the tester can change it while the client runs
        // (while the file is being rewritten, the table last read)
        private JObject last = new();
        internal JObject Table()
        {
            lock (this)
            {
                try { return last = JObject.Parse(File.ReadAllText(Uri.LocalPath)); }
                catch (Exception e) when (e is IOException || e is JsonReaderException) { return (JObject)last.DeepClone(); }
            }
        }

        internal void Store(IEnumerable<(string id, object value)> values)
        {
            lock (this)
            {
                var table = Table();
                foreach (var (id, value) in values) table[id] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
                File.WriteAllText(Uri.LocalPath, table.ToString(Formatting.Indented));
            }
        }
    }

    public class OpcDaItemDefinition
    {
        public string ItemId { get; set; }
        public bool IsActive { get; set; }
    }

    public class OpcDaItem
    {
        public string ItemId { get; internal set; }
        public bool IsActive { get; internal set; }
    }

    public class OpcDaItemResult
    {
        public OpcDaItem Item { get; internal set; }
        public HRESULT Error { get; internal set; }
    }

    public class OpcDaItemValue
    {
        public OpcDaItem Item { get; internal set; }
        public object Value { get; internal set; }
        public DateTimeOffset Timestamp { get; internal set; }
        public HRESULT Error { get; internal set; }
    }

    public class OpcDaGroup
    {
        private readonly OpcDaServer server;
        private readonly List<OpcDaItem> items = new();
        public string Name { get; }
        public bool IsActive { get; set; }
        public IReadOnlyList<OpcDaItem> Items => items;

        internal OpcDaGroup(OpcDaServer server, string name) { this.server = server; Name = name; }

        public OpcDaItemResult[] AddItems(IList<OpcDaItemDefinition> definitions)
        {
            var table = server.Table();
            return definitions.Select(d =>
            {
                if (!table.ContainsKey(d.ItemId)) return new OpcDaItemResult { Error = HRESULT.E_UNKNOWNITEMID };
                var item = new OpcDaItem { ItemId = d.ItemId, IsActive = d.IsActive };
                items.Add(item);
                return new OpcDaItemResult { Item = item, Error = HRESULT.S_OK };
            }).ToArray();
        }

        public OpcDaItemValue[] Read(IReadOnlyList<OpcDaItem> items, OpcDaDataSource dataSource = OpcDaDataSource.Cache)
        {
            var table = server.Table();
            return items.Select(i => table.TryGetValue(i.ItemId, out var v)
                ? new OpcDaItemValue { Item = i, Value = v.ToObject<object>(), Timestamp = DateTimeOffset.Now, Error = HRESULT.S_OK }
                : new OpcDaItemValue { Item = i, Timestamp = DateTimeOffset.Now, Error = HRESULT.E_UNKNOWNITEMID }).ToArray();
        }

        public HRESULT[] Write(IReadOnlyList<OpcDaItem> items, IReadOnlyList<object> values)
        {
            var ok = items.Select(i => i != null && this.items.Contains(i)).ToArray();
            server.Store(items.Select((i, n) => (i?.ItemId, values[n])).Where((_, n) => ok[n]));
            return ok.Select(o => o ? HRESULT.S_OK : HRESULT.E_UNKNOWNITEMID).ToArray();
        }
    }
}

namespace TitaniumAS.Opc.Client.Da.Browsing
{
    public class OpcDaBrowseElement
    {
        public string Name { get; internal set; }
        public string ItemId { get; internal set; }
        public bool IsItem { get; internal set; }
        public bool HasChildren { get; internal set; }
    }

    public interface IOpcDaBrowser
    {
        OpcDaBrowseElement[] GetElements(string itemId);
    }

    // Flat address space: the root ("*" or empty) holds every item of the table as a leaf
    public class OpcDaBrowserAuto : IOpcDaBrowser
    {
        private readonly OpcDaServer server;
        public OpcDaBrowserAuto(OpcDaServer server) { this.server = server; }

        public OpcDaBrowseElement[] GetElements(string itemId) =>
            string.IsNullOrEmpty(itemId) || itemId == "*"
                ? server.Table().Properties().Select(p => new OpcDaBrowseElement { Name = p.Name, ItemId = p.Name, IsItem = true }).ToArray()
                : Array.Empty<OpcDaBrowseElement>();
    }
}
