using System;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;
using DasMulli.Win32.ServiceUtils;


namespace TORDEVAN
{
    /// <summary>
    /// Pairs a ServiceCredential with an account name and password. The built-in accounts carry
    /// empty strings, because only the User case reads them.
    /// </summary>
    public class ServiceInstallerCredential
    {
        public string username { get; }
        public string password { get; }
        public ServiceCredential credential { get; }
        public ServiceInstallerCredential(ServiceCredential credential)
        {
            username = string.Empty;
            password = string.Empty;
            this.credential = credential;
        }
        /// <summary>
        /// This constructor always selects ServiceCredential.User, so the given name and password
        /// are the ones ToWin32ServiceCredential passes to the service manager.
        /// </summary>
        public ServiceInstallerCredential(string username, string password)
        {
            this.username = username;
            this.password = password;
            this.credential = ServiceCredential.User;
        }
    }
    /// <summary>
    /// Install settings. cmdline, name and displayName are recomputed on every read, so changing a
    /// field changes the service these resolve to.
    /// </summary>
    public class ServiceInstallerConfig
    {
        //-c="/etc/dxcore/config.json" -v=1 -l=1 -s=s
        private string? _cmd;
        public int verbose { get; set; } = 0;
        public string? server { get; set; }
        public string? project { get; set; }
        public string? id { get; set; }
        public string? generation { get; set; }   // for TORDEVAN, generation is added to the service name
        public string? cfgpath { get; set; }
        public string? binpath { get; set; }    
        public bool autoStart { get; set; } = true;  
        public string? dispname { get; set; }
        public string? desc { get; set; }
        public ServiceInstallerCredential? credential { get; set; }
        /// <summary>
        /// An explicitly set non-empty value wins. Setting null or "" goes back to auto-generation,
        /// which throws ArgumentException when binpath or cfgpath is empty.
        /// </summary>
        public string? cmdline
        {
            get
            {
                if (!string.IsNullOrEmpty(_cmd))
                    return _cmd;
                if (string.IsNullOrEmpty(binpath))
                    throw new ArgumentException("binpath must be valid to auto generate command line.", "binpath"); // Throw if binpath is null or empty   
                if (string.IsNullOrEmpty(cfgpath))
                    throw new ArgumentException("cfgpath must be valid to auto generate command line.", "cfgpath");
                // Both paths are quoted so paths with spaces stay single arguments. Example:
                // binpath C:\x\dxcore.exe, cfgpath C:\cfg\main.json, verbose 1, generation 7 gives
                // "C:\x\dxcore.exe" -v=1 -s=s -c="C:\cfg\main.json" -g=7.
                var cmd = $"\"{binpath}\" -v={verbose} -s=s -c=\"{cfgpath}\"";
                // Append generation switch if provided (-g=<gen>)
                if (!string.IsNullOrEmpty(generation))
                    cmd += $" -g={generation}";
                return cmd;
            }
            set
            {
                _cmd = value;
            }
        }

        // Build a stable name segment from config file path: [configDirName$]configFileNameNoExt
        // - configFileNameNoExt: the configuration file name without extension
        // - configDirName: the parent directory name of the config file (optional)
        // This avoids unbounded entire-path-derived IDs and keeps names short and readable.
        private static string ServiceNameCfgSegment(string cfgpath)
        {
            // Base: configuration file name without extension
            string cfgBase = System.IO.Path.GetFileNameWithoutExtension(cfgpath).Replace(' ', '_').Replace('.', '_');

            // Preceding directory name (if any)
            string dirSegment = "";
            // If path parsing throws, the name keeps only the file-name form instead of failing
            // the whole name.
            try
            {
                var cfgDir = System.IO.Path.GetDirectoryName(cfgpath); // may be null when cfgpath has no directory portion
                var parentDir = string.IsNullOrEmpty(cfgDir) ? null : System.IO.Path.GetDirectoryName(cfgDir);
                var dirName = string.IsNullOrEmpty(parentDir) ? "" : System.IO.Path.GetFileName(parentDir);
                dirSegment = string.IsNullOrEmpty(dirName) ? "" : dirName.Replace(' ', '_').Replace('.', '_');
            }
            catch
            {
                dirSegment = "";
            }

            // If a directory segment exists, prepend it; otherwise just the config base. Always prefix with '@'
            if (dirSegment.Length > 0)
            {
                return "@" + dirSegment + "$" + cfgBase; // @<configDirName>$<configFileNameNoExt>
            }
            // Spaces and dots in the file name become underscores, so a file named my cfg.v2.json
            // yields @my_cfg_v2.
            return "@" + cfgBase; // fallback to only config file name, prefixed with '@'
        }
        /// <summary>
        /// This getter throws ArgumentException when binpath is empty. Parts are joined as
        /// exe_id_project, then the '@' config segment with no separator, then _generation.
        /// Example: binpath C:\x\dxcore.exe, id 3, project p1, cfgpath C:\cfg\main.json, generation
        /// 7 gives dxcore_3_p1@main_7.
        /// </summary>
        public string? name
        {
            get
            {
                if (string.IsNullOrEmpty(binpath))
                    throw new ArgumentException("binpath must be valid to auto generate command line.", "binpath"); // Throw if binpath is null or empty
                
                // The execution file name (without extension), e.g. dxcore. The following is a valid service name
                var name = $"{System.IO.Path.GetFileNameWithoutExtension(binpath).Trim()}";
                // Service Name: Append -id=<id> and -project=<project>
                if (!string.IsNullOrEmpty(id))
                    name = name + "_" + id;
                if (!string.IsNullOrEmpty(project))
                    name = name + "_" + project;
                // Include a stable config-name segment to distinguish multiple instances
                if (!string.IsNullOrEmpty(cfgpath))
                    name += ServiceNameCfgSegment(cfgpath);
                // Append generation switch if provided (-g=<gen>)
                if (!string.IsNullOrEmpty(generation))
                    name = name + $"_{generation}";
                return name;
            }
        }

        /// <summary>
        /// Example: dispname empty, binpath dxcore.exe, project p1, cfgpath main.json, generation 7
        /// gives "dxcore (p1@main) [7]". Here the config name keeps its spaces and dots.
        /// </summary>
        public string? displayName
        {
            get
            {
                // Service Display Name: A string that is displayed in the Services dialog box in the SC Manager. If this value is NULL, the service control manager uses the value specified in lpServiceName as the display name.

                string dispName = "";
                if (!string.IsNullOrEmpty(dispname))
                    dispName += dispname.Trim();
                else if (!string.IsNullOrEmpty(binpath))
                    dispName += System.IO.Path.GetFileNameWithoutExtension(binpath).Trim(); // Execution file name

                // The project@config suffix is added only when both project and cfgpath are set.
                if (!string.IsNullOrEmpty(dispName) && !string.IsNullOrEmpty(project) && !string.IsNullOrEmpty(cfgpath))
                    dispName += " (" + project + "@" + System.IO.Path.GetFileNameWithoutExtension(cfgpath) + ")"; // Display Name one: xdaagent-7

                // Append generation switch if provided (-g=<gen>)
                if (!string.IsNullOrEmpty(dispName) && !string.IsNullOrEmpty(generation))
                    dispName += $" [{generation}]";   // Display Name: xdaagent-7 [gen7]
                // This is reached when dispname is only whitespace, or when both dispname and
                // binpath are empty. In the latter case name throws.
                if (string.IsNullOrEmpty(dispName))
                    dispName = name!;
                return dispName;
            }
        }
        public ServiceInstallerConfig()
        {
        }
    }

    public class ServiceInstaller
    {
        ServiceInstallerConfig config;
        /// <summary>
        /// Each of the two waits in UninstallByName may use the full timeout, so an uninstall can
        /// block for about 40 seconds.
        /// </summary>
        const int StopRemoveTimeoutMs = 20000; // Give SC manager enough time to stop + delete the service

        public ServiceInstaller(ServiceInstallerConfig config)
        {
            this.config = config;
        }

        /// <summary>
        /// The service name is derived from the current settings, so uninstalling needs the same
        /// binpath, id, project, cfgpath and generation that were used to install. Returns false
        /// without doing anything off Windows.
        /// </summary>
        public bool Uninstall()
        {
            bool ret = false;
            if (Common.IsWindows())
            {
                Assert();
                Console.WriteLine($"Uninstalling TORDEVAN service {config.name}.");
                Console.WriteLine("  Service name = {0}", config.name);
                ret = UninstallByName(config.name);
                if (ret)
                    Console.WriteLine($"TORDEVAN service {config.name} uninstalled.");
            }
            return ret;
        }

        // Robust static uninstaller that stops & deletes a service by name.
        // Returns true if service absent at the end (idempotent), false on persistent failure.
        public static bool UninstallByName(string name)
        {
            // Off Windows or with a blank name this reports false, the same result as a failed
            // removal.
            if (!Common.IsWindows() || string.IsNullOrWhiteSpace(name))
                return false;

            try
            {
                var stateAtStart = QueryServiceState(name);
                if (stateAtStart == null)
                    return true; // Not present → treat as success
                
                // Quotes are stripped so the name stays one quoted argument. The outcome of this
                // call is not inspected; progress is judged only by polling sc query below.
                Common.CreateProcess("sc", "stop \"" + name.Replace("\"", "") + "\"");              
                
                // Wait for stop (or absence)
                WaitForServiceState(name, s => s == null || s == "STOPPED", StopRemoveTimeoutMs);

                // Attempt delete if still registered
                try
                {
                    // Failures here are swallowed. The final query alone decides the result.
                    var manager = new Win32ServiceManager(); // local machine
                    manager.DeleteService(name);
                }
                catch { /* ignore */ }

                // Wait for removal (SCM marks for deletion; entry disappears later)
                WaitForServiceState(name, s => s == null, StopRemoveTimeoutMs);

                // QueryServiceState also returns null for unrecognized output or when sc cannot be
                // run, and each of those counts as removed here.
                return QueryServiceState(name) == null;
            }
            catch
            {
                return false;
            }
        }

        // Query service state via `sc query`
        private static string? QueryServiceState(string name)
        {
            // Returns a state token, or null for an absent service, output with no known token, or
            // any exception.
            if (!Common.IsWindows() || string.IsNullOrWhiteSpace(name))
                return null;

            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "sc",
                    Arguments = $"query \"{name.Replace("\"", "")}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };
                var proc = new Process { StartInfo = psi };
                proc.Start();
                // The output is read to the end before waiting, so a full redirected pipe cannot
                // block the child before it exits.
                var output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();

                if (output.Contains("1060") || output.IndexOf("does not exist", StringComparison.OrdinalIgnoreCase) >= 0)
                    return null; // Absent

                // Parse state token
                var tokens = new[] {"STOP_PENDING", "START_PENDING", "CONTINUE_PENDING", "PAUSE_PENDING", "STOPPED", "RUNNING", "PAUSED" };
                foreach (var t in tokens)
                {
                    if (output.Contains(t))
                        return t;
                }
                return null; // Unknown
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Polls every 250 ms, launching one sc process per poll; a 20000 ms timeout allows about
        /// 80 polls. A timeout returns silently, so callers must query again to learn the outcome.
        /// </summary>
        private static void WaitForServiceState(string name, Func<string?,bool> done, int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                var state = QueryServiceState(name);
                if (done(state))
                    return;
                Task.Delay(250).Wait();
            }
        }

        /// <summary>
        /// Preconditions: credential must be set, because it is dereferenced. cmdline must resolve,
        /// either set explicitly or derived from binpath and cfgpath. Returns false off Windows.
        /// Exceptions from the service manager propagate to the caller.
        /// </summary>
        public bool Install(bool start)
        {
            bool ret = false;
            if (Common.IsWindows())
            {
                Assert();
                Console.WriteLine($"Installing TORDEVAN service {config.name}.");
                Console.WriteLine("  Service name = {0}", config.name);
                Console.WriteLine("  Display name = {0}", config.displayName);
                Console.WriteLine("  Description  = {0}", config.desc);
                Console.WriteLine("  Executable   = {0}", config.cmdline);
                Console.WriteLine("  Logon as     = {0}", config.credential!.credential.ToString());
                Console.WriteLine("  Startup type = {0}", config.autoStart ? "Automatic" : "Manual");
                Console.WriteLine("  Start now    = {0}", start ? "true" : "false");

                var serviceDefinition = new DasMulli.Win32.ServiceUtils.ServiceDefinitionBuilder(config.name!)
                    .WithDisplayName(config.displayName!)
                    .WithDescription(config.desc!)
                    .WithBinaryPath(config.cmdline!)
                    .WithCredentials(ToWin32ServiceCredential(config.credential!))
                    .WithAutoStart(config.autoStart)
                    .Build();
                var manager = new Win32ServiceManager(); // local machine
                // Passes start through so the service is started right after being created or
                // updated.
                manager.CreateOrUpdateService(serviceDefinition, start);
                ret = true;
                Console.WriteLine($"TORDEVAN service {config.name} installed.");
            }
            return ret;
        }
        /// <summary>
        /// A null config is rejected before name is read. An empty binpath already makes name throw
        /// ArgumentException before this FileLoadException is reached.
        /// </summary>
        void Assert()
        {
            if (config == null || string.IsNullOrEmpty(config.name))
            {
                throw new FileLoadException("binpath is empty, content is empty or format invalid.");
            }
        }
        /// <summary>
        /// Username and password are used only for User. LocalSystem is also the result for any
        /// value not listed.
        /// </summary>
        DasMulli.Win32.ServiceUtils.Win32ServiceCredentials ToWin32ServiceCredential(ServiceInstallerCredential credential)
        {
            switch (credential.credential)
            {
                case ServiceCredential.LocalService:
                    return DasMulli.Win32.ServiceUtils.Win32ServiceCredentials.LocalService;
                case ServiceCredential.NetworkService:
                    return DasMulli.Win32.ServiceUtils.Win32ServiceCredentials.NetworkService;
                case ServiceCredential.User:
                    return new DasMulli.Win32.ServiceUtils.Win32ServiceCredentials(credential.username, credential.password); 
                case ServiceCredential.LocalSystem:
                default:
                    return DasMulli.Win32.ServiceUtils.Win32ServiceCredentials.LocalSystem;
            }
        }
    }
}
