using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
namespace dxrun;
internal sealed partial class ServiceBackend
{
    /// (Re)create the shipped DEM0 demo project from the copy the installer
    /// places under {install}/projects/DEM0. Without overwrite an existing copy
    /// (and the user's edits in it) is kept; with it the copy is replaced.
    /// A reparse point is never followed.
    public static void SeedDemoProject(bool overwrite)
    {
        try
        {
            string demoSrc = Path.Combine(AppContext.BaseDirectory, "projects", "DEM0");
            if (!Directory.Exists(demoSrc)) return;

            string projects = ProjectsRoot();
            if (string.IsNullOrWhiteSpace(projects) || IsReparsePoint(projects)) return;

            string demoDst = Path.Combine(projects, "DEM0");

            if (Directory.Exists(demoDst))
            {
                if (IsReparsePoint(demoDst)) { Log("seed DEM0: existing DEM0 is a reparse point, skipped."); return; }
                if (!overwrite) { Log("seed DEM0: existing DEM0 kept (edits preserved) — tick 'Reset the demo' to replace it."); return; }
                Directory.Delete(demoDst, true);
            }
            Directory.CreateDirectory(projects);
            ProjectRunner.CopyDirectory(demoSrc, demoDst, recursive: true);
            Log("seeded DEM0 demo (" + (overwrite ? "reset/overwrite" : "if-absent") + $") -> {demoDst}");
        }
        catch (Exception ex) { Log($"seed DEM0: {ex.Message}"); }
    }

    // Delete = remove the project folder from disk.
    //
    // A dx* process still running out of the folder would have its open
    // handles block a recursive delete. So: verify the folder, kill DX
    // processes whose working directory is inside it, fence it by renaming it
    // to ~deleting.* (atomic rename within the same volume), drop the registry
    // row, then delete the renamed folder; anything still locked is swept by
    // the next delete.
    private bool DeleteProjectFolder(string name, string? projectPath, TextWriter o)
    {
        string safe = SafeName(name);
        if (safe == null) { o.WriteLine("dxrun: invalid project name."); return false; }
        string folder = Path.GetFullPath(ResolveProjectDir(safe, projectPath));
        if (!TORDEVAN.Common.IsWindows())
        {
            // No-follow rule: never delete beyond one permitted symlink deref.
            string? derr = LinuxConfineProjectDir(folder, out _, allowOutsideRoot: false);
            if (derr != null) { o.WriteLine($"dxrun: '{name}' — {derr}; nothing deleted."); return false; }
        }
        string root = Path.GetFullPath(Path.GetDirectoryName(folder) ?? ProjectsRoot());
        SweepDeleteTemps(root); // earlier deletes may have left temps behind
        if (!Directory.Exists(folder))
        {
            RemoveFromRegistryByPath(folder); // already gone: make the UI abandonment stick
            return true;
        }
        if (!IsProjectFolder(folder))
        {
            o.WriteLine($"dxrun: '{name}' does not look like a project folder — nothing deleted.");
            return false;
        }

        // Kill DX processes still running INSIDE the folder, else the folder
        // stays locked.
        if (KillDxProcessesUsingFolder(folder, o) > 0)
            Thread.Sleep(500); // let killed processes release handles before the recursive delete

        // Atomic fence: rename it to ~deleting.* so it stops being seen as a
        // project immediately, then delete the renamed folder with a few retries.
        string tomb = Path.Combine(root, $"~deleting.{safe}." + Guid.NewGuid().ToString("N")[..8]);
        bool moved = false;
        for (int attempt = 0; attempt < 6 && !moved; attempt++)
        {
            try { Directory.Move(folder, tomb); moved = true; }
            catch (IOException) { Thread.Sleep(300); }
            catch (UnauthorizedAccessException) { Thread.Sleep(300); }
        }
        if (!moved)
        {
            o.WriteLine($"dxrun: project '{name}' is still in use by a running module — nothing was deleted. Stop the module and try again.");
            return false;
        }
        // Fenced: drop its registry row NOW so the UI abandonment sticks even
        // if the renamed folder cannot be fully deleted yet.
        RemoveFromRegistryByPath(folder);
        for (int attempt = 0; attempt < 6; attempt++)
        {
            try { Directory.Delete(tomb, true); return true; }
            catch (IOException) { Thread.Sleep(300); }
            catch (UnauthorizedAccessException) { Thread.Sleep(300); }
            catch (Exception ex)
            {
                o.WriteLine($"dxrun: project '{name}' removed (residual files pending cleanup: {ex.Message}).");
                return true;
            }
        }
        o.WriteLine($"dxrun: project '{name}' removed; some residual files are still locked and will be cleaned up on the next delete.");
        return true;
    }

    /// Remove ~deleting.* folders left behind by earlier deletes whose files
    /// were still locked at the time.
    private static void SweepDeleteTemps(string root)
    {
        try
        {
            foreach (string d in Directory.EnumerateDirectories(root, "~deleting.*"))
            {
                try { Directory.Delete(d, true); } catch { }
            }
        }
        catch { }
    }

    /// Kill DX processes whose working directory is inside
    /// <paramref name="folder"/> — i.e. modules still running out of the project
    /// being deleted — so the directory is no longer locked and can be removed.
    /// Deliberately limited to process names starting with "dx"; the current
    /// process is never touched. Windows only (process CWD introspection).
    private static int KillDxProcessesUsingFolder(string folder, TextWriter o)
    {
        if (!TORDEVAN.Common.IsWindows()) return 0;
        string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        int self = Process.GetCurrentProcess().Id;
        int killed = 0;
        Process[] all;
        try { all = Process.GetProcesses(); }
        catch { return 0; }
        foreach (Process p in all)
        {
            try
            {
                if (p.Id == self) continue;
                string? pn = p.ProcessName;
                if (pn == null || !pn.StartsWith("dx", StringComparison.OrdinalIgnoreCase)) continue;
                string? cwd = TryGetProcessCwd(p);
                if (cwd == null) continue;
                string full = Path.GetFullPath(cwd).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)) continue;
                try { p.Kill(entireProcessTree: true); p.WaitForExit(3000); killed++; o.WriteLine($"dxrun: stopped '{pn}' (pid {p.Id}) that was running inside the project."); }
                catch (Exception ex) { o.WriteLine($"dxrun: could not stop pid {p.Id}: {ex.Message}"); }
            }
            catch { }
            finally { try { p.Dispose(); } catch { } }
        }
        return killed;
    }

    /// Best-effort read of another process's current working directory via
    /// NtQueryInformationProcess (ProcessBasicInformation) + PEB/RTL_USER_PROCESS_PARAMETERS.
    /// Windows-only; returns null on any failure (insufficient rights, process gone).
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? TryGetProcessCwd(Process p)
    {
        if (!Environment.Is64BitProcess) return null; // x64-only layout assumption
        IntPtr h = OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, p.Id);
        if (h == IntPtr.Zero) return null;
        try
        {
            var pbi = new PROCESS_BASIC_INFORMATION();
            if (NtQueryInformationProcess(h, 0, ref pbi, Marshal.SizeOf<PROCESS_BASIC_INFORMATION>(), out _) != 0) return null;
            if (pbi.PebBaseAddress == IntPtr.Zero) return null;
            IntPtr procParams = ReadPtr(h, pbi.PebBaseAddress + 0x20);  // PEB.ProcessParameters
            if (procParams == IntPtr.Zero) return null;
            var buf = new byte[16];
            if (!ReadProcessMemory(h, procParams + 0x38, buf, buf.Length, out int ok) || ok < 16) return null;
            ushort len = BitConverter.ToUInt16(buf, 0);     // CurrentDirectory.DosPath.Length
            var start = (IntPtr)BitConverter.ToInt64(buf, 8); // CurrentDirectory.DosPath.Buffer
            if (len == 0 || len > 1024 || start == IntPtr.Zero) return null;
            var sb = new byte[len];
            if (!ReadProcessMemory(h, start, sb, len, out int read) || read < len) return null;
            return System.Text.Encoding.Unicode.GetString(sb, 0, len).TrimEnd('\0');
        }
        catch { return null; }
        finally { CloseHandle(h); }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IntPtr ReadPtr(IntPtr h, IntPtr addr)
    {
        var b = new byte[8];
        return ReadProcessMemory(h, addr, b, 8, out int r) && r == 8 ? (IntPtr)BitConverter.ToInt64(b, 0) : IntPtr.Zero;
    }

    private static void RunSc(string args)
    {
        var psi = new ProcessStartInfo { FileName = "sc.exe", Arguments = args,
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        using var p = Process.Start(psi)!;
        p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
        p.WaitForExit(15000);
    }

    private static string CaptureSystemctl(params string[] args)
    {
        try
        {
            var psi = new ProcessStartInfo { FileName = "systemctl", UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            foreach (string a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi)!;
            string outp = p.StandardOutput.ReadToEnd();
            p.StandardError.ReadToEnd();
            p.WaitForExit(15000);
            return outp;
        }
        catch { return ""; }
    }

    private static int RunSystemctl(string verb, string unit)
    {
        try
        {
            var psi = new ProcessStartInfo { FileName = "systemctl", UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            psi.ArgumentList.Add(verb);
            psi.ArgumentList.Add(unit);
            using var p = Process.Start(psi)!;
            p.StandardOutput.ReadToEnd();
            p.StandardError.ReadToEnd();
            p.WaitForExit(30000);
            return p.HasExited ? p.ExitCode : -1;
        }
        catch { return -1; }
    }

    /// Stop a unit through `dxservice stop`; true when it exits with 0
    /// within a minute.
    private static bool RunDxserviceStop(string unit)
    {
        try
        {
            var psi = new ProcessStartInfo { FileName = "dxservice", UseShellExecute = false,
                RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            psi.ArgumentList.Add("stop");
            psi.ArgumentList.Add(unit);
            using var p = Process.Start(psi)!;
            p.StandardOutput.ReadToEnd();
            p.StandardError.ReadToEnd();
            p.WaitForExit(60000);
            return p.HasExited && p.ExitCode == 0;
        }
        catch { return false; }
    }

    private void Status(TextWriter o)
    {
        var lines = QueryDxServices();
        if (lines.Count == 0) { o.WriteLine("dxrun: no DX services registered."); return; }
        foreach (string l in lines) o.WriteLine("  " + l);
    }

    private void ListModules(TextWriter o)
    {
        if (!TORDEVAN.Common.IsWindows())
        {
            // Linux modules are extensionless executables with a templates/<name>.json.
            foreach (string n in Directory.EnumerateFiles(_exeDir)
                .Select(Path.GetFileName)
                .Where(b => b != null && File.Exists(Path.Combine(_exeDir, "templates", b + ".json"))
                    && b.IndexOf('.') < 0 && b != "createdump" && b != "run")
                .OrderBy(b => b, StringComparer.OrdinalIgnoreCase))
                o.WriteLine("  " + n);
            return;
        }
        foreach (string n in Directory.EnumerateFiles(_exeDir, "*.exe")
            .Select(x => Path.GetFileNameWithoutExtension(x)).Where(x => File.Exists(Path.Combine(_exeDir, "templates", x + ".json")))
            .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            o.WriteLine("  " + n);
    }

    private int Spawn(string mode, string? workdir, TextWriter o)
    {
        // dxmanager lives next to the dxrun in the install folder.
        if (!TORDEVAN.Common.IsWindows())
        {
            if (mode == "-s=1") mode = "-s=i"; // headless interactive equivalent
            string mgr = Path.Combine(_exeDir, "dxmanager");
            if (!File.Exists(mgr)) { o.WriteLine("dxrun: dxmanager not found next to the engine."); return -1; }
            var psiNix = new ProcessStartInfo { FileName = mgr, WorkingDirectory = workdir,
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            psiNix.ArgumentList.Add(mode);
            using var proc = Process.Start(psiNix)!;
            var errTask = proc.StandardError.ReadToEndAsync();
            string outp = proc.StandardOutput.ReadToEnd();
            string err = errTask.GetAwaiter().GetResult();
            proc.WaitForExit(120000);
            if (!string.IsNullOrWhiteSpace(outp)) o.WriteLine(outp.TrimEnd());
            if (!string.IsNullOrWhiteSpace(err)) o.WriteLine(err.TrimEnd());
            return proc.HasExited ? proc.ExitCode : 0;
        }
        string mgrWin = Path.Combine(_exeDir, "dxmanager.exe");
        if (!File.Exists(mgrWin)) { o.WriteLine("dxrun: dxmanager.exe not found next to the service."); return -1; }
        var psi = new ProcessStartInfo { FileName = mgrWin, Arguments = mode,
            WorkingDirectory = workdir,
            UseShellExecute = false, RedirectStandardOutput = true,
            RedirectStandardError = true, CreateNoWindow = true };
        using var proc2 = Process.Start(psi)!;
        var errTask2 = proc2.StandardError.ReadToEndAsync();
        string outp2 = proc2.StandardOutput.ReadToEnd();
        string err2 = errTask2.GetAwaiter().GetResult();
        proc2.WaitForExit(120000);
        if (!string.IsNullOrWhiteSpace(outp2)) o.WriteLine(outp2.TrimEnd());
        if (!string.IsNullOrWhiteSpace(err2)) o.WriteLine(err2.TrimEnd());
        return proc2.HasExited ? proc2.ExitCode : 0;
    }

    private int ReconcileProject(string project, string dir, TextWriter o)
    {
        var mods = ReadModulesList(dir);
        if (mods.Count == 0) { ScaffoldDiscoveredProject(dir, project); mods = ReadModulesList(dir); }
        int rc = 0; object gate = new();
        // Modules are the unit of projects; reconcile them CONCURRENTLY — a slow
        // module's spawn (process start/stop & close) must not pace the project.
        Parallel.ForEach(mods, new ParallelOptions { MaxDegreeOfParallelism = Math.Min(Math.Max(mods.Count, 1), 16) },
            m =>
            {
                var sw = new StringWriter();
                bool ok = ReconcileModule(project, m, dir, sw);
                lock (gate) { o.Write(sw.ToString()); if (!ok) rc = 1; }
            });
        return rc;
    }

    /// Start every enabled module of a project through SpawnModule (-s=1 with
    /// its autostart flag and config). Returns 1 if any module failed.
    public static int LaunchProjectConsole(string project, string dir, TextWriter o)
    {
        var mods = ReadModulesList(dir);
        if (mods.Count == 0) { ScaffoldDiscoveredProject(dir, project); mods = ReadModulesList(dir); }
        int rc = 0, launched = 0;
        foreach (var m in mods)
        {
            if (!m.Enabled || string.IsNullOrWhiteSpace(m.name)) continue;
            string moduleName = !string.IsNullOrWhiteSpace(m.description) ? m.description : Path.GetFileNameWithoutExtension(m.name);
            if (!TORDEVAN.ConfigEdit.IsSafeModuleName(moduleName)) { o.WriteLine($"dxrun: refusing an unsafe module name in project '{project}'."); rc = 1; continue; }
            string cfg = m.name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "-c=" + m.name : "";
            if (SpawnModule(moduleName, JoinArgs(new[] { "-s=1", "-a=" + (m.autostart ? "1" : "0"), cfg }),
                            dir, o) != 0) rc = 1;
            launched++;
        }
        if (launched == 0) o.WriteLine($"dxrun: project '{project}' has no enabled modules to start.");
        return rc;
    }

    private bool ReconcileModule(string project, ModuleRow m, string dir, TextWriter o)
    {
        if (string.IsNullOrWhiteSpace(m.name)) return true;
        string moduleName = !string.IsNullOrWhiteSpace(m.description) ? m.description : Path.GetFileNameWithoutExtension(m.name);
        if (!TORDEVAN.ConfigEdit.IsSafeModuleName(moduleName)) { o.WriteLine($"dxrun: refusing an unsafe module name in project '{project}'."); return false; }
        string cfg = m.name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "-c=" + m.name : "";
        string vArg = VerboseArg(m.verbose);
        bool console = string.Equals(m.mode, "console", StringComparison.OrdinalIgnoreCase);

        // Not enabled: release only this module's own lock so the other modules
        // of the project can keep running; spawn a monitor-then-exit (-s=u) — or
        // kill its console child — so the module reports STOPPED.
        if (!m.Enabled)
        {
            _failover?.ReleaseModuleLock(project, m.name);
            if (console) KillConsoleChildren(dir, moduleName);
            else SpawnModule(moduleName, JoinArgs(new[] { "-s=u", cfg }), dir, o);
            return true;
        }

        // Not installed for this environment: skip, don't fail the project, so
        // applying a project never tries to spawn a module it can't find.
        if (string.Equals(moduleName, "dxmanager", StringComparison.OrdinalIgnoreCase)) return true; // the project's manager row: Spawn starts it
        if (!InstalledModuleTypes().Any(t => string.Equals(t, moduleName, StringComparison.OrdinalIgnoreCase)))
        {
            o.WriteLine($"dxrun: skipped '{m.name}' in project '{project}' — module type '{moduleName}' is not installed; link it in DX Edit.");
            return true;
        }

        // Single activation: take the module's failover lock first, so two
        // boxes never run one module twice; if another box owns it, leave it.
        if (_failover != null && !_failover.HoldModuleLock(project, m.name))
        {
            o.WriteLine($"dxrun: '{m.name}' ({project}) is owned by another box (failover) — not relaunching.");
            return true;
        }

        // Enabled — launch with the requested runtime mode.
        if (!console)
        {
            bool ok = SpawnModule(moduleName, JoinArgs(new[] { "-s=1", "-a=" + (m.autostart ? "1" : "0"), cfg, vArg }),
                                  dir, o) == 0;
            if (!ok) _failover?.ReleaseModuleLock(project, m.name);
            return ok;
        }
        // console: spawn it monitor-then-exit (-s=u) first, THEN launch the
        // real module onto its own external console window and track that child.
        SpawnModule(moduleName, JoinArgs(new[] { "-s=u", cfg }), dir, o);
        bool cok = LaunchConsoleChild(project, moduleName, Path.GetFileNameWithoutExtension(m.name),
                                      JoinArgs(new[] { cfg, vArg }), dir, o);
        if (!cok) _failover?.ReleaseModuleLock(project, m.name); // not launched: free it
        return cok;
    }

    /// Whole-project stop: parallel monitor-then-exit spawn for every
    /// non-console module, then kill this project's console children. Concurrent,
    /// so a project with N modules costs ~one module's shutdown, not N of them serially.
    private void ReconcileProjectStop(string project, string dir, TextWriter o)
    {
        var tasks = new List<(string name, StringWriter sw, Task t)>();
        foreach (var m in ReadModulesList(dir))
        {
            if (string.IsNullOrWhiteSpace(m.name) || string.Equals(m.mode, "console", StringComparison.OrdinalIgnoreCase)) continue; // console ones handled below
            string moduleName = !string.IsNullOrWhiteSpace(m.description) ? m.description : Path.GetFileNameWithoutExtension(m.name);
            if (!TORDEVAN.ConfigEdit.IsSafeModuleName(moduleName)) continue;
            string cfg = m.name.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? "-c=" + m.name : "";
            // Stopping the whole project also releases THIS project's locks only.
            _failover?.ReleaseModuleLock(project, m.name);
            string args = JoinArgs(new[] { "-s=u", cfg });
            var sw = new StringWriter();
            tasks.Add((moduleName, sw, Task.Run(() => { try { SpawnModule(moduleName, args, dir, sw); } catch (Exception ex) { sw.WriteLine("dxrun: " + moduleName + " stop failed: " + ex.Message); } })));
        }
        try { Task.WaitAll(tasks.Select(t => t.t).ToArray()); } catch { }
        foreach (var t in tasks)
        {
            string s = t.sw.ToString();
            if (!string.IsNullOrWhiteSpace(s)) o.Write(s);
        }
        KillAllConsoleChildren(dir);
    }

    private static string JoinArgs(params string[] parts) => string.Join(" ", parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    /// Per-module runtime mode from the project's modules[] "verbose" column:
    /// "off"/"0"/"false" gives -v=0; anything else gives -v=2.
    private static string VerboseArg(string? verbose)
    {
        string v = (verbose ?? "").Trim().ToLowerInvariant();
        return v == "off" || v == "0" || v == "false" ? "-v=0" : "-v=2";
    }

    /// Run a linked module headless. The module picks up its enable flag +
    /// autostart chain from its own config (-c=, in args).
    private static int SpawnModule(string moduleName, string args, string? workdir, TextWriter o)
    {
        // Reject anything that is not a plain module name (no path separators / "..")
        // before building the path from it - this is the created-process CWE-78 risk.
        if (!TORDEVAN.ConfigEdit.IsSafeModuleName(moduleName)) { o.WriteLine("dxrun: refusing an unsafe module name."); return -1; }
        bool win = TORDEVAN.Common.IsWindows();
        string path = Path.Combine(AppContext.BaseDirectory, moduleName + (win ? ".exe" : ""));
        if (!File.Exists(path)) { o.WriteLine("dxrun: " + moduleName + (win ? ".exe" : "") + " not found next to the engine."); return -1; }
        // Linux: use the headless interactive equivalent ("-s=i") of "-s=1".
        if (!win && args.StartsWith("-s=1")) args = "-s=i" + args.Substring("-s=1".Length);
        var psi = new ProcessStartInfo { FileName = path, Arguments = args, WorkingDirectory = workdir,
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
        using var proc = Process.Start(psi)!;
        var errTask = proc.StandardError.ReadToEndAsync();
        string outp = proc.StandardOutput.ReadToEnd();
        string err = errTask.GetAwaiter().GetResult();
        proc.WaitForExit(120000);
        if (!string.IsNullOrWhiteSpace(outp)) o.WriteLine(outp.TrimEnd());
        if (!string.IsNullOrWhiteSpace(err)) o.WriteLine(err.TrimEnd());
        return proc.HasExited ? proc.ExitCode : 0;
    }

    /// Launch a console-mode module as its own detached, VISIBLE OS console
    /// that survives a dxrun exit (dxrun never waits on it). Where dxrun runs
    /// in session 0 (as a service) the child is started in the interactive
    /// user's console session instead; if that fails it is not started.
    private bool LaunchConsoleChild(string project, string moduleName, string cfg, string args, string? workdir, TextWriter o)
    {
        bool win = TORDEVAN.Common.IsWindows();
        string path = Path.Combine(_exeDir, moduleName + (win ? ".exe" : ""));
        if (!File.Exists(path)) { o.WriteLine("dxrun: " + moduleName + (win ? ".exe" : "") + " not found next to the engine."); return false; }
        string cargs = JoinArgs(new[] { "-s=c", args });
        try
        {
            if (TORDEVAN.Common.IsWindows() && Process.GetCurrentProcess().SessionId == 0)
            {
                if (TryStartInteractiveConsole(path, cargs, workdir, out var p0, CREATE_NEW_CONSOLE))
                {
                    TrackConsoleChild(workdir, cfg, p0);
                    return true;
                }
                o.WriteLine("dxrun: could not launch '" + moduleName + "' as a visible console (is a user logged on at the console?) — not started.");
                return false;
            }
            var psi = new ProcessStartInfo { FileName = path, Arguments = cargs, WorkingDirectory = workdir,
                UseShellExecute = win, CreateNoWindow = !win };
            if (win) psi.WindowStyle = ProcessWindowStyle.Normal;
            var p = Process.Start(psi);
            TrackConsoleChild(workdir, cfg, p);
            return p != null;
        }
        catch (Exception ex) { o.WriteLine("dxrun: could not start console module '" + moduleName + "': " + ex.Message); return false; }
    }

    private static string ConsoleKey(string? dir) { try { return Path.GetFullPath(dir ?? ""); } catch { return dir ?? ""; } }

    private void TrackConsoleChild(string? dir, string cfg, Process? p)
    {
        if (p == null) return;
        var list = _consoleChildren.GetOrAdd(ConsoleKey(dir), _ => new List<(Process, string)>());
        lock (list) list.Add((p, cfg));
    }

    private void KillConsoleChildren(string? dir, string moduleName)
    {
        if (!_consoleChildren.TryGetValue(ConsoleKey(dir), out var list)) return;
        lock (list)
            for (int i = list.Count - 1; i >= 0; i--)
                try { if (string.Equals(list[i].proc.ProcessName, moduleName, StringComparison.OrdinalIgnoreCase)) { if (!list[i].proc.HasExited) list[i].proc.Kill(entireProcessTree: true); list.RemoveAt(i); } }
                catch { try { list.RemoveAt(i); } catch { } }
    }

    private void KillAllConsoleChildren(string? dir)
    {
        if (!_consoleChildren.TryRemove(ConsoleKey(dir), out var list)) return;
        lock (list) foreach (var (proc, _) in list) try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
    }

    /// Ask this project's running console children of a module to exit on
    /// their own, so they can persist their window state before the caller's
    /// kill fallback fires: SIGTERM on Linux; on Windows a Ctrl-C, raised
    /// through a helper in the console user's session when running in session 0.
    private void GracefulStopConsole(string dir, string moduleName)
    {
        if (!_consoleChildren.TryGetValue(ConsoleKey(dir), out var list)) return;
        List<Process> live;
        lock (list) live = list.Where(c => { try { return !c.proc.HasExited && string.Equals(c.proc.ProcessName, moduleName, StringComparison.OrdinalIgnoreCase); } catch { return false; } })
            .Select(c => c.proc).ToList();
        foreach (var p in live)
        {
            int pid;
            try { pid = p.Id; } catch { continue; }
            try
            {
                if (!TORDEVAN.Common.IsWindows()) { LinuxKill(pid, 15); continue; } // SIGTERM
                if (Process.GetCurrentProcess().SessionId == 0) LaunchConsoleCtrlHelper(pid);
                else RaiseConsoleCtrlCToPid(pid);
            }
            catch (Exception ex) { Log($"graceful console stop for '{moduleName}' (pid {pid}) failed — kill fallback will fire: {ex.Message}"); }
        }
    }

    /// Windows + served service: launch a helper in the CONSOLE USER's session
    /// that sends CTRL_C to the child.
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private void LaunchConsoleCtrlHelper(int childPid)
    {
        string exe = Process.GetCurrentProcess().MainModule?.FileName ?? Path.Combine(_exeDir, "dxrun.exe");
        if (!TryStartInteractiveConsole(exe, $"--console-ctrlc {childPid}", _exeDir, out _, 8))
            Log($"graceful console stop: could not launch the Ctrl-C helper for pid {childPid} in the console session — kill fallback will fire.");
    }
}
