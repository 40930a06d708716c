// Plain stand-in for the stepfunc dnp3 .NET bindings (not served): settings, requests, output commands, point values and
// the callback interfaces dxdnp3 uses. Point and attribute types that only appear in dxdnp3's handler signatures carry nothing.
namespace dnp3
{
    public class Nothing { public static readonly Nothing Value = new(); }
    public class RuntimeConfig { public ushort NumCoreThreads { get; set; } }
    public class Runtime { public Runtime(RuntimeConfig config) { } }

    public enum LinkErrorMode { Discard, Close }
    public enum AppDecodeLevel { Nothing, Header, ObjectHeaders, ObjectValues }
    public enum ClientState { Disabled, Connecting, Connected, WaitAfterFailedConnect, WaitAfterDisconnect, Shutdown }
    public enum PortState { Disabled, Wait, Open, Shutdown }
    public enum FunctionCode { Confirm = 0, Read = 1, Write = 2, DirectOperate = 5 }
    public enum CommandMode { DirectOperate }
    public enum OpType { LatchOn = 3, LatchOff = 4 }
    public enum ReadType { StartupIntegrity, Unsolicited, SinglePoll, PeriodicPoll }
    public enum DoubleBit { Intermediate, DeterminedOff, DeterminedOn, Indeterminate }
    public enum StringAttr { UserAssignedLocation }
    public enum UintAttr { }
    public enum BoolAttr { }
    public enum IntAttr { }
    public enum TimeAttr { }
    public enum FloatAttr { }
    public enum VariationListAttr { }
    public enum OctetStringAttr { }
    public enum BitStringAttr { }

    public class DecodeLevel
    {
        public AppDecodeLevel Application { get; private set; }
        public static DecodeLevel Nothing() => new();
        public DecodeLevel WithApplication(AppDecodeLevel level) { Application = level; return this; }
    }

    public class MasterChannelConfig
    {
        public ushort Address { get; }
        public DecodeLevel DecodeLevel { get; private set; } = DecodeLevel.Nothing();
        public MasterChannelConfig(ushort address) { Address = address; }
        public MasterChannelConfig WithDecodeLevel(DecodeLevel level) { DecodeLevel = level; return this; }
    }

    public class EventClasses
    {
        public bool Class1, Class2, Class3;
        public EventClasses(bool class1, bool class2, bool class3) { Class1 = class1; Class2 = class2; Class3 = class3; }
        public static EventClasses All() => new(true, true, true);
        public static EventClasses None() => new(false, false, false);
    }

    public class Classes
    {
        public bool Class0;
        public EventClasses Events;
        public Classes(bool class0, EventClasses events) { Class0 = class0; Events = events; }
        public static Classes All() => new(true, EventClasses.All());
    }

    public class AssociationConfig
    {
        public EventClasses DisableUnsolClasses, EnableUnsolClasses, EventScanOnEventsAvailable;
        public Classes StartupIntegrityClasses;
        public TimeSpan KeepAliveTimeout { get; private set; } = TimeSpan.FromMinutes(1);

        public AssociationConfig(EventClasses disableUnsolClasses, EventClasses enableUnsolClasses, Classes startupIntegrityClasses, EventClasses eventScanOnEventsAvailable)
        {
            DisableUnsolClasses = disableUnsolClasses;
            EnableUnsolClasses = enableUnsolClasses;
            StartupIntegrityClasses = startupIntegrityClasses;
            EventScanOnEventsAvailable = eventScanOnEventsAvailable;
        }

        public AssociationConfig WithKeepAliveTimeout(TimeSpan timeout) { KeepAliveTimeout = timeout; return this; }
    }

    public class EndpointList
    {
        public List<string> Endpoints { get; } = new();
        public EndpointList(string mainEndpoint) { Endpoints.Add(mainEndpoint); }
    }

    public class ConnectStrategy
    {
        public TimeSpan MinConnectDelay { get; set; } = TimeSpan.FromSeconds(1);
        public TimeSpan MaxConnectDelay { get; set; } = TimeSpan.FromSeconds(10);
        public TimeSpan ReconnectDelay { get; set; } = TimeSpan.FromSeconds(1);
    }

    public class SerialSettings
    {
        public uint BaudRate { get; set; } = 9600;
    }

    public struct AssociationId { public ushort Address; }
    public struct PollId { public ushort Association; public ulong Id; }

    // One object header of a request: a group/variation, with an attribute set, a point index and a value where it has them
    public class RequestHeader
    {
        public int g { get; set; }
        public int v { get; set; }
        public int set { get; set; }
        public int index { get; set; }
        public string value { get; set; }
    }

    public class Request
    {
        public List<RequestHeader> Headers { get; } = new();

        public static Request ClassRequest(bool class0, bool class1, bool class2, bool class3)
        {
            var r = new Request();
            foreach (var (on, v) in new[] { (class1, 2), (class2, 3), (class3, 4), (class0, 1) })
                if (on) r.Headers.Add(new RequestHeader { g = 60, v = v });
            return r;
        }

        public void AddSpecificAttribute(byte variation, byte set) => Headers.Add(new RequestHeader { g = 0, v = variation, set = set });
        public void AddStringAttribute(byte variation, byte set, string value) => Headers.Add(new RequestHeader { g = 0, v = variation, set = set, value = value });
    }

    public class ControlCode
    {
        public OpType OpType { get; private set; }
        public static ControlCode FromOpType(OpType opType) => new() { OpType = opType };
    }

    public class Group12Var1
    {
        public ControlCode Code { get; private set; }
        public static Group12Var1 FromCode(ControlCode code) => new() { Code = code };
    }

    // Output commands, one header a point: a CROB (g12v1, value its op type) or an analog output double (g41v4)
    public class CommandSet
    {
        internal Request Request { get; } = new();
        public void AddG12V1U16(ushort index, Group12Var1 value) => Request.Headers.Add(new RequestHeader { g = 12, v = 1, index = index, value = value.Code.OpType.ToString() });
        public void AddG41V4U16(ushort index, double value) => Request.Headers.Add(new RequestHeader { g = 41, v = 4, index = index, value = value.ToString(System.Globalization.CultureInfo.InvariantCulture) });
    }

    public class UtcTimestamp
    {
        public ulong Value { get; }
        public bool IsValid { get; }
        private UtcTimestamp(ulong value, bool valid) { Value = value; IsValid = valid; }
        public static UtcTimestamp Valid(ulong value) => new(value, true);
    }

    public class HeaderInfo
    {
        public int Group { get; set; }
        public int Variation { get; set; }
    }

    public class ResponseHeader { }

    public class Point<T>
    {
        public ushort Index { get; set; }
        public T Value { get; set; }
    }
    public class BinaryInput : Point<bool> { }
    public class DoubleBitBinaryInput : Point<DoubleBit> { }
    public class BinaryOutputStatus : Point<bool> { }
    public class AnalogInput : Point<double> { }
    public class AnalogOutputStatus : Point<double> { }
    public class Counter { }
    public class FrozenCounter { }
    public class FrozenAnalogInput { }
    public class OctetString { }
    public class AttrItem { }
    public class BinaryOutputCommandEvent { }
    public class AnalogOutputCommandEvent { }
    public class UnsignedInteger { }

    public interface IClientStateListener { void OnChange(ClientState state); }
    public interface IPortStateListener { void OnChange(PortState state); }
    public interface IAssociationHandler { UtcTimestamp GetCurrentTime(); }
    public interface IAssociationInformation { }

    public interface IReadHandler
    {
        void BeginFragment(ReadType readType, ResponseHeader header);
        void EndFragment(ReadType readType, ResponseHeader header);
        void HandleBinaryInput(HeaderInfo info, ICollection<BinaryInput> values);
        void HandleDoubleBitBinaryInput(HeaderInfo info, ICollection<DoubleBitBinaryInput> values);
        void HandleBinaryOutputStatus(HeaderInfo info, ICollection<BinaryOutputStatus> values);
        void HandleAnalogInput(HeaderInfo info, ICollection<AnalogInput> values);
        void HandleAnalogOutputStatus(HeaderInfo info, ICollection<AnalogOutputStatus> values);
    }
}
