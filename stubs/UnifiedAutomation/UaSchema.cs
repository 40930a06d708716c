// Plain stand-in for UnifiedAutomation.UaSchema (commercial OPC UA SDK, not served): the configuration sections that
// dxopcuasvr and dxopcuacli fill in. The stand-in reads only base addresses, application URI and user identity settings.
namespace UnifiedAutomation.UaSchema
{
    public enum ApplicationType { Server, Client, ClientAndServer, DiscoveryServer }
    [Flags] public enum TraceLevel { None = 0, Error = 1, Warning = 2, SystemInfo = 4, Info = 8, ProgramFlow = 16, Data = 32, Debug = 64 }

    public interface IConfiguration
    {
        string ApplicationUri { get; }
        ListOfBaseAddresses BaseAddresses { get; }
        ServerSettings ServerSettings { get; }
    }

    public class ListOfBaseAddresses : List<string> { }
    public class ListOfSecurityProfiles : List<SecurityProfile> { }
    public class SecurityProfile { public string ProfileUri { get; set; } public bool Enabled { get; set; } }

    public class ServerSettings
    {
        public string ProductName { get; set; }
        public DiscoveryRegistrationSettings DiscoveryRegistration { get; set; }
        public UserIdentitySettings UserIdentity { get; set; } = new() { EnableAnonymous = true };
    }

    public class DiscoveryRegistrationSettings { public bool Enabled { get; set; } }
    public class UserIdentitySettings { public bool EnableAnonymous { get; set; } public bool EnableUserName { get; set; } }

    public class ClientSettings
    {
        public bool AutomaticReconnect { get; set; }
        public int WatchdogCycleTime { get; set; }
        public int WatchdogTimeout { get; set; }
        public int SessionTimeout { get; set; }
    }

    public class TraceSettings
    {
        public bool MasterTraceEnabled { get; set; }
        public TraceLevel DefaultTraceLevel { get; set; }
        public string TraceFile { get; set; }
        public int MaxLogFileBackups { get; set; }
        public ModuleTraceSettings[] ModuleSettings { get; set; }
    }

    public class ModuleTraceSettings { public string ModuleName { get; set; } public bool TraceEnabled { get; set; } }
    public class InstallationSettings { public bool GenerateCertificateIfNone { get; set; } public bool DeleteCertificateOnUninstall { get; set; } }
    public class CertificateIdentifier { public string StorePath { get; set; } public string StoreType { get; set; } public string SubjectName { get; set; } }
    public class CertificateStoreIdentifier { public string StorePath { get; set; } public string StoreType { get; set; } }
    public class CertificateCheckSettings { public SingleCertificateCheckSettings Default { get; set; } }
    public class SingleCertificateCheckSettings { }
}
