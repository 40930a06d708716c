// Plain stand-in for DasMulli.Win32.ServiceUtils: the Windows service control manager is a host
// program that is not rebuilt here. It keeps the members the project calls; on this (Linux) machine
// the callers only reach it behind Common.IsWindows(), and every call that would talk to the SCM
// throws PlatformNotSupportedException.
namespace DasMulli.Win32.ServiceUtils
{
    public sealed class Win32ServiceCredentials
    {
        public string UserName { get; }
        public string Password { get; }

        public Win32ServiceCredentials(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }

        public static Win32ServiceCredentials LocalSystem { get; } = new Win32ServiceCredentials(null, null);
        public static Win32ServiceCredentials LocalService { get; } = new Win32ServiceCredentials(@"NT AUTHORITY\LocalService", null);
        public static Win32ServiceCredentials NetworkService { get; } = new Win32ServiceCredentials(@"NT AUTHORITY\NetworkService", null);
    }

    public sealed class ServiceDefinition
    {
        public string ServiceName { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Description { get; internal set; }
        public string BinaryPath { get; internal set; }
        public Win32ServiceCredentials Credentials { get; internal set; }
        public bool AutoStart { get; internal set; }
    }

    public sealed class ServiceDefinitionBuilder
    {
        private readonly ServiceDefinition definition = new ServiceDefinition();

        public ServiceDefinitionBuilder(string serviceName) { definition.ServiceName = serviceName; }
        public ServiceDefinitionBuilder WithDisplayName(string displayName) { definition.DisplayName = displayName; return this; }
        public ServiceDefinitionBuilder WithDescription(string description) { definition.Description = description; return this; }
        public ServiceDefinitionBuilder WithBinaryPath(string binaryPath) { definition.BinaryPath = binaryPath; return this; }
        public ServiceDefinitionBuilder WithCredentials(Win32ServiceCredentials credentials) { definition.Credentials = credentials; return this; }
        public ServiceDefinitionBuilder WithAutoStart(bool autoStart) { definition.AutoStart = autoStart; return this; }
        public ServiceDefinition Build() => definition;
    }

    public sealed class Win32ServiceManager
    {
        public void CreateOrUpdateService(ServiceDefinition serviceDefinition, bool startImmediately)
            => throw new PlatformNotSupportedException("The Windows service control manager is not available here.");

        public void DeleteService(string serviceName)
            => throw new PlatformNotSupportedException("The Windows service control manager is not available here.");
    }
}
