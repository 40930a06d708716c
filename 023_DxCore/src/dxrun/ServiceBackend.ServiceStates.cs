/*
 * Reports, installs and watches the dx* unit services on Windows (SCM via sc.exe and the registry)
 * and on Linux (systemd via systemctl). It also signals and launches console processes. Service
 * names and states are listed, joined with the config path each service is launched with, and
 * marked orphan when their project is not registered. That inventory feeds the retained service
 * snapshot, which a kick-or-3-second loop publishes, and this host's failover state. Incoming
 * failover state from other hosts drives lease and partner tracking. File watchers are reconciled
 * against the registered project folders and container roots under _watchLock, and removed
 * projects get an empty retained config-index message.
 */
using DasMulli.Win32.ServiceUtils;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static TORDEVAN.Common;

namespace dxrun
{
    internal sealed partial class ServiceBackend
    {
        /// <summary>Raise CTRL_C_EVENT in the console of another process: attach to its
        /// console and raise the event with our own Ctrl handler disabled.</summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public static void RaiseConsoleCtrlCToPid(int pid)
        {
            // Calls are serialized because a process can be attached to only one console at a
            // time, so two overlapping calls would detach each other's console mid-signal.
            lock (_consoleSignalLock)
            {
                // AttachConsole fails while this process still owns a console, so any current one
                // is released first.
                FreeConsole();  // leave any console we already own
                // On failure nothing was attached, so the method returns without raising anything.
                if (!AttachConsole((uint)pid))
                {
                    try
                    {
                        // Any exception while reporting is swallowed, so the method returns
                        // quietly instead of throwing.
                        Console.Error.WriteLine($"dxrun-service: AttachConsole(pid {pid}) failed (err={Marshal.GetLastWin32Error()}).");
                    }
                    catch { }
                    return;
                }
                try
                {
                    // GenerateConsoleCtrlEvent with process group 0 signals every process sharing
                    // the attached console, this service included, so Ctrl-C handling is switched
                    // off here before the event is raised.
                    SetConsoleCtrlHandler(IntPtr.Zero, true);  // we must ignore our own Ctrl-C
                    GenerateConsoleCtrlEvent(CTRL_C_EVENT, 0);
                }
                finally
                {
                    // Detaching comes before restoring default Ctrl-C handling, and both run even
                    // if raising the event throws.
                    FreeConsole();
                    SetConsoleCtrlHandler(IntPtr.Zero, false);
                }
            }
        }

        // ===================================================== interactive console launch
        // Start a console module under the interactive user session instead of Session 0,
        // using WTSQueryUserToken + CreateProcessAsUser on the winsta0\default desktop.

        /// <summary>Launch a process inside winsta0\default of the active console user session.
        /// Returns true with <paramref name="proc"/> = a Process wrapping the child.</summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private bool TryStartInteractiveConsole(string exe, string args, string workingDir,
                                                out Process proc, uint baseFlags = 0x10)
        {
            // proc is null on every false return. It can also stay null on a true return when
            // GetProcessById fails after the child was created, so callers must check it.
            proc = null;
            // All three native handles start at zero so the finally block releases only those that
            // were actually obtained.
            IntPtr hUser = IntPtr.Zero, hDup = IntPtr.Zero, hEnv = IntPtr.Zero;
            try
            {
                uint sid = WTSGetActiveConsoleSessionId();
                if (sid == 0xFFFFFFFF) return false;          // no attached console/user session
                // The session's user token is required before a child can be created inside that
                // user's session rather than in the service's own.
                if (!WTSQueryUserToken(sid, out hUser)) return false;
                // CreateProcessAsUser needs a primary token, so the queried token is duplicated as
                // TokenPrimary with impersonation level 2.
                if (!DuplicateTokenEx(hUser, MAXIMUM_ALLOWED, IntPtr.Zero, 2 /*Impersonation*/,
                                      1 /*TokenPrimary*/, out hDup)) return false;
                // A failed environment block is not fatal: hEnv stays zero and the launch
                // continues, with the flags below chosen from envOk.
                bool envOk = CreateEnvironmentBlock(out hEnv, hDup, false);

                var si = new STARTUPINFO {
                    cb = Marshal.SizeOf<STARTUPINFO>(),
                    lpDesktop = "winsta0\\default"            // the interactive desktop
                };
                // Only the exe is quoted, so a path with spaces stays one argument; args are
                // appended as given. Example: exe C:\Program Files\a.exe with args -c=x.json gives
                // "C:\Program Files\a.exe" -c=x.json.
                string cmdLine = "\"" + exe + "\"" + (string.IsNullOrEmpty(args) ? "" : " " + args);
                // baseFlags is combined with an extra flag only when the environment block was
                // built.
                uint flags = baseFlags | (uint)(envOk ? PROCESS_QUERY_INFORMATION : 0);

                // The user's environment block and the caller's working directory are passed
                // through; a failed create returns false and the finally block still frees the
                // token and environment handles.
                if (!CreateProcessAsUser(hDup, exe, cmdLine, IntPtr.Zero, IntPtr.Zero, false,
                                         flags, hEnv, workingDir, ref si, out PROCESS_INFORMATION pi))
                    return false;

                // The child is looked up by its PID to wrap it in a managed Process object.
                try { proc = Process.GetProcessById((int)pi.dwProcessId); } catch { proc = null; }
                if (pi.hThread != IntPtr.Zero)  CloseHandle(pi.hThread);
                // Both raw handles from PROCESS_INFORMATION are closed on the success path so they
                // do not leak.
                if (pi.hProcess != IntPtr.Zero) CloseHandle(pi.hProcess);   // Process keeps its own
                return true;
            }
            catch (Exception ex)
            {
                // Only the exe's file name is logged, and the method reports failure instead of
                // throwing.
                Log("interactive console launch failed for " + Path.GetFileName(exe) + ": " + ex.Message);
                return false;
            }
            finally
            {
                // Cleanup runs on every return path and frees each handle only if it was obtained.
                if (hEnv != IntPtr.Zero)  DestroyEnvironmentBlock(hEnv);
                if (hDup != IntPtr.Zero)  CloseHandle(hDup);
                if (hUser != IntPtr.Zero) CloseHandle(hUser);
            }
        }

        // ===================================================== shared service-query helpers

        /// <summary>List the dx* unit service NAMES (SCM <c>dx*@*</c>, systemd
        /// <c>dx*@*.service</c>). Never throws.</summary>
        private static List<string> QueryDxServices()
        {
            // Never throws: each branch swallows its own failures and returns whatever rows it
            // gathered.
            var rows = new List<string>();
            // On Linux, names come from loaded units and from unit files on disk, merged through a
            // set so a unit found by both is listed once.
            if (!TORDEVAN.Common.IsWindows())
            {
                // systemctl list-units covers loaded units; the unit files in /etc/systemd/system
                // add configured units that are not loaded.
                var seen = new HashSet<string>(StringComparer.Ordinal);
                // Each installed module type, plus dxmanager, becomes a glob such as
                // dxfoo@*.service. The same patterns serve as systemctl filters and as file search
                // patterns below.
                var units = InstalledModuleTypes().Append("dxmanager").Select(t => t + "@*.service").ToArray();   // units are named <ProcessName>@...
                try
                {
                    // --plain --no-legend returns columns UNIT LOAD ACTIVE SUB DESCRIPTION;
                    // the first token is the unit name.
                    foreach (string line in CaptureSystemctl(new[] { "list-units", "--type=service", "--all",
                                                              "--plain", "--no-legend" }.Concat(units).ToArray()).Split('\n'))
                    {
                        // Blank lines and lines with no space after the first token are skipped;
                        // the first token is the unit name.
                        string t = line.Trim();
                        if (t.Length == 0) continue;
                        int sp = t.IndexOf(' ');
                        if (sp <= 0) continue;
                        seen.Add(t.Substring(0, sp));
                    }
                }
                catch { }
                try
                {
                    // Unit files that exist but are not loaded still count as configured services.
                    // A missing or unreadable directory is ignored.
                    foreach (string f in units.SelectMany(u => Directory.EnumerateFiles("/etc/systemd/system", u)))
                        seen.Add(Path.GetFileName(f));
                }
                catch { }
                // The Linux list is sorted ordinally; the Windows branch keeps sc.exe's output
                // order.
                rows.AddRange(seen.OrderBy(x => x, StringComparer.Ordinal));
                return rows;
            }
            try
            {
                // Module types are matched case-insensitively, as Windows service names are.
                var types = InstalledModuleTypes().Append("dxmanager").ToHashSet(StringComparer.OrdinalIgnoreCase);   // services are named <exe>[_id][_project]@...
                var si = new ProcessStartInfo { FileName = "sc.exe", Arguments = "query state= all", UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
                using var p = Process.Start(si);
                // Output is read to its end before waiting so the child cannot block on a full
                // stdout pipe. The wait is then capped at 15 seconds.
                string txt = p.StandardOutput.ReadToEnd();
                p.WaitForExit(15000);
                foreach (string line in txt.Split('\n'))
                {
                    string t = line.Trim();
                    if (!t.StartsWith("SERVICE_NAME:", StringComparison.OrdinalIgnoreCase)) continue;
                    string nm = t.Substring("SERVICE_NAME:".Length).Trim();
                    // A service is kept only when its name has an @ and its exe part is a known
                    // type. Example: dxfoo_projA@cfg is kept if dxfoo is installed, but plain
                    // dxfoo is not.
                    if (types.Contains(ParseServiceName(nm).exe) && nm.Contains('@')) rows.Add(nm);
                }
            }
            catch { /* best effort */ }
            return rows;
        }

        /// <summary>Run sc.exe with the given args and return its stdout (empty on failure).</summary>
        private static string CaptureSc(string args)
        {
            // Any failure to start or read sc.exe gives an empty string, which callers parse as no
            // lines.
            try
            {
                using var p = Process.Start(new ProcessStartInfo
                {
                    FileName = "sc.exe", Arguments = args, UseShellExecute = false,
                    RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
                });
                string o = p.StandardOutput.ReadToEnd();
                // stderr is redirected and read so sc.exe error text is discarded rather than
                // returned with stdout.
                p.StandardError.ReadToEnd();
                p.WaitForExit(15000);
                return o;
            }
            catch { return ""; }
        }

        /// <summary>Split a dx unit-service NAME of the form exe_project@instance into
        /// (exe, project, cfg).</summary>
        internal static (string exe, string project, string cfg) ParseServiceName(string name)
        {
            // A null name parses like an empty one and yields three empty strings.
            name = name ?? "";
            int at = name.IndexOf('@');
            string head = at >= 0 ? name.Substring(0, at) : name;
            string inst = at >= 0 ? name.Substring(at + 1) : "";

            // Only the first underscore splits exe from project, so dxfoo_a_b gives exe dxfoo and
            // project a_b.
            int u = head.IndexOf('_');
            string exe = u >= 0 ? head.Substring(0, u) : head;            // the literal app exe

            string project = u >= 0 ? head.Substring(u + 1) : "";
            // When the instance holds a $, only the text after it is used as the config part.
            int dollar = inst.IndexOf('$');
            string projectOrEncoded = dollar >= 0 ? inst.Substring(dollar + 1) : inst;

            // cfgName_g<23 hex> suffix: strip the hash to recover cfgName.
            string recovered = projectOrEncoded;
            int lastUs = projectOrEncoded.LastIndexOf('_');
            // The strip needs an underscore past position 0 and a suffix of exactly g plus 23
            // lowercase hex digits, 24 characters in all. Example: instance x$plant_g followed by
            // 23 hex gives cfg plant; uppercase hex or another length keeps the text unchanged.
            if (lastUs > 0)
            {
                string cand = projectOrEncoded.Substring(lastUs + 1);
                if (cand.Length == 24 && cand[0] == 'g' && cand.Skip(1).All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f'))
                    recovered = projectOrEncoded.Substring(0, lastUs);
            }

            return (exe, project, recovered);
        }

        /// <summary>SCM RUNNING / STOPPED / ... → Running/Stopped/...
        /// Unknown tokens are surfaced in title case rather than dropped.</summary>
        private static string NormalizeScmState(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return "Unknown";
            if (token.Equals("RUNNING", StringComparison.OrdinalIgnoreCase)) return "Running";
            if (token.Equals("STOPPED", StringComparison.OrdinalIgnoreCase)) return "Stopped";
            // Unknown tokens keep their text in title case. Example: START_PENDING becomes
            // Start_pending and PAUSED becomes Paused.
            return char.ToUpperInvariant(token[0]) + token.Substring(1).ToLowerInvariant();
        }

        /// <summary>systemd ActiveState (active/inactive/failed/activating/deactivating/reloading)
        /// → Running/Stopped/Failed/Starting ("reloading" reads as Running).</summary>
        private static string NormalizeSystemdState(string active)
        {
            // A unit whose show output has no ActiveState line arrives here as null and reads as
            // Unknown.
            if (string.IsNullOrWhiteSpace(active)) return "Unknown";
            switch (active.ToLowerInvariant())
            {
                case "active":        return "Running";
                case "reloading":     return "Running";   // still serving — a reload is not a Stop
                case "failed":        return "Failed";
                case "activating":    return "Starting";
                case "inactive":      return "Stopped";
                case "deactivating":  return "Stopped";
                // Any other state keeps its text in title case. Example: maintenance becomes
                // Maintenance.
                default:              return char.ToUpperInvariant(active[0]) + active.Substring(1).ToLowerInvariant();
            }
        }

        /// <summary>Every dx* service paired with its normalized state.</summary>
        private static List<(string name, string state)> QueryDxServiceStates()
        {
            var out_ = new List<(string name, string state)>();
            if (!TORDEVAN.Common.IsWindows())
            {
                // Each unit costs one extra systemctl show call, so this scales with the number of
                // dx units.
                foreach (var name in QueryDxServices())
                {
                    string txt = CaptureSystemctl("show", name, "-p", "ActiveState");
                    string active = null;
                    foreach (string line in txt.Split('\n'))
                    {
                        string t = line.Trim();
                        if (t.StartsWith("ActiveState=", StringComparison.Ordinal))
                        { active = t.Substring("ActiveState=".Length).Trim(); break; }
                    }
                    // NormalizeSystemdState turns a missing ActiveState into Unknown, so every
                    // listed unit gets a row.
                    out_.Add((name, NormalizeSystemdState(active)));
                }
                return out_;
            }
            try
            {
                // sc query prints a SERVICE_NAME line followed later by a STATE line. Parsing
                // pairs each STATE with the most recent name.
                string txt = CaptureSc("query state= all");
                // The same type and @ filter as QueryDxServices keeps this list consistent with
                // the names listed there.
                var types = InstalledModuleTypes().Append("dxmanager").ToHashSet(StringComparer.OrdinalIgnoreCase);
                string cur = null;
                foreach (string raw in txt.Split('\n'))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("SERVICE_NAME:", StringComparison.OrdinalIgnoreCase))
                    {
                        cur = line.Substring("SERVICE_NAME:".Length).Trim();
                    }
                    else if (line.StartsWith("STATE", StringComparison.OrdinalIgnoreCase) && cur != null)
                    {
                        if (types.Contains(ParseServiceName(cur).exe) && cur.Contains('@'))
                        {
                            // The state word is the last token of the STATE line. Example: STATE :
                            // 4 RUNNING yields RUNNING.
                            int lastSp = line.LastIndexOf(' ');
                            string tok = lastSp >= 0 ? line.Substring(lastSp + 1).Trim() : line;
                            out_.Add((cur, NormalizeScmState(tok)));
                        }
                        // The name is cleared after its STATE line so a later stray STATE line
                        // cannot be paired with it.
                        cur = null;
                    }
                }
            }
            catch { /* best effort */ }
            return out_;
        }

        /// <summary>Read the config file path a service is launched with (its -c= argument)
        /// and whether the file exists on disk.</summary>
        private static (string cfgPath, string cfgDir, bool present) ProbeServiceConfig(string serviceName)
        {
            // systemd: the unit's ExecStart line carries the config argument.
            if (!TORDEVAN.Common.IsWindows())
            {
                try
                {
                    // systemctl cat prints the unit file, whose ExecStart line is scanned for the
                    // config argument.
                    string txt = CaptureSystemctl("cat", serviceName);
                    string cfg = null;
                    foreach (string line in txt.Split('\n'))
                    {
                        string t = line.Trim();
                        if (!t.StartsWith("ExecStart=", StringComparison.Ordinal)) continue;
                        // In the systemd form the quote precedes the flag ("-c=path"), so the path
                        // runs from just after -c= to the next quote.
                        int q = t.IndexOf("\"-c=", StringComparison.Ordinal);
                        if (q >= 0)
                        {
                            // Example: ExecStart=/opt/dxfoo "-c=/p/a.json" -s=1 gives s at the a
                            // of /p and e at the closing quote, so cfg is /p/a.json.
                            int s = q + 4, e = t.IndexOf('"', s);
                            if (e > s) cfg = t.Substring(s, e - s);
                        }
                        else
                        {
                            // Without that quoted form, the path runs from after -c= to the next
                            // space or the end of the line.
                            int u = t.IndexOf("-c=", StringComparison.Ordinal);
                            if (u >= 0)
                            {
                                string rest = t.Substring(u + 3);
                                int sp = rest.IndexOf(' ');
                                cfg = sp >= 0 ? rest.Substring(0, sp) : rest.Trim();
                            }
                        }
                        // The first ExecStart line that yields a non-blank path wins.
                        if (!string.IsNullOrWhiteSpace(cfg)) break;
                    }
                    if (!string.IsNullOrWhiteSpace(cfg))
                    {
                        bool exists = File.Exists(cfg);
                        return (cfg, Path.GetDirectoryName(cfg), exists);
                    }
                }
                catch { /* unit unreadable */ }
                // The result is (null, null, false) when no config argument was found or the unit
                // could not be read.
                return (null, null, false);
            }
            try
            {
                string imagePath = null;
                // This runtime check repeats the platform test so the registry API is only reached
                // on Windows.
                if (OperatingSystem.IsWindows())
                {
                    try
                    {
                        // The service's registry ImagePath is tried first; sc qc is only run when
                        // it is missing or holds no -c= argument.
                        imagePath = Microsoft.Win32.Registry
                            .LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + serviceName)
                            ?.GetValue("ImagePath")?.ToString();
                    }
                    catch { }
                }
                if (!string.IsNullOrWhiteSpace(imagePath))
                {
                    var regRes = ParseConfigArg(imagePath);
                    if (regRes.cfgPath != null) return regRes;
                }
                string txt = CaptureSc("qc \"" + serviceName + "\"");
                foreach (string raw in txt.Split('\n'))
                {
                    string t = raw.Trim();
                    if (!t.StartsWith("BINARY_PATH_NAME", StringComparison.OrdinalIgnoreCase)) continue;
                    var qcRes = ParseConfigArg(t);
                    // The BINARY_PATH_NAME line is the only one examined; without a -c= in it the
                    // search stops.
                    if (qcRes.cfgPath == null) break;
                    return qcRes;
                }
            }
            catch { /* query unreadable */ }
            return (null, null, false);
        }

        /// <summary>Pull the -c=&lt;path&gt; argument out of a command-line string and test whether
        /// the file exists. Handles both quoted (-c="path") and unquoted (-c=path) forms.</summary>
        private static (string cfgPath, string cfgDir, bool present) ParseConfigArg(string t)
        {
            // The flag is found case-insensitively, so -C= also matches, and only its first
            // occurrence is used.
            int a = t.IndexOf("-c=", StringComparison.OrdinalIgnoreCase);
            if (a < 0) return (null, null, false);
            int i = a + 3;
            string cfg = null;
            // Here the quote follows the = (-c="path"), unlike the systemd form. Example:
            // "C:\dx\dxfoo.exe" -c="D:\p\a.json" -s=1 gives D:\p\a.json and directory D:\p.
            if (i < t.Length && t[i] == '"')
            {
                int e = t.IndexOf('"', i + 1);
                // A missing closing quote leaves cfg null, and the method returns the empty
                // result.
                if (e > i) cfg = t.Substring(i + 1, e - i - 1);
            }
            else
            {
                string rest = t.Substring(i).Trim();
                int sp = rest.IndexOf(' ');
                // The unquoted path ends at the first space, so a path containing spaces is cut
                // short there.
                cfg = sp >= 0 ? rest.Substring(0, sp) : rest;
            }
            if (string.IsNullOrWhiteSpace(cfg)) return (null, null, false);
            // present reflects the file's existence at probe time; a missing file still returns
            // its path and directory.
            bool exists = File.Exists(cfg);
            return (cfg, Path.GetDirectoryName(cfg), exists);
        }

        /// <summary>One row per dx* service joined with its project and whether that project
        /// is still registered (orphan = not registered).</summary>
        private List<ServiceInventory> BuildServiceInventory()
        {
            // Registered identities come from two sources, project folders under ProjectsRoot and
            // registry keys, compared case-insensitively; failures in either leave that source
            // out.
            var registered = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string projRoot = ProjectsRoot();
                if (Directory.Exists(projRoot))
                    foreach (string dir in Directory.GetDirectories(projRoot))
                        if (IsProjectFolder(dir)) registered.Add(ProjectIdentity(dir));
            }
            catch { }
            try
            {
                // The registry is read under _regLock, the same lock EnumerateRegisteredFolders
                // takes for registry paths.
                lock (_regLock) { foreach (var e in ReadRegistry()) registered.Add(e.Key); }
            }
            catch { }

            var rows = new List<ServiceInventory>();
            foreach (var svc in QueryDxServiceStates())
            {
                string key = svc.name;
                // Every service is probed for its config, which can start another sc or systemctl
                // process per service.
                var (cfgPath, cfgDir, present) = ProbeServiceConfig(key);

                string exe, project, cfg;
                if (!TORDEVAN.Common.IsWindows())
                {
                    // systemd unit name '<exe>@<instance>.service'; project and cfg come from
                    // the config path.
                    int at = key.IndexOf('@');
                    exe = at >= 0 ? key.Substring(0, at) : key;
                    cfg = string.IsNullOrEmpty(cfgPath) ? "" : Path.GetFileName(cfgPath);
                    project = string.IsNullOrEmpty(cfgDir) ? "" : ProjectIdentity(cfgDir);
                }
                else
                {
                    var parsed = ParseServiceName(key);
                    exe = parsed.exe;
                    project = parsed.project;
                    cfg = parsed.cfg;
                    // The config directory, when known, identifies the registered project.
                    if (!string.IsNullOrEmpty(cfgDir))
                    {
                        // A known config directory overrides the project parsed from the name, so
                        // orphan detection uses the folder's identity.
                        project = ProjectIdentity(cfgDir);
                    }
                }
                string container = "";
                try
                {
                    if (!string.IsNullOrEmpty(cfgDir))
                    {
                        // The container is taken from the parent of the config directory. Example:
                        // config dir D:\c\proj\ trims to D:\c\proj, whose parent D:\c is
                        // normalized.
                        string projDir = Path.GetDirectoryName(cfgDir.TrimEnd('\\', '/'));
                        container = NormalizeContainerName(projDir);
                    }
                }
                catch { }

                // A service whose project is empty or unregistered is marked orphan.
                rows.Add(new ServiceInventory
                {
                    name = key, exe = exe, project = project, cfg = cfg,
                    state = svc.state, configDir = cfgDir, configFile = cfgPath, configPresent = present,
                    orphan = !registered.Contains(project),
                    container = container
                });
            }
            return rows;
        }

        /// <summary>Publish the retained service snapshot: every dx* service row plus the
        /// running projects and console children.</summary>
        private void PublishOnsvcSnapshot()
        {
            try
            {
                List<ServiceInventory> inventory = BuildServiceInventory();
                var services = new List<Dictionary<string, object>>();
                foreach (var s in inventory)
                {
                    // configDir and configFile are left out of the published rows; a null
                    // container becomes an empty string.
                    services.Add(new Dictionary<string, object>
                    {
                        ["name"] = s.name,
                        ["exe"] = s.exe,
                        ["project"] = s.project,
                        ["cfg"] = s.cfg,
                        ["state"] = s.state,
                        ["configPresent"] = s.configPresent,
                        ["orphan"] = s.orphan,
                        ["container"] = s.container ?? ""
                    });
                }
                // The retained payload holds three arrays: services, projects and consoles. Any
                // failure drops this snapshot silently, and the next loop pass tries again.
                PublishRetained(OnsvcTopic, JsonSerializer.Serialize(new
                {
                    services,
                    projects = BuildProjectRunning(),
                    consoles = BuildConsoleChildren()
                }));
            }
            catch { }
        }

        // ===================================================== failover

        private void StartFailover(CancellationToken stop)
        {
            try
            {
                // Failover stays off unless its config says it is on, and then no manager is
                // created.
                FailoverCfg cfg = FailoverConfig();
                if (!cfg.IsOn) return;
                // The manager receives callbacks to publish state, resolve a project's directory
                // (null when that throws) and install a module.
                _failover = new FailoverManager(cfg, HostId, PublishFailoverState,
                    p =>
                    {
                        try { return ResolveProjectDir(p); }
                        catch { return null; }
                    },
                    InstallStartModule, (Action<string>)Log);
                _failover.Start();
                // The manager is disposed when the stop token fires; disposal errors are ignored.
                stop.Register(() =>
                {
                    try { _failover?.Dispose(); } catch { }
                });
            }
            catch (Exception ex)
            {
                Log("failover start: " + ex.Message);
            }
        }

        /// <summary>
        /// Each host publishes on its own topic under dxrun.&lt;HostId&gt;.
        /// </summary>
        private static string FailoverStateTopic => "xda.json://dxrun." + HostId + "/dx-failover/state";

        /// <summary>Publish this host's running modules and the modules it currently owns.</summary>
        private void PublishFailoverState()
        {
            try
            {
                var modules = new List<Dictionary<string, object>>();
                foreach (var s in BuildServiceInventory())
                {
                    // Only running services with both a project and a config name are advertised,
                    // since a partner needs both to start the same module.
                    if (IsRunningState(s.state) && !string.IsNullOrEmpty(s.project) && !string.IsNullOrEmpty(s.cfg))
                        modules.Add(new Dictionary<string, object> { ["project"] = s.project, ["json"] = s.cfg, ["name"] = s.exe });
                }
                var owns = new List<string[]>();
                // owns stays an empty list when there is no manager or the call throws.
                try { owns = _failover?.OwnedModules() ?? owns; } catch { }
                // The keys host, up, modules and owns are the ones OnFailoverSignal reads from
                // other hosts; ts is Unix seconds.
                PublishRetained(FailoverStateTopic, JsonSerializer.Serialize(new Dictionary<string, object>
                {
                    ["up"] = true,
                    ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                    ["host"] = HostId,
                    ["modules"] = modules,
                    ["owns"] = owns
                }));
            }
            catch (Exception ex)
            {
                Log("failover state publish: " + ex.Message);
            }
        }

        /// <summary>Install and start one enabled module of a project directory as a service.</summary>
        private bool InstallStartModule(string project, string dir, string moduleJson)
        {
            try
            {
                // A row matches on its exact name or on its file stem, case-insensitively, so
                // a.json and a name the same module.
                ModuleRow row = ReadModulesList(dir).FirstOrDefault(r =>
                    string.Equals(r.name, moduleJson, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFileNameWithoutExtension(r.name), Path.GetFileNameWithoutExtension(moduleJson), StringComparison.OrdinalIgnoreCase));
                // Missing or disabled modules are refused without spawning anything.
                if (row == null || !row.Enabled) return false;
                // The description, when present, is used as the module name; otherwise the
                // config's file stem is.
                string moduleName = !string.IsNullOrWhiteSpace(row.description) ? row.description : Path.GetFileNameWithoutExtension(row.name);
                if (!TORDEVAN.ConfigEdit.IsSafeModuleName(moduleName)) return false;
                // A config argument is passed only when the row names a .json file.
                string cfgArg = row.name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "-c=" + row.name : "";
                var output = new StringWriter();
                // The module is spawned with the row's autostart flag. Only exit code 0 counts as
                // success, and the spawn output is logged either way.
                int rc = SpawnModule(moduleName, JoinArgs(new[] { "-s=1", "-a=" + (row.autostart ? "1" : "0"), cfgArg }), dir, output);
                Log(output.ToString().Trim());
                return rc == 0;
            }
            catch (Exception ex)
            {
                Log("failover install-start '" + moduleJson + "': " + ex.Message);
                return false;
            }
        }

        /// <summary>Handle another host's failover state message: record its leases and, when it
        /// is the configured partner, report it alive (with its modules) or failed.</summary>
        public void OnFailoverSignal(string src, string payload)
        {
            // Signals are ignored until StartFailover has created a manager.
            if (_failover == null) return;
            try
            {
                FailoverCfg cfg = FailoverConfig();
                string host = null;
                bool up = false;
                var partnerModules = new List<PartnerModule>();
                var owns = new List<string[]>();
                if (!string.IsNullOrWhiteSpace(payload))
                {
                    using var doc = JsonDocument.Parse(payload);
                    JsonElement root = doc.RootElement;
                    host = root.TryGetProperty("host", out JsonElement h) ? h.GetString() : null;
                    // up is true only for a JSON true literal; a missing, false or other value
                    // counts as down.
                    up = root.TryGetProperty("up", out JsonElement u) && u.ValueKind == JsonValueKind.True;
                    if (root.TryGetProperty("modules", out JsonElement mods) && mods.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement m in mods.EnumerateArray())
                        {
                            partnerModules.Add(new PartnerModule
                            {
                                Project = m.TryGetProperty("project", out JsonElement p) ? p.GetString() : null,
                                ModuleJson = m.TryGetProperty("json", out JsonElement j) ? j.GetString() : null,
                                ModuleName = m.TryGetProperty("name", out JsonElement n) ? n.GetString() : null
                            });
                        }
                    }
                    if (root.TryGetProperty("owns", out JsonElement ownsEl) && ownsEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (JsonElement o in ownsEl.EnumerateArray())
                        {
                            // Lease entries that are not arrays of at least two items are skipped;
                            // each keeps its first two strings.
                            if (o.ValueKind == JsonValueKind.Array && o.GetArrayLength() >= 2)
                                owns.Add(new[] { o[0].GetString(), o[1].GetString() });
                        }
                    }
                }
                // Without a host field, the sender is taken from a "dxrun.<host>" source name.
                if (string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(src))
                {
                    // Example: source dxrun.hostA.lan gives host hostA.lan, since every part after
                    // the first is rejoined.
                    string[] parts = src.Split('.');
                    if (parts.Length >= 2 && parts[0] == "dxrun")
                        host = string.Join(".", parts[1..]);
                }
                // The host's own echoed state is ignored so it never tracks itself.
                if (string.Equals(host, HostId, StringComparison.Ordinal)) return;   // our own message

                // Leases are recorded for any sending host, not only the configured partner.
                foreach (string[] lease in owns)
                {
                    if (lease.Length >= 2 && !string.IsNullOrEmpty(lease[0]) && lease[1] != null)
                        _failover.OnLease(lease[0], lease[1], host);
                }
                if (!string.IsNullOrEmpty(cfg.partner) && string.Equals(host, cfg.partner, StringComparison.Ordinal))
                {
                    // An empty payload or an up flag that is not true marks the partner as failed.
                    if (string.IsNullOrWhiteSpace(payload) || !up)
                    {
                        _failover.OnPartnerFail();
                    }
                    else
                    {
                        // The partner is marked alive before its module list is stored.
                        _failover.OnPartnerAlive();
                        _failover.SetPartnerModules(partnerModules);
                    }
                }
            }
            catch (Exception ex)
            {
                Log("failover signal: " + ex.Message);
            }
        }

        // ===================================================== snapshot loop

        private void RequestOnsvcSnapshot()
        {
            // When the semaphore is already at its maximum count the kick is dropped; the pending
            // release still triggers a publish.
            try { _onsvcKick.Release(); }
            catch (SemaphoreFullException) { }
        }

        /// <summary>Publish the service snapshot when kicked, and at least every 3 seconds.</summary>
        private async Task OnsvcLoop(CancellationToken stop)
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    // The wait ends on a kick or after 3 seconds; both outcomes publish, so the
                    // snapshot refreshes at least that often.
                    await _onsvcKick.WaitAsync(TimeSpan.FromSeconds(3), stop);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                if (stop.IsCancellationRequested) break;
                PublishOnsvcSnapshot();
            }
        }

        // ===================================================== project file watching

        private static string FileChangeTopic => "xda.json://dxrun." + HostId + "/dx-project/onfile";

        private void StartFileWatch(CancellationToken stop)
        {
            try
            {
                // StopFileWatch is registered before any watcher is created, so cancellation also
                // tears down watchers created later.
                stop.Register(StopFileWatch);
                // The stopping flag is cleared first because both reconcile methods return early
                // while it is set.
                _watchStopping = false;
                ReconcileWatchers();
                StartRootWatcher();
                WatchReconcileLoop(stop);
                // The count covers project watchers created by the first reconcile.
                Log("file-watch started (" + _watchers.Count + " project(s)).");
            }
            catch (Exception ex)
            {
                Log("file-watch start: " + ex.Message);
            }
        }

        /// <summary>Registered project folders (full path → identity): the project folders under
        /// ProjectsRoot plus the registry's paths.</summary>
        private Dictionary<string, string> EnumerateRegisteredFolders()
        {
            // Keys are full paths without a trailing separator, so one folder reached through both
            // sources maps to a single entry.
            var folders = new Dictionary<string, string>(PathKeyCmp);
            try
            {
                string projRoot = ProjectsRoot();
                if (Directory.Exists(projRoot))
                {
                    foreach (string dir in Directory.GetDirectories(projRoot))
                    {
                        if (IsProjectFolder(dir))
                            folders[Path.GetFullPath(dir).TrimEnd('\\', '/')] = Path.GetFileName(dir);
                    }
                }
            }
            catch { }
            try
            {
                lock (_regLock)
                {
                    foreach (var kv in ReadRegistryPaths())
                    {
                        // Registry paths count only if they are non-empty project folders. They
                        // never replace an identity already taken from ProjectsRoot.
                        if (string.IsNullOrEmpty(kv.Key) || !IsProjectFolder(kv.Key)) continue;
                        string full = Path.GetFullPath(kv.Key).TrimEnd('\\', '/');
                        if (!folders.ContainsKey(full))
                            folders[full] = kv.Value;
                    }
                }
            }
            catch { }
            return folders;
        }

        /// <summary>Add watchers for newly registered folders, drop those no longer registered
        /// and tombstone their config index topics.</summary>
        private void ReconcileWatchers()
        {
            // Removed folders are collected under the lock, and their tombstones are published
            // after it is released.
            var removed = new List<(string ident, string dir)>();
            lock (_watchLock)
            {
                // Nothing is added or removed once stopping has begun.
                if (_watchStopping) return;
                Dictionary<string, string> folders = EnumerateRegisteredFolders();
                foreach (var kv in folders)
                {
                    string dir = kv.Key;
                    string ident = kv.Value;
                    if (_watchers.ContainsKey(dir))
                    {
                        // Existing watchers are kept, and only their identity is refreshed in case
                        // the registry renamed the project.
                        _watchIdent[dir] = ident;
                        continue;
                    }
                    try
                    {
                        // A watcher is created only for a folder that exists and for which
                        // ConfineExternalDir returns null; an error for one folder is logged and
                        // the rest continue.
                        if (Directory.Exists(dir) && ConfineExternalDir(dir) == null)
                        {
                            _watchIdent[dir] = ident;
                            _watchers[dir] = MakeWatcher(dir);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log("file-watch add '" + dir + "': " + ex.Message);
                    }
                }
                foreach (string dir in _watchers.Keys.ToList())
                {
                    if (folders.ContainsKey(dir)) continue;
                    // The identity falls back to the folder name when none was recorded.
                    _watchIdent.TryGetValue(dir, out string ident);
                    DisposeWatcher(dir);
                    removed.Add((ident ?? Path.GetFileName(dir), dir));
                }
            }
            foreach (var (ident, dir) in removed)
            {
                try
                {
                    // An empty retained message on the project's config index topic clears what
                    // subscribers had for it.
                    PublishRetained(ConfigIndexTopic(ident, dir), "");
                }
                catch (Exception ex)
                {
                    Log("reconcile tombstone '" + ident + "': " + ex.Message);
                }
            }
            // Container watchers are reconciled on every pass, including passes that changed no
            // project watcher.
            ReconcileContainerWatchers();
        }

        /// <summary>Keep one non-recursive watcher per container root; a change rescans the
        /// containers and reconciles the project watchers.</summary>
        private void ReconcileContainerWatchers()
        {
            lock (_watchLock)
            {
                if (_watchStopping) return;
                // Root names compare case-insensitively on Windows and ordinally elsewhere, and
                // blank entries are dropped.
                var roots = new HashSet<string>(ContainerRoots().Where(r => !string.IsNullOrWhiteSpace(r)),
                    TORDEVAN.Common.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
                foreach (string root in roots)
                {
                    if (_containerWatchers.ContainsKey(root)) continue;
                    try
                    {
                        // Missing roots and reparse points are skipped and retried on the next
                        // reconcile.
                        if (!Directory.Exists(root) || IsReparsePoint(root)) continue;
                        var watcher = new FileSystemWatcher(root)
                        {
                            IncludeSubdirectories = false,
                            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite
                        };
                        // Any create, delete or rename directly in the root rescans the containers
                        // and then reconciles project watchers. Errors are swallowed so the
                        // watcher thread keeps running.
                        FileSystemEventHandler onChange = (_, __) =>
                        {
                            try
                            {
                                ScanContainerRoots();
                                ReconcileWatchers();
                            }
                            catch { }
                        };
                        watcher.Created += onChange;
                        watcher.Deleted += onChange;
                        watcher.Renamed += (_, __) => onChange(null, null);
                        watcher.EnableRaisingEvents = true;
                        _containerWatchers[root] = watcher;
                    }
                    catch (Exception ex)
                    {
                        Log("container watch add '" + root + "': " + ex.Message);
                    }
                }
                // Watchers for roots no longer listed are removed, then disabled and disposed,
                // with errors ignored.
                foreach (string root in _containerWatchers.Keys.ToList())
                {
                    if (!roots.Contains(root) && _containerWatchers.TryRemove(root, out FileSystemWatcher old))
                    {
                        try
                        {
                            old.EnableRaisingEvents = false;
                            old.Dispose();
                        }
                        catch { }
                    }
                }
            }
        }
    }
}
