/*
 * Aggregates historian log files for each configured task. ProcessChange routes incoming tags to
 * the filter-count cache, to the alarm-id store, or to closed-alarm handling; closing moves an
 * alarm's events out of "-" and "+" logs into "!" half-day files and bumps a per-day manifest
 * count. StartTask prepares each task's folders and manifests. On each trigger it queues dated "-"
 * logs, promotes finished days into YYYYMM and YYYY summaries or splits them per tag in batch
 * mode, and writes report rollups. The queues are guarded by a lock on fileToExtract; the static
 * fileLock guards alarm files and alarmCountsByRole.
 */
using TORDEVAN;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using static MoreLinq.Extensions.FlattenExtension;

namespace dxhisagg
{
    public class HistorianAggregator : DXModule<AggregationConfig, AggregationConfigTask, AggregationConfigJson, AggregationConfigTaskJson>
    {
        protected override ModuleType DEFAULT_MODULETYPE => ModuleType.HISAGG;
        protected override string DEFAULT_ADDINNAME => "Historian Aggregate";
        /// <summary>
        /// Each pattern feeds one branch of ProcessChange: the onalm closed command, the four
        /// onaudit and onalm count request topics, and solvalor.csv, which ProcessChange expects to
        /// see with an empty topic.
        /// </summary>
        protected override HashSet<string> CUSTOMIZE_TOPICS => new HashSet<string>() { "xda.json://+/+/onalm/closed", "xda.json://+/+/onaudit/count/p/+", "xda.json://+/+/onaudit/count/l/+", "xda.json://+/+/onalm/count/p/+", "xda.json://+/+/onalm/count/l/+", "xda.csv://+/+/solvalor.csv" };
        protected override string CSV_DEFAULT_CONTENT => "disable,name,url,description,purge\n";

        /// <summary>
        /// Used by GetYearData to rank boxed doubles and other IComparable values; comparing two
        /// values of different types throws ArgumentException, which GetYearData swallows and
        /// ignores.
        /// </summary>
        private IComparer<object> comparer;

        public HistorianAggregator(CommandLineOption _cmdline, ILogger<HistorianAggregator> _logger, IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime)
        {
            comparer = Comparer<object>.Default;
        }

        /// <summary>
        /// Returns the payload of a timestamped tag value. When the token is an array whose first
        /// element is itself an array of at least two items, the last item of that inner array is
        /// returned, so [[1700, {"a":1}]] gives {"a":1}. Any other token, including null, comes
        /// back unchanged.
        /// </summary>
        private static JToken UnwrapTagValue(JToken token)
        {
            if (token is JArray outer && outer.Count > 0 && outer[0] is JArray inner && inner.Count >= 2)
                return inner[^1];
            return token;
        }

        private static long? TryUnwrapLong(JToken token)
        {
            var unwrapped = UnwrapTagValue(token);
            if (unwrapped == null || unwrapped.Type == JTokenType.Null)
                return null;
            if (unwrapped.Type == JTokenType.Integer)
                return unwrapped.Value<long>();
            if (unwrapped.Type == JTokenType.Float)
                return (long)unwrapped.Value<double>();
            return long.TryParse(unwrapped.ToString(), out long parsed) ? parsed : null;
        }

        /// <summary>
        /// Creates the per-task alarm-id store and filter-count cache on first use. The store is
        /// made first because the cache constructor takes it. Both stay on the task, so later
        /// requests and the datacount.json watchers reuse the same instances.
        /// </summary>
        private void EnsureFilterCacheReady(AggregationConfigTask task)
        {
            if (task.alarmIdMessageStore == null)
            {
                task.alarmIdMessageStore = new TORDEVAN.DXHist.AlarmIdMessageStore();
            }
            if (task.filteredCountCache == null)
            {
                task.filteredCountCache = new FilteredCountCache(this.status, task.alarmIdMessageStore, task.url, task.manifestSanityWindowYears);
            }
        }

        /// <summary>
        /// Every configured task sees every tag in the batch, and each tag goes to at most one
        /// branch, chosen by its Topic and Name. In the count-request branches a failure is logged
        /// per tag, so the rest of the batch still runs.
        /// </summary>
        protected override void ProcessChange(List<TagData> data, string topicSrc, string topicDst)
        {
            config.task.ForEach(task =>
            {
                string customTopic = topicDst == topicSrc.Split('.').First() || config.projects.Contains(topicDst) ? "" : topicDst;
                foreach (var tag in data)
                {
                    // The CSV text is handed whole to the alarm-id store; an ingest failure is
                    // logged and the tag is otherwise ignored.
                    if (tag.Name == "solvalor.csv" && tag.Topic == "")
                    {
                        try
                        {
                            task.alarmIdMessageStore?.IngestCsv(tag.Value?.ToString());
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Failed to ingest solvalor.csv into AlarmIdMessageStore");
                        }
                        continue;
                    }
                    // Audit props request: the tag name is the prefix and the value is optional
                    // JSON; an empty value calls the handler with a null filter.
                    if (tag.Topic == "onaudit/count/p")
                    {
                        try
                        {
                            EnsureFilterCacheReady(task);
                            string prefix = tag.Name;
                            string valueStr = tag.Value?.ToString();
                            JObject filter = null;
                            if (!string.IsNullOrWhiteSpace(valueStr))
                            {
                                var valueJson = JObject.Parse(valueStr);
                                // A payload carrying a "daily" field is dropped before any handler
                                // call; this continue moves to the next tag, not out of the task.
                                if (valueJson["daily"] != null) continue;
                                // The filter may arrive wrapped as [[time, {...}]]; anything that
                                // is not an object after unwrapping becomes null.
                                filter = UnwrapTagValue(valueJson["filter"]) as JObject;
                            }
                            task.filteredCountCache?.HandlePropsRequest(customTopic, filter, prefix);
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, $"Failed to handle props filter request name={tag.Name}");
                        }
                        continue;
                    }
                    // Audit live request: unlike the props form, an empty value is skipped instead
                    // of being sent on with nulls.
                    if (tag.Topic == "onaudit/count/l")
                    {
                        try
                        {
                            EnsureFilterCacheReady(task);
                            string prefix = tag.Name;
                            string valueStr = tag.Value?.ToString();
                            if (string.IsNullOrWhiteSpace(valueStr)) continue;
                            var valueJson = JObject.Parse(valueStr);
                            if (valueJson["daily"] != null) continue;
                            // Each list is null when the field is missing or is not an array after
                            // unwrapping. An absent field and an empty array therefore reach the
                            // handler differently: as null versus an empty list.
                            var alarmIds = UnwrapTagValue(valueJson["alarmIds"]) as JArray is JArray a1
                                ? a1.ToObject<List<string>>()
                                : null;
                            var propsAlarmIds = UnwrapTagValue(valueJson["propsAlarmIds"]) as JArray is JArray a2
                                ? a2.ToObject<List<string>>()
                                : null;
                            task.filteredCountCache?.HandleLiveRequest(customTopic, prefix, alarmIds, propsAlarmIds);
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, $"Failed to handle live filter request name={tag.Name}");
                        }
                        continue;
                    }
                    // Alarm counterpart of the audit props branch, with the same empty-value and
                    // "daily" rules but routed to HandleAlarmPropsRequest.
                    if (tag.Topic == "onalm/count/p")
                    {
                        try
                        {
                            EnsureFilterCacheReady(task);
                            string prefix = tag.Name;
                            string valueStr = tag.Value?.ToString();
                            JObject filter = null;
                            if (!string.IsNullOrWhiteSpace(valueStr))
                            {
                                var valueJson = JObject.Parse(valueStr);
                                if (valueJson["daily"] != null) continue;
                                filter = UnwrapTagValue(valueJson["filter"]) as JObject;
                            }
                            task.filteredCountCache?.HandleAlarmPropsRequest(customTopic, filter, prefix);
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, $"Failed to handle alarm props filter request name={tag.Name}");
                        }
                        continue;
                    }
                    // Alarm counterpart of the audit live branch: same parsing, routed to
                    // HandleAlarmLiveRequest.
                    if (tag.Topic == "onalm/count/l")
                    {
                        try
                        {
                            EnsureFilterCacheReady(task);
                            string prefix = tag.Name;
                            string valueStr = tag.Value?.ToString();
                            if (string.IsNullOrWhiteSpace(valueStr)) continue;
                            var valueJson = JObject.Parse(valueStr);
                            if (valueJson["daily"] != null) continue;
                            var alarmIds = UnwrapTagValue(valueJson["alarmIds"]) as JArray is JArray a1
                                ? a1.ToObject<List<string>>()
                                : null;
                            var propsAlarmIds = UnwrapTagValue(valueJson["propsAlarmIds"]) as JArray is JArray a2
                                ? a2.ToObject<List<string>>()
                                : null;
                            task.filteredCountCache?.HandleAlarmLiveRequest(customTopic, prefix, alarmIds, propsAlarmIds);
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, $"Failed to handle alarm live filter request name={tag.Name}");
                        }
                        continue;
                    }
                    else if (tag.Topic == "onalm" && tag.Name == "closed")
                    {
                        // With an empty customTopic, Path.Combine drops the empty part, so
                        // root-level alarm files live directly in his.log.alarm.
                        string tempDir = Path.Combine(task.url, "his.log.alarm", customTopic);
                        // Maps each alarm name to a one-entry dictionary keyed by the same name. A
                        // serialized entry is therefore a line shaped {"name":[events]}, the form
                        // FixClosedAlarmOrdering and CountTopLevelKeys read back.
                        Dictionary<string, Dictionary<string, List<List<dynamic>>>> closed = new Dictionary<string, Dictionary<string, List<List<dynamic>>>>();
                        // A name listed twice is added only once.
                        foreach (string tname in JsonFile.DeserializeObject<List<string>>(tag.Value.ToString(), true)) {
                            if (!closed.ContainsKey(tname))
                            {
                                closed.Add(tname, new Dictionary<string, List<List<dynamic>>>());
                                closed[tname].Add(tname, new List<List<dynamic>>());
                            }
                        }
                        status.LogDebug("Received closed alarm command for " + string.Join(',', closed.Keys));

                        // Lists the "+" logs, newest name first; the first one also drives the
                        // skip rule in the next loop. Every "+" file read in the second pass is
                        // collected in extractedList and deleted at the very end.
                        List<string> updatedList = Directory.EnumerateFiles(tempDir, "+*.log", SearchOption.TopDirectoryOnly).Where(x => !x.EndsWith("_sql.log")).OrderDescending().ToList();
                        List<string> extractedList = new List<string>();
                        foreach (string file in Directory.EnumerateFiles(tempDir, "-*.log", SearchOption.TopDirectoryOnly).Where(x => !x.EndsWith("_sql.log")).OrderDescending())
                        {
                            lock (fileLock)
                            {
                                try
                                {
                                    // A "-" file whose path contains the newest "+" file's stem
                                    // (its name with the plus signs trimmed) is left alone here.
                                    // For example, with "+X.log" newest, "-X.log" is skipped,
                                    // because the second pass writes the "+" data to that "-"
                                    // name.
                                    if (updatedList.Any() && file.Contains(Path.GetFileNameWithoutExtension(updatedList.FirstOrDefault()).Trim('+'))) { continue; }

                                    // Each requested alarm's events are moved into closed and
                                    // removed from the file. The file is rewritten with what is
                                    // left, deleted when nothing remains, and untouched when no
                                    // requested alarm was in it.
                                    Dictionary<string, List<List<dynamic>>> data = JsonFile.DeserializeObjectFromFile<Dictionary<string, List<List<dynamic>>>>(file);
                                    bool reserialize = false;
                                    foreach (var entry in closed)
                                    {
                                        if (data != null && data.ContainsKey(entry.Key)) {
                                            closed[entry.Key][entry.Key].AddRange(data[entry.Key]);
                                            data.Remove(entry.Key);
                                            reserialize = true;
                                        }
                                    }
                                    if (reserialize)
                                    {
                                        if (data.Any()) { JsonFile.SerializeObjectToFile(data, file, false);  }
                                        else { File.Delete(file); }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    status.LogException(ex, "Failed to extract closed alarm tag for " + file);
                                }
                            }
                        }

                        // Second pass over the "+" files: requested alarms are moved out the same
                        // way. The remaining tags are then written to the matching "-" name even
                        // when nothing was removed, so every readable "+" file turns into a "-"
                        // file and is queued for deletion.
                        foreach (var file in updatedList)
                        {
                            lock (fileLock)
                            {
                                try
                                {
                                    Dictionary<string, List<List<dynamic>>> data = JsonFile.DeserializeObjectFromFile<Dictionary<string, List<List<dynamic>>>>(file);
                                    bool reserialize = false;
                                    foreach (var entry in closed)
                                    {
                                        if (data != null && data.ContainsKey(entry.Key))
                                        {
                                            closed[entry.Key][entry.Key].AddRange(data[entry.Key]);
                                            data.Remove(entry.Key);
                                            reserialize = true;
                                        }
                                    }
                                    if (data != null)
                                    {
                                        // Extract to Featured Folder
                                        string dirPath = Path.GetDirectoryName(file);
                                        string newFile = "-" + Path.GetFileName(file).TrimStart('+');
                                        JsonFile.SerializeObjectToFile(data, Path.Combine(dirPath, newFile), true);
                                        extractedList.Add(file);

                                    }
                                }
                                catch (Exception ex)
                                {
                                    status.LogException(ex, "Failed to extract closed alarm tag for " + file);
                                }
                            }
                        }

                        // Runs once per requested alarm; an alarm with no collected events writes
                        // nothing and leaves the manifest count unchanged.
                        foreach (var entry in closed) // Merge to A File and Save
                        {
                            try
                            {
                                lock (fileLock)
                                {
                                    if (entry.Value.Values.Any(x => x.Any()))
                                    {
                                        foreach (var entry2 in entry.Value)
                                        {
                                            // Duplicates are keyed on the time rounded to a whole
                                            // number plus the first element of the event's second
                                            // item, and the first copy wins. For example,
                                            // [1000,["3","a"]] twice keeps one, while
                                            // [1000,["7","a"]] is kept beside it.
                                            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
                                            var deduped = new List<List<dynamic>>();
                                            foreach (var evt in entry2.Value)
                                            {
                                                double epochMs = Convert.ToDouble(evt[0]);
                                                string epochMse = epochMs.ToString("F0");

                                                string state7Id = "";
                                                if (evt.Count > 1)
                                                {
                                                    // JArray path: JSON round-trip gives [epochMs, [state, id]]
                                                    if (evt[1] is JArray ja7 && ja7.Count > 0)
                                                        state7Id = ja7[0].ToString();
                                                    // List<object> path: in-memory [epochMs, ["7", "<id>"]]
                                                    else if (evt[1] is List<object> lo7 && lo7.Count > 0)
                                                        state7Id = lo7[0].ToString();
                                                }

                                                string key = epochMse + "-" + state7Id;
                                                if (seen.Add(key)) deduped.Add(evt);
                                            }
                                            entry2.Value.Clear();
                                            entry2.Value.AddRange(deduped);
                                            // Example: events at 1000 with state "3", 2000 with
                                            // "7" and 3000 with "3" end up as 2000, 3000, 1000.
                                            // The "7" event comes first, then the rest newest
                                            // first.
                                            entry2.Value.Sort((a, b) =>
                                            {
                                                // Status 7 events first, then by time.
                                                string kindA = GetEventKind(a), kindB = GetEventKind(b);
                                                if (kindA == "7" && kindB != "7") return -1;
                                                if (kindB == "7" && kindA != "7") return 1;
                                                return Convert.ToDouble(b[0]).CompareTo(Convert.ToDouble(a[0])); // descending
                                            });
                                        }
                                        // Half 1 covers UTC times before noon and half 2 the rest.
                                        // The date in the name is the timestamp's own yyyyMMdd, so
                                        // commands in the same half append to the same "!" file.
                                        int half = (tag.Timestamp.ToUniversalTime().TimeOfDay < TimeSpan.FromHours(12)) ? 1 : 2;
                                        string path = Path.Combine(tempDir, $"!{tag.Timestamp.ToString("yyyyMMdd")}-{half}.log");
                                        // Opened in append mode; the serializer's trailing newline
                                        // is trimmed so WriteLine leaves exactly one line per
                                        // alarm.
                                        using (StreamWriter sw = new StreamWriter(path, true))
                                            sw.WriteLine(JsonFile.SerializeObject(entry.Value, Newtonsoft.Json.Formatting.None).TrimEnd('\n'));
                                        status.LogDebug("Closed alarm tag " + entry.Key);

                                        // The role's day counts are loaded from the manifest on
                                        // first use and cached in alarmCountsByRole. Each alarm
                                        // written adds one to the command's day. A failed manifest
                                        // write is logged, but the in-memory count keeps the
                                        // increment, so the next successful write carries it.
                                        string dayKey = tag.Timestamp.ToString("yyyyMMdd");
                                        if (!alarmCountsByRole.TryGetValue(tempDir, out var roleCounts))
                                        {
                                            roleCounts = TORDEVAN.ManifestWriter.ReadDaily(tempDir);
                                            alarmCountsByRole[tempDir] = roleCounts;
                                        }
                                        if (!roleCounts.ContainsKey(dayKey)) roleCounts[dayKey] = 0;
                                        roleCounts[dayKey]++;
                                        try { TORDEVAN.ManifestWriter.Write(tempDir, roleCounts); }
                                        catch (Exception ex) { status.LogException(ex, $"Alarm manifest write failed for {tempDir}"); }
                                    }
                                }
                            } catch(Exception ex) { status.LogException(ex, "Failed to append closed alarm tag"); }
                        }
                        // The "+" sources are deleted only after all requested alarms are merged,
                        // and outside fileLock.
                        foreach (var file in extractedList) { File.Delete(file); }
                    }
                }
            });
        }

        /// <summary>
        /// Rewrites the "!" alarm files in his.log.alarm and its direct subfolders so each alarm's
        /// events lose exact duplicates and are ordered state "7" first, then newest first. A file
        /// is written back only when some entry changed. In that case blank lines are dropped and
        /// lines that do not deserialize are kept verbatim.
        /// </summary>
        private void FixClosedAlarmOrdering(AggregationConfigTask device)
        {
            // Dedupe and re-sort events in existing closed alarm files.
            string alarmUrl = Path.Combine(device.url, "his.log.alarm");
            if (!Directory.Exists(alarmUrl)) return;
            var allDirs = new List<string> { alarmUrl };
            allDirs.AddRange(Directory.EnumerateDirectories(alarmUrl));
            foreach (var dir in allDirs)
            {
                foreach (var file in Directory.EnumerateFiles(dir, "!*.log", SearchOption.TopDirectoryOnly).Where(x => !x.EndsWith("_sql.log")))
                {
                    try
                    {
                        string[] lines = File.ReadAllLines(file);
                        bool modified = false;
                        var outputLines = new List<string>();
                        foreach (string line in lines)
                        {
                            if (string.IsNullOrWhiteSpace(line)) continue;
                            var group = JsonFile.DeserializeObject<Dictionary<string, List<List<dynamic>>>>(line, false);
                            if (group == null) { outputLines.Add(line); continue; }
                            foreach (var entry in group)
                            {
                                // Unlike the time-plus-state key used when closing alarms,
                                // duplicates here must match in their full serialized JSON.
                                var deduped = entry.Value
                                    .GroupBy(e => JsonFile.SerializeObject(e, Newtonsoft.Json.Formatting.None))
                                    .Select(g => g.First()).ToList();
                                if (deduped.Count != entry.Value.Count)
                                {
                                    entry.Value.Clear(); entry.Value.AddRange(deduped); modified = true;
                                }
                                var sorted = entry.Value
                                    .OrderBy(e => GetEventKindValue(e) == "7" ? 0 : 1)
                                    .ThenByDescending(e => Convert.ToDouble(e[0])).ToList();
                                // OrderBy is stable and keeps the same list objects, so an entry
                                // that is already ordered compares equal by reference and causes
                                // no rewrite.
                                if (!sorted.SequenceEqual(entry.Value))
                                {
                                    entry.Value.Clear(); entry.Value.AddRange(sorted); modified = true;
                                }
                            }
                            outputLines.Add(JsonFile.SerializeObject(group, Newtonsoft.Json.Formatting.None));
                        }
                        if (modified)
                        {
                            File.WriteAllLines(file, outputLines);
                            status.LogInformation("Fixed event ordering in closed alarm file " + Path.GetFileName(file));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A file that fails to read or parse is logged as a warning and left as it
                        // was.
                        status.LogWarning("Failed to check closed alarm file " + Path.GetFileName(file) + ": " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Prepares one task and registers its two trigger handlers, then returns true at once.
        /// Order matters: InitializeDirectories fills device.directories, which FileSearch walks.
        /// The ordering fix runs before manifest seeding because CountTopLevelKeys counts a group
        /// by whether its first event has state "7".
        /// </summary>
        protected override bool StartTask(AggregationConfigTask device, CancellationToken token)
        {
            device.triggerObj.Subscribe(tags);
            InitializeDirectories(device);
            FixClosedAlarmOrdering(device);
            SeedManifestsIfMissing(device);
            // The watchers call the filter cache through a null-conditional, so they do nothing
            // until a count request has created that cache.
            SetupAuditManifestWatchers(device);
            SetupAlarmManifestWatchers(device);

            // Trigger handler: a list trigger is flattened into tag names for batch splitting. Any
            // other trigger gives an empty list, so batch mode splits nothing on that run.
            device.triggerObj.Monitor(token, (dynamic trigger) =>
            {
                List<string> taglist = new List<string>();
                if (TORDEVAN.ParseAPI.IsList(trigger))
                    taglist.AddRange((trigger as System.Collections.IEnumerable).Flatten().Select(x => x.ToString()));

                try
                {
                    // Incremental reconcile with the flag false (the periodic pass uses true).
                    // Dates it moved are queued before the queues are drained below.
                    var movedByRole = LogReconciler.RunForDevice(device, status, false);
                    QueueRepromotion(device, movedByRole);
                }
                catch (Exception ex) { status.LogException(ex, "Incremental trend cross-date reconcile failed"); }

                // This is the same lock object QueueRepromotion takes, so reconciler threads
                // cannot edit the queues while FileSearch fills them and ProcessFile drains them.
                lock (device.fileToExtract)
                {
                    FileSearch(device);
                    ProcessFile(device, taglist);
                }

                // Reports run outside the queue lock and are stamped with local time.
                if (device.reportLayouts.Any())
                {
                    ProcessReportBatch(device, DateTime.Now);
                }
            });
            // Periodic reconcile: alarm dedup, audit and trend cross-date passes run in parallel.
            device.reconcileTriggerObj.Monitor(token, (dynamic _) =>
            {
                // The three reconcilers run on separate pool threads, each with its own catch, so
                // one failure does not stop the others. WaitAll keeps the handler from returning
                // until all three finish.
                var alarmTask = Task.Run(() =>
                {
                    try { AlarmReconciler.RunForDevice(device, status); }
                    catch (Exception ex) { status.LogException(ex, "Alarm dedup reconcile failed"); }
                });
                var auditTask = Task.Run(() =>
                {
                    try { AuditReconciler.RunForDevice(device, status); }
                    catch (Exception ex) { status.LogException(ex, "Audit cross-date reconcile failed"); }
                });
                var trendTask = Task.Run(() =>
                {
                    try
                    {
                        var movedByRole = LogReconciler.RunForDevice(device, status, true);
                        QueueRepromotion(device, movedByRole);
                    }
                    catch (Exception ex) { status.LogException(ex, "Trend cross-date reconcile failed"); }
                });
                Task.WaitAll(alarmTask, auditTask, trendTask);
            });

            // Run all three reconcilers once at module start.
            Task.Run(() =>
            {
                // The same three passes run once at start inside a background task given the
                // cancellation token. StartTask does not wait for them, so they can overlap the
                // first trigger runs.
                var alarmTask = Task.Run(() =>
                {
                    try { AlarmReconciler.RunForDevice(device, status); }
                    catch (Exception ex) { status.LogException(ex, "Initial alarm dedup reconcile failed"); }
                });
                var auditTask = Task.Run(() =>
                {
                    try { AuditReconciler.RunForDevice(device, status); }
                    catch (Exception ex) { status.LogException(ex, "Initial audit cross-date reconcile failed"); }
                });
                var trendTask = Task.Run(() =>
                {
                    try
                    {
                        var movedByRole = LogReconciler.RunForDevice(device, status, true);
                        QueueRepromotion(device, movedByRole);
                    }
                    catch (Exception ex) { status.LogException(ex, "Initial trend cross-date reconcile failed"); }
                });
                Task.WaitAll(alarmTask, auditTask, trendTask);
            }, token);

            return true;
        }

        /// <summary>
        /// Queues the previous dates moved by the trend reconciler for re-promotion.
        /// </summary>
        private void QueueRepromotion(AggregationConfigTask device, Dictionary<string, HashSet<string>> movedByRole)
        {
            if (movedByRole == null || movedByRole.Count == 0) return;
            // Takes the same lock the trigger handler holds while draining. A new role gets
            // entries in both fileToExtract and fileToBatch, which CategorizeFile expects to find
            // together.
            lock (device.fileToExtract)
            foreach (var roleEntry in movedByRole)
            {
                if (!device.fileToExtract.ContainsKey(roleEntry.Key))
                {
                    device.fileToExtract.Add(roleEntry.Key, new HashSet<string>());
                    if (!device.fileToBatch.ContainsKey(roleEntry.Key))
                    {
                        device.fileToBatch.Add(roleEntry.Key, new HashSet<string>());
                    }
                }
                foreach (var date in roleEntry.Value)
                {
                    // Only dates before today are queued, matching CategorizeFile. The set add
                    // also keeps a date queued once per role.
                    if (!TORDEVAN.ParseAPI.IsPreviousDate(date, "yyyyMMdd")) continue;
                    if (device.fileToExtract[roleEntry.Key].Add(date))
                    {
                        status.LogDebug($"Queued {date} for re-promotion after trend reconcile");
                    }
                }
            }
        }

        /// <summary>
        /// Watches datacount.json in his.log.audit and in each subfolder present at start, and
        /// refreshes that folder's props filter counts. Each change event disposes the pending
        /// timer and starts a fresh one-shot 500 ms timer, so a burst of writes leads to one update
        /// about 500 ms after the last event. The watchers are stored on the task, which keeps
        /// references to them.
        /// </summary>
        private void SetupAuditManifestWatchers(AggregationConfigTask device)
        {
            device.auditManifestWatchers = new List<FileSystemWatcher>();
            string auditBase = Path.Combine(device.url, "his.log.audit");
            if (!Directory.Exists(auditBase)) return;

            var watchPaths = Directory.GetDirectories(auditBase).ToList();
            watchPaths.Add(auditBase);

            foreach (string dirPath in watchPaths)
            {
                try
                {
                    var watcher = new FileSystemWatcher(dirPath, "datacount.json")
                    {
                        NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                        EnableRaisingEvents = true
                    };
                    Timer? debounce = null;
                    // Captured per iteration, so each handler and timer refer to their own folder;
                    // the debounce variable is likewise separate per watcher.
                    string capturedRoleDir = dirPath;
                    watcher.Changed += (_, _) =>
                    {
                        debounce?.Dispose();
                        debounce = new Timer(_ =>
                        {
                            try { device.filteredCountCache?.IncrementalUpdateProps(capturedRoleDir); }
                            catch (Exception ex) { status.LogException(ex, $"Incremental props filter update failed for {capturedRoleDir}"); }
                        }, null, 500, Timeout.Infinite);
                    };
                    device.auditManifestWatchers.Add(watcher);
                }
                catch (Exception ex)
                {
                    status.LogException(ex, $"Failed to setup audit manifest watcher for {dirPath}");
                }
            }
        }

        /// <summary>
        /// Alarm twin of SetupAuditManifestWatchers: the same folder scheme and 500 ms debounce
        /// under his.log.alarm, calling IncrementalUpdateAlarmProps instead.
        /// </summary>
        private void SetupAlarmManifestWatchers(AggregationConfigTask device)
        {
            device.alarmManifestWatchers = new List<FileSystemWatcher>();
            string alarmBase = Path.Combine(device.url, "his.log.alarm");
            if (!Directory.Exists(alarmBase)) return;

            var watchPaths = Directory.GetDirectories(alarmBase).ToList();
            watchPaths.Add(alarmBase);

            foreach (string dirPath in watchPaths)
            {
                try
                {
                    var watcher = new FileSystemWatcher(dirPath, "datacount.json")
                    {
                        NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime,
                        EnableRaisingEvents = true
                    };
                    Timer? debounce = null;
                    string capturedRoleDir = dirPath;
                    watcher.Changed += (_, _) =>
                    {
                        debounce?.Dispose();
                        debounce = new Timer(_ =>
                        {
                            try { device.filteredCountCache?.IncrementalUpdateAlarmProps(capturedRoleDir); }
                            catch (Exception ex) { status.LogException(ex, $"Incremental alarm filter update failed for {capturedRoleDir}"); }
                        }, null, 500, Timeout.Infinite);
                    };
                    device.alarmManifestWatchers.Add(watcher);
                }
                catch (Exception ex)
                {
                    status.LogException(ex, $"Failed to setup alarm manifest watcher for {dirPath}");
                }
            }
        }

        /// <summary>
        /// Records the task folder and its direct subfolders in device.directories, which
        /// FileSearch walks; a folder created later is not included until StartTask runs again.
        /// </summary>
        private void InitializeDirectories(AggregationConfigTask device)
        {
            // Builds datacount.log for a trend folder that lacks one and returns true when it
            // tried. Alarm and audit folders, and folders that already have the file, return
            // false. Only "*.log" names without a dash are counted, so "-" files and "-HHMMSS"
            // parts are left out. Each entry maps a file name to its point total; for example,
            // YYYYMM.log with 40 points and YYYY.log with 12 give {"YYYYMM":40,"YYYY":12}.
            bool CheckDataCountLog(string url)
            {
                string datacount_url = Path.Combine(url, "datacount.log");
                status.LogDebug($"Found {url}.");
                if (File.Exists(datacount_url) || Path.GetFileName(url).Contains(".alarm") || Path.GetFileName(url).Contains(".audit")) { return false; }
                status.LogDebug($"Data count file not found in {url}. Data count will be recalculate.");

                Dictionary<string, long> datacount = new Dictionary<string, long>();
                if (Directory.Exists(url))
                {
                    foreach (var file in Directory.EnumerateFiles(url, "*.log", SearchOption.TopDirectoryOnly).Where(x => !x.EndsWith("_sql.log") && !Path.GetFileName(x).Contains('-')).ToList())
                    {
                        var logData = CombineData(file);
                        datacount.Add(Path.GetFileNameWithoutExtension(file), logData.Sum(x => x.Value.Count));
                    }
                }
                // Nothing is written for an empty or missing folder, so SetDataCount keeps
                // skipping that folder.
                if (datacount.Any())
                {
                    status.LogDebug($"Initialized datacount.log file for directory {url}");
                    JsonFile.SerializeObjectToFile(datacount, datacount_url, true);
                }
                else
                {
                    status.LogDebug($"No log files found. Data count ignored for directory {url}");
                }
                return true;
            }

            device.directories = new Dictionary<string, bool> { { device.url, CheckDataCountLog(device.url) } };
            if (Directory.Exists(device.url))
            {
                foreach (var dir in Directory.GetDirectories(device.url)) { device.directories.Add(dir, CheckDataCountLog(dir)); }
            }
        }

        /// <summary>
        /// Deletes a log whose date, taken from the first dash-separated part of its name, is
        /// strictly before dateChecker. The leading "-" of an unpromoted file is removed by the
        /// empty-entry split, so "-YYYYMMDD-HH.log" is dated by YYYYMMDD. A four-character name is
        /// dated in month 12 and a six-character name on the day ParseAPI.DaysinMonth gives;
        /// anything else is parsed as YYYYMMDD.
        /// </summary>
        private void PurgeFileByDay(string file, DateTime dateChecker)
        {
            string fileName = Path.GetFileNameWithoutExtension(file).Split('-', StringSplitOptions.RemoveEmptyEntries).First();
            DateTime fileDate = DateTime.Now;
            if (fileName.Length == 4) { ParseAPI.ToDateTime($"{fileName}12{ParseAPI.DaysinMonth(fileName)}", out fileDate); } //YYYY
            else if (fileName.Length == 6) { ParseAPI.ToDateTime($"{fileName}{ParseAPI.DaysinMonth(fileName)}", out fileDate); } // YYYYMM
            else { ParseAPI.ToDateTime(fileName, out fileDate); } //YYYYMMDD
            if (dateChecker > fileDate)
            {
                status.LogDebug($"Purging file ${file}");
                File.Delete(file);
            }
        }

        /// <summary>
        /// For each trend folder, optionally purges old logs, then queues every "-" log through
        /// CategorizeFile. The purge loop finishes before the second enumeration starts, so a
        /// deleted file is never queued.
        /// </summary>
        private void FileSearch(AggregationConfigTask device)
        {
            //Local scope for seeking file in the directory
            foreach (var url in device.directories.Keys)
            {
                if (Path.GetFileName(url).Contains(".alarm") || Path.GetFileName(url).Contains(".audit"))
                {
                    continue;//These alarm directories will be done in other place
                }

                if (device.purgeByDay != 0)
                {
                    DateTime dateChecker;

                    // The cutoff is midnight UTC purgeByDay days ago. For example, purgeByDay 30
                    // deletes any log dated before that midnight, including promoted day, month
                    // and year files, since only _sql and datacount logs are excluded.
                    dateChecker = DateTime.UtcNow.AddDays(-device.purgeByDay).Date;
                    foreach (var file in Directory.EnumerateFiles(url, "*.log", SearchOption.TopDirectoryOnly).Where(x => { return !x.EndsWith("_sql.log") && !x.Contains("datacount"); }))
                    {
                        PurgeFileByDay(file, dateChecker);
                    }
                }
                foreach (var file in Directory.EnumerateFiles(url, "-*.log", SearchOption.TopDirectoryOnly).Where(x => { return !x.EndsWith("_sql.log"); }))
                {
                    CategorizeFile(device, file, Path.GetDirectoryName(file));
                }
            }
        }

        /// <summary>
        /// Adds a "-" log's date to one of the task's queues for url, creating both queues for a
        /// new role. Splitting the name on dashes gives [YYYYMMDD] or [YYYYMMDD, HHMMSS]. In batch
        /// mode either form queues the date for tag splitting; otherwise the date is queued for
        /// promotion only when it is before today.
        /// </summary>
        private void CategorizeFile(AggregationConfigTask device, string filepath, string url)
        {
            try
            {
                if (!device.fileToExtract.ContainsKey(url)){//Check if role existed in queue list
                    device.fileToExtract.Add(url, new HashSet<string>());
                    device.fileToBatch.Add(url, new HashSet<string>());
                }
                dynamic fileName = Path.GetFileNameWithoutExtension(filepath).Split('-', StringSplitOptions.RemoveEmptyEntries);
                if (device.isBatch) {
                    if (fileName.Length == 1) { //YYYYMMDD
                        status.LogDebug($"Added file {filepath} to process list.");
                        device.fileToBatch[url].Add(fileName[0]);
                    }
                    else if (fileName.Length == 2)
                    {
                        status.LogDebug($"Added file {filepath} to process list.");
                        device.fileToBatch[url].Add(fileName[0]);
                    }

                }
                else
                {
                    if (ParseAPI.IsPreviousDate(fileName[0], "yyyyMMdd") && !device.fileToExtract[url].Contains(fileName[0]))
                    {
                        status.LogDebug($"Added date {fileName[0]} to promote list.");
                        device.fileToExtract[url].Add(fileName[0]);
                    }
                }
            }catch (Exception ex)
            {
                status.LogException(ex, "Failed to add " + filepath + " into file category");
            }
        }

        /// <summary>
        /// Drains the queues filled by CategorizeFile and QueueRepromotion; it is called under the
        /// fileToExtract lock. Promotion dates go to ManageFileData. Batch dates split the role's
        /// "-YYYYMMDD.log" by the trigger's tag names.
        /// </summary>
        private void ProcessFile(AggregationConfigTask device, List<string> taglist)
        {
            foreach (var fileList in device.fileToExtract.Where(x => x.Value.Any()))
            {
                foreach (string date in fileList.Value)
                {
                    ManageFileData(fileList.Key, date, device);
                }
                // Clearing the set while enumerating the dictionary is allowed because only the
                // set changes, not the dictionary. Dates whose promotion failed are cleared as
                // well.
                fileList.Value.Clear();
            }

            foreach (var fileList in device.fileToBatch.Where(x => x.Value.Any()))
            {
                foreach (string date in fileList.Value)
                {
                    string full_url = Path.Combine(fileList.Key, "-" + date + ".log");
                    var data = TORDEVAN.JsonFile.DeserializeObjectFromFile<Dictionary<string, List<List<dynamic>>>>(full_url);
                    string datacount_url = Path.Combine(fileList.Key, "datacount.log");
                    // Each trigger tag found in the day file moves to its own "TAG-YYYYMMDD.log",
                    // and datacount.log shifts its points from the date key to the "TAG-YYYYMMDD"
                    // key. For example, 5 points of tag T turn {"D":12} into {"D":7,"T-D":5}. The
                    // day file is rewritten after each tag and deleted once no tags remain.
                    foreach (var tag in taglist)
                    {
                        if (data.ContainsKey(tag))
                        {
                            string target_tag_url = Path.Combine(fileList.Key, tag + "-" + date + ".log");
                            status.LogDebug($"Batching file {target_tag_url}");
                            JsonFile.SerializeObjectToFile(new Dictionary<string, List<List<dynamic>>>() { { tag, data[tag] } }, target_tag_url, true);

                            Dictionary<string, long> datacountlog = JsonFile.DeserializeObjectFromFile<Dictionary<string, long>>(datacount_url);
                            int taglistCount = data[tag].Count();
                            string currentTag = tag + "-" + date;
                            datacountlog[date] -= taglistCount;
                            if (datacountlog.ContainsKey(currentTag)) { datacountlog[currentTag] += taglistCount; }
                            else { datacountlog.Add(currentTag, taglistCount); }
                            data.Remove(tag);

                            JsonFile.SerializeObjectToFile(datacountlog, datacount_url, true);
                            if (data.Any()) { JsonFile.SerializeObjectToFile(data, full_url, true); }
                            else { File.Delete(full_url); }
                        }
                    }
                }
                fileList.Value.Clear();
            }
        }

        /// <summary>
        /// Thins one log in place with the task's purge rules before it is combined for promotion;
        /// each rule is a separate pass over the result of the previous one. purgeByVal drops
        /// points closer in value to the last kept point than the threshold. purgeByPercentage
        /// drops points closer than that percent of the last kept value. purgeByInterval drops
        /// points fewer than that many seconds after it.
        /// </summary>
        private void PurgeDateData(string file, AggregationConfigTask device)
        {
            if (!device.purgeByVal.Any() && !device.purgeByPercentage.Any() && !device.purgeByInterval.Any()) { return; }
            var dic = JsonFile.DeserializeObjectFromFile<Dictionary<string, List<List<dynamic>>>>(file);
            // Example with threshold 1: values 10, 10.4, 10.9, 12 keep 10 and 12, because 10.4 and
            // 10.9 both lie within 1 of the kept 10.
            foreach (var datapoint in device.purgeByVal) { PurgePoints(dic, (last, point) => Math.Abs(PointNumber(point) - PointNumber(last)) < datapoint); }
            foreach (var datapoint in device.purgeByPercentage) { PurgePoints(dic, (last, point) => Math.Abs(PointNumber(point) - PointNumber(last)) < Math.Abs(PointNumber(last)) * datapoint / 100); }
            // A point with no readable time gives a null difference, so the comparison is false
            // and the point is kept.
            foreach (var datapoint in device.purgeByInterval) { PurgePoints(dic, (last, point) => (PointTime(point) - PointTime(last))?.TotalSeconds < datapoint); }
            JsonFile.SerializeObjectToFile(dic, file, false);
        }

        /* Per tag in time order, drop a point that lies within the band of the last kept one (non-numbers and points without a time are kept). */
        private static void PurgePoints(Dictionary<string, List<List<dynamic>>> dic, Func<List<dynamic>, List<dynamic>, bool> within)
        {
            foreach (var points in dic.Values)
            {
                List<dynamic> last = null;
                // Time order only decides which point counts as "last". RemoveAll keeps the list's
                // own order for the survivors. drop matches by reference, so two identical points
                // are judged separately.
                var drop = new HashSet<List<dynamic>>();
                foreach (var point in points.OrderBy(x => PointTime(x)))
                {
                    if (last != null && within(last, point)) { drop.Add(point); }
                    else { last = point; }
                }
                points.RemoveAll(drop.Contains);
            }
        }

        /// <summary>
        /// NaN for a missing, null or non-numeric value. NaN makes every band comparison false, so
        /// such points are kept and become the new reference.
        /// </summary>
        private static double PointNumber(List<dynamic> point) => point.Count > 1 && point[1] != null && ParseAPI.IsNumeric((object)point[1]) ? Convert.ToDouble((object)point[1]) : double.NaN;

        /// <summary>
        /// Promotes one date for one role. It collects every log for the date, thins and merges
        /// them, and repairs the points. It then writes the month and year summaries and renames
        /// each "-" file to its unprefixed name. Nothing happens for today's date, since a file is
        /// only taken when the date is before today.
        /// </summary>
        private void ManageFileData(string url, string date, AggregationConfigTask device)
        {
            string roleVal = url.Equals(device.url) ? "" : Path.GetFileName(url);

            List<string> filelist = new List<string>();
            Dictionary<string, List<List<dynamic>>> data = new Dictionary<string, List<List<dynamic>>>();
            // Sorted by path ascending, so points are combined in that file order; GetFileList's
            // own order does not carry through.
            foreach (string file in GetFileList(url, date).OrderBy(x => x))
            {
                try
                {
                    if (ParseAPI.IsPreviousDate(date, "yyyyMMdd"))
                    {
                        // Purging rewrites the file on disk before CombineData reads it again.
                        PurgeDateData(file, device);
                        data = CombineData(file, data);
                        filelist.Add(file);
                    }
                }
                catch (Exception ex) { status.LogException(ex, "Unable to process file " + file); }
            }

            if (filelist.Any())
            {
                // Order matters here. Non-scalar values become null before version strings are
                // stripped and timeout breakpoints are added, and GetYearData later treats those
                // nulls as data loss.
                SanitizeNonScalarValues(ref data);
                NormalizeVersionStrings(ref data);
                InsertTimeoutBreakpoints(ref data, device.timeout);

                if (string.IsNullOrEmpty(roleVal))
                {
                    status.LogDebug($"Promoting {date} to year and month data");
                }
                else
                {
                    status.LogDebug($"Promoting {date} to year and month data for role {roleVal}");
                }
                ExtractData(ref data, url, date);

                foreach (string file in filelist)
                {
                    string extractFile = Path.GetFileName(file);
                    // A "-" file becomes its unprefixed name, for example "-YYYYMMDD-HH.log"
                    // becomes "YYYYMMDD-HH.log". If that name already exists, its points are
                    // loaded first and the "-" points appended; the merge is written over it and
                    // the "-" file deleted. Unprefixed files in filelist stay where they are.
                    if (extractFile.StartsWith("-", StringComparison.Ordinal))
                    {
                        string targetFile = Path.Combine(Path.GetDirectoryName(file), extractFile.TrimStart('-'));
                        if (File.Exists(targetFile))
                        {
                            JsonFile.SerializeObjectToFile(CombineData(file, CombineData(targetFile)), targetFile, false);
                            File.Delete(file);
                        }
                        else
                        {
                            File.Move(file, targetFile);
                        }
                    }
                }
            }
            data.Clear();
        }

        /// <summary>
        /// Writes the month (YYYYMM.log) and year (YYYY.log) summaries for the promoted points.
        /// Points are grouped by the day of their own time, falling back to date when a point has
        /// none, so a point stamped on another day updates that day's summaries. Each summary file
        /// is loaded once per call and every day it receives is replaced, not appended. All loaded
        /// summaries are written back newest first, and then datacount.log is updated.
        /// </summary>
        private void ExtractData(ref Dictionary<string, List<List<dynamic>>> data, string url, string date)
        {
            try
            {
                int dataTag = data.Sum(x => x.Value.Count());
                var pointsByDay = new Dictionary<string, Dictionary<string, List<List<object>>>>();
                foreach (var pair in data)
                {
                    foreach (var point in pair.Value)
                    {
                        string pointDay = PointDayKey(point) ?? date;
                        if (!pointsByDay.TryGetValue(pointDay, out var dayPoints))
                        {
                            dayPoints = new Dictionary<string, List<List<object>>>();
                            pointsByDay[pointDay] = dayPoints;
                        }
                        if (!dayPoints.TryGetValue(pair.Key, out var tagPoints))
                        {
                            tagPoints = new List<List<object>>();
                            dayPoints[pair.Key] = tagPoints;
                        }
                        tagPoints.Add(point);
                    }
                }

                var monthCache = new Dictionary<string, Dictionary<string, List<List<dynamic>>>>();
                var yearCache = new Dictionary<string, Dictionary<string, List<List<dynamic>>>>();
                var orderedDays = pointsByDay.OrderBy(x => x.Key, StringComparer.Ordinal);
                foreach (var dayEntry in orderedDays.ToList())
                {
                    string dayKey = dayEntry.Key;
                    // Keys shorter than eight characters cannot yield a month and year and are
                    // skipped; PointDayKey always gives eight, so only a short date argument can
                    // produce one.
                    if (dayKey.Length < 8) continue;
                    string monthKey = dayKey.Substring(0, 6);
                    string yearKey = dayKey.Substring(0, 4);
                    var monthRecalculated = LoadSummary(monthCache, url, monthKey);
                    var yearRecalculated = LoadSummary(yearCache, url, yearKey);
                    // Removing the day before adding means re-promoting a date replaces the points
                    // already summarised for it instead of duplicating them.
                    RemoveDay(monthRecalculated, dayKey);
                    RemoveDay(yearRecalculated, dayKey);

                    foreach (var tagEntry in dayEntry.Value)
                    {
                        try
                        {
                            // GetYearData removes the points it picks from this list, so
                            // GetMonthData below only sees the rest, and the month pick needs more
                            // than two points left.
                            var yearPoints = tagEntry.Value;
                            var yearData = GetYearData(yearPoints);
                            if (yearRecalculated.ContainsKey(tagEntry.Key))
                                yearRecalculated[tagEntry.Key].AddRange(yearData);
                            else
                                yearRecalculated.Add(tagEntry.Key, yearData);

                            if (yearPoints.Count > 2)
                            {
                                var monthData = GetMonthData(yearPoints);
                                if (monthRecalculated.ContainsKey(tagEntry.Key))
                                    monthRecalculated[tagEntry.Key].AddRange(monthData);
                                else
                                    monthRecalculated.Add(tagEntry.Key, monthData);
                            }
                        }
                        catch (Exception ex) { status.LogException(ex, $"Failed to promote tag {tagEntry.Key} of {dayKey} to yearly/monthly data"); }
                    }
                }

                var monthCounts = new Dictionary<string, long>();
                var yearCounts = new Dictionary<string, long>();
                // Every loaded summary is written, including ones only cleared by RemoveDay; the
                // written counts replace their keys in datacount.log.
                foreach (var entry in yearCache)
                {
                    var summaryData = entry.Value;
                    SortPointsDescending(summaryData);
                    NormalizeVersionStrings(ref summaryData);

                    string target_url = Path.Combine(url, entry.Key + ".log");
                    JsonFile.SerializeObjectToLog(summaryData, target_url);
                    yearCounts[entry.Key] = summaryData.Sum(x => x.Value.Count());
                }

                foreach (var entry in monthCache)
                {
                    var summaryData = entry.Value;
                    SortPointsDescending(summaryData);
                    NormalizeVersionStrings(ref summaryData);

                    string target_url = Path.Combine(url, entry.Key + ".log");
                    JsonFile.SerializeObjectToLog(summaryData, target_url);
                    monthCounts[entry.Key] = summaryData.Sum(x => x.Value.Count());
                }

                SetDataCount(url, date, monthCounts, yearCounts);

            }
            catch (Exception ex)
            {
                status.LogException(ex, "Error while promoting to monthly and yearly data");
            }
        }

        /// <summary>
        /// Returns the cached summary for a month or year key, loading it from url/key.log on first
        /// use, or starting empty when the file does not exist. The same dictionary is returned for
        /// every later day, so edits for several days accumulate before the single write.
        /// </summary>
        private Dictionary<string, List<List<dynamic>>> LoadSummary(Dictionary<string, Dictionary<string, List<List<dynamic>>>> cache, string url, string key)
        {
            if (cache.TryGetValue(key, out var cached))
                return cached;

            string path = Path.Combine(url, key + ".log");
            var data = File.Exists(path)
                ? CombineData(path)
                : new Dictionary<string, List<List<dynamic>>>();
            SanitizeNonScalarValues(ref data);
            cache[key] = data;
            return data;
        }

        /// <summary>
        /// Drops every point whose own time falls on dayKey; points without a time never match and
        /// stay.
        /// </summary>
        private static void RemoveDay(Dictionary<string, List<List<dynamic>>> data, string dayKey)
        {
            foreach (var entry in data)
            {
                entry.Value.RemoveAll(p => PointDayKey(p) == dayKey);
            }
        }

        /// <summary>
        /// Newest first. Nullable.Compare ranks null below any time, and with the arguments
        /// swapped, points without a time go to the end.
        /// </summary>
        private static void SortPointsDescending(Dictionary<string, List<List<dynamic>>> data)
        {
            foreach (var entry in data)
            {
                entry.Value.Sort((a, b) => Nullable.Compare(PointTime(b), PointTime(a)));
            }
        }

        internal static DateTime? PointTime(List<dynamic> point) => TORDEVAN.JsonFile.PointTime(point);

        /// <summary>
        /// The yyyyMMdd of the point's time, or null when PointTime finds none; the DateTime is
        /// formatted as returned, with no time zone conversion.
        /// </summary>
        internal static string PointDayKey(List<dynamic> point)
        {
            DateTime? time = PointTime(point);
            if (!time.HasValue) return null;
            return time.Value.ToString("yyyyMMdd");
        }

        internal static void StripVersionStrings(Dictionary<string, List<List<dynamic>>> data) => TORDEVAN.JsonFile.StripVersionStrings(data);

        internal static bool IsVersionStamp(string str) => TORDEVAN.JsonFile.IsVersionStamp(str);

        /// <summary>
        /// Picks the points kept in the yearly summary: the largest and smallest value, every null
        /// value, and the first non-null after each run of nulls, marking where data stopped and
        /// resumed. The picks are removed from data and returned in index order. Example: values 5,
        /// null, null, 7, 3 pick indices 1 and 2 (the nulls), 3 (the recovery and the max) and 4
        /// (the min).
        /// </summary>
        private List<List<dynamic>> GetYearData(List<List<dynamic>> data)
        {
            List<dynamic> values = data.Select(x => x[1]).ToList();

            int minIndex = 0;
            int maxIndex = 0;
            var dataLost = new List<int>();
            bool nullConsecCheck = false;

            for (int x = 0; x < values.Count; x++)
            {
                if (values[x] == null) {
                    dataLost.Add(x);
                    nullConsecCheck = true;
                    continue;
                }
                else if (nullConsecCheck)
                {
                    dataLost.Add(x);
                }
                nullConsecCheck = false;
                // Numbers are compared as doubles. Other comparable values such as strings use the
                // comparer; a type mismatch throws and is ignored, leaving the current max and
                // min.
                if (ParseAPI.IsNumeric(values[x])) {
                    if (comparer.Compare(Convert.ToDouble(values[x]), Convert.ToDouble(values[maxIndex])) > 0)
                    {
                        maxIndex = x;
                    }
                    if (comparer.Compare(Convert.ToDouble(values[x]), Convert.ToDouble(values[minIndex])) < 0)
                    {
                        minIndex = x;
                    }
                }
                else if (values[x] is IComparable)
                {
                    try
                    {
                        if (comparer.Compare(values[x], values[maxIndex]) > 0)
                        {
                            maxIndex = x;
                        }
                        if (comparer.Compare(values[x], values[minIndex]) < 0)
                        {
                            minIndex = x;
                        }
                    }
                    catch (Exception) { }
                }
            }
            HashSet<int> indexList = new HashSet<int> { maxIndex, minIndex };
            indexList.UnionWith(dataLost);
            // With an empty list the starting indices of 0 would be out of range, so an empty pick
            // is returned instead.
            if (data.Any())
                return ExtractData(ref data, indexList);
            else
                return new List<List<dynamic>>();
        }

        /// <summary>
        /// Picks the monthly points from what GetYearData left: first and last, the pair around the
        /// largest time gap, and the pair around the largest value jump. Needs at least three
        /// points, which the caller ensures; pairs are scanned from index 1, and a failed
        /// conversion stops the jump search. Example: times 0, 10, 20, 50, 60, 70 with values 1, 1,
        /// 5, 5, 5, 5 give gap pair 2-3, jump pair 1-2 and ends 0 and 5, leaving out only index 4.
        /// </summary>
        private List<List<dynamic>> GetMonthData(List<List<dynamic>> data)
        {
            int checkPoint = 1;
            int maxIndex = 1;
            double maxValue = Math.Abs(double.Parse(data[2][0].ToString()) - double.Parse(data[1][0].ToString()));
            double maxCheckpointValue = 0.0;
            bool checkpointEnabled = true;
            for (int x = 1; x < data.Count - 1; x++)
            {
                double currVal = Math.Abs(double.Parse(data[x + 1][0].ToString()) - double.Parse(data[x][0].ToString()));
                if (currVal > maxValue) { maxValue = currVal; maxIndex = x; }
                if (checkpointEnabled) {
                    try
                    {
                        double currDiff = Math.Abs(Convert.ToDouble(data[x + 1][1]) - Convert.ToDouble(data[x][1]));
                        if (currDiff > maxCheckpointValue)
                        {
                            maxCheckpointValue = currDiff;
                            checkPoint = x;
                        }
                    }
                    catch (Exception) { checkpointEnabled = false; checkPoint = -1; }
                }
            }
            HashSet<int> indexList = new HashSet<int> { 0, data.Count - 1, maxIndex, maxIndex + 1 };
            if (checkPoint > 0) { indexList.Add(checkPoint); indexList.Add(checkPoint + 1); }
            return ExtractData(ref data, indexList);
        }

        /// <summary>
        /// Moves the points at the given indices out of data into a new list, lowest index first.
        /// Each earlier removal shifts later points left, which skipped corrects. Example: {1, 3}
        /// takes data[1], then data[2], which held the original index 3.
        /// </summary>
        private List<List<dynamic>> ExtractData(ref List<List<dynamic>> data, HashSet<int> indexList)
        {
            var trenddata = new List<List<dynamic>>();
            int skipped = 0;
            foreach (var id in indexList.OrderBy(x => x))
            {
                trenddata.Add(data[id - skipped]);
                data.RemoveAt(id - skipped++);
            }
            return trenddata;
        }

        /// <summary>
        /// Updates datacount.log under a file lock. An existing entry for the date is recounted
        /// from the files, and month and year entries are overwritten with the counts just written.
        /// A folder without datacount.log is skipped. If the lock is not obtained or an exception
        /// occurs, it sleeps 200 ms and calls itself, up to three retries; only an exception on the
        /// last try is logged.
        /// </summary>
        private void SetDataCount(string url, string date, Dictionary<string, long> monthCounts, Dictionary<string, long> yearCounts, int attempt = 0)
        {
            string datacount_url;
            try
            {
                datacount_url = Path.Combine(url, "datacount.log");
                if (!File.Exists(datacount_url))
                {
                    return;
                }

                bool locked = TORDEVAN.JsonFile.WithFileLock(datacount_url, () =>
                {
                    var datacount = JsonFile.DeserializeObjectFromFile<Dictionary<string, long>>(datacount_url)
                                    ?? new Dictionary<string, long>();
                    // Only an existing date entry is refreshed; a date that has no entry is not
                    // added here.
                    if (datacount.ContainsKey(date))
                    {
                        datacount[date] = LogReconciler.CountPointsForDate(url, date);
                    }
                    foreach (var pair in monthCounts) datacount[pair.Key] = pair.Value;
                    foreach (var pair in yearCounts) datacount[pair.Key] = pair.Value;
                    JsonFile.SerializeObjectToFile(datacount, datacount_url, true);
                }, 5000);
                if (!locked && attempt < 3)
                {
                    System.Threading.Thread.Sleep(200);
                    SetDataCount(url, date, monthCounts, yearCounts, attempt + 1);
                }
            }
            catch (Exception ex)
            {
                if (attempt < 3)
                {
                    System.Threading.Thread.Sleep(200);
                    SetDataCount(url, date, monthCounts, yearCounts, attempt + 1);
                }
                else
                {
                    status.LogException(ex, $"Failed to update datacount.log in {url} after {attempt} retries");
                }
            }
        }

        /// <summary>
        /// Appends a log's points to data per tag, creating data when null, and returns that same
        /// dictionary. Existing points come first, so CombineData(file, CombineData(target)) puts
        /// the target's points ahead of the file's. The file is read with read-write sharing, so a
        /// file still open for writing elsewhere can be read.
        /// </summary>
        private Dictionary<string, List<List<dynamic>>> CombineData(string filename, Dictionary<string, List<List<dynamic>>> data = null)
        {
            if (data == null)
                data = new Dictionary<string, List<List<dynamic>>>();

            Dictionary<string, List<List<dynamic>>> newData = TORDEVAN.JsonFile.DeserializeObject<Dictionary<string, List<List<dynamic>>>>(
                ReadAllTextShared(filename), true);

            foreach (var pair in newData)
            {
                if (data.ContainsKey(pair.Key))
                {
                    data[pair.Key].AddRange(pair.Value);
                }
                else
                {
                    data.Add(pair.Key, pair.Value);
                }
            }
            return data;
        }

        private void WriteToFile(ref Dictionary<string, List<List<dynamic>>> data, string filepath)
        {
            // Save file
            if (data.Where(x => x.Value.Any()).Any())
            {
                Stopwatch sw = new Stopwatch();
                sw.Start();
                JsonFile.SerializeObjectToLog(data, filepath);
                sw.Stop();
                status.LogInformation($"Successfully combine files into {Path.GetFileName(filepath)}. Time taken: {sw.ElapsedMilliseconds}ms.");
            }
        }

        /// <summary>
        /// Lists every log for the date in the folder: the "-date-*" parts, the unprefixed "date-*"
        /// parts, then "-date.log" and "date.log". _sql logs are skipped.
        /// </summary>
        private List<string> GetFileList(string url, string date)
        {
            List<string> result = Directory.EnumerateFiles(url, "-" + date + "-*.log", SearchOption.TopDirectoryOnly).Where(x => { return !x.EndsWith("_sql.log"); }).OrderByDescending(x => x).ToList();
            result.AddRange(Directory.EnumerateFiles(url, date + "-*.log", SearchOption.TopDirectoryOnly).Where(x => { return !x.EndsWith("_sql.log"); }).OrderByDescending(x => x).ToList());
            string mainfile = Path.Combine(url, "-" + date + ".log");
            if (File.Exists(mainfile)) { result.Add(mainfile); }
            mainfile = Path.Combine(url, date + ".log");
            if (File.Exists(mainfile)) { result.Add(mainfile); }

            return result;
        }

        /// <summary>
        /// Sorts each tag's points by time and marks gaps longer than timeout, measured in the
        /// units of the point's first element; zero or less disables this. After a non-null point
        /// whose next point is more than timeout later, a [time, null, "timeout"] point with the
        /// same time is inserted. A null "shutdown" point is dropped when the next point follows
        /// within timeout. Example with timeout 60000: [0, 1] then [100000, 2] gains [0, null,
        /// "timeout"] between them.
        /// </summary>
        private void InsertTimeoutBreakpoints(ref Dictionary<string, List<List<dynamic>>> data, long timeout)
        {
            if (timeout <= 0) return;

            foreach (var tag in data)
            {
                var points = tag.Value;
                if (points.Count < 2) continue;

                points.Sort((a, b) =>
                {
                    long timeA = Convert.ToInt64(a[0]);
                    long timeB = Convert.ToInt64(b[0]);
                    return timeA.CompareTo(timeB);
                });

                var newPoints = new List<List<dynamic>>();
                for (int i = 0; i < points.Count; i++)
                {
                    var currentPoint = points[i];

                    // Skip a null (down) point marked as shutdown when the next point follows within the timeout
                    if (currentPoint.Count >= 3 && currentPoint[1] == null && currentPoint[2]?.ToString() == "shutdown" && i < points.Count - 1)
                    {
                        var nextPoint = points[i + 1];
                        long currentTime = Convert.ToInt64(currentPoint[0]);
                        long nextTime = Convert.ToInt64(nextPoint[0]);

                        if (nextTime - currentTime <= timeout)
                        {
                            continue;
                        }
                    }

                    // Add breakpoint if gap > timeout
                    newPoints.Add(currentPoint);
                    if (i < points.Count - 1 && currentPoint[1] != null)
                    {
                        long currentTime = Convert.ToInt64(currentPoint[0]);
                        long nextTime = Convert.ToInt64(points[i + 1][0]);
                        if ((nextTime - currentTime) > timeout)
                        {
                            newPoints.Add(new List<dynamic> { currentPoint[0], null, "timeout" });
                        }
                    }
                }

                data[tag.Key].Clear();
                data[tag.Key].AddRange(newPoints);
            }
        }

        /// <summary>
        /// Removes from every point any element that is a four-digit string, whatever its position,
        /// shortening the point by one each time; [t, 5, "1234"] becomes [t, 5] and [t, "0042"]
        /// becomes [t].
        /// </summary>
        private void NormalizeVersionStrings(ref Dictionary<string, List<List<dynamic>>> data)
        {
            foreach (var tag in data)
            {
                foreach (var point in tag.Value)
                {
                    var cleanPoint = new List<dynamic>();
                    foreach (var element in point)
                    {
                        if (!(element is string str && IsVersionString(str)))
                        {
                            cleanPoint.Add(element);
                        }
                    }
                    point.Clear();
                    point.AddRange(cleanPoint);
                }
            }
        }

        /// <summary>
        /// Nulls the value of any point whose value was read as a JSON token, which for values
        /// deserialized as object means objects and arrays; the point keeps its length, so
        /// GetYearData later sees a null there.
        /// </summary>
        private void SanitizeNonScalarValues(ref Dictionary<string, List<List<dynamic>>> data)
        {
            foreach (var tag in data)
            {
                foreach (var point in tag.Value)
                {
                    if (point.Count >= 2 && point[1] is JToken)
                    {
                        // Preserve the 3rd element (pipeline status string) but drop [1].
                        point[1] = null;
                    }
                }
            }
        }

        /// <summary>
        /// True only for a four-character string made entirely of digits, such as "1234".
        /// </summary>
        private bool IsVersionString(string str)
        {
            return str != null && str.Length == 4 && str.All(char.IsDigit) && str != "null" && str != "timeout" && str != "shutdown";
        }

        #region report

        /// <summary>
        /// For each report layout, runs ProcessReportForRole for every data folder of the task: the
        /// direct subfolders not starting with "his.log.", plus the task folder itself as role "".
        /// Each role has its own catch, so one failing role does not stop the others.
        /// </summary>
        private void ProcessReportBatch(AggregationConfigTask device, DateTime triggerTime)
        {
            foreach (var layoutEntry in device.reportLayouts)
            {
                var (csvName, csvUrlName) = layoutEntry.Key;
                var layoutItems = layoutEntry.Value;

                // Discover roles the same way existing aggregation does
                var roles = new List<(string rolePath, string role)>();
                if (Directory.Exists(device.url))
                {
                    foreach (var dir in Directory.GetDirectories(device.url))
                    {
                        string dirName = Path.GetFileName(dir);
                        if (!dirName.StartsWith("his.log."))
                            roles.Add((dir, dirName));
                    }
                    roles.Add((device.url, "")); // root-level data
                }

                foreach (var (rolePath, role) in roles)
                {
                    try
                    {
                        ProcessReportForRole(device, csvName, csvUrlName, layoutItems,
                            rolePath, role, config.id, ((TORDEVAN.BaseConfigTask<AggregationConfigTask, AggregationConfigData, AggregationConfigDataCsv>)device).id, triggerTime);
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, $"Report '{csvUrlName}' failed for role '{role}'");
                    }
                }
            }
        }

        /// <summary>
        /// Builds one report for one role under his.log.report[/role]/moduleId/taskId[/csvName].
        /// The trigger's interval and any missing past interval go into hourly files as one JSON
        /// line {key: [epochMs, value]} each. Daily, monthly and yearly rollups are then recomputed
        /// for dates that gained a line. Searching the hourly file for "[epochMs," keeps a repeated
        /// trigger from appending the same interval twice.
        /// </summary>
        private void ProcessReportForRole(
            AggregationConfigTask device,
            string csvName,
            string csvUrlName,
            List<TORDEVAN.ReportLayoutItem> layoutItems,
            string rolePath,
            string role,
            string moduleId,
            string taskId,
            DateTime triggerTime)
        {
            string reportDir = Path.Combine(device.url, "his.log.report");
            if (!string.IsNullOrEmpty(role))
                reportDir = Path.Combine(reportDir, role);
            reportDir = Path.Combine(reportDir, moduleId, taskId);
            if (!string.IsNullOrEmpty(csvName))
                reportDir = Path.Combine(reportDir, csvName);

            Directory.CreateDirectory(reportDir);

            // Dates that received newly appended intervals
            var checkpointedIntervals = new HashSet<string>();

            // --- Current trigger: ensure its interval is in the hourly file ---
            string currentDate = triggerTime.ToString("yyyyMMdd");
            // The hour is padded to HHMMSS, so 09 gives "090000" and the file is
            // csvUrlName-YYYYMMDD-090000.log.
            string hourStr = triggerTime.ToString("HH").PadRight(6, '0');
            string hourlyFile = Path.Combine(reportDir, $"{csvUrlName}-{currentDate}-{hourStr}.log");
            long triggerEpochMs = new DateTimeOffset(triggerTime).ToUnixTimeMilliseconds();

            try
            {
                bool alreadyInHourly = false;
                if (File.Exists(hourlyFile))
                {
                    string epochStr = $"[{triggerEpochMs},";
                    foreach (string line in ReadLinesShared(hourlyFile))
                    {
                        if (line.Contains(epochStr)) { alreadyInHourly = true; break; }
                    }
                }

                // The source is the newest-named trend log of this hour in the role folder, read
                // as "YYYYMMDD-HH..." after any leading "-"; "!", "+", datacount and _sql logs are
                // left out. If there is no source or no computed value, nothing is appended.
                if (!alreadyInHourly)
                {
                    // New interval — compute from source logs
                    var sourceFile = Directory.EnumerateFiles(rolePath, "*.log", SearchOption.TopDirectoryOnly)
                        .Where(f => !f.EndsWith("_sql.log") && !Path.GetFileName(f).Contains("datacount"))
                        .Where(f =>
                        {
                            string n = Path.GetFileNameWithoutExtension(f);
                            if (n.StartsWith('!') || n.StartsWith('+')) return false;
                            string stem = n.TrimStart('-');
                            return stem.StartsWith(currentDate + "-" + triggerTime.ToString("HH"));
                        })
                        .OrderByDescending(f => f)
                        .FirstOrDefault();

                    if (sourceFile != null)
                    {
                        var rawData = CombineData(sourceFile);
                        var aggregated = ComputeReportAggregations(layoutItems, rawData);
                        if (aggregated.Any())
                        {
                            var data = new Dictionary<string, object>();
                            foreach (var kv in aggregated)
                                data[kv.Key] = new List<object> { triggerEpochMs, kv.Value };
                            AppendTextShared(hourlyFile, JsonFile.SerializeObject(data, Newtonsoft.Json.Formatting.None) + "\n");
                            checkpointedIntervals.Add(currentDate);
                            status.LogDebug($"Report '{csvUrlName}': appended {triggerEpochMs} to hourly {currentDate}-{hourStr} for role '{role}'");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                status.LogException(ex, $"Report '{csvUrlName}': failed current trigger {currentDate}-{triggerEpochMs}");
            }

            // --- Find and checkpoint all other past intervals ---
            var dateFileMap = new Dictionary<string, string>(); // key: "YYYYMMDD-HHMMSS", value: source file path

            // Collects every other dated "YYYYMMDD-HH..." trend log in the role folder, keyed by
            // date and time padded to six digits; the current trigger's hour is skipped. When a
            // "-" file and an unprefixed file give the same key, the first one enumerated is used.
            foreach (var file in Directory.EnumerateFiles(rolePath, "*.log", SearchOption.TopDirectoryOnly)
                .Where(f => !f.EndsWith("_sql.log") && !Path.GetFileName(f).Contains("datacount")))
            {
                string n = Path.GetFileNameWithoutExtension(file);
                if (n.StartsWith('!') || n.StartsWith('+')) continue;
                string stem = n.TrimStart('-');
                // Split on first dash: first part is YYYYMMDD, rest is HHMMSS
                if (stem.Length <= 9 || stem[8] != '-') continue;
                string dateOnly = stem.Substring(0, 8);
                if (!dateOnly.All(char.IsDigit)) continue;
                string timeOnly = stem.Substring(9);
                if (!timeOnly.All(char.IsDigit) || timeOnly.Length < 2) continue;

                // Normalise timeOnly to 6+ characters (pad if shorter)
                string ts = dateOnly + "-" + timeOnly.PadRight(6, '0');
                // Skip if this is the current trigger interval (already handled above)
                if (dateOnly == currentDate && timeOnly.PadRight(6, '0').Substring(0, 2) == triggerTime.ToString("HH")) continue;
                if (!dateFileMap.ContainsKey(ts))
                    dateFileMap[ts] = file;
            }

            // Example: a source keyed "YYYYMMDD-1234" gives time 123400 and the hourly file
            // csvUrlName-YYYYMMDD-120000.log. Its line is stamped with the epoch ms of that date
            // at 12:34:00.
            foreach (var kvp in dateFileMap)
            {
                kvp.Deconstruct(out var ts, out var sourceFile);
                string datePart = ts.Substring(0, 8);
                string timePart = ts.Substring(9).PadRight(6, '0');
                string datePlusHour = datePart + timePart.Substring(0, 2).PadRight(6, '0');
                string hourlyFile2 = Path.Combine(reportDir, $"{csvUrlName}-{datePart}-{datePlusHour.Substring(8).PadRight(6, '0').Substring(0, 2).PadRight(6, '0')}.log");

                try
                {
                    DateTime parsed = default;
                    TORDEVAN.ParseAPI.ToDateTime(datePart + timePart, "yyyyMMddHHmmss", out parsed);
                    long epochMs = new DateTimeOffset(parsed).ToUnixTimeMilliseconds();

                    // Check if already in hourly file
                    bool alreadyInHourly = false;
                    if (File.Exists(hourlyFile2))
                    {
                        string epochStr = $"[{epochMs},";
                        if (ReadLinesShared(hourlyFile2).Any(l => l.Contains(epochStr))) { alreadyInHourly = true; }
                    }
                    if (alreadyInHourly) continue;

                    var pastData = CombineData(sourceFile);
                    var aggregated = ComputeReportAggregations(layoutItems, pastData);
                    if (!aggregated.Any()) continue;

                    var data = new Dictionary<string, object>();
                    foreach (var kv in aggregated)
                        data[kv.Key] = new List<object> { epochMs, kv.Value };

                    AppendTextShared(hourlyFile2, JsonFile.SerializeObject(data, Newtonsoft.Json.Formatting.None) + "\n");
                    checkpointedIntervals.Add(datePart);
                    status.LogDebug($"Report '{csvUrlName}': appended {epochMs} to hourly {datePart}-{datePlusHour.Substring(8).PadRight(6, '0').Substring(0, 2).PadRight(6, '0')} for role '{role}'");
                }
                catch (Exception ex)
                {
                    status.LogException(ex, $"Report '{csvUrlName}': failed interval {ts}");
                }
            }

            // --- Roll up to daily/monthly/yearly if any new intervals were checkpointed ---
            if (!checkpointedIntervals.Any()) return;

            // Daily first, then monthly, then yearly, since each level reads the files the
            // previous level has just written.
            foreach (var day in checkpointedIntervals)
                RollupReportLevel(reportDir, csvUrlName, day, "daily");

            foreach (var month in checkpointedIntervals.Select(d => d.Substring(0, 6)).Distinct())
                RollupReportLevel(reportDir, csvUrlName, month, "monthly");

            foreach (var year in checkpointedIntervals.Select(d => d.Substring(0, 4)).Distinct())
                RollupReportLevel(reportDir, csvUrlName, year, "yearly");
        }

        /// <summary>
        /// Turns one source log into report values: one entry per layout item whose tag has points,
        /// keyed by item.ToKey(). Helper keys are added for later rollups: "._count" for avg,
        /// "._max"/"._min" for sub, "._bgn"/"._end" for dur. A continue inside the switch skips the
        /// item. Example: values 2, 4, 6 give avg 4 with ._count 3, or sub 4 with ._max 6 and ._min
        /// 2.
        /// </summary>
        private static Dictionary<string, object> ComputeReportAggregations(
            List<TORDEVAN.ReportLayoutItem> layoutItems,
            Dictionary<string, List<List<dynamic>>> rawData)
        {
            var result = new Dictionary<string, object>();

            foreach (var item in layoutItems)
            {
                if (!rawData.TryGetValue(item.Tag, out var points) || !points.Any())
                    continue;

                string itemKey = item.ToKey();
                string attr = item.Attr?.ToLower();

                var values = new List<double>();
                var longVals = new List<long>();
                // Times come from position 0 and numeric values from position 1; a time that
                // cannot convert is skipped on its own, and a non-numeric value is not collected.
                foreach (var p in points)
                {
                    if (p.Count >= 1 && p[0] != null)
                    {
                        try { longVals.Add(ReportGetLong(p[0])); } catch { }
                    }
                    if (p.Count >= 2 && p[1] != null && ReportIsNumeric(p[1]))
                        values.Add(ReportGetDouble(p[1]));
                }

                switch (attr)
                {
                    case "avg":
                        if (!values.Any()) continue;
                        result[itemKey] = values.Average();
                        result[itemKey + "._count"] = (long)values.Count;
                        break;
                    case "max":
                        if (!values.Any()) continue;
                        result[itemKey] = values.Max();
                        break;
                    case "min":
                        if (!values.Any()) continue;
                        result[itemKey] = values.Min();
                        break;
                    case "sum":
                        if (!values.Any()) continue;
                        result[itemKey] = values.Sum();
                        break;
                    case "sub":
                        if (!values.Any()) continue;
                        {
                            double maxVal = values.Max();
                            double minVal = values.Min();
                            result[itemKey] = maxVal - minVal;
                            result[itemKey + "._max"] = maxVal;
                            result[itemKey + "._min"] = minVal;
                        }
                        break;
                    // dur spans the earliest to the latest time of all points, whatever their
                    // values, and needs at least two times.
                    case "dur":
                        if (longVals.Count < 2) continue;
                        {
                            long minVal = longVals.Min();
                            long maxVal = longVals.Max();
                            result[itemKey] = maxVal - minVal;
                            result[itemKey + "._bgn"] = minVal;
                            result[itemKey + "._end"] = maxVal;
                        }
                        break;
                    default:
                        // No attribute: raw value from latest timestamp
                        if (!points.Any(v => v.Count >= 2 && v[1] != null)) continue;
                        // Latest by time; a point whose time fails to convert ranks as 0. The raw
                        // value is stored, so strings pass through unchanged.
                        var latest = points.Where(v => v.Count >= 2 && v[1] != null)
                            .OrderByDescending(v => { try { return (long)ReportGetLong(v[0]); } catch { return 0L; } })
                            .First();
                        result[itemKey] = ReportGetRaw(latest[1]);
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Combines the files one level down into csvUrlName-period.log. Daily reads the hourly
        /// files of a YYYYMMDD, monthly the daily files of a YYYYMM, yearly the monthly files of a
        /// YYYY. The wildcard also matches other levels and the target itself, which the suffix
        /// test removes. The result overwrites the target as one line stamped with the period
        /// start, so a YYYYMM period is stamped at day 01.
        /// </summary>
        private void RollupReportLevel(string reportDir, string csvUrlName, string period, string level)
        {
            try
            {
                var sourceFiles = Directory.EnumerateFiles(reportDir, csvUrlName + "-" + period + "*.log")
                    .Where(f => {
                        string suffix = Path.GetFileNameWithoutExtension(f).Substring(csvUrlName.Length + 1);
                        return level switch {
                            "daily" => suffix.Length > 8 && suffix[8] == '-', // YYYYMMDD-* (hourly files)
                            "monthly" => suffix.Length == 8 && suffix.All(char.IsDigit), // YYYYMMDD (daily files)
                            "yearly" => suffix.Length == 6 && suffix.All(char.IsDigit), // YYYYMM (monthly files)
                            _ => false
                        };
                    })
                    .OrderBy(f => f).ToList();

                if (!sourceFiles.Any()) return;

                string targetFile = Path.Combine(reportDir, csvUrlName + "-" + period + ".log");

                // Merge all source files
                var merged = new Dictionary<string, List<List<dynamic>>>();
                foreach (var file in sourceFiles)
                {
                    // Only the last non-blank line of each source file is read. An hourly file
                    // with several appended intervals contributes just its latest one, while daily
                    // and monthly files hold a single line.
                    foreach (string line in ReadLinesShared(file).Where(l => !string.IsNullOrWhiteSpace(l)).TakeLast(1))
                    {
                        try
                        {
                            // Lines that fail to parse are skipped; merged holds, per key, one
                            // [epochMs, value] entry per source file in file-name order.
                            var lineData = JsonFile.DeserializeObject<Dictionary<string, List<dynamic>>>(line, false);
                            if (lineData == null) continue;
                            foreach (var pair in lineData)
                            {
                                if (!merged.ContainsKey(pair.Key))
                                    merged[pair.Key] = new List<List<dynamic>>();
                                merged[pair.Key].Add(pair.Value);
                            }
                        }
                        catch { }
                    }
                }

                if (!merged.Any()) return;

                var aggregated = AggregateTimeSeries(merged);

                // Use period start as timestamp
                string periodForParse = period.Length == 6 ? period + "01" : period.Length == 4 ? period + "0101" : period;
                TORDEVAN.ParseAPI.ToDateTime(periodForParse, out var periodDate);
                long periodEpochMs = new DateTimeOffset(periodDate).ToUnixTimeMilliseconds();

                var data = new Dictionary<string, object>();
                foreach (var kv in aggregated)
                    data[kv.Key] = new List<object> { periodEpochMs, kv.Value };
                WriteTextShared(targetFile, JsonFile.SerializeObject(data, Newtonsoft.Json.Formatting.None) + "\n");
                status.LogDebug($"Report '{csvUrlName}': {level} rollup for {period}");
            }
            catch (Exception ex)
            {
                status.LogException(ex, $"Report '{csvUrlName}': {level} rollup failed for {period}");
            }
        }

        /// <summary>
        /// Combines per-interval report values into one value per key, reading each key's attribute
        /// from its text via ReportExtractAttr. Helper keys are not aggregated alone but read
        /// alongside their base key. Example for avg: 2 with count 1 and 5 with count 3 give (2 +
        /// 15) / 4 = 4.25 with count 4.
        /// </summary>
        private static Dictionary<string, object> AggregateTimeSeries(Dictionary<string, List<List<dynamic>>> data)
        {
            var result = new Dictionary<string, object>();

            foreach (string key in data.Keys.Where(k => !k.Contains("._")).ToList())
            {
                if (!data.ContainsKey(key) || !data[key].Any()) continue;

                string attr = ReportExtractAttr(key);
                try
                {
                    // Values are read as doubles. A key with a non-numeric value, such as a raw
                    // string from the default attribute, throws here and is left out of the
                    // result.
                    var values = data[key].Where(e => e.Count >= 2 && e[1] != null).Select(e => (double)ReportGetDouble(e[1])).ToList();
                    if (!values.Any()) continue;

                    switch (attr)
                    {
                        case "avg":
                            {
                                string countKey = key + "._count";
                                if (data.ContainsKey(countKey) && data[countKey].Any())
                                {
                                    var weights = data[countKey].Where(e => e.Count >= 2 && e[1] != null).Select(e => (long)ReportGetLong(e[1])).ToList();
                                    // avg is written only when there is exactly one count per
                                    // value; otherwise the key is omitted.
                                    if (weights.Count == values.Count)
                                    {
                                        double weightedSum = values.Zip(weights, (v, c) => v * c).Sum();
                                        long totalCount = weights.Sum();
                                        if (totalCount > 0)
                                        {
                                            result[key] = weightedSum / totalCount;
                                            result[countKey] = totalCount;
                                        }
                                    }
                                }
                            }
                            break;
                        case "max":
                            result[key] = values.Max();
                            break;
                        case "min":
                            result[key] = values.Min();
                            break;
                        case "sum":
                            result[key] = values.Sum();
                            break;
                        case "sub":
                            {
                                string maxKey = key + "._max";
                                string minKey = key + "._min";
                                if (!data.ContainsKey(maxKey) || !data.ContainsKey(minKey)) break;
                                double maxVal = data[maxKey].Where(e => e.Count >= 2 && e[1] != null).Select(e => (double)ReportGetDouble(e[1])).Max();
                                double minVal = data[minKey].Where(e => e.Count >= 2 && e[1] != null).Select(e => (double)ReportGetDouble(e[1])).Min();
                                result[key] = maxVal - minVal;
                                result[maxKey] = maxVal;
                                result[minKey] = minVal;
                            }
                            break;
                        case "dur":
                            {
                                string bgnKey = key + "._bgn";
                                string endKey = key + "._end";
                                if (!data.ContainsKey(bgnKey) || !data.ContainsKey(endKey)) break;
                                double minVal = data[bgnKey].Where(e => e.Count >= 2 && e[1] != null).Select(e => (double)ReportGetDouble(e[1])).Min();
                                double maxVal = data[endKey].Where(e => e.Count >= 2 && e[1] != null).Select(e => (double)ReportGetDouble(e[1])).Max();
                                result[key] = maxVal - minVal;
                                result[bgnKey] = minVal;
                                result[endKey] = maxVal;
                            }
                            break;
                        default:
                            // The default takes the value from the last source file in name order,
                            // now as a double.
                            result[key] = values.Last();
                            break;
                    }
                }
                catch { }
            }

            return result;
        }

        // Aggregate raw data records into a Dictionary<key, value> using attr-based consolidation
        private static Dictionary<string, object> RollupReportData(
            List<Dictionary<string, object>> sourceData)
        {
            var result = new Dictionary<string, object>();

            // Collect all base keys (non-attr slots)
            var allKeys = sourceData.SelectMany(r => r.Keys).Where(k => !k.Contains("._")).Distinct().ToList();

            foreach (var slotKey in allKeys)
            {
                string attr = ReportExtractAttr(slotKey);
                string countKey = slotKey + "._count";

                try
                {
                    switch (attr)
                    {
                        case "avg":
                            {
                                double weightedSum = 0;
                                long totalCount = 0;
                                foreach (var record in sourceData)
                                {
                                    if (!record.ContainsKey(slotKey) || !record.ContainsKey(countKey)) continue;
                                    if (record[slotKey] == null || record[countKey] == null) continue;
                                    weightedSum += ReportGetDouble(record[slotKey]) * ReportGetLong(record[countKey]);
                                    totalCount += ReportGetLong(record[countKey]);
                                }
                                if (totalCount <= 0) continue;
                                result[slotKey] = weightedSum / totalCount;
                                result[countKey] = totalCount;
                            }
                            break;
                        case "max":
                            {
                                var values = sourceData.Where(r => r.ContainsKey(slotKey) && r[slotKey] != null)
                                    .Select(r => ReportGetDouble(r[slotKey])).ToList();
                                if (!values.Any()) continue;
                                result[slotKey] = values.Max();
                            }
                            break;
                        case "min":
                            {
                                var values = sourceData.Where(r => r.ContainsKey(slotKey) && r[slotKey] != null)
                                    .Select(r => ReportGetDouble(r[slotKey])).ToList();
                                if (!values.Any()) continue;
                                result[slotKey] = values.Min();
                            }
                            break;
                        case "sum":
                            {
                                var values = sourceData.Where(r => r.ContainsKey(slotKey) && r[slotKey] != null)
                                    .Select(r => ReportGetDouble(r[slotKey])).ToList();
                                if (!values.Any()) continue;
                                result[slotKey] = values.Sum();
                            }
                            break;
                        case "sub":
                            {
                                string maxKey = slotKey + "._max";
                                string minKey = slotKey + "._min";
                                var maxValues = sourceData.Where(r => r.ContainsKey(maxKey) && r[maxKey] != null).Select(r => ReportGetDouble(r[maxKey])).ToList();
                                var minValues = sourceData.Where(r => r.ContainsKey(minKey) && r[minKey] != null).Select(r => ReportGetDouble(r[minKey])).ToList();
                                if (!maxValues.Any() || !minValues.Any()) continue;
                                double maxVal = maxValues.Max();
                                double minVal = minValues.Min();
                                result[slotKey] = maxVal - minVal;
                                result[maxKey] = maxVal;
                                result[minKey] = minVal;
                            }
                            break;
                        case "dur":
                            {
                                string bgnKey = slotKey + "._bgn";
                                string endKey = slotKey + "._end";
                                var bgnValues = sourceData.Where(r => r.ContainsKey(bgnKey) && r[bgnKey] != null).Select(r => ReportGetLong(r[bgnKey])).ToList();
                                var endValues = sourceData.Where(r => r.ContainsKey(endKey) && r[endKey] != null).Select(r => ReportGetLong(r[endKey])).ToList();
                                if (!bgnValues.Any() || !endValues.Any()) continue;
                                long minVal = bgnValues.Min();
                                long maxVal = endValues.Max();
                                result[slotKey] = maxVal - minVal;
                                result[bgnKey] = minVal;
                                result[endKey] = maxVal;
                            }
                            break;
                        default:
                            {
                                var latest = sourceData.LastOrDefault(r => r.ContainsKey(slotKey) && r[slotKey] != null);
                                if (latest != null) result[slotKey] = ReportGetRaw(latest[slotKey]);
                            }
                            break;
                    }
                }
                catch { }
            }

            return result;
        }

        private static string ReportExtractAttr(string key)
        {
            int dot = key.IndexOf('@');
            if (dot < 0) return null;
            int second = key.IndexOf('.', dot);
            if (second < 0) return null;
            return key.Substring(second + 1).ToLower();
        }

        /// <summary>
        /// A JValue counts only when it holds an integer or float, so a numeric string inside a
        /// JValue is rejected. Plain numbers count, and any other value counts when its text parses
        /// as a double in the current culture.
        /// </summary>
        private static bool ReportIsNumeric(object val)
        {
            if (val is JValue jv) return jv.Type == JTokenType.Integer || jv.Type == JTokenType.Float;
            if (val is int || val is long || val is float || val is double || val is decimal) return true;
            if (val != null && double.TryParse(val.ToString(), out _)) return true;
            return false;
        }

        private static double ReportGetDouble(object val)
        {
            if (val is JValue jv) return jv.Value<double>();
            return Convert.ToDouble(val);
        }

        private static long ReportGetLong(object val)
        {
            if (val is JValue jv) return jv.Value<long>();
            return Convert.ToInt64(val);
        }

        /// <summary>
        /// Lazy: the file opens when enumeration starts and closes when enumeration ends or the
        /// enumerator is disposed, as after Any, TakeLast or a break. Read-write sharing lets
        /// writers keep the file open meanwhile.
        /// </summary>
        private static IEnumerable<string> ReadLinesShared(string path)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sw = new StreamReader(fs);
            string line;
            while ((line = sw.ReadLine()) != null)
                yield return line;
        }

        private static string ReadAllTextShared(string path)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var sw = new StreamReader(fs);
            return sw.ReadToEnd();
        }

        /// <summary>
        /// Creates the file if it is missing and appends; read-write sharing lets readers such as
        /// ReadLinesShared hold it open meanwhile.
        /// </summary>
        private static void AppendTextShared(string path, string content)
        {
            using var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            using var sw = new StreamWriter(fs);
            sw.Write(content);
        }

        /// <summary>
        /// Creates or truncates the file, so each rollup fully replaces the previous content.
        /// </summary>
        private static void WriteTextShared(string path, string content)
        {
            using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            using var sw = new StreamWriter(fs);
            sw.Write(content);
        }

        /// <summary>
        /// Unwraps a JValue to its CLR value so the stored report value is a plain number or string
        /// rather than a token.
        /// </summary>
        private static object ReportGetRaw(object val)
        {
            return val is JValue jv ? jv.Value : val;
        }
        #endregion

        /// <summary>
        /// Runs at task start: builds or reuses the daily manifests of the alarm folders, then of
        /// the audit folders, and logs a summary. While the audit seed runs, a marker file holding
        /// the current epoch ms sits in his.log.audit. A stale marker is removed first, and the
        /// finally block removes the new one even when seeding throws. No marker is made when the
        /// audit folder does not exist.
        /// </summary>
        private void SeedManifestsIfMissing(AggregationConfigTask device)
        {
            if (!Directory.Exists(device.url)) return;
            Stopwatch sw = Stopwatch.StartNew();
            status.LogDebug("Manifest seed starting for " + device.url);
            var alarmResult = SeedFolder(device, "his.log.alarm", true);

            string auditDir = Path.Combine(device.url, "his.log.audit");
            string markerPath = null;
            bool markerCreated = false;
            (int roles, int written, int reused) auditResult = (0, 0, 0);
            try
            {
                if (Directory.Exists(auditDir))
                {
                    markerPath = Path.Combine(auditDir, AuditSeedMarkerName);
                    if (File.Exists(markerPath))
                    {
                        try { File.Delete(markerPath); } catch { }
                    }
                    File.WriteAllText(markerPath, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString());
                    markerCreated = true;
                    status.LogDebug("Audit manifest seed marker created at " + markerPath);
                }
                auditResult = SeedFolder(device, "his.log.audit", false);
            }
            finally
            {
                if (markerCreated && markerPath != null)
                {
                    try
                    {
                        if (File.Exists(markerPath)) File.Delete(markerPath);
                        status.LogDebug("Audit manifest seed marker released at " + markerPath);
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, "Failed to release audit seed marker " + markerPath);
                    }
                }
            }
            sw.Stop();
            status.LogInformation($"Manifest seed complete for {device.url} in {sw.ElapsedMilliseconds}ms | " +
                $"alarm: roles={alarmResult.roles}, written={alarmResult.written}, reused={alarmResult.reused} | " +
                $"audit: roles={auditResult.roles}, written={auditResult.written}, reused={auditResult.reused}");
        }

        /// <summary>
        /// Visits the base folder and its direct subfolders. An existing manifest is reused; for
        /// alarms its daily counts are loaded into alarmCountsByRole under fileLock, so
        /// closed-alarm increments continue from them. A missing manifest is rebuilt from the logs.
        /// Returns the folder count with the written and reused tallies; a failed folder is logged
        /// and counted in neither.
        /// </summary>
        private (int roles, int written, int reused) SeedFolder(AggregationConfigTask device, string subdir, bool isAlarm)
        {
            string baseDir = Path.Combine(device.url, subdir);
            if (!Directory.Exists(baseDir)) return (0, 0, 0);

            var dirs = Directory.GetDirectories(baseDir).ToList();
            dirs.Add(baseDir);
            int written = 0;
            int reused = 0;
            foreach (string dir in dirs)
            {
                try
                {
                    if (TORDEVAN.ManifestWriter.Exists(dir))
                    {
                        if (isAlarm)
                        {
                            var daily = TORDEVAN.ManifestWriter.ReadDaily(dir);
                            lock (fileLock)
                            {
                                alarmCountsByRole[dir] = daily;
                            }
                        }
                        reused++;
                    }
                    else
                    {
                        RegenerateManifestFromLogs(dir, isAlarm, device.manifestSanityWindowYears);
                        written++;
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Manifest seed failed for " + dir);
                }
            }
            return (dirs.Count, written, reused);
        }

        /// <summary>
        /// Rebuilds a folder's daily counts from its logs, taking the day from each file name.
        /// Alarm folders read only "!" files and count, per line, the alarms whose first event has
        /// state "7". Audit folders read every log except datacount ones and count distinct state
        /// "7" events. Files sharing a day add up, so "!D-1.log" and "!D-2.log" both feed day D.
        /// </summary>
        private void RegenerateManifestFromLogs(string dir, bool isAlarm, int windowYears)
        {
            var files = Directory.EnumerateFiles(dir, "*.log", SearchOption.TopDirectoryOnly).Where(f =>
            {
                string name = Path.GetFileName(f);
                if (name.StartsWith("datacount")) return false;
                if (isAlarm && !name.StartsWith("!")) return false;
                return true;
            }).ToList();

            var daily = new Dictionary<string, long>();
            foreach (string file in files)
            {
                string day = ExtractYyyyMmDd(Path.GetFileNameWithoutExtension(file));
                if (day == null) continue;
                long count = isAlarm ? CountTopLevelKeys(file) : CountState7Events(file, windowYears);
                if (!daily.ContainsKey(day)) daily[day] = 0;
                daily[day] += count;
            }
            TORDEVAN.ManifestWriter.Write(dir, daily);
            if (isAlarm)
            {
                lock (fileLock)
                {
                    alarmCountsByRole[dir] = new Dictionary<string, long>(daily);
                }
            }
        }

        private long CountLines(string path)
        {
            long count = 0;
            foreach (string line in ReadLinesShared(path))
            {
                if (!string.IsNullOrWhiteSpace(line)) count++;
            }
            return count;
        }

        /// <summary>
        /// Counts events whose second item is an array starting with "7" and whose numeric time
        /// passes FilterEvaluator.IsPlausibleEpoch for the window. An event is counted once per tag
        /// name and time within this file, not across files. Unparsable lines are skipped with a
        /// debug log.
        /// </summary>
        private long CountState7Events(string path, int windowYears)
        {
            long count = 0;
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (string line in ReadLinesShared(path))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    foreach (JProperty prop in JObject.Parse(line).Properties())
                    {
                        if (!(prop.Value is JArray events)) continue;
                        foreach (JToken evt in events)
                        {
                            if (!(evt is JArray point) || point.Count < 2) continue;
                            if (!(point[1] is JArray state) || state.Count < 1 || !state[0].ToString().Equals("7")) continue;
                            if (point[0].Type != JTokenType.Integer && point[0].Type != JTokenType.Float) continue;
                            long epochMs = point[0].Value<long>();
                            if (!TORDEVAN.DXHist.FilterEvaluator.IsPlausibleEpoch(epochMs, windowYears)) continue;
                            if (seen.Add($"{prop.Name}-{epochMs}")) count++;
                        }
                    }
                }
                catch (Exception ex)
                {
                    status.LogDebug("Skipped non-JSON audit line in " + Path.GetFileName(path) + ": " + ex.Message);
                }
            }
            return count;
        }

        /// <summary>
        /// Strips leading "!", "-" and "+" and returns the first eight characters when all are
        /// digits, so "!12345678-1" gives "12345678"; otherwise it returns null and the caller
        /// skips the file.
        /// </summary>
        private static string ExtractYyyyMmDd(string nameNoExt)
        {
            if (string.IsNullOrEmpty(nameNoExt)) return null;
            string trimmed = nameNoExt.TrimStart('!', '-', '+');
            if (trimmed.Length < 8) return null;
            string day = trimmed.Substring(0, 8);
            foreach (char ch in day)
            {
                if (ch < '0' || ch > '9') return null;
            }
            return day;
        }

        /// <summary>
        /// Counts, line by line, the alarms whose first event has state "7"; with the state-7-first
        /// order kept by the closing code and FixClosedAlarmOrdering, that is each group holding a
        /// state 7 event. No duplicate check is made across lines.
        /// </summary>
        private long CountTopLevelKeys(string path)
        {
            long count = 0;
            foreach (string line in ReadLinesShared(path))
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                try
                {
                    foreach (JProperty prop in JObject.Parse(line).Properties())
                    {
                        if (!(prop.Value is JArray events) || events.Count == 0) continue;
                        if (!(events[0] is JArray first) || first.Count < 2) continue;
                        if (first[1] is JArray state && state.Count >= 1 && state[0].ToString().Equals("7")) count++;
                    }
                }
                catch (Exception ex)
                {
                    status.LogDebug("Skipped non-JSON line in " + Path.GetFileName(path) + ": " + ex.Message);
                }
            }
            return count;
        }

        /// <summary>
        /// Static, so one lock covers all instances and tasks; it serializes edits of closed-alarm
        /// logs and access to alarmCountsByRole.
        /// </summary>
        private static object fileLock = new object();

        /// <summary>
        /// Returns the first element of the event's second item; events read from JSON carry it as
        /// a JArray, events built in memory as a List&lt;object&gt;, and "" is returned when
        /// neither applies. Used by the closed-alarm sort.
        /// </summary>
        internal static string GetEventKind(System.Collections.Generic.List<object> evt)
        {
            if (evt.Count > 1)
            {
                if (evt[1] is Newtonsoft.Json.Linq.JArray ja2 && ja2.Count > 0) return ja2[0].ToString();
                if (evt[1] is List<object> lo2 && lo2.Count > 0) return lo2[0].ToString();
            }
            return "";
        }

        /// <summary>
        /// Same extraction as GetEventKind, used by the ordering in FixClosedAlarmOrdering.
        /// </summary>
        internal static string GetEventKindValue(System.Collections.Generic.List<object> evt)
        {
            if (evt.Count > 1)
            {
                if (evt[1] is Newtonsoft.Json.Linq.JArray ja2 && ja2.Count > 0) return ja2[0].ToString();
                if (evt[1] is List<object> lo2 && lo2.Count > 0) return lo2[0].ToString();
            }
            return "";
        }

        /// <summary>
        /// Per role folder, closed-alarm counts by yyyyMMdd that mirror the folder's manifest;
        /// filled by seeding or on the first closed alarm, and static so all instances share it.
        /// </summary>
        private static Dictionary<string, Dictionary<string, long>> alarmCountsByRole = new Dictionary<string, Dictionary<string, long>>();
        private const string AuditSeedMarkerName = ".manifest-seed.lock";
    }
}
