/*
 * Dispatches one dxrun command line. Linux service subcommands first go to a running dxrun over a
 * UNIX socket, and fall back to running dxservice through /bin/sh. Windows maintenance flags call
 * ServiceBackend directly, and `--service` hosts the service in the foreground. Any other command
 * line is parsed for a project name and an optional port, and a "run" DxRunCommand is offered to a
 * running service; ProjectRunner runs the project in this process only when no service takes it.
 * ProjectRunner picks or checks the web port, builds the project folder from a named source folder
 * or the blank template, rewrites JSON project and port fields, and launches it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using Mono.Options;
using TORDEVAN;
using dxrun;

namespace dxrun
{
    class Program
    {
        // OS service subcommands. When one of these is the first argument, dxrun manages
        // the service rather than running a project.
        static readonly HashSet<string> ServiceSubcommands = new HashSet<string>(
            new[] { "start", "stop", "restart", "status", "logs", "list" },
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// The checks below run in order and each matching branch returns or exits, so a command
        /// line is handled by the first branch whose first argument matches; only unmatched command
        /// lines reach the project-run path.
        /// </summary>
        public static async Task Main(string[] args)
        {
            // `dxrun start|stop|restart|status|logs|list` -> service management.
            if (OperatingSystem.IsLinux() && args.Length > 0 && ServiceSubcommands.Contains(args[0]))
            {
                // Environment.Exit ends the process with the subcommand's exit code, so Main never
                // falls through into the project-run code.
                Environment.Exit(RunService(args));
            }

            // Windows: service maintenance commands.
            if (OperatingSystem.IsWindows() && args.Length > 0)
            {
                if (string.Equals(args[0], "--install-service", StringComparison.OrdinalIgnoreCase)) { ServiceBackend.InstallSelf(); return; }
                if (string.Equals(args[0], "--uninstall-service", StringComparison.OrdinalIgnoreCase)) { ServiceBackend.UninstallSelf(); return; }

                if (string.Equals(args[0], "--open-editor", StringComparison.OrdinalIgnoreCase)) { OpenEditor(); return; }

                // Shut projects down through the service; fall back to a direct shutdown
                // (`--direct`) when the service can't take the request.
                if (string.Equals(args[0], "--shutdown-all", StringComparison.OrdinalIgnoreCase))
                {
                    // `--direct` is accepted anywhere in the argument list, not just as the second
                    // argument.
                    bool direct = Array.Exists(args, a =>
                        string.Equals(a, "--direct", StringComparison.OrdinalIgnoreCase));
                    // Short-circuit order matters: with `--direct` no service request is tried,
                    // and without it the direct shutdown runs only when RequestShutdownAll returns
                    // false.
                    if (direct || !ServiceBackend.RequestShutdownAll()) ServiceBackend.ShutdownAllDirect();
                    return;
                }
                if (string.Equals(args[0], "--restart-recorded", StringComparison.OrdinalIgnoreCase)) { ServiceBackend.RestartRecorded(); return; }
                if (string.Equals(args[0], "--seed-demo", StringComparison.OrdinalIgnoreCase))
                {
                    bool overwrite = Array.Exists(args, a => string.Equals(a, "--overwrite", StringComparison.OrdinalIgnoreCase));
                    ServiceBackend.SeedDemoProject(overwrite);
                    return;
                }
                if (string.Equals(args[0], "--console-ctrlc", StringComparison.OrdinalIgnoreCase))
                {
                    // A missing or non-numeric pid is ignored and the command just returns.
                    if (args.Length > 1 && int.TryParse(args[1], out int ccPid))
                        ServiceBackend.RaiseConsoleCtrlCToPid(ccPid);
                    return;
                }
            }

            // Linux: `dxrun --open-editor` opens the editor.
            if (OperatingSystem.IsLinux() && args.Length > 0 && string.Equals(args[0], "--open-editor", StringComparison.OrdinalIgnoreCase))
            {
                OpenEditorLinux();
                return;
            }

            // `dxrun --service` (no subcommand) runs the service host in the foreground.
            if (args.Length > 0 && string.Equals(args[0], "--service", StringComparison.OrdinalIgnoreCase))
            {
                await ServiceBackend.RunHost(args);
                return;
            }

            // Windows handling of the service subcommands.
            if (OperatingSystem.IsWindows() && args.Length > 0 && ServiceSubcommands.Contains(args[0]))
            {
                Environment.Exit(RunServiceWindows(args));
            }

            string sAppName = TORDEVAN.Module.ProductName;
            Console.WriteLine(sAppName + " version " + TORDEVAN.Module.ProductVersion + ".");

            bool displayHelp = false;
            string portArg = null;

            // Default output folder
            CommandLineOption assemblyInfo = new();
            // config is the folder of the first command-line argument, the executable path;
            // CreateProject later looks under it for named project sources and templates/blank.
            assemblyInfo.config = Path.GetDirectoryName(Environment.GetCommandLineArgs().First());

            // Default project name; the "<>" handler below overwrites it for each unmatched
            // argument, so the last bare argument wins, e.g. `dxrun A B` runs project "B".
            String project = "DEM0";

            var options = new OptionSet()
            {
                { "<>", "Set the project name.", v => project = v },
                { "port=", "The dxweb HTTP port for this project (default 80).", v => portArg = v },
                { "?|h|help", "Display this message and exit.", v => displayHelp = v != null }
            };

            bool doTheLoad = true;
            try
            {
                // A parse failure leaves doTheLoad true but sets displayHelp, and the help branch
                // below returns before any load.
                options.Parse(args);
                doTheLoad = !displayHelp;
            }
            catch (Exception oException)
            {
                displayHelp = true;
                Console.WriteLine("Failed to parse command line arguments: " + oException.Message);
            }

            // After parsing, either displayHelp is true or doTheLoad equals !displayHelp and is
            // therefore true, so this info prints on every path that reaches here.
            if (doTheLoad | displayHelp)
                TORDEVAN.Module.DisplayCommandLineInfo(assemblyInfo);

            try
            {
                string moduleType = "runs TORDEVAN project";

                if (displayHelp)
                {
                    TORDEVAN.Module.WriteOptionDescriptions("DX " + sAppName + " that " + moduleType,
                                           options, new List<string> { "f" });
                    return;
                }

                if (doTheLoad)
                {
                    // If the single-instance service is running, hand this run
                    // request to it. Otherwise run it here directly.
                    bool handed = false;
                    // The Windows request carries the caller's current directory so the service
                    // can place the project relative to it; the Linux socket request sends only
                    // the verb, name and port.
                    if (OperatingSystem.IsWindows())
                    {
                        handed = ServiceBackend.TrySend(new DxRunCommand
                        {
                            verb = "run",
                            name = project,
                            cwd = System.IO.Directory.GetCurrentDirectory(),
                            port = portArg
                        });
                    }
                    else if (OperatingSystem.IsLinux())
                    {
                        handed = ServiceBackend.TrySendSocket(new DxRunCommand { verb = "run", name = project, port = portArg });
                    }

                    // handed is false when no service accepted the request, and the project then
                    // runs in this process.
                    if (!handed)
                    {
                        ProjectRunner runner = new ProjectRunner();
                        runner.RunProcess(assemblyInfo, project, portArg);
                    }

                    // Windows: bring DX Edit up in the browser.
                    if (OperatingSystem.IsWindows())
                    {
                        // Runs whether the project was handed to the service or run locally, and
                        // also after RunProcess returns early on a bad port.
                        OpenEditor();
                    }
                }
            }
            catch (Exception oException)
            {
                Console.WriteLine("Failed to run module: " + oException.Message);
            }
        }

        // Launch the DX Edit interface in the default browser.
        static void OpenEditor()
        {
            // The editor is a local HTML file under the app folder; Uri turns the path into a file
            // URL for the shell to open.
            string editorUrl = new Uri(Path.Combine(AppContext.BaseDirectory, "wwwroot", "system", "editor.html")).AbsoluteUri;
            try
            {
                Console.WriteLine("Opening DX Edit at " + editorUrl);
                // UseShellExecute is needed so the URL is opened by its default handler rather
                // than treated as an executable; any failure is ignored.
                Process.Start(new ProcessStartInfo(editorUrl) { UseShellExecute = true });
            }
            catch
            {
            }
        }

        // Open the DX Edit UI on Linux with `xdg-open`. A token minted by the running service
        // (if reachable) is passed in the URL fragment; it is not printed.
        static void OpenEditorLinux()
        {
            string token = null;
            try
            {
                // Asks the running service for a token: one JSON "mint" line is written and one
                // JSON reply line is read. Any failure here leaves token null and the editor opens
                // without it.
                using (Socket socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP))
                {
                    socket.Connect(new UnixDomainSocketEndPoint("/run/lanvilor-dx/dxrun.sock"));
                    // ownsSocket is false, so the stream does not close the socket; the outer
                    // using disposes it.
                    using (NetworkStream stream = new NetworkStream(socket, false))
                    {
                        // UTF8Encoding(false) writes no byte-order mark, so the service reads
                        // plain JSON; AutoFlush sends the line before ReadLine blocks waiting for
                        // the reply.
                        StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false));
                        writer.AutoFlush = true;
                        StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                        writer.WriteLine(JsonSerializer.Serialize(new DxRunCommand { verb = "mint" }));
                        string reply = reader.ReadLine();
                        if (!string.IsNullOrWhiteSpace(reply))
                        {
                            // The reply must be a JSON object with a string "token"; any other
                            // shape yields null, and a non-string value throws into the catch
                            // below.
                            token = (JsonNode.Parse(reply) as JsonObject)?["token"]?.GetValue<string>();
                        }
                    }
                }
            }
            catch
            {
            }

            string editorUrl = new Uri(Path.Combine(AppContext.BaseDirectory, "wwwroot", "system", "editor.html")).AbsoluteUri;
            if (!string.IsNullOrWhiteSpace(token))
                editorUrl = editorUrl + "#token=" + token;

            try
            {
                // The console line shows the URL with the `#token=` fragment cut off, so the token
                // never appears in output.
                Console.WriteLine("Opening DX Edit at " + (string.IsNullOrWhiteSpace(token)
                    ? editorUrl
                    : editorUrl.Substring(0, editorUrl.IndexOf("#token=", StringComparison.Ordinal))));
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = "xdg-open";
                startInfo.UseShellExecute = false;
                // ArgumentList passes the URL as one argument without shell parsing; the started
                // process is not waited for.
                startInfo.ArgumentList.Add(editorUrl);
                using (Process.Start(startInfo))
                {
                }
            }
            catch (Exception oException)
            {
                Console.WriteLine("dxrun: could not open the editor: " + oException.Message);
            }
        }

        // Run the OS service subcommand. On Linux the request is first sent to a running dxrun
        // through its UNIX socket; when that isn't there, `dxservice` is run directly (through
        // sudo for start/stop/restart when not root). Returns its exit code.
        static int RunService(string[] args)
        {
            if (OperatingSystem.IsLinux())
            {
                string verb = args[0].ToLowerInvariant();
                // The second argument counts as a project name only when it is not an option, e.g.
                // `dxrun start --port 8080` gives name null and port "8080".
                string name = args.Length > 1 && !args[1].StartsWith("-") && !args[1].StartsWith("/") ? args[1] : null;
                // start, status and list may run without a name; these three verbs need one and
                // fail with exit code 1 before anything is sent.
                if (verb == "restart" || verb == "logs" || verb == "stop")
                {
                    if (name == null)
                    {
                        Console.WriteLine("dxrun: '" + verb + "' needs a project name.");
                        return 1;
                    }
                }
                // The socket service knows starting a project as "run".
                string socketVerb = verb == "start" ? "run" : verb;
                // On a successful send the subcommand is done; otherwise it falls through to
                // dxservice with the original arguments.
                if (ServiceBackend.TrySendSocket(new DxRunCommand { verb = socketVerb, name = name, port = ExtractPort(args) }))
                    return 0;
            }

            string subcommand = args[0].ToLowerInvariant();
            // Only start, stop and restart get the root check; status, logs and list run dxservice
            // as the current user.
            bool needsRoot = subcommand == "start" || subcommand == "stop" || subcommand == "restart";
            // Each argument is single-quoted so dxservice receives it verbatim despite spaces or
            // shell characters.
            string quotedArgs = string.Join(" ", args.Select(ShQuote));
            // Runs dxservice directly when already root (`id -u` is 0), otherwise through sudo.
            string command = needsRoot
                ? $"if [ \"$(id -u)\" = 0 ]; then dxservice {quotedArgs}; else sudo dxservice {quotedArgs}; fi"
                : "dxservice " + quotedArgs;
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = "/bin/sh";
                startInfo.UseShellExecute = false;
                startInfo.ArgumentList.Add("-c");
                startInfo.ArgumentList.Add(command);
                using (Process process = Process.Start(startInfo))
                {
                    process?.WaitForExit();
                    // Process.Start can return null, in which case the exit code reported is 1.
                    return process?.ExitCode ?? 1;
                }
            }
            catch (Exception oException)
            {
                Console.WriteLine("Failed to run dxservice: " + oException.Message);
                return 1;
            }
        }

        // Quote a token for embedding in a shell command line.
        static string ShQuote(string s)
        {
            // Closes the quote, adds an escaped quote and reopens it, e.g. it's becomes 'it'\''s'.
            return "'" + s.Replace("'", "'\\''") + "'";
        }

        // Pull a --port value out of the argument list (either `--port=N` or `--port N`).
        static string ExtractPort(string[] args)
        {
            // Examples: "--port=8080" gives key "port" and returns "8080"; "/PORT 81" matches
            // case-insensitively and returns the next argument "81"; a trailing "--port" with no
            // value falls through and null is returned; "--port=" returns an empty string.
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                int eq = arg.IndexOf('=');
                string key = (eq >= 0 ? arg.Substring(0, eq) : arg).TrimStart('-', '/');
                if (string.Equals(key, "port", StringComparison.OrdinalIgnoreCase))
                {
                    if (eq >= 0)
                        return arg.Substring(eq + 1);
                    if (i + 1 < args.Length)
                        return args[i + 1];
                }
            }
            return null;
        }

        // Send the service subcommand to the running `dxrun` service. Returns its exit code.
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        static int RunServiceWindows(string[] args)
        {
            string subcommand = args[0].ToLowerInvariant();
            string verb = subcommand == "start" ? "run" : subcommand;
            // logs is rejected before anything is sent to the service.
            if (verb == "logs")
            {
                Console.WriteLine("dxrun: 'logs' is not supported on Windows yet — use Event Viewer.");
                return 1;
            }
            // TrySend returning false means no service accepted the request, so the user is told
            // how to get one running.
            if (ServiceBackend.TrySend(new DxRunCommand
            {
                verb = verb,
                name = args.Length > 1 && !args[1].StartsWith("-") && !args[1].StartsWith("/") ? args[1] : null,
                cwd = System.IO.Directory.GetCurrentDirectory(),
                port = ExtractPort(args)
            }))
            {
                return 0;
            }
            Console.WriteLine("dxrun: the dxrun service is not running. Reinstall DX (which installs it), or run 'dxrun --service' as administrator.");
            return 1;
        }
    }

    public class ProjectRunner
    {

        /// <summary>
        /// At most one of the two copies below runs, since the template branch needs the named
        /// source folder to be missing and the seeding branch needs it present. Existing project.dx
        /// blocks both, and destination is returned as given.
        /// </summary>
        public  string CreateProject(string configDir, string project, string destination, TextWriter log, string webPort = null)
        {
            string sourceDirectory = Path.Combine(configDir, project);

            if (log != null)
                log.WriteLine("Creating project '" + project + "' in " + destination);

            // The blank template is used only when there is neither a named source folder under
            // configDir nor an existing project.dx at the destination.
            if (!Directory.Exists(sourceDirectory) && !File.Exists(Path.Combine(destination, "project.dx")))
            {
                string blankSource = Path.Combine(configDir, "templates", "blank");

                if (Directory.Exists(blankSource))
                {
                    if (log != null)
                        log.WriteLine("Creating directory for project " + project);

                    // Create the project file
                    CopyDirectory(blankSource, destination, true);

                    // Only the template copy is rewritten; files seeded from a named source folder
                    // keep their JSON as copied, so webPort is not written into them.
                    ModifyDirectory(destination, project, webPort);
                }
            }
            
            // Makes sure the folder exists even when no template and no named source were found,
            // in which case it is left empty.
            Directory.CreateDirectory(destination);
            
            // Seed the project folder from a pre-existing project ONLY on first creation (no
            // project.dx yet), so the user's edited files are not overwritten.
            if (!File.Exists(Path.Combine(destination, "project.dx")) && Directory.Exists(sourceDirectory))
            {
                if (log != null)
                    log.WriteLine("Initializing project folder from " + sourceDirectory + ".");
                CopyDirectory(sourceDirectory, destination, true);
            }

            return destination;
        }

        // -------------------------------------------------------------
        // Web port picker: scan from 80 for the first free port
        // -------------------------------------------------------------

        // Validate a --port value once on the client. Returns an error message, or null when the port
        // is in range and (best-effort) unoccupied.
        public static string CheckWebPort(string port)
        {
            // Blank input checks the default port 80; otherwise the trimmed text must parse, e.g.
            // "8080 " passes parsing, "abc" returns the invalid message and "70000" the
            // out-of-range one.
            int p = 80;
            if (!string.IsNullOrWhiteSpace(port) && !int.TryParse(port.Trim(), out p))
                return "dxrun: invalid --port '" + port + "' (use a number 1-65535).";
            if (p < 1 || p > 65535)
                return "dxrun: --port " + p + " is out of range (1-65535).";
            try
            {
                // Checks active TCP listeners on any local address; if the listing itself throws,
                // the port is treated as free.
                if (IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(ep => ep.Port == p))
                    return "dxrun: port " + p + " is already in use. Choose a free port with --port <n>.";
            }
            catch
            {
            }
            return null;
        }

        // Pick the first free web port starting at `start` (scanning up to ~300 ports).
        public static string PickWebPort(int start = 80)
        {
            // Tries to bind each port on loopback only; the first that starts and stops cleanly
            // wins, e.g. with 80 busy and 81 free it returns "81".
            for (int p = start; p < start + 300; p++)
            {
                try
                {
                    var listener = new TcpListener(IPAddress.Loopback, p);
                    listener.Start();
                    listener.Stop();
                    return p.ToString();
                }
                catch { continue; }
            }
            // When all 300 ports fail to bind, start is returned even though it was not bindable.
            return start.ToString();
        }

        public void RunProcess(CommandLineOption cmdline, string project, string webPort = null)
        {
            // With no port given one is auto-picked; an explicit port is validated and a bad one
            // ends the run with a message before any project folder is created.
            if (string.IsNullOrWhiteSpace(webPort))
            {
                webPort = PickWebPort(80);
            }
            else
            {
                string portError = CheckWebPort(webPort);
                if (portError != null)
                {
                    Console.WriteLine(portError);
                    return;
                }
            }

            // The project folder is the current directory plus the project name; its sources and
            // templates are looked up under cmdline.config.
            string projectDirectory = CreateProject(cmdline.config, project,
                Path.Combine(Directory.GetCurrentDirectory(), project), Console.Out, webPort);

            // A non-zero result is reported as warnings rather than a failure.
            int result = ServiceBackend.LaunchProjectConsole(project, projectDirectory, Console.Out);

            Console.WriteLine();
            Console.WriteLine(result == 0
                ? "Project '" + project + "' started."
                : "Project '" + project + "' started with warnings (see above).");
            Console.WriteLine("  status : dxrun status");
            Console.WriteLine("  web UI : open http://localhost (or this machine's IP) in a browser to configure the project");
        }

        void ModifyDirectory(string directory, string project, string port = null)
        {
            // Rewrites only top-level *.json files, line by line, matching the exact text
            // `"project": "DEM0"` with one space; each line takes the first matching branch only.
            foreach (string fileSpec in Directory.GetFiles(directory, "*.json"))
            {
                StringBuilder sb = new StringBuilder();

                string sLine = "";

                using (StreamReader sr = new StreamReader(fileSpec))
                {
                    while ((sLine = sr.ReadLine()) != null)
                    {
                        if (sLine.Contains("\"project\": \"DEM0\""))
                        {
                            // Replaces every DEM0 on the line, not just the value.
                            sb.AppendLine(sLine.Replace("DEM0", project));
                        }
                        else if (sLine.Contains("\"project\": \"\""))
                        {
                            // Example: `  "project": "",` with project ABC becomes `  "project":
                            // "ABC",`; every empty-string pair on the line is replaced.
                            sb.AppendLine(sLine.Replace("\"\"", "\"" + project + "\""));
                        }
                        else if (!string.IsNullOrWhiteSpace(port) && sLine.Contains("\"port\": \"\""))
                        {
                            // Seed the project's web port from the user's choice (or the
                            // auto-picked free port) rather than leaving it empty.
                            sb.AppendLine(sLine.Replace("\"\"", "\"" + port.Trim() + "\""));
                        }
                        else
                        {
                            // AppendLine writes the platform newline, so line endings are
                            // normalised and a last line without a newline gains one.
                            sb.AppendLine(sLine);
                        }
                    }
                }

                // Write the new file over the old file.
                using (StreamWriter outfile = new StreamWriter(fileSpec))
                {
                    // The reader was disposed above, so the file is closed before it is
                    // overwritten with the rebuilt text.
                    outfile.Write(sb.ToString());
                }
            }
        }

        public static void CopyDirectory(string sourceDir, string destinationDir, bool recursive)
        {
            // Get information about the source directory
            var dir = new DirectoryInfo(sourceDir);

            // Check if the source directory exists
            if (!dir.Exists)
                throw new DirectoryNotFoundException("Source directory not found: " + dir.FullName);

            // Cache directories before we start copying
            DirectoryInfo[] dirs = dir.GetDirectories();

            // Create the destination directory
            Directory.CreateDirectory(destinationDir);

            // Get the files in the source directory and copy to the destination directory
            foreach (FileInfo file in dir.GetFiles())
            {
                string targetFilePath = Path.Combine(destinationDir, file.Name);
                // CopyTo without an overwrite flag throws IOException when the target file already
                // exists, which stops the whole copy.
                file.CopyTo(targetFilePath);
            }

            // If recursive and copying subdirectories, recursively call this method
            if (recursive)
            {
                foreach (DirectoryInfo subDir in dirs)
                {
                    string newDestinationDir = Path.Combine(destinationDir, subDir.Name);
                    CopyDirectory(subDir.FullName, newDestinationDir, true);
                }
            }
        }
    }

    /// <summary>
    /// Request sent to the dxrun service; JsonSerializer with default options writes these
    /// lower-case property names as-is, so renaming one changes the JSON the service receives. The
    /// "mint" request sets only verb, and run requests set verb, name, port and, on Windows, cwd.
    /// </summary>
    internal sealed class DxRunCommand
    {
        public string verb { get; set; }
        public string name { get; set; }
        public string cwd { get; set; }
        public string port { get; set; }
        public string dxjson { get; set; }
        public List<DxCertFile> certs { get; set; }
        public bool allowOutsideRoot { get; set; }
        public string configDir { get; set; }
    }

    /// <summary>
    /// Element of DxRunCommand.certs, serialised with the same lower-case member names.
    /// </summary>
    internal sealed class DxCertFile
    {
        public int server { get; set; }
        public string kind { get; set; }
        public string content { get; set; }
    }
}
