using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using CsvHelper;
using CsvHelper.Configuration;
using CsvHelper.Configuration.Attributes;

namespace TORDEVAN
{
    public static class TemplateResolver
    {
        /// <summary>
        /// Parsed CSV rows keyed by full file path; each row maps a normalized header (lowercase,
        /// trimmed, spaces to underscores) to its cell text. Shared by all callers and replaced as
        /// a whole list when a watcher reloads the file.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<Dictionary<string, string>>> _fileDataCache =
            new ConcurrentDictionary<string, List<Dictionary<string, string>>>();

        /// <summary>
        /// At most one watcher per full path; entries are added only under _fileWatchLock and
        /// removed only by ClearCache.
        /// </summary>
        private static readonly ConcurrentDictionary<string, FileSystemWatcher> _fileWatchers =
            new ConcurrentDictionary<string, FileSystemWatcher>();

        /// <summary>
        /// Serializes the check-then-add in SetupFileWatcher against other adds and against
        /// ClearCache.
        /// </summary>
        private static readonly object _fileWatchLock = new object();

        /// <summary>
        /// Each iteration of Resolve replaces exactly one placeholder, so a template with more than
        /// 100 placeholders keeps the rest unresolved and triggers the error log.
        /// </summary>
        private const int maxIterations = 100;

        private static readonly Regex PlaceholderRegex =
            new Regex(@"\$\{([^${}]*)\}", RegexOptions.Compiled);

        /// <summary>
        /// Control characters that replace $, { and } inside substituted values so the regex cannot
        /// match them; they are turned back only after all resolution is done.
        /// </summary>
        private const char MarkerDollar = '\u0001';
        private const char MarkerOpenBrace = '\u0002';
        private const char MarkerCloseBrace = '\u0003';

        /// <summary>
        /// Escape $, { and } in a string to control characters (U+0001–U+0003) so the template
        /// does not interpret them as placeholders or braces.
        /// </summary>
        private static string EscapeBracesAndDollar(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                switch (c)
                {
                    case '$':
                        sb.Append(MarkerDollar);
                        break;
                    case '{':
                        sb.Append(MarkerOpenBrace);
                        break;
                    case '}':
                        sb.Append(MarkerCloseBrace);
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Restore marker characters to their original $, { and }.
        /// </summary>
        private static string UnescapeBracesAndDollar(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
            {
                switch (c)
                {
                    case MarkerDollar:
                        sb.Append('$');
                        break;
                    case MarkerOpenBrace:
                        sb.Append('{');
                        break;
                    case MarkerCloseBrace:
                        sb.Append('}');
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replaces placeholders one at a time, innermost first, until none remain, a lookup yields
        /// null, or maxIterations is reached, then restores escaped characters. Null or empty
        /// templates are returned unchanged.
        /// </summary>
        public static string Resolve(string template, Func<string, string> tagLookup,
            string configDir, Action<string, string>? logger = null)
        {
            if (string.IsNullOrEmpty(template))
                return template;

            var result = template;
            for (var i = 0; i < maxIterations; i++)
            {
                var match = PlaceholderRegex.Match(result);
                if (!match.Success)
                    break;

                // Body without the ${ }; may already contain control characters from an earlier
                // inner substitution.
                var innerContent = match.Groups[1].Value;
                var value = ResolvePlaceholder(innerContent, tagLookup, configDir, logger);

                if (value == null)
                {
                    // Unresolved – stop to avoid an infinite loop
                    logger?.Invoke("warn", $"TemplateResolver: unresolved placeholder '${{{innerContent}}}'.");
                    break;
                }

                // Protect the content from being interpreted as placeholders in the next iteration.
                var escapedValue = EscapeBracesAndDollar(value);

                // Check if this placeholder is inside a JSON string.
                // When the resolved value is a complete JSON array string (starts with [ and ends with ]),
                // strip the surrounding quote marks so the array is proper JSON, not a quoted string.
                var tokenStart = match.Index;
                // Span [tokenStart, tokenEnd) is what gets replaced; it starts as exactly the
                // ${...} token and may be widened below.
                var tokenEnd = match.Index + match.Length;
                // Example: a value ["a","b"] placed in "x": "${list}" gives "x": ["a","b"],
                // because the surrounding quotes are pulled into the replaced span.
                var isFullJsonArray = value.Length >= 2 && value[0] == '[' && value[value.Length - 1] == ']';

                // The bounds checks keep the widened span inside the string when the token sits at
                // either end.
                if (isFullJsonArray && tokenStart > 0 && tokenEnd < result.Length
                    && result[tokenStart - 1] == '"' && result[tokenEnd] == '"')
                {
                    // Remove the wrapping double-quote characters.
                    tokenStart--;   // include the opening quote in the removal span
                    tokenEnd++;     // include the closing quote in the removal span

                    // If the array was also wrapped in outer brackets (e.g. ["${file://...}"])
                    // also remove those outer brackets.
                    if (tokenStart > 0 && tokenEnd < result.Length
                        && result[tokenStart - 1] == '[' && result[tokenEnd] == ']')
                    {
                        tokenStart--;
                        tokenEnd++;
                    }
                }

                // Splice in the escaped value; the next iteration rescans the whole string from
                // the start.
                result = result.Substring(0, tokenStart) + escapedValue + result.Substring(tokenEnd);
            }

            // Any placeholder still present after the loop is reported, whichever way the loop
            // ended.
            if (PlaceholderRegex.IsMatch(result) && logger != null)
            {
                logger?.Invoke("error", $"TemplateResolver: exceeded {maxIterations} iterations; possible circular reference.");
            }

            // Markers from every inserted value become $, { and } again only now, so inserted text
            // is final and never expanded again.
            return UnescapeBracesAndDollar(result);
        }

        private static string ResolvePlaceholder(
            string inner, Func<string, string>? tagLookup, string configDir, Action<string, string>? logger)
        {
            if (inner.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                // Decode marker characters before parsing the file path and query.
                var unescapedInner = UnescapeBracesAndDollar(inner);
                return ProcessOneFileQuery(unescapedInner, configDir, logger);
            }

            // Resolve tag via provided lookup; unknown tags resolve to an empty string
            var tagValue = tagLookup?.Invoke(inner);
            return tagValue ?? "";
        }

        /// <summary>
        /// Called as TagMatchesCriteria(cell, criterion): splits the cell on commas and returns
        /// true if any trimmed token equals ${criterion}. Example: cell "${red}, ${blue}" with
        /// criterion "blue" matches, while a cell holding plain "blue" does not. An empty cell or a
        /// null criterion gives false.
        /// </summary>
        private static bool TagMatchesCriteria(string tagCriteria, string targetTag)
        {
            if (string.IsNullOrEmpty(tagCriteria) || targetTag == null)
                return false;
            var placeholder = $"${{{targetTag}}}";
            foreach (var token in tagCriteria.Split(','))
            {
                if (token.Trim() == placeholder)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Evaluate a file:// placeholder: ${file://&lt;path&gt;?&lt;query&gt;#&lt;returnCol&gt;}.
        /// Loads the CSV file (once, cached), evaluates the query against each row,
        /// collects all returnCol values from matching rows, and returns a JSON array string.
        /// </summary>
        public static string FileQuery(string placeholder, string configDir, Action<string, string>? logger = null)
        {
            // An empty input yields an empty JSON array rather than an error.
            if (string.IsNullOrEmpty(placeholder))
                return "[]";

            // Strip the placeholder wrapper if present
            var inner = placeholder;
            if (inner.StartsWith("${") && inner.EndsWith("}"))
                inner = inner.Substring(2, inner.Length - 3);

            return ProcessOneFileQuery(inner, configDir, logger);
        }

        private static string ProcessOneFileQuery(string inner, string configDir, Action<string, string>? logger)
        {
            try
            {
                var body = inner;
                // The three-slash form is tested first so its extra slash is not left on the path.
                if (body.StartsWith("file:///", StringComparison.OrdinalIgnoreCase))
                {
                    body = body.Substring("file:///".Length);
                }
                else if (body.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
                {
                    body = body.Substring("file://".Length);
                }

                // The last '#' is used so a '#' earlier in the path or query stays part of it;
                // everything after it is the return column.
                var hashIdx = body.LastIndexOf('#');
                if (hashIdx < 0)
                {
                    logger?.Invoke("error", $"TemplateResolver: file query missing '#returnCol': {inner}");
                    return "[]";
                }

                var rest = body.Substring(hashIdx + 1);
                var filePath = body.Substring(0, hashIdx);
                // Normalized the same way as CSV headers, so "Return Col" finds the header
                // "return_col".
                var returnCol = rest.Trim().ToLower().Replace(" ", "_");

                // The first '?' splits path from query; any later '?' stays in the query text.
                var queryIdx = filePath.IndexOf('?');
                string basePath;
                string queryStr;
                if (queryIdx < 0)
                {
                    basePath = filePath;
                    queryStr = "";
                }
                else
                {
                    basePath = filePath.Substring(0, queryIdx);
                    queryStr = filePath.Substring(queryIdx + 1);
                }

                string absolutePath;
                // A drive-letter path such as C:\data\a.csv is kept; anything else is combined
                // with configDir, and Path.Combine returns the second part unchanged when it is
                // already rooted.
                if (basePath.Length >= 2 && char.IsLetter(basePath[0]) && basePath[1] == ':')
                {
                    absolutePath = basePath; // Windows absolute path
                }
                else
                {
                    absolutePath = Path.Combine(configDir ?? "", basePath);
                }
                // The full path turns forms like ./a.csv and a.csv into one cache key.
                absolutePath = Path.GetFullPath(absolutePath);

                var rows = LoadFileData(absolutePath, logger);
                // A missing or unreadable file yields an empty array; LoadFile has already logged
                // why.
                if (rows == null)
                    return "[]";

                // Build the list of AND-groups from the OR-grouped query
                var orGroups = new List<List<(string Tag, string Criteria)>>();
                // Example: "kind=a&zone=b|kind=c" gives two groups, [(kind,a),(zone,b)] and
                // [(kind,c)]; a row matches if it satisfies every clause of at least one group.
                if (!string.IsNullOrEmpty(queryStr))
                {
                    var justOrGroups = queryStr.Split('|');
                    foreach (var orGroup in justOrGroups)
                    {
                        var andClauses = new List<(string Tag, string Criteria)>();
                        var andParts = orGroup.Split('&');
                        foreach (var clause in andParts)
                        {
                            var eqIdx = clause.IndexOf('=');
                            // Clauses without '=' are dropped; a group left with no clauses is
                            // dropped too, so a query made only of such clauses matches every row.
                            if (eqIdx >= 0)
                            {
                                // Tag names are normalized to header form, but the criterion is
                                // only trimmed, so its case must match the ${...} tokens in the
                                // cells.
                                var tag = clause.Substring(0, eqIdx).Trim().ToLower().Replace(" ", "_");
                                var criteria = clause.Substring(eqIdx + 1).Trim();
                                andClauses.Add((Tag: tag, Criteria: criteria));
                            }
                        }
                        if (andClauses.Count > 0)
                            orGroups.Add(andClauses);
                    }
                }

                var results = new List<string>();
                foreach (var row in rows)
                {
                    // No groups means no filter; a row lacking a clause's column fails that
                    // clause.
                    bool matchesOrGroups = orGroups.Count == 0 || orGroups.Any(andClauses =>
                        andClauses.All(c => row.TryGetValue(c.Tag, out var cell) && TagMatchesCriteria(cell, c.Criteria)));

                    // Rows without the return column, or with an empty value there, add nothing.
                    if (matchesOrGroups && row.TryGetValue(returnCol, out var val) && !string.IsNullOrEmpty(val))
                    {
                        results.Add(val);
                    }
                }

                return JsonSerializer.Serialize(results);
            }
            catch (Exception ex)
            {
                logger?.Invoke("error", $"TemplateResolver: file query failed for '{inner}': {ex.Message}");
                return "[]";
            }
        }

        /// <summary>
        /// Loads the file once and caches the data.
        /// Sets up a file watcher to reload the file when it changes.
        /// </summary>
        private static List<Dictionary<string, string>>? LoadFileData(string absolutePath, Action<string, string>? logger)
        {
            // A cache hit returns the shared list itself; failed loads are never stored, so the
            // next query for that path retries the read.
            if (_fileDataCache.TryGetValue(absolutePath, out var cached))
                return cached;

            var loaded = LoadFile(absolutePath, logger);
            if (loaded == null)
                return null;

            // Stored before the watcher starts, so a reload fired right away replaces this entry
            // rather than being overwritten by it.
            _fileDataCache[absolutePath] = loaded;
            SetupFileWatcher(absolutePath, logger);
            return loaded;
        }

        /// <summary>
        /// Reads a CSV file and stores all rows with normalized keys.
        /// </summary>
        private static List<Dictionary<string, string>>? LoadFile(string absolutePath, Action<string, string>? logger)
        {
            // A missing file is logged and returns null without throwing.
            if (!File.Exists(absolutePath))
            {
                logger?.Invoke("error", $"TemplateResolver: CSV file not found: {absolutePath}");
                return null;
            }

            try
            {
                // FileShare.ReadWrite lets the read succeed while another process still has the
                // file open for writing, as can happen when a watcher fires during a save.
                using (var fs = new FileStream(absolutePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(fs, JsonFile.DetectEncoding(absolutePath)))
                {
                    // Header normalization matches returnCol and query tags; rows whose fields are
                    // all blank or a single NUL are skipped; missing fields and header mismatches
                    // do not throw.
                    var config = new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
                    {
                        PrepareHeaderForMatch = args => args.Header?.ToLower().Trim().Replace(" ", "_"),
                        ShouldSkipRecord = args => args.Row.Parser.Record.All(f => string.IsNullOrWhiteSpace(f) || f == "\0"),
                        TrimOptions = TrimOptions.Trim,
                        MissingFieldFound = null,
                        HeaderValidated = null,
                    };

                    var allRows = new List<Dictionary<string, string>>();

                    using (var csv = new CsvReader(reader, config))
                    {
                        // The first record that is not skipped is taken as the header row.
                        csv.Read();
                        csv.ReadHeader();
                        var headers = csv.HeaderRecord?.Select(h => h?.ToLower().Trim().Replace(" ", "_")).ToArray();
                        // A file with no header gives an empty list, which the caller caches like
                        // any other result.
                        if (headers == null) return allRows;

                        while (csv.Read())
                        {
                            var rowObj = new Dictionary<string, string>();
                            for (int i = 0; i < headers.Length; i++)
                            {
                                // Columns with an empty header are ignored; if two headers
                                // normalize to the same name, the later column's value wins.
                                if (!string.IsNullOrEmpty(headers[i]))
                                {
                                    rowObj[headers[i]] = csv.GetField(i) ?? "";
                                }
                            }
                            allRows.Add(rowObj);
                        }

                        logger?.Invoke("info", $"TemplateResolver: loaded CSV '{absolutePath}' ({allRows.Count} rows).");
                        return allRows;
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.Invoke("error", $"TemplateResolver: failed to load CSV '{absolutePath}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Sets up a FileSystemWatcher to reload the CSV when it changes.
        /// </summary>
        private static void SetupFileWatcher(string absolutePath, Action<string, string>? logger)
        {
            // The unlocked check is a fast path; it is repeated under the lock because another
            // thread may add the watcher in between.
            if (_fileWatchers.ContainsKey(absolutePath))
                return;

            lock (_fileWatchLock)
            {
                if (_fileWatchers.ContainsKey(absolutePath))
                    return;

                var dir = Path.GetDirectoryName(absolutePath);
                var fileName = Path.GetFileName(absolutePath);

                // Without an existing directory no watcher is created, and the cached data stays
                // until ClearCache.
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    return;

                try
                {
                    // Watches only this file name in its directory, for changes to content, size,
                    // creation time and name.
                    var watcher = new FileSystemWatcher(dir, fileName)
                    {
                        NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.CreationTime | NotifyFilters.FileName,
                    };

                    // Runs on a watcher thread; a failed reload leaves the previous cached rows in
                    // place, and each event raised by a save reloads the file again.
                    FileSystemEventHandler reload = (s, e) =>
                    {
                        // Add a small delay to ensure the file is fully written
                        Thread.Sleep(200);
                        var newData = LoadFile(absolutePath, logger);
                        if (newData != null)
                        {
                            _fileDataCache[absolutePath] = newData;
                            logger?.Invoke("info", $"TemplateResolver: reloaded CSV '{absolutePath}' after change.");
                        }
                    };
                    watcher.Changed += reload;
                    watcher.Created += reload;
                    // Renamed uses a different delegate type, so it is wrapped to call the same
                    // handler.
                    watcher.Renamed += (s, e) => reload(s, e);

                    watcher.EnableRaisingEvents = true;
                    // Recorded only after events are enabled; if setup throws, no entry is added
                    // and a later call for this path tries again.
                    _fileWatchers[absolutePath] = watcher;
                }
                catch (Exception ex)
                {
                    logger?.Invoke("warn", $"TemplateResolver: failed to set up file watcher for '{absolutePath}': {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Clears all cached data and stops all file watchers.
        /// </summary>
        public static void ClearCache()
        {
            // Data is cleared first so later queries reread files from disk; those reads install
            // fresh watchers because the watcher map is emptied as well. Dispose errors are
            // swallowed so every watcher is still disposed.
            _fileDataCache.Clear();
            lock (_fileWatchLock)
            {
                foreach (var watcher in _fileWatchers.Values)
                {
                    try { watcher.Dispose(); } catch { }
                }
                _fileWatchers.Clear();
            }
        }
    }
}
