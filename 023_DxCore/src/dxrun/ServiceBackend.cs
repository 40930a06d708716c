// Core partial of the dxrun service: its state, the host entry, the terminal command server
// (UNIX socket / named pipe verbs), project run/stop, session tokens and the Win32/libc imports.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DasMulli.Win32.ServiceUtils;
using Microsoft.Extensions.Hosting;
using TORDEVAN;

namespace dxrun
{
    internal sealed partial class ServiceBackend
    {
        const string ModulesListFile = "project.dx";
        const string ServiceName = "lanvilor-dxrun";
        const string UnixSocketPath = "/run/lanvilor-dx/dxrun.sock";
        const string ProjectDest = "dx-project";
        const string ConfigDest = "dx-config";
        const string ProjReplyTopic = "onproj";
        const string CfgReplyTopic = "oncfg";
        const int StopGraceMs = 5000;
        const int DebounceMs = 500;

        readonly string _exeDir = AppContext.BaseDirectory.TrimEnd('\\', '/');
        FailoverManager _failover;
        Tags _engineTags;
        CancellationTokenSource _engineCts;
        readonly SemaphoreSlim _onsvcKick = new SemaphoreSlim(0, 1);
        readonly ConcurrentDictionary<string, List<(Process proc, string cfg)>> _consoleChildren = new();
        readonly ConcurrentDictionary<string, FileSystemWatcher> _watchers = new(PathKeyCmp);
        readonly ConcurrentDictionary<string, string> _watchIdent = new(PathKeyCmp);
        readonly ConcurrentDictionary<string, FileSystemWatcher> _containerWatchers = new(PathKeyCmp);
        readonly ConcurrentDictionary<string, Timer> _debounce = new(PathKeyCmp);
        readonly ConcurrentDictionary<string, HashSet<string>> _pending = new(PathKeyCmp);
        readonly object _watchLock = new();
        volatile bool _watchStopping;
        FileSystemWatcher _rootWatcher;

        public ServiceBackend(IHostApplicationLifetime lifetime) { }

        public void RunEngine(CancellationToken token) => _ = RunEngineAsync(token);

        public void SignalStop()
        {
            try { _engineCts?.Cancel(); } catch { }
        }

        // `dxrun --service`: the engine module (DxRunModule) on the services' settings file, dxrun.json
        // in the projects root; further switches (-v=, -s=, -c=) are passed on.
        public static Task RunHost(string[] args) =>
            Module.Start<DxRunModule>(DxRunConfigJson.Default(), "runs TORDEVAN projects.",
                args.Skip(1).Prepend("-c=" + RegistryPath()).ToArray());

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public static void InstallSelf()
        {
            string exe = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "dxrun.exe");
            new Win32ServiceManager().CreateOrUpdateService(new ServiceDefinitionBuilder(ServiceName)
                .WithDisplayName("DX Run").WithDescription("Runs the DX projects of this machine.")
                .WithBinaryPath("\"" + exe + "\" --service").WithCredentials(Win32ServiceCredentials.LocalSystem)
                .WithAutoStart(true).Build(), true);
            Console.WriteLine("dxrun: service " + ServiceName + " installed.");
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public static void UninstallSelf()
        {
            Console.WriteLine(ServiceInstaller.UninstallByName(ServiceName)
                ? "dxrun: service " + ServiceName + " removed." : "dxrun: could not remove " + ServiceName + ".");
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public static bool RequestShutdownAll() => TrySend(new DxRunCommand { verb = "shutdown-all" });

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public static void ShutdownAllDirect() => ShutdownAll(Console.Out);

        // Record the live projects (restarted by --restart-recorded), then stop every DX service and process.
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        static void ShutdownAll(TextWriter o)
        {
            RecordWasLive(o);
            o.WriteLine($"dxrun: removed {StopRemoveAllDxServices(o)} DX service(s).");
            KillInstallDxProcesses(o);
        }

        // ===================================================== command server

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        static NamedPipeServerStream CreatePipe() =>
            new NamedPipeServerStream(ServiceName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        static Socket CreateUnixSocket()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(UnixSocketPath));
            if (File.Exists(UnixSocketPath)) File.Delete(UnixSocketPath);
            var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            s.Bind(new UnixDomainSocketEndPoint(UnixSocketPath));
            s.Listen(16);
            Log("listening on " + UnixSocketPath + ".");
            return s;
        }

        async Task HandleUnixAsync(Socket client)
        {
            using (client)
            using (var stream = new NetworkStream(client, true))
                await HandleAsync(stream);
        }

        // One command per connection: a JSON DxRunCommand line in, the command's output lines back.
        async Task HandleAsync(Stream stream)
        {
            var reader = new StreamReader(stream, Encoding.UTF8, false, 1024, true);
            var writer = new StreamWriter(stream, new UTF8Encoding(false), 1024, true) { AutoFlush = true };
            try
            {
                string line = await reader.ReadLineAsync();
                if (string.IsNullOrWhiteSpace(line)) return;
                var cmd = JsonSerializer.Deserialize<DxRunCommand>(line);
                var o = new StringWriter();
                Execute(cmd, o);
                await writer.WriteAsync(o.ToString());
            }
            catch (Exception ex) { try { await writer.WriteLineAsync("dxrun: " + ex.Message); } catch { } }
        }

        void Execute(DxRunCommand cmd, TextWriter o)
        {
            switch ((cmd?.verb ?? "").ToLowerInvariant())
            {
                case "run": RunProject(cmd, o); break;
                case "stop": StopProject(cmd, o); break;
                case "restart": StopProject(cmd, o); RunProject(cmd, o); break;
                case "status": Status(o); break;
                case "list":
                    o.WriteLine("projects:");
                    foreach (string n in ListProjectNames().OrderBy(n => n, StringComparer.OrdinalIgnoreCase)) o.WriteLine("  " + n);
                    o.WriteLine("modules:");
                    ListModules(o);
                    break;
                case "logs": Logs(cmd.name, o); break;
                case "mint": o.WriteLine(JsonSerializer.Serialize(new { token = MintToken() })); break;
                case "shutdown-all": if (OperatingSystem.IsWindows()) ShutdownAll(o); break;
                default: o.WriteLine($"dxrun: unknown command '{cmd?.verb}'."); break;
            }
            RequestOnsvcSnapshot();
        }

        // The journal of each service that belongs to the project.
        void Logs(string name, TextWriter o)
        {
            var units = BuildServiceInventory().Where(s => string.Equals(s.project, name, StringComparison.OrdinalIgnoreCase)).ToList();
            if (units.Count == 0) { o.WriteLine($"dxrun: no services of project '{name}'."); return; }
            foreach (var s in units)
            {
                try
                {
                    var psi = new ProcessStartInfo { FileName = "journalctl", UseShellExecute = false, RedirectStandardOutput = true };
                    foreach (string a in new[] { "-u", s.name, "-n", "50", "--no-pager" }) psi.ArgumentList.Add(a);
                    using var p = Process.Start(psi);
                    o.Write(p.StandardOutput.ReadToEnd());
                    p.WaitForExit(15000);
                }
                catch (Exception ex) { o.WriteLine($"dxrun: logs of {s.name}: {ex.Message}"); }
            }
        }

        // ===================================================== session tokens

        static string MintToken()
        {
            string t = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _tokens[t] = DateTime.UtcNow;
            return t;
        }

        static bool AuthorizeControl(string token) =>
            !string.IsNullOrEmpty(token) && _tokens.TryGetValue(token, out var at) && DateTime.UtcNow - at < TokenTtl;

        // ===================================================== projects

        // Create the project folder when needed, write its connection, start its manager and its modules.
        void RunProject(DxRunCommand cmd, TextWriter o)
        {
            string name = SafeName(cmd.name);
            if (name == null) { o.WriteLine("dxrun: invalid project name."); return; }
            string dir = Path.GetFullPath(cmd.configDir ?? (!string.IsNullOrWhiteSpace(cmd.cwd) ? Path.Combine(cmd.cwd, name) : ResolveProjectDir(name))).TrimEnd('\\', '/');
            if (!Common.IsWindows())
            {
                string bad = LinuxConfineProjectDir(dir, out _, cmd.allowOutsideRoot || IsRegisteredExternalFolder(dir));
                if (bad != null) { o.WriteLine($"dxrun: refused project '{name}' — {bad}."); return; }
            }
            new ProjectRunner().CreateProject(_exeDir, name, dir, o, cmd.port);
            WriteProjectConnection(dir, cmd.dxjson, cmd.certs, o);
            if (!IsUnderProjectsRoot(dir)) RecordProject(ProjectIdentity(dir), dir);
            int rc = Spawn("-s=1", dir, o) == 0 ? 0 : 1;
            rc |= ReconcileProject(name, dir, o);
            EnsureModulesList(dir);
            o.WriteLine(rc == 0 ? $"dxrun: project '{name}' started as a service." : $"dxrun: project '{name}' did not start cleanly (see above).");
        }

        void StopProject(DxRunCommand cmd, TextWriter o)
        {
            string name = SafeName(cmd.name);
            if (name == null) { o.WriteLine("dxrun: invalid project name."); return; }
            string dir = ResolveProjectDir(name, cmd.configDir ?? (!string.IsNullOrWhiteSpace(cmd.cwd) ? Path.Combine(cmd.cwd, name) : null));
            if (!IsProjectFolder(dir)) { o.WriteLine($"dxrun: no project '{name}'."); return; }
            ReconcileProjectStop(name, dir, o);
            Spawn("-s=u", dir, o);
            o.WriteLine($"dxrun: project '{name}' stopped.");
        }

        static bool PathUnder(string root, string path)
        {
            string r = (LinuxRealPath(root) ?? root ?? "").TrimEnd('\\', '/');
            string p = (LinuxRealPath(path) ?? path ?? "").TrimEnd('\\', '/');
            return r.Length > 0 && p.StartsWith(r + Path.DirectorySeparatorChar, PathCmp);
        }

        // The "list" reply's project groups: the Projects root and each container root.
        sealed class ProjectGroupBuilder
        {
            public Dictionary<string, string> found;
            public string projRoot;

            public bool MatchesProjectRoot(KeyValuePair<string, string> kv) => IsImmediateChild(projRoot, kv.Key);

            public Dictionary<string, object> BuildProjectGroup(string root) => new Dictionary<string, object>
            {
                ["root"] = root,
                ["label"] = Path.GetFileName(root.TrimEnd('\\', '/')),
                ["builtin"] = false,
                ["projects"] = found.Where(kv => IsImmediateChild(root, kv.Key)).Select(kv => MakeProjectEntry(kv.Key, kv.Value)).ToList()
            };
        }

        // ===================================================== native imports

        const uint CTRL_C_EVENT = 0, MAXIMUM_ALLOWED = 0x02000000, CREATE_NEW_CONSOLE = 0x10;
        const uint PROCESS_QUERY_INFORMATION = 0x0400, PROCESS_VM_READ = 0x0010;

        [DllImport("libc", EntryPoint = "kill", SetLastError = true)] static extern int LinuxKill(int pid, int sig);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool FreeConsole();
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool AttachConsole(uint dwProcessId);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetConsoleCtrlHandler(IntPtr handler, bool add);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool GenerateConsoleCtrlEvent(uint dwCtrlEvent, uint dwProcessGroupId);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool CloseHandle(IntPtr hObject);
        [DllImport("kernel32.dll")] static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool ReadProcessMemory(IntPtr hProcess, IntPtr address, byte[] buffer, int size, out int read);
        [DllImport("ntdll.dll")] static extern int NtQueryInformationProcess(IntPtr hProcess, int infoClass, ref PROCESS_BASIC_INFORMATION info, int size, out int returned);
        [DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);
        [DllImport("wtsapi32.dll", SetLastError = true)] static extern bool WTSQuerySessionInformationW(IntPtr server, uint sessionId, int infoClass, out IntPtr buffer, out int bytes);
        [DllImport("wtsapi32.dll")] static extern void WTSFreeMemory(IntPtr memory);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int level, int type, out IntPtr newToken);
        [DllImport("userenv.dll", SetLastError = true)] static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);
        [DllImport("userenv.dll", SetLastError = true)] static extern bool DestroyEnvironmentBlock(IntPtr env);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
        static extern bool CreateProcessAsUser(IntPtr token, string app, string cmdLine, IntPtr procAttr, IntPtr threadAttr, bool inherit,
            uint flags, IntPtr env, string dir, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
    }
}
