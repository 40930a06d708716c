/*
 * Extracts report layout items from HTML by scanning for data-rpt and data-igrx attributes with
 * regular expressions rather than parsing the markup. Each match becomes a ReportLayoutItem of
 * tag, scope and attribute, whose ToKey joins them into a lookup string. ExtractTagNames and
 * ExtractLogItems are filtered views over ParseFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace TORDEVAN
{
    // data-rpt / data-igrx parser for report layouts.
    public class ReportLayoutItem
    {
        public string Tag { get; set; }
        public string Scope { get; set; }  // rpt | log
        public string Attr { get; set; }   // log tag attribute; null for rpt default item

        public string ToKey()
        {
            return string.IsNullOrEmpty(Scope) || string.IsNullOrEmpty(Attr)
                ? Tag
                : Tag + "@" + Scope + "." + Attr;
        }
    }

    public static class HtmlLayoutParser
    {
        private static readonly Regex DataRptRegex = new Regex(
            @"data-rpt\s*=\s*['""]?\$\{([^@}]+)@([^.}]+)\.([^}]+)\}['""]?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// The value must sit in single quotes and contain none, so the JSON inside has to use
        /// double quotes.
        /// </summary>
        private static readonly Regex DataIgrxRegex = new Regex(
            @"data-igrx\s*=\s*'([^']*)'",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        private static readonly HashSet<string> AggregateAttrs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "avg", "max", "min", "sum", "sub", "dur"
        };

        public static List<ReportLayoutItem> ParseFile(string filePath)
        {
            // A missing file yields an empty list, not an exception.
            if (!File.Exists(filePath))
                return new List<ReportLayoutItem>();

            return Parse(File.ReadAllText(filePath));
        }

        public static List<ReportLayoutItem> Parse(string html)
        {
            var items = new List<ReportLayoutItem>();

            foreach (Match m in DataRptRegex.Matches(html))
            {
                items.Add(new ReportLayoutItem
                {
                    Tag = m.Groups[1].Value.Trim(),
                    Scope = m.Groups[2].Value.Trim().ToLower(),
                    Attr = m.Groups[3].Value.Trim().ToLower()
                });
            }

            foreach (Match m in DataIgrxRegex.Matches(html))
            {
                try
                {
                    var json = JObject.Parse(m.Groups[1].Value);
                    var tag = json["tag"]?.ToString();
                    // If attr or opt is an object or array, ToObject<string> throws and the catch
                    // below drops the whole item.
                    var attr = json["attr"]?.ToObject<string>()?.ToLower();
                    var opt = json["opt"]?.ToObject<string>()?.ToLower();

                    // Items without a tag are dropped.
                    if (string.IsNullOrEmpty(tag))
                        continue;

                    string scope;
                    string itemAttr;

                    //   attr=="log"              → CTL@log.opt
                    //   attr=="get"              → CTL@rpt (attr ignored)
                    //   attr in AggregateAttrs   → CTL@rpt.attr
                    //   other attr               → CTL@log.attr
                    if (attr == "log")
                    {
                        scope = "log";
                        // opt may be null, in which case ToKey returns only the tag.
                        itemAttr = opt;
                    }
                    else if (attr == "get")
                    {
                        scope = "rpt";
                        itemAttr = null;
                    }
                    else if (AggregateAttrs.Contains(attr))
                    {
                        scope = "rpt";
                        itemAttr = attr;
                    }
                    else
                    {
                        // e.g. "mocon" or missing attr → treat as log extraction
                        scope = "log";
                        itemAttr = attr;
                    }

                    items.Add(new ReportLayoutItem
                    {
                        Tag = tag,
                        Scope = scope,
                        Attr = itemAttr
                    });
                }
                catch
                {
                    // malformed data-igrx JSON is skipped
                }
            }

            return items;
        }

        public static List<string> ExtractTagNames(string filePath)
        {
            // Distinct is case-insensitive and keeps the first spelling met, so "p1" and "P1"
            // collapse to whichever comes earlier in ParseFile's order.
            return ParseFile(filePath)
                .Select(i => i.Tag)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        public static List<ReportLayoutItem> ExtractLogItems(string filePath)
        {
            // Scope is compared ordinally with "log". data-rpt scopes are already lower-cased and
            // data-igrx sets the literal, so items from both sources qualify.
            return ParseFile(filePath)
                .Where(i => i.Scope == "log")
                .ToList();
        }
    }
}
