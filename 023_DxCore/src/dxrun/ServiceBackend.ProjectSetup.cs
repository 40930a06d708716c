/*
 * Manages DX projects on the host. It stops and removes other DX services and kills stray dx
 * processes in the install folder. It records which project managers are running into a JSON list
 * under the common application data folder, then later restarts them through dxmanager. It writes
 * a server-supplied dx.json and per-server certificates into a project folder, scaffolds project
 * folders that lack a modules list, and moves or strips duplicated servers arrays between module
 * configs and dx.json. RecordWasLive merges into the same list that RestartRecorded reads and then
 * deletes, so recording must come before the restart. The folder passes share one six-column CSV
 * modules list, which CsvCell quotes, SplitCsvLine and ReadModulesList parse, and
 * EnsureModulesList and ScaffoldDiscoveredProject create with the same header.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace dxrun
{
    internal sealed partial class ServiceBackend
    {
        // Stop and remove every DX service except dxrun's own (it just issued this). Returns how many services were removed.
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private static int StopRemoveAllDxServices(TextWriter o)
        {
            // Counts only services actually uninstalled, so 0 can mean nothing matched as well as
            // every attempt failing.
            int removed = 0;
            foreach (var svc in QueryDxServices())
            {
                // The name match is case-insensitive, so any casing of this name is skipped; every
                // other name from QueryDxServices is attempted.
                if (string.Equals(svc, "lanvilor-dxrun", StringComparison.OrdinalIgnoreCase)) continue;
                // Only a true result from UninstallByName counts. A false result is neither
                // counted nor logged. An exception is logged and the loop moves on to the next
                // service.
                try { if (TORDEVAN.ServiceInstaller.UninstallByName(svc)) removed++; }
                catch (Exception ex) { o.WriteLine("dxrun: could not remove " + svc + ": " + ex.Message); }
            }
            return removed;
        }

        // Kill any dx* process running out of the standard install folder (stray service-hosted or console copies).
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private static void KillInstallDxProcesses(TextWriter o)
        {
            // Trailing separators are trimmed so the prefix test compares against the folder
            // itself, e.g. "C:\dx\" becomes "C:\dx" and matches "C:\dx\dxmanager.exe".
            string installRoot = AppContext.BaseDirectory.TrimEnd('\\', '/');
            int self = Process.GetCurrentProcess().Id;
            // Each process is checked inside its own try, so one that exits mid-check or refuses
            // the kill is skipped silently and the scan continues.
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    if (p.Id == self) continue;                                   // never kill the dxrun receiving this
                    // Cheap name filter first, so the costlier MainModule lookup runs only for
                    // processes whose name starts with "dx" in any case.
                    if (!p.ProcessName.StartsWith("dx", StringComparison.OrdinalIgnoreCase)) continue;
                    string path = null;
                    try { path = p.MainModule?.FileName; } catch { continue; }    // no access to its path → skip
                    if (string.IsNullOrEmpty(path) || !path.StartsWith(installRoot, StringComparison.OrdinalIgnoreCase)) continue;
                    // Kill(true) ends the whole process tree, so children started by that dx
                    // process are stopped as well.
                    p.Kill(true);
                    o.WriteLine($"dxrun: stopped {p.ProcessName} (pid {p.Id}).");
                }
                catch { }
            }
        }

        // Bring the recorded projects (the "was-live" list) back up, then clear the list. An empty list starts nothing.
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        public static void RestartRecorded()
        {
            // The method is public and takes no writer, so all progress goes to the console.
            TextWriter o = Console.Out;
            // ReadWasLive yields an empty list for a missing or unreadable file, in which case the
            // loop starts nothing.
            foreach (var identity in ReadWasLive())
            {
                try
                {
                    // Rooted entries are folders written by RecordWasLive and are normalised the
                    // same way it stored them. Anything else is treated as a project name and
                    // resolved through ResolveProjectDir.
                    string dir = Path.IsPathRooted(identity)
                        ? Path.GetFullPath(identity).TrimEnd('\\', '/')
                        : ResolveProjectDir(identity);
                    if (!Directory.Exists(dir) || !IsProjectFolder(dir)) continue; // identity moved or removed: nothing to start
                    // "-s=1" is the Windows start mode; SpawnManager swaps it for "-s=i"
                    // elsewhere.
                    int code = SpawnManager("-s=1", dir, o);
                    o.WriteLine(code == 0 ? "dxrun: restarted project at '" + dir + "'." : $"dxrun: restart '{dir}': dxmanager returned {code}.");
                }
                catch (Exception ex) { o.WriteLine("dxrun: restart '" + identity + "': " + ex.Message); }
            }
            // The list is deleted after every entry has been tried, whatever each result was, so a
            // failed restart is not retried by a later call. If the delete itself fails, the list
            // survives for the next run.
            try { File.Delete(WasLivePath()); } catch { }
        }

        // Record the projects whose manager service is running now, by project folder where known, else by name.
        // Merge-add, never replace: entries already on the list stay. Nothing running → the saved list is left untouched.
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private static void RecordWasLive(TextWriter o)
        {
            try
            {
                // Registry keys are project names mapped to their manager service, e.g. name
                // "plant" checks service "dxmanager_plant@dxmanager".
                var live = ReadRegistry().Keys.Where(n => TORDEVAN.Module.IsServiceRunning("dxmanager_" + n + "@dxmanager")).ToList();
                if (live.Count == 0) return;                                    // nothing live now: keep the saved list untouched
                var identities = new List<string>();
                foreach (var name in live)
                {
                    string url = null;                                         // the project folder is the stable identity; fall back to the name
                    // Item2 of the probe is taken as the project folder. Any probe failure leaves
                    // url null, and the bare name is recorded instead.
                    try { url = ProbeServiceConfig("dxmanager_" + name + "@dxmanager").Item2; } catch { }
                    // Full path with trailing separators trimmed, the same form RestartRecorded
                    // rebuilds for rooted entries, so both sides compare equal.
                    identities.Add(!string.IsNullOrWhiteSpace(url) ? Path.GetFullPath(url).TrimEnd('\\', '/') : name);
                }
                // The union is case-insensitive and keeps the first spelling, e.g. saved
                // ["C:\P\a"] plus new ["c:\p\a", "b"] gives ["C:\P\a", "b"].
                var merged = ReadWasLive().Union(identities, StringComparer.OrdinalIgnoreCase).ToList();
                WriteWasLive(merged);
                // The message lists project names, not the folder identities that were stored.
                o.WriteLine($"dxrun: recorded {live.Count} live project(s) to restart: {string.Join(", ", live)}.");
            }
            catch { }
        }

        // The was-live list is kept outside the services folder, which an update may remove. Missing or corrupt file → empty list.
        private static string WasLivePath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanvilor", "DX", "was-live.json");
        /// <summary>
        /// The parent folder is created first. Every failure is swallowed, so a failed write simply
        /// leaves the previous list, or none, in place.
        /// </summary>
        private static void WriteWasLive(List<string> names) { try { string p = WasLivePath(); Directory.CreateDirectory(Path.GetDirectoryName(p)); File.WriteAllText(p, System.Text.Json.JsonSerializer.Serialize(names)); } catch { /* optional – no effect */ } }
        /// <summary>
        /// A file holding JSON null deserializes to null and becomes an empty list; malformed JSON
        /// falls into the catch and also gives an empty list.
        /// </summary>
        private static List<string> ReadWasLive() { try { string p = WasLivePath(); return File.Exists(p) ? System.Text.Json.JsonSerializer.Deserialize<List<string>>(File.ReadAllText(p)) ?? new List<string>() : new List<string>(); } catch { return new List<string>(); } }

        // Run dxmanager with the given mode in the project folder; returns its exit code.
        private static int SpawnManager(string mode, string workdir, TextWriter o)
        {
            // dxmanager is expected in the same folder as the running service binary, with the
            // .exe suffix only on Windows.
            string mgr = TORDEVAN.Common.IsWindows()
                ? Path.Combine(AppContext.BaseDirectory, "dxmanager.exe")
                : Path.Combine(AppContext.BaseDirectory, "dxmanager");

            if (!TORDEVAN.Common.IsWindows() && mode == "-s=1")
                mode = "-s=i";

            // Returns -1 without starting anything when the executable is absent.
            if (!File.Exists(mgr)) { o.WriteLine("dxrun: dxmanager not found next to the service."); return -1; }

            // dxrun runs as a Windows service / Linux systemd unit: run dxmanager without a window and pass its output on.
            var psi = new ProcessStartInfo
            {
                FileName = mgr, WorkingDirectory = workdir,
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
            };
            // Windows takes the raw argument string. Elsewhere ArgumentList passes the mode as one
            // argument without any quoting rules.
            if (TORDEVAN.Common.IsWindows())
                psi.Arguments = mode;
            else
                psi.ArgumentList.Add(mode);
            using (var p = Process.Start(psi))
            {
                // Both streams are read concurrently before waiting on the process, so a child
                // that fills one pipe cannot stall while the other is being drained.
                var stdoutTask = p.StandardOutput.ReadToEndAsync();
                var stderrTask = p.StandardError.ReadToEndAsync();
                // 120000 ms is a two-minute budget for both streams to reach end of file.
                bool drained = Task.WaitAll(new Task[] { stdoutTask, stderrTask }, 120000);
                // If the streams did not finish, the exit wait is 0, so the caller does not wait a
                // second two minutes.
                p.WaitForExit(drained ? 120000 : 0);
                // Reads that have not completed contribute empty text rather than blocking on
                // Result.
                var stdout = stdoutTask.IsCompleted ? stdoutTask.Result : "";
                var stderr = stderrTask.IsCompleted ? stderrTask.Result : "";
                if (!string.IsNullOrWhiteSpace(stdout)) o.WriteLine(stdout.TrimEnd());
                if (!string.IsNullOrWhiteSpace(stderr)) o.WriteLine(stderr.TrimEnd());
                // A dxmanager that has not exited yields 0, the same value as a clean exit.
                // Disposing the Process only releases the handle; the child keeps running.
                return p.HasExited ? p.ExitCode : 0;
            }
        }

        // Server-generated dx.json + per-server certs land straight in the confinement-checked project dir.
        private static void WriteProjectConnection(string dest, string dxjson, List<DxCertFile> certs, TextWriter o)
        {
            // Blank input writes nothing, so an existing dx.json stays as it is.
            if (string.IsNullOrWhiteSpace(dxjson)) return;

            // Re-check right before the write: the project dir could have been swapped for a link since install/snapshot.
            if (!TORDEVAN.Common.IsWindows())
            {
                // LinuxConfineProjectDir returns a reason text when the folder is refused and null
                // when it passes.
                var bad = LinuxConfineProjectDir(dest, out _, false);
                if (bad != null) { o.WriteLine("dxrun: refused connection write — " + bad); return; }
            }

            string jsonPath = Path.Combine(dest, "dx.json");

            // Without certs the text is written verbatim and never parsed, so it is stored even if
            // it is not valid JSON.
            if (certs == null || certs.Count == 0)
            {
                try { File.WriteAllText(jsonPath, dxjson); } catch (Exception ex) { o.WriteLine("dxrun: could not write dx.json: " + ex.Message); }
                // Unix mode 0640: owner read/write, group read, nothing for others.
                if (!TORDEVAN.Common.IsWindows()) try { File.SetUnixFileMode(jsonPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead); } catch { }
                return;
            }

            // Put the certs in the project's own certs folder, private (owner rwx on it, files owner-only),
            // then point the imported server entries at them.
            JsonNode root;
            // Parsing is needed only to rewrite server entries. On failure the raw text is still
            // written and cert import is skipped.
            try { root = JsonNode.Parse(dxjson); }
            catch (Exception ex) { o.WriteLine("dxrun: dx.json is not valid JSON, writing without cert import: " + ex.Message); try { File.WriteAllText(jsonPath, dxjson); } catch { } return; }
            // ImportServerCerts edits the parsed tree in place. If the root is not an object or
            // has no servers array, it receives null, skips every cert as out of range, and still
            // creates certs/.
            ImportServerCerts(dest, (root as JsonObject)?["servers"] as JsonArray, certs, o);
            // The tree is written indented, so the saved file's formatting can differ from the
            // received text.
            try { File.WriteAllText(jsonPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true })); }
            catch (Exception ex) { o.WriteLine("dxrun: could not write dx.json: " + ex.Message); }
            if (!TORDEVAN.Common.IsWindows()) try { File.SetUnixFileMode(jsonPath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead); } catch { }
        }

        /// <summary>
        /// Each accepted cert is written as certs/&lt;kind&gt;&lt;server&gt;.pem, and that path is
        /// stored under the "ca" or "cert" key of the matching server entry. For example, kind "CA"
        /// for server 1 becomes certs/ca1.pem and servers[1]["ca"].
        /// </summary>
        private static void ImportServerCerts(string dest, JsonArray servers, List<DxCertFile> certs, TextWriter o)
        {
            if (certs == null || certs.Count == 0) return;
            string certDir = Path.Combine(dest, "certs");
            // Re-confine at the write target itself: every cert path must stay inside certs/.
            string certBase = Path.GetFullPath(certDir) + Path.DirectorySeparatorChar;
            if (!TORDEVAN.Common.IsWindows())
            {
                // Linux: certs/ is never created or entered through a link.
                try { if (new DirectoryInfo(certDir).LinkTarget != null) { o.WriteLine("dxrun: refused cert import — certs/ is a symlink."); return; } }
                catch { o.WriteLine("dxrun: refused cert import — certs/ could not be validated."); return; }
            }
            // A creation failure is ignored here; each cert write then fails and is logged on its
            // own.
            try { Directory.CreateDirectory(certDir); } catch { }
            // Unix mode 0700 on the folder: only the owner can list or enter it.
            if (!TORDEVAN.Common.IsWindows()) try { File.SetUnixFileMode(certDir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute); } catch { }
            // Windows paths compare case-insensitively and others ordinally, matching each
            // platform's file system behaviour.
            var cmp = TORDEVAN.Common.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            foreach (var c in certs)
            {
                // Null or empty entries are skipped without a message.
                if (c == null || string.IsNullOrEmpty(c.content)) continue;
                // Kind is trimmed and lower-cased, so "CA" and " ca " both count; a null kind
                // becomes "" and is rejected below.
                string kind = (c.kind ?? "").Trim().ToLowerInvariant();
                if (kind != "ca" && kind != "cert") { o.WriteLine("dxrun: skipped a cert with an unknown kind."); continue; } // key never crosses the frame
                // The index must point into the parsed servers array, since the cert path is
                // written back into that entry.
                if (servers == null || c.server < 0 || c.server >= servers.Count) { o.WriteLine("dxrun: skipped a " + kind + " cert for an out-of-range server."); continue; }
                // The limit is measured in UTF-8 bytes, 65536 bytes being the 64 KB named in the
                // message.
                if (Encoding.UTF8.GetByteCount(c.content) > 65536) { o.WriteLine($"dxrun: skipped a {kind} cert (over {64} KB)."); continue; }
                // Invariant culture keeps the index in plain digits whatever the service's locale.
                string name = kind + c.server.ToString(CultureInfo.InvariantCulture) + ".pem";
                string path = Path.Combine(certDir, name);
                // The resolved path must still start with the certs folder path before any bytes
                // are written.
                if (!Path.GetFullPath(path).StartsWith(certBase, cmp)) { o.WriteLine("dxrun: refused a " + kind + " cert outside the certs folder."); continue; }
                try { File.WriteAllText(path, c.content); }
                catch (Exception ex) { o.WriteLine("dxrun: could not write the " + kind + " cert: " + ex.Message); continue; }
                // Unix mode 0600: the cert file is readable and writable only by its owner.
                if (!TORDEVAN.Common.IsWindows())
                    try { File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite); } catch { }
                // The entry is updated only after a successful write. A later cert with the same
                // kind and server overwrites both the file and the key.
                if (servers[c.server] is JsonObject so) so[kind] = path;
            }
        }

        // Scaffold project folders that have modules but no modules list yet: record them under their folder name and enable every
        // module found. Consolidating their servers into dx.json and stripping redundancy is the Migrate/Reconcile passes' job.
        private static void DiscoverAndScaffold()
        {
            try
            {
                string root = ProjectsRoot();
                // If the projects root is missing or is itself a reparse point, nothing is
                // scanned.
                if (!Directory.Exists(root) || IsReparsePoint(root)) return;
                // Only immediate subfolders are examined, not nested ones.
                foreach (var folder in Directory.GetDirectories(root))
                {
                    // Each folder gets its own try, so one failing folder is logged and the rest
                    // are still scanned.
                    try
                    {
                        // A folder that already has a modules list counts as a project and is left
                        // alone.
                        if (File.Exists(Path.Combine(folder, ModulesListFile))) continue;
                        if (IsReparsePoint(folder)) continue;
                        // The folder name becomes the project name only if SafeName accepts it;
                        // null skips the folder.
                        string name = SafeName(Path.GetFileName(folder));
                        if (name != null) ScaffoldDiscoveredProject(folder, name);
                    }
                    catch (Exception ex) { Log("discover '" + Path.GetFileName(folder) + "': " + ex.Message); }
                }
            }
            catch (Exception ex) { Log("discover: " + ex.Message); }
        }

        /// <summary>
        /// Builds a default dx.json and a modules list enabling every eligible module found by
        /// BuildConfigIndex. Nothing is written unless at least one module qualifies and
        /// ContainsResolvableProject passes.
        /// </summary>
        private static void ScaffoldDiscoveredProject(string folder, string name)
        {
            var modules = new List<(string json, string name)>();
            try
            {
                // BuildConfigIndex returns JSON text with a "modules" array. A missing array or
                // any parse error ends the method through the catch without writing.
                using (var doc = JsonDocument.Parse(TORDEVAN.ConfigEdit.BuildConfigIndex(folder, null, null)))
                {
                    foreach (var m in doc.RootElement.GetProperty("modules").EnumerateArray())
                    {
                        string moduleName = m.TryGetProperty("name", out var n) ? n.GetString() : null;
                        string json = m.TryGetProperty("json", out var j) ? j.GetString() : null;
                        // The json value must contain no CR or LF, because a line break would
                        // split the CSV row written below. dxmanager's own entry is never listed
                        // as a module.
                        if (!string.IsNullOrWhiteSpace(moduleName) && !string.IsNullOrWhiteSpace(json) && TORDEVAN.ConfigEdit.IsSafeModuleName(moduleName)
                            && json.IndexOf('\r') < 0 && json.IndexOf('\n') < 0
                            && !string.Equals(moduleName, "dxmanager", StringComparison.OrdinalIgnoreCase))
                            modules.Add((json, moduleName));
                    }
                }
            }
            catch { return; }
            if (modules.Count == 0) return;
            if (!ContainsResolvableProject(folder)) return;

            string dxjson = System.Text.Json.JsonSerializer.Serialize(
                new { servers = new[] { new { url = "127.0.0.1:1883", project = name, qos = 0 } } },
                new JsonSerializerOptions { WriteIndented = true });
            // ConfineWrite leaves an existing dx.json untouched.
            ConfineWrite(folder, "dx.json", path => File.WriteAllText(path, dxjson));

            // Same header as EnsureModulesList writes, so ReadModulesList can parse either file.
            var list = new StringBuilder("disable,name,description,mode,verbose,autostart\r\n");
            // Row layout: disable, name (the json file), description (the module name), empty mode
            // and verbose, autostart, e.g. "false","pump.json","pump",,,"true".
            foreach (var (json, moduleName) in modules)
                list.Append(CsvCell("false")).Append(',').Append(CsvCell(json)).Append(',').Append(CsvCell(moduleName)).Append(",,,").Append(CsvCell("true")).Append("\r\n");
            // The list is written last. If this write fails, the folder still has no list and
            // DiscoverAndScaffold retries it on its next pass, keeping the dx.json already
            // written.
            ConfineWrite(folder, ModulesListFile, path => File.WriteAllText(path, list.ToString()));
            Log("discover: scaffolded project '" + name + "' (" + modules.Count.ToString() + " module(s)).");
        }

        // A folder whose modules all carry the same servers under a project name other than the folder's: move those servers
        // into dx.json, drop them from the modules and record that name as the folder's identity.
        private void MigrateLegacyServers(string dir)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir) || IsReparsePoint(dir)) return;
                // Trimming first makes "C:\p\demo\" yield "demo" rather than an empty name.
                string folderName = Path.GetFileName(dir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                var cmp = TORDEVAN.Common.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
                string current = ProjectNameFromConfig(Path.Combine(dir, "dx.json"));
                // Proceeds only when dx.json's project is blank, DEM0, or the folder name; any
                // other value means the folder already has its own identity.
                if (!string.IsNullOrWhiteSpace(current) && !string.Equals(current, "DEM0", StringComparison.OrdinalIgnoreCase) && !string.Equals(current, folderName, cmp)) return;

                var jsons = new List<string>();
                try
                {
                    using (var doc = JsonDocument.Parse(TORDEVAN.ConfigEdit.BuildConfigIndex(dir, null, null)))
                    {
                        foreach (var m in doc.RootElement.GetProperty("modules").EnumerateArray())
                        {
                            string json = m.TryGetProperty("json", out var j) ? j.GetString() : null;
                            string moduleName = m.TryGetProperty("name", out var n) ? n.GetString() : null;
                            // Only entries naming a .json file take part, and dxmanager's entry is
                            // excluded.
                            if (!string.IsNullOrWhiteSpace(json) && json.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(moduleName, "dxmanager", StringComparison.OrdinalIgnoreCase))
                                jsons.Add(json);
                        }
                    }
                }
                catch { return; }
                if (jsons.Count == 0) return;

                string servers = null, identity = null;
                var configs = new List<(string path, JObject config)>();
                foreach (var json in jsons)
                {
                    // Every module must confine, exist and carry a non-empty servers array. Any
                    // miss aborts the whole migration before anything is written.
                    if (!TORDEVAN.ConfigWriter.TryConfine(dir, json, out var path, out _) || !File.Exists(path)) return;
                    var config = JObject.Parse(File.ReadAllText(path));
                    var arr = config["servers"] as JArray;
                    if (arr == null || arr.Count == 0) return;
                    // Arrays are compared as compact text with an ordinal match, so the same
                    // servers with reordered properties count as different and abort the move.
                    string text = arr.ToString(Formatting.None);
                    if (servers == null)
                    {
                        servers = text;
                        // The identity comes from the first server's "project" value in the first
                        // module.
                        identity = (arr[0] as JObject)?["project"]?.ToString();
                    }
                    else if (!string.Equals(servers, text, StringComparison.Ordinal)) return;
                    configs.Add((path, config));
                }
                // Migration needs a real identity that differs from the folder name; blank, DEM0
                // or the folder name itself leaves everything unchanged.
                if (string.IsNullOrWhiteSpace(identity) || string.Equals(identity, "DEM0", StringComparison.OrdinalIgnoreCase) || string.Equals(identity, folderName, cmp)) return;
                if (!TORDEVAN.ConfigWriter.TryConfine(dir, "dx.json", out var dxPath, out _)) return;

                // Other dx.json properties are kept; only "servers" is replaced with the shared
                // array.
                var dx = File.Exists(dxPath) ? JObject.Parse(File.ReadAllText(dxPath)) : new JObject();
                dx["servers"] = JArray.Parse(servers);
                // dx.json is written before any module loses its servers. A failing write stops
                // the pass at that point, and the outer catch logs it.
                File.WriteAllText(dxPath, dx.ToString(Formatting.Indented));
                foreach (var (path, config) in configs)
                {
                    config.Remove("servers");
                    File.WriteAllText(path, config.ToString(Formatting.Indented));
                }
                // The registry maps the trimmed full folder path to the identity. It is read,
                // changed and saved under _regLock so concurrent updates do not overwrite each
                // other.
                lock (_regLock)
                {
                    var registry = ReadRegistryPaths();
                    registry[Path.GetFullPath(dir).TrimEnd('\\', '/')] = identity;
                    SaveRegistry(registry);
                }
                // Publishes an empty retained payload on the folder name's config-index topic;
                // failures are ignored.
                try { PublishRetained(ConfigIndexTopic(folderName, null), ""); } catch { }
                Log($"migrate: '{dir}' → identity '{identity}' (consolidated {configs.Count} module(s)' servers into dx.json; folder kept).");
            }
            catch (Exception ex) { Log("migrate '" + dir + "': " + ex.Message); }
        }

        // Comparable form of a servers array: properties sorted, qos ignored, a blank or missing project taken as the identity.
        private static string CanonServers(JArray arr, string identity)
        {
            // Each array item becomes one text part, and the parts are joined with "|", so the
            // order of servers still matters.
            var parts = new List<string>();
            foreach (var token in arr)
            {
                // Non-object items are kept as their plain text, or "null" for a null token.
                if (!(token is JObject obj))
                {
                    parts.Add(token?.ToString() ?? "null");
                    continue;
                }
                var canon = new JObject();
                // Properties are visited sorted case-insensitively by name, so their order in the
                // source file does not matter.
                foreach (var prop in obj.Properties().OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase))
                {
                    if (string.Equals(prop.Name, "qos", StringComparison.OrdinalIgnoreCase)) continue;
                    // For example, with identity "plant", {"url":"h:1883","project":"","qos":1}
                    // becomes {"project":"plant","url":"h:1883"}.
                    if (string.Equals(prop.Name, "project", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(prop.Value?.ToString()))
                    {
                        canon["project"] = identity;
                        continue;
                    }
                    canon[prop.Name] = prop.Value;
                }
                // A missing project key is added after the other properties, carrying the
                // identity.
                if (canon["project"] == null) canon["project"] = identity;
                parts.Add(canon.ToString(Formatting.None));
            }
            return string.Join("|", parts);
        }

        // Modules whose servers equal dx.json's lose them (they inherit dx.json); otherwise a blank project next to a url is filled in.
        private void ReconcileModuleServers(string dir)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir) || IsReparsePoint(dir)) return;
                // Without a usable identity, neither stripping nor filling can be judged, so the
                // folder is skipped.
                string identity = ProjectIdentity(dir);
                if (string.IsNullOrWhiteSpace(identity) || string.Equals(identity, "DEM0", StringComparison.OrdinalIgnoreCase)) return;

                string projectServers = null;
                string dxPath = Path.Combine(dir, "dx.json");
                if (File.Exists(dxPath))
                {
                    try
                    {
                        // An unreadable dx.json, or one without servers, leaves projectServers
                        // null. No module is stripped, but blank projects are still filled.
                        var arr = JObject.Parse(File.ReadAllText(dxPath))["servers"] as JArray;
                        if (arr != null && arr.Count > 0) projectServers = CanonServers(arr, identity);
                    }
                    catch { }
                }

                List<string> jsons;
                try
                {
                    // Names come from the modules list's name column, disabled rows included,
                    // restricted to .json files other than dxmanager.json and de-duplicated
                    // case-insensitively.
                    jsons = ReadModulesList(dir)
                        .Where(r => !string.IsNullOrWhiteSpace(r.name) && r.name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                                    && !string.Equals(r.name, "dxmanager.json", StringComparison.OrdinalIgnoreCase))
                        .Select(r => r.name)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                }
                catch { return; }

                foreach (var json in jsons)
                {
                    try
                    {
                        if (!TORDEVAN.ConfigWriter.TryConfine(dir, json, out var path, out _) || !File.Exists(path)) continue;
                        var config = JObject.Parse(File.ReadAllText(path));
                        var servers = config["servers"] as JArray;
                        if (servers == null || servers.Count == 0) continue;
                        // Canonical forms are compared, so a module differing from dx.json only in
                        // qos or a blank project is treated as redundant.
                        if (projectServers != null && string.Equals(CanonServers(servers, identity), projectServers, StringComparison.Ordinal))
                        {
                            config.Remove("servers");
                            File.WriteAllText(path, config.ToString(Formatting.Indented));
                            Log($"reconcile: stripped redundant servers from '{json}' in '{dir}' — inherits dx.json (identity '{identity}').");
                            continue;
                        }
                        bool filled = false;
                        // Only object entries that have a url but a blank or missing project are
                        // filled; other entries stay as they are.
                        foreach (var token in servers)
                        {
                            if (token is JObject server
                                && string.IsNullOrWhiteSpace(server["project"]?.ToString())
                                && !string.IsNullOrWhiteSpace(server["url"]?.ToString()))
                            {
                                server["project"] = identity;
                                filled = true;
                            }
                        }
                        // A file with nothing filled is not rewritten.
                        if (!filled) continue;
                        File.WriteAllText(path, config.ToString(Formatting.Indented));
                        Log($"reconcile: filled blank project in '{json}' in '{dir}' with '{identity}' (kept its connection).");
                    }
                    catch { }
                }
            }
            catch (Exception ex) { Log("reconcile '" + dir + "': " + ex.Message); }
        }

        private static bool IsReparsePoint(string path)
        {
            // Any error reading attributes, including a missing path, yields false, so callers
            // carry on.
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch { return false; }
        }

        // Write a new file inside the folder only; an existing file is left alone.
        private static void ConfineWrite(string folder, string leaf, Action<string> write)
        {
            // An existing file at the plain combined path is never overwritten.
            if (File.Exists(Path.Combine(folder, leaf))) return;
            // TryConfine gives the resolved path inside the folder, or a reason that is logged
            // instead of writing.
            if (!TORDEVAN.ConfigWriter.TryConfine(folder, leaf, out var path, out var reason))
            {
                Log("discover: refused " + leaf + " (" + reason + ")");
                return;
            }
            try { write(path); }
            catch (Exception ex) { Log("discover: could not write " + leaf + ": " + ex.Message); }
        }

        /// <summary>
        /// Every cell is quoted and inner quotes are doubled, e.g. a"b becomes "a""b"; null becomes
        /// "".
        /// </summary>
        private static string CsvCell(string s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";

        private static void EnsureModulesList(string dir)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dir)) return;
                string path = Path.Combine(dir, ModulesListFile);
                // An existing list is kept as is; only a missing one is created, with the header
                // row and no modules.
                if (File.Exists(path)) return;
                Directory.CreateDirectory(dir);
                File.WriteAllText(path, "disable,name,description,mode,verbose,autostart\r\n");
            }
            catch { }
        }

        /// <summary>
        /// Reverses CsvCell for a single line, e.g. "a""b",c gives [a"b, c]; a null line gives an
        /// empty list.
        /// </summary>
        private static List<string> SplitCsvLine(string line)
        {
            var cells = new List<string>();
            if (line == null) return cells;
            var current = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < line.Length; i++)
            {
                char ch = line[i];
                if (quoted)
                {
                    if (ch == '"')
                    {
                        // A doubled quote inside a quoted section is one literal quote; a single
                        // one closes the section.
                        if (i + 1 < line.Length && line[i + 1] == '"') { current.Append('"'); i++; }
                        else quoted = false;
                    }
                    else current.Append(ch);
                }
                else if (ch == '"') quoted = true;
                else if (ch == ',') { cells.Add(current.ToString()); current.Clear(); }
                else current.Append(ch);
            }
            // The last cell is always added, so "" gives one empty cell and a trailing comma gives
            // an empty last cell.
            cells.Add(current.ToString());
            return cells;
        }

        private static List<ModuleRow> ReadModulesList(string dir)
        {
            var rows = new List<ModuleRow>();
            try
            {
                string path = Path.Combine(dir, ModulesListFile);
                if (!File.Exists(path)) return rows;
                // A blank autostart cell reads as true.
                bool defaultAutostart = true;
                bool header = true;
                foreach (var line in File.ReadAllLines(path))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    // The first non-blank line is treated as the header and skipped without
                    // checking its content.
                    if (header) { header = false; continue; }
                    // Lines are split one at a time, so a quoted cell cannot span lines.
                    var cells = SplitCsvLine(line);
                    // Missing trailing cells read as "", so short rows still parse.
                    string Cell(int i) => i < cells.Count ? cells[i] : "";
                    rows.Add(new ModuleRow
                    {
                        disable = string.Equals(Cell(0).Trim(), "true", StringComparison.OrdinalIgnoreCase),
                        name = Cell(1).Trim(),
                        description = Cell(2).Trim(),
                        mode = Cell(3).Trim(),
                        verbose = Cell(4).Trim(),
                        autostart = string.IsNullOrWhiteSpace(Cell(5)) ? defaultAutostart : string.Equals(Cell(5).Trim(), "true", StringComparison.OrdinalIgnoreCase),
                    });
                }
            }
            catch { }
            // A failure reading the file returns an empty list rather than throwing.
            return rows;
        }
    }
}
