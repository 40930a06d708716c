/*
 * Turns one task's JSON settings into runtime logger state: a store for log events, a store for
 * alarm events, an optional live store for curated logging, and a tag list extended with trigger
 * condition tags and with tags found in layout files. SetTrigger flattens the trigger, decides
 * between buffer mode and registered triggers, and collects "${name}" condition tags. Field
 * initializers run before the base constructor, so filter, conditionTags and flushSemaphore
 * already exist if the base calls the override. Without a source object, the stores, checkPublish
 * and closeList stay null.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TORDEVAN;
using Newtonsoft.Json.Linq;

namespace dxhislog
{
    public class LoggerConfigTask : HistorianConfigTask<LoggerConfigTask, LoggerConfigData, LoggerConfigDataCsv>
    {
        public int flushScheduled = 0;
        public string role { set; get; }
        public bool bufferMode { set; get; }
        public bool alarmMode { set; get; }
        public Store alarmStore { get; set; }
        public Store store { get; set; }
        /// <summary>
        /// Case-insensitive; the constructor replaces it with the parsed filter.
        /// </summary>
        public HashSet<string> filter { get; set; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// True when a filter token or a "${}" trigger condition is configured; the constructor
        /// then creates liveStore.
        /// </summary>
        public bool curatedMode => filterMode || hasConditions;
        public bool filterMode => filter.Count > 0;
        public bool hasConditions { get; set; }
        public HashSet<string> conditionTags { get; set; } = new HashSet<string>();
        public Store liveStore { get; set; }
        public ConcurrentDictionary<string, bool> checkPublish { get; set; }
        public bool tagReceived { get; set; }
        public bool alarmReceived { get; set; }
        public HashSet<string> alarmFirstWriteRoles { get; set; }
        public bool logFirstWrite { get; set; }
        public string alarmSectionClear { get; set; }
        public DateTime date { get; set; }
        public ConcurrentDictionary<string, ConcurrentQueue<string>> closeList { get; set; }
        /// <summary>
        /// Initial and maximum count of 1, so at most one caller holds it at a time.
        /// </summary>
        public SemaphoreSlim flushSemaphore { get; set; } = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Default constructor.
        /// </summary>
        public LoggerConfigTask() : base() { }

        /// <summary>
        /// Constructor to create an instance of LoggerConfigTask having a configuration loaded from a configuration JSON file.
        /// </summary>
        /// <param name="src">Configuration object loaded from a configuration JSON file.</param>
        /// <param name="srcPath">The source path where the configuration file is located (used for CSV file in ${}).</param>
        /// <param name="moduleId">Module Id.</param>
        /// <param name="msg">Status messages to return.</param>
        public LoggerConfigTask(LoggerConfigTaskJson src, string srcPath, string moduleId, ref List<StatusMessage> msg) : base(src, srcPath, moduleId, ref msg)
        {
            if (src != null)
            {
                alarmFirstWriteRoles = new HashSet<string>();
                logFirstWrite = true;
                this.alarmMode = src.mode.ToLower() == "alarm";
                this.role = src.role != null ? src.role : string.Empty;
                // Example: a null or "epoch" format gives true, while "ISO" gives false.
                bool epochTimes = string.IsNullOrEmpty(src.format) || !src.format.Equals("iso", StringComparison.OrdinalIgnoreCase);
                this.store = new Store(epochTimes, true, false) { DedupEvents = true };
                this.alarmStore = new Store(epochTimes, true, false)
                {
                    DedupEvents = true,
                    DedupKeySelector = (TagData d) =>
                    {
                        // Uses the first element of an array value, otherwise the value itself.
                        string val = (d.Value is JArray arr && arr.Count > 0) ? arr[0]?.ToString() : d.Value?.ToString();
                        DateTime ts = d.Timestamp;
                        // Converting to UTC gives the same key for the same instant whatever the
                        // DateTime kind.
                        ts = ts.ToUniversalTime();
                        // Whole milliseconds since DateTime.MinValue, not since the Unix epoch;
                        // ticks 10,000,005 give 1000, so alarm events with equal values inside one
                        // millisecond share a key.
                        long ms = ts.Ticks / TimeSpan.TicksPerMillisecond;
                        return ms + "|" + (val ?? "null");
                    }
                };
                filter = ParseFilter(src.filter);
                if (curatedMode)
                {
                    liveStore = new Store(epochTimes, false, true);
                    // Condition tags are added only when the tag list already has entries, and
                    // Contains keeps them from being added twice.
                    if (dataList.Any())
                    {
                        foreach (string t in conditionTags) { if (!dataList.Contains(t)) dataList.Add(t); }
                    }
                }
                checkPublish = new ConcurrentDictionary<string, bool>();
                closeList = new ConcurrentDictionary<string, ConcurrentQueue<string>>();
                // The blank entry at index 0 shifts every configured entry by one; its null
                // address keeps it out of the loop below.
                dataVal.Insert(0, new LoggerConfigData { enable = true });
                var gDataWithAddr = dataVal.Where(d => !string.IsNullOrWhiteSpace(d.address));
                foreach (LoggerConfigData d in gDataWithAddr)
                {
                    // Example: srcPath "/cfg/app.json" with address "layout/a.html" resolves to
                    // "/cfg/layout/a.html".
                    string fileName = Path.IsPathFullyQualified(d.address) ? d.address : Path.GetFullPath(d.address, Path.GetDirectoryName(srcPath));
                    foreach (string t in HtmlLayoutParser.ExtractTagNames(fileName).Where(t => !dataList.Contains(t)))
                    {
                        dataList.Add(t);
                    }
                }
            }
        }

        protected override void SetTrigger(dynamic trigger, ref List<StatusMessage> msg)
        {
            try
            {
                // Nested arrays are expanded into their strings, so [["a","b"],"c"] becomes a, b,
                // c; Register still receives the original trigger.
                List<string> triggerList = BuildTriggerElements((object)trigger)
                    .SelectMany(e => e is string s ? new[] { s } : ((IEnumerable<string>)e).ToArray())
                    .ToList();

                // An empty trigger, or any element trimming to "0", selects buffer mode; the
                // default task built in LoggerConfig uses ["0"].
                if (!triggerList.Any() || triggerList.Any(x => x.Trim().Equals("0")))
                {
                    bufferMode = true;
                }

                foreach (string t in triggerList)
                {
                    string trimmed = t.Trim();
                    // "${Tank1}" adds Tank1; "${}" adds no name but still sets hasConditions.
                    if (trimmed.StartsWith("${"))
                    {
                        // The first '}' ends the name, so "${a}}" yields "a".
                        int close = trimmed.IndexOf('}');
                        if (close > 2)
                        {
                            conditionTags.Add(trimmed.Substring(2, close - 2));
                        }
                        hasConditions = true;
                    }
                }

                if (hasConditions && bufferMode)
                {
                    msg.Add(new StatusMessage { Type = StatusType.Warning, Message = "Both buffer mode (trigger \"0\") and tag conditions were configured; conditions take precedence." });
                    bufferMode = false;
                }

                if (!bufferMode)
                {
                    // Triggers are registered only when not buffering, together with the fixed
                    // schedule expression below.
                    this.triggerObj.Register(trigger, 10);
                    this.triggerObj.Register("00 * * * * ?", 10);
                }
            }
            catch (Exception ex)
            {
                // Errors become status messages instead of exceptions, and flags set before the
                // failure keep their values.
                msg.Add(new StatusMessage { Type = StatusType.Error, Message = $"Failed to register trigger(s). {ex.Message}.\n{ex.StackTrace}" });
            }
        }

        private static List<object> BuildTriggerElements(dynamic trigger)
        {
            List<object> parsedTrigger = new List<object>();
            // A null trigger yields an empty list, which SetTrigger treats as buffer mode.
            if (trigger == null) return parsedTrigger;

            // A non-JToken value is converted first, so an integer such as 60000 becomes the
            // single string "60000".
            JToken jTok = trigger is JToken tok ? tok : JToken.FromObject(trigger);

            if (jTok.Type == JTokenType.Array)
            {
                // Elements within the array can be a combination of string and array.
                // If it's an array (like OR group within (( ))), keep it as a list.
                foreach (JToken item in (JArray)jTok)
                {
                    // Only one level of nesting is split; a deeper array inside a group becomes
                    // its JSON text.
                    if (item.Type == JTokenType.Array)
                    {
                        // Contains another array of strings then keep it as a list.
                        parsedTrigger.Add(((JArray)item).Select(x => x.ToString()).ToList());
                    }
                    else
                    {
                        // Contains a single string then add it as a single string.
                        parsedTrigger.Add(item.ToString());
                    }
                }
            }
            else
            {
                parsedTrigger.Add(jTok.ToString());
            }
            return parsedTrigger;
        }

        private static readonly string[] FilterTokens = { "bgn", "end", "min", "max" };

        private static HashSet<string> ParseFilter(IEnumerable<string> tokens)
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (tokens == null) return result;
            foreach (string raw in tokens)
            {
                string t = raw?.Trim().ToLowerInvariant();
                // Each token is trimmed and lowercased before the ordinal match, so " MIN " is
                // kept as "min", and the set drops duplicates.
                if (!string.IsNullOrEmpty(t) && ((ReadOnlySpan<string>)FilterTokens).Contains(t))
                {
                    result.Add(t);
                }
            }
            return result;
        }

        /// <summary>
        /// Create a new instance of LoggerConfigTask.
        /// </summary>
        /// <param name="src">Source object. Use an instance of LoggerConfigTaskJson loaded from the config file.</param>
        /// <param name="srcPath">The source path where the configuration file is located (used for CSV file in ${}).</param>
        /// <param name="moduleId">Module Id.</param>
        /// <param name="msg">Status messages list.</param>
        /// <returns>A new instance of LoggerConfigTask.</returns>
        public override LoggerConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<StatusMessage> msg) => new LoggerConfigTask(src, srcPath, moduleId, ref msg);

    }
}
