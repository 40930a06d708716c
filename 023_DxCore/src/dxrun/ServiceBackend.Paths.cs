/*
 * Keeps published project configuration in step with files on disk, checks folder paths supplied
 * by clients against protected and allowed locations, and carries the client and message-dispatch
 * side of the command channel. Each watched project folder feeds the names of changed .json and
 * .csv files into a per-folder pending set and a one-shot debounce timer. When the timer fires,
 * FireRepublish republishes that project and emits a change notice. A root watcher and a 30-second
 * loop both call ReconcileWatchers, and StopFileWatch tears everything down under _watchLock. The
 * path checks resolve symbolic links with LinuxRealPath before comparing, and return either null
 * or a rejection reason.
 */
namespace dxrun;

using TORDEVAN;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using DasMulli.Win32.ServiceUtils;
using System.IO.Pipes;

internal sealed partial class ServiceBackend
{
    /// <summary>
    /// Builds a non-recursive watcher for one project folder and routes every relevant event into
    /// OnFolderFileChanged under that folder's path, which serves as the key for the pending set
    /// and the debounce timer.
    /// </summary>
    private System.IO.FileSystemWatcher MakeWatcher(string dir)
    {
        // The 64 KB buffer is larger than the default, so bursts of changes are less likely to
        // overflow; an overflow is still handled by the Error handler below.
        System.IO.FileSystemWatcher w = new System.IO.FileSystemWatcher(dir)
        {
            IncludeSubdirectories = false,
            InternalBufferSize = 65536,
            NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.Size |
                           System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.CreationTime
        };
        // Watcher events arrive on thread-pool threads, possibly at the same time, which is why
        // the pending sets are locked and the timers live in concurrent dictionaries.
        System.IO.FileSystemEventHandler onChanged = (_, e) =>
        {
            if (IsWatchRelevant(e.Name)) OnFolderFileChanged(dir, e.Name);
        };
        w.Changed += onChanged; w.Created += onChanged; w.Deleted += onChanged;
        // A rename is reported under both names, so moving a file from a.json to b.txt still
        // records a.json as changed.
        w.Renamed += (_, e) =>
        {
            if (IsWatchRelevant(e.Name)) OnFolderFileChanged(dir, e.Name);
            if (IsWatchRelevant(e.OldName)) OnFolderFileChanged(dir, e.OldName);
        };
        // After an overflow, specific names are lost, so a null name is passed. The null adds
        // nothing to the pending set but still starts or restarts the debounce, so the whole
        // folder gets republished.
        w.Error += (_, e) =>
        {
            Log("file-watch overflow '" + dir + "': " + e.GetException()?.Message);
            OnFolderFileChanged(dir, null);
        };
        w.EnableRaisingEvents = true;
        return w;
    }

    /// <summary>
    /// Extension matching ignores case, so "Data.JSON" counts. An empty or null name counts as
    /// relevant so that events without a name are never dropped.
    /// </summary>
    private static bool IsWatchRelevant(string name)
    {
        if (string.IsNullOrEmpty(name)) return true;
        string e = name.ToLowerInvariant();
        return e.EndsWith(".json") || e.EndsWith(".csv");
    }

    /// <summary>
    /// Debounces per folder: the first event creates a one-shot timer for DebounceMs, and each
    /// later event pushes it back by the full delay. A burst of saves therefore ends in one
    /// republish that carries every name collected in the meantime.
    /// </summary>
    private void OnFolderFileChanged(string folderPath, string? name)
    {
        // The set ignores case, so "a.json" and "A.json" collapse into a single entry.
        var hs = _pending.GetOrAdd(folderPath,
            _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(name))
            lock (hs) hs.Add(name);
        // If rescheduling an existing timer throws, the error is ignored and that same timer is
        // kept in the dictionary.
        _debounce.AddOrUpdate(folderPath,
            _ => new System.Threading.Timer(_ => FireRepublish(folderPath), null, DebounceMs, Timeout.Infinite),
            (_, t) => { try { t.Change(DebounceMs, Timeout.Infinite); } catch {} return t; });
    }

    /// <summary>
    /// Runs on the timer thread. It removes the timer first, so any event that arrives from now on
    /// creates a fresh timer and a later republish rather than joining this one.
    /// </summary>
    private void FireRepublish(string folderPath)
    {
        // After an overflow-only burst there may be no pending entry at all, and then paths stays
        // empty.
        if (_debounce.TryRemove(folderPath, out var t)) try { t.Dispose(); } catch {}
        string[] paths = Array.Empty<string>();
        if (_pending.TryRemove(folderPath, out var hs))
            lock (hs) paths = hs.ToArray();
        // If no identity is recorded for the folder, the folder name stands in for it; for example
        // ".../projects/alpha" gives "alpha".
        string? identity = null; _watchIdent.TryGetValue(folderPath, out identity);
        RepublishForProject(identity ?? Path.GetFileName(folderPath), folderPath, paths);
    }

    /// <summary>
    /// Returns the config folder of the first running service in the inventory whose project
    /// matches the identity (ignoring case) and whose config folder exists. It returns null when
    /// there is no match or when building the inventory throws.
    /// </summary>
    private string? RunningConfigDir(string identity)
    {
        try
        {
            foreach (var svc in BuildServiceInventory())
            {
                if (!IsRunningState(svc.state)) continue;
                if (!string.Equals(svc.project, identity, StringComparison.OrdinalIgnoreCase)) continue;
                if (string.IsNullOrEmpty(svc.configDir) || !Directory.Exists(svc.configDir)) continue;
                // Trailing separators are trimmed so the path reads the same whichever form the
                // inventory stored.
                return Path.GetFullPath(svc.configDir).TrimEnd('\\', '/');
            }
        }
        catch {}
        return null;
    }

    /// <summary>
    /// Republishes the config index only when a running service exists, falling back to the watched
    /// folder when its config folder cannot be found. The snapshot request and the change notice
    /// are sent in every case; any failure is logged and not rethrown.
    /// </summary>
    private void RepublishForProject(string identity, string folderPath, string[] paths)
    {
        try
        {
            // If this project has a running service, republish from the
            // service's actual ConfigDir rather than the changed folder.
            if (ProjectHasRunningService(identity))
            {
                string dir = RunningConfigDir(identity) ?? folderPath;
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                    RepublishConfigIndex(identity, dir);
            }
            RequestOnsvcSnapshot();
            // Per-container signal with no absolute path.
            string container = "";
            // The container name comes from the parent directory of the watched folder. If that
            // step fails, the name stays empty and the log line leaves off the bracketed part.
            try { container = NormalizeContainerName(Path.GetDirectoryName(folderPath.TrimEnd('\\', '/'))); } catch {}
            Publish(FileChangeTopic, JsonSerializer.Serialize(new
            {
                project = identity,
                container = container,
                paths = paths,
                ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
            }));
            Log("file-watch republish '" + identity + "'" +
                (container.Length > 0 ? " [" + container + "]" : "") +
                " (" + paths.Length + " file(s)).");
        }
        catch (Exception ex) { Log("file-watch republish '" + identity + "': " + ex.Message); }
    }

    // Watch the projects root so a folder created/renamed/removed is picked up
    // instantly. Also re-runs discovery so a new folder is scaffolded.
    private void StartRootWatcher()
    {
        // Creates the projects root if it is missing, because FileSystemWatcher cannot be built on
        // a folder that does not exist. Any failure here is only logged, so the root watcher may
        // be left unset.
        try
        {
            string root = ProjectsRoot();
            if (!Directory.Exists(root)) Directory.CreateDirectory(root);
            _rootWatcher = new System.IO.FileSystemWatcher(root)
            {
                IncludeSubdirectories = false,
                NotifyFilter = System.IO.NotifyFilters.FileName | System.IO.NotifyFilters.DirectoryName
                               | System.IO.NotifyFilters.LastWrite
            };
            // Folder-level changes both rescan, to scaffold new folders, and reconcile the
            // per-folder watchers; errors are swallowed so that no exception escapes a watcher
            // callback.
            System.IO.FileSystemEventHandler onRoot = (_, __) =>
            {
                try { DiscoverAndScaffold(); ReconcileWatchers(); } catch {}
            };
            _rootWatcher.Created += onRoot;
            _rootWatcher.Deleted += onRoot;
            // Rename events use a different handler signature, so they are wrapped to call the
            // same handler.
            _rootWatcher.Renamed += (_, __) => onRoot(null, null);
            // Plain content changes in the root matter only for dxrun.json, and they reconcile
            // watchers without running discovery.
            _rootWatcher.Changed += (_, e) =>
            {
                if (string.Equals(e.Name, "dxrun.json", StringComparison.OrdinalIgnoreCase))
                { try { ReconcileWatchers(); } catch {} }
            };
            _rootWatcher.EnableRaisingEvents = true;
        }
        catch (Exception ex) { Log("file-watch root: " + ex.Message); }
    }

    // Periodic safety net: FSW is fast but can overflow/miss events.
    private async Task WatchReconcileLoop(CancellationToken stop)
    {
        // Reconciles every 30 seconds until stop is signalled. A cancellation during the delay
        // ends the loop, while a failed reconcile is logged and the next round still runs.
        while (!stop.IsCancellationRequested)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(30), stop); } catch (OperationCanceledException) { break; }
            if (stop.IsCancellationRequested) break;
            try { ReconcileWatchers(); } catch (Exception ex) { Log("file-watch reconcile: " + ex.Message); }
        }
    }

    private void DisposeWatcher(string folderPath)
    {
        // The identity mapping is removed before the watcher, so a republish that fires afterwards
        // falls back to the folder name.
        _watchIdent.TryRemove(folderPath, out _);
        if (_watchers.TryRemove(folderPath, out var w))
        { try { w.EnableRaisingEvents = false; w.Dispose(); } catch {} }
    }

    /// <summary>
    /// Sets _watchStopping and disposes the root, container and folder watchers plus any pending
    /// debounce timers, all under _watchLock. The keys are copied with ToList first so the
    /// dictionaries can be changed while looping.
    /// </summary>
    private void StopFileWatch()
    {
        lock (_watchLock)
        {
            _watchStopping = true;
            try { if (_rootWatcher != null) { _rootWatcher.EnableRaisingEvents = false; _rootWatcher.Dispose(); } } catch {}
            foreach (var cn in _containerWatchers.Keys.ToList())
                if (_containerWatchers.TryRemove(cn, out var w0))
                { try { w0.EnableRaisingEvents = false; w0.Dispose(); } catch {} }
            foreach (var k in _watchers.Keys.ToList()) DisposeWatcher(k);
            foreach (var kv in _debounce.ToList())
                if (_debounce.TryRemove(kv.Key, out var t))
                { try { t.Dispose(); } catch {} }
            _pending.Clear();
            _watchIdent.Clear();
        }
    }

    /// <summary>
    /// Returns the trimmed name when it is a usable folder name, otherwise null. Allowed: 1–60
    /// characters drawn from ASCII letters and digits, '_', '-', '.' and space, starting with a
    /// letter, digit or '_'. For example "My Project_1" passes, while ".hidden", "a..b" and "x."
    /// fail.
    /// </summary>
    private static string? SafeName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        name = name.Trim();
        if (name.Length == 0 || name.Length > 60) return null;
        char first = name[0];
        if (!char.IsAsciiLetterOrDigit(first) && first != '_') return null;
        foreach (char c in name)
            if (!char.IsAsciiLetterOrDigit(c) && c != '_' && c != '-' && c != '.' && c != ' ')
                return null;
        if (name.Contains("..")) return null;
        if (name.EndsWith(" ") || name.EndsWith(".")) return null;   // Windows folder rule
        return name;
    }

    // Service names for our services: must start with "dx" and contain
    // an '@' (template instance separator).
    private static bool SafeServiceName(string? name)
    {
        // Returns true only for names that start with "dx" (ignoring case), contain '@', have no
        // invalid file-name characters or slashes, and are at most 200 characters long. For
        // example "dxrun@alpha" passes and "dxrun" fails.
        if (string.IsNullOrWhiteSpace(name)) return false;
        name = name.Trim();
        if (!name.StartsWith("dx", StringComparison.OrdinalIgnoreCase)) return false;
        if (!name.Contains('@')) return false;
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
        if (name.IndexOf('/') >= 0 || name.IndexOf('\\') >= 0) return false;
        if (name.Length > 200) return false;
        return true;
    }

    /// <summary>
    /// Writes to standard error and ignores write failures, so logging can never throw into a
    /// caller.
    /// </summary>
    private static void Log(string msg)
    {
        try { Console.Error.WriteLine("dxrun-service: " + msg); } catch {}
    }

    /// <summary>
    /// Resolves symbolic links one path component at a time, following up to 8 hops for each
    /// component. For example, if /home/u links to /data/u, then /home/u/proj becomes /data/u/proj.
    /// Components that do not exist are added as they are, and a link whose target cannot be
    /// resolved, or any exception, gives null.
    /// </summary>
    private static string? LinuxRealPath(string path)
    {
        try
        {
            path = Path.GetFullPath(path);
            string root = Path.GetPathRoot(path) ?? "";
            string current = root;
            foreach (string part in path.Substring(root.Length).Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
            {
                current = Path.Combine(current, part);
                for (int hop = 0; hop < 8 && (File.Exists(current) || Directory.Exists(current)); hop++)
                {
                    var info = new DirectoryInfo(current);
                    if (info.LinkTarget == null) break;
                    var target = info.ResolveLinkTarget(true);
                    if (target == null) return null;
                    current = target.FullName;
                }
            }
            return current;
        }
        catch { return null; }
    }

    /// <summary>
    /// A null or blank path, and "/" (which trims to empty), count as protected. Otherwise only an
    /// exact ordinal match against LinuxProtectedRoots counts; subfolders are left to IsUnderAny.
    /// </summary>
    private static bool IsLinuxProtectedRoot(string? real)
    {
        if (string.IsNullOrWhiteSpace(real)) return true;
        string trimmed = real.TrimEnd(Path.DirectorySeparatorChar);
        if (trimmed.Length == 0) return true;
        foreach (string root in LinuxProtectedRoots)
            if (string.Equals(trimmed, root, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Returns null when the folder is acceptable, otherwise a reason string. real is set once
    /// resolution succeeds, even if a check later fails. Protected locations are rejected even when
    /// allowOutsideRoot is true.
    /// </summary>
    private static string? LinuxConfineProjectDir(string dir, out string? real, bool allowOutsideRoot = false)
    {
        real = null;
        string? resolved = LinuxRealPath(dir);
        string? root = LinuxRealPath(ProjectsRoot());
        if (resolved == null || root == null) return "the path could not be resolved";
        real = resolved;
        if (IsLinuxProtectedRoot(resolved)) return "the folder is a protected location";
        // The trailing separator stops sibling names from matching: with root /srv/p, the folder
        // /srv/p/a passes, /srv/pa is outside, and /srv/p itself is rejected.
        string rootPrefix = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (resolved.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar == rootPrefix)
            return "the folder is the projects root itself";
        if (!allowOutsideRoot && !resolved.StartsWith(rootPrefix, StringComparison.Ordinal))
            return "the folder is outside DX_PROJECTS_ROOT";
        return null;
    }

    /// <summary>
    /// Recomputed on every call from the system-folder environment variables and the executable
    /// folder. Unset variables, and values that GetFullPath rejects, are skipped.
    /// </summary>
    private string[] WindowsProtectedRoots()
    {
        var roots = new List<string>();
        void Add(string? p)
        {
            if (string.IsNullOrWhiteSpace(p)) return;
            try { roots.Add(Path.GetFullPath(p).TrimEnd('\\')); } catch {}
        }
        Add(Environment.GetEnvironmentVariable("SystemRoot"));
        Add(Environment.GetEnvironmentVariable("ProgramFiles"));
        Add(Environment.GetEnvironmentVariable("ProgramFiles(x86)"));
        Add(Environment.GetEnvironmentVariable("ProgramData"));
        Add(Environment.GetEnvironmentVariable("CommonProgramFiles"));
        Add(_exeDir);
        return roots.ToArray();
    }

    /// <summary>
    /// A match is either the root itself or a path starting with root plus the separator, so
    /// C:\Windows covers C:\Windows\x but not C:\WindowsApps. A blank path counts as under a root,
    /// and empty roots are ignored.
    /// </summary>
    private static bool IsUnderAny(string? real, IEnumerable<string> roots, StringComparison cmp, char sep)
    {
        if (string.IsNullOrWhiteSpace(real)) return true;
        string target = real.TrimEnd(sep);
        foreach (string r in roots)
        {
            string root = (r ?? "").TrimEnd(sep);
            if (root.Length == 0) continue;
            if (string.Equals(target, root, cmp) || target.StartsWith(root + sep, cmp)) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the resolved path when the folder may be used as a parent, otherwise null. Blank
    /// input, unresolvable paths, drive roots such as "C:\", UNC paths, "/" and anything at or
    /// under a protected root are rejected.
    /// </summary>
    private string? ValidateExternalParent(string? clientPath)
    {
        if (string.IsNullOrWhiteSpace(clientPath)) return null;
        string full;
        try { full = Path.GetFullPath(clientPath); } catch { return null; }
        if (full.Contains("..")) return null;
        string? real = LinuxRealPath(full);
        if (string.IsNullOrWhiteSpace(real)) return null;
        if (Common.IsWindows())
        {
            string trimmed = real.TrimEnd('\\');
            if (trimmed.Length <= 2 && trimmed.EndsWith(":")) return null;
            if (real.StartsWith("\\\\", StringComparison.Ordinal)) return null;
            if (IsUnderAny(real, WindowsProtectedRoots(), StringComparison.OrdinalIgnoreCase, '\\')) return null;
        }
        else
        {
            if (real == "/" || real.TrimEnd('/').Length == 0) return null;
            if (IsLinuxProtectedRoot(real)) return null;
            if (IsUnderAny(real, LinuxProtectedRoots, StringComparison.Ordinal, '/')) return null;
        }
        return real;
    }

    /// <summary>
    /// Widens the grant to the parent folder only when that parent passes ValidateExternalParent.
    /// For example, /home/u/proj gives /home/u unless /home/u is rejected, in which case the folder
    /// itself is returned.
    /// </summary>
    private string BoundedGrant(string real)
    {
        string? parent = Path.GetDirectoryName(real);
        if (string.IsNullOrWhiteSpace(parent) || ValidateExternalParent(parent) == null) return real;
        return parent;
    }

    /// <summary>
    /// Both sides are resolved through links before comparing, and case is ignored only on Windows.
    /// </summary>
    private static bool IsUnderProjectsRoot(string dir)
    {
        string? real = LinuxRealPath(dir);
        string? root = LinuxRealPath(ProjectsRoot());
        if (real == null || root == null) return false;
        StringComparison cmp = Common.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        return IsUnderAny(real, new[] { root }, cmp, Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// Returns null when allowed, otherwise a reason. A folder under the projects root is accepted
    /// straight away. Any other folder must pass the protected-location checks and also sit under
    /// one of the resolved AllowRoots.
    /// </summary>
    private string? ConfineExternalDir(string? dir)
    {
        if (string.IsNullOrWhiteSpace(dir)) return "the path is empty";
        string? real = LinuxRealPath(dir);
        if (string.IsNullOrWhiteSpace(real)) return "the path could not be resolved";
        if (IsUnderProjectsRoot(real)) return null;
        if (Common.IsWindows())
        {
            string trimmed = real.TrimEnd('\\');
            if (trimmed.Length <= 2 && trimmed.EndsWith(":")) return "the folder is a drive root";
            if (real.StartsWith("\\\\", StringComparison.Ordinal)) return "the folder is a network/admin share";
            if (IsUnderAny(real, WindowsProtectedRoots(), StringComparison.OrdinalIgnoreCase, '\\'))
                return "the folder is a protected location";
        }
        else
        {
            if (IsLinuxProtectedRoot(real)) return "the folder is a protected location";
            if (IsUnderAny(real, LinuxProtectedRoots, StringComparison.Ordinal, '/'))
                return "the folder is a protected location";
        }
        StringComparison cmp = Common.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // Allow roots that fail to resolve are dropped, and an empty allow list denies every
        // folder outside the projects root.
        string[] allowed = AllowRoots().Select(r => LinuxRealPath(r)).OfType<string>().ToArray();
        if (allowed.Length == 0 || !IsUnderAny(real, allowed, cmp, Path.DirectorySeparatorChar))
            return "the folder is not in your permitted locations";
        return null;
    }

    /// <summary>
    /// Denies blank paths, protected locations and anything under the resolved deny roots,
    /// comparing with the platform's case rule.
    /// </summary>
    private bool IsBrowseDenied(string? real)
    {
        if (string.IsNullOrWhiteSpace(real)) return true;
        string[] deny = DenyRootsReal();
        if (Common.IsWindows())
        {
            if (IsUnderAny(real, WindowsProtectedRoots(), StringComparison.OrdinalIgnoreCase, '\\')) return true;
            if (deny.Length != 0 && IsUnderAny(real, deny, StringComparison.OrdinalIgnoreCase, '\\')) return true;
        }
        else
        {
            if (IsLinuxProtectedRoot(real) || IsUnderAny(real, LinuxProtectedRoots, StringComparison.Ordinal, '/')) return true;
            if (deny.Length != 0 && IsUnderAny(real, deny, StringComparison.Ordinal, '/')) return true;
        }
        return false;
    }

    /// <summary>
    /// Adds the immediate subfolders of dir in case-insensitive order and skips any whose resolved
    /// target is denied. The listed path is the folder as enumerated, not its link target. An
    /// unreadable dir adds nothing.
    /// </summary>
    private void BrowseAppendChildren(string dir, List<Dictionary<string, object>> entries)
    {
        string[] children;
        try { children = Directory.GetDirectories(dir); } catch { return; }
        Array.Sort(children, StringComparer.OrdinalIgnoreCase);
        foreach (string child in children)
        {
            // The 500 limit counts entries already in the list, so several calls that share one
            // list stay within 500 in total.
            if (entries.Count >= 500) break;
            string? real;
            try { real = LinuxRealPath(child); } catch { continue; }
            if (string.IsNullOrWhiteSpace(real) || IsBrowseDenied(real)) continue;
            string trimmed = child.TrimEnd('\\', '/');
            entries.Add(new Dictionary<string, object> { ["name"] = Path.GetFileName(trimmed), ["path"] = trimmed });
        }
    }

    /// <summary>
    /// Sends one command as a single JSON line over the named pipe and echoes each reply line until
    /// the server closes the pipe. It returns false only when connecting fails within 2 seconds;
    /// I/O errors after connecting still return true.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static bool TrySend(DxRunCommand cmd)
    {
        NamedPipeClientStream pipe;
        try
        {
            pipe = new NamedPipeClientStream(".", "lanvilor-dxrun", PipeDirection.InOut, PipeOptions.Asynchronous);
            pipe.Connect(2000);
        }
        catch (TimeoutException) { return false; }
        catch (IOException) { return false; }
        try
        {
            // UTF8Encoding(false) writes no byte-order mark, so the first line the server reads
            // begins directly with the JSON.
            StreamWriter writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
            StreamReader reader = new StreamReader(pipe, Encoding.UTF8);
            writer.WriteLine(JsonSerializer.Serialize(cmd));
            string? resp;
            while ((resp = reader.ReadLine()) != null) Console.WriteLine(resp);
        }
        catch (IOException) {}
        catch (ObjectDisposedException) {}
        finally { try { pipe.Dispose(); } catch {} }
        return true;
    }

    /// <summary>
    /// Does the same exchange over the Unix domain socket. Unlike the pipe version, socket or I/O
    /// errors at any stage return false, and other exceptions propagate.
    /// </summary>
    [SupportedOSPlatform("linux")]
    public static bool TrySendSocket(DxRunCommand cmd)
    {
        try
        {
            using (Socket sock = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP))
            {
                sock.Connect(new UnixDomainSocketEndPoint(UnixSocketPath));
                // ownsSocket is false, so the outer using block is what closes the socket.
                using (NetworkStream stream = new NetworkStream(sock, ownsSocket: false))
                {
                    StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                    StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                    writer.WriteLine(JsonSerializer.Serialize(cmd));
                    string? resp;
                    while ((resp = reader.ReadLine()) != null) Console.WriteLine(resp);
                    return true;
                }
            }
        }
        catch (SocketException) { return false; }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// Returns a fixed subscription topic while failover is enabled, and null otherwise.
    /// </summary>
    public string? FailoverSubTopic()
    {
        var flo = FailoverConfig();
        if (!flo.IsOn) return null;
        return "xda.json://+/dx-failover/state";
    }

    public void AttachTags(Tags tags)
    {
        _engineTags = tags;
    }

    /// <summary>
    /// Dispatches an incoming message by its destination and runs the handler on the thread pool
    /// without waiting for it. Empty payloads and unknown destinations are ignored, and parse
    /// errors are logged.
    /// </summary>
    public void OnChannelMessage(string editorSrc, string dest, string payload)
    {
        if (string.IsNullOrEmpty(payload)) return;
        try
        {
            if (dest == ConfigDest)
            {
                // Token and project path are read from the wrapper on their own. A payload that
                // fails to parse here leaves both null and does not block the edit request, which
                // ParseEditRequest reads separately.
                string? cfgToken = null; string? cfgProjectPath = null;
                try
                {
                    var wrapperCfg = JsonNode.Parse(payload) as JsonObject;
                    cfgToken = wrapperCfg?["token"]?.GetValue<string>();
                    cfgProjectPath = wrapperCfg?["projectPath"]?.GetValue<string>();
                }
                catch {}
                var cfgReq = TORDEVAN.ConfigEdit.ParseEditRequest(payload);
                if (cfgReq != null && !string.IsNullOrEmpty(cfgReq.op))
                    _ = Task.Run(() => HandleConfigMqtt(editorSrc, cfgReq, cfgToken, cfgProjectPath));
            }
            else if (dest == ProjectDest)
            {
                var req = JsonSerializer.Deserialize<DxProjectRequest>(payload);
                // Project requests are handled only when both op and reqId are present.
                if (req != null && !string.IsNullOrEmpty(req.op) && !string.IsNullOrEmpty(req.reqId))
                    _ = Task.Run(() => HandleProjectMqtt(editorSrc, req));
            }
        }
        catch (Exception ex) { Log("dx channel rejected: " + ex.Message); }
    }
}
