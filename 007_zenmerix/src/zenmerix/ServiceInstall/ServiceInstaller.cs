using DasMulli.Win32.ServiceUtils;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace TORDEVAN
{
    public class ServiceInstaller
    {
        ServiceInstallerConfig _config = null;

        /// <summary>
        /// Applied to each wait separately, so UninstallByName can wait up to about 40 s in total:
        /// 20,000 ms while stopping and 20,000 ms while deleting.
        /// </summary>
        const int ServicePollMax = 20 * 1000; // MS


        public ServiceInstaller(ServiceInstallerConfig config)
        {
            _config = config;
        }

        /// <summary>
        /// Uninstalls service from local service controller.
        /// </summary>
        public bool Uninstall()
        {
            bool bSuccess = false;

            // On other platforms this returns false without reading the config, and CheckConfig is
            // not called.
            if (Common.IsWindows())
            {
                CheckConfig();

                Console.WriteLine("Uninstalling TORDEVAN service {0}.", _config.name);
                Console.WriteLine("  Service name = {0}", _config.name);

                bSuccess = UninstallByName(_config.name);

                if (bSuccess)
                {
                    Console.WriteLine("TORDEVAN service {0} uninstalled.", _config.name);
                }
            }

            return bSuccess;
        }

        /// <summary>
        /// Uninstalls a Windows service by name:
        ///   1. sc stop, then wait until the service is stopped or gone
        ///   2. delete the service, then wait until it is gone
        ///   3. verify that the service no longer exists
        /// </summary>
        public static bool UninstallByName(string name)
        {
            if (!Common.IsWindows() || string.IsNullOrWhiteSpace(name))
                return false;

            try
            {
                // Check if service exists
                string stateBefore = ServiceInstaller_QueryServiceState(name);
                // Null also results when sc fails or prints no known state, so an unreadable query
                // counts as already uninstalled.
                if (stateBefore == null)
                    return true; // Service doesn't exist, already uninstalled

                // Step 1: Stop the service
                Common.CreateProcess("sc", "stop \"" + name + "\"");

                // Wait for service to stop
                ServiceInstaller_WaitForServiceState(name, st => st == null || st == "STOPPED", ServiceInstaller.ServicePollMax);

                // Step 2: Delete the service from Windows
                try
                {
                    var serviceManager = new Win32ServiceManager();
                    serviceManager.DeleteService(name);
                }
                catch
                {
                    // Service might already be deleted
                }

                // Step 3: Wait for deletion
                ServiceInstaller_WaitForServiceState(name, st => st == null, ServiceInstaller.ServicePollMax);

                // Step 4: Final verification
                string stateAfter = ServiceInstaller_QueryServiceState(name);
                return stateAfter == null; // Success if service doesn't exist
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Queries the current state of a Windows service using sc query.
        /// </summary>
        /// <param name="name">Service name</param>
        /// <returns>Service state (RUNNING, STOPPED, STOP_PENDING, START_PENDING, etc.) or null if not installed</returns>
        private static string ServiceInstaller_QueryServiceState(string name)
        {
            if (!Common.IsWindows() || string.IsNullOrWhiteSpace(name))
                return null;

            try
            {
                // Query service state - returns null if service doesn't exist
                Process proc = new Process()
                {
                    StartInfo =
                        {
                            FileName = "sc",
                            Arguments = "query \"" + name + "\"",
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            CreateNoWindow = true
                        }
                };

                proc.Start();
                // Output is read to the end before WaitForExit, since waiting first can block
                // forever once sc fills the redirected pipe.
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();

                // Parse output for state
                // Error 1060: Service doesn't exist
                if (output.Contains("1060") || output.IndexOf("does not exist", StringComparison.OrdinalIgnoreCase) >= 0)
                    return null;

                // Known states: STOPPED, STOP_PENDING, START_PENDING, CONTINUE_PENDING, PAUSE_PENDING, RUNNING, PAUSED
                // The state string appears on a line like: "        STATE              : 1  STOPPED"
                string[] stateKeywords = { "STOP_PENDING", "START_PENDING", "CONTINUE_PENDING", "PAUSE_PENDING", "STOPPED", "RUNNING", "PAUSED" };
                // The first keyword found, in list order, is returned. Output matching none of
                // them gives null, which callers read as not installed.
                foreach (var keyword in stateKeywords)
                {
                    if (output.Contains(keyword))
                        return keyword;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Waits for a service to transition to a specific state by polling.
        /// </summary>
        private static void ServiceInstaller_WaitForServiceState(string name, Func<string, bool> predicate, int maxWaitMs)
        {
            var stopwatch = Stopwatch.StartNew();
            // Each poll starts a new sc process and is followed by a 250 ms pause. When maxWaitMs
            // runs out the method returns with no signal, so callers must query the state again
            // themselves.
            while (stopwatch.ElapsedMilliseconds < maxWaitMs)
            {
                string state = ServiceInstaller_QueryServiceState(name);
                if (predicate(state))
                    return;

                Task.Delay(250).Wait();
            }
        }

        /// <summary>
        /// Install service into local service controller.
        /// </summary>
        /// <param name="start">if set to <c>true</c> [start].</param>
        public bool Install(bool start)
        {
            bool bSuccess = false;
            if (Common.IsWindows())
            {
                CheckConfig();

                Console.WriteLine("Installing TORDEVAN service {0}.", _config.name);
                Console.WriteLine("  Service name = {0}", _config.name);
                Console.WriteLine("  Display name = {0}", _config.displayName);
                Console.WriteLine("  Description  = {0}", _config.desc);
                Console.WriteLine("  Executable   = {0}", _config.cmdline);
                // The credential has no default, so it must be set in the config or this line
                // throws NullReferenceException.
                Console.WriteLine("  Logon as     = {0}", _config.credential.credential.ToString());
                Console.WriteLine("  Startup type = {0}", _config.autoStart ? "Automatic" : "Manual");
                Console.WriteLine("  Start now    = {0}", start ? "true" : "false");

                var service = new ServiceDefinitionBuilder(_config.name)
                    .WithDisplayName(_config.displayName)
                    .WithDescription(_config.desc)
                    .WithBinaryPath(_config.cmdline)   // such as ("\"{0}\" \"{1}\"", Assembly.GetExecutingAssembly().Location, configname)
                    .WithCredentials(GetServiceCredentials(_config.credential))
                    .WithAutoStart(_config.autoStart)
                    .Build();

                var serviceManager = new Win32ServiceManager();
                // An exception here propagates out of Install, so bSuccess is true only once the
                // call has returned normally.
                serviceManager.CreateOrUpdateService(service, start);

                bSuccess = true;
                Console.WriteLine("TORDEVAN service {0} installed.", _config.name);
            }

            return bSuccess;
        }

        /// <summary>
        /// Check config must be valid.
        /// </summary>
        private void CheckConfig()
        {
            // Reading name throws ArgumentException when binpath is empty, before this check runs.
            // The check itself catches an empty name, for example a binpath ending in a separator.
            if (_config == null || string.IsNullOrEmpty(_config.name))
                throw new FileLoadException("binpath is empty, content is empty or format invalid.");
        }

        /// <summary>
        /// Maps ServiceInstallerCredential to Win32ServiceCredentials.
        /// </summary>
        /// <returns>Win32ServiceCredentials.</returns>
        /// <param name="credential">credential.</param>
        private Win32ServiceCredentials GetServiceCredentials(ServiceInstallerCredential credential)
        {
            switch (credential.credential)
            {
                case ServiceCredential.LocalService:
                    return Win32ServiceCredentials.LocalService;

                case ServiceCredential.NetworkService:
                    return Win32ServiceCredentials.NetworkService;

                case ServiceCredential.User:
                    return new Win32ServiceCredentials(credential.username, credential.password);

                case ServiceCredential.LocalSystem:
                // Any value not listed runs the service as LocalSystem.
                default:
                    return Win32ServiceCredentials.LocalSystem;
            }
        }
    }
}
