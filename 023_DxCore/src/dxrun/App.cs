/*
 * Handles per-module start, stop, restart and status requests for a project folder, plus the
 * persisted settings file dxrun.json in the projects root. In console mode a module is a child
 * process tracked per project in _consoleChildren, stopped gracefully and then killed. In service
 * mode the module executable is run with -s=1 to install and start, or -s=u to uninstall. Settings
 * are read with a fallback to the .bak file and with legacy migrations. The savers read the whole
 * file, change one section and write it back through AtomicWriteAllText, most of them under
 * _regLock. Root lists are deduplicated by resolved real path, ignoring case on Windows only.
 */
namespace dxrun;
using TORDEVAN;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;
using System.Runtime.Versioning;




internal sealed partial class ServiceBackend {
    /// <summary>
    /// Builds the reply for a status request and echoes reqId as id in every branch. When
    /// confinement fails, the second out value of TryConfine is returned as the error text.
    /// </summary>
    object HandleSvcState(string dir, string relPath, string reqId) {
        if (!ConfigWriter.TryConfine(dir, relPath, out _, out var rp))
            return new { id = reqId, ok = false, error = rp };
        // For the project's module list file, the reply gives the project-wide running state
        // rather than one module's state. Null relPath becomes "" first.
        if (string.Equals(Path.GetFileName(relPath ?? ""), ModulesListFile, StringComparison.OrdinalIgnoreCase)) {
            bool anyP = ProjectAnyRunning(dir);
            return new { id = reqId, ok = true, module = Path.GetFileName(dir), running = anyP,
                         state = anyP ? "Running" : "Stopped" };
        }
        var t = ModuleTypeFor(dir, relPath);
        if (string.IsNullOrWhiteSpace(t) || !TORDEVAN.ConfigEdit.IsSafeModuleName(t))
            return new { id = reqId, ok = false, error = "no module name." };
        // When no row exists, autostart defaults to true, verbose to "" and enabled to true, so a
        // module without a row still reports usable defaults.
        var row = RowForConfig(dir, relPath);
        bool  adefault = row?.autostart  ?? true;
        string mode     = ResolveRunMode(dir, relPath);
        string verbose  = row?.verbose   ?? "";
        bool  enabled   = row == null || row.Enabled;   // no row → default true
        // Console modules have no service, so the reply gives state "console" and a null serviceId
        // without querying services.
        if (string.Equals(mode, "console", StringComparison.OrdinalIgnoreCase))
            return new { id = reqId, ok = true, runMode = mode, serviceId = (string?)null, state = "console",
                         autostart = adefault, verbose = verbose, enabled = enabled };
        var (svc, state) = FindServiceForConfig(dir, relPath);
        return new { id = reqId, ok = true, runMode = mode, serviceId = svc, state = state,
                     autostart = adefault, verbose = verbose, enabled = enabled };
    }

    (bool ok, string? error) HandleStart(string dir, string relPath) => StartModule(dir, relPath);

    (bool ok, string? error) HandleStop(string dir, string relPath) => StopModule(dir, relPath);

    (bool ok, string? error) HandleRestart(string dir, string relPath) {
        // Console restart stops the old process first. It sends a graceful stop, polls up to 20 ×
        // 100 ms = 2 s, then kills any remaining children for the module before relaunching.
        if (string.Equals(ResolveRunMode(dir, relPath), "console", StringComparison.OrdinalIgnoreCase)) {
            string t = ModuleTypeFor(dir, relPath);
            if (IsModuleRunning(dir, relPath)) {
                GracefulStopConsole(dir, t);
                for (int i = 0; i < 20 && IsModuleRunning(dir, relPath); i++) Thread.Sleep(100);
                // The kill runs whether or not the poll saw the process exit, so a process that
                // ignored the graceful stop is still gone before StartModule launches a new one.
                KillConsoleChildren(dir, t);
            }
            return StartModule(dir, relPath);
        }
        // In service mode the stop result is not checked; the restart returns whatever StartModule
        // returns.
        StopModule(dir, relPath);
        return StartModule(dir, relPath);
    }

    /// <summary>
    /// A console module counts as running if any tracked child of this project has not exited and
    /// has a process name equal to the module type, ignoring case. A service module counts as
    /// running only in state "Running".
    /// </summary>
    bool IsModuleRunning(string dir, string relPath) {
        string module = ModuleTypeFor(dir, relPath);
        if (string.Equals(ResolveRunMode(dir, relPath), "console", StringComparison.OrdinalIgnoreCase)) {
            if (!_consoleChildren.TryGetValue(ConsoleKey(dir), out var kids)) return false;
            // Reading HasExited or ProcessName can throw for a process that is gone, so such a
            // child counts as not running rather than failing the check.
            return kids.Any(c => { try { return !c.proc.HasExited
                && string.Equals(c.proc.ProcessName, module, StringComparison.OrdinalIgnoreCase); } catch { return false; } });
        }
        return FindServiceForConfig(dir, relPath).state == "Running";
    }

    // Per-MODULE start/stop/restart. Controls the one module owning relPath.
    // Service mode runs `<module> -s=1`/`-s=u` (install/uninstall).
    // Console mode launches / kills that module's interactive process.
    (bool ok, string? error) StartModule(string dir, string relPath) {
        // The checks run in order: path confinement, a safe module name, then the module type
        // installed. This keeps an unsafe or unknown name from ever reaching a process launch.
        if (!ConfigWriter.TryConfine(dir, relPath, out var abs, out var rp))
            return (false, rp);
        string module = ModuleTypeFor(dir, relPath);
        if (string.IsNullOrWhiteSpace(module) || !TORDEVAN.ConfigEdit.IsSafeModuleName(module))
            return (false, "invalid module.");
        if (!InstalledModuleTypes().Any(t => string.Equals(t, module, StringComparison.OrdinalIgnoreCase)))
            return (false, $"module type '{module}' is not installed — link this module to an installed type in DX Edit first.");
        // Only the config's file name is passed as -c=, so the module resolves it relative to the
        // project folder dir.
        string cfg        = Path.GetFileName(abs);
        // A missing row means autostart, so the install argument becomes -a=1.
        bool   autostart  = RowForConfig(dir, relPath)?.autostart ?? true;
        var sw            = new StringWriter();

        if (string.Equals(ResolveRunMode(dir, relPath), "console", StringComparison.OrdinalIgnoreCase)) {
            if (!LaunchConsoleChild(Path.GetFileName(dir), module, Path.GetFileNameWithoutExtension(abs),
                                    JoinArgs("-c=" + cfg), dir, sw))
                return (false, $"could not start console module '{module}'.");
            return (true, null);
        }

        // A non-zero exit code from the install run is reported with rc included, and no state
        // polling happens.
        int rc = SpawnModule(module, JoinArgs("-s=1", "-a=" + (autostart ? "1" : "0"), "-c=" + cfg), dir, sw);
        if (rc != 0) return (false, $"module '{module}' failed to install/start (rc={rc}).");
        string state = "Unknown";
        // A successful install is confirmed by polling the service state 12 times, 500 ms apart,
        // about 6 s in all. If it never reads "Running", the last state seen goes into the error.
        for (int i = 0; i < 12; i++) {
            state = FindServiceForConfig(dir, relPath).state;
            if (state == "Running") return (true, null);
            Thread.Sleep(500);
        }
        return (false, $"module '{module}' installed but did not reach Running (state: {state}).");
    }

    (bool ok, string? error) StopModule(string dir, string relPath) {
        if (!ConfigWriter.TryConfine(dir, relPath, out var abs, out var rp))
            return (false, rp);
        string module = ModuleTypeFor(dir, relPath);
        if (string.IsNullOrWhiteSpace(module) || !TORDEVAN.ConfigEdit.IsSafeModuleName(module))
            return (false, "invalid module.");
        string cfg = Path.GetFileName(abs);
        // Console stop returns at once. The kill for processes that ignore the graceful request
        // runs later on a background task.
        if (string.Equals(ResolveRunMode(dir, relPath), "console", StringComparison.OrdinalIgnoreCase)) {
            GracefulStopConsole(dir, module);
            ScheduleConsoleKill(dir, module);                      // reap after grace; other modules unaffected
            return (true, null);
        }
        // The uninstall exit code is not inspected, and service stop always reports success once
        // the name checks pass.
        SpawnModule(module, JoinArgs("-s=u", "-c=" + cfg), dir, new StringWriter()); // -s=u = uninstall
        return (true, null);
    }

    /// <summary>
    /// The target processes are chosen now, under the kids lock, and killed after StopGraceMs. A
    /// process launched after this call is therefore never targeted.
    /// </summary>
    void ScheduleConsoleKill(string dir, string module) {
        var targets = new List<System.Diagnostics.Process>();
        if (_consoleChildren.TryGetValue(ConsoleKey(dir), out var kids))
            lock (kids) foreach (var c in kids) {
                // Only children whose process name matches this module are taken, so other modules
                // of the same project keep running.
                try { if (!c.proc.HasExited && string.Equals(c.proc.ProcessName, module, StringComparison.OrdinalIgnoreCase)) targets.Add(c.proc); } catch { }
            }
        _ = Task.Run(async () => {
            try { await Task.Delay(StopGraceMs); } catch { }
            // Processes that exited during the grace period are skipped. The others are killed
            // with their whole process tree, and errors are ignored.
            foreach (var p in targets) { try { if (!p.HasExited) p.Kill(entireProcessTree: true); } catch { } }
        });
    }

    void PublishConfigReply(string topic, object reply) =>
        Publish(topic, JsonSerializer.Serialize(reply));

    // Per-project state folder name: the DX project name, else the folder name, else "default",
    // with invalid file-name characters replaced by '_'.
    static string ProjectStateFolder(string dir) {
        // dir is trimmed of trailing separators before taking its base name, so "/srv/proj/" with
        // no DX project name gives "proj".
        string name = ProjectNameFromConfig(Path.Combine(dir, "dx.json")) ?? "";

        if (string.IsNullOrWhiteSpace(name)) {
            name = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        }
        if (string.IsNullOrWhiteSpace(name)) {
            name = "default";
        }
        // Each invalid file-name character becomes '_', so the result is usable as a single folder
        // name.
        foreach (char c in Path.GetInvalidFileNameChars()) {
            name = name.Replace(c, '_');
        }
        return name;
    }

    // The project's identity: the DX name when set, not "DEM0" and distinct from the folder
    // basename; else the folder basename; else the DX name.
    static string? ProjectIdentity(string dir) {
        // A null dir is read as "". The folder name is compared with the DX name
        // case-insensitively only on Windows, matching file-system behaviour.
        string folder = Path.GetFileName((dir ?? "").TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
        string? dxName = ProjectNameFromConfig(Path.Combine(dir ?? "", "dx.json"));
        var cmp = TORDEVAN.Common.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // For example, folder "alpha" with DX name "Alpha" on Windows counts as equal, so the
        // folder name "alpha" is returned instead of the DX name.
        if (!string.IsNullOrWhiteSpace(dxName) && !string.Equals(dxName, "DEM0", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(dxName, folder, cmp)) return dxName;
        if (!string.IsNullOrWhiteSpace(folder)) return folder;
        // Reached only when the folder name is blank, so the DX name, possibly null, is the last
        // resort.
        return dxName;
    }

    // servers[0].project from a dx.json; null if missing, blank or unreadable.
    static string ProjectNameFromConfig(string configPath) {
        try {
            if (!File.Exists(configPath)) return null;
            var root = JsonNode.Parse(File.ReadAllText(configPath)) as JsonObject;
            var servers = root?["servers"] as JsonArray;
            var s0 = servers is { Count: > 0 } ? servers[0] as JsonObject : null;
            // GetValue<string> throws when "project" is not a JSON string; the catch turns that
            // into null like any other read or parse failure.
            string n = s0?["project"]?.GetValue<string>();
            return string.IsNullOrWhiteSpace(n) ? null : n;
        } catch { return null; }
    }

    // Default location for projects. Overridable with DX_PROJECTS_ROOT.
    // Non-Windows → a per-machine folder; Windows → the interactive console user's
    // Documents\DX Projects, else the first real user profile's, else the running account's.
    static string ProjectsRoot() {
        // A non-blank DX_PROJECTS_ROOT wins on every platform, ahead of all other probing.
        string envRoot = Environment.GetEnvironmentVariable("DX_PROJECTS_ROOT");
        if (!string.IsNullOrWhiteSpace(envRoot)) return envRoot;

        if (!TORDEVAN.Common.IsWindows())
            return "/var/lib/lanvilor/dx/projects";

        try {
            // On Windows the interactive user's Documents is tried first. It is used only if that
            // folder exists; otherwise the search continues.
            string u = InteractiveConsoleUser();
            if (!string.IsNullOrWhiteSpace(u)) {
                string docs = Path.Combine(@"C:\Users", u, "Documents");
                if (Directory.Exists(docs)) return Path.Combine(docs, "DX Projects");
            }
        } catch { /* fall through */ }

        try {
            // Profiles are visited in file-system enumeration order, and the first that has a
            // Documents folder wins. Shared and default profiles, including any name starting with
            // "default", are skipped.
            foreach (var dir in Directory.EnumerateDirectories(@"C:\Users")) {
                string name = Path.GetFileName(dir);
                if (name.Equals("Public", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Default", StringComparison.OrdinalIgnoreCase) ||
                    name.StartsWith("default", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("All Users", StringComparison.OrdinalIgnoreCase)) continue;
                string docs = Path.Combine(dir, "Documents");
                if (Directory.Exists(docs)) return Path.Combine(docs, "DX Projects");
            }
        } catch { /* fall through */ }

        // Last resort: the Documents folder of the account running this process.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DX Projects");
    }

    // Atomic config write: temp beside the target, then overwrite-replace
    // — a crash mid-write never leaves a half-written config on disk.
    static void AtomicWriteAllText(string path, string content) {
        // The temp file sits beside the target, so the replace stays on one volume. File.Replace
        // keeps the previous content as path.bak, which ReadDxRunFile falls back to when the
        // primary is corrupt.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, content);
        if (File.Exists(path)) File.Replace(tmp, path, path + ".bak");
        else File.Move(tmp, path);
    }

    // Parse one dxrun.json file; null if missing/corrupt (caller decides on backup fallback).
    static DxRunFile TryReadDxRun(string path) {
        // Property names match case-insensitively. Any exception gives null, and so does a file
        // holding just JSON null.
        try { return JsonSerializer.Deserialize<DxRunFile>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
        catch { return null; }
    }

    // dxrun.json = the services' settings file: projects index + failover + allow/deny roots +
    // container roots + servers. A missing file is seeded from the legacy registry; a corrupt
    // primary falls back to the atomic-write .bak.
    static DxRunFile ReadDxRunFile() {
        try {
            // The flag is reset at the start of every call, so it reflects only this read on this
            // thread.
            _dxRunReadFailed = false;
            string path = Path.Combine(ProjectsRoot(), "dxrun.json");
            // A missing file is seeded from the legacy registry in memory only. Nothing is written
            // here; the next save persists it.
            if (!File.Exists(path)) {
                var fresh = new DxRunFile();
                string legacy = LegacyRegistryPath();
                if (File.Exists(legacy)) {
                    var old = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(legacy));
                    if (old != null) fresh.projects = MigrateRegistryToPathKeyed(old);
                }
                return fresh;
            }
            var d = TryReadDxRun(path);
            // A corrupt primary is retried from path.bak, which AtomicWriteAllText left behind. If
            // both fail, an empty settings object is returned and logged as critical.
            if (d == null) {
                string bak = path + ".bak";
                if (File.Exists(bak)) d = TryReadDxRun(bak);
                if (d == null) {
                    Log($"CRITICAL: dxrun.json at {path} is corrupt and no valid backup exists.");
                    return new DxRunFile();
                }
                Log($"WARN: dxrun.json was corrupt — recovered from {bak}.");
            }
            // Migrations and null-list repair run on every read, so callers can assume non-null
            // root lists and a path-keyed projects map.
            d.projects = MigrateRegistryToPathKeyed(d.projects);
            d.allowRoots ??= new List<string>();
            d.denyRoots ??= new List<string>();
            d.containerRoots ??= new List<string>();
            MigrateEngineConfig(d);
            return d;
        } catch { _dxRunReadFailed = true; return new DxRunFile(); }
    }

    /// <summary>
    /// Thread-static, so one thread's failed read cannot make another thread's save throw. The flag
    /// is meaningful only right after ReadDxRunFile on the same thread.
    /// </summary>
    [ThreadStatic] static bool _dxRunReadFailed;

    // Like ReadDxRunFile, but throws when the file could not be read, so a save never overwrites it.
    static DxRunFile ReadDxRunFileForWrite() {
        // The flag must be read immediately after the call on this thread, before any other
        // ReadDxRunFile call resets it.
        var f = ReadDxRunFile();
        if (_dxRunReadFailed) throw new IOException("dxrun.json could not be read.");
        return f;
    }

    // Legacy root-level brokerUrl/brokerPort → servers[] entry (only when no servers exist);
    // then drop the retired root keys. Idempotent.
    static void MigrateEngineConfig(DxRunFile f) {
        // With no unknown root keys there is nothing to migrate or drop.
        if (f.extra == null) return;
        if (f.servers == null || f.servers.Count == 0) {
            if (f.extra.TryGetValue("brokerUrl", out var u)) {
                string host = u.ValueKind == JsonValueKind.String ? u.GetString() : "127.0.0.1";
                int port = f.extra.TryGetValue("brokerPort", out var p) && p.ValueKind == JsonValueKind.Number
                    ? p.GetInt32() : 1883;
                f.servers = new List<JsonElement> { JsonSerializer.SerializeToElement(new Dictionary<string, object>
                    { ["url"] = $"{host}:{port}" }) };
            }
        }
        // The retired keys are removed even when servers already existed and no migration
        // happened. Running this again therefore changes nothing.
        foreach (var k in new[] { "brokerUrl", "brokerPort", "defaultAutostart", "verbose",
                                  "projectsRoot", "logPath", "logLevel" })
            f.extra.Remove(k);
    }

    // Keyed-by-name (old format) if some value is a rooted path while its key isn't.
    // Converts to path-keyed.
    static Dictionary<string, string> MigrateRegistryToPathKeyed(Dictionary<string, string> m) {
        // Keys compare case-insensitively on every platform, and a null map gives an empty result.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (m == null) return result;
        // One entry with a rooted value and an unrooted key swaps keys and values for the whole
        // map. For example, {"Alpha": "C:\p\alpha"} becomes {"C:\p\alpha": "Alpha"}.
        bool editedBeforeRun = m.Any(kv => !string.IsNullOrWhiteSpace(kv.Value) &&
            Path.IsPathRooted(kv.Value) && !Path.IsPathRooted(kv.Key));
        // Trim a trailing separator so equal roots compare equal and the same folder isn't listed twice.
        foreach (var kv in m) {
            string dir = (editedBeforeRun ? kv.Value : kv.Key) ?? "";
            string name = (editedBeforeRun ? kv.Key : kv.Value) ?? "";
            if (string.IsNullOrWhiteSpace(dir)) continue;
            // GetFullPath normalizes the key. A later entry that resolves to the same folder
            // overwrites an earlier one, and paths that cannot be resolved are dropped.
            try { result[Path.GetFullPath(dir).TrimEnd('\\', '/')] = name; } catch { }
        }
        return result;
    }

    // Legacy registry-file path.
    static string LegacyRegistryPath() {
        // The legacy file lives at a fixed machine-wide location, separate from ProjectsRoot; it
        // is read only to seed a missing dxrun.json.
        if (!TORDEVAN.Common.IsWindows())
            return "/var/lib/lanvilor/dx/projects.json";
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                            "Lanvilor", "DX", "projects.json");
    }



    // dxrun.json in the projects root.
    static string RegistryPath() => Path.Combine(ProjectsRoot(), "dxrun.json");

    // Path→name map from dxrun.json.
    static Dictionary<string, string> ReadRegistryPaths() => ReadDxRunFile().projects;

    // Name→path, first registration wins.
    static Dictionary<string, string> ReadRegistry() {
        // Inverts the path-keyed map into name → path. Blank names are skipped, and for a
        // duplicate name the first folder in enumeration order is kept.
        var m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in ReadRegistryPaths()) {
            if (!string.IsNullOrWhiteSpace(kv.Value) && !m.ContainsKey(kv.Value))
                m[kv.Value] = kv.Key;
        }
        return m;
    }

    // Stores servers[] in dxrun.json.
    static void SaveEngineServers(JsonArray servers) {
       // The read-modify-write runs under _regLock, so a concurrent save of another section cannot
       // be lost. Failures propagate to the caller.
       lock (_regLock) {
        var f = ReadDxRunFileForWrite();
        var list = new List<JsonElement>();
        // The JsonArray is re-parsed and each element cloned, because JsonElements from a
        // JsonDocument cannot be used after the document is disposed.
        using (var doc = JsonDocument.Parse(servers.ToJsonString()))
            foreach (var e in doc.RootElement.EnumerateArray()) list.Add(e.Clone());
        f.servers = list;
        string path = RegistryPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        AtomicWriteAllText(path, JsonSerializer.Serialize(f, new JsonSerializerOptions { WriteIndented = true }));
        // Outside Windows the file is limited to owner read/write and group read (0640). Failure
        // to set the mode is ignored.
        if (!TORDEVAN.Common.IsWindows())
            try { File.SetUnixFileMode(path, UnixFileMode.GroupRead | UnixFileMode.UserWrite | UnixFileMode.UserRead); } catch { }
       }
    }

    static void SaveRegistry(Dictionary<string, string> reg) {
        try {
            // Every exception is swallowed here, including the IOException from a failed read. A
            // save after an unreadable file is silently dropped instead of overwriting it.
            var f = ReadDxRunFileForWrite();     // preserve non-project keys verbatim (allowRoots/containerRoots/servers/…)
            f.projects = reg;
            string path = RegistryPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            AtomicWriteAllText(path, JsonSerializer.Serialize(f, new JsonSerializerOptions { WriteIndented = true }));
            if (!TORDEVAN.Common.IsWindows())
                try { File.SetUnixFileMode(path, UnixFileMode.GroupRead | UnixFileMode.UserWrite | UnixFileMode.UserRead); } catch { }
        } catch { }
    }

    // ---- Autostart failover config + persistence (same atomic-write method as registry) ----
    static FailoverCfg FailoverConfig() => ReadDxRunFile().failover ?? new FailoverCfg();

    static void SaveFailover(FailoverCfg cfg) {
       // Exceptions, including a failed read, are swallowed, so the caller gets no sign that the
       // failover settings were not saved.
       lock (_regLock) {  // atomic read-modify-write so a concurrent registry/engine write can't drop the failover
        try {
            var f = ReadDxRunFileForWrite();
            f.failover = cfg;
            string path = RegistryPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            AtomicWriteAllText(path, JsonSerializer.Serialize(f, new JsonSerializerOptions { WriteIndented = true }));
            if (!TORDEVAN.Common.IsWindows())
                try { File.SetUnixFileMode(path, UnixFileMode.GroupRead | UnixFileMode.UserWrite | UnixFileMode.UserRead); } catch { }
        } catch { }
       }
    }

    // ---- persisted allow-list ----
    static List<string> AllowRoots() => ReadDxRunFile().allowRoots ?? new List<string>();

    // Permits a folder (deduplicated by resolved real path).
    static void AllowExternalRoot(string? parentDir) {
        if (string.IsNullOrWhiteSpace(parentDir)) return;
        lock (_regLock) {
            var f = ReadDxRunFileForWrite();
            f.allowRoots ??= new List<string>();
            // The real path, or the raw path when LinuxRealPath gives null, is trimmed of a
            // trailing separator. The comparison is case-insensitive only on Windows.
            string real = (LinuxRealPath(parentDir) ?? parentDir).TrimEnd(Path.DirectorySeparatorChar);
            var cmp = TORDEVAN.Common.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            if (f.allowRoots.Any(a => string.Equals((LinuxRealPath(a) ?? a).TrimEnd(Path.DirectorySeparatorChar), real, cmp))) return;
            // The path is stored as given, not its resolved form. Later comparisons resolve each
            // stored entry again.
            f.allowRoots.Add(parentDir);
            string path = RegistryPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            AtomicWriteAllText(path, JsonSerializer.Serialize(f, new JsonSerializerOptions { WriteIndented = true }));
            if (!TORDEVAN.Common.IsWindows())
                try { File.SetUnixFileMode(path, UnixFileMode.GroupRead | UnixFileMode.UserWrite | UnixFileMode.UserRead); } catch { }
        }
    }

    // Un-permit an allow-roots entry, matched by resolved real path.
    static void RemoveAllowRoot(string dir) {
        if (string.IsNullOrWhiteSpace(dir)) return;
        lock (_regLock) {
            var f = ReadDxRunFileForWrite();
            if (f.allowRoots == null || f.allowRoots.Count == 0) return;
            var cmp  = TORDEVAN.Common.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            string real = (LinuxRealPath(dir) ?? dir).TrimEnd(Path.DirectorySeparatorChar);
            // Every entry resolving to the same real path is removed, so duplicates written by
            // other means are also cleared.
            int removed = f.allowRoots.RemoveAll(a => string.Equals(
                (LinuxRealPath(a) ?? a).TrimEnd(Path.DirectorySeparatorChar), real, cmp));
            // When nothing matched, the file is left untouched and no write happens.
            if (removed == 0) return;
            string path = RegistryPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            AtomicWriteAllText(path, JsonSerializer.Serialize(f, new JsonSerializerOptions { WriteIndented = true }));
            if (!TORDEVAN.Common.IsWindows())
                try { File.SetUnixFileMode(path, UnixFileMode.GroupRead | UnixFileMode.UserWrite | UnixFileMode.UserRead); } catch { }
        }
    }

    // ---- container roots ----
    // Basename with ' ' and '.' → '_'; lowercased on Windows only, so "MyAlts.tld" → "myalts_tld"
    // there and "MyAlts_tld" elsewhere.
    static string NormalizeContainerName(string path) {
        // Trailing separators are trimmed first, so "C:\x\" yields "x". A path with no base name
        // gives "", which callers treat as "no name".
        string b = Path.GetFileName((path ?? "").TrimEnd('\\', '/'));
        if (string.IsNullOrEmpty(b)) return "";
        b = b.Replace(' ', '_').Replace('.', '_');
        return TORDEVAN.Common.IsWindows() ? b.ToLowerInvariant() : b;
    }

    // True if dir is ProjectsRoot itself or any registered container root (realpath-resolved comparison).
    static bool IsRegisteredContainerRoot(string dir) {
        if (string.IsNullOrWhiteSpace(dir)) return false;
        string real = (LinuxRealPath(dir) ?? dir).TrimEnd('\\', '/');
        var cmp = TORDEVAN.Common.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // ProjectsRoot always counts as a container root, even though it is not stored in
        // containerRoots.
        if (string.Equals((LinuxRealPath(ProjectsRoot()) ?? ProjectsRoot()).TrimEnd('\\', '/'), real, cmp))
            return true;
        return ContainerRoots().Any(r => !string.IsNullOrWhiteSpace(r)
                                      && string.Equals((LinuxRealPath(r) ?? r).TrimEnd('\\', '/'), real, cmp));
    }

    // True if the candidate's normalized container name equals that of a different registered
    // root (ProjectsRoot or a container root). `exceptRealPath` is never its own clash.
    static bool ClashesExistingContainerName(string candidatePath, string exceptRealPath) {
        string nn = NormalizeContainerName(candidatePath);
        if (string.IsNullOrEmpty(nn)) return false;
        string? ex = string.IsNullOrWhiteSpace(exceptRealPath) ? null
                   : (LinuxRealPath(exceptRealPath) ?? exceptRealPath).TrimEnd('\\', '/');
        var cmp = TORDEVAN.Common.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var roots = new List<string> { ProjectsRoot() };
        roots.AddRange(ContainerRoots());
        foreach (var root in roots) {
            if (string.IsNullOrWhiteSpace(root)) continue;
            string rr = (LinuxRealPath(root) ?? root).TrimEnd('\\', '/');
            // The root whose real path equals exceptRealPath is skipped, so renaming or re-adding
            // a root does not clash with itself.
            if (ex != null && string.Equals(rr, ex, cmp)) continue;
            // Names are compared ordinally after normalization, which already lowercased them on
            // Windows. On Linux, "/a/My Alts" and "/b/My.Alts" both become "My_Alts" and clash.
            if (string.Equals(NormalizeContainerName(root), nn, StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    // The persisted container roots.
    static List<string> ContainerRoots() => ReadDxRunFile().containerRoots ?? new List<string>();

    // Registers a container root. Idempotent; deduplicated by resolved real path.
    static void AddContainerRoot(string dir) {
        // Same read-modify-write as AllowExternalRoot, under _regLock. Nothing is written when an
        // entry with the same real path already exists.
        if (string.IsNullOrWhiteSpace(dir)) return;
        lock (_regLock) {
            var f = ReadDxRunFileForWrite();
            f.containerRoots ??= new List<string>();
            string real = (LinuxRealPath(dir) ?? dir).TrimEnd(Path.DirectorySeparatorChar);
            var cmp = TORDEVAN.Common.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            if (f.containerRoots.Any(a => string.Equals((LinuxRealPath(a) ?? a).TrimEnd(Path.DirectorySeparatorChar), real, cmp)))
                return;
            f.containerRoots.Add(dir);
            string path = RegistryPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            AtomicWriteAllText(path, JsonSerializer.Serialize(f, new JsonSerializerOptions { WriteIndented = true }));
            if (!TORDEVAN.Common.IsWindows())
                try { File.SetUnixFileMode(path, UnixFileMode.GroupRead | UnixFileMode.UserWrite | UnixFileMode.UserRead); } catch { }
        }
    }

    // containerRoots counterpart of RemoveAllowRoot.
    static void RemoveContainerRoot(string dir) {
        if (string.IsNullOrWhiteSpace(dir)) return;
        lock (_regLock) {
            var f = ReadDxRunFileForWrite();
            if (f.containerRoots == null || f.containerRoots.Count == 0) return;
            var cmp  = TORDEVAN.Common.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            string real = (LinuxRealPath(dir) ?? dir).TrimEnd(Path.DirectorySeparatorChar);
            // All entries with the same real path are removed, and the file is rewritten only if
            // at least one was.
            int removed = f.containerRoots.RemoveAll(a => string.Equals(
                (LinuxRealPath(a) ?? a).TrimEnd(Path.DirectorySeparatorChar), real, cmp));
            if (removed == 0) return;
            string path = RegistryPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            AtomicWriteAllText(path, JsonSerializer.Serialize(f, new JsonSerializerOptions { WriteIndented = true }));
            if (!TORDEVAN.Common.IsWindows())
                try { File.SetUnixFileMode(path, UnixFileMode.GroupRead | UnixFileMode.UserWrite | UnixFileMode.UserRead); } catch { }
        }
    }

    // True iff the config index of `folder` lists a module csv file that exists in it.
    static bool ContainsResolvableProject(string folder) {
        try {
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return false;
            // Missing "modules", a non-array value or an unparsable index throws, and the catch
            // turns it into false.
            using var idx = JsonDocument.Parse(TORDEVAN.ConfigEdit.BuildConfigIndex(folder));
            foreach (var m in idx.RootElement.GetProperty("modules").EnumerateArray()) {
                if (!m.TryGetProperty("csv", out var csv) || csv.ValueKind != JsonValueKind.Array) continue;
                foreach (var c in csv.EnumerateArray()) {
                    string? file = c.ValueKind == JsonValueKind.String ? c.GetString() : null;
                    // The first listed csv file that exists in the folder is enough. Entries that
                    // are not strings or are blank are skipped.
                    if (!string.IsNullOrWhiteSpace(file) && File.Exists(Path.Combine(folder, file!)))
                        return true;
                }
            }
        } catch { /* unreadable/non-dx folder → not a finder */ }
        return false;
    }
}
