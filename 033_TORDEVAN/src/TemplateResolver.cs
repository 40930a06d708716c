using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using CsvHelper;
using CsvHelper.Configuration;

namespace TORDEVAN {
    /// <summary>
    /// Resolves CSV query templates to JSON array strings.
    ///
    /// File queries take the form:  file:///[dir/]filename.csv[?col=value&amp;...]#returnCol
    ///
    ///   #returnCol   — required; the column whose values are returned
    ///   ?col=value   — optional filters; '&amp;' joins clauses that must all match,
    ///                  '|' separates alternative groups of clauses
    ///
    /// A filter clause matches when the cell's comma-separated list contains the
    /// tag reference ${value}.
    ///
    /// Example: file:///GroupCap.csv?type=machine_tag&amp;model=model_tag#device_kind
    /// </summary>
    public static class TemplateResolver {
        // Inserted into substituted tag values so a ${...} inside a value is not
        // re-expanded; reversed before the resolved string is returned. Uses
        // control-character sentinels that cannot occur in normal tag values.
        // This choice is critical: EscapeValue substitutes these chars for raw $, {, }
        // if we choose wrong sentinels, user data containing ${literal} gets misinterpreted.
        private const char EscDollar = '\u0001';
        private const char EscOpen = '\u0002';
        private const char EscClose = '\u0003';

        private static string EscapeValue(string value) {
            if (string.IsNullOrEmpty(value)) {
                return value;
            }
            var sb = new StringBuilder(value.Length);
            foreach (char c in value) {
                switch (c) {
                    case '$': sb.Append(EscDollar); break;
                    case '{': sb.Append(EscOpen); break;
                    case '}': sb.Append(EscClose); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string UnescapeValue(string value) {
            if (string.IsNullOrEmpty(value)) {
                return value;
            }
            var sb = new StringBuilder(value.Length);
            foreach (char c in value) {
                switch (c) {
                    case EscDollar: sb.Append('$'); break;
                    case EscOpen: sb.Append('{'); break;
                    case EscClose: sb.Append('}'); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Resolve all ${...} placeholders in a template string, innermost first.
        /// Placeholders starting with file:// are resolved as file queries; all others
        /// are passed to tagLookup, and a null result is replaced by an empty string.
        /// A JSON array result that replaces a quoted placeholder also replaces the quotes
        /// (and enclosing brackets, if any).
        /// </summary>
        public static string Resolve(string template, Func<string, string> tagLookup, string configDir, Action<string, string> logger = null) {
            if (string.IsNullOrEmpty(template)) {
                return template;
            }
            var result = template;
            const int MaxIterations = 100;

            for (int iter = 0; iter < MaxIterations; iter++) {
                var m = innerPlaceholder.Match(result);
                if (!m.Success) {
                    break;
                }
                string placeholder = m.Groups[1].Value;
                string resolved = ResolveOne(placeholder, tagLookup, configDir, logger);
                if (resolved == null) {
                    // Unmatched — stop to avoid infinite loop
                    if (logger != null) {
                        logger("warn", $"TemplateResolver: unresolved placeholder '${{{placeholder}}}'.");
                    }
                    break;
                }
                string replacement = EscapeValue(resolved);
                int start = m.Index, end = m.Index + m.Length;
                if (resolved.Length >= 2 && resolved[0] == '[' && resolved[resolved.Length - 1] == ']'
                    && start > 0 && end < result.Length && result[start - 1] == '"' && result[end] == '"') {
                    start--;
                    end++;
                    if (start > 0 && end < result.Length && result[start - 1] == '[' && result[end] == ']') {
                        start--;
                        end++;
                    }
                }
                result = result.Substring(0, start) + replacement + result.Substring(end);
            }
            if (innerPlaceholder.IsMatch(result) && logger != null) {
                logger("error", $"TemplateResolver: exceeded {MaxIterations} iterations; possible circular reference.");
            }
            return UnescapeValue(result);
        }

        private static string ResolveOne(string placeholder, Func<string, string> tagLookup, string configDir, Action<string, string> logger) {
            if (placeholder.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) {
                // Restore characters escaped in earlier substituted values before querying the file
                return ResolveFileQuery(UnescapeValue(placeholder), configDir, logger);
            }
            var tagValue = tagLookup != null ? tagLookup(placeholder) : null;
            return tagValue ?? "";
        }

        /// <summary>
        /// True if the multi-value CSV field contains the tag reference "${filterTagName}" (with ${ }).
        /// Values are comma-separated (e.g. ${05def_tag},${05def_tag2}).
        /// </summary>
        private static bool CellMatches(string cellValue, string filterValue) {
            if (string.IsNullOrEmpty(cellValue) || filterValue == null) {
                return false;
            }
            string refPattern = "${" + filterValue + "}";
            foreach (var part in cellValue.Split(',')) {
                if (part.Trim() == refPattern) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Resolve a file query and return the JSON array result.
        /// The query may be given bare or wrapped in ${...}:
        ///   file:///GroupSys.csv?area=area_tag#role
        ///   ${file:///GroupSys.csv?area=area_tag#role}
        /// </summary>
        public static string FileQuery(string placeholder, string configDir, Action<string, string> logger = null) {
            if (string.IsNullOrEmpty(placeholder)) {
                return "[]";
            }
            string slashes = placeholder;
            // tolerate leading $ in case caller passes ${...}
            if (slashes.StartsWith("${") && slashes.EndsWith("}")) {
                slashes = slashes.Substring(2, slashes.Length - 3);
            }
            return ResolveFileQuery(slashes, configDir, logger);
        }

        /// <summary>
        /// Parse and execute a CSV file query (without the ${} wrapper).
        ///   file:///[dir/]file.csv[?filters]#returnCol  → [val1,val2,...]
        ///
        ///   #returnCol   — required; returned column values
        ///   ?col=value   — optional filters; '&amp;' = all clauses must match,
        ///                  '|' = any group of clauses may match
        /// </summary>
        private static string ResolveFileQuery(string placeholder, string configDir, Action<string, string> logger) {
            try {
                string slashes = placeholder;
                // strip file:/// or file://
                if (slashes.StartsWith("file:///", StringComparison.OrdinalIgnoreCase)) {
                    slashes = slashes.Substring("file:///".Length);
                }
                else if (slashes.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) {
                    slashes = slashes.Substring("file://".Length);
                }

                // file.csv#role              — no filters, relative to the config dir
                // file.csv?col=val#role      — filters are optional
                // dir/file.csv?...#role      — relative path below the config dir
                int hashIdx = slashes.LastIndexOf('#');
                if (hashIdx < 0) {
                    if (logger != null) {
                        logger("error", $"TemplateResolver: file query missing '#returnCol': {placeholder}");
                    }
                    return "[]";
                }

                string pathPart = slashes.Substring(0, hashIdx);
                string returnCol = slashes.Substring(hashIdx + 1).Trim().ToLower().Replace(" ", "_");

                // split file path from filters at the first '?'
                string filePath;
                string filterStr;
                int qIdx = pathPart.IndexOf('?');
                if (qIdx < 0) {
                    filePath = pathPart;
                    filterStr = "";
                } else {
                    filePath = pathPart.Substring(0, qIdx);
                    filterStr = pathPart.Substring(qIdx + 1);
                }

                // resolve CSV path
                string absPath;
                if (filePath.Length >= 2 && char.IsLetter(filePath[0]) && filePath[1] == ':') {
                    absPath = filePath;
                } else {
                    absPath = Path.Combine(configDir ?? "", filePath);
                }
                absPath = Path.GetFullPath(absPath);

                var rows = GetCsv(absPath, logger);
                if (rows == null) {
                    return "[]";
                }

                // parse filter: '|' separates alternative groups, '&' joins clauses within a group
                var filterGroups = new List<List<(string, string)>>();
                if (!string.IsNullOrEmpty(filterStr)) {
                    foreach (var orGroup in filterStr.Split('|')) {
                        var andClauses = new List<(string, string)>();
                        foreach (var clause in orGroup.Split('&')) {
                            int eqIdx = clause.IndexOf('=');
                            if (eqIdx < 0) continue;
                            string col = clause.Substring(0, eqIdx).Trim().ToLower().Replace(" ", "_");
                            string val = clause.Substring(eqIdx + 1).Trim();
                            andClauses.Add((col, val));
                        }
                        if (andClauses.Count > 0) filterGroups.Add(andClauses);
                    }
                }

                var results = new List<string>();
                foreach (var row in rows) {
                    bool matchAll = filterGroups.Count == 0 || filterGroups.Any(andClauses =>
                        andClauses.All(c => row.TryGetValue(c.Item1, out string actual) && CellMatches(actual, c.Item2)));

                    if (matchAll && row.TryGetValue(returnCol, out string result) && !string.IsNullOrEmpty(result)) {
                        results.Add(result);
                    }
                }

                return System.Text.Json.JsonSerializer.Serialize(results);
            } catch (Exception ex) {
                if (logger != null) {
                    logger("error", $"TemplateResolver: file query failed for '{placeholder}': {ex.Message}");
                }
                return "[]";
            }
        }

        // ----- CSV cache -----
        private static readonly ConcurrentDictionary<string, List<Dictionary<string, string>>> csvCache = new();
        private static readonly ConcurrentDictionary<string, FileSystemWatcher> watchers = new();
        private static readonly object watcherLock = new object();

        /// <summary>
        /// Get cached CSV rows; load and cache if missing.
        /// </summary>
        private static List<Dictionary<string, string>> GetCsv(string absPath, Action<string, string> logger) {
            if (csvCache.TryGetValue(absPath, out var cached)) {
                return cached;
            }
            var rows = LoadCsv(absPath, logger);
            if (rows == null) {
                return null;
            }
            csvCache[absPath] = rows;
            EnsureWatcher(absPath, logger);
            return rows;
        }

        /// <summary>
        /// Actually load CSV (case-insensitive headers, strings as-is).
        /// </summary>
        private static List<Dictionary<string, string>> LoadCsv(string absPath, Action<string, string> logger) {
            if (!File.Exists(absPath)) {
                if (logger != null) {
                    logger("error", $"TemplateResolver: CSV file not found: {absPath}");
                }
                return null;
            }
            try {
                using var fs = new FileStream(absPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var reader = new StreamReader(fs, JsonFile.DetectEncoding(absPath));
                var cfg = new CsvConfiguration(CultureInfo.InvariantCulture) {
                    PrepareHeaderForMatch = args => args.Header?.ToLower().Trim().Replace(" ", "_"),
                    ShouldSkipRecord = args => args.Row.Parser.Record.All(x => string.IsNullOrWhiteSpace(x) || x == "\0"),
                    TrimOptions = TrimOptions.Trim,
                    MissingFieldFound = null,
                    HeaderValidated = null,
                };

                var result = new List<Dictionary<string, string>>();
                using var csv = new CsvReader(reader, cfg, leaveOpen: false);
                csv.Read();
                csv.ReadHeader();
                var headersOriginal = csv.HeaderRecord;
                if (headersOriginal == null) {
                    return result; // empty dict list — no header row, nothing to parse
                }
                var headers = headersOriginal.Select(h => h?.ToLower().Trim().Replace(" ", "_")).ToArray();

                while (csv.Read()) {
                    var rec = new Dictionary<string, string>();
                    for (int i = 0; i < headers.Length; i++) {
                        if (!string.IsNullOrEmpty(headers[i])) {
                            rec[headers[i]] = csv.GetField(i) ?? "";
                        }
                    }
                    result.Add(rec);
                }
                if (logger != null) {
                    logger("info", $"TemplateResolver: loaded CSV '{absPath}' ({result.Count} rows).");
                }
                return result;
            } catch (Exception ex) {
                if (logger != null) {
                    logger("error", $"TemplateResolver: failed to load CSV '{absPath}': {ex.Message}");
                }
                return null;
            }
        }

        /// <summary>
        /// Ensure a FileSystemWatcher exists for the resolved absolute path.
        /// </summary>
        private static void EnsureWatcher(string absPath, Action<string, string> logger) {
            if (watchers.ContainsKey(absPath)) {
                return;
            }

            lock (watcherLock) {
                if (watchers.ContainsKey(absPath)) {
                    return;
                }

                string dir = Path.GetDirectoryName(absPath);
                string fileName = Path.GetFileName(absPath);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) {
                    return;
                }
                try {
                    var watcher = new FileSystemWatcher(dir, fileName) {
                        NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime | NotifyFilters.FileName
                    };
                    FileSystemEventHandler reload = (s, e) => {
                        // Defer reload slightly; some writers emit temp rename events
                        Thread.Sleep(200);
                        var rows = LoadCsv(absPath, logger);
                        if (rows != null) {
                            csvCache[absPath] = rows;
                            logger?.Invoke("info", $"TemplateResolver: reloaded CSV '{absPath}' after change.");
                        }
                    };
                    watcher.Changed += reload;
                    watcher.Created += reload;
                    watcher.Renamed += (s, e) => reload(s, e);
                    watcher.EnableRaisingEvents = true;
                    watchers[absPath] = watcher;
                } catch (Exception ex) {
                    logger?.Invoke("warn", $"TemplateResolver: failed to set up file watcher for '{absPath}': {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Clear CSV cache and stop all file watchers. Call on service shutdown.
        /// </summary>
        public static void ClearCache() {
            csvCache.Clear();
            lock (watcherLock) {
                foreach (var watcher in watchers.Values) {
                    try {
                        watcher.Dispose();
                    } catch { }
                }
                watchers.Clear();
            }
        }

        // Inner (innermost) placeholder: no nested $ or braces.
        private static readonly Regex innerPlaceholder = new Regex(@"\$\{([^${}]*)\}", RegexOptions.Compiled);
    }
}
