using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace TORDEVAN
{
    /// <summary>
    /// A single data reference parsed from an .html layout file.
    /// </summary>
    public class ReportLayoutItem
    {
        /// <summary>
        /// Tag name parsed from the reference.
        /// </summary>
        public string Tag { get; set; }

        /// <summary>
        /// Scope discovered during the parse, e.g. "rpt" or "log".
        /// </summary>
        public string Scope { get; set; }

        /// <summary>
        /// Scope-specific attribute, e.g. an aggregation op (avg, max, min, sum, sub, dur) or null
        /// when no attribute was supplied.
        /// </summary>
        public string Attr { get; set; }

        /// <summary>
        /// Identity key: the tag alone when Scope or Attr is empty, otherwise Tag@Scope.Attr.
        /// </summary>
        /// <returns>Identity key.</returns>
        public string ToKey()
        {
            if (string.IsNullOrEmpty(Scope) || string.IsNullOrEmpty(Attr))
                return Tag;
            return $"{Tag}@{Scope}.{Attr}";
        }
    }

    /// <summary>
    /// Parser for .html layout files that extracts tag references from data-rpt and data-igrx attributes.
    /// </summary>
    public static class HtmlLayoutParser
    {
        /// <summary>
        /// Only single-quoted values match, since the JSON inside uses double quotes; the capture
        /// ends at the first apostrophe, so JSON containing one is cut short and fails to parse.
        /// </summary>
        private static readonly Regex _dataIgrxRegex = new Regex(
            @"data-igrx\s*=\s*'([^']*)'",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Tag-shortcut form: data-rpt="${TagName@scope.attr}". Captures tag, scope and attr.
        private static readonly Regex _tagShortcutRegex = new Regex(
            @"data-rpt\s*=\s*['""]?\$\{([^@}]+)@([^.}]+)\.([^}]+)\}['""]?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // Aggregation op names that keep rpt scope; any other attribute is routed to log scope.
        private static readonly HashSet<string> _aggOpAttrs = new HashSet<string>(
            StringComparer.OrdinalIgnoreCase)
        {
            "avg", "max", "min", "sum", "sub", "dur"
        };

        /// <summary>
        /// Parses a .html file and extracts all unique tag names.
        /// </summary>
        /// <param name="filePath">Path to the .html file.</param>
        /// <returns>Unique list of tag names found (order-preserved, case-insensitive dedup).</returns>
        public static List<string> ExtractTagNames(string filePath)
            => ParseFile(filePath).Select(i => i.Tag).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        /// <summary>
        /// Parses a .html file and returns every recognised reference.
        /// </summary>
        /// <param name="filePath">Path to the .html file.</param>
        /// <returns>Parsed reference list. Empty if the file is missing or contains no recognised forms.</returns>
        public static List<ReportLayoutItem> ParseFile(string filePath)
        {
            // A missing file yields an empty list instead of an exception; read errors on an
            // existing file still propagate.
            if (!File.Exists(filePath))
                return new List<ReportLayoutItem>();

            return Parse(File.ReadAllText(filePath));
        }

        /// <summary>
        /// Parses html content and returns every recognised reference, each tagged with its scope and
        /// optional attribute. Recognises:
        /// <list type="bullet">
        /// <item>data-rpt="${TagName@scope.attr}" tag-shortcut form</item>
        /// <item>data-igrx='{...}' JSON wrapper with tag, attr and opt fields</item>
        /// </list>
        /// For the JSON wrapper, attr "log" selects log scope with opt as attribute, attr "get" selects
        /// rpt scope without attribute, an aggregation op selects rpt scope, anything else log scope.
        /// </summary>
        /// <param name="htmlContent">Html content to parse.</param>
        /// <returns>Parsed reference list.</returns>
        public static List<ReportLayoutItem> Parse(string htmlContent)
        {
            // All shortcut matches come before all JSON-wrapper matches, whatever their order in
            // the file, and ExtractTagNames keeps this first-seen order.
            var items = new List<ReportLayoutItem>();

            // Tag-shortcut form: scope and attribute are taken from the literal in the source.
            foreach (Match match in _tagShortcutRegex.Matches(htmlContent))
            {
                items.Add(new ReportLayoutItem
                {
                    Tag = match.Groups[1].Value.Trim(),
                    Scope = match.Groups[2].Value.Trim().ToLower(),
                    Attr = match.Groups[3].Value.Trim().ToLower()
                });
            }

            // JSON wrapper form: data-igrx='<json>'
            foreach (Match match in _dataIgrxRegex.Matches(htmlContent))
            {
                try
                {
                    // Each wrapper is parsed on its own; a malformed one is skipped by the catch
                    // without affecting the others.
                    var obj = JObject.Parse(match.Groups[1].Value);
                    // A missing key leaves tag, attr or opt null; tag accepts any token through
                    // ToString, while attr and opt go through ToObject<string>.
                    var tag = obj["tag"]?.ToString();
                    var explicitAttr = obj["attr"]?.ToObject<string>()?.ToLower();
                    var opsAttr = obj["opt"]?.ToObject<string>()?.ToLower();

                    if (string.IsNullOrEmpty(tag))
                        continue;

                    string scope;
                    string attrToStore;

                    if (explicitAttr == "log")
                    {
                        // Explicit log scope; the opt value is stored as attribute.
                        scope = "log";
                        // opt may be absent, which leaves Attr null.
                        attrToStore = opsAttr;
                    }
                    else if (explicitAttr == "get")
                    {
                        // Explicit rpt scope without attribute.
                        scope = "rpt";
                        attrToStore = null;
                    }
                    else if (_aggOpAttrs.Contains(explicitAttr))
                    {
                        // Bare aggregation op in attr position.
                        scope = "rpt";
                        attrToStore = explicitAttr;
                    }
                    else
                    {
                        // Anything not an aggregation op is a log attr.
                        scope = "log";
                        // This branch is also reached when attr is missing, since the set reports
                        // null as absent; the item gets log scope with a null Attr, and ToKey
                        // returns the bare tag.
                        attrToStore = explicitAttr;
                    }

                    items.Add(new ReportLayoutItem { Tag = tag, Scope = scope, Attr = attrToStore });
                }
                catch
                {
                    // Not valid JSON; ignore.
                }
            }

            // Duplicates are kept; callers deduplicate when they need to.
            return items;
        }

        /// <summary>
        /// Parses a .html file and extracts only log-scope references.
        /// </summary>
        /// <param name="filePath">Path to the .html file.</param>
        /// <returns>Log-scope references; empty if none found.</returns>
        public static List<ReportLayoutItem> ExtractLogItems(string filePath)
            => ParseFile(filePath).Where(r => r.Scope == "log").ToList();
    }
}
