using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using static System.IO.File;

namespace TORDEVAN
{
    public sealed class WriteResult
    {
        public bool ok;
        public string hash;
        public string error;
        public List<Common.ConfigValidationError> errors = new List<Common.ConfigValidationError>();
    }

    /// <summary>
    /// One envelope-wrapped request from the webapp (design.md §3e). Unknown fields are ignored.
    /// </summary>
    public sealed class EditRequest
    {
        public string reqId;
        public string op;
        public string path;
        public string content;
        public string baseHash;
        public string project;
        public string owner;     // config-sync: the .json an owned .csv belongs to (null for the config's own file)
        public string newPath;   // rename: the new relative path
        public string hostId;    // recipe instance_config: the chosen host id
        public int pageSize;     // csv-read: paging window
        public int pageIdx;
    }

    /// <summary>
    /// The dashboard config editor (design.md §3e). Validation, paths, the index and the CSV
    /// plumbing live here as pure, unit-testable functions; <see cref="ConfigWriter"/> does the
    /// file work.
    /// </summary>
    public static class ConfigEdit
    {
        public class DummyMeta
        {
            public BaseConfigMeta meta { get; set; }
        }

        public sealed class RenamePlan
        {
            public bool ok;
            public string error;
            public string content;        // the source's current (unchanged) content
            public string module;
            public string id;
            public List<string> roles = new List<string>();
            public string project;        // the first server's project, for the role check
            public string oldFull;        // full paths of the source
            public string newFull;        // and the target
            public string oldUniqueId;    // unique ids (see UniqueIdFrom)
            public string newUniqueId;
            public bool tombstoneOldSource; // only when the unique id changes
        }

        /// <summary>Module-name charset: letters, digits, underscore, dot and dash, at most 128 chars.</summary>
        public static bool IsSafeModuleName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 128) return false;
            foreach (char c in name)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                      || c == '_' || c == '.' || c == '-')) return false;
            }
            return true;
        }

        /// <summary>
        /// The module a config would run under: the `meta.name` of the `.json` itself, or — for a
        /// CSV — the `meta.name` of its owning `.json` when given, else of the same-named `.json`
        /// beside it.
        /// </summary>
        public static string ResolveModuleName(string relPath, string content, string configRoot,
            string ownerJsonRel = null)
        {
            if (relPath != null && relPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                return JsonConvert.DeserializeObject<DummyMeta>(content ?? "")?.meta?.name;
            }
            // A CSV edited in its instance folder must resolve to the owning .json there, not to
            // a same-named file elsewhere in the bundle.
            if (!string.IsNullOrWhiteSpace(ownerJsonRel)
                && ownerJsonRel.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                && ConfigWriter.TryConfine(configRoot, ownerJsonRel, out var ownerFull, out _))
                return JsonFile.DeserializeObjectFromFile<DummyMeta>(ownerFull)?.meta?.name;
            // Otherwise the CSV resolves through the .json with the same relative path.
            return JsonFile.DeserializeObjectFromFile<DummyMeta>(
                Path.ChangeExtension(Path.Combine(configRoot, relPath ?? ""), ".json"))?.meta?.name;
        }

        /// <summary>
        /// Paths that must never be written, even by someone authorized: dxrole.csv is managed by
        /// the dxrole tool at runtime. Deletion consults the same rule.
        /// </summary>
        public static bool IsWriteExcluded(string relPath)
            => string.Equals(Path.GetFileName(relPath ?? ""), "dxrole.csv", StringComparison.OrdinalIgnoreCase);

        public static string WriteExcludedReason(string relPath)
            => $"'{Path.GetFileName(relPath)}' is managed by dxrole at runtime and cannot be edited here.";

        /// <summary>Parse one envelope-wrapped request frame (design.md §3e); null when unreadable.</summary>
        public static EditRequest ParseEditRequest(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload)) return null;
            try
            {
                var j = JObject.Parse(payload);
                return new EditRequest
                {
                    reqId = (string)j["reqId"],
                    op = ((string)j["op"])?.Trim().ToLowerInvariant(),
                    path = (string)j["path"],
                    content = (string)j["content"],
                    baseHash = (string)j["baseHash"],
                    project = (string)j["project"],
                    owner = (string)j["owner"],
                    newPath = (string)j["newPath"],
                    // Only used by op "instance_config": the host the config is generated for.
                    hostId = (string)j["hostId"],
                    // Only used by op "csv-read": the paging window.
                    pageSize = (int?)j["page"]?["size"] ?? 0,
                    pageIdx = (int?)j["page"]?["idx"] ?? 0,
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// The dashboard's "config index" (design.md §3e): every named config in the bundle root
        /// with its csv data files, plus the bundle's sharable resources. <paramref name="onExcludedCsv"/>
        /// fires for a csv reference that points outside the bundle — it is surfaced as a visible
        /// error, never a crash.
        /// </summary>
        public static string BuildConfigIndex(string configRoot,
            Action<string, string, string> onExcludedCsv = null,
            Func<string, string, (string mode, string serviceName)> infoOf = null)
            => BuildConfigIndex(configRoot, onExcludedCsv, infoOf, null);

        /// <summary>
        /// <paramref name="typeOf"/> names a json's module when the json carries no `meta.name`
        /// of its own.
        /// </summary>
        public static string BuildConfigIndex(string configRoot,
            Action<string, string, string> onExcludedCsv, Func<string, string, (string mode, string serviceName)> infoOf,
            Func<string, string> typeOf)
        {
            var modules = new List<object>();
            var resources = new List<string>();
            if (Directory.Exists(configRoot))
            {
                foreach (var filePath in Directory.GetFiles(configRoot, "*.json"))
                {
                    var file = Path.GetFileName(filePath);
                    if (IsResourceFile(file))
                    {
                        if (!resources.Contains(file)) resources.Add(file);
                        continue;
                    }
                    string content;
                    try { content = File.ReadAllText(filePath); }
                    catch { continue; }
                    BaseConfigMeta meta = null;
                    try { meta = JsonConvert.DeserializeObject<DummyMeta>(content)?.meta; }
                    catch { }
                    // A json without `meta.name` may still be named through typeOf; anything with
                    // neither gets no name.
                    bool named = !string.IsNullOrWhiteSpace(meta?.name);
                    string name = named ? meta.name : typeOf?.Invoke(file);
                    // No name: no data files to own, skip it.
                    if (string.IsNullOrWhiteSpace(name)) continue;
                    {
                        var csvs = new List<string>();
                        var unique = Path.GetFileNameWithoutExtension(filePath);
                        try
                        {
                            var doc = JToken.Parse(content);
                            var refs = new List<string>();
                            CollectCsvRefs(doc, refs);
                            foreach (var c in refs)
                            {
                                // A reference that does not stay inside this bundle is surfaced
                                // as a visible, named error — never a crash.
                                if (!ConfigWriter.TryConfine(configRoot, c, out _, out var reason))
                                {
                                    onExcludedCsv?.Invoke(name, c, reason);
                                    continue;
                                }
                                if (!csvs.Contains(c)) csvs.Add(c);
                            }
                            unique = UniqueIdFrom(file, (string)doc["id"]);
                        }
                        catch { /* unparseable json: keep it listed, just without csv resources */ }
                        var info = infoOf != null
                            ? infoOf(file, name)
                            : (mode: "service", serviceName: (string)null);
                        modules.Add(new Dictionary<string, object>
                        {
                            ["name"] = name,
                            ["id"] = meta?.id,
                            // The bundle-unique basename (design.md §3e): config-file-rename
                            // repoint matches template values by it, not the module name.
                            ["uniqueId"] = unique,
                            ["json"] = file,
                            ["csv"] = csvs,
                            ["shadow"] = IsShadowCopy(file),
                            ["mode"] = info.mode,
                            ["serviceName"] = info.serviceName,
                            // True only for a json that carries its own `meta.name`.
                            ["hasMeta"] = named,
                        });
                    }
                }
                foreach (var filePath in Directory.GetFiles(configRoot, "*.all.csv"))
                {
                    var file = Path.GetFileName(filePath);
                    if (!resources.Contains(file)) resources.Add(file);
                }
            }
            return JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                ["modules"] = modules,
                ["resources"] = resources,
            });
        }

        /// <summary>
        /// A bundle-wide resource (`*.all.csv` / `*.all.json`), opaque and listed verbatim —
        /// never a runtime module.
        /// </summary>
        public static bool IsResourceFile(string name)
            => name != null && (name.EndsWith(".all.json", StringComparison.OrdinalIgnoreCase) ||
                                name.EndsWith(".all.csv", StringComparison.OrdinalIgnoreCase));

        /// <summary>A shadow copy of a config: a `.old.json` or `.bak.json` file.</summary>
        public static bool IsShadowCopy(string name)
            => name != null && (name.EndsWith(".old.json", StringComparison.OrdinalIgnoreCase)
                                || name.EndsWith(".bak.json", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The bundle-unique id a config-file-rename repoint compares template values against:
        /// the top-level `id` when it is set and not "0", otherwise the file's own basename.
        /// Mirrored by `uniqueId` in the index.
        /// </summary>
        public static string UniqueIdFrom(string relPath, string topLevelId)
            => !string.IsNullOrWhiteSpace(topLevelId) && topLevelId != "0"
                ? topLevelId
                : Path.GetFileNameWithoutExtension(relPath);

        /// <summary>Every `$csv` reference inside a document (any depth) — a module's data files.</summary>
        public static void CollectCsvRefs(JToken node, List<string> into)
        {
            if (node is JObject o)
            {
                foreach (var prop in o.Properties())
                {
                    if (prop.Name == "$csv" && prop.Value.Type == JTokenType.String)
                    {
                        var c = (string)prop.Value;
                        if (!string.IsNullOrWhiteSpace(c) && !into.Contains(c)) into.Add(c);
                    }
                    else CollectCsvRefs(prop.Value, into);
                }
            }
            else if (node is JArray a)
            {
                foreach (var x in a) CollectCsvRefs(x, into);
            }
        }

        /// <summary>
        /// One page of a CSV file as its raw text, plus the number of data rows. Every physical
        /// line is one record: the header is always kept in the page, blank tail rows are dropped,
        /// and a quoted cell spanning a line break is NOT supported.
        /// <c>pageSize &lt;= 0</c> or <c>pageIdx &lt;= 0</c> = whole file.
        /// </summary>
        public static (string content, int total) SliceCsvPage(string content, int pageSize, int pageIdx)
        {
            // CRLF and CR count as one LF; the page is re-joined with LF.
            var t = (content ?? "").Replace("\r\n", "\n").Replace("\r", "\n");
            var all = t.Split('\n');
            if (all.Length == 0 || (all.Length == 1 && all[0].Length == 0))
                return ("", 0);
            var header = all[0];
            var data = new List<string>(all);
            data.RemoveAt(0);
            while (data.Count > 0 && data[data.Count - 1].Length == 0) data.RemoveAt(data.Count - 1);
            int total = data.Count;
            if (pageSize <= 0 || pageIdx <= 0) return (content ?? "", total);
            var outRows = new List<string> { header };
            outRows.AddRange(data.Skip((pageIdx - 1) * pageSize).Take(pageSize));
            return (string.Join("\n", outRows), total);
        }

        /// <summary>Module names compare case-insensitively, ignoring a `.json` extension.</summary>
        public static bool SameConfigName(string a, string b)
        {
            static string Strip(string x)
            {
                x = (x ?? "").Trim();
                return x.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? x[..^5] : x;
            }
            return string.Equals(Strip(a), Strip(b), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Split one RFC-ish CSV line into raw cell values (quote-aware).</summary>
        public static string[] SplitCsvLine(string line)
        {
            var cells = new List<string>();
            var sb = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < (line?.Length ?? 0); i++)
            {
                char c = line[i];
                if (quoted)
                {
                    if (c == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                        else quoted = false;
                    }
                    else sb.Append(c);
                }
                else if (c == '"') quoted = true;
                else if (c == ',') { cells.Add(sb.ToString()); sb.Clear(); }
                else sb.Append(c);
            }
            cells.Add(sb.ToString());
            return cells.ToArray();
        }

        /// <summary>A CSV cell, always double-quoted so any content stays one field.</summary>
        public static string QuoteCsvCell(string v) => "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";

        /// <summary>
        /// Rewrite every row of a launch list referencing <paramref name="oldJsonFile"/>; null
        /// when there is none.
        /// </summary>
        public static string RepointCsvRow(string csvContent, string oldJsonFile, string newJsonFile)
        {
            if (string.IsNullOrEmpty(csvContent)) return null;
            var lines = new List<string>(csvContent.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'));
            while (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            if (lines.Count < 2) return null;
            var header = SplitCsvLine(lines[0]);
            int col = Array.FindIndex(header, h => string.Equals(h.Trim(),
                "name", StringComparison.OrdinalIgnoreCase));
            if (col < 0) return null;
            var newStem = newJsonFile.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                ? newJsonFile[..^5] : newJsonFile;
            bool changed = false;
            var outLines = new List<string> { lines[0] };
            for (int i = 1; i < lines.Count; i++)
            {
                if (lines[i].Length == 0) { outLines.Add(lines[i]); continue; }
                var cells = SplitCsvLine(lines[i]);
                if (col < cells.Length && SameConfigName(cells[col], oldJsonFile))
                {
                    // Keep the referenced file's extension form ("name.json" or bare "name"),
                    // and write the row all-quoted.
                    bool wasJson = cells[col].Trim().EndsWith(".json", StringComparison.OrdinalIgnoreCase);
                    cells[col] = wasJson ? newStem + ".json" : newStem;
                    outLines.Add(string.Join(",", cells.Select(QuoteCsvCell)));
                    changed = true;
                }
                else outLines.Add(lines[i]);
            }
            return changed ? string.Join("\n", outLines) + "\n" : null;
        }

        /// <summary>Remove every row referencing <paramref name="jsonFile"/>; null when there is none.</summary>
        public static string RemoveCsvRow(string csvContent, string jsonFile)
        {
            if (string.IsNullOrEmpty(csvContent)) return null;
            var lines = new List<string>(csvContent.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n'));
            while (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            if (lines.Count < 2) return null;
            var header = SplitCsvLine(lines[0]);
            int col = Array.FindIndex(header, h => string.Equals(h.Trim(),
                "name", StringComparison.OrdinalIgnoreCase));
            if (col < 0) return null;
            bool changed = false;
            var outLines = new List<string> { lines[0] };
            for (int i = 1; i < lines.Count; i++)
            {
                if (lines[i].Length == 0) { outLines.Add(lines[i]); continue; }
                var cells = SplitCsvLine(lines[i]);
                if (col < cells.Length && SameConfigName(cells[col], jsonFile))
                {
                    changed = true;
                    continue;
                }
                outLines.Add(lines[i]);
            }
            return changed ? string.Join("\n", outLines) + "\n" : null;
        }

        /// <summary>
        /// The role names a config's tasks are invoked as: each task's own `role` plus the `role`
        /// column of every CSV its `data` references.
        /// </summary>
        public static List<string> CollectRoles(string configRoot, string jsonContent)
        {
            var roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(string raw)
            {
                foreach (var p in (raw ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var t = p.Trim();
                    if (t.Length > 0 && !t.Equals("default", StringComparison.OrdinalIgnoreCase)
                        && !Common.IsNoRole(t) && Common.IsValidRoleName(t)) roles.Add(t);
                }
            }
            try
            {
                var root = JToken.Parse(jsonContent);
                if (root?["task"] is JArray tasks)
                {
                    foreach (var t in tasks)
                    {
                        Add((string)t["role"]);
                        if (t["data"] is JArray data)
                            foreach (var d in data)
                            {
                                var csv = (string)d["$csv"];
                                if (string.IsNullOrWhiteSpace(csv)) continue;
                                try
                                {
                                    if (ConfigWriter.TryConfine(configRoot, csv, out var full,
                                        out _) && System.IO.File.Exists(full))
                                    {
                                        foreach (var v in CsvColumnValues(System.IO.File.ReadAllText(full), "role"))
                                            Add(v);
                                    }
                                }
                                catch { /* unreadable csv: its roles are just unknown */ }
                            }
                    }
                }
            }
            catch { }
            return roles.ToList();
        }

        /// <summary>
        /// The values of one column across a CSV's data rows (header excluded).
        /// </summary>
        public static List<string> CsvColumnValues(string csvContent, string column)
        {
            var values = new List<string>();
            var lines = (csvContent ?? "").Replace("\r", "").Split('\n');
            if (lines.Length == 0) return values;
            var header = SplitCsvLine(lines[0]);
            int col = Array.FindIndex(header, h =>
                string.Equals(h?.Trim(), column, StringComparison.OrdinalIgnoreCase));
            if (col < 0) return values;
            for (int r = 1; r < lines.Length; r++)
            {
                if (string.IsNullOrWhiteSpace(lines[r])) continue;
                var cells = SplitCsvLine(lines[r]);
                if (col < cells.Length) values.Add(cells[col]);
            }
            return values;
        }

        /// <summary>
        /// Config names carry no separators: they become files directly under the config root.
        /// </summary>
        public static bool IsSafeConfigFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || fileName.Length > 200) return false;
            if (!fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return false;
            foreach (char c in fileName)
            {
                if (!((c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                      || c == '_' || c == '.' || c == '-')) return false;
            }
            return true;
        }

        /// <summary>
        /// The CSVs a config owns: the `$csv` references it uses, minus any file a *sibling*
        /// `.json` also lists (sharing is never ownership) and any path outside the bundle.
        /// </summary>
        public static List<string> OwnedCsvs(string configRoot, string jsonRelPath)
        {
            var refs = new List<string>();
            try
            {
                var doc = JToken.Parse(ReadAllText(Path.Combine(Path.GetFullPath(configRoot), jsonRelPath)));
                CollectCsvRefs(doc, refs);
            }
            catch { return new List<string>(); }
            var others = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in System.IO.Directory.GetFiles(configRoot, "*.json"))
            {
                if (string.Equals(Path.GetFileName(f), Path.GetFileName(jsonRelPath),
                    StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    var r = new List<string>();
                    CollectCsvRefs(JToken.Parse(ReadAllText(f)), r);
                    foreach (var c in r) others.Add(c);
                }
                catch { }
            }
            return refs.Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(c => !others.Contains(c)
                            && ConfigWriter.TryConfine(configRoot, c, out _, out _))
                .ToList();
        }

        /// <summary>
        /// Validated delete with config-owned CSVs: refuses an excluded file and a protected
        /// module, deletes the JSON first, then the CSVs it owns.
        /// </summary>
        public static WriteResult DeleteConfigValidated(ConfigWriter writer, string configRoot,
            string relPath, string expectedBaseHash,
            IReadOnlyCollection<string> protectedModules = null)
        {
            var result = new WriteResult();
            if (IsWriteExcluded(relPath))
            {
                result.error = WriteExcludedReason(relPath);
                return result;
            }
            string module;
            try { module = ResolveModuleName(relPath, writer.ReadLive(relPath).Item1, configRoot); }
            catch (FileNotFoundException) { result.error = $"'{Path.GetFileName(relPath)}' does not exist."; return result; }
            catch (Exception ex) { result.error = ex.Message; return result; }
            if (protectedModules != null && module != null
                && protectedModules.Contains(module, StringComparer.OrdinalIgnoreCase))
            {
                result.error = $"'{Path.GetFileName(relPath)}' is a protected host config and cannot be deleted here.";
                return result;
            }
            try
            {
                var csvs = OwnedCsvs(configRoot, relPath);
                writer.Delete(relPath, expectedBaseHash);
                foreach (var csv in csvs)
                {
                    // A CSV that cannot be deleted stays; the JSON delete already happened.
                    try { writer.Delete(csv); } catch { }
                }
                result.ok = true;
            }
            catch (ConcurrencyException ex) { result.error = ex.Message; }
            catch (PathConfinementException ex) { result.error = ex.Message; }
            catch (Exception ex) { result.error = ex.Message; }
            return result;
        }

        /// <summary>
        /// Validate a single-config rename and plan its file set, touching nothing
        /// on disk. The old source is marked for tombstoning whenever the unique id changes.
        /// </summary>
        public static RenamePlan PlanRename(string configRoot, string oldRel, string newRel,
            IReadOnlyCollection<string> protectedModules = null)
        {
            var r = new RenamePlan();
            if (string.IsNullOrWhiteSpace(newRel))
            {
                r.error = "a new name is required."; return r;
            }
            if (!newRel.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                r.error = "the new name must be a .json file."; return r;
            }
            if (!IsSafeConfigFileName(Path.GetFileName(newRel)))
            {
                r.error = $"'{Path.GetFileName(newRel)}' is not allowed (letters, digits, dot, dash, underscore only).";
                return r;
            }
            if (!ConfigWriter.TryConfine(configRoot, oldRel ?? "", out var oldFull, out var err))
            {
                r.error = err; return r;
            }
            if (!ConfigWriter.TryConfine(configRoot, newRel, out var newFull, out err))
            {
                r.error = err; return r;
            }
            if (!File.Exists(oldFull)) { r.error = $"'{Path.GetFileName(oldRel)}' does not exist."; return r; }
            if (File.Exists(newFull)) { r.error = $"'{Path.GetFileName(newRel)}' already exists."; return r; }
            r.oldFull = oldFull; r.newFull = newFull;
            string content;
            try { content = File.ReadAllText(oldFull); }
            catch (Exception ex) { r.error = ex.Message; return r; }
            r.content = content;
            r.module = ResolveModuleName(oldRel, content, configRoot);
            if (string.IsNullOrWhiteSpace(r.module))
            { r.error = $"no module name in '{Path.GetFileName(oldRel)}'."; return r; }
            if (protectedModules != null && protectedModules.Contains(r.module, StringComparer.OrdinalIgnoreCase))
            { r.error = $"this config runs the project and cannot be renamed here."; return r; }
            // The module name becomes an HTTP route, a per-module state-file name and a
            // lock-file name — keep it to filesystem/URL-safe characters.
            if (!IsSafeModuleName(r.module))
            { r.error = $"module name '{r.module}' is not allowed."; return r; }
            try
            {
                var doc = JToken.Parse(content);
                r.id = (string)doc["id"];
                r.project = (string)doc["servers"]?.FirstOrDefault()?["project"];
                r.roles = CollectRoles(configRoot, content);
            }
            catch { /* an unparseable body just leaves id, project and roles unset */ }
            r.oldUniqueId = UniqueIdFrom(oldRel, r.id);
            r.newUniqueId = UniqueIdFrom(newRel, r.id);
            r.tombstoneOldSource = !string.Equals(r.oldUniqueId, r.newUniqueId, StringComparison.Ordinal);
            r.ok = true;
            return r;
        }

        /// <summary>
        /// Apply a planned rename (design.md §3e): save the target, repoint the launch list,
        /// then delete the source *last* — a crash in between leaves a duplicated but complete
        /// set, never a lost config.
        /// </summary>
        public static WriteResult ApplyRenameFiles(ConfigWriter writer, string configRoot,
            string oldRel, string newRel, string content, string oldBaseHash, string launchListFile)
        {
            var result = new WriteResult();
            // 1+2) target first, then repoint the launch list.
            try
            {
                writer.SaveDraft(newRel, content); writer.ApplyCommit(newRel);
            }
            catch (Exception ex) { result.error = ex.Message; return result; }
            string repointedFrom = null;
            try
            {
                var (csvContent, csvHash) = writer.ReadLive(launchListFile);
                var updated = RepointCsvRow(csvContent, Path.GetFileName(oldRel), Path.GetFileName(newRel));
                if (updated != null)
                {
                    writer.SaveDraft(launchListFile, updated); writer.ApplyCommit(launchListFile, csvHash);
                    repointedFrom = csvContent;
                }
            }
            catch { /* no launch list to repoint: nothing to do */ }
            // 3) old last.
            var del = DeleteConfigValidated(writer, configRoot, oldRel, oldBaseHash);
            if (!del.ok)
            {
                // Roll the new file back when the source could not be deleted.
                try { writer.Delete(newRel); } catch { }
                if (repointedFrom != null)
                {
                    try { writer.SaveDraft(launchListFile, repointedFrom); writer.ApplyCommit(launchListFile); } catch { }
                }
                result.error = del.error; return result;
            }
            result.ok = true;
            return result;
        }
    }
}
