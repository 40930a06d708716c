// Strings of the OPC UA server module, read through the short accessors its files call.
namespace dxopcuasvr
{
    internal static class Strings
    {
        internal static string A() => "Tag node manager starting.";
        internal static string a() => "urn:Lanvilor:TordevanOpcUaServer:Alias";
        internal static string B() => "urn:Lanvilor:TordevanOpcUaServer:Tags";
        internal static string b() => "Tag node manager failed to start: ";
        internal static string C() => "Tag node manager shutting down.";
        internal static string c() => "Tag node manager failed to shut down: ";
        internal static string D() => "0x{0:X8}";
        internal static string d() => "{0},\"{1}\"";
        internal static string E() => "\"{0}\",\"{1}\"";
        internal static string e() => "Failed to write tag values to the nodes: {0}";
        internal static string g() => "uint8";
        internal static string j() => "real32";
        internal static string k() => "real64";
        internal static string M() => "opcuasvr";
        internal static string m() => "opcua01";
        internal static string N() => "OPC UA server";
        internal static string n() => "";
        internal static string O() => "$csv";
        internal static string o() => "dxopcuasvr.csv";
    }
}
