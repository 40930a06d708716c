/*
 * Keeps track of dxrun project folders and serves terminal clients. Project folders live in a
 * registry that maps each full folder path to a project identity, and deny roots are kept in the
 * dxrun file. Every write to either happens under _regLock as a read-modify-write. Container roots
 * are scanned so that their immediate child folders are adopted or re-registered as projects.
 * RunEngineAsync does the engine's startup steps once, then accepts clients over a named pipe on
 * Windows or a Unix socket on Linux until the linked token is cancelled.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using TORDEVAN;

namespace dxrun;

/// <summary>The dxrun service's command server: terminal dxrun instances connect over a named
/// pipe (Windows) or a Unix socket (Linux) and send a command.</summary>
internal sealed partial class ServiceBackend {
  /// <summary>
  /// Resolves the root and the parent of dir through LinuxRealPath, falling back to the raw string,
  /// and compares them without trailing separators. For example, root "/srv/dx/" and dir
  /// "/srv/dx/app/" give "/srv/dx" on both sides and return true. An empty side or any exception
  /// gives false.
  /// </summary>
  static bool IsImmediateChild(string root, string dir) {
    try {
      var r = (LinuxRealPath(root) ?? root).TrimEnd('\\', '/');
      var p = (LinuxRealPath(Path.GetDirectoryName((dir ?? "").TrimEnd('\\', '/')) ?? "") ?? "").TrimEnd('\\', '/');
      return r.Length > 0 && p.Length > 0
        && string.Equals(r, p, Common.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    } catch { return false; }
  }

  // Every immediate child of a container root with a project.dx is a project; one with no
  // project.dx but a resolvable project gets scaffolded under its folder name. The root itself
  // is never scaffolded.
  static void ScanContainerRoots() {
    foreach (var root in ContainerRoots()) {
      try {
        // Roots flagged by IsReparsePoint are skipped, so the scan never enters a linked root.
        if (string.IsNullOrWhiteSpace(root) || !Directory.Exists(root) || IsReparsePoint(root)) continue;
        foreach (var child in Directory.GetDirectories(root)) {
          // Each child has its own try, so one bad folder is only logged and does not stop the
          // scan of its siblings.
          try {
            if (IsReparsePoint(child)) continue;
            bool hasProject = File.Exists(Path.Combine(child, ModulesListFile));
            if (!hasProject && !ContainsResolvableProject(child)) continue; // there's nothing in there to build from
            var n = SafeName(Path.GetFileName(child));
            if (n is null) continue;
            var cmp = Common.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            // After scaffolding, the project.dx check below runs again, so a freshly adopted
            // folder is registered in the same pass.
            if (!hasProject) ScaffoldDiscoveredProject(child, n); // folder exists, no project.dx — adopt it
            // a child with a project.dx (re-)establishes its registry row while its root is still a container root
            if (File.Exists(Path.Combine(child, ModulesListFile))
                && ContainerRoots().Any(r => string.Equals((LinuxRealPath(r) ?? r).TrimEnd('\\', '/'), (LinuxRealPath(root) ?? root).TrimEnd('\\', '/'), cmp)))
              RecordProject(ProjectIdentity(child), child);
          } catch (Exception ex) { Log($"container scan '{Path.GetFileName(child)}': {ex.Message}"); }
        }
      } catch (Exception ex) { Log($"container scan root '{root}': {ex.Message}"); }
    }
  }

  /// <summary>
  /// Returns an empty list when the dxrun file has no denyRoots, so callers never get null.
  /// </summary>
  static List<string> DenyRoots() => (ReadDxRunFile().denyRoots ?? new List<string>());

  /// <summary>
  /// Canonicalises each deny root and drops blank entries. Only Path.DirectorySeparatorChar is
  /// trimmed here.
  /// </summary>
  static string[] DenyRootsReal() => DenyRoots().Select(a => LinuxRealPath(a) ?? a)
      .Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.TrimEnd(Path.DirectorySeparatorChar)).ToArray();

  /// <summary>
  /// Adds a canonical deny root at most once, comparing against the canonical form of every stored
  /// entry with the platform's case rule.
  /// </summary>
  static void AddDenyRoot(string real) {
    if (string.IsNullOrWhiteSpace(real)) return;
    lock (_regLock) {
      var file = ReadDxRunFileForWrite();
      file.denyRoots ??= new List<string>();
      var p = (LinuxRealPath(real) ?? real).TrimEnd(Path.DirectorySeparatorChar);
      var cmp = Common.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
      if (file.denyRoots.Any(a => string.Equals((LinuxRealPath(a) ?? a).TrimEnd(Path.DirectorySeparatorChar), p, cmp))) return;
      file.denyRoots.Add(p);
      // The deny list is written to RegistryPath(), the same file that holds the registry. Its
      // directory is created first, so the first write also works.
      var f = RegistryPath(); Directory.CreateDirectory(Path.GetDirectoryName(f)!);
      AtomicWriteAllText(f, JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
      // On Unix the file is set to owner read/write plus group read. A failure here is ignored.
      if (!Common.IsWindows()) { try { File.SetUnixFileMode(f, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead); } catch { /* best effort */ } }
    }
  }

  // Record a project's folder in the registry, keyed by its full path.
  static void RecordProject(string identity, string dir) {
    if (string.IsNullOrWhiteSpace(identity) || string.IsNullOrWhiteSpace(dir)) return;
    // The read-modify-write happens under _regLock, so two concurrent records cannot overwrite
    // each other's rows. Recording the same path again replaces its identity.
    lock (_regLock) { var m = ReadRegistryPaths(); m[Path.GetFullPath(dir).TrimEnd('\\', '/')] = identity; SaveRegistry(m); }
  }

  // Remove a project's registry row by its folder path.
  static void RemoveFromRegistryByPath(string dir) {
    if (string.IsNullOrWhiteSpace(dir)) return;
    string full;
    // A path that GetFullPath rejects is dropped silently instead of throwing.
    try { full = Path.GetFullPath(dir).TrimEnd('\\', '/'); } catch { return; }
    lock (_regLock) { var m = ReadRegistryPaths(); if (m.Remove(full)) SaveRegistry(m); }
  }

  static void RemoveFromRegistry(string name) {
    if (string.IsNullOrWhiteSpace(name)) return;
    // Looks up the project's path by name, then removes that path's row. A name with no path or a
    // blank path does nothing.
    if (ReadRegistry().TryGetValue(name, out var p) && !string.IsNullOrWhiteSpace(p)) RemoveFromRegistryByPath(p);
  }

  static bool IsRegisteredExternalFolder(string dir) {
    if (string.IsNullOrWhiteSpace(dir)) return false;
    string full;
    // Each stored key and the query are compared in full-path form trimmed of
    // DirectorySeparatorChar. A key that GetFullPath rejects is skipped and does not count as a
    // match.
    try { full = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar); } catch { return false; }
    var cmp = Common.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
    lock (_regLock) {
      foreach (var e in ReadRegistryPaths().Keys)
        try { if (Path.GetFullPath(e).TrimEnd(Path.DirectorySeparatorChar).Equals(full, cmp)) return true; } catch { }
    }
    return false;
  }

  static bool IsProjectFolder(string dir) {
    if (string.IsNullOrWhiteSpace(dir)) return false;
    // Any I/O or path exception counts as "not a project".
    try { return File.Exists(Path.Combine(dir, ModulesListFile)); } catch { return false; }
  }

  static string ResolveProjectDir(string name) => ResolveProjectDir(name, null);
  // A caller-supplied path that is already a dxrun project folder wins, then the registry,
  // then the default projects root.
  static string ResolveProjectDir(string name, string? path) {
    // An exception in either lookup falls through to the default. The registry path is used only
    // if it still holds a project.dx.
    try {
      if (!string.IsNullOrWhiteSpace(path)) {
        var full = Path.GetFullPath(path).TrimEnd('\\', '/');
        if (IsProjectFolder(full)) return full;
      }
      if (ReadRegistry().TryGetValue(name, out var p) && !string.IsNullOrWhiteSpace(p) && IsProjectFolder(p)) return p;
    } catch { }
    // This default is returned even if the folder does not exist. For example, name "web" with no
    // path and no registry row gives ProjectsRoot()/web.
    return Path.Combine(ProjectsRoot(), name);
  }

  /// <summary>The interactive logged-on user on the console session, or null (nobody logged on
  /// interactively — lonely container, RDP user gone, etc.).</summary>
  [System.Runtime.Versioning.SupportedOSPlatform("windows")]
  static string? InteractiveConsoleUser() {
    // Info class 5 of WTSQuerySessionInformationW requests the session's user name.
    const int WTSUserName = 5;
    var sessionId = WTSGetActiveConsoleSessionId();
    if (sessionId == 0xFFFFFFFF) return null; // no console session attached at all
    if (!WTSQuerySessionInformationW(IntPtr.Zero, sessionId, WTSUserName, out var buffer, out _)) return null;
    // The buffer is freed with WTSFreeMemory even if the string conversion throws.
    try { return Marshal.PtrToStringUni(buffer); } finally { WTSFreeMemory(buffer); }
  }

  // -- tokens ---------------------------------------------------------------------------
  static readonly ConcurrentDictionary<string, DateTime> _tokens = new();
  /// <summary>
  /// Time-to-live for the entries in _tokens.
  /// </summary>
  static readonly TimeSpan TokenTtl = TimeSpan.FromMinutes(10);
  static readonly object _consoleSignalLock = new();
  /// <summary>
  /// Path comparisons are case-insensitive on Windows and exact elsewhere. The comparer below
  /// applies the same rule to dictionary keys.
  /// </summary>
  static readonly StringComparison PathCmp = Common.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
  static readonly StringComparer PathKeyCmp = Common.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
  static readonly string[] LinuxProtectedRoots = {
    "/", "/bin", "/boot", "/dev", "/etc", "/home", "/lib", "/lib64", "/media", "/mnt", "/opt",
    "/proc", "/root", "/run", "/sbin", "/srv", "/sys", "/tmp", "/usr", "/var", "/var/lib/systemd", "/var/log"
  };
  static readonly string[] ProjectClearTopics = { "onstatus", "oninit", "onchange", "onfail", "onuser", "onlevel" };
  static readonly string[] RoleClearTopics = { "oninit", "onchange", "onuser" };
  static readonly string HostId = SafeSourceSegment(Environment.MachineName);
  /// <summary>
  /// Serialises every read-modify-write of the registry and the dxrun file in this class.
  /// </summary>
  static readonly object _regLock = new();

  /// <summary>
  /// Sequential Unicode layout for the Win32 STARTUPINFOW structure used in P/Invoke. Field order
  /// and types must stay as they are.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  struct STARTUPINFO {
    public int cb; public string lpReserved; public string lpDesktop; public string lpTitle;
    public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
    public short wShowWindow, cbReserved2; public IntPtr lpReserved2; public IntPtr hStdInput, hStdOutput, hStdError;
  }

  [StructLayout(LayoutKind.Sequential)]
  struct PROCESS_INFORMATION {
    public IntPtr hProcess; public IntPtr hThread; public int dwProcessId; public int dwThreadId;
  }

  /// <summary>
  /// Sequential layout for the block returned by a process-information query. All fields are
  /// pointer-sized.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  struct PROCESS_BASIC_INFORMATION {
    public IntPtr ExitStatus; public IntPtr PebBaseAddress; public IntPtr AffinityMask;
    public IntPtr BasePriority; public IntPtr UniqueProcessId; public IntPtr InheritedFromUniqueProcessId;
  }

  /// <summary>
  /// Builds a project entry with the identity stored under "name" and the folder under "path".
  /// </summary>
  internal static Dictionary<string, object?> MakeProjectEntry(string path, string ident) => new Dictionary<string, object?> { ["name"] = ident, ["path"] = path };

  /// <summary>
  /// The lower-case property names match the JSON keys directly. Enabled is just the inverse of
  /// disable.
  /// </summary>
  sealed class ModuleRow {
    public bool disable { get; set; }
    public string? name { get; set; }
    public string? description { get; set; }
    public string? mode { get; set; }
    public string? verbose { get; set; }
    public bool autostart { get; set; }
    public bool Enabled => !disable;
  }

  sealed class ServiceInventory {
    public string name;
    public string exe;
    public string? project;
    public string? cfg;
    public string state;
    public string configDir;
    public string configFile;
    public bool configPresent;
    public bool orphan;
    public string? container;
  }

  /// <summary>
  /// One request shape serves every operation. Properties that an op does not use are left null or
  /// false.
  /// </summary>
  sealed class DxProjectRequest {
    public string? reqId { get; set; }
    public string? op { get; set; }
    public string? name { get; set; }
    public string? port { get; set; }
    public string? dxjson { get; set; }
    public List<DxCertFile>? certs { get; set; }
    public string? path { get; set; }
    public string? service { get; set; }
    public string? verb { get; set; }
    public bool deleteFolder { get; set; }
    public string? projectPath { get; set; }
    public bool allow { get; set; }
    public string? contentB64 { get; set; }
    public string? filename { get; set; }
    public string? password { get; set; }
    public string? kind { get; set; }
    public string? taskId { get; set; }
    public string? token { get; set; }
  }

  sealed class DxRunFile {
    public List<JsonElement>? servers { get; set; }
    public FailoverCfg? failover { get; set; }
    public List<string> allowRoots { get; set; } = new();
    public List<string> denyRoots { get; set; } = new();
    // Top-level containerRoots: absolute container dirs; each immediate-child project folder is
    // adopted as a project with no explicit add.
    public List<string> containerRoots { get; set; } = new();
    // name -> folder path map.
    public Dictionary<string, string> projects { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Collects JSON keys that the class does not declare, so they are written back when the file
    /// is saved.
    /// </summary>
    [System.Text.Json.Serialization.JsonExtensionData]
    public Dictionary<string, JsonElement>? extra { get; set; }
  }

  // Starts the engine side of the service, then serves terminal clients until the host stops:
  // a named pipe on Windows, a Unix socket on Linux.
  internal async Task RunEngineAsync(CancellationToken hostStop) {
    // A linked source lets the engine be cancelled on its own as well as by the host.
    _engineCts = CancellationTokenSource.CreateLinkedTokenSource(hostStop);
    var token = _engineCts.Token;
    // These startup steps all run before the first client is accepted.
    DiscoverAndScaffold();
    OnsvcLoop(token);
    OnBrokerConnected();
    StartFileWatch(token);
    StartFailover(token);
    if (Common.IsWindows()) {
      while (!token.IsCancellationRequested) {
        try {
          // A fresh pipe instance is created for each connection. HandleAsync is awaited, so
          // Windows clients are served one at a time.
          using var pipe = CreatePipe();
          await pipe.WaitForConnectionAsync(token);
          await HandleAsync(pipe);
        } catch (OperationCanceledException) {
        } catch (Exception ex) {
          Log("loop: " + ex.Message);
        }
      }
      return;
    }
    // Platforms other than Windows and Linux get no control plane.
    if (!OperatingSystem.IsLinux()) return;
    Socket? listener = null;
    try {
      listener = CreateUnixSocket();
    } catch (Exception ex) {
      // A socket failure leaves listener null. The accept loop is skipped, but the method still
      // waits below until cancellation.
      Log("socket setup failed — control plane down, MQTT relay stays up: " + ex.Message);
    }
    try {
      while (listener != null && !token.IsCancellationRequested) {
        try {
          var client = await listener.AcceptAsync(token);
          // Each Linux client is handled on its own task, so one slow client does not block
          // accept.
          _ = Task.Run(async () => {
            // The platform is checked again inside the lambda, so HandleUnixAsync is reached only
            // under an IsLinux guard. Otherwise the client is just disposed.
            if (!OperatingSystem.IsLinux()) {
              try { client.Dispose(); } catch { }
              return;
            }
            await HandleUnixAsync(client);
          });
        } catch (OperationCanceledException) {
          break;
        } catch (Exception ex) {
          Log("socket accept: " + ex.Message);
          // Waits 200 ms after a failed accept to avoid a tight error loop. Cancellation during
          // the wait ends the loop.
          try { await Task.Delay(200, token); } catch { break; }
        }
      }
      // without a socket the MQTT relay keeps running until the host stops
      if (!token.IsCancellationRequested) {
        // Keeps the method alive until the host stops, so work started above keeps running.
        try { await Task.Delay(Timeout.Infinite, token); } catch (OperationCanceledException) { }
      }
    } finally {
      try { listener?.Dispose(); } catch { }
    }
  }
}
