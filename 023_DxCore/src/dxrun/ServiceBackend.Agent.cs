using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.Threading.Tasks;
using System.Text.Json;
using TORDEVAN;

namespace dxrun
{
    /// <summary>Agent backend of the dxrun service: replies and retained topics published through
    /// the shared tag plane, plus module delete/rename handling.</summary>
    internal sealed partial class ServiceBackend
    {
        void Reply(string topic, string reqId, bool ok, string message, string? error)
            => Publish(topic, JsonSerializer.Serialize(new { reqId, ok, message, error }));
        /// <summary>Publish a {"reqId","ok":true,"projects":[...],"external":[...]} list reply on {base}/reply.</summary>
        void ReplyList(string topic, string? reqId, List<string> projects, List<string> external,
                       List<Dictionary<string, object?>>? containers = null)
            => Publish(topic, JsonSerializer.Serialize(new { reqId, ok = true,
                projects, external, containers }));
        void Publish(string topic, string json)
        {
            var t = _engineTags;
            if (t == null) { Log("publish dropped (tag plane not yet attached): " + topic); return; }
            try { t.Set(new TORDEVAN.TagData(topic, DateTime.Now, json),
                  new TORDEVAN.SetOption { useRawTopic = true, rawValueAsPayload = true }); }
            catch (Exception e) { Log("mqtt publish: " + e.Message); }
        }
        /// <summary>Publish one RETAINED message (deletes clear it via an empty payload), through the
        /// shared tag service — never off a separate connection (retain failure then).</summary>
        void PublishRetained(string topic, string payload)
        {
            var t = _engineTags;
            if (t == null) { Log("retain publish dropped (tag plane not yet attached): " + topic); return; }
            try { t.Set(new TORDEVAN.TagData(topic, DateTime.Now, payload ?? ""),
                  new TORDEVAN.SetOption { useRawTopic = true, rawValueAsPayload = true, retain = true }); }
            catch (Exception e) { Log("mqtt retain publish: " + e.Message); }
        }

        /// <summary>Clear the retained topics a module left behind — its project topics under
        /// {project}.{module}.{unique}/{project}/ and its role topics — so a renamed/deleted module
        /// disappears from the tree.</summary>
        void TombstoneModule(string project, string name, string? uniqueId, List<string> roles, string? dir = null)
        {
            if (string.IsNullOrWhiteSpace(project) || string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(uniqueId)) return;
            // clear BOTH wire forms of the flat topics (checkin#49): the bare {unique} form and
            // the «$container»-suffixed form.
            foreach (var uid in WireUniqueIds(uniqueId!, dir))
            {
                string root = $"{project}.{name}.{uid}";
                foreach (var t in ProjectClearTopics) PublishRetained($"xda.json://{root}/{project}/{t}", "");
            }
            TombstoneRoles(project, name, uniqueId!, roles, dir);
            Log($"Cleared retained topics of {name} ({project}).");
        }

        /// <summary>The wire forms of a module's unique id: the bare id, and the id suffixed with
        /// «$container» of the module's deployment directory when that can be determined.</summary>
        static IEnumerable<string> WireUniqueIds(string uniqueId, string? dir)
        {
            yield return uniqueId;
            string cont = "";
            try { if (!string.IsNullOrWhiteSpace(dir)) cont = NormalizeContainerName(Path.GetDirectoryName(dir.TrimEnd('\\', '/'))); } catch { }
            if (!string.IsNullOrEmpty(cont)) yield return uniqueId + "$" + cont;
        }

        void TombstoneRoles(string project, string name, string uniqueId, List<string> roles, string? dir = null)
        {
            if (string.IsNullOrWhiteSpace(project) || string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(uniqueId)) return;
            foreach (var uid in WireUniqueIds(uniqueId!, dir))   // both wire forms (checkin#49)
            {
                string root = $"{project}.{name}.{uid}";
                foreach (var role in roles ?? new List<string>())
                    foreach (var t in RoleClearTopics)
                        PublishRetained($"xda.json://{root}/{role}/{t}", "");
            }
        }

        /// <summary>Clear the retained role topics again well after this one — wsvc has most likely
        /// re-read the file (shared Live path) by then, so anything it re-publishes AFTER a fresh
        /// clear (the checkin#13 retain race) lands on empty topics.</summary>
        void TombstoneRolesLater(string project, string name, string uniqueId, List<string> roles, string dir)
            => Task.Run(async () => {
                try {
                    await Task.Delay(TimeSpan.FromSeconds(20));
                    TombstoneRoles(project, name, uniqueId, roles, dir);
                    await Task.Delay(TimeSpan.FromSeconds(40));
                    TombstoneRoles(project, name, uniqueId, roles, dir);
                } catch { }
            });

        /// <summary>On save, clear the retained role topics of every removed role (checkin#13).
        /// For a json the old module identity (project, unique) is read from the old content.</summary>
        void TombstoneRemovedRoles(string dir, string project, string relPath, string oldContent, string newContent)
        {
            try {
                if (string.IsNullOrWhiteSpace(oldContent) || string.IsNullOrWhiteSpace(relPath)) return;
                // a csv change: resolve each module json beside it that uses this csv and
                // clear its retained role topics for the roles no longer declared
                if (relPath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                {
                    var fromCsv = ConfigEdit.CsvColumnValues(oldContent, "role")
                        .Where(r => !r.Equals("default", StringComparison.OrdinalIgnoreCase))
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    var afterRoles = new HashSet<string>(ConfigEdit.CsvColumnValues(newContent ?? "", "role"),
                        StringComparer.OrdinalIgnoreCase);
                    var vanished = fromCsv.Where(r => !afterRoles.Contains(r)).ToList();
                    if (!vanished.Any()) return;                       // append/edit: nothing removed
                    string csvName = Path.GetFileName(relPath);
                    foreach (var jf in Directory.GetFiles(Path.GetDirectoryName(
                        Path.Combine(dir, relPath.Replace('/', Path.DirectorySeparatorChar))), "*.json"))
                    {
                        string json; try { json = File.ReadAllText(jf); } catch { continue; }
                        JToken doc; try { doc = JToken.Parse(json); } catch { continue; }
                        // only modules whose task data uses this csv
                        if (!(doc["task"] is JArray tasks && tasks.Any(t =>
                            (t["data"] is JArray d) && d.Any(x => string.Equals(
                                Path.GetFileName((string?)x["$csv"] ?? ""), csvName, StringComparison.OrdinalIgnoreCase)))))
                            continue;
                        var stillDeclared = new HashSet<string>(ConfigEdit.CollectRoles(dir, json),
                            StringComparer.OrdinalIgnoreCase);
                        var gone = vanished.Where(r => !stillDeclared.Contains(r)).ToList();
                        if (!gone.Any()) continue;
                        string rel2 = Path.GetRelativePath(dir, jf).Replace('\\', '/');
                        string curProject = (string?)doc["servers"]?.FirstOrDefault()?["project"];
                        string nameOld = ConfigEdit.ResolveModuleName(rel2, json, dir, null);
                        string uidOld = ConfigEdit.UniqueIdFrom(rel2, (string?)doc["id"]);
                        TombstoneRoles(curProject ?? project, nameOld, uidOld, gone, dir);
                        TombstoneRolesLater(curProject ?? project, nameOld, uidOld, gone, dir);
                        Log($"Cleared retained role topics of {Path.GetFileName(jf)} for removed role(s) {string.Join(", ", gone)}.");
                    }
                    return;
                }
                var removed = ConfigEdit.RemovedRoles(dir, oldContent, newContent);
                if (!removed.Any()) return;
                var oldDoc = JToken.Parse(oldContent);
                string module = ConfigEdit.ResolveModuleName(relPath, oldContent, dir, null);
                string? oldProject = (string?)oldDoc["servers"]?.FirstOrDefault()?["project"];
                string uidIn = ConfigEdit.UniqueIdFrom(relPath, (string?)oldDoc["id"]);
                TombstoneRoles(oldProject ?? project, module, uidIn, removed, dir);
                TombstoneRolesLater(oldProject ?? project, module, uidIn, removed, dir);
                Log($"Cleared retained role topics of {module} for removed role(s) {string.Join(", ", removed)}.");
            } catch (Exception e) { Log("Role tombstone skipped for " + relPath + ": " + e.Message); }
        }

        /// <summary>Republish the retained config index of a project directory, enriched with
        /// mode/verbose/disable/autostart from the module list (autostart defaults true when
        /// unknown). The flat topic without container is cleared when it differs.</summary>
        void RepublishConfigIndex(string project, string dir)
        {
            try {
                string topic = ConfigIndexTopic(project, dir);
                string legacy = ConfigIndexTopic(project, null);   // flat old unit — clear once
                if (!string.Equals(topic, legacy, StringComparison.Ordinal)) PublishRetained(legacy, "");
                PublishRetained(topic, EnrichedConfigIndex(dir));
            } catch (Exception e) { Log("config index republish: " + e.Message); }
        }

        string EnrichedConfigIndex(string dir)
        {
            List<ModuleRow> rows;
            try { rows = ReadModulesList(dir); } catch { rows = new List<ModuleRow>(); }
            // description from the module list
            string raw = ConfigEdit.BuildConfigIndex(dir, null, null,
                jsonName => rows.FirstOrDefault(x => string.Equals(x.name, jsonName, StringComparison.OrdinalIgnoreCase))?.description is { } dsc && !string.IsNullOrWhiteSpace(dsc) ? dsc : null);
            try {
                var root = System.Text.Json.Nodes.JsonNode.Parse(raw);
                var arr = root?["modules"]?.AsArray();
                if (arr == null) return raw;
                foreach (var n in arr) {
	                    var obj = n?.AsObject();
	                    if (obj == null) continue;
	                    var jsonName = obj["json"]?.GetValue<string>();
	                    var r = rows.FirstOrDefault(x => string.Equals(x.name, jsonName, StringComparison.OrdinalIgnoreCase));
	                    obj["mode"] = r?.mode ?? "";
	                    obj["verbose"] = r?.verbose ?? "";
	                    obj["disable"] = r?.disable ?? false;
	                    obj["autostart"] = r?.autostart ?? true;   // default true when unknown
	                }
	                return root!.ToJsonString();
            } catch { return raw; }
        }

        /// <summary>Every character but letters, digits and '-' → '-' (tag names are MQTT topic
        /// levels); blank → "0".</summary>
        static string SafeSourceSegment(string? s)
            => string.IsNullOrWhiteSpace(s) ? "0" : new string(s!.Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '-').ToArray());

        /// <summary>The retained dx-config topic of a project's index —
        /// xda.json://{project}.dxrun.{host}[$container]/dx-config. Without a directory (or a
        /// determinable container) it is the flat host-level form.</summary>
        static string ConfigIndexTopic(string project, string? dir = null)
        {
            string cont = "";
            if (!string.IsNullOrEmpty(dir)) { try { cont = NormalizeContainerName(Path.GetDirectoryName(dir.TrimEnd('\\', '/'))); } catch { } }
            string baseId = HostId + (string.IsNullOrEmpty(cont) ? "" : "$" + cont);
            return $"xda.json://{project}.dxrun.{baseId}/dx-config";
        }
	        /// <summary>This dxrun host's on-service topic — one topic per host, not per project.</summary>
	        static string OnsvcTopic => "xda.json://dxrun." + HostId + "/dx-project/onsvc";
	        /// <summary>This host's own dx-project/onstatus topic.</summary>
	        static string HostStatusTopic => "xda.json://dxrun." + HostId + "/dx-project/onstatus";
	        static bool IsRunningState(string? state)
	        {
	            if (string.IsNullOrEmpty(state)) return false;
	            var s = state.Trim().ToLowerInvariant();
	            return s is "running" or "start_pending" or "starting";
	        }
	        /// <summary>Does the given project own at least one service in a running state?</summary>
	        bool ProjectHasRunningService(string project)
	        {
	            if (string.IsNullOrEmpty(project)) return false;
	            try
	            {
	                foreach (var s in BuildServiceInventory())
	                    if (string.Equals(s.project, project, StringComparison.OrdinalIgnoreCase) && IsRunningState(s.state)) return true;
	            }
	            catch { }
	            return false;
	        }
	        /// <summary>Does the project directory have a live direct console process we launched?</summary>
	        bool ProjectHasConsoleChild(string dir)
	        {
	            try
	            {
	                if (_consoleChildren.TryGetValue(ConsoleKey(dir), out var lst))
	                    return lst.Any(c => { try { return !c.proc.HasExited; } catch { return false; } });
	            }
	            catch { }
	            return false;
	        }
	        /// <summary>The /console/index "children" array: one entry per live direct console process
	        /// launched by this dxrun instance.</summary>
	        List<object> BuildConsoleChildren()
	        {
	            var list = new List<object>();
	            foreach (var kv in _consoleChildren)
	            {
	                var pl = kv.Value;
	                if (pl == null) continue;
	                string dir = kv.Key, prj = "", cont = "";
	                try { prj = ProjectIdentity(dir); } catch { }
	                try { cont = NormalizeContainerName(Path.GetDirectoryName(dir.TrimEnd('\\', '/'))); } catch { }
	                lock (pl)
	                {
	                    for (int i = pl.Count - 1; i >= 0; i--) // prune exited as we go
	                    {
	                        try
	                        {
	                            if (pl[i].proc.HasExited) { pl.RemoveAt(i); continue; }
	                            list.Add(new Dictionary<string, object?>
	                            {
	                                ["project"] = prj, ["container"] = cont,
	                                ["exe"] = pl[i].proc.ProcessName, ["cfg"] = pl[i].cfg, ["running"] = true
	                            });
	                        }
	                        catch { try { pl.RemoveAt(i); } catch { } }
	                    }
	                }
	            }
	            return list;
	        }
	        /// <summary>Project names: the project folders under ProjectsRoot plus the registered ones.</summary>
	        List<string> ListProjectNames()
	        {
	            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
	            try
	            {
	                var troot = ProjectsRoot();
	                if (Directory.Exists(troot))
	                    foreach (var d in Directory.GetDirectories(troot))
	                        if (IsProjectFolder(d)) names.Add(Path.GetFileName(d));
	            }
	            catch { }
	            try
	            {
	                lock (_regLock)
	                    foreach (var kv in ReadRegistry()) names.Add(kv.Key);
	            }
	            catch { }
	            return names.ToList();
	        }
	        /// <summary>Every project folder, mapped fullPath→identity: the project folders under
	        /// ProjectsRoot, unioned with any registered path that qualifies.</summary>
	        Dictionary<string /*fullPath*/, string /*identity*/> EnumerateProjectFolders()
	        {
	            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
	            try
	            {
	                var troot = ProjectsRoot();
	                if (Directory.Exists(troot))
	                    foreach (var dir in Directory.GetDirectories(troot))
	                        if (IsProjectFolder(dir))
	                            map[Path.GetFullPath(dir).TrimEnd('\\', '/')] = ProjectIdentity(dir);
	            }
	            catch { }
	            try
	            {
	                lock (_regLock)
	                    foreach (var kv in ReadRegistryPaths())
	                    {
	                        if (!IsProjectFolder(kv.Key)) continue;
	                        var full = Path.GetFullPath(kv.Key).TrimEnd('\\', '/');
	                        if (!map.ContainsKey(full)) map[full] = kv.Value;
	                    }
	            }
	            catch { }
	            return map;
	        }
	        /// <summary>The projects dashboard's running-state list: every discovered/registered
	        /// project folder with its container and whether it has a running service or a live
	        /// console child.</summary>
	        List<object> BuildProjectRunning()
	        {
	            var list = new List<object>();
	            try
	            {
	                foreach (var kv in EnumerateProjectFolders())
	                {
	                    string full = kv.Key, name = kv.Value, cont = "";
	                    try { cont = NormalizeContainerName(Path.GetDirectoryName(full.TrimEnd('\\', '/'))); } catch { }
	                    list.Add(new Dictionary<string, object?>
	                        { ["name"] = name, ["container"] = cont, ["running"] = ProjectAnyRunning(full) || ProjectHasConsoleChild(full)});
	                }
	            }
	            catch { }
	            return list;
	        }
	        /// <summary>Broker (re)connected: retain this host's onstatus (up + ts), republish each
	        /// running project's config index once, then the on-service snapshot.</summary>
	        public void OnBrokerConnected()
	        {
	            // one republish per running project — reindexing the same config N times floods
	            // N messages per project.
	            try
	            {
	                PublishRetained(HostStatusTopic, JsonSerializer.Serialize(new Dictionary<string, object?> { ["up"] = true, ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }));
	                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
	                foreach (var s in BuildServiceInventory())
	                {
	                    if (!IsRunningState(s.state) || string.IsNullOrEmpty(s.project) || string.IsNullOrEmpty(s.configDir)) continue;
	                    string full = Path.GetFullPath(s.configDir).TrimEnd('\\', '/');
	                    if (!seen.Add(s.project + "|" + full)) continue;   // already republished this project
	                    try { if (Directory.Exists(full)) RepublishConfigIndex(s.project, full); } catch { }
	                }
	                PublishOnsvcSnapshot();
	            }
	            catch (Exception e) { Log("on-connect republish: " + e.Message); }
	        }

	        /// <summary>Drop a module's row from the project's module list when its json is deleted.
	        /// Best effort.</summary>
	        void RemoveModulesListRow(string dir, string jsonFile)
        {
            try {
                var editor = new ConfigWriter(dir,
                    Common.GetAppDataPath(Path.Combine("draft", ProjectStateFolder(dir))),
                    Common.GetAppDataPath(Path.Combine("history", ProjectStateFolder(dir))));
                var (content, live) = editor.ReadLive(ModulesListFile);
                string? cur = ConfigEdit.RemoveCsvRow(content, jsonFile);
                if (cur == null) return;                               // not (uniquely) there
                editor.SaveDraft(ModulesListFile, cur);
                editor.ApplyCommit(ModulesListFile, live);
            } catch { /* best effort */ }
        }

        /// <summary>Module delete: read the module's identity and roles, stop it, delete the json
        /// through the validated delete (restarting the module if refused), then clear its
        /// retained topics and its module-list row.</summary>
        private WriteResult HandleDelete(string dir, ConfigEditor ed,
            string project, string relPath, string? baseHash)
        {
            string? name = null, uid = null, proj = null;
            var roles = new List<string>();
            try {
                string existing = ed.ReadLive(relPath).Item1;
                name = TORDEVAN.ConfigEdit.ResolveModuleName(relPath, existing, dir, null);
                var doc = JToken.Parse(existing);
                uid = TORDEVAN.ConfigEdit.UniqueIdFrom(relPath, (string?)doc["id"]);
                proj = (string?)doc["servers"]?.FirstOrDefault()?["project"];
                roles = TORDEVAN.ConfigEdit.CollectRoles(dir, existing);
            } catch { }
            // a deleted running module LEFT its service running — a plain trash is a write and
            // could not stop it (field bug)
            var wasRunning = !string.IsNullOrWhiteSpace(name) && IsModuleRunning(dir, relPath);
            if (!string.IsNullOrWhiteSpace(name)) StopModule(dir, relPath);
            var result = TORDEVAN.ConfigEdit.DeleteConfigValidated(ed.Writer, dir, relPath, baseHash);
            if (!result.ok) {
                if (wasRunning) StartModule(dir, relPath);      // refused — put the service back
                return result;
            }
            if (!string.IsNullOrWhiteSpace(name))
                TombstoneModule(proj ?? project, name, uid, roles, dir);
            RemoveModulesListRow(dir, Path.GetFileName(relPath));
            return result;
        }
        /// <summary>Module rename: plan and validate the rename, stop the module, write the renamed
        /// files, republish the project's index, restart the module if it was running and clear the
        /// old unique's retained topics. A module that does not start reports the rename as failed.</summary>
        private WriteResult HandleRename(string dir, ConfigEditor ed,
            string project, string oldRel, string newRel, string? baseHash)
        {
            var result = new WriteResult();
            var plan = TORDEVAN.ConfigEdit.PlanRename(dir, oldRel, newRel);   // same validation as the csv write path
            if (!plan.ok) { result.error = plan.error; return result; }
            bool wasRunning = IsModuleRunning(dir, oldRel);
            StopModule(dir, oldRel);
            var written = TORDEVAN.ConfigEdit.ApplyRenameFiles(ed.Writer, dir, oldRel, newRel, plan.content, baseHash, ModulesListFile);
            if (!written.ok) {
                if (wasRunning) StartModule(dir, oldRel);      // refused — put the service back
                result.error = written.error; return result;
            }
            RepublishConfigIndex(project, dir);
            bool restarted = true;
            if (wasRunning) restarted = StartModule(dir, newRel).Item1;
            if (plan.tombstoneOldSource)
                TombstoneModule(plan.project ?? project, plan.module, plan.oldUniqueId, plan.roles, dir);  // clear the old unique's retained topics
            result.ok = restarted;
            result.error = restarted ? null : "'" + plan.module + "' was renamed but did not start.";
            return result;
        }
    }
}
