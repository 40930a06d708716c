/*
 * Validates and carries out edits of the JSON config files in one config root, and of the CSV
 * tables those files reference through "$csv" keys. Client payloads are parsed into EditRequest,
 * and all reads and writes go through ConfigWriter, whose TryConfine decides whether a referenced
 * path stays inside the root. BuildConfigIndex lists modules and resource tables for a client. The
 * CSV helpers page, split, quote and rewrite rows, and CollectRoles gathers role names from a
 * config and its CSVs. A delete resolves the module from the live file and collects its owned CSVs
 * before deleting; a rename is checked by PlanRename, then committed by ApplyRenameFiles.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TORDEVAN
{
    /// <summary>
    /// Outcome of a delete or rename: ok is set only after every required step succeeded, otherwise
    /// error carries the message of the step that stopped it.
    /// </summary>
    public sealed class WriteResult
    {
        public bool ok;
        public string hash;
        public string error;
        public List<Common.ConfigValidationError> errors = new List<Common.ConfigValidationError>(); // structured assertions
    }

    /// <summary>
    /// Flat view of one client edit payload, filled by ParseEditRequest; any field absent from the
    /// payload stays null, or 0 for the paging numbers.
    /// </summary>
    public sealed class EditRequest
    {
        public string reqId, op, path, content, baseHash, project, owner, newPath;
        public string hostId;
        /// <summary>
        /// Both default to 0 when the payload has no "page" object, and SliceCsvPage then returns
        /// the whole CSV unpaged.
        /// </summary>
        public int pageSize, pageIdx;
    }

    /// <summary>
    /// Validate-then-delegate for controlled config CRUD. The module name is READ FROM THE
    /// CURRENT FILE, never taken from the client.
    /// </summary>
    public static class ConfigEdit
    {
        /// <summary>
        /// Upper length bound used by IsSafeModuleName; names must also be at least one character
        /// long.
        /// </summary>
        private const int MaxModuleName = 128;
        private const int MaxConfigFileName = 200;
        /// <summary>
        /// Matched by file name alone in any folder, case-insensitively, so every path ending in
        /// this name is refused by IsWriteExcluded.
        /// </summary>
        private const string RoleFile = "dxrole.csv";
        /// <summary>
        /// JSON property whose string value names a CSV file that belongs to the enclosing config.
        /// </summary>
        private const string ReservedKeyCsv = "$csv";
        /// <summary>
        /// Header of the CSV column read by CollectRoles for role names.
        /// </summary>
        private const string RoleVocabularyColumn = "role";
        /// <summary>
        /// Role name dropped by Add, compared case-insensitively.
        /// </summary>
        private const string DefaultRoleName = "default";
        /// <summary>
        /// Header of the launch-list column that RepointCsvRow and RemoveCsvRow match against
        /// config file names.
        /// </summary>
        private const string NameColumnName = "name";
        private const string LF = "\n";
        private const string CRLF = "\r\n";
        private const string CR = "\r";

        /// <summary>
        /// Result of PlanRename. Nothing has been written when it is returned; ApplyRenameFiles
        /// performs the rename later.
        /// </summary>
        public sealed class RenamePlan
        {
            public bool ok;
            public string error;
            public string content;
            public string module, id, project;
            public string oldFull, newFull;
            public string oldUniqueId, newUniqueId;
            /// <summary>
            /// True when the rename changes the unique id, i.e. the old id should be retired rather
            /// than carried over.
            /// </summary>
            public bool tombstoneOldSource;
            public List<string> roles = new List<string>();
        }

        /// <summary>
        /// Wrapper used to deserialize only the top-level "meta" object of a config JSON; all other
        /// properties are ignored.
        /// </summary>
        public class DummyMeta { public BaseConfigMeta meta { get; set; } }
        /// <summary>
        /// Accepts 1 to 128 characters drawn only from ASCII letters, digits, underscore, dot and
        /// dash; for example "core.db-2" passes and "core db" fails.
        /// </summary>
        public static bool IsSafeModuleName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > MaxModuleName)
                return false;
            foreach (char c in name)
                if (!(char.IsAsciiLetterOrDigit(c) || c == '_' || c == '.' || c == '-'))
                    return false;
            return true;
        }
        /// <summary>
        /// Reads the module name from the "meta.name" of the JSON itself, or of the JSON that owns
        /// a non-JSON file, so the name comes from the file on disk and not from the client.
        /// </summary>
        public static string ResolveModuleName(string relPath, string content, string configRoot, string ownerJsonRel = null)
        {
            // For a .json path the supplied content is parsed directly; empty or null content
            // yields null, and malformed JSON throws to the caller.
            if (relPath != null && relPath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                var data = JsonConvert.DeserializeObject<DummyMeta>(content ?? "");
                return data?.meta?.name;
            }
            {
                string full; string err;
                // A non-JSON file such as a CSV takes its name from the given owner JSON, but only
                // when that owner path is confined to the root.
                if (!string.IsNullOrWhiteSpace(ownerJsonRel) && ownerJsonRel.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                    && ConfigWriter.TryConfine(configRoot, ownerJsonRel, out full, out err))
                    return JsonFile.DeserializeObjectFromFile<DummyMeta>(full)?.meta?.name;

                // Otherwise the sibling JSON with the same stem is read, e.g. "items.csv" resolves
                // through "items.json" in the config root.
                var x = JsonFile.DeserializeObjectFromFile<DummyMeta>(Path.ChangeExtension(Path.Combine(configRoot, relPath ?? ""), ".json"));
                return x?.meta?.name;
            }
        }
        /// <summary>
        /// Case-insensitive match on the file name only, so "sub/DXROLE.CSV" is excluded as well.
        /// </summary>
        public static bool IsWriteExcluded(string relPath)
        {
            return string.Equals(Path.GetFileName(relPath ?? ""), RoleFile, StringComparison.OrdinalIgnoreCase);
        }

        public static string WriteExcludedReason(string relPath)
        {
            return "'" + Path.GetFileName(relPath) + "' is managed by dxrole at runtime and cannot be edited here.";
        }
        /// <summary>
        /// Returns null for blank or unparsable payloads and for any payload whose root is not a
        /// JSON object. "op" is trimmed and lower-cased, so " Delete " becomes "delete", and paging
        /// comes from a nested object such as {"page":{"size":50,"idx":2}}. A non-numeric size or
        /// idx makes the whole parse fail and return null.
        /// </summary>
        public static EditRequest ParseEditRequest(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload)) return null;
            try
            {
                var obj = JObject.Parse(payload);
                return new EditRequest
                {
                    reqId = (string)obj["reqId"],
                    op = ((string)obj["op"])?.Trim().ToLowerInvariant(),
                    path = (string)obj["path"],
                    content = (string)obj["content"],
                    baseHash = (string)obj["baseHash"],
                    project = (string)obj["project"],
                    owner = (string)obj["owner"],
                    newPath = (string)obj["newPath"],
                    hostId = (string)obj["hostId"],
                    pageSize = (int?)obj["page"]?["size"] ?? 0,
                    pageIdx  = (int?)obj["page"]?["idx"] ?? 0,
                };
            }
            catch { return null; }
        }
        /// <summary>
        /// Convenience overload with no type resolver; files without a declared meta.name are then
        /// left out of the index.
        /// </summary>
        public static string BuildConfigIndex(string configRoot,
            Action<string, string, string> onExcludedCsv = null,
            Func<string, string, (string mode, string serviceName)> infoOf = null)
            => BuildConfigIndex(configRoot, onExcludedCsv, infoOf, null);
        /// <summary>
        /// Builds a JSON object {"modules":[...],"resources":[...]} from the top-level files of
        /// configRoot only. Each module entry takes its name from meta.name or else from
        /// typeOf(fileName); a file with neither is skipped. Its confined "$csv" refs are listed,
        /// while refs that TryConfine rejects go to onExcludedCsv(module, ref, error) instead. Mode
        /// and serviceName come from infoOf, defaulting to ("service", null).
        /// </summary>
        public static string BuildConfigIndex(string configRoot,
            Action<string, string, string> onExcludedCsv,
            Func<string, string, (string mode, string serviceName)> infoOf,
            Func<string, string> typeOf)
        {
            var modules = new List<object>();
            var resources = new List<string>();
            if (Directory.Exists(configRoot))
            {
                foreach (var f in Directory.GetFiles(configRoot, "*.json"))
                {
                    var rel = Path.GetFileName(f);
                    // ".all.json" files are shared resources and never become modules, even when
                    // they carry meta.
                    if (IsResourceFile(rel))
                    {
                        if (!resources.Contains(rel)) resources.Add(rel);
                        continue;
                    }
                    string jsonText;
                    // A file that cannot be read is silently skipped.
                    try { jsonText = File.ReadAllText(f); }
                    catch { continue; }
                    BaseConfigMeta meta;
                    try { meta = JsonConvert.DeserializeObject<DummyMeta>(jsonText)?.meta; }
                    catch { meta = null; }
                    // hasMeta tells the client whether the name was declared in the file or
                    // supplied by typeOf.
                    bool hasDeclared = !string.IsNullOrWhiteSpace(meta?.name);
                    var mname = hasDeclared ? meta.name : typeOf?.Invoke(rel);
                    if (string.IsNullOrWhiteSpace(mname)) continue;
                    var csvs = new List<string>();
                    // Stem is the fallback unique id; it stays in place when the JSON fails to
                    // parse below.
                    string uniqueId = Path.GetFileNameWithoutExtension(f);
                    try
                    {
                        var root = JToken.Parse(jsonText);
                        var refs = new List<string>();
                        CollectCsvRefs(root, refs);
                        foreach (var rp in refs)
                        {
                            string full, err;
                            if (ConfigWriter.TryConfine(configRoot, rp, out full, out err))
                            {
                                if (!csvs.Contains(rp)) csvs.Add(rp);
                            }
                            else onExcludedCsv?.Invoke(mname, rp, err);
                        }
                        // A root "id" other than "0" overrides the stem, see UniqueIdFrom.
                        uniqueId = UniqueIdFrom(rel, (string)root["id"]);
                    }
                    catch { /* keep the entry, csv list empty */ }
                    var info = infoOf?.Invoke(rel, mname) ?? ("service", null);
                    modules.Add(new Dictionary<string, object>
                    {
                        ["name"] = mname,
                        ["id"] = meta?.id,
                        ["uniqueId"] = uniqueId,
                        ["json"] = rel,
                        ["csv"] = csvs,
                        ["shadow"] = IsShadowCopy(rel),
                        ["mode"] = info.mode,
                        ["serviceName"] = info.serviceName,
                        ["hasMeta"] = hasDeclared,
                    });
                }
                // .all.csv resource tables are listed by name only, never bound to a module.
                foreach (var f in Directory.GetFiles(configRoot, "*.all.csv"))
                {
                    var rel = Path.GetFileName(f);
                    if (!resources.Contains(rel)) resources.Add(rel);
                }
            }
            return JsonConvert.SerializeObject(new Dictionary<string, object>
            {
                ["modules"] = modules,
                ["resources"] = resources
            });
        }
        /// <summary>
        /// Case-insensitive suffix test; null is never a resource.
        /// </summary>
        public static bool IsResourceFile(string name)
        {
            return name != null && (name.EndsWith(".all.json", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".all.csv", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A backup / previous-generation copy of a module, kept beside the live config under a
        /// '.old.json' / '.bak.json' suffix.
        /// </summary>
        public static bool IsShadowCopy(string name)
        {
            return name != null && (name.EndsWith(".old.json", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".bak.json", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The cross-module coordinate of a config file: a root "id" other than "0" is explicit
        /// identity, otherwise the file stem.
        /// </summary>
        public static string UniqueIdFrom(string relPath, string topLevelId)
        {
            // Example: ("alpha.json", "0") gives "alpha", ("alpha.json", "svc7") gives "svc7", and
            // a blank id also falls back to "alpha".
            return !string.IsNullOrWhiteSpace(topLevelId) && topLevelId != "0"
                ? topLevelId
                : Path.GetFileNameWithoutExtension(relPath);
        }
        /// <summary>
        /// Depth-first walk that appends each non-blank string "$csv" value in document order,
        /// skipping exact (case-sensitive) duplicates. A "$csv" value is not descended into, while
        /// a non-string "$csv" value is walked like any other property.
        /// </summary>
        public static void CollectCsvRefs(JToken node, List<string> into)
        {
            if (node is JObject obj)
            {
                foreach (var prop in obj.Properties())
                {
                    if (prop.Name == ReservedKeyCsv && prop.Value.Type == JTokenType.String)
                    {
                        var v = (string)prop.Value;
                        if (!string.IsNullOrWhiteSpace(v) && !into.Contains(v))
                            into.Add(v);
                    }
                    else
                    {
                        CollectCsvRefs(prop.Value, into);
                    }
                }
            }
            else if (node is JArray arr)
            {
                foreach (var el in arr) CollectCsvRefs(el, into);
            }
        }

        /// <summary>
        /// Page a CSV body: the header row stays on every page, followed by pageSize data lines of
        /// the 1-based page pageIdx. pageSize or pageIdx of 0 or less returns the content unchanged.
        /// lines = lines after the header, trailing blank lines excluded.
        /// </summary>
        public static (string slice, int lines) SliceCsvPage(string content, int pageSize, int pageIdx)
        {
            // All line endings are normalised to LF before splitting, so CRLF and bare CR bodies
            // page the same way.
            var lines = (content ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            // Split always yields at least one element, so only an empty body reaches this branch,
            // returning ("", 0).
            if (lines.Length == 0 || (lines.Length == 1 && lines[0].Length == 0))
                return ("", 0);
            string header = lines[0];
            var data = new List<string>(lines);
            data.RemoveAt(0);
            while (data.Count > 0 && data[data.Count - 1].Length == 0)
                data.RemoveAt(data.Count - 1);
            int total = data.Count;
            // The unpaged case returns the original text untouched, line endings included, but
            // still reports the data-line count.
            if (pageSize <= 0 || pageIdx <= 0) return (content ?? "", total);
            var page = new List<string> { header };
            // Example: "h\na\nb\nc\n" with pageSize 2 and pageIdx 2 gives data [a, b, c], total 3,
            // and the slice "h\nc"; a page past the end yields only the header.
            page.AddRange(data.Skip((pageIdx - 1) * pageSize).Take(pageSize));
            return (string.Join(LF, page), total);
        }

        /// <summary>
        /// Compares names ignoring case, surrounding blanks and one trailing ".json", so
        /// "Alpha.json" matches " alpha".
        /// </summary>
        public static bool SameConfigName(string a, string b)
        {
            return string.Equals(StripJsonExtension(a), StripJsonExtension(b), StringComparison.OrdinalIgnoreCase);
        }

        // Splits one CSV line and fully unquotes its cells (QuoteCsvCell re-quotes symmetrically).
        public static string[] SplitCsvLine(string line)
        {
            // Quotes switch a quoted stretch on and off anywhere in a cell, and a doubled quote
            // inside it yields one literal quote. Example: a,"b,""c""" splits into [a] and [b,"c].
            // A null or empty line gives one empty cell.
            var cells = new List<string>();
            var cur = new System.Text.StringBuilder();
            bool inQ = false;
            for (int i = 0; i < (line?.Length ?? 0); i++)
            {
                char c = line[i];
                if (inQ)
                {
                    if (c == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"') { cur.Append('"'); i++; }
                        else inQ = false;
                    }
                    else cur.Append(c);
                }
                else
                {
                    if (c == '"') inQ = true;
                    else if (c == ',') { cells.Add(cur.ToString()); cur.Clear(); }
                    else cur.Append(c);
                }
            }
            cells.Add(cur.ToString());
            return cells.ToArray();
        }
        /// <summary>
        /// Always quotes, even plain values; null becomes "", so a re-joined row may differ
        /// textually from its source while keeping the same cells.
        /// </summary>
        public static string QuoteCsvCell(string v)
        {
            return "\"" + (v ?? "").Replace("\"", "\"\"") + "\"";
        }

        // Values of one named column, header matched case-insensitively.

        public static List<string> CsvColumnValues(string csvContent, string column)
        {
            var values = new List<string>();
            // Every CR is removed rather than turned into a line break, so a body that uses bare
            // CR endings reads as a single header line.
            var lines = (csvContent ?? "").Replace("\r", "").Split('\n');
            if (lines.Length == 0) return values;
            var header = SplitCsvLine(lines[0]);
            // Headers are trimmed before comparison; values are returned untrimmed and in row
            // order, blank rows skipped and rows too short to reach the column ignored.
            int col = Array.FindIndex(header, h => string.Equals(h?.Trim(), column, StringComparison.OrdinalIgnoreCase));
            if (col < 0) return values;
            for (int i = 1; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                var cells = SplitCsvLine(lines[i]);
                if (col < cells.Length) values.Add(cells[col]);
            }
            return values;
        }

        /// <summary>
        /// Roles that the old config declared and the new one no longer does, compared
        /// case-insensitively. An empty old config removes nothing, and a null new config counts as
        /// declaring none, so every old role is reported.
        /// </summary>
        public static List<string> RemovedRoles(string configRoot, string oldJson, string newJson)
        {
            if (string.IsNullOrWhiteSpace(oldJson)) return new List<string>();
            var before = CollectRoles(configRoot, oldJson);
            var after = new HashSet<string>(CollectRoles(configRoot, newJson ?? ""), StringComparer.OrdinalIgnoreCase);
            return before.Where(r => !after.Contains(r)).ToList();
        }

        /// <summary>
        /// Gathers roles from each element of the root "task" array: its "role" field, plus the
        /// "role" column of every CSV named by a "$csv" key in its inline "data" array. A CSV that
        /// is not confined, is missing or cannot be read is skipped; any other failure ends the
        /// scan and returns no roles. The result is deduplicated case-insensitively.
        /// </summary>
        public static List<string> CollectRoles(string configRoot, string jsonContent)
        {
            var roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var rows = JToken.Parse(jsonContent)?["task"] as JArray;
                if (rows == null) return new List<string>();
                foreach (var row in rows)
                {
                    Add((string)row["role"], roles);
                    var inline = row["data"] as JArray;
                    if (inline == null) continue;
                    foreach (var o in inline)
                    {
                        var csv = (string)o["$csv"];
                        if (string.IsNullOrWhiteSpace(csv)) continue;
                        try
                        {
                            string full, err;
                            if (ConfigWriter.TryConfine(configRoot, csv, out full, out err) && File.Exists(full))
                                foreach (var r in CsvColumnValues(File.ReadAllText(full), RoleVocabularyColumn))
                                    Add(r, roles);
                        }
                        catch { /* unreadable csv: skip */ }
                    }
                }
            }
            catch { /* malformed config declares no roles */ }
            return roles.ToList();
        }

        /// <summary>
        /// Trims first, then removes one ".json" suffix of any case: "Foo.JSON " becomes "Foo",
        /// null becomes "".
        /// </summary>
        internal static string StripJsonExtension(string name)
        {
            name = (name ?? "").Trim();
            if (!name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return name;
            return name.Substring(0, name.Length - 5);
        }

        /// <summary>
        /// Splits on commas and semicolons, so "admin; ops,default" offers "admin" and "ops";
        /// "default" is dropped, and a part is kept only if Common.IsNoRole rejects it and
        /// Common.IsValidRoleName accepts it.
        /// </summary>
        private static void Add(string value, HashSet<string> into)
        {
            foreach (var part in (value ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var r = part.Trim();
                if (r.Length > 0 && !r.Equals(DefaultRoleName, StringComparison.OrdinalIgnoreCase)
                    && !Common.IsNoRole(r) && Common.IsValidRoleName(r))
                    into.Add(r);
            }
        }

        /// <summary>
        /// Same character rule as module names, but up to 200 characters and ending in ".json"; the
        /// test is on the bare file name, so callers pass Path.GetFileName.
        /// </summary>
        public static bool IsSafeConfigFileName(string fileName)
        {
            if (string.IsNullOrEmpty(fileName) || fileName.Length > MaxConfigFileName)
                return false;
            if (!fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                return false;
            foreach (char c in fileName)
                if (!(char.IsAsciiLetterOrDigit(c) || c == '_' || c == '.' || c == '-'))
                    return false;
            return true;
        }

        /// <summary>
        /// Related CSV files a module's JSON owns = its "$csv" refs that stay inside the config root.
        /// A ref another module ALSO claims is shared reference data and excluded.
        /// Empty list when the module's JSON cannot be read or parsed.
        /// </summary>
        public static List<string> OwnedCsvs(string configRoot, string jsonRelPath)
        {
            var owned = new List<string>();
            var refs = new List<string>();
            try
            {
                // Any failure to read or parse the module's own JSON returns the empty list.
                var full = Path.Combine(Path.GetFullPath(configRoot), jsonRelPath);
                CollectCsvRefs(JToken.Parse(File.ReadAllText(full)), refs);
            }
            catch { return owned; }
            var shared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Every other top-level JSON, resource and shadow copies included, contributes its
            // refs to the shared set; files that fail to parse contribute none.
            foreach (var f in Directory.GetFiles(configRoot, "*.json"))
            {
                if (string.Equals(Path.GetFileName(f), Path.GetFileName(jsonRelPath), StringComparison.OrdinalIgnoreCase))
                    continue;
                try
                {
                    var otherRefs = new List<string>();
                    CollectCsvRefs(JToken.Parse(File.ReadAllText(f)), otherRefs);
                    foreach (var r in otherRefs) shared.Add(r);
                }
                catch { }
            }
            // Example: a.json refs x.csv and y.csv, b.json refs Y.CSV, so a.json owns only x.csv;
            // refs outside the root are dropped and duplicates merged ignoring case.
            return refs.Where(r => !shared.Contains(r)
                && ConfigWriter.TryConfine(configRoot, r, out _, out _))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Deletes a config and, best effort, the CSVs it alone owns. Returns ok only when the JSON
        /// delete succeeded. The module name is resolved from the live file so that
        /// protectedModules, compared case-insensitively, can refuse the delete; a file whose name
        /// cannot be resolved is not treated as protected.
        /// </summary>
        public static WriteResult DeleteConfigValidated(ConfigWriter writer, string configRoot, string relPath, string expectedBaseHash, IReadOnlyCollection<string> protectedModules = null)
        {
            var result = new WriteResult();
            if (IsWriteExcluded(relPath))
            {
                result.error = WriteExcludedReason(relPath);
                return result;
            }

            string moduleName;
            try
            {
                var read = writer.ReadLive(relPath);
                // ReadLive's first item is the current text; it is parsed here, so a malformed
                // JSON ends the delete with the parser's message.
                moduleName = ResolveModuleName(relPath, read.Item1, configRoot);
            }
            catch (FileNotFoundException)
            {
                result.error = "'" + Path.GetFileName(relPath) + "' does not exist.";
                return result;
            }
            catch (Exception ex)
            {
                result.error = ex.Message;
                return result;
            }
            if (protectedModules != null && moduleName != null &&
                protectedModules.Contains(moduleName, StringComparer.OrdinalIgnoreCase))
            {
                result.error = "'" + Path.GetFileName(relPath) + "' is a protected host config and cannot be deleted here.";
                return result;
            }

            try
            {
                // Owned CSVs are found BEFORE the json goes, since finding them reads it.
                var related = OwnedCsvs(configRoot, relPath);
                // expectedBaseHash lets the writer refuse the delete when the file changed since
                // the client read it; a ConcurrencyException then reaches the catch below and no
                // CSV is touched.
                writer.Delete(relPath, expectedBaseHash);
                foreach (var child in related)
                {
                    // Child deletes pass no base hash, so they are not checked against a known
                    // version.
                    try { writer.Delete(child, null); }
                    catch { /* best effort: the delete already committed */ }
                }
                result.ok = true;
            }
            catch (ConcurrencyException cx)
            {
                result.error = cx.Message;
            }
            catch (PathConfinementException pex)
            {
                result.error = pex.Message;
            }
            catch (Exception ex)
            {
                result.error = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Read-only checks for renaming oldRel to newRel: the new name must be a valid .json file
        /// name, both paths confined, the old file present and the new one absent. The module must
        /// resolve from the old content, not be protected, and pass IsSafeModuleName. On success
        /// the content, id, first server's project and declared roles are captured for
        /// ApplyRenameFiles and the caller.
        /// </summary>
        public static RenamePlan PlanRename(string configRoot, string oldRel, string newRel, IReadOnlyCollection<string> protectedModules = null)
        {
            var plan = new RenamePlan();
            if (string.IsNullOrWhiteSpace(newRel))
            {
                plan.error = "a new name is required.";
                return plan;
            }
            if (!newRel.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                plan.error = "the new name must be a .json file.";
                return plan;
            }
            if (!IsSafeConfigFileName(Path.GetFileName(newRel)))
            {
                plan.error = "'" + Path.GetFileName(newRel) + "' is not allowed (letters, digits, dot, dash, underscore only).";
                return plan;
            }

            string oldFull, err;
            if (!ConfigWriter.TryConfine(configRoot, oldRel ?? "", out oldFull, out err)) { plan.error = err; return plan; }
            string newFull;
            if (!ConfigWriter.TryConfine(configRoot, newRel, out newFull, out err)) { plan.error = err; return plan; }
            if (!File.Exists(oldFull)) { plan.error = "'" + Path.GetFileName(oldRel) + "' does not exist."; return plan; }
            if (File.Exists(newFull)) { plan.error = "'" + Path.GetFileName(newRel) + "' already exists."; return plan; }

            plan.oldFull = oldFull;
            plan.newFull = newFull;
            string content;
            try { content = File.ReadAllText(oldFull); }
            catch (Exception ex) { plan.error = ex.Message; return plan; }
            plan.content = content;

            // Resolved from the content just read, not from a second disk read.
            plan.module = ResolveModuleName(oldRel, content, configRoot);
            if (string.IsNullOrWhiteSpace(plan.module))
            {
                plan.error = "no module name in '" + Path.GetFileName(oldRel) + "'.";
                return plan;
            }

            if (protectedModules != null && protectedModules.Contains(plan.module, StringComparer.OrdinalIgnoreCase))
            {
                plan.error = "this config runs the project and cannot be renamed here.";
                return plan;
            }
            if (!IsSafeModuleName(plan.module))
            {
                plan.error = "module name '" + plan.module + "' is not allowed.";
                return plan;
            }

            try
            {
                var root = JToken.Parse(content);
                plan.id = (string)root["id"];
                // Project comes from the first element of "servers" only; a missing array leaves
                // it null.
                plan.project = (string)root["servers"]?.FirstOrDefault()?["project"];
                plan.roles = CollectRoles(configRoot, content);
            }
            catch { /* best effort fields; rename still works */ }

            // Example: alpha.json renamed to beta.json with id "0" gives "alpha" vs "beta", so the
            // old source is tombstoned; with id "svc7" both are "svc7" and nothing is tombstoned.
            plan.oldUniqueId = UniqueIdFrom(oldRel, plan.id);
            plan.newUniqueId = UniqueIdFrom(newRel, plan.id);
            plan.tombstoneOldSource = !string.Equals(plan.oldUniqueId, plan.newUniqueId, StringComparison.Ordinal);
            plan.ok = true;
            return plan;
        }

        /// <summary>
        /// Commits a rename: writes the new file, repoints the launch-list row, then deletes the old
        /// file. If that delete fails, the new file is removed again.
        /// </summary>
        public static WriteResult ApplyRenameFiles(ConfigWriter writer, string configRoot,
            string oldRel, string newRel, string content, string oldBaseHash, string launchListFile)
        {
            var result = new WriteResult();
            WriteResult deletion;
            try
            {
                // The copy is committed with no base hash; if this fails nothing else has been
                // changed and the error is returned as is.
                writer.SaveDraft(newRel, content);
                writer.ApplyCommit(newRel, null);
            }
            catch (Exception ex)
            {
                result.error = ex.Message;
                return result;
            }

            try
            {
                // The launch list is rewritten against the hash read here, so a concurrent edit
                // makes the commit fail and the stale row is left in place.
                var (currentCsv, currentCsvSha256) = writer.ReadLive(launchListFile);
                var repointed = RepointCsvRow(currentCsv, Path.GetFileName(oldRel), Path.GetFileName(newRel));
                // Null means no row named the old file, and the launch list is left unwritten.
                if (repointed != null)
                {
                    writer.SaveDraft(launchListFile, repointed);
                    writer.ApplyCommit(launchListFile, currentCsvSha256);
                }
            }
            catch { /* repoint best effort; a surviving stale row is not worth failing the rename */ }

            // The old file is deleted through the full validation, and oldBaseHash guards it
            // against edits since the plan. Its CSVs that the new copy also references count as
            // shared when that copy is among the scanned top-level files, so they survive the
            // delete.
            deletion = DeleteConfigValidated(writer, configRoot, oldRel, oldBaseHash);
            if (!deletion.ok)
            {
                // Undo in reverse: drop the new copy, then point the launch-list row back from the
                // new name to the old one.
                try { writer.Delete(newRel, null); } catch { }
                try
                {
                    var (csvNow, csvNowSha256) = writer.ReadLive(launchListFile);
                    var reverted = RepointCsvRow(csvNow, Path.GetFileName(newRel), Path.GetFileName(oldRel));
                    if (reverted != null)
                    {
                        writer.SaveDraft(launchListFile, reverted);
                        writer.ApplyCommit(launchListFile, csvNowSha256);
                    }
                }
                catch { /* best effort, as with the repoint above */ }
                result.error = deletion.error;
                return result;
            }
            result.ok = true;
            return result;
        }
        /// <summary>
        /// Rewrites launch-list rows whose "name" cell refers to oldJsonFile so they refer to
        /// newJsonFile, keeping whether the cell carried ".json". Returns null when there is no
        /// header plus data row, no "name" column, or no matching row, so callers write only on
        /// real change. Output uses LF endings with one trailing LF.
        /// </summary>
        public static string RepointCsvRow(string csvContent, string oldJsonFile, string newJsonFile)
        {
            if (string.IsNullOrEmpty(csvContent)) return null;
            var lines = new List<string>(csvContent.Replace(CRLF, LF).Replace(CR, LF).Split('\n'));

            // Only trailing blank lines are dropped; interior blanks are kept as they are.
            while (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            if (lines.Count < 2) return null;

            var header = SplitCsvLine(lines[0]);
            int nameCol = Array.FindIndex(header, h => string.Equals(h?.Trim(), NameColumnName, StringComparison.OrdinalIgnoreCase));
            if (nameCol < 0) return null;

            var newNoJson = newJsonFile.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                ? newJsonFile.Substring(0, newJsonFile.Length - 5)
                : newJsonFile;
            bool changed = false;
            var rebuilt = new List<string> { lines[0] };
            for (int i = 1; i < lines.Count; i++)
            {
                if (lines[i].Length == 0) { rebuilt.Add(lines[i]); continue; }
                var cells = SplitCsvLine(lines[i]);
                if (nameCol < cells.Length && SameConfigName(cells[nameCol], oldJsonFile))
                {
                    bool hadExt = cells[nameCol].Trim().EndsWith(".json", StringComparison.OrdinalIgnoreCase);
                    // Example: with header name,mode, the row alpha.json,svc renamed to beta.json
                    // becomes "beta.json","svc", while alpha,svc becomes "beta","svc".
                    cells[nameCol] = hadExt ? newNoJson + ".json" : newNoJson;
                    // Only rewritten rows are re-quoted cell by cell; untouched rows are copied
                    // verbatim.
                    rebuilt.Add(string.Join(",", cells.Select(QuoteCsvCell)));
                    changed = true;
                }
                else rebuilt.Add(lines[i]);
            }
            if (!changed) return null;

            return string.Join(LF, rebuilt) + LF;
        }
        /// <summary>
        /// Drops every data row whose "name" cell refers to jsonFile according to SameConfigName,
        /// so "alpha" and "ALPHA.json" both match "alpha.json". Returns null when there is nothing
        /// to drop or no "name" column, mirroring RepointCsvRow.
        /// </summary>
        public static string RemoveCsvRow(string csvContent, string jsonFile)
        {
            if (string.IsNullOrEmpty(csvContent)) return null;
            // Rebuilt on change: trailing blank lines are dropped, key cells must match the config name exactly.
            var lines = new List<string>(csvContent.Replace(CRLF, LF).Replace(CR, LF).Split('\n'));
            while (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            if (lines.Count < 2) return null;

            var header = SplitCsvLine(lines[0]);
            int col = Array.FindIndex(header, h => string.Equals(h?.Trim(), NameColumnName, StringComparison.OrdinalIgnoreCase));
            if (col < 0) return null;

            bool removed = false;
            var kept = new List<string> { lines[0] };
            for (int i = 1; i < lines.Count; i++)
            {
                if (lines[i].Length == 0) { kept.Add(lines[i]); continue; } // interior blank lines are kept verbatim
                var cells = SplitCsvLine(lines[i]);
                if (col < cells.Length && SameConfigName(cells[col], jsonFile)) { removed = true; continue; }
                kept.Add(lines[i]);
            }
            if (!removed) return null;

            // The header and all other rows keep their original text; only the line endings become
            // LF.
            return string.Join(LF, kept) + LF;
        }
    }
}
