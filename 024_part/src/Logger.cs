/*
 * Receives tag, alarm and audit messages and keeps them as files under each task's url folder.
 * ProcessChange routes incoming TagData by name: "onchange" values go through StoreData into the
 * task stores, and "onchange/?" requests are answered with last good values. In alarm mode,
 * "onalm" and "onaudit" payloads go instead to StoreAlarm and StoreAudit. Buffered tag data
 * reaches hourly trend files through FlushToFile, called from the trigger monitor, from StopTask
 * or after a debounced immediate request; it routes samples of earlier hours to their own files
 * and keeps per-day counts. Static locks and dictionaries, shared by every instance in the
 * process, guard file access and cache audit dedup and manifest state.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using TORDEVAN;

namespace dxhislog
{
    public class HistorianLog : DXModule<LoggerConfig, LoggerConfigTask, LoggerConfigJson, LoggerConfigTaskJson>
    {
        /// <summary>
        /// Set in the constructor; combined as "onchange/?", they select the request tags that
        /// ProcessChange answers with last good values.
        /// </summary>
        private readonly string onchange;
        private readonly string onrequest;

        protected override ModuleType DEFAULT_MODULETYPE => ModuleType.Logger;
        protected override string DEFAULT_ADDINNAME => "Historian Logger";
        /// <summary>
        /// Header row for a new, empty CSV point list; when a task's list has entries, StoreData,
        /// EmitFilter and SnapshotOnCondition keep only the named points.
        /// </summary>
        protected override string CSV_DEFAULT_CONTENT => "disable,name,address,description\n";
        /// <summary>
        /// Adds wildcard topics one and two levels deep ending in onalm and onaudit, so alarm and
        /// audit payloads reach ProcessChange; a new set is built on each read.
        /// </summary>
        protected override HashSet<string> CUSTOMIZE_TOPICS => new HashSet<string>{
            "xda.json://+/+/onalm",
            "xda.json://+/+/+/onalm",
            "xda.json://+/+/onaudit",
            "xda.json://+/+/+/onaudit"
        };

        /// <summary>
        /// Static, so one lock is shared by every instance in the process: auditFileLock serializes
        /// StoreAudit with its dedup sets and manifest counts, alarmFileLock guards alarm store
        /// reads and writes, logFileLock guards hour-file access.
        /// </summary>
        private static object auditFileLock = new object();
        private static object alarmFileLock = new object();
        private static object logFileLock = new object();
        /// <summary>
        /// The last audit payload handled; an identical payload arriving next is dropped whole
        /// before any partitioning or dedup.
        /// </summary>
        private string LastAuditWrite = "";

        /* Per role folder: daily state-change counts for the audit manifest, counts deferred while the seed marker is fresh, and the events already written per day. */
        private static Dictionary<string, Dictionary<string, long>> auditCountsByRole = new Dictionary<string, Dictionary<string, long>>();
        private static Dictionary<string, Dictionary<string, long>> auditPendingByRole = new Dictionary<string, Dictionary<string, long>>();
        private static Dictionary<string, Dictionary<string, HashSet<string>>> auditSeenEventsByRole = new Dictionary<string, Dictionary<string, HashSet<string>>>();
        /// <summary>
        /// Marker file at the root of the his.log.audit folder, shared by all role folders; while
        /// it was written less than 30 seconds ago, manifest increments are held back.
        /// </summary>
        private const string AuditSeedMarkerName = ".manifest-seed.lock";
        private const long AuditSeedMarkerStaleMs = 30000;

        /// <summary>
        /// Makes the stale-marker warning appear at most once per process, however many audits pass
        /// an old marker.
        /// </summary>
        private static bool auditSeedStaleWarned = false;
        /// <summary>
        /// Time the cached daily counts of each role folder were last read from its manifest; after
        /// 60 seconds the next update reads them again.
        /// </summary>
        private static Dictionary<string, DateTimeOffset> lastManifestRefresh = new Dictionary<string, DateTimeOffset>();
        private const double ManifestRefreshIntervalSeconds = 60.0;

        /* Samples timestamped further ahead of our clock than this are clamped to our clock. */
        private static readonly TimeSpan FutureSkewTolerance = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Delay before an immediate flush runs; further requests during it join that one flush.
        /// </summary>
        private const int SamplingFlushDebounceMs = 500;

        public HistorianLog(CommandLineOption _cmdline, Microsoft.Extensions.Logging.ILogger<HistorianLog> _logger,
            Microsoft.Extensions.Hosting.IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime)
        {
            // Exact tag name of incoming change payloads; the request tag name is matched by
            // containment of "onchange/?".
            onchange = "onchange";
            onrequest = "?";
        }

        /// <summary>
        /// Data is taken only when the text before the first dot of topicSrc is a configured
        /// project, and then only when topicSrc is not itself a project. Example: with project
        /// "plant", topic "plant.area" is processed, "plant" passes the first check but does
        /// nothing, and "other.area" returns at once.
        /// </summary>
        protected override void ProcessChange(List<TagData> data, string topicSrc, string topicDst)
        {
            if (data == null || !data.Any() || !config.projects.Contains(topicSrc.Split('.').First()))
            {
                return;
            }
            try
            {
                if (!config.projects.Contains(topicSrc))
                {
                    config.task.ForEach((task) => {
                        // The role is empty when topicDst is the project prefix, a configured
                        // project, or has no role by Common.IsNoRole; otherwise topicDst itself is
                        // the role.
                        string role2 = topicDst == topicSrc.Split('.').First() || config.projects.Contains(topicDst) || Common.IsNoRole(topicDst)?"":topicDst;
                        // Returns from the lambda only, so this task is skipped and ForEach goes
                        // on with the next task.
                        if (!RoleNameOk(role2)) return;
                        // A task without a role takes every role; a task with a role takes only
                        // messages for that role.
                        if (string.IsNullOrWhiteSpace(task.role) || task.role.Equals(role2))
                        {
                            // Registers the role with a false flag so flushes, filters and
                            // publishing iterate it; a flag already present is left unchanged.
                            task.checkPublish.TryAdd(role2, false);
                            if (!task.alarmMode)
                            {
                                // Only values stamped more than 3 seconds after startup are
                                // stored. Example: startup at 10:00:00, a value at 10:00:02 is
                                // skipped and one at 10:00:04 stored. A value that is not a string
                                // fails the cast and goes to the catch below, ending the whole
                                // batch.
                                foreach (string ct in data.Where(d => d.Name.Equals(onchange) && d.Timestamp.ToUtc().Ticks - startupTime.AddSeconds(3).ToUtc().Ticks > 0).Select(x => (object)x.Value))
                                {
                                    StoreData(task, ct, role2);
                                }
                                // Requests are answered only when stamped at or after startup; the
                                // request payload is passed as the query text.
                                foreach (var d in data.Where(d => d.Name.Contains(onchange + "/" + onrequest)).Where(d => d.Timestamp.ToUtc() >= startupTime.ToUtc()))
                                {
                                    PublishLastGoodValueToMQTT(((object)d.Value).ToString(), topicSrc);
                                }
                            }
                            else
                            {
                                // Alarm mode ignores onchange data; alarm and audit payloads use
                                // the same 3-second startup cutoff, and null payloads are skipped.
                                foreach (string ct in data.Where(d => d.Name.Equals("onalm") && d.Timestamp.ToUtc().Ticks - startupTime.AddSeconds(3).ToUtc().Ticks > 0).Select(x => (object)x.Value))
                                {
                                    if (ct != null)
                                    {
                                        StoreAlarm(task, ct, role2);
                                    }
                                }
                                foreach (string ct in data.Where(d => d.Name.Equals("onaudit") && d.Timestamp.ToUtc().Ticks - startupTime.AddSeconds(3).ToUtc().Ticks > 0).Select(x => (object)x.Value))
                                {
                                    if (ct != null)
                                    {
                                        StoreAudit(task, ct, role2);
                                    }
                                }
                            }
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Any exception ends processing of the whole batch, including tasks not yet
                // visited by ForEach.
                status.LogException(ex, "Unable to process data changes from topic " + topicSrc + ".\nThe following message(s) from that topic will be ignored:");
            }
        }

        /// <summary>
        /// Numbers are taken as Unix epoch milliseconds and returned as UTC; anything else must
        /// already be a boxed DateTime or the cast throws to the caller.
        /// </summary>
        private DateTime convertDate(object date)
        {
            if (ParseAPI.IsNumeric(date))
            {
                return DateTimeOffset.FromUnixTimeMilliseconds((long)date).UtcDateTime;
            }
            else
            {
                return (DateTime)date;
            }
        }

        /// <summary>
        /// Audits are appended under task.url/his.log.audit, in a subfolder named after the role,
        /// or in that root when there is no role. A payload is split into UTC days, events already
        /// written for the day are removed, and the rest is appended to the day's yyyyMMdd.log;
        /// state-7 events are then counted into the manifest.
        /// </summary>
        private void StoreAudit(LoggerConfigTask task, string query, string role)
        {
            try
            {
                string p = Path.Combine(task.url, "his.log.audit", Common.IsNoRole(role) ? "" : role);
                if (!Directory.Exists(p))
                {
                    Directory.CreateDirectory(p);
                }
                // The lock covers the repeat check, the dedup sets, the file append and the
                // manifest update, because the dictionaries they use are static and not otherwise
                // synchronized.
                lock (auditFileLock)
                {
                    if (LastAuditWrite.Equals(query))
                    {
                        return;
                    }
                    LastAuditWrite = query;

                    /* One payload may carry events of several UTC days; each day is appended to its own file. */
                    string fallbackDay = DateTime.UtcNow.Date.ToString("yyyyMMdd");
                    // Parts come back newest day first; a payload that does not parse comes back
                    // whole under today's key.
                    var parts = PartitionQueryByDate(query, fallbackDay);
                    foreach (var (dayKey, json) in parts)
                    {
                        var dayFilename = dayKey;
                        var dayQuery = json;
                        /* Skip events already written for this role folder and day. */
                        var dayKeyCopy = dayKey;
                        // Seeds the set from the existing day file on first use, so events written
                        // before a restart are still recognized.
                        HashSet<string> seenEvents = GetOrSeedAuditEventSet(p, dayKeyCopy);
                        // The filter records each kept key in the set as it goes, so a repeat
                        // inside the same payload is also dropped.
                        var filteredQuery = FilterDuplicateEvents(dayQuery, seenEvents);
                        // Null means every event of this day was already written, so neither the
                        // file nor the manifest changes.
                        if (filteredQuery == null)
                        {
                            status.LogDebug("Audit dedup: all events for " + dayFilename + " already seen, skipping");
                            continue;
                        }
                        dayQuery = filteredQuery;

                        /* Count only what this append writes. */
                        int newCount = CountState7InQuery(dayQuery);

                        // Up to three attempts, one second apart, on IOException; the third
                        // rethrows to the outer catch, which logs it and leaves any days not yet
                        // handled unwritten.
                        for (int i = 1; i <= 3; i++)
                        {
                            try
                            {
                                string filename = dayFilename + ".log";
                                // FileShare.ReadWrite lets other handles keep the file open for
                                // reading or writing while this line is appended.
                                using (var fs = new FileStream(Path.Combine(p, filename), FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                                using (var sw = new StreamWriter(fs))
                                {
                                    sw.WriteLine(dayQuery);
                                    status.LogDebug("Append audit data to " + filename);
                                }

                                // The manifest changes only after a successful append, and only
                                // when that append wrote at least one state-7 event.
                                if (newCount > 0)
                                {
                                    UpdateAuditManifest(task.url, p, dayFilename, newCount);
                                }
                                break;
                            }
                            catch (IOException)
                            {
                                if (i == 3)
                                {
                                    throw;
                                }
                                System.Threading.Thread.Sleep(1000);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                status.LogException(ex, "Error logging audit data");
            }
        }

        /// <summary>
        /// Expects a JSON object mapping each entity to an array of events, each an array whose
        /// first element is epoch milliseconds. Events are regrouped into one object per UTC day.
        /// Example: {"A":[e1,e2]} with e1 on day D1 and e2 on D2 gives {"A":[e1]} for D1 and
        /// {"A":[e2]} for D2.
        /// </summary>
        private static List<(string yyyymmdd, string json)> PartitionQueryByDate(string query, string fallbackDate)
        {
            try
            {
                var root = Newtonsoft.Json.Linq.JObject.Parse(query);
                var buckets = new Dictionary<string, Newtonsoft.Json.Linq.JObject>();
                foreach (var prop in root.Properties())
                {
                    var arr = prop.Value as Newtonsoft.Json.Linq.JArray;
                    // A property whose value is not an array is copied as is into today's object.
                    if (arr == null)
                    {
                        /* Non-array value; pass through to fallback bucket. */
                        if (!buckets.TryGetValue(fallbackDate, out var fallbackBucket))
                        {
                            fallbackBucket = new Newtonsoft.Json.Linq.JObject();
                            buckets[fallbackDate] = fallbackBucket;
                        }
                        fallbackBucket[prop.Name] = prop.Value;
                        continue;
                    }

                    foreach (var item in arr)
                    {
                        string dayKey = fallbackDate;
                        var itemArr = item as Newtonsoft.Json.Linq.JArray;
                        // Events that are not arrays, are empty or have no readable time stay on
                        // the fallback day, which is today in UTC.
                        if (itemArr != null && itemArr.Count >= 1 && TryReadEpochMs(itemArr[0], out long epochMs))
                        {
                            try
                            {
                                // FromUnixTimeMilliseconds throws for values outside the
                                // DateTimeOffset range; the catch keeps the fallback day.
                                dayKey = DateTimeOffset.FromUnixTimeMilliseconds(epochMs).UtcDateTime.Date.ToString("yyyyMMdd");
                            }
                            catch
                            {
                                /* keep fallback */
                            }
                        }
                        if (!buckets.TryGetValue(dayKey, out var bucket))
                        {
                            bucket = new Newtonsoft.Json.Linq.JObject();
                            buckets[dayKey] = bucket;
                        }
                        if (!(bucket[prop.Name] is Newtonsoft.Json.Linq.JArray outArr))
                        {
                            outArr = new Newtonsoft.Json.Linq.JArray();
                            bucket[prop.Name] = outArr;
                        }
                        outArr.Add(item);
                    }
                }

                var result = new List<(string, string)>(buckets.Count);
                // yyyyMMdd keys sort as text in date order, so descending order handles the newest
                // day first.
                foreach (var kv in buckets.OrderByDescending(x => x.Key))
                {
                    result.Add((kv.Key, kv.Value.ToString(Newtonsoft.Json.Formatting.None)));
                }
                return result;
            }
            catch
            {
                /* Bad/unexpected JSON: don't lose the message, just keep the legacy single append. */
                return new List<(string, string)> { (fallbackDate, query) };
            }
        }

        /// <summary>
        /// Integers are read directly, floats are truncated (1500.7 gives 1500), and other tokens
        /// are tried as text with long.TryParse; anything else returns false with value 0.
        /// </summary>
        private static bool TryReadEpochMs(Newtonsoft.Json.Linq.JToken t, out long value)
        {
            value = 0;
            if (t == null) return false;
            if (t.Type == Newtonsoft.Json.Linq.JTokenType.Integer) { value = t.Value<long>(); return true; }
            if (t.Type == Newtonsoft.Json.Linq.JTokenType.Float) { value = (long)t.Value<double>(); return true; }
            if (long.TryParse(t.ToString(), out long parsed)) { value = parsed; return true; }
            return false;
        }

        /// <summary>
        /// Counts the events whose payload array begins with "7" across all entities of the query;
        /// on a parse failure it logs at debug level and returns the count reached so far.
        /// </summary>
        private int CountState7InQuery(string query)
        {
            int count = 0;
            try
            {
                /* Each event is a [ timestamp, payload ] pair; a payload whose first element is "7" is counted. */
                var dt = JsonFile.DeserializeObject<Dictionary<string, List<List<object>>>>(query, false);
                if (dt == null) return 0;
                foreach (var item in dt)
                {
                    foreach (var gx in item.Value)
                    {
                        if (gx == null || gx.Count < 2) continue;
                        // The first element is compared as text, so a number 7 and the string "7"
                        // both count.
                        if (gx[1] is Newtonsoft.Json.Linq.JArray jarr && jarr.Count >= 1 && jarr.First.ToString().Equals("7"))
                        {
                            count++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                status.LogDebug("CountState7InQuery parse failed: " + ex.Message);
            }
            return count;
        }

        /* The per-day set of written events is seeded from the day's log file on first access; at most three days are kept per role folder. */
        private static HashSet<string> GetOrSeedAuditEventSet(string roleDir, string dayKey)
        {
            if (!auditSeenEventsByRole.TryGetValue(roleDir, out var days))
            {
                days = new Dictionary<string, HashSet<string>>();
                auditSeenEventsByRole[roleDir] = days;
            }
            if (!days.TryGetValue(dayKey, out var seen))
            {
                seen = new HashSet<string>(StringComparer.Ordinal);
                string dayFile = Path.Combine(roleDir, dayKey + ".log");
                if (File.Exists(dayFile))
                {
                    try
                    {
                        foreach (var rawLine in File.ReadLines(dayFile))
                        {
                            if (string.IsNullOrWhiteSpace(rawLine)) continue;
                            try
                            {
                                var lineObj = Newtonsoft.Json.Linq.JObject.Parse(rawLine);
                                foreach (var entityProp in lineObj.Properties())
                                {
                                    if (!(entityProp.Value is Newtonsoft.Json.Linq.JArray evArr)) continue;
                                    foreach (var evPair in evArr)
                                    {
                                        if (!(evPair is Newtonsoft.Json.Linq.JArray evPairJ) || evPairJ.Count < 1) continue;
                                        var cycStart = evPairJ[0]?.ToString();
                                        if (cycStart == null) continue;
                                        seen.Add(entityProp.Name + "-" + cycStart);
                                    }
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                }
                days[dayKey] = seen;

                /* Evict oldest day sets */
                if (days.Count > 3)
                {
                    foreach (var stale in days.Keys.OrderBy(k => k).ToList().Take(days.Count - 3))
                    {
                        days.Remove(stale);
                    }
                }
            }
            return seen;
        }

        /* The dedup key is "entity-first element" of each event. */
        private static string FilterDuplicateEvents(string query, HashSet<string> seenEvents)
        {
            try
            {
                var root = Newtonsoft.Json.Linq.JObject.Parse(query);
                var filtered = new Newtonsoft.Json.Linq.JObject();
                bool anyKept = false;
                foreach (var prop in root.Properties())
                {
                    if (!(prop.Value is Newtonsoft.Json.Linq.JArray evArr))
                    {
                        filtered[prop.Name] = prop.Value;
                        anyKept = true;
                        continue;
                    }
                    var keptEvents = new Newtonsoft.Json.Linq.JArray();
                    foreach (var evPair in evArr)
                    {
                        if (!(evPair is Newtonsoft.Json.Linq.JArray evPairJ) || evPairJ.Count < 1)
                        {
                            keptEvents.Add(evPair);
                            continue;
                        }
                        var cycStart = evPairJ[0]?.ToString();
                        var key = prop.Name + "-" + cycStart;
                        if (cycStart == null || seenEvents.Add(key))
                        {
                            keptEvents.Add(evPair);
                        }
                    }
                    if (keptEvents.Count > 0)
                    {
                        filtered[prop.Name] = keptEvents;
                        anyKept = true;
                    }
                }
                return anyKept ? filtered.ToString(Newtonsoft.Json.Formatting.None) : null;
            }
            catch
            {
                /* Bad/unexpected JSON: drop the dedup pass for this payload, append unchanged. */
                return query;
            }
        }

        /* While a fresh seed marker exists the counts are deferred per day; otherwise the deferred counts and this one are added to the
           role folder's daily counts, which are re-read from the manifest at most once per refresh interval, and the manifest is rewritten. */
        private void UpdateAuditManifest(string taskUrl, string roleDir, string yyyymmdd, int delta)
        {
            if (delta <= 0) return;
            try
            {
                string seedMarker = Path.Combine(Path.Combine(taskUrl, "his.log.audit"), AuditSeedMarkerName);
                bool seedWaitActive = false;
                if (File.Exists(seedMarker))
                {
                    try
                    {
                        // Age is measured from the marker's last write time; when that cannot be
                        // read, the catch below defers the counts as if the marker were fresh.
                        var age = DateTimeOffset.UtcNow - File.GetLastWriteTimeUtc(seedMarker);
                        double ms = age.TotalMilliseconds;
                        if (ms < 30000)
                        {
                            seedWaitActive = true;
                        }
                        else if (!auditSeedStaleWarned)
                        {
                            auditSeedStaleWarned = true;
                            status.LogWarning($"Audit seed marker at {seedMarker} is stale ({ms:F0} ms old); proceeding without waiting for dxhisagg");
                        }
                    }
                    catch
                    {
                        seedWaitActive = true;
                    }
                }

                if (seedWaitActive)
                {
                    if (!auditPendingByRole.TryGetValue(roleDir, out var pend))
                    {
                        pend = new Dictionary<string, long>();
                        auditPendingByRole[roleDir] = pend;
                    }
                    if (!pend.ContainsKey(yyyymmdd)) pend[yyyymmdd] = 0;
                    pend[yyyymmdd] += delta;
                    return;
                }

                if (!auditCountsByRole.TryGetValue(roleDir, out var counts))
                {
                    // The first use for a role folder reads its daily counts from the manifest
                    // through ManifestWriter.ReadDaily and starts the refresh clock.
                    counts = ManifestWriter.ReadDaily(roleDir);
                    auditCountsByRole[roleDir] = counts;
                    lastManifestRefresh[roleDir] = DateTimeOffset.UtcNow;
                }
                else
                {
                    // After more than 60 seconds the cache is replaced by the manifest's counts,
                    // so changes made to the file outside this cache are picked up.
                    if (lastManifestRefresh.TryGetValue(roleDir, out var lastRefresh))
                    {
                        var ageSinceRefresh = DateTimeOffset.UtcNow - lastRefresh;
                        if (ageSinceRefresh.TotalSeconds > ManifestRefreshIntervalSeconds)
                        {
                            counts = ManifestWriter.ReadDaily(roleDir);
                            auditCountsByRole[roleDir] = counts;
                            lastManifestRefresh[roleDir] = DateTimeOffset.UtcNow;
                        }
                    }
                }
                // Deferred increments are added before the current one and then cleared. Example:
                // pending {D1:2}, cached {D1:5}, delta 1 for D1 gives 8, which is written.
                if (auditPendingByRole.TryGetValue(roleDir, out var bufferedPending) && bufferedPending.Count > 0)
                {
                    long folded = 0;
                    foreach (var kv in bufferedPending)
                    {
                        if (!counts.ContainsKey(kv.Key)) counts[kv.Key] = 0;
                        counts[kv.Key] += kv.Value;
                        folded += kv.Value;
                    }
                    status.LogDebug($"Flushed {folded} deferred audit manifest increments across {bufferedPending.Count} day(s) for {roleDir}");
                    bufferedPending.Clear();
                }
                if (!counts.ContainsKey(yyyymmdd)) counts[yyyymmdd] = 0;
                counts[yyyymmdd] += delta;
                ManifestWriter.Write(roleDir, counts);
            }
            catch (Exception ex)
            {
                status.LogException(ex, "Audit manifest update failed for " + roleDir);
            }
        }

        /// <summary>
        /// Holds each invalid role name already reported, so each name is warned about once per
        /// instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _warnedBadRole = new ConcurrentDictionary<string, byte>();
        private bool RoleNameOk(string role)
        {
            // An empty role means no role and is always accepted; any other name must pass
            // Common.IsValidRoleName.
            if (string.IsNullOrEmpty(role) || Common.IsValidRoleName(role)) return true;
            if (_warnedBadRole.TryAdd(role, 0))
            {
                status.LogWarning("Dropped data addressed to an invalid role '" + role + "' (a role must be a single plain name).");
            }
            return false;
        }

        /// <summary>
        /// Each entity maps to a list of [time, state array] entries. The list is reversed in place
        /// and walked until the first entry whose state array begins with "7"; that entry is still
        /// stored, the alarm key joins the role's close list, and later entries are dropped.
        /// Entries whose second element is not an array are skipped.
        /// </summary>
        private void StoreAlarm(LoggerConfigTask task, string query, string role)
        {
            var dt = JsonFile.DeserializeObject<Dictionary<string, List<List<object>>>>(query, false);
            foreach (var item in dt)
            {
                try
                {
                    List<TagData> tdl = new List<TagData>();
                    item.Value.Reverse();
                    foreach (var gx in item.Value)
                    {
                        var d = gx.Skip(1).First();
                        if (d is JArray ja)
                        {
                            TagData td = new TagData(item.Key, convertDate(gx[0]), d);
                            tdl.Add(td);
                            if (ja.First.ToString().Equals("7"))
                            {
                                /* Stop further SM parsing once terminal status of 7 found */
                                task.closeList.GetOrAdd(role ?? "", _ => new ConcurrentQueue<string>()).Enqueue(item.Key);
                                status.LogDebug("Added alarm " + item.Key + " to close list");
                                break;
                            }
                        }
                    }
                    if (tdl.Any())
                    {
                        task.alarmStore.Write(tdl, role, "");
                        task.alarmReceived = true;
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Error storing alarm data");
                }
            }
            /* Flush closed alarm points when new closing event arrived. */
            if (task.closeList.Any(kv => kv.Value.Any()))
            {
                TransferAlarmToFile(task);
            }
        }

        /// <summary>
        /// Accepts two payload shapes: the previous format, a list of src/ts/val objects, or a map
        /// from tag name to a list of [time, value] entries. When the task has a CSV list, only its
        /// tags are taken. Times more than 5 seconds ahead of this machine's clock are clamped to
        /// it.
        /// </summary>
        private void StoreData(LoggerConfigTask task, string query, string role)
        {
            /* Clamp peer clock skew against our own clock. */
            DateTime batchCap = DateTime.UtcNow;
            // Marks the role as changed, so the next FlushToFile writes its hour file.
            task.checkPublish[role] = true;
            List<TagData> tdl = new List<TagData>();
            var skewedSources = new List<string>();
            var skewedSourceSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (ParseAPI.CheckIsPreviousFormat(query))
            {
                var dt = JsonFile.DeserializeObject<List<JALBEDEXTagValue>>(query, false);
                foreach (var item in dt)
                {
                    if (!task.dataList.Any() || task.dataList.Contains(item.src))
                    {
                        var resolved = ResolveTime(item.ts, batchCap, out bool wasSkewed);
                        if (wasSkewed && skewedSourceSeen.Add(item.src)) skewedSources.Add(item.src);
                        TagData td = new TagData(item.src, resolved, item.val);
                        tdl.Add(td);
                    }
                }
            }
            else
            {
                var dt = JsonFile.DeserializeObject<Dictionary<string, LinkedList<List<object>>>>(query, false);
                foreach (var item in dt)
                {
                    // LinkedList has no Reverse method of its own, so this is the LINQ Reverse,
                    // which enumerates a reversed copy and leaves the parsed list unchanged.
                    foreach (var gx in item.Value.Reverse())
                    {
                        if (!task.dataList.Any() || task.dataList.Contains(item.Key))
                        {
                            try
                            {
                                var resolved = ResolveTime(convertDate(gx[0]), batchCap, out bool wasSkewed);
                                if (wasSkewed && skewedSourceSeen.Add(item.Key)) skewedSources.Add(item.Key);
                                TagData td = new TagData(item.Key, resolved, gx[1]);
                                tdl.Add(td);
                            }
                            catch (Exception ex)
                            {
                                status.LogException(ex, $"Failed to store tag {item.Key} with value [{string.Join(", ", gx)}]");
                            }
                        }
                    }
                }
            }
            // Curated mode writes to liveStore and can fire condition triggers; in filter mode,
            // null values bypass the window, go straight to the trend store and ask for an
            // immediate flush.
            if (task.curatedMode)
            {
                if (tdl.Any())
                {
                    task.liveStore.Write(tdl, role, "");
                    task.tagReceived = true;
                    if (task.hasConditions)
                    {
                        task.triggerObj.OnData(tdl);
                    }
                    if (task.filterMode)
                    {
                        if (tdl.Any(d => d?.Value == null))
                        {
                            foreach (var d in tdl.Where(d => d?.Value == null))
                            {
                                task.store.Write(d, role, "");
                            }
                            task.checkPublish[role] = true;
                            RequestImmediateFlush(task);
                        }
                    }
                }
            }
            else
            {
                // In buffer mode the role's stored tags are cleared before each batch, so the
                // store holds only the latest batch, and clears even when nothing passed the
                // filters.
                if (task.bufferMode)
                {
                    task.store.ClearTags(role);
                }
                if (tdl.Any())
                {
                    task.store.Write(tdl, role, "");
                    task.tagReceived = true;
                }
            }
            // The warning names at most 20 sources. Example: 23 skewed sources print the first 20
            // followed by "(+3 more)".
            if (skewedSources.Count > 0)
            {
                string listed = string.Join(" ", skewedSources.Take(20));
                if (skewedSources.Count > 20) listed += $" (+{skewedSources.Count - 20} more)";
                status.LogWarning($"Source time is >{(int)FutureSkewTolerance.TotalSeconds}s faster: {listed}");
            }
        }

        /// <summary>
        /// Compares the source time, converted to UTC, with current plus 5 seconds. Example: with
        /// current 12:00:00, a source of 12:00:06 returns 12:00:00 and sets clamped; 12:00:05 is
        /// returned unchanged. An unspecified-kind DateTime is treated as local by ToUniversalTime.
        /// </summary>
        private static DateTime ResolveTime(DateTime source, DateTime current, out bool clamped)
        {
            if (source.ToUniversalTime() > current + FutureSkewTolerance)
            {
                clamped = true;
                return current;
            }
            clamped = false;
            return source;
        }

        /// <summary>
        /// Registers the task's own role so flushes cover it before any data arrives, then starts
        /// ProcessLogging on a background task and returns true without waiting for it.
        /// </summary>
        protected override bool StartTask(LoggerConfigTask task, System.Threading.CancellationToken token)
        {
            task.date = DateTime.UtcNow;
            if (!string.IsNullOrWhiteSpace(task.role))
            {
                task.checkPublish.TryAdd(task.role, false);
            }
            status.LogInformation($"Loading Logger {task.id} , URL:({task.url})...");
            Task.Run(() =>
            {
                ProcessLogging(task, token);
            }, token);
            return true;
        }

        /// <summary>
        /// For each task, filter points are written into the store before the final transfer so
        /// they reach the file; alarms follow, and shutdown markers come last, into the hour file
        /// just written.
        /// </summary>
        protected override void StopTask()
        {
            status.LogInformation("Transfering all data to file before closing");
            foreach (var task in config.task)
            {
                if (task.tagReceived)
                {
                    if (task.filterMode)
                    {
                        EmitFilter(task);
                    }
                    TransferDataToFile(task);
                }
                if (task.alarmReceived)
                {
                    TransferAlarmToFile(task);
                }
                InsertShutdownIndicators(task);
            }
        }

        /// <summary>
        /// Hooks two monitors: update triggers publish every known role's values, and the task's
        /// trigger either snapshots on a condition or writes pending tag and alarm data to file.
        /// </summary>
        private void ProcessLogging(LoggerConfigTask device, System.Threading.CancellationToken token)
        {
            if (config.update.configured)
            {
                config.update.Monitor(token, (trigger) =>
                {
                    foreach (string block in device.checkPublish.Keys.ToList())
                    {
                        PublishAllToMQTT(device, block);
                    }
                });
            }
            device.triggerObj.Monitor(token, (trigger) =>
            {
                try
                {
                    /* A list from a condition snapshots the completed points and flushes them at once. */
                    if (trigger is System.Collections.IEnumerable && !(trigger is string))
                    {
                        if (SnapshotOnCondition(device, trigger))
                        {
                            RequestImmediateFlush(device);
                        }
                        return;
                    }
                    if (device.tagReceived)
                    {
                        if (device.filterMode)
                        {
                            EmitFilter(device);
                        }
                        TransferDataToFile(device);
                    }
                    if (device.alarmReceived)
                    {
                        TransferAlarmToFile(device);
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Failed to log data for device " + device.id + ".");
                }
            });
        }

        /// <summary>
        /// Curated tasks publish from liveStore when it exists, otherwise from the trend store;
        /// publishing happens only when CheckOninitRefresh reports a refresh is due.
        /// </summary>
        private void PublishAllToMQTT(LoggerConfigTask device, string role)
        {
            try
            {
                var store = device.curatedMode && device.liveStore != null ? device.liveStore : device.store;
                if (store.CheckOninitRefresh(role))
                {
                    store.UpdateOninit(tags, role, null);
                }
            }
            catch (Exception ex)
            {
                status.LogException(ex, "Failed to publish update to mqtt.");
            }
        }

        /// <summary>
        /// Every task answers the request with its own role; a failure in one task is logged and
        /// the rest still run.
        /// </summary>
        private void PublishLastGoodValueToMQTT(string query, string topicSrc)
        {
            config.task.ForEach(x =>
            {
                try
                {
                    var store = x.curatedMode && x.liveStore != null ? x.liveStore : x.store;
                    store.ReadLastGoodValue(tags, query, topicSrc, x.role);
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Failed to publish last good value to mqtt.");
                }
            });
        }

        /// <summary>
        /// For each role, the begin, min, max and last-good points of the live window are written
        /// into the trend store, as selected by the filter setting and the CSV list. The role is
        /// marked changed only if a point was written, and the window is reset in every case.
        /// </summary>
        private void EmitFilter(LoggerConfigTask task)
        {
            if (task.liveStore == null)
            {
                return;
            }
            bool hasCsv = task.dataList.Any();
            foreach (var role in task.checkPublish.Keys.ToList())
            {
                bool emitted = false;
                if (task.filter.Contains("bgn"))
                {
                    emitted |= WriteFilterPoints(task, role, task.liveStore.GetFirst(role), hasCsv);
                }
                if (task.filter.Contains("min"))
                {
                    emitted |= WriteFilterPoints(task, role, task.liveStore.GetMin(role), hasCsv);
                }
                if (task.filter.Contains("max"))
                {
                    emitted |= WriteFilterPoints(task, role, task.liveStore.GetMax(role), hasCsv);
                }
                if (task.filter.Contains("end"))
                {
                    emitted |= WriteFilterPoints(task, role, task.liveStore.GetLastGood(role), hasCsv);
                }
                if (emitted)
                {
                    task.checkPublish[role] = true;
                }
                task.liveStore.ResetWindow(role);
            }
        }

        /// <summary>
        /// Without a CSV list every point is written; with one, only points whose names appear in
        /// it.
        /// </summary>
        private static bool WriteFilterPoints(LoggerConfigTask task, string role, List<TagData> points, bool hasCsv)
        {
            bool emitted = false;
            foreach (var point in points)
            {
                if (!hasCsv || task.dataList.Contains(point.Name))
                {
                    task.store.Write(point, role, "");
                    emitted = true;
                }
            }
            return emitted;
        }

        /// <summary>
        /// With a CSV list the fired names are ignored and every listed point's last good value is
        /// snapshotted. Without one, only points named in the fired list are taken. Example: ["P1",
        /// null, "P2"] selects P1 and P2, and an empty list selects nothing.
        /// </summary>
        private bool SnapshotOnCondition(LoggerConfigTask task, object firedArg)
        {
            if (task.liveStore == null) return false;
            /* Without a CSV point list, the strings of the fired list select the points to snapshot. */
            HashSet<string> completed = null;
            if (firedArg is System.Collections.IEnumerable src)
            {
                completed = new HashSet<string>(src.Cast<object>().Select(x => x == null ? null : x.ToString()).Where(x => !string.IsNullOrEmpty(x)));
            }
            bool hasCsv = task.dataList.Any();
            bool snapshotted = false;
            foreach (var role in task.checkPublish.Keys.ToList())
            {
                bool hasRole = false;
                foreach (var point in task.liveStore.GetLastGood(role))
                {
                    bool selected = hasCsv ? task.dataList.Contains(point.Name) : completed != null && completed.Contains(point.Name);
                    if (selected)
                    {
                        task.store.Write(point, role, "");
                        hasRole = true;
                    }
                }
                if (hasRole)
                {
                    task.checkPublish[role] = true;
                }
                snapshotted |= hasRole;
            }
            return snapshotted;
        }

        /* Requests arriving within the debounce window coalesce into one flush. */
        private void RequestImmediateFlush(LoggerConfigTask task)
        {
            if (Interlocked.Exchange(ref task.flushScheduled, 1) == 1)
            {
                return;
            }
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(SamplingFlushDebounceMs);
                    Interlocked.Exchange(ref task.flushScheduled, 0);
                    await FlushToFile(task);
                }
                catch (Exception ex)
                {
                    Interlocked.Exchange(ref task.flushScheduled, 0);
                    status.LogException(ex, "Immediate flush failed for device " + task.id + ".");
                }
            });
        }

        /// <summary>
        /// Loads an existing curated hour file into the trend store as is, with no CSV filter or
        /// clock clamp; entries that fail are logged and skipped.
        /// </summary>
        private void ReloadCuratedFile(LoggerConfigTask task, string content, string role)
        {
            try
            {
                List<TagData> tags = new List<TagData>();
                var dt = JsonFile.DeserializeObject<Dictionary<string, LinkedList<List<object>>>>(content, false);
                foreach (var item in dt)
                {
                    foreach (var gx in item.Value.Reverse())
                    {
                        try
                        {
                            tags.Add(new TagData(item.Key, convertDate(gx[0]), gx[1]));
                        }
                        catch (Exception ex)
                        {
                            status.LogException(ex, "Failed to reload tag " + item.Key + " from curated hourly file");
                        }
                    }
                }
                if (tags.Any())
                {
                    task.store.Write(tags, role, "");
                }
            }
            catch (Exception ex)
            {
                status.LogException(ex, "Failed to reload curated hourly file for curated mode");
            }
        }

        /// <summary>
        /// Alarm files are per half day in UTC: suffix 1 before 12:00 and 2 after, so 13:30 writes
        /// "-yyyyMMdd-2.log". The name starts with "+" instead of "-" while the role has pending
        /// closes.
        /// </summary>
        private void TransferAlarmToFile(LoggerConfigTask task)
        {
            try
            {
                DateTime current = DateTime.UtcNow;
                int halfdate = (current.TimeOfDay < TimeSpan.FromHours(12)) ? 1 : 2;
                string yyyyMMdd = $"{current:yyyyMMdd}-{halfdate}"; // 2 log files per day
                var roles = task.checkPublish.Keys.ToList();
                // With no roles registered, one pass runs for the empty role, which writes to the
                // his.log.alarm root.
                if (!roles.Any())
                {
                    roles.Add(""); // If not ONROLE
                }

                Stopwatch sw;
                foreach (string aroleitem in roles)
                {
                    sw = new Stopwatch();
                    sw.Start();
                    string dt = string.Empty;
                    lock (alarmFileLock)
                    {
                        dt = task.alarmStore.Read("", aroleitem);
                    }
                    sw.Stop();
                    if (!string.IsNullOrWhiteSpace(dt))
                    {
                        string logname = ((task.closeList.TryGetValue(aroleitem ?? "", out var closingQueue) && closingQueue.Any()) ? "+" : "-") + yyyyMMdd + ".log";
                        /* alarmrole, publisher application passed in */
                        string alarmroledir = System.IO.Path.Combine(task.url, "his.log.alarm", Common.IsNoRole(aroleitem) ? "" : aroleitem);
                        string logfile = System.IO.Path.Combine(alarmroledir, logname);
                        // Once the "+" file of this half day exists, the role gets no more writes
                        // this half day, even when the current name is that "+" file.
                        if (File.Exists(System.IO.Path.Combine(alarmroledir, $"+{current:yyyyMMdd}-{halfdate}.log")))
                        {
                            status.LogDebug("Skip alarm log, closing alarms.");
                            continue;
                        }
                        lock (alarmFileLock)
                        {
                            // Done once per folder per task: the existing file is loaded into the
                            // store first, because the write below replaces the file with the
                            // store's contents.
                            if (!task.alarmFirstWriteRoles.Contains(alarmroledir))
                            {
                                /* On the first write for a role folder, reload the existing half-day log into the store so it is not overwritten. */
                                if (File.Exists(logfile))
                                {
                                    var dat1 = JsonFile.DeserializeObject<Dictionary<string, List<List<object>>>>(File.ReadAllText(logfile), false);
                                    foreach (var item in dat1)
                                    {
                                        try
                                        {
                                            List<TagData> tdl = new List<TagData>();
                                            item.Value.Reverse();
                                            foreach (var gx in item.Value)
                                            {
                                                var d = gx.Skip(1).First();
                                                TagData td = new TagData(item.Key, convertDate(gx[0]), d);
                                                tdl.Add(td);
                                            }
                                            if (tdl.Any())
                                            {
                                                task.alarmStore.Write(tdl, aroleitem, "");
                                                task.alarmReceived = true;
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            status.LogException(ex, "Error logging alarm data");
                                        }
                                    }
                                    dt = task.alarmStore.Read("", aroleitem);
                                }
                                task.alarmFirstWriteRoles.Add(alarmroledir);
                            }

                            Directory.CreateDirectory(alarmroledir);
                            // Replaces the whole file with the store's current contents for this
                            // role.
                            File.WriteAllText(logfile, dt);
                            status.LogDebug($"Sucessfully log alarm {current:yyyyMMdd} for role {aroleitem}.");
                        }
                    }
                }
                // Runs after the files are written: each role's queued keys are made distinct,
                // removed from the alarm store and published as one "onalm/closed" message holding
                // an indented JSON list, scoped to the role when it is not empty.
                if (task.closeList.Any(kv => kv.Value.Any()))
                {
                    /* closinglist after new records has been log */
                    lock (alarmFileLock)
                    {
                        var roleKeys = task.closeList.Keys.ToList();
                        foreach (var role in roleKeys)
                        {
                            if (!task.closeList.TryGetValue(role, out var closeQueue))
                            {
                                continue;
                            }
                            var keys = closeQueue.ToList().Distinct().ToList();
                            closeQueue.Clear();
                            if (keys.Any())
                            {
                                foreach (string gx in keys)
                                {
                                    task.alarmStore.Remove(gx, role);
                                }
                                List<TagData> tdl = new List<TagData>() { new TagData("onalm/closed", DateTime.Now, JsonFile.SerializeObject(keys, Newtonsoft.Json.Formatting.Indented)) };
                                if (string.IsNullOrWhiteSpace(role))
                                    tags.Set(tdl, new TORDEVAN.SetOption { rawValueAsPayload = true, useMultipubTopic = true, retain = false });
                                else
                                    tags.Set(tdl, new TORDEVAN.SetOption { rawValueAsPayload = true, useMultipubTopic = true, retain = false, role = role });
                            }
                        }
                        status.LogDebug("Proceed to process closing alarm");
                    }
                }
                // When the half-day key changes from the last call, the alarm store is emptied;
                // the first call only records the key.
                if (!string.IsNullOrWhiteSpace(task.alarmSectionClear) && !task.alarmSectionClear.Equals(yyyyMMdd))
                {
                    task.alarmStore.Clear();
                }
                task.alarmSectionClear = yyyyMMdd;
                task.alarmReceived = false;
            }
            catch (Exception ex)
            {
                status.LogException(ex, "Error transfering alarm data when logging.");
            }
        }

        /// <summary>
        /// Blocks the calling thread until the async flush completes.
        /// </summary>
        private void TransferDataToFile(LoggerConfigTask task)
        {
            FlushToFile(task).Wait();
        }

        /// <summary>
        /// Runs only when some role is marked changed; the task's semaphore keeps periodic,
        /// immediate and shutdown flushes from overlapping.
        /// </summary>
        private async Task FlushToFile(LoggerConfigTask task)
        {
            if (task.checkPublish.Values.Any(x => x))
            {
                await task.flushSemaphore.WaitAsync();
                try
                {
                    DateTime current = DateTime.UtcNow;
                    task.date = current;
                    DateTime hourStart = new DateTime(current.Year, current.Month, current.Day, current.Hour, 0, 0, DateTimeKind.Utc);
                    Stopwatch sw = new Stopwatch();
                    sw.Start();

                    List<TagStored> tagList;
                    // On the first flush, existing current-hour files are loaded back into the
                    // store so the rewrite keeps them. Curated files are loaded as is; others go
                    // through StoreData, which applies the CSV list and clamp and marks the role
                    // changed.
                    if (task.logFirstWrite)
                    {
                        Directory.CreateDirectory(task.url);
                        string filename = $"{current:-yyyyMMdd-HH}.log";
                        foreach (var role in task.checkPublish.Keys)
                        {
                            string filepath = Path.Combine(task.url, role, filename);
                            if (File.Exists(filepath))
                            {
                                lock (logFileLock)
                                {
                                    if (task.curatedMode)
                                    {
                                        ReloadCuratedFile(task, File.ReadAllText(filepath), role);
                                        continue;
                                    }
                                    StoreData(task, File.ReadAllText(filepath), role);
                                }
                            }
                        }
                        task.logFirstWrite = false;
                    }
                    // Samples older than the start of the current UTC hour are taken out of the
                    // store and merged into their own hour files, so they stay out of the current
                    // hour's file.
                    var pastTail = task.store.EvictBefore(hourStart);
                    if (pastTail.Any(x => x.Buffer.Any()))
                    {
                        RoutePastHourTail(task, pastTail);
                    }

                    tagList = new List<TagStored>(task.store.Transfer(false));
                    sw.Stop();
                    if (tagList.Any(x => x.Buffer.Any()))
                    {
                        status.LogDebug($"Clear cache in {sw.ElapsedMilliseconds}ms");
                    }

                    foreach (var role in task.checkPublish.Keys)
                    {
                        // The flag is cleared before the write, so data arriving during it marks
                        // the role again for the next flush.
                        if (task.checkPublish[role])
                        {
                            task.checkPublish[role] = false;
                            await ProcessWriteFile(tagList, current, task.url, role);
                        }
                    }
                    task.tagReceived = false;
                }
                finally
                {
                    task.flushSemaphore.Release();
                }
            }
        }

        /// <summary>
        /// Writes the role's buffered tags to task.url/role/-yyyyMMdd-HH.log; the no-role case
        /// matches stored tags under the role "NoRole". The points added, the converted count minus
        /// the file's previous count, are then recorded for the day. Example: 40 points before and
        /// 45 converted records 5.
        /// </summary>
        private async Task ProcessWriteFile(List<TagStored> taglist, DateTime current, string url, string role)
        {
            await Task.Run(() =>
            {
                try
                {
                    var roletaglist = taglist.Where(x => x.Roles.Contains(Common.IsNoRole(role) ? "NoRole": role) && x.Buffer.Any());
                    if (roletaglist.Any())
                    {
                        Stopwatch sw = new Stopwatch();
                        sw.Start();
                        string dirpath = Path.Combine(url, role);
                        Directory.CreateDirectory(dirpath);
                        string filepath = Path.Combine(dirpath, current.ToString("-yyyyMMdd-HH") + ".log");
                        IEnumerable<int> count;
                        long added = 0;
                        lock (logFileLock)
                        {
                            try
                            {
                                var written = Store.Convert(roletaglist, role);
                                added = written.Sum(x => x.Value.Count) - PointCount(filepath);
                                JsonFile.SerializeObjectToLog(written, filepath);
                            }
                            catch (Exception ex)
                            {
                                status.LogException(ex, "Failed to write log file " + filepath);
                            }
                        }
                        // Buffered points per tag, averaged for the debug line that reports
                        // average points per tag and the tag count.
                        count = roletaglist.Select(x => x.Buffer.Count);
                        RecordDataCount(dirpath, current.ToString("yyyyMMdd"), added);
                        sw.Stop();
                        if (string.IsNullOrWhiteSpace(role))
                        {
                            status.LogDebug($"Save onchange to disk {count.Average()}/{roletaglist.Count()} tags in {sw.ElapsedMilliseconds}ms");
                        }
                        else
                        {
                            status.LogDebug($"Save onchange to disk {count.Average()}/{roletaglist.Count()} {role} tags in {sw.ElapsedMilliseconds}ms");
                        }
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex);
                }
            });
        }

        /* Points in a trend file as the store keeps them, a time|value repeat (the shutdown rows) once (0 when absent); the count file grows by what a write adds. */
        private static long PointCount(string path)
        {
            return File.Exists(path) ? JsonFile.DeserializeObject<Dictionary<string, List<List<object>>>>(File.ReadAllText(path), false)?.Sum(x => x.Value.Select(p => $"{p[0]}|{p[1]}").Distinct().Count()) ?? 0 : 0;
        }

        /* Every update of the shared count file goes through the file lock. */
        private void RecordDataCount(string url, string date, long datacount)
        {
            string countfile = Path.Combine(url, "datacount.log");
            if (!JsonFile.WithFileLock(countfile, () =>
            {
                Dictionary<string, long> acc = File.Exists(countfile) ? JsonFile.DeserializeObjectFromFile<Dictionary<string, long>>(countfile) : null;
                if(acc == null) acc = new Dictionary<string, long>();
                if (acc.ContainsKey(date))
                {
                    acc[date] += datacount;
                }
                else
                {
                    acc.Add(date, datacount);
                }
                JsonFile.SerializeObjectToFile(acc, countfile, true);
            }, 5000))
            {
                status.LogWarning($"datacount.log in {url} was busy; {datacount} record(s) for {date} were not counted");
            }
        }

        /* Merge samples of earlier hours into the hour files they belong to and count them for their day. */
        private void RoutePastHourTail(LoggerConfigTask task, List<TagStored> pastTail)
        {
            foreach (var rolekey in task.checkPublish.Keys)
            {
                var structured = Store.Convert(pastTail, rolekey);
                if (structured.Count == 0) continue;

                var byDay = new Dictionary<string, Dictionary<string, List<List<object>>>>();
                foreach (var section in structured)
                {
                    foreach (var gx in section.Value)
                    {
                        string dayKey = JsonFile.PointTime(gx)?.ToString("yyyyMMdd-HH");
                        if (string.IsNullOrEmpty(dayKey)) continue;
                        if (!byDay.TryGetValue(dayKey, out var bySection))
                        {
                            bySection = new Dictionary<string, List<List<object>>>();
                            byDay[dayKey] = bySection;
                        }
                        if (!bySection.TryGetValue(section.Key, out var list))
                        {
                            list = new List<List<object>>();
                            bySection[section.Key] = list;
                        }
                        list.Add(gx);
                    }
                }

                string roleDir = Path.Combine(task.url, rolekey);
                Directory.CreateDirectory(roleDir);

                foreach (var kv in byDay)
                {
                    string stored = Path.Combine(roleDir, "-" + kv.Key + ".log");
                    string fallback = Path.Combine(roleDir, kv.Key + ".log");
                    // Prefers the "-" prefixed hour file, then an existing one without the prefix,
                    // and otherwise creates the prefixed one.
                    string targetPath = File.Exists(stored) ? stored
                                      : File.Exists(fallback) ? fallback
                                      : stored;
                    long added = 0;
                    if (!JsonFile.WithFileLock(targetPath, () => { added = -PointCount(targetPath); JsonFile.MergeTrendLog(targetPath, kv.Value); added += PointCount(targetPath); }, 5000))
                    {
                        status.LogWarning($"Past-hour file {Path.GetFileName(targetPath)} busy; {kv.Key} tail not merged this pass (retries next flush)");
                        continue;
                    }
                    // The first eight characters of the hour key are the yyyyMMdd day used by the
                    // count file.
                    RecordDataCount(roleDir, kv.Key.Substring(0, 8), added);
                }
            }
        }

        /// <summary>
        /// Shape of one entry in the previous payload format: source tag name, timestamp and value.
        /// </summary>
        private class JALBEDEXTagValue
        {
            public string src { get; set; }
            public DateTime ts { get; set; }
            public object val { get; set; }
        }

        /* Insert shutdown indicators at start of current hour file to track process restarts */
        private void InsertShutdownIndicators(LoggerConfigTask task)
        {
            try
            {
                DateTime current = DateTime.UtcNow;
                foreach (var role in task.checkPublish.Keys)
                {
                    string roleDir = Path.Combine(task.url, role);
                    if (!Directory.Exists(roleDir))
                    {
                        continue;
                    }
                    string filepath = Path.Combine(roleDir, current.ToString("-yyyyMMdd-HH") + ".log");
                    if (File.Exists(filepath))
                    {
                        lock (logFileLock)
                        {
                            try
                            {
                                var content = File.ReadAllText(filepath);
                                var existing = JsonFile.DeserializeObject<Dictionary<string, List<List<object>>>>(content, true);
                                // An empty or unreadable file moves on to the next role; the
                                // continue leaves the lock and the loop body.
                                if (existing == null || !existing.Any()) continue;
                                foreach (var kv in existing)
                                {
                                    if (kv.Value.Any())
                                    {
                                        var firstGx = kv.Value.FirstOrDefault();
                                        if (firstGx != null)
                                        {
                                            // A first element that is not numeric throws here; the
                                            // catch below logs it at debug level and the file is
                                            // left unchanged.
                                            long firstTimestamp = Convert.ToInt64(firstGx[0]);
                                            kv.Value.Insert(0, new List<object> { firstTimestamp, null, "shutdown" });
                                        }
                                    }
                                }
                                JsonFile.SerializeObjectToFile(existing, filepath, false);
                                status.LogDebug($"Inserted shutdown indicators for {existing.Count} tags in {Path.GetFileName(filepath)}");
                            }
                            catch (Exception e)
                            {
                                status.LogDebug("Failed to insert shutdown indicators: " + e.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                status.LogException(ex, "Error inserting shutdown indicators");
            }
        }
    }
}
