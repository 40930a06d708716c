// Texts and names the OPC UA server module reads (the module's resources in their plainest form; case labels need constants).
namespace dxopcuasvr.Properties
{
    internal static class Resources
    {
        public const string ModuleName = "dxopcuasvr";
        public const string DefaultServiceName = "exposes tags as OPC UA server nodes for TORDEVAN project.";
        public const string DefaultAddinName = "OPC UA Server";
        public const string CsvDefaulContent = "disable,name,description,address,type\n";
        public const string LicenceContent = "License.lic";
        public const string ApplicationName = "TORDEVAN OPC UA Server";
        public const string ApplicationUri = "urn:Lanvilor:TordevanOpcUaServer";
        public const string OpcUriToken = "opc.tcp://localhost:{0}";
        public const string PkiRootPath = "pki";
        public const string PkiTrustedCertificationUri = "CN=dxopcuasvr/O=Lanvilor/DC=localhost";
        public const string SecurityPolicyUriNone = "http://opcfoundation.org/UA/SecurityPolicy#None";
        public const string SecurityPolicyUriBasic128Rsa15 = "http://opcfoundation.org/UA/SecurityPolicy#Basic128Rsa15";
        public const string SecurityPolicyUriBasic256 = "http://opcfoundation.org/UA/SecurityPolicy#Basic256";
        public const string SecurityPolicyUriBasic256Sha256 = "http://opcfoundation.org/UA/SecurityPolicy#Basic256Sha256";
        public const string TraceFileDateTime = "logs";
        public const string TraceFileExtention = ".log";
        public const string TraceFileModuleName = "UnifiedAutomation.Stack";
        public const string TraceFileModuleApp = "UnifiedAutomation.Server";
        public const string DataTypeBool = "bool";
        public const string DataTypeBoolean = "boolean";
        public const string DataTypeSbyte = "int8";
        public const string DataTypeByte = "uint8";
        public const string DataTypeShort = "int16";
        public const string DataTypeUshort = "uint16";
        public const string DataTypeInt = "int32";
        public const string DataTypeUint = "uint32";
        public const string DataTypeFloat = "real32";
        public const string DataTypeLong = "int64";
        public const string DataTypeUlong = "uint64";
        public const string DataTypeDouble = "real64";
        public const string DataTypeString = "string";
        public const string DataTypeStr = "str";
        public const string LogServerConstruct = "Starting OPC UA server {0} on port {1}...";
        public const string LogServerStartError = "OPC UA server {0} on port {1} failed to start: {2}";
        public const string LogEndpointCheckError = "OPC UA server {0} on port {1}: an endpoint is not available.";
        public const string LogEndpointDump = "OPC UA server endpoints:";
        public const string LogEndpointDetail = "Endpoint {0}: {1}";
        public const string LogServerStop = "Stopping OPC UA server(s)...";
        public const string LogCertificateAccept = "Accepted untrusted certificate {0}.";
        public const string LogDataChangeError = "Failed to process {0} tag(s) received from {1}.";
        public const string LogGetWriteValueError = "Failed to prepare the node values from the received tags.";
        public const string LogVariantConvert = "Failed to convert tag {0} value {1} to its node type.";
        public const string LogWriteToModule = "Failed to write the node values.";
    }
}
