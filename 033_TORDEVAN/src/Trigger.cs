/*
 * Turns trigger definitions into rules that decide when a single callback fires. Register sorts
 * each token into one of several kinds: a tag-value watch, a compound AND group, a cron
 * expression, a fixed millisecond interval, or a daisy-chain slot. Subscribe then tells a Tags
 * source which tag names to report. OnData queues incoming readings and signals a worker that
 * Monitor starts; the worker runs EvaluateTag on each reading and calls the callback with the
 * names of the tags that matched. Monitor also starts the cron jobs, interval loops and shared
 * daisy-chain loops, and Unregister removes this instance's chain slots and cron jobs.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using CsvHelper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Quartz;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Concurrent;
using System.Collections;
using Quartz.Impl;

namespace TORDEVAN
{
    /// <summary>
    /// One instance holds one trigger definition, and it must be used in order: Register first,
    /// then Subscribe, then Monitor. Subscribe reads the tag lists that Register fills, and Monitor
    /// reads the cron, interval and chain sets that Register fills.
    /// </summary>
    public class Trigger
    {
        /// <summary>
        /// This is the default Quartz scheduler from the shared static factory, so every instance
        /// in the process gets the same scheduler.
        /// </summary>
        private IScheduler scheduler;

        /// <summary>
        /// The count starts at 0, so the Monitor worker waits until OnData releases it after
        /// queuing at least one reading.
        /// </summary>
        private readonly SemaphoreSlim _tagDataSignal;
        /// <summary>
        /// OnData adds readings to this queue, and the Monitor worker takes them off and evaluates
        /// them in arrival order.
        /// </summary>
        private ConcurrentQueue<TagData> taglist = new();
        /// <summary>
        /// Guards cronExp and cronJobs while the background scheduling task changes them.
        /// </summary>
        private readonly object bufferLock = new object();
        /// <summary>
        /// This map is static and shared by every Trigger, keyed by the full daisy-chain token.
        /// Instances that register the same token share one TriggerMonitor, so their callbacks take
        /// turns on a single loop.
        /// </summary>
        public static ConcurrentDictionary<string, TriggerMonitor> DaisyChainGroup { get; private set; } = new();
        /// <summary>
        /// Blocks on the scheduler factory, so constructing a Trigger also creates or fetches the
        /// shared Quartz scheduler.
        /// </summary>
        public Trigger()
        {
            scheduler = factory.GetScheduler().Result;
            ON_TIMESTAMP_UPDATE = new List<string>();
            ON_TAG_VALUE_CHANGES_ANY = new List<string>();
            ON_TAG_VALUE_CHANGES_SPECIFIED = new List<string>();
            ON_TAG_VALUE_CHANGES_PERCENTILE = new List<string>();
            ON_TAG_VALUE_EQUAL = new Dictionary<string, HashSet<double>>();
            tagnames = new List<string>();
            cronExp = new List<string>();
            FIXED_TIME_INTERVAL = new List<int>();
            DaisyChain_Interval = new HashSet<string>();
            VALUE_GROUP = new Dictionary<string, double>();
            PERCENTILE_GROUP = new Dictionary<string, double>();
            LAST_TRIGGERED_VALUE = new Dictionary<string, double>();
            LAST_TRIGGERED_PERCENTILE = new Dictionary<string, double>();
            COMPARE_GROUPS = new List<List<Comparison>>();
            COMPARE_TAG_INDEX = new Dictionary<string, List<List<Comparison>>>();
            LAST_VALUE = new ConcurrentDictionary<string, object?>();
            _tagDataSignal = new SemaphoreSlim(0);
        }

        /// <summary>
        /// Becomes true once any token is accepted. A blank token, or one that parses as an integer
        /// of 0 or less, leaves it false.
        /// </summary>
        public bool configured { get; private set; } = false;
        /// <summary>
        /// Set for any token that starts with '$'. While it is false, OnData drops every reading.
        /// </summary>
        private bool tagMonitor { get; set; } = false;
        /// <summary>
        /// Holds interval periods in milliseconds with no duplicates, already raised to the
        /// registration minimum.
        /// </summary>
        public List<int> FIXED_TIME_INTERVAL { get; }
        /// <summary>
        /// Holds this instance's daisy-chain keys, so Monitor and Unregister touch only their own
        /// entries in the shared DaisyChainGroup.
        /// </summary>
        public HashSet<string> DaisyChain_Interval { get; }
        /// <summary>
        /// Accepts a single token or a nested array. The minimum argument is the lowest allowed
        /// fixed interval in milliseconds, and a value of 0 or less turns that floor off. Calling
        /// it more than once adds to the existing rules, because nothing is cleared.
        /// </summary>
        public void Register(object trigger, int minimum = 10)
        {
            if (trigger == null)
                return;

            // An array of strings within a string represents OR — register each independently.
            // An array of arrays represents a compound (AND) trigger group.
            if (IsArray(trigger))
            {
                // Example: [["${A} >50","${B} >50"], "${C}+-", "5000"] gives one AND group plus a
                // value-change trigger and a 5000 ms interval.
                foreach (var item in AsItems(trigger))
                {
                    // Items in the inner array that do not parse as comparisons are dropped
                    // without notice, so the group keeps only the terms that did parse.
                    if (IsArray(item))
                    {
                        // compound group: ["${A} >50", "${B} >50"]
                        var group = new List<Comparison>();
                        foreach (var sub in AsItems(item))
                            if (TryParseComparison(sub?.ToString(), out var cmp))
                                group.Add(cmp!);
                        // An empty group is never stored. Otherwise EvaluateGroup would find no
                        // terms to check and return true on every reading.
                        if (group.Any())
                        {
                            configured = true;
                            tagMonitor = true;
                            COMPARE_GROUPS.Add(group);
                        }
                    }
                    else
                    {
                        ClassifyToken(item?.ToString(), minimum);
                    }
                }
            }
            else
            {
                // A single string, or any other non-array object, is classified through its
                // ToString form.
                ClassifyToken(trigger.ToString(), minimum);
            }
            // The reverse index is rebuilt after every registration so that EvaluateTag and
            // Subscribe see every group added so far.
            BuildCompareIndex();
        }

        // Detects a JSON array value
        private static bool IsArray(object? o)
        {
            // Strings are IEnumerable of char, so they are excluded here to keep a token from
            // being split into its characters.
            if (o is null || o is string) return false;
            if (o is JToken jt) return jt.Type == JTokenType.Array;
            // Any other enumerable, such as a List or an array, counts as an array of tokens.
            return o is System.Collections.IEnumerable;
        }

        private static IEnumerable<object?> AsItems(object o)
        {
            // JArray items stay JTokens, and their ToString output is what the callers parse.
            if (o is JArray ja) return ja.Cast<object?>();
            return ((System.Collections.IEnumerable)o).Cast<object?>();
        }

        // Coerce a comparison right-hand value: numeric where possible, otherwise string
        private static object? ParseValue(string? s)
        {
            // Returning null makes both callers reject a comparison that has no right-hand value.
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            // The number is parsed with the invariant culture, so "12.5" means twelve and a half
            // whatever the machine's locale. Text that is not a number, such as "ON", is kept as a
            // trimmed string.
            if (double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var d)) return d;
            return s;
        }

        // Parse "${Tag} <op> <value>" into a Comparison. Returns false for non-comparison tokens.
        // Supported: > >= < <= = != against a static number or string.
        private static bool TryParseComparison(string? token, out Comparison? c)
        {
            // The lazy (.+?) captures the tag name up to the first '}'. Whatever follows it, for
            // example " >= 50", becomes the right-hand side.
            c = null;
            if (string.IsNullOrWhiteSpace(token)) return false;
            var m = System.Text.RegularExpressions.Regex.Match(token.Trim(), @"^\$\{(.+?)\}(.*)$");
            if (!m.Success) return false;
            var rhs = m.Groups[2].Value.Trim();
            // Example: "${T}+- 5" returns false here, so ClassifyToken handles it as a change
            // threshold instead.
            if (rhs.StartsWith("+-")) return false;            // delta/volatility tokens are value-change triggers, not comparisons
            // The two-character operators are tested first. Otherwise ">=" would match ">" and
            // leave "=50" as the value.
            foreach (var op in new[] { "!=", ">=", "<=", "=", ">", "<" })
            {
                if (rhs.StartsWith(op))
                {
                    var v = ParseValue(rhs.Substring(op.Length));
                    if (v == null) return false;
                    c = new Comparison { Tag = m.Groups[1].Value, Op = op, Value = v };
                    return true;
                }
            }
            return false;
        }

        // Rebuild reverse lookup tag → groups that reference it
        private void BuildCompareIndex()
        {
            // A new dictionary is built each time, so a group that has been removed or changed
            // leaves no stale entries. A group that names the same tag twice is listed only once
            // under that tag, because the names pass through Distinct.
            COMPARE_TAG_INDEX = new Dictionary<string, List<List<Comparison>>>();
            foreach (var group in COMPARE_GROUPS)
                foreach (var tag in group.Select(c => c.Tag).Distinct())
                {
                    if (!COMPARE_TAG_INDEX.TryGetValue(tag, out var gs)) COMPARE_TAG_INDEX[tag] = gs = new List<List<Comparison>>();
                    gs.Add(group);
                }
        }

        /// <summary>
        /// Each inner list is one AND group. Groups in the list are combined as OR, since any group
        /// that passes fires the trigger.
        /// </summary>
        private List<List<Comparison>> COMPARE_GROUPS = new();
        /// <summary>
        /// Maps each tag name to the groups that mention it, so a reading re-checks only the groups
        /// it can change.
        /// </summary>
        private Dictionary<string, List<List<Comparison>>> COMPARE_TAG_INDEX = new();
        /// <summary>
        /// Holds the latest raw value of every tag used in a compound group. EvaluateGroup tests
        /// each comparison against these cached values.
        /// </summary>
        private ConcurrentDictionary<string, object?> LAST_VALUE = new();

        /// <summary>
        /// Each string is placed in exactly one category. Tokens starting with '$' are tag rules;
        /// otherwise the token is tried as cron, then as an integer interval, then as a dotted
        /// daisy-chain key.
        /// </summary>
        private void ClassifyToken(string? trigger, int minimum)
        {
            if (string.IsNullOrWhiteSpace(trigger)) return;
            trigger = trigger.Trim();
            // Integers of 0 or less turn the trigger off and leave configured false. Positive
            // integers are handled further down.
            if (int.TryParse(trigger, out var v) && v <= 0) return;
            configured = true;
            if (trigger.StartsWith('$'))
            {
                tagMonitor = true;
                // ${tagname}+- [value[%]] — value-change triggers
                if (trigger.Contains("+-"))
                {
                    if (trigger.EndsWith("+-"))
                    {
                        var regex = RegexForTagName(trigger);
                        ON_TAG_VALUE_CHANGES_ANY.Add(regex);
                        tagnames.Add(regex);
                        return;
                    }
                    else
                    {
                        // The tag name goes into tagnames even if the threshold below fails to
                        // parse, but in that case no change rule is added.
                        var regex = RegexForTagName(trigger);
                        tagnames.Add(regex);
                        if (trigger.Contains("%"))
                        {
                            var x = trigger;
                            // Removing the tag name, spaces, braces, "$", "+-" and "%" leaves only
                            // the number. For example, "${Temp} +- 5%" becomes "5".
                            foreach (var rm in new[] { regex, " ", "$", "{", "}", "+-", "%" })
                                if (x.Contains(rm))
                                    x = x.Replace(rm, "");
                            // Only the first percentage registered for a tag is kept. A later
                            // token for the same tag is ignored without notice.
                            if (double.TryParse(x, out var pd) && !PERCENTILE_GROUP.ContainsKey(regex))
                            {
                                PERCENTILE_GROUP.Add(regex, pd);
                                ON_TAG_VALUE_CHANGES_PERCENTILE.Add(regex);
                                return;
                            }

                        }
                        else
                        {
                            var x = trigger;
                            foreach (var rm in new[] { regex, " ", "$", "{", "}", "+-" })
                                if (x.Contains(rm))
                                    x = x.Replace(rm, "");
                            // Example: "${Flow} +- 2.5" becomes VALUE_GROUP["Flow"] = 2.5. As with
                            // percentages, the first threshold registered for a tag wins.
                            if (double.TryParse(x, out var d))
                            {
                                if (!VALUE_GROUP.ContainsKey(regex))
                                {
                                    VALUE_GROUP.Add(regex, d);
                                    ON_TAG_VALUE_CHANGES_SPECIFIED.Add(regex);
                                }
                            }
                            return;
                        }
                    }
                    return;
                }

                // Single ${Tag} + optional comparison expression
                var name = RegexForTagName(trigger);
                // The expression is read from the first '}'. For example, "${Level} >= 80" gives
                // ">= 80".
                var close = trigger.IndexOf('}');
                var expr = close >= 0 ? trigger.Substring(close + 1).Trim() : "";

                // Bare ${Tag} with no comparison = timestamp-update trigger
                if (expr.Length == 0)
                {
                    ON_TIMESTAMP_UPDATE.Add(name);
                    tagnames.Add(name);
                    return;
                }

                // Comparison term builds a single-term group
                foreach (var op in new[] { "!=", ">=", "<=", ">", "<" })
                {
                    // The '=' operator is left out of this list on purpose. A plain equality is
                    // handled below as an exact numeric match instead of a single-term compound
                    // group.
                    if (expr.StartsWith(op))
                    {
                        var cmpVal = ParseValue(expr.Substring(op.Length));
                        if (cmpVal != null)
                        {
                            // A single comparison becomes a one-term AND group. It takes effect
                            // only when the next BuildCompareIndex call, at the end of Register,
                            // indexes it.
                            COMPARE_GROUPS.Add(new List<Comparison> { new Comparison { Tag = name, Op = op, Value = cmpVal } });
                            tagnames.Add(name);
                        }
                        return;
                    }
                }
                // Equality only works with numbers. For example, "${Mode} = 3" adds 3 to Mode's
                // set, and several such tokens collect several values that any reading may match.
                // A value that is not numeric is ignored.
                if (expr.StartsWith("="))
                {
                    if (double.TryParse(expr.Substring(1).Trim(), System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var eq))
                    {
                        if (!ON_TAG_VALUE_EQUAL.TryGetValue(name, out var set)) ON_TAG_VALUE_EQUAL[name] = set = new HashSet<double>();
                        set.Add(eq);
                    }
                    return;
                }
                // ${Tag} with expression but no operator (e.g. "~") = no trigger
            }
            else
            {
                // Valid Quartz cron strings are stored once each. They are only scheduled when
                // Monitor runs.
                if (CronExpression.IsValidExpression(trigger))
                {
                    if (!cronExp.Contains(trigger))
                        cronExp.Add(trigger);
                    return;
                }
                else if (int.TryParse(trigger, out var i))
                {
                    // Example: with minimum 10, a token of "5" is stored as 10. With minimum 0,
                    // "5" stays 5.
                    if (minimum > 0 && i < minimum)
                        i = minimum;

                    if (i > 0 && !FIXED_TIME_INTERVAL.Contains(i))
                        FIXED_TIME_INTERVAL.Add(i);

                    return;
                }
                else if (trigger.Contains('.'))
                {
                    // The token needs exactly two parts, and the first must be a positive integer.
                    // For example, "5000.pumps" gives a 5000 ms chain named by the whole string.
                    var idx = trigger.Split('.');
                    if (idx.Length == 2)
                    {
                        if (int.TryParse(idx[0], out var interval) &&
                            interval > 0)
                        {
                            if (!DaisyChain_Interval.Contains(trigger))
                                DaisyChain_Interval.Add(trigger);

                            // The first instance to register a key creates the shared entry. Later
                            // instances with the same key reuse it, so they share its interval and
                            // its loop.
                            if (!DaisyChainGroup.ContainsKey(trigger))
                            {
                                DaisyChainGroup.TryAdd(trigger, new TriggerMonitor
                                {
                                    interval = interval,
                                    callbacks = new(),
                                    asyncCallbacks = new()
                                });
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends each non-empty name list to the tag source along with the kind of event it needs.
        /// Only bare ${Tag} rules ask for timestamp updates; every other rule asks for value
        /// changes.
        /// </summary>
        public void Subscribe(Tags tag)
        {
            if (ON_TAG_VALUE_CHANGES_ANY.Any())
            {
                tag.Register(ON_TAG_VALUE_CHANGES_ANY, OnChangeEnum.Value);
            }
            if (ON_TIMESTAMP_UPDATE.Any())
            {
                tag.Register(ON_TIMESTAMP_UPDATE, OnChangeEnum.Timestamp);
            }
            if (ON_TAG_VALUE_CHANGES_SPECIFIED.Any())
            {
                tag.Register(ON_TAG_VALUE_CHANGES_SPECIFIED, OnChangeEnum.Value);
            }
            if (ON_TAG_VALUE_CHANGES_PERCENTILE.Any())
            {
                tag.Register(ON_TAG_VALUE_CHANGES_PERCENTILE, OnChangeEnum.Value);
            }
            // Compound groups are subscribed by the tag names in the index. Because of this,
            // Register must have built the index before this call.
            if (COMPARE_TAG_INDEX.Any())
            {
                tag.Register(COMPARE_TAG_INDEX.Keys.ToList(), OnChangeEnum.Value);
            }
            if (ON_TAG_VALUE_EQUAL.Any())
            {
                tag.Register(ON_TAG_VALUE_EQUAL.Keys.ToList(), OnChangeEnum.Value);
            }
        }

        /// <summary>
        /// Check tag match and all conditions
        /// </summary>
        private bool EvaluateTag(TagData x, List<string?> triggerTag)
        {
            bool isTriggered = false;
            // An equality match returns early and skips the change-threshold checks. For example,
            // a reading Mode=3 with "=3" registered fires here even if a +- rule also exists for
            // Mode.
            if (CheckTagMatch(ON_TAG_VALUE_EQUAL.Keys.ToList(), x.Name, out var key))
            {
                if (double.TryParse(x.Value?.ToString(), out var d))
                    if (ON_TAG_VALUE_EQUAL[key!].Contains(d))
                    {
                        isTriggered = true;
                        triggerTag.Add(x.Name);
                        goto end;
                    };
            }

            // The checks form an else-if chain, so a reading uses only the first kind of rule that
            // matches its name. Timestamp and any-change rules come first and have no threshold.
            if (CheckTagMatch(ON_TIMESTAMP_UPDATE, x.Name, out _) || CheckTagMatch(ON_TAG_VALUE_CHANGES_ANY, x.Name, out _))
            {
                isTriggered = true;
                triggerTag.Add(x.Name);
            }
            else if (CheckTagMatch(ON_TAG_VALUE_CHANGES_SPECIFIED, x.Name, out var vkey))
            {
                // The first numeric reading for a tag only sets the baseline and does not fire.
                if (!LAST_TRIGGERED_VALUE.ContainsKey(x.Name))
                {
                    if (double.TryParse(x.Value?.ToString(), out var d))
                        LAST_TRIGGERED_VALUE.Add(x.Name, d);
                }
                else
                {
                    // The change is measured against the value at the last firing, not the
                    // previous reading. Example: with a threshold of 2 and a baseline of 10, the
                    // readings 11 then 12 fire on 12 and the baseline moves to 12.
                    if (double.TryParse(x.Value?.ToString(), out var d) &&
                        LAST_TRIGGERED_VALUE.TryGetValue(x.Name, out var lastValue) &&
                        VALUE_GROUP.TryGetValue(vkey, out var lastNumber))
                        if (Math.Abs(d - lastValue) >= lastNumber)
                        {
                            isTriggered = true;
                            triggerTag.Add(x.Name);
                            LAST_TRIGGERED_VALUE[x.Name] = d;
                        }
                }
            }
            else if (CheckTagMatch(ON_TAG_VALUE_CHANGES_PERCENTILE, x.Name, out var pkey))
            {
                // The percentage rule also fires nothing on its first numeric reading, which only
                // sets the baseline.
                if (!LAST_TRIGGERED_PERCENTILE.ContainsKey(x.Name))
                {
                    if (double.TryParse(x.Value?.ToString(), out var d))
                        LAST_TRIGGERED_PERCENTILE.Add(x.Name, d);
                }
                else
                {
                    // The threshold is |last| × percent / 100. Example: with 5% and a baseline of
                    // 200 the threshold is 10, so 205 does not fire and 211 does. With a baseline
                    // of 0 the threshold is 0, and any numeric reading fires.
                    if (double.TryParse(x.Value?.ToString(), out var d) &&
                        LAST_TRIGGERED_PERCENTILE.TryGetValue(x.Name, out var lastValue) &&
                        PERCENTILE_GROUP.TryGetValue(pkey, out var lastNumber))
                        if (Math.Abs(d - lastValue) >= Math.Abs(lastValue) * (lastNumber / 100))
                        {
                            isTriggered = true;
                            triggerTag.Add(x.Name);
                            LAST_TRIGGERED_PERCENTILE[x.Name] = d;
                        }
                }
            }
        // Compound groups are checked for every reading, whatever happened above. This includes
        // readings that fired a simple rule or jumped here from an equality match.
        end:
            // compound triggers: cache latest values, then test any group that references this tag
            if (COMPARE_TAG_INDEX.TryGetValue(x.Name, out var groups))
            {
                // The value is cached before the groups are tested, so the reading that completes
                // a group is counted in its own check.
                LAST_VALUE[x.Name] = x.Value;
                // Example: with the group [A>50, B>50], the reading A=60 fails while B is still
                // unseen. A later B=70 passes, adding B to the fired tags.
                foreach (var group in groups)
                    if (EvaluateGroup(group))
                    {
                        isTriggered = true;
                        if (!triggerTag.Contains(x.Name)) triggerTag.Add(x.Name);
                    }
            }
            return isTriggered;
        }

        // AND semantics (OR across triggers is handled by array registration)
        private bool EvaluateGroup(List<Comparison> group)
        {
            // Every term must pass, using the latest cached value for each tag.
            foreach (var c in group)
            {
                // A tag that has not reported yet makes the whole group false.
                if (!LAST_VALUE.TryGetValue(c.Tag, out var lv)) return false;
                // Comparing the cached value with the stored number or string, under the term's
                // operator, is left to ParseAPI.ToExpression.
                if (!ParseAPI.ToExpression(c.Op, lv, c.Value)) return false;
            }
            return true;
        }


        /// <summary>
        /// Returns the first pattern in list order that matches, which callers use as the
        /// dictionary key. When nothing matches, the out value is an empty string.
        /// </summary>
        public bool CheckTagMatch(List<string> list, string tagname, out string match)
        {
            bool result = false;
            match = "";
            foreach (var test in list)
            {
                // The pattern is escaped, and then each "*" is turned back into "(.*)". This lets
                // "Pump*" match "Pump1" and a lone "*" match any name, while other regex
                // characters in the pattern are taken literally.
                if (System.Text.RegularExpressions.Regex.IsMatch(tagname, @"^" + System.Text.RegularExpressions.Regex.Escape(test).Replace(@"\*", "(.*)") + "$"))
                {
                    match = test;
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// This is the producer side: it queues the readings and wakes the Monitor worker once per
        /// batch that queued anything.
        /// </summary>
        public void OnData(List<TagData> data)
        {
            // Triggers that have only cron, interval or chain rules ignore tag data completely.
            if (!tagMonitor)
                return;
            bool flag = false;
            foreach (var tag in data)
            {
                // These three names hold a JSON object that maps each tag to a list of [time,
                // value] pairs. Each pair becomes its own reading.
                if ((tag.Name.Equals("onchange") || tag.Name.Equals("onalm") || tag.Name.Equals("oninit")))
                {
                    // onAlm example => "onalm": { "tag1": [[date1, alarminfo1],[date2, alarminfo2]], "tag2": [[date1, alarminfo1],[date2, alarminfo2]] }
                    var arr = JsonFile.DeserializeObject<Dictionary<string, List<List<object>>>>(tag.Value.ToString());
                    foreach (var x in arr!)
                    {
                        foreach (var f in x.Value)
                        {
                            try
                            {
                                DateTime dateTime;
                                // The timestamp may be a DateTime, a number or a string. Any pair
                                // that throws during conversion or indexing is skipped, and the
                                // rest of the batch goes on.
                                if (f[0] is DateTime date)
                                    dateTime = date;
                                else if (f[0] is long unix)
                                    dateTime = DateTimeOffset.FromUnixTimeMilliseconds(unix).UtcDateTime;
                                else if (f[0] is int unixSec)
                                    dateTime = DateTimeOffset.FromUnixTimeMilliseconds(unixSec).UtcDateTime;
                                else
                                    dateTime = Convert.ToDateTime(f[0]);
                                taglist.Enqueue(new TagData(x.Key, dateTime, f[1]));
                                flag = true;
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                else
                {
                    taglist.Enqueue(tag);
                    flag = true;
                }
            }
            // A single release covers the whole batch, because the worker empties the queue each
            // time it wakes.
            if (flag)
                _tagDataSignal.Release();
        }

        // only this trigger's daisy chains and cron jobs: the chain map and the default scheduler are shared
        public async void Unregister()
        {
            // The keys are removed from the shared map. Any other Trigger that registered the same
            // key also loses that entry.
            foreach (var daisyChain in DaisyChain_Interval)
                DaisyChainGroup.TryRemove(daisyChain, out _);
            // Only jobs that a Monitor call has already scheduled are deleted. The shared
            // scheduler itself is left running.
            if (cron)
                await scheduler.DeleteJobs(cronJobs);
        }

        // extract Tag Name from ${Tag Name}, or * when there is none
        private static string RegexForTagName(string str)
        {
            // The greedy "{(.*)}" takes everything from the first '{' to the last '}'. When the
            // braces are empty or missing, the result is "*", which CheckTagMatch treats as any
            // tag.
            var match = Regex.Match(str, "{(.*)}").Groups[1].Value;
            return string.IsNullOrWhiteSpace(match) ? "*" : match;
        }

        /// <summary>
        /// Set once any cron job has been built, so Unregister knows to call DeleteJobs.
        /// </summary>
        private bool cron = false;
        /// <summary>
        /// Holds the keys of the Quartz jobs this instance scheduled, so Unregister deletes only
        /// those.
        /// </summary>
        private readonly List<JobKey> cronJobs = new();
        /// <summary>
        /// The worker sets this after each batch in which any reading fired, and clears it before
        /// calling the callback.
        /// </summary>
        private bool isTriggered = false;
        private List<string> ON_TIMESTAMP_UPDATE = new();//For ${TAGNAME} without +-
        private List<string> ON_TAG_VALUE_CHANGES_ANY = new();//For ${TAGNAME}+-
        private List<string> ON_TAG_VALUE_CHANGES_SPECIFIED = new();//For ${TAGNAME} +- NUMERICAL VALUE
        private List<string> ON_TAG_VALUE_CHANGES_PERCENTILE = new();//For ${TAGNAME} +- NUMERICAL VALUE%
        private Dictionary<string, HashSet<double>> ON_TAG_VALUE_EQUAL = new();//For ${TAGNAME} = VALUE
        /// <summary>
        /// Collects every tag name from the value-change and single-comparison rules.
        /// </summary>
        private List<string> tagnames = new();
        private List<string> cronExp = new();//For cron expressions
        /// <summary>
        /// Holds the absolute change threshold for each value-change pattern.
        /// </summary>
        private Dictionary<string, double> VALUE_GROUP = new();
        /// <summary>
        /// Holds the percentage threshold for each percent-change pattern.
        /// </summary>
        private Dictionary<string, double> PERCENTILE_GROUP = new();
        /// <summary>
        /// Holds the value recorded at the last firing for each tag name, which is the baseline for
        /// absolute-change checks.
        /// </summary>
        private Dictionary<string, double> LAST_TRIGGERED_VALUE = new();
        private Dictionary<string, double> LAST_TRIGGERED_PERCENTILE = new();
        /// <summary>
        /// A static factory, so every instance gets the same default scheduler from it.
        /// </summary>
        private static StdSchedulerFactory factory = new StdSchedulerFactory();
        /// <summary>
        /// Starts every background loop this trigger needs, all bound to the token. The callback
        /// receives a list of tag names for tag rules, the millisecond period for intervals, the
        /// expression string for cron jobs, and the chain key for daisy chains.
        /// </summary>
        public void Monitor(CancellationToken token, Action<object?> callback)
        {
            // The callback is added to each shared chain before the loops start, so a chain that
            // starts here already has it in its rotation.
            foreach (var daisyChain in DaisyChain_Interval)//trigger the first!
            {
                DaisyChainGroup[daisyChain].callbacks.Enqueue(callback);
            }

            // This is the consumer side of OnData. It waits for the signal, empties the queue, and
            // calls the callback at most once per wake-up with every tag that fired.
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    await _tagDataSignal.WaitAsync(token);
                    var triggerTag = new List<string>();
                    // Readings are evaluated in queue order, so a change baseline or cached
                    // compound value set by an earlier reading is seen by later ones in the same
                    // batch.
                    while (taglist.TryDequeue(out var x))
                    {
                        if (EvaluateTag(x, triggerTag))
                            isTriggered = true;
                    }

                    if (isTriggered)
                    {
                        isTriggered = false;
                        if (token.IsCancellationRequested) break;
                        try { callback(triggerTag); }
                        catch (OperationCanceledException) { break; }
                        catch when (token.IsCancellationRequested) { break; }
                    }
                }
            });

            // Each stored cron expression is scheduled on the shared scheduler, which this task
            // starts.
            _ = Task.Run(async () =>
            {

                if (cronExp != null && cronExp.Any())
                {
                    await scheduler.Start();
                    // A copy is iterated because each expression is removed after it is built. A
                    // later Monitor call therefore finds nothing left to schedule again.
                    foreach (var cexp in cronExp.ToList())
                    {
                        IJobDetail cjob = JobBuilder.Create<HelloJob>().Build();
                        cjob.JobDataMap.Put("callback", callback);
                        cjob.JobDataMap.Put("cron", cexp);
                        ITrigger ctrigger = TriggerBuilder.Create()
                             .StartNow()
                             .WithCronSchedule(cexp,
                            cron => cron
                             // operate in UTC
                             .InTimeZone(TimeZoneInfo.Utc)
                             )
                         .Build();
                        // This is set before scheduling, so Unregister will call DeleteJobs even
                        // if it runs while jobs are still being added.
                        cron = true;
                        lock (bufferLock)
                            cronExp.Remove(cexp);
                        await scheduler.ScheduleJob(cjob, ctrigger);
                        lock (bufferLock)
                            cronJobs.Add(cjob.Key);
                    }
                }
            });

            // Each interval gets its own loop. The wait comes before the first call, so an
            // interval of 3000 first fires about 3 s after Monitor.
            foreach (var i in FIXED_TIME_INTERVAL)
            {
                _ = Task.Run(async () =>
                {
                    while (!token.IsCancellationRequested)
                    {
                        // Cancelling during the delay ends the loop with an exception inside its
                        // own task.
                        await Task.Delay(TimeSpan.FromMilliseconds(i), token);
                        if (token.IsCancellationRequested) break;
                        try { callback(i); }
                        catch (OperationCanceledException) { break; }
                        catch when (token.IsCancellationRequested) { break; }
                    }
                });
            }

            // A chain loop is started only if no instance has started one for that key yet. A
            // second Monitor on the same key just adds its callback.
            foreach (var i in DaisyChain_Interval)
            {
                if (!DaisyChainGroup[i].started)
                {
                    DaisyChainGroup[i].started = true;

                    _ = Task.Run(async () =>
                    {
                        while (!token.IsCancellationRequested)
                        {
                            // The loop cycles through the chain's callbacks and waits the interval
                            // after each one. Example: with 5000 ms and three callbacks, each
                            // callback runs once every 15 s.
                            foreach (var c in DaisyChainGroup[i].callbacks)
                            {
                                if (token.IsCancellationRequested) break;
                                try { c(i); }
                                catch (OperationCanceledException) { break; }
                                catch when (token.IsCancellationRequested) { break; }
                                await Task.Delay(TimeSpan.FromMilliseconds(DaisyChainGroup[i].interval), token);
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// This Quartz job reads the callback and the cron expression from the job's data map, then
        /// calls the callback with the expression.
        /// </summary>
        internal class HelloJob : IJob{
            public async Task Execute(IJobExecutionContext context)
            {
                JobDataMap dataMap = context.MergedJobDataMap;
                Action<object?> callback = (Action<object?>)dataMap["callback"];
                var cron = dataMap["cron"];
                callback(cron);
            }
        }

        /// <summary>
        /// This overload matches the other one but awaits each callback. The next batch, tick or
        /// chain step starts only after the current callback's task has finished.
        /// </summary>
        public void Monitor(CancellationToken token, Func<object?, Task> asyncCallback)
        {
            foreach (var daisyChain in DaisyChain_Interval)//trigger the first!
            {
                // Async callbacks go in the chain's separate asyncCallbacks queue, which only a
                // loop started by this overload runs.
                DaisyChainGroup[daisyChain].asyncCallbacks.Enqueue(asyncCallback);
            }

            // Same consumer loop as before, except the callback is awaited, so readings queued
            // meanwhile wait for the next wake-up.
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    await _tagDataSignal.WaitAsync(token);
                    var triggerTag = new List<string>();
                    while (taglist.TryDequeue(out var x))
                    {
                        if (EvaluateTag(x, triggerTag))
                            isTriggered = true;
                    }

                    if (isTriggered)
                    {
                        isTriggered = false;
                        if (token.IsCancellationRequested) break;
                        try { await asyncCallback(triggerTag); }
                        catch (OperationCanceledException) { break; }
                        catch when (token.IsCancellationRequested) { break; }
                    }
                }
            });

            // This overload schedules AsyncHelloJob, so each cron firing awaits the callback
            // inside the Quartz job.
            _ = Task.Run(async () =>
            {

                if (cronExp != null && cronExp.Any())
                {
                    await scheduler.Start();
                    foreach (var cexp in cronExp.ToList())
                    {
                        IJobDetail cjob = JobBuilder.Create<AsyncHelloJob>().Build();
                        cjob.JobDataMap.Put("asyncCallback", asyncCallback);
                        cjob.JobDataMap.Put("cron", cexp);
                        ITrigger ctrigger = TriggerBuilder.Create()
                             .StartNow()
                             .WithCronSchedule(cexp,
                            cron => cron
                             // operate in UTC
                             .InTimeZone(TimeZoneInfo.Utc)
                             )
                         .Build();
                        cron = true;
                        lock (bufferLock)
                            cronExp.Remove(cexp);
                        await scheduler.ScheduleJob(cjob, ctrigger);
                        lock (bufferLock)
                            cronJobs.Add(cjob.Key);
                    }
                }
            });

            // As in the other overload, the first call comes after one full interval.
            foreach (var i in FIXED_TIME_INTERVAL)
            {
                _ = Task.Run(async () =>
                {
                    while (!token.IsCancellationRequested)
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(i), token);
                        if (token.IsCancellationRequested) break;
                        try { await asyncCallback(i); }
                        catch (OperationCanceledException) { break; }
                        catch when (token.IsCancellationRequested) { break; }
                    }
                });
            }

            // A chain started by the other overload runs only synchronous callbacks, so async
            // callbacks added to that key are not run by it.
            foreach (var i in DaisyChain_Interval)
            {
                if (!DaisyChainGroup[i].started)
                {
                    DaisyChainGroup[i].started = true;

                    _ = Task.Run(async () =>
                    {
                        while (!token.IsCancellationRequested)
                        {
                            foreach (var c in DaisyChainGroup[i].asyncCallbacks)
                            {
                                if (token.IsCancellationRequested) break;
                                try { await c(i); }
                                catch (OperationCanceledException) { break; }
                                catch when (token.IsCancellationRequested) { break; }
                                await Task.Delay(TimeSpan.FromMilliseconds(DaisyChainGroup[i].interval), token);
                            }
                        }
                    });
                }
            }
        }

        /// <summary>
        /// The async counterpart of HelloJob: it awaits the stored function, passing the cron
        /// expression, so Quartz sees the job finish only when the callback completes.
        /// </summary>
        internal class AsyncHelloJob : IJob
        {
            public async Task Execute(IJobExecutionContext context)
            {
                JobDataMap dataMap = context.MergedJobDataMap;
                Func<object?, Task> callback = (Func<object?, Task>)dataMap["asyncCallback"];
                var cron = dataMap["cron"];
                await callback(cron);
            }
        }
    }
}
