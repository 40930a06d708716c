// Plain stand-in for UnifiedAutomation.UaBase (commercial OPC UA SDK, not served): node ids, variants, data values,
// status codes, request types and the application instance that dxopcuasvr and dxopcuacli call, plus the line-JSON
// codec (Wire) of the stand-in's loopback transport. No security, certificates or SDK licensing.
using System.Globalization;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace UnifiedAutomation.UaBase
{
    public enum BuiltInType { Null, Boolean, SByte, Byte, Int16, UInt16, Int32, UInt32, Int64, UInt64, Float, Double, String, DateTime, Guid, ByteString, XmlElement, NodeId, ExpandedNodeId, StatusCode, QualifiedName, LocalizedText, ExtensionObject, DataValue, Variant, DiagnosticInfo, Number, Integer, UInteger, Enumeration }
    public enum IdType { Numeric, String, Guid, Opaque }
    [Flags] public enum NodeClass { Unspecified = 0, Object = 1, Variable = 2, Method = 4, ObjectType = 8, VariableType = 16, ReferenceType = 32, DataType = 64, View = 128 }
    [Flags] public enum BrowseResultMask { None = 0, ReferenceTypeId = 1, IsForward = 2, NodeClass = 4, BrowseName = 8, DisplayName = 16, TypeDefinition = 32 }
    public enum BrowseDirection { Forward, Inverse, Both }
    public enum MonitoringMode { Disabled, Sampling, Reporting }
    public enum DataChangeTrigger { Status, StatusValue, StatusValueTimestamp }

    public struct StatusCode
    {
        public uint Code;
        public StatusCode(uint code) { Code = code; }
        public StatusCode(Exception e) { Code = 0x80010000; }
        public static implicit operator StatusCode(uint code) => new StatusCode(code);
        public static bool operator ==(StatusCode a, StatusCode b) => a.Code == b.Code;
        public static bool operator !=(StatusCode a, StatusCode b) => a.Code != b.Code;
        public override bool Equals(object o) => o is StatusCode s && s.Code == Code;
        public override int GetHashCode() => (int)Code;
        public bool IsGood() => (Code & 0xC0000000) == 0;
        public bool IsBad() => (Code & 0x80000000) != 0;
        public static bool IsBad(StatusCode s) => s.IsBad();
        public StatusCode SetSemanticsChanged(bool on) => on ? Code | 0x4000 : Code & ~0x4000u;
        public string ToString(bool withCode) => (IsGood() ? "Good" : IsBad() ? "Bad" : "Uncertain") + (withCode ? $" (0x{Code:X8})" : "");
        public override string ToString() => ToString(true);
    }

    public class NodeId
    {
        public IdType IdType { get; }
        public object Identifier { get; }
        public ushort NamespaceIndex { get; }
        public NodeId(IdType idType, object identifier, ushort namespaceIndex) { IdType = idType; Identifier = identifier; NamespaceIndex = namespaceIndex; }
        public NodeId(uint id) : this(IdType.Numeric, id, 0) { }
        public NodeId(string id, ushort namespaceIndex) : this(IdType.String, id, namespaceIndex) { }

        public static NodeId Parse(string text)
        {
            ushort ns = 0;
            if (text.StartsWith("ns="))
            {
                int semi = text.IndexOf(';');
                ns = ushort.Parse(text[3..semi]);
                text = text[(semi + 1)..];
            }
            string id = text[2..];
            return text[..2] switch
            {
                "i=" => new NodeId(IdType.Numeric, uint.Parse(id), ns),
                "s=" => new NodeId(IdType.String, id, ns),
                "g=" => new NodeId(IdType.Guid, Guid.Parse(id), ns),
                "b=" => new NodeId(IdType.Opaque, Convert.FromBase64String(id), ns),
                _ => throw new FormatException("Invalid NodeId: " + text)
            };
        }

        string IdText => IdType switch { IdType.Numeric => "i=", IdType.String => "s=", IdType.Guid => "g=", _ => "b=" }
            + (Identifier is byte[] b ? Convert.ToBase64String(b) : Convert.ToString(Identifier, CultureInfo.InvariantCulture));
        public override string ToString() => (NamespaceIndex == 0 ? "" : $"ns={NamespaceIndex};") + IdText;
        public override bool Equals(object o) => o is NodeId n && n.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public class ExpandedNodeId : NodeId
    {
        public ExpandedNodeId(NodeId id) : base(id.IdType, id.Identifier, id.NamespaceIndex) { }
    }

    public class QualifiedName
    {
        public string Name { get; }
        public ushort NamespaceIndex { get; }
        public QualifiedName(string name, ushort namespaceIndex = 0) { Name = name; NamespaceIndex = namespaceIndex; }
        public static bool IsNull(QualifiedName q) => q == null || string.IsNullOrEmpty(q.Name);
    }

    public class LocalizedText
    {
        public string Locale { get; }
        public string Text { get; }
        public LocalizedText(string text, string locale = "") { Text = text; Locale = locale; }
        public override string ToString() => Text;
    }

    public static class Attributes { public const uint Value = 13; }
    public static class Objects { public const uint ObjectsFolder = 85; }
    public static class ObjectIds { public static readonly NodeId ObjectsFolder = new(85), ModellingRule_Mandatory = new(78); }
    public static class ObjectTypeIds { public static readonly NodeId FolderType = new(61); }
    public static class VariableTypeIds { public static readonly NodeId DataItemType = new(2365); }
    public static class ReferenceTypeIds { public static readonly NodeId HierarchicalReferences = new(33), Organizes = new(35), HasComponent = new(47); }
    public static class DataTypeIds
    {
        public static readonly NodeId Boolean = new(1), SByte = new(2), Byte = new(3), Int16 = new(4), UInt16 = new(5), Int32 = new(6),
            UInt32 = new(7), Int64 = new(8), UInt64 = new(9), Float = new(10), Double = new(11), String = new(12);
    }

    public class TypeManager { }
    public class NamespaceTable : List<string> { }

    public class TypeInfo
    {
        public BuiltInType BuiltInType { get; }
        public int ValueRank { get; }
        public TypeInfo(BuiltInType type, int valueRank) { BuiltInType = type; ValueRank = valueRank; }
        // The stand-in's data types are the built-in ones (ns=0, i=1..29).
        public TypeInfo(NodeId dataType, int valueRank, TypeManager types)
            : this(dataType.NamespaceIndex == 0 && dataType.Identifier is uint i && i <= 29 ? (BuiltInType)i : BuiltInType.Null, valueRank) { }
    }

    public struct Variant
    {
        static readonly Type[] Clr = { null, typeof(bool), typeof(sbyte), typeof(byte), typeof(short), typeof(ushort), typeof(int), typeof(uint),
            typeof(long), typeof(ulong), typeof(float), typeof(double), typeof(string), typeof(DateTime), typeof(Guid), typeof(byte[]) };
        internal static Type ClrType(BuiltInType t) => (int)t < Clr.Length ? Clr[(int)t] : null;

        public object Value { get; }
        public TypeInfo TypeInfo { get; }
        public Variant(object value, TypeInfo typeInfo) { Value = value; TypeInfo = typeInfo; }
        public Variant(object value) : this(value, Infer(value)) { }

        static TypeInfo Infer(object value)
        {
            if (value == null) return new TypeInfo(BuiltInType.Null, -1);
            var type = value.GetType();
            int scalar = Array.IndexOf(Clr, type), element = type.IsArray ? Array.IndexOf(Clr, type.GetElementType()) : -1;
            if (scalar > 0) return new TypeInfo((BuiltInType)scalar, -1);
            if (element > 0) return new TypeInfo((BuiltInType)element, 1);
            return new TypeInfo(value switch { StatusCode => BuiltInType.StatusCode, ExpandedNodeId => BuiltInType.ExpandedNodeId, NodeId => BuiltInType.NodeId,
                QualifiedName => BuiltInType.QualifiedName, LocalizedText => BuiltInType.LocalizedText, _ => BuiltInType.Null }, -1);
        }

        public BuiltInType DataType => TypeInfo?.BuiltInType ?? BuiltInType.Null;
        public bool IsNull => Value == null;
        public bool IsArray => TypeInfo?.ValueRank == 1;
        public bool IsMatrix => TypeInfo?.ValueRank > 1;
        public int ArrayLength => Value is Array a && IsArray ? a.Length : -1;

        public static implicit operator Variant(bool v) => new(v);
        public static implicit operator Variant(sbyte v) => new(v);
        public static implicit operator Variant(byte v) => new(v);
        public static implicit operator Variant(short v) => new(v);
        public static implicit operator Variant(ushort v) => new(v);
        public static implicit operator Variant(int v) => new(v);
        public static implicit operator Variant(uint v) => new(v);
        public static implicit operator Variant(long v) => new(v);
        public static implicit operator Variant(ulong v) => new(v);
        public static implicit operator Variant(float v) => new(v);
        public static implicit operator Variant(double v) => new(v);
        public static implicit operator Variant(string v) => new(v);

        static readonly IFormatProvider Inv = CultureInfo.InvariantCulture;
        public bool ToBoolean() => Convert.ToBoolean(Value, Inv);
        public sbyte ToSByte() => Convert.ToSByte(Value, Inv);
        public byte ToByte() => Convert.ToByte(Value, Inv);
        public short ToInt16() => Convert.ToInt16(Value, Inv);
        public ushort ToUInt16() => Convert.ToUInt16(Value, Inv);
        public int ToInt32() => Convert.ToInt32(Value, Inv);
        public uint ToUInt32() => Convert.ToUInt32(Value, Inv);
        public long ToInt64() => Convert.ToInt64(Value, Inv);
        public ulong ToUInt64() => Convert.ToUInt64(Value, Inv);
        public float ToFloat() => Convert.ToSingle(Value, Inv);
        public double ToDouble() => Convert.ToDouble(Value, Inv);
        public override string ToString() => Convert.ToString(Value, Inv);
        public StatusCode ToStatusCode() => (StatusCode)Value;
        public QualifiedName ToQualifiedName() => (QualifiedName)Value;
        public LocalizedText ToLocalizedText() => (LocalizedText)Value;
        public NodeId ToNodeId() => (NodeId)Value;
        public ExpandedNodeId ToExpandedNodeId() => (ExpandedNodeId)Value;
        public bool[] ToBooleanArray() => (bool[])Value;
        public sbyte[] ToSByteArray() => (sbyte[])Value;
        public byte[] ToByteArray() => (byte[])Value;
        public short[] ToInt16Array() => (short[])Value;
        public ushort[] ToUInt16Array() => (ushort[])Value;
        public int[] ToInt32Array() => (int[])Value;
        public uint[] ToUInt32Array() => (uint[])Value;
        public long[] ToInt64Array() => (long[])Value;
        public ulong[] ToUInt64Array() => (ulong[])Value;
        public float[] ToFloatArray() => (float[])Value;
        public double[] ToDoubleArray() => (double[])Value;
        public string[] ToStringArray() => (string[])Value;
        public StatusCode[] ToStatusCodeArray() => (StatusCode[])Value;
        public QualifiedName[] ToQualifiedNameArray() => (QualifiedName[])Value;
        public LocalizedText[] ToLocalizedTextArray() => (LocalizedText[])Value;
        public NodeId[] ToNodeIdArray() => (NodeId[])Value;
        public ExpandedNodeId[] ToExpandedNodeIdArray() => (ExpandedNodeId[])Value;
    }

    public class DataValue
    {
        public Variant WrappedValue { get; set; }
        public object Value => WrappedValue.Value;
        public StatusCode StatusCode { get; set; }
        public DateTime SourceTimestamp { get; set; }
        public DateTime ServerTimestamp { get; set; }
        public DataValue() { }
        public DataValue(StatusCode statusCode) { StatusCode = statusCode; }
    }

    public class ExtensionObject
    {
        public object Body { get; set; }
        public static T GetObject<T>(ExtensionObject e) where T : class => e?.Body as T;
    }

    public class DataChangeFilter { public DataChangeTrigger Trigger { get; set; } }
    public class Range { public double Low { get; set; } public double High { get; set; } }

    public static class Utils
    {
        public static bool IsEqual(Variant a, Variant b) => a.Value is Array x && b.Value is Array y
            ? x.Cast<object>().SequenceEqual(y.Cast<object>()) : Equals(a.Value, b.Value);
    }

    public static class TypeUtils
    {
        public static object Clone(object value) => value is Array a ? a.Clone() : value;
    }

    /// <summary>One-dimensional index range "a" or "a:b".</summary>
    public class NumericRange
    {
        public int Begin, End;
        public static NumericRange Parse(string text)
        {
            var p = text.Split(':');
            return new NumericRange { Begin = int.Parse(p[0]), End = int.Parse(p[^1]) };
        }

        public StatusCode UpdateRange(ref object dst, object src)
        {
            if (dst is not Array target || src is not Array values || values.Length != End - Begin + 1 || End >= target.Length)
                return 0x80B70000; // BadIndexRangeNoData
            Array.Copy(values, 0, target, Begin, values.Length);
            return 0;
        }

        internal object Apply(object value)
        {
            if (value is string s) return s.Substring(Begin, Math.Min(End, s.Length - 1) - Begin + 1);
            var a = (Array)value;
            var r = Array.CreateInstance(a.GetType().GetElementType(), Math.Min(End, a.Length - 1) - Begin + 1);
            Array.Copy(a, Begin, r, 0, r.Length);
            return r;
        }
    }

    public class ReadValueId
    {
        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; } = Attributes.Value;
        public string IndexRange { get; set; }
        public QualifiedName DataEncoding { get; set; }
    }

    public class WriteValue
    {
        public NodeId NodeId { get; set; }
        public uint AttributeId { get; set; }
        public DataValue Value { get; set; }
        public object UserData { get; set; }
    }

    public class MonitoringParameters { public ExtensionObject Filter { get; set; } }
    public class MonitoredItemCreateRequest
    {
        public ReadValueId ItemToMonitor { get; set; }
        public MonitoringMode MonitoringMode { get; set; }
        public MonitoringParameters RequestedParameters { get; set; }
    }
    public class MonitoredItemModifyRequest { public MonitoringParameters RequestedParameters { get; set; } }

    public class BrowseContext
    {
        public BrowseDirection BrowseDirection { get; set; }
        public NodeId ReferenceTypeId { get; set; }
        public bool IncludeSubtypes { get; set; }
        public uint NodeClassMask { get; set; }
        public uint ResultMask { get; set; }
        public uint MaxReferencesToReturn { get; set; }
    }

    public class ReferenceDescription
    {
        public ExpandedNodeId NodeId { get; set; }
        public NodeClass NodeClass { get; set; }
        public LocalizedText DisplayName { get; set; }
    }

    public class ObjectNode
    {
        public NodeId NodeId { get; set; }
        public QualifiedName BrowseName { get; set; }
        public LocalizedText DisplayName { get; set; }
    }

    public class VariableNode : ObjectNode
    {
        public NodeId DataType { get; set; }
        public int ValueRank { get; set; }
        public byte AccessLevel { get; set; }
    }

    public class EndpointDescription
    {
        public string EndpointUrl { get; set; }
        public override string ToString() => EndpointUrl;
    }

    public class Certificate
    {
        public string Path { get; }
        public Certificate(string path) { Path = path; }
        public override string ToString() => Path;
    }

    public class UntrustedCertificateEventArgs : EventArgs
    {
        public Certificate Certificate { get; set; }
        public bool Accept { get; set; }
        public bool Persist { get; set; }
    }

    public class CreateCertificateEventArgs : EventArgs { public bool Silent { get; set; } }

    // The stand-in neither signs nor encrypts: these are accepted and kept, nothing reads them back.
    public class BouncyCastleSecurityProvider { }

    public static class ApplicationLicenseManager
    {
        // The stand-in has no SDK licensing of its own; the product's licence check (TORDEVAN.License) is untouched.
        public static void AddProcessLicenses(Assembly assembly, string resourceName) { }
    }

    public static class PlatformUtils
    {
        public static Assembly GetAssembly(Type type) => type.Assembly;
        public static string CombinePath(params string[] parts) => Path.Combine(parts);
    }

    public static class FilePathUtils
    {
        public static string MakeValidFileName(string name) => string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
    }

    public class ConfigurationInMemory : UaSchema.IConfiguration
    {
        public string ApplicationName { get; set; }
        public string ApplicationUri { get; set; }
        public UaSchema.ApplicationType ApplicationType { get; set; }
        public string ProductName { get; set; }
        public UaSchema.ListOfBaseAddresses BaseAddresses { get; set; } = new();
        public UaSchema.ListOfSecurityProfiles SecurityProfiles { get; set; }
        public UaSchema.ServerSettings ServerSettings { get; set; } = new();
        public UaSchema.ClientSettings ClientSettings { get; set; }
        public UaSchema.TraceSettings TraceSettings { get; set; }
        public UaSchema.CertificateIdentifier ApplicationCertificate { get; set; }
        public UaSchema.CertificateCheckSettings CertificateCheckSettings { get; set; }
        public UaSchema.CertificateStoreIdentifier TrustedCertificateStore { get; set; }
        public UaSchema.CertificateStoreIdentifier IssuerCertificateStore { get; set; }
        public UaSchema.CertificateStoreIdentifier RejectedCertificatesStore { get; set; }
        // Security (PKI) and trace/installation sections are accepted; the stand-in neither secures nor traces.
        public void SetSecurity(string pkiPath, string subject) { }
        public void Set<T>(T section) { }
    }

    public class ApplicationInstanceBase
    {
        public static ApplicationInstanceBase Default { get; } = new();
        public UaSchema.IConfiguration ApplicationSettings { get; private set; }
        public BouncyCastleSecurityProvider SecurityProvider { get; set; }
        public bool AutoCreateCertificate { get; set; }
        public Certificate ApplicationCertificate { get; set; }
        public string ApplicationUri { get; set; }
        public bool IsStarted { get; internal set; }
        public event EventHandler<UntrustedCertificateEventArgs> UntrustedCertificate;
        public event EventHandler<CreateCertificateEventArgs> MissingApplicationCertificate;
        public IList<EndpointDescription> Endpoints { get; } = new List<EndpointDescription>();
        internal UaServer.ServerManager Server;

        public void SetApplicationSettings(UaSchema.IConfiguration settings) => ApplicationSettings = settings;

        /// <summary>Starts the server on the configured base addresses (one listener each).</summary>
        public void Start(UaServer.ServerManager server, WaitCallback callback, object callbackData, bool wait)
        {
            server.Start(this);
            Server = server;
            IsStarted = true;
            callback?.Invoke(callbackData);
        }

        public StatusCode GetEndpointStatus(EndpointDescription endpoint) => Server != null && Server.IsListening(endpoint.EndpointUrl) ? 0u : 0x80B40000u; // BadResourceUnavailable
    }

    /// <summary>Line-JSON codec of the stand-in transport (one JSON object per line).</summary>
    internal static class Wire
    {
        public static (string host, int port) ParseUrl(string url)
        {
            var uri = new Uri(url);
            return (uri.Host, uri.Port);
        }

        public static JToken Encode(Variant v) => v.IsNull || Variant.ClrType(v.DataType) == null
            ? JValue.CreateNull() : new JArray((int)v.DataType, v.TypeInfo.ValueRank, JToken.FromObject(v.Value));

        public static Variant DecodeVariant(JToken t)
        {
            if (t is not JArray a) return new Variant();
            var type = (BuiltInType)(int)a[0];
            int rank = (int)a[1];
            var clr = Variant.ClrType(type);
            return new Variant(a[2].ToObject(rank < 0 ? clr : clr.MakeArrayType()), new TypeInfo(type, rank));
        }

        public static JObject Encode(DataValue d) => new()
        {
            ["v"] = Encode(d.WrappedValue), ["s"] = d.StatusCode.Code, ["t"] = Ticks(d.SourceTimestamp), ["st"] = Ticks(d.ServerTimestamp)
        };

        static long Ticks(DateTime t) => t == DateTime.MinValue ? 0 : t.ToUniversalTime().Ticks;

        public static DataValue DecodeDataValue(JToken t) => new()
        {
            WrappedValue = DecodeVariant(t["v"]), StatusCode = (uint)t["s"],
            SourceTimestamp = new DateTime((long)t["t"], DateTimeKind.Utc), ServerTimestamp = new DateTime((long)t["st"], DateTimeKind.Utc)
        };

        public static void Send(StreamWriter writer, JObject message)
        {
            lock (writer)
            {
                writer.WriteLine(message.ToString(Newtonsoft.Json.Formatting.None));
                writer.Flush();
            }
        }
    }
}
