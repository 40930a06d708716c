/*
 * Answers historian queries that arrive over MQTT and streams historian log folders back out as
 * MQTT topics. StartTask builds role-keyed queues from the folder layout, publishes buffered
 * history and count manifests, installs file watchers, and registers two trigger callbacks: one
 * drains FileBatch requests through ExtractFile, the other runs a daily retained-topic sweep and
 * PublishToBuffer. ProcessChange sends each incoming '?' request by topic to the onlog, onalm,
 * onaudit and onreport handlers, which read files under the task url and reply through tags.Set.
 * Watcher callbacks feed the queues or one-shot debounce timers. Onlog publishes go through
 * PublishPossiblySplit, which records part counts and retained topics so
 * ClearExpiredRetainedTopics can empty them later.
 */
using TORDEVAN;
using TORDEVAN.DXHist;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace dxhisque
{
    public class HistorianQuery : DXModule<QueryConfig, QueryConfigTask, QueryConfigJson, QueryConfigTaskJson>
    {
        #region Base Implementations
        protected override ModuleType DEFAULT_MODULETYPE => ModuleType.AuxillaryType;
        protected override string DEFAULT_ADDINNAME => "Historian Query";
        protected override string CSV_DEFAULT_CONTENT => "disable,name,description\n";
        /// <summary>
        /// In these patterns '+' is the MQTT single-level wildcard and '#' matches every remaining
        /// level, so onreport/# also brings in the deeper report topics whose tail ProcessChange
        /// passes on as subPath. The solvalor.csv entry delivers the CSV that ProcessChange feeds
        /// into each task's AlarmIdMessageStore.
        /// </summary>
        protected override HashSet<string> CUSTOMIZE_TOPICS => new HashSet<string> { "xda.json://+/+/onlog/?", "xda.json://+/+/onalm/?", "xda.json://+/+/onaudit/?", "xda.json://+/+/onreport/#", "xda.json://+/+/onaudit/count/+/boundary", "xda.json://+/+/onaudit/count/l/+", "xda.csv://+/+/solvalor.csv" };

        /// <summary>
        /// Request topic for onlog queries. ProcessChange compares payload topics to it exactly, so
        /// sub-topics of onlog are not treated as requests.
        /// </summary>
        private readonly string onrequest;
        #endregion

        // Persistent watcher across role configs
        private FileSystemWatcher watcher = new FileSystemWatcher();

        // Manifest publishing watchers (one per subfolder + one for the root)
        private readonly List<FileSystemWatcher> manifestWatchers = new List<FileSystemWatcher>();
        /// <summary>
        /// Guards manifestWatchers. The list is appended both from StartTask and from
        /// directory-created callbacks, which run on watcher threads.
        /// </summary>
        private readonly object manifestWatcherLock = new object();
        /// <summary>
        /// Pending one-shot timers keyed by role folder path. A new event for the same folder
        /// disposes the pending timer and starts a fresh one, so a burst of events leads to a
        /// single publish after the last one.
        /// </summary>
        private readonly Dictionary<string, Timer> manifestDebounce = new Dictionary<string, Timer>();

        // Filtered-manifest watchers for his.log.audit and his.log.alarm (datacount_p_*.json,
        // datacount_l_*.json). One per subfolder.
        private readonly List<FileSystemWatcher> filteredManifestWatchers = new List<FileSystemWatcher>();
        /// <summary>
        /// Keyed by the full path of the filtered manifest. The dictionary itself is the lock
        /// object, while filteredManifestWatchers is locked on its own instance.
        /// </summary>
        private readonly Dictionary<string, Timer> filteredManifestDebounce = new Dictionary<string, Timer>();

        // Watchers on his.log.audit (and his.log.audit/<role>) that re-publish the retained
        // daily snapshot (onaudit/<date>) when the archive logger appends events.
        private readonly List<FileSystemWatcher> auditLogWatchers = new List<FileSystemWatcher>();
        /// <summary>
        /// Guards auditLogWatchers, which is appended from the audit-root creation watcher as new
        /// role folders appear.
        /// </summary>
        private readonly object auditLogWatcherLock = new object();
        /// <summary>
        /// Keyed by "&lt;roleDir&gt;::&lt;date&gt;", so a primary day file and its _sql sibling
        /// share one pending republish.
        /// </summary>
        private readonly Dictionary<string, Timer> auditLogDebounce = new Dictionary<string, Timer>();
        // Today's file is still being written, so it waits longer (1s) for the current burst to settle
        // before publishing. Past-day files use the short debounce.
        private const int ManifestDebounceMs = 200;
        /// <summary>
        /// Debounce delays in milliseconds. Each new event restarts the wait, so with 200 ms,
        /// writes at 0, 100 and 250 ms publish once at about 450 ms.
        /// </summary>
        private const int FilteredManifestDebounceMs = 200;
        private const int AuditLogPastDayDebounceMs = 200;
        private const int AuditLogTodayDebounceMs = 1000;
        /// <summary>
        /// Size limit handed to JsonFile.SplitObjectOfArrays. 16777216 bytes is 16 MiB; payloads
        /// the splitter divides go to continuation topics.
        /// </summary>
        private const long ONLOG_SPLIT_CAP_BYTES = 16777216L;

        // Topics already warned about (so a misconfigured role logs once, not on every change).
        private readonly ConcurrentDictionary<string, byte> _warnedBadRole = new();

        // Track read times per file
        private ConcurrentDictionary<string, DateTime> lastRead = new ConcurrentDictionary<string, DateTime>();
        // Last published part-topic count per onlog base topic, used to clear any now-unused
        // continuation topics so a split is never read with a stale continuation.
        private readonly ConcurrentDictionary<string, int> onlogPartN = new ConcurrentDictionary<string, int>();
        // onlog base topics this run published RETAINED, so the periodic cleanup can clear expired ones.
        private readonly ConcurrentDictionary<string, byte> retainedOnlog = new ConcurrentDictionary<string, byte>();
        /// <summary>
        /// Changed onlog file paths queued per role folder name, with "" for the device root.
        /// ChangedFile fills these queues and PublishToBuffer removes at most one path per queue on
        /// each trigger.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentQueue<string>> filelist = new ConcurrentDictionary<string, ConcurrentQueue<string>>();
        /// <summary>
        /// Alarm file queues keyed by role subfolder of his.log.alarm, with "" for the alarm root.
        /// ChangedFile only enqueues into keys that StartTask created, so a role folder that
        /// appears later is not streamed from here.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentQueue<string>> alarmList = new ConcurrentDictionary<string, ConcurrentQueue<string>>();
        /// <summary>
        /// Audit file queues, keyed the same way as alarmList but for his.log.audit.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentQueue<string>> auditList = new ConcurrentDictionary<string, ConcurrentQueue<string>>();
        /// <summary>
        /// Report file queues keyed by report folder name. ChangedFile only uses the
        /// "his.log.report" key; the other keys are filled by StartTask when buffer is 0.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentQueue<string>> reportList = new ConcurrentDictionary<string, ConcurrentQueue<string>>();
        /// <summary>
        /// Chooses between flat onlog topics ("onlog/&lt;name&gt;") and date-path topics, and also
        /// sets the continuation separator used when splitting. StartTask assigns it from the
        /// device's rotation flag, and one value is shared by all tasks.
        /// </summary>
        private bool onlogRotate;
        // Day of the last retained-topic cleanup.
        private DateTime lastCleanupDate = DateTime.MinValue;
        // Per-url cache of role folder names, with the time they were read.
        private readonly ConcurrentDictionary<string, (DateTime at, HashSet<string> roles)> _roleFolders =
            new ConcurrentDictionary<string, (DateTime at, HashSet<string> roles)>();

        public HistorianQuery(CommandLineOption _cmdline, ILogger<HistorianQuery> _logger, IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime)
        {
            // Fixed here and never reassigned, so the onlog request topic is exactly "onlog".
            onrequest = "onlog";
        }
        #region User Implimentations

        // Receive data from MQTT.
        protected override void ProcessChange(List<TagData> data, string topicSrc, string topicDst)
        {
            // A null or empty batch returns at once. Any other batch is cleared after dispatch,
            // including when the source project check below skips it.
            if (data == null || !data.Any()) return;

            try
            {
                // Changes whose source equals a configured server's project are not handled. Any
                // other change is dispatched once for each configured task, using that task's url
                // and its own alarm message store.
                if (!config.servers.Any((x) => x.project.Equals(topicSrc)))
                {
                    config.task.ForEach(x =>
                    {
                        // A request addressed to a non-role project (or with no role segment) is a query
                        // for the project's own data, not a role filter.
                        var role = topicDst == topicSrc.Split('.').First() || config.projects.Contains(topicDst) || Common.IsNoRole(topicDst) ? "" : topicDst;
                        // An invalid role name drops every payload for this task. RoleNameOk logs
                        // the warning only once per name.
                        if (!RoleNameOk(role)) return;

                        // Only tags named "?" carry requests. For onlog the value is the JSON
                        // request that ProcessRequest parses.
                        foreach (var payload in data.Where(d => d.Name.Equals("?") && d.Topic.Equals(onrequest)))
                        {
                            ProcessRequest(payload.Value.ToString(), role, x.url);
                        }
                        foreach (var payload in data.Where(d => d.Name.Equals("?") && d.Topic.Equals("onalm")))
                        {
                            var query = payload.Value.ToString();
                            // A value of the form {"count": true} asks for the datacount.json
                            // manifests, not for alarm events.
                            if (IsCountRequest(query))
                                ProcessAlarmCount(x.url);
                            else
                                ProcessAlarm(query, x.url, role);
                        }
                        // Count requests are answered first and one at a time; the next query
                        // picks up only the payloads that are not count requests.
                        foreach (var payload in data.Where(d => d.Name.Equals("?") && d.Topic.Equals("onaudit")).ToList())
                        {
                            if (IsCountRequest(payload.Value.ToString()))
                                ProcessAuditCount(x.url);
                        }
                        var auditPayloads = data.Where(d => d.Name.Equals("?") && d.Topic.Equals("onaudit"))
                            .Where(p => !IsCountRequest(p.Value.ToString())).ToList();
                        // Non-count audit queries run in parallel, with at most one worker per
                        // processor. Each ProcessAudit call reads its own day files and publishes
                        // its own replies.
                        if (auditPayloads.Count > 0)
                        {
                            // Audit requests are processed in parallel.
                            Parallel.ForEach(auditPayloads, new ParallelOptions { MaxDegreeOfParallelism = Environment.ProcessorCount }, payload =>
                                ProcessAudit(payload.Value.ToString(), x.url, role));
                        }
                        foreach (var payload in data.Where(d => d.Name.Equals("?") && d.Topic.StartsWith("onreport")))
                        {
                            // The text after "onreport/" becomes the sub-path. For example
                            // "onreport/Area/Pump" gives "Area/Pump", and a bare "onreport" gives
                            // "".
                            var subPath = payload.Topic.Length > "onreport".Length
                                ? payload.Topic.Substring("onreport/".Length)
                                : "";
                            ProcessReport(payload.Value.ToString(), x.url, role, subPath);
                        }
                        foreach (var payload in data.Where(d => d.Name.Equals("solvalor.csv") && d.Topic.Equals("")))
                        {
                            try
                            {
                                // Each task gets its alarm message store the first time a
                                // solvalor.csv payload arrives. A failed ingest is logged and does
                                // not stop the other payloads.
                                if (x.alarmIdMessageStore == null)
                                    x.alarmIdMessageStore = new AlarmIdMessageStore();
                                x.alarmIdMessageStore.IngestCsv(payload.Value?.ToString());
                            }
                            catch (Exception ex)
                            {
                                status.LogException(ex, "Failed to ingest solvalor.csv into AlarmIdMessageStore");
                            }
                        }
                        foreach (var payload in data.Where(d => d.Name == "boundary" && d.Topic != null
                            && d.Topic.StartsWith("onaudit/count/")))
                        {
                            try
                            {
                                var project = topicSrc.Split('.').FirstOrDefault() ?? "";
                                // The request id is everything after "onaudit/count/" in the topic
                                // of a tag named "boundary". For "onaudit/count/abc" it is "abc",
                                // and the reply goes to onaudit/count/abc/boundary.
                                var requestId = payload.Topic.Substring("onaudit/count/".Length);
                                HandleAuditBoundaryRequest(project, role, payload.Value?.ToString(), requestId, x);
                            }
                            catch (Exception ex)
                            {
                                status.LogException(ex, $"Failed to handle count/boundary request browserId={payload.Topic}");
                            }
                        }
                        foreach (var payload in data.Where(d => d.Topic == "onaudit/count/l"
                            && !string.IsNullOrEmpty(d.Name)))
                        {
                            try
                            {
                                var value = payload.Value?.ToString();
                                // A value that parses to an object holding a "daily" key is
                                // skipped. Any other value, including an empty one, triggers the
                                // cache lookup named by the tag. A value that is not a JSON object
                                // throws and is logged.
                                if (!string.IsNullOrWhiteSpace(value) && JObject.Parse(value).ContainsKey("daily"))
                                    continue;
                                HandleLiveFilterCacheLookup(role, payload.Name, x);
                            }
                            catch (Exception ex)
                            {
                                status.LogException(ex, $"Failed to handle live filter cache lookup hash={payload.Name}");
                            }
                        }
                    });
                }
                // data is consumed entirely above.
                data.Clear();
            }
            catch (Exception ex)
            {
                status.LogException(ex, $"Failed to process data changes of {data.Count} tag(s).");
            }
        }

        // Request shape:
        //   { "date": "YYYYMMDD", "tStart": <epoch-ms|null>, "tEnd": <epoch-ms|null>,
        //     "filter": { "col": ["v1","v2"], ... } }
        // Counts the filtered lines of the day file as a whole and inside [tStart, tEnd];
        // outside = whole - inside.
        private void HandleAuditBoundaryRequest(string project, string role, string payloadStr, string reqId, QueryConfigTask task)
        {
            // A request without an id or a payload gets no reply, because there is no topic to
            // answer on.
            if (string.IsNullOrWhiteSpace(reqId)) return;
            if (string.IsNullOrWhiteSpace(payloadStr)) return;

            var root = JObject.Parse(payloadStr);
            var date = UnwrapTagValue(root["date"])?.ToString();
            if (string.IsNullOrWhiteSpace(date)) return;
            // Either bound may be missing or null. It is then passed on as null and echoed back as
            // null in the reply.
            long? tStart = TryUnwrapLong(root["tStart"]);
            long? tEnd = TryUnwrapLong(root["tEnd"]);
            var filterObj = UnwrapTagValue(root["filter"]) as JObject;

            // Resolve the file before counting so a missing file costs no scan.
            var roleDir = ResolveAuditRoleDir(task.url, role);
            // A missing role folder or day file is still answered, with outside = 0, so the
            // requester gets a reply without a file scan.
            if (roleDir == null) { PublishBoundaryResponse(role, date, 0L, tStart, tEnd, reqId); return; }
            var filePath = Path.Combine(roleDir, date + ".log");
            // Containment is checked because the date comes from the request; a value with path
            // segments could otherwise point outside the role folder.
            if (!IsWithinFolder(roleDir, filePath) || !File.Exists(filePath)) { PublishBoundaryResponse(role, date, 0L, tStart, tEnd, reqId); return; }

            var filter = filterObj != null ? FilterSpec.FromJson(filterObj) : null;
            // The total count uses only the column filters and no time range, so it covers the
            // whole day file.
            var totalFilter = new FilterSpec();
            if (filter != null && !filter.IsEmpty())
            {
                foreach (var kvp in filter.ColsCi) totalFilter.ColsCi[kvp.Key] = kvp.Value;
                foreach (var kvp in filter.Exact) totalFilter.Exact[kvp.Key] = kvp.Value;
            }

            var total = FilterEvaluator.CountInFile(filePath, totalFilter, task.alarmIdMessageStore, 10);

            long inside;
            // With neither bound, inside equals total and outside becomes 0. Otherwise the same
            // column filters are counted again with the time range added.
            if (tStart.HasValue || tEnd.HasValue)
            {
                var insideFilter = new FilterSpec
                {
                    TimeRangeStart = tStart,
                    TimeRangeEnd = tEnd
                };
                if (filter != null && !filter.IsEmpty())
                {
                    foreach (var kvp in filter.ColsCi) insideFilter.ColsCi[kvp.Key] = kvp.Value;
                    foreach (var kvp in filter.Exact) insideFilter.Exact[kvp.Key] = kvp.Value;
                }
                inside = FilterEvaluator.CountInFile(filePath, insideFilter, task.alarmIdMessageStore, 10);
            }
            else
            {
                inside = total;
            }

            // Worked example: 120 matching lines in the day and 90 inside [tStart, tEnd] give
            // outside = 30. The clamp keeps the result at 0 or above if inside ever exceeds total.
            var outside = Math.Max(0L, total - inside);
            PublishBoundaryResponse(role, date, outside, tStart, tEnd, reqId);
        }

        private void PublishBoundaryResponse(string role, string date, long outside, long? tStart, long? tEnd, string browserId)
        {
            // The reply topic is built from the request id, for example
            // onaudit/count/abc/boundary. The compact JSON echoes date, outside, tStart and tEnd.
            var topic = "onaudit/count/" + browserId + "/boundary";
            var json = new JObject
            {
                ["date"] = date,
                ["outside"] = outside,
                ["tStart"] = tStart.HasValue ? (JToken)tStart.Value : JValue.CreateNull(),
                ["tEnd"] = tEnd.HasValue ? (JToken)tEnd.Value : JValue.CreateNull()
            }.ToString(Formatting.None);

            // The reply is not retained. The role is set only for real roles, so a no-role request
            // is answered on the unscoped topic.
            var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true, retain = false };
            if (!Common.IsNoRole(role)) setOpt.role = role;
            tags.Set(new TagData(topic, DateTime.Now, json), setOpt);

            status.LogDebug($"AuditBoundary publish role={role} browserId={browserId} date={date} outside={outside}");
        }

        /// <summary>
        /// Request values may arrive in tag-data form, an array of [.., value] pairs. The last
        /// element of the first pair is returned, so [[1700000000000, "20240307"]] gives
        /// "20240307". Any other token is returned unchanged.
        /// </summary>
        private static JToken UnwrapTagValue(JToken token)
        {
            if (token == null) return null;
            if (token is JArray envelope && envelope.Count > 0 && envelope[0] is JArray pair && pair.Count >= 2)
                return pair[pair.Count - 1];
            return token;
        }

        /// <summary>
        /// Accepts integers, floats (the fraction is cut off by the cast) and numeric strings.
        /// Null, missing or non-numeric values give null, which callers treat as an open bound.
        /// </summary>
        private static long? TryUnwrapLong(JToken token)
        {
            var u = UnwrapTagValue(token);
            if (u == null || u.Type == JTokenType.Null) return null;
            if (u.Type == JTokenType.Integer) return u.Value<long>();
            if (u.Type == JTokenType.Float) return (long)u.Value<double>();
            if (long.TryParse(u.ToString(), out var v)) return v;
            return null;
        }

        // Look for an existing per-filter count manifest:
        //   <role>/datacount_l_<filterHash>.json
        // and publish it when present.
        private void HandleLiveFilterCacheLookup(string role, string filterHash, QueryConfigTask task)
        {
            // The filter hash comes from the tag name. A missing audit or role folder ends the
            // lookup with no reply.
            var roleDir = ResolveAuditRoleDir(task.url, role);
            if (roleDir == null) return;

            var cachePath = Path.Combine(roleDir, "datacount_l_" + filterHash + ".json");
            // Publishes only an existing datacount_l_<hash>.json that lies inside the role folder;
            // PublishFilteredManifest sends it to onaudit/count/l/<hash>.
            if (!IsWithinFolder(roleDir, cachePath) || !File.Exists(cachePath)) return;

            PublishFilteredManifest(task.url, roleDir, cachePath);
        }

        // Audit directory of the role (or the audit root for NoRole); null when it does not exist.
        private static string ResolveAuditRoleDir(string deviceUrl, string role)
        {
            // A no-role request resolves to the audit root itself. A named role must already have
            // a subfolder, otherwise the result is null.
            if (string.IsNullOrEmpty(deviceUrl)) return null;
            var auditDir = Path.Combine(deviceUrl, "his.log.audit");
            if (!Directory.Exists(auditDir)) return null;
            if (Common.IsNoRole(role)) return auditDir;
            var roleDir = Path.Combine(auditDir, role);
            return Directory.Exists(roleDir) ? roleDir : null;
        }

        // True when path resolves to a location below baseDir.
        private static bool IsWithinFolder(string baseDir, string path)
        {
            // A trailing separator is added before the prefix test, so a base of "C:\data\audit"
            // does not accept "C:\data\audit2\x.log". Both paths are made absolute first, so ".."
            // segments are resolved before the comparison.
            var root = Path.GetFullPath(baseDir);
            if (!Path.EndsInDirectorySeparator(root)) root += Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        // Publish the audit day files matching the requested year, month or day.
        private void ProcessAudit(string query, string url, string role)
        {
            // Path.Combine with "" leaves the audit root, so no-role requests read the root's own
            // day files.
            var auditDir = Path.Combine(url, "his.log.audit", Common.IsNoRole(role) ? "" : role);
            if (!Directory.Exists(auditDir)) return;

            // The request maps keys such as year, month and day to tag-data pairs, and
            // BuildCheckDate turns them into a 6- or 8-digit date prefix.
            var request = JsonFile.DeserializeObject<Dictionary<string, List<List<object>>>>(query, true);
            var checkDate = BuildCheckDate(request);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var roleLabel = Common.IsNoRole(role) ? "NoRole" : role;

            // An 8-digit date asks for one day. The primary file is preferred, and if neither file
            // exists an empty reply is still published.
            if (checkDate?.Length == 8)
            {
                // Single-day query: fall back to the _sql sibling if the primary is missing.
                var primary = Path.Combine(auditDir, checkDate + ".log");
                var sql = Path.Combine(auditDir, checkDate + "_sql.log");
                // Both candidate paths are checked for containment because checkDate comes from
                // the request.
                if (!IsWithinFolder(auditDir, primary) || !IsWithinFolder(auditDir, sql)) return;
                var filePath = File.Exists(primary) ? primary : (File.Exists(sql) ? sql : null);
                if (filePath != null)
                    PublishAuditDayResponse(filePath, checkDate, role, roleLabel, sw);
                else
                    PublishAuditDayEmpty(checkDate, role, roleLabel, sw);
                return;
            }

            // Broad query (month / year): publish each matching file.
            bool anyPublished = false;
            // For a month or year query, every file whose name starts with the prefix is
            // published. "202403" matches both "20240307" and "20240307_sql";
            // PublishAuditDayResponse strips the "_sql" part from the topic.
            foreach (var filePath in Directory.GetFiles(auditDir))
            {
                var fileDate = Path.GetFileNameWithoutExtension(filePath);
                if (!fileDate.StartsWith(checkDate)) continue;
                PublishAuditDayResponse(filePath, fileDate, role, roleLabel, sw);
                anyPublished = true;
            }
            if (!anyPublished && checkDate != null && checkDate.Length == 8)
                PublishAuditDayEmpty(checkDate, role, roleLabel, sw);
        }

        private void PublishAuditDayResponse(string filePath, string fileDate, string role, string roleLabel, Stopwatch sw)
        {
            // Lines are reversed so the last line written comes first, and they are joined as
            // elements of one JSON array. For "20240307" the topic is onaudit/log/2024/03/07,
            // because TopicRotation prefixes "log".
            var content = "[" + string.Join(',', File.ReadLines(filePath).Reverse()) + "]";
            var topic = "onaudit/" + TopicRotation("log", fileDate.Replace("_sql", ""));
            var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true, retain = false };
            if (!Common.IsNoRole(role)) setOpt.role = role;
            tags.Set(new TagData(topic, DateTime.Now, content), setOpt);
        }

        // The caller asked for a specific day -- publish an empty topic for it so
        // the reply exists even with no events.
        private void PublishAuditDayEmpty(string checkDate, string role, string roleLabel, Stopwatch sw)
        {
            // Publishes "[]" on the day topic so a requester waiting for that date gets an answer
            // even when no file exists.
            var topic = "onaudit/" + TopicRotation("log", checkDate);
            var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true, retain = false };
            if (!Common.IsNoRole(role)) setOpt.role = role;
            tags.Set(new TagData(topic, DateTime.Now, "[]"), setOpt);
        }

        private void ProcessAlarm(string query, string url, string role)
        {
            // Files whose names start with '+' are skipped here, as they are in ChangedFile and
            // PublishToBuffer.
            var path = Path.Combine(url, "his.log.alarm", Common.IsNoRole(role) ? "" : role);
            if (!Directory.Exists(path)) return;

            var request = JsonFile.DeserializeObject<Dictionary<string, List<List<object>>>>(query, true);
            var checkDate = BuildCheckDate(request);
            // An absent session gives "", and since every string contains "", every file of the
            // date then matches.
            var sessionId = request.ContainsKey("session") ? request["session"].First().Last().ToString() : "";

            bool hasMatch = false;
            foreach (var filePath in Directory.GetFiles(path).Where(f => !Path.GetFileName(f).StartsWith('+')))
            {
                // Example: "!20240307-ABC.log" loses its '!' and splits into "20240307" and "ABC".
                // The first part is compared with the date prefix and the last part with the
                // session.
                var fileNameParts = Path.GetFileNameWithoutExtension(filePath).TrimStart('!').Split('-');
                var fileDate = fileNameParts.First();

                if (fileDate.StartsWith(checkDate) && fileNameParts.Last().Contains(sessionId))
                {
                    var content = "[" + string.Join(',', File.ReadLines(filePath).Reverse()) + "]";
                    var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true, retain = false };
                    if (!Common.IsNoRole(role)) setOpt.role = role;
                    // The topic is onalm/log/<YYYY>/<MM>/<DD>/<session> with "_sql" removed, so
                    // "!20240307-ABC_sql.log" publishes on onalm/log/2024/03/07/ABC.
                    tags.Set(new TagData("onalm/" + SplitPath(fileDate, fileNameParts.Last().Replace("_sql", "")), DateTime.Now, content), setOpt);
                    hasMatch = true;
                }
            }
            if (!hasMatch)
            {
                // Caller asked for a specific day, so publish an empty topic for it
                // (e.g. a day with no events). Only for the day-level case.
                if (checkDate != null && checkDate.Length == 8)
                {
                    var emptyTopic = "onalm/" + SplitPath(checkDate, sessionId);
                    var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true, retain = false };
                    if (!Common.IsNoRole(role)) setOpt.role = role;
                    tags.Set(new TagData(emptyTopic, DateTime.Now, "[]"), setOpt);
                }
            }
        }

        // Resolve "what limit does the caller ask up through?" -- year, month, or day.
        private static string BuildCheckDate(Dictionary<string, List<List<object>>> request)
        {
            // Year and month must both be present. A missing key throws, and the exception reaches
            // ProcessChange's handler. Example: year 2024, month 3, day 7 gives "20240307";
            // without a day it gives "202403".
            var year = request["year"].First().Last().ToString();
            var month = request["month"].First().Last().ToString().PadLeft(2, '0');
            if (request.TryGetValue("day", out var dayList) && dayList != null && dayList.Count > 0 && dayList.First() != null && dayList.First().Count > 0)
            {
                var day = dayList.First().Last().ToString().PadLeft(2, '0');
                return year + month + day;
            }
            return year + month;
        }

        // Publish the report files whose filename timestamp falls in each requested "<start>_<end>" range.
        private void ProcessReport(string query, string url, string role, string subPath)
        {
            var reportRootPath = Path.Combine(url, "his.log.report");
            // Unlike the audit and alarm handlers, this uses the role directly; an empty role
            // means the report root.
            if (!string.IsNullOrEmpty(role)) reportRootPath = Path.Combine(reportRootPath, role);
            if (!Directory.Exists(reportRootPath)) return;

            // Optional sub-path: leading segments narrow the folder, the last segment is the file label.
            string reqLabel = "";
            // Example: sub-path "Area/Daily/Pump" narrows the search to <root>/Area/Daily if that
            // folder exists inside the root, and keeps only files whose module part equals "Pump",
            // ignoring case. A one-segment sub-path only sets the label.
            if (!string.IsNullOrEmpty(subPath))
            {
                var parts = subPath.Split('/');
                if (parts.Length > 1)
                {
                    var dirPath = Path.Combine(parts.Take(parts.Length - 1).ToArray());
                    var candidate = Path.Combine(reportRootPath, dirPath);
                    if (Directory.Exists(candidate) && IsWithinFolder(reportRootPath, candidate)) reportRootPath = candidate;
                }
                reqLabel = parts.Last();
            }

            // Each request key is "<start>_<end>", or a single date used as both ends. The width
            // of the start token decides how file stamps are read.
            foreach (var pair in JsonFile.DeserializeObject<Dictionary<string, object>>(query, true))
            {
                var keyParts = pair.Key.Split('_');
                var rangeStart = keyParts[0];
                var rangeEnd = keyParts.Length > 1 ? keyParts[1] : rangeStart;
                var width = rangeStart.Length;

                // Every .log file below the folder is scanned, in path order, once for each
                // requested range.
                foreach (var file in Directory.GetFiles(reportRootPath, "*.log", SearchOption.AllDirectories).OrderBy(f => f))
                {
                    var stem = Path.GetFileNameWithoutExtension(file);
                    // Locate "-YYYY..." separator (first '-' followed by 4+ digits).
                    var sep = -1;
                    // The module and the stamp are separated by the first '-' that is followed by
                    // at least four digits. In "Pump-A-20240307" the '-' before "A" fails the test
                    // and the later one is used.
                    for (int i = 0; i < stem.Length - 4; i++)
                    {
                        if (stem[i] != '-') continue;
                        int j = 0;
                        for (int k = i + 1; k < stem.Length && char.IsDigit(stem[k]); k++) j++;
                        if (j >= 4) { sep = i; break; }
                    }
                    if (sep < 0) continue;
                    if (!string.IsNullOrEmpty(reqLabel) && !stem.Substring(0, sep).Equals(reqLabel, StringComparison.OrdinalIgnoreCase)) continue;

                    var stamp = stem.Substring(sep + 1);
                    bool valid;
                    // Up to 8 digits, the stamp must be all digits and exactly as long as the
                    // range start, so a daily range ignores monthly files. Longer ranges need a
                    // "YYYYMMDD-hhmmss" stamp, 15 characters with a '-' at position 8.
                    if (width <= 8)
                        valid = stamp.Length == width && stamp.All(char.IsDigit);
                    else
                        valid = stamp.Length == 15 && stamp[8] == '-' && stamp.Substring(0, 8).All(char.IsDigit) && stamp.Substring(9).All(char.IsDigit);
                    if (!valid) continue;

                    var compared = width <= 8 ? stamp : stamp.Replace("-", "");
                    // The comparison is a string comparison on digits of equal width. For range
                    // "20240301_20240331", stamp "20240315" passes and "20240401" is skipped.
                    if (string.Compare(compared, rangeStart) < 0 || string.Compare(compared, rangeEnd) > 0) continue;

                    // BuildReportTopic may take the role from a leading role folder when the
                    // request role is empty. A file that yields no topic is skipped.
                    var topic = BuildReportTopic(file, role, out var fileRole);
                    if (topic == null) continue;
                    var content = File.ReadAllText(file);
                    var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true };
                    if (!Common.IsNoRole(fileRole)) setOpt.role = fileRole;
                    tags.Set(new TagData(topic, DateTime.Now, content), setOpt);
                    status.LogDebug($"Publish requested report {topic}");
                }
            }
        }

        // onlog request: each key is a date range (or a tag with its own ranges) with the client's datacount.
        private void ProcessRequest(string query, string role, string url)
        {
            // Runs over every configured task but builds paths from the url passed in, and stores
            // the manifest on each task's datacountInfo.
            config.task.ForEach(x =>
            {
                // With an empty role the role path is the url itself, so no-role onlog data is
                // read from the device root.
                var path = Path.Combine(url, role);
                if (!Directory.Exists(path)) return;

                // The manifest of counts per date or tag-date key is reloaded on every request.
                // Without a non-empty manifest the request is dropped, because GatherFileBatch
                // decides entirely from these counts.
                var countFile = Path.Combine(path, "datacount.log");
                if (File.Exists(countFile))
                    x.datacountInfo = JsonFile.DeserializeObjectFromFile<Dictionary<string, long>>(countFile);

                if (x.datacountInfo == null || !x.datacountInfo.Any()) return;

                foreach (var pair in JsonFile.DeserializeObject<Dictionary<string, object>>(query, true))
                {
                    // Object form: the outer key is a tag name, and each inner key is a date range
                    // paired with the client's count for that tag.
                    if (pair.Value is JObject tagRequests)
                    {
                        foreach (var tagRequest in tagRequests)
                        {
                            if (long.TryParse(tagRequest.Value.ToString(), out var tagCount))
                                GatherFileBatch(x, path, tagRequest.Key, tagCount, role, pair.Key, false);
                        }
                        continue;
                    }
                    // Number form: the key is a date range and the value is the client's count.
                    // The untagged files are checked first, then each tag that has a manifest
                    // entry.
                    if (long.TryParse(pair.Value.ToString(), out var count))
                    {
                        GatherFileBatch(x, path, pair.Key, count, role, "", false);
                        // Tag names come from file stems such as "Flow-20240307", whose first dash
                        // segment "Flow" is taken. Only stems that appear in the manifest are
                        // used, and each tag name is handled once.
                        foreach (var tagname in Directory.GetFiles(path, "*-*.log", SearchOption.TopDirectoryOnly)
                            .Where(file => !file.EndsWith("_sql.log") && x.datacountInfo.ContainsKey(Path.GetFileNameWithoutExtension(file)))
                            .Select(file => Path.GetFileNameWithoutExtension(file).Split('-').First())
                            .Distinct())
                        {
                            GatherFileBatch(x, path, pair.Key, count, role, tagname, false);
                        }
                    }
                }
                // The manifest is cleared after the request so the next request reloads it from
                // disk.
                x.datacountInfo.Clear();
            });
        }

        // True when the request is the count form { ..., "count": true }.
        private static bool IsCountRequest(string query)
        {
            // Blank or unparsable input counts as a normal query, not a count request, because
            // parse errors are swallowed here.
            if (string.IsNullOrWhiteSpace(query)) return false;
            try
            {
                var dict = JObject.Parse(query);
                if (!dict.TryGetValue("count", out var token)) return false;
                return IsTruthyToken(token);
            }
            catch { }
            return false;
        }

        // JSON booleans may arrive as a native bool, as a string "true"/"false",
        // as the number 1/0, or wrapped one level deep (JArray of a JArray).
        private static bool IsTruthyToken(JToken token)
        {
            // Examples: true, 1, "true", "yes" and [[t, 1]] are true; false, 0, "false", "0", ""
            // and [] are false. For a nested array only the last element of the first inner array
            // is tested.
            if (token == null) return false;
            switch (token.Type)
            {
                case JTokenType.Boolean:
                    return token.Value<bool>();
                case JTokenType.Integer:
                    return token.Value<long>() != 0;
                case JTokenType.Float:
                    return token.Value<double>() != 0.0;
                case JTokenType.String:
                    var s = token.Value<string>();
                    return bool.TryParse(s, out var b)
                        ? b
                        : (!string.IsNullOrEmpty(s) && s != "0");
                case JTokenType.Array:
                    var first = token.First;
                    if (first == null) return false;
                    if (first.Type == JTokenType.Array)
                        return IsTruthyToken(((JContainer)first).Last);
                    return IsTruthyToken(first);
            }
            return false;
        }

        private void ProcessAlarmCount(string url)
        {
            PublishManifests(url, "his.log.alarm", "onalm/count");
        }

        private void ProcessAuditCount(string url)
        {
            PublishManifests(url, "his.log.audit", "onaudit/count");
        }

        // Publish datacount.json manifests: per role subfolder and at the root level (NoRole).
        private void PublishManifests(string url, string subdir, string responseTopic)
        {
            // Publishes the datacount.json of every direct subfolder and then of the root. A
            // folder without a manifest is skipped, and a read error is logged and skipped.
            var root = Path.Combine(url, subdir);
            if (!Directory.Exists(root)) return;

            var dirsToPublish = Directory.GetDirectories(root).ToList();
            dirsToPublish.Add(root); // Always publish the root manifest too

            var sw = System.Diagnostics.Stopwatch.StartNew();
            foreach (var dir in dirsToPublish)
            {
                var manifestPath = Path.Combine(dir, "datacount.json");
                if (!File.Exists(manifestPath)) continue;

                string json;
                try { json = File.ReadAllText(manifestPath); }
                catch (Exception ex) { status.LogException(ex, $"Failed to read manifest {manifestPath}"); continue; }

                // Subfolder manifests go to <role>; the root manifest carries no role.
                var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true };
                // The root manifest is published without a role. A subfolder manifest carries the
                // folder name as its role, unless that name is a no-role name.
                if (!string.Equals(dir, root, StringComparison.OrdinalIgnoreCase))
                {
                    var roleName = Path.GetFileName(dir);
                    if (!Common.IsNoRole(roleName)) setOpt.role = roleName;
                }
                tags.Set(new TagData(responseTopic, DateTime.Now, json), setOpt);
            }
        }

        // Install one watcher per subfolder of his.log.alarm or his.log.audit (plus one at the root level).
        // The watcher publishes that subfolder's datacount.json when it changes.
        private void InstallManifestWatchers(QueryConfigTask device)
        {
            // Count manifests are watched for both trees and sent to onalm/count and onaudit/count
            // respectively.
            InstallWatchersForSubtree(device, "his.log.alarm", "onalm/count");
            InstallWatchersForSubtree(device, "his.log.audit", "onaudit/count");
        }

        private void InstallWatchersForSubtree(QueryConfigTask device, string subdir, string responseTopic)
        {
            // A tree that does not exist at start gets no watchers, and no creation watcher
            // either.
            var root = Path.Combine(device.url, subdir);
            if (!Directory.Exists(root)) return;

            // One watcher per existing role subfolder
            foreach (var roleDir in Directory.GetDirectories(root))
                AttachManifestWatcher(device, subdir, responseTopic, roleDir);

            // One watcher for the root directory itself
            AttachManifestWatcher(device, subdir, responseTopic, root);

            // Also watch the root for new subdirectories being created (e.g. first time a role is seen)
            var creationWatcher = new FileSystemWatcher(root)
            {
                NotifyFilter = NotifyFilters.DirectoryName,
                IncludeSubdirectories = false,
                EnableRaisingEvents = true
            };
            // This watcher only sees directory names, and adds a manifest watcher for each new
            // role folder directly under the root. Deeper folders are not watched.
            creationWatcher.Created += (sender, e) =>
            {
                try
                {
                    if (Directory.Exists(e.FullPath))
                        AttachManifestWatcher(device, subdir, responseTopic, e.FullPath);
                }
                catch (Exception ex) { status.LogException(ex, $"Failed to attach watcher for new role dir {e.FullPath}"); }
            };
            lock (manifestWatcherLock) manifestWatchers.Add(creationWatcher);
        }

        private void AttachManifestWatcher(QueryConfigTask device, string subdir, string responseTopic, string roleDir)
        {
            if (!Directory.Exists(roleDir)) return;

            // Watches only datacount.json in this one folder. Creation, renames and size or
            // write-time changes all lead to a debounced republish.
            var watcher = new FileSystemWatcher(roleDir)
            {
                Filter = "datacount.json",
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                IncludeSubdirectories = false,
                EnableRaisingEvents = true
            };

            // Initial publish in case the manifest already exists when the watcher is attached
            try
            {
                var initial = Path.Combine(roleDir, "datacount.json");
                // A manifest that already exists is published through the same debounce path, so a
                // change that follows right away merges with it.
                if (File.Exists(initial)) ScheduleManifestPublish(device.url, subdir, responseTopic, roleDir, initial);
            }
            catch (Exception ex) { status.LogException(ex, $"Initial manifest publish failed for {roleDir}"); }

            FileSystemEventHandler handler = (sender, e) =>
            {
                try { ScheduleManifestPublish(device.url, subdir, responseTopic, roleDir, e.FullPath); }
                catch (Exception ex) { status.LogException(ex, $"Watcher event handling failed for {roleDir}"); }
            };
            watcher.Changed += handler;
            watcher.Created += handler;
            // RenamedEventArgs derives from FileSystemEventArgs, so the same handler runs. A
            // rename to datacount.json counts as a new manifest.
            watcher.Renamed += (sender, e) => handler(sender, e);

            lock (manifestWatcherLock) manifestWatchers.Add(watcher);
        }

        // Filtered-manifest watchers for the audit tree. Match datacount_*.json so filtered
        // publications are forwarded the same way the global count is.
        private void InstallFilteredManifestWatchers(QueryConfigTask device)
        {
            // Same layout as the manifest watchers: one watcher per existing subfolder, one for
            // the root, and a creation watcher for role folders that appear later.
            var auditRoot = Path.Combine(device.url, "his.log.audit");
            if (!Directory.Exists(auditRoot)) return;
            var dirs = Directory.GetDirectories(auditRoot).ToList();
            dirs.Add(auditRoot);
            foreach (var dir in dirs)
                AttachFilteredManifestWatcher(device, dir);

            var creationWatcher = new FileSystemWatcher(auditRoot)
            {
                NotifyFilter = NotifyFilters.DirectoryName,
                IncludeSubdirectories = false,
                EnableRaisingEvents = true
            };
            creationWatcher.Created += (sender, e) =>
            {
                try
                {
                    if (Directory.Exists(e.FullPath))
                        AttachFilteredManifestWatcher(device, e.FullPath);
                }
                catch (Exception ex) { status.LogException(ex, $"Failed to attach filtered manifest watcher for {e.FullPath}"); }
            };
            lock (filteredManifestWatchers) filteredManifestWatchers.Add(creationWatcher);
        }

        private void AttachFilteredManifestWatcher(QueryConfigTask device, string roleDir)
        {
            if (!Directory.Exists(roleDir)) return;

            // Matches per-filter manifests such as datacount_p_<label>.json and
            // datacount_l_<hash>.json. The canonical datacount.json is left to the manifest
            // watcher.
            var watcher = new FileSystemWatcher(roleDir)
            {
                // Filter all datacount_*.json files.
                Filter = "datacount_*.json",
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                IncludeSubdirectories = false,
                EnableRaisingEvents = true
            };

            // Initial publish -- loops datacount_*.json excluding canonical
            try
            {
                // Existing filtered manifests are published right away, without the debounce.
                foreach (var existing in Directory.EnumerateFiles(roleDir, "datacount_*.json"))
                {
                    if (Path.GetFileName(existing) == "datacount.json") continue;
                    PublishFilteredManifest(device.url, roleDir, existing);
                }
            }
            catch (Exception ex) { status.LogException(ex, $"Initial filtered manifest publish failed for {roleDir}"); }

            FileSystemEventHandler handler = (sender, e) =>
            {
                // The name checks repeat the watcher's pattern test before any timer is set.
                var name = Path.GetFileName(e.FullPath);
                if (name == "datacount.json") return;
                if (!name.StartsWith("datacount_")) return;

                var key = e.FullPath;
                lock (filteredManifestDebounce)
                {
                    if (filteredManifestDebounce.TryGetValue(key, out var existing))
                    {
                        try { existing.Dispose(); } catch { }
                    }
                    // Each file path keeps at most one pending timer. It is replaced on every
                    // event, and after it fires it disposes itself and removes its entry.
                    filteredManifestDebounce[key] = new Timer(_ =>
                    {
                        try { PublishFilteredManifest(device.url, roleDir, e.FullPath); }
                        catch (Exception ex) { status.LogException(ex, $"Debounced filtered manifest publish failed for {e.FullPath}"); }
                        finally
                        {
                            lock (filteredManifestDebounce)
                            {
                                if (filteredManifestDebounce.TryGetValue(key, out var t))
                                {
                                    try { t.Dispose(); } catch { }
                                    filteredManifestDebounce.Remove(key);
                                }
                            }
                        }
                    }, null, FilteredManifestDebounceMs, Timeout.Infinite);
                }
            };
            watcher.Changed += handler;
            watcher.Created += handler;
            watcher.Renamed += (sender, e) => handler(sender, e);

            lock (filteredManifestWatchers) filteredManifestWatchers.Add(watcher);
        }

        // Filtered-manifest watchers for the alarm tree.
        private void InstallAlarmFilteredManifestWatchers(QueryConfigTask device)
        {
            // Uses the same attach method as the audit tree. PublishFilteredManifest chooses onalm
            // or onaudit from the folder the manifest is in.
            var alarmRoot = Path.Combine(device.url, "his.log.alarm");
            if (!Directory.Exists(alarmRoot)) return;
            var dirs = Directory.GetDirectories(alarmRoot).ToList();
            dirs.Add(alarmRoot);
            foreach (var dir in dirs)
                AttachFilteredManifestWatcher(device, dir);

            var creationWatcher = new FileSystemWatcher(alarmRoot)
            {
                NotifyFilter = NotifyFilters.DirectoryName,
                IncludeSubdirectories = false,
                EnableRaisingEvents = true
            };
            creationWatcher.Created += (sender, e) =>
            {
                try
                {
                    if (Directory.Exists(e.FullPath))
                        AttachFilteredManifestWatcher(device, e.FullPath);
                }
                catch (Exception ex) { status.LogException(ex, $"Failed to attach alarm filtered manifest watcher for {e.FullPath}"); }
            };
            lock (filteredManifestWatchers) filteredManifestWatchers.Add(creationWatcher);
        }

        // Publish a filtered manifest under onalm or onaudit (by the tree it lives in):
        //   datacount_p_<label>  -> <base>/count/p/<label> (retained)
        //   datacount_l_<hash>   -> <base>/count/l/<hash>
        // Manifests in a role subfolder carry that role.
        private void PublishFilteredManifest(string deviceUrl, string roleDir, string filePath)
        {
            // A file that has gone, cannot be read or is blank is not published.
            if (!File.Exists(filePath)) return;

            var fileName = Path.GetFileNameWithoutExtension(filePath); // e.g. "datacount_p_<hash>"
            string json;
            try { json = File.ReadAllText(filePath); }
            catch { return; }
            if (string.IsNullOrWhiteSpace(json)) return;

            // Paths are made absolute and stripped of trailing separators before the prefix test.
            // Any folder under his.log.alarm maps to onalm, and everything else to onaudit.
            var dirOfManifest = Path.GetFullPath(roleDir).TrimEnd(Path.DirectorySeparatorChar);
            var auditRoot = Path.GetFullPath(Path.Combine(deviceUrl, "his.log.audit")).TrimEnd(Path.DirectorySeparatorChar);
            var alarmRoot = Path.GetFullPath(Path.Combine(deviceUrl, "his.log.alarm")).TrimEnd(Path.DirectorySeparatorChar);
            var isAlarm = dirOfManifest.StartsWith(alarmRoot, StringComparison.OrdinalIgnoreCase);
            var baseTopic = isAlarm ? "onalm" : "onaudit";
            var rootOfTopic = isAlarm ? alarmRoot : auditRoot;

            string topic;
            bool retained;
            // Example: datacount_p_week in an alarm role folder goes to onalm/count/p/week and is
            // retained; datacount_l_9f3 goes to onalm/count/l/9f3 and is not retained. Other names
            // are ignored.
            if (fileName.StartsWith("datacount_p_"))
            {
                var label = fileName.Substring("datacount_p_".Length);
                topic = baseTopic + "/count/p/" + label;
                retained = true;
            }
            else if (fileName.StartsWith("datacount_l_"))
            {
                var hash = fileName.Substring("datacount_l_".Length);
                topic = baseTopic + "/count/l/" + hash;
                retained = false;
            }
            else
            {
                return; // unknown key form; ignore
            }

            var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true, retain = retained };
            // A manifest in the tree root carries no role. In a subfolder, the folder name becomes
            // the role unless it is a no-role name.
            if (!string.Equals(dirOfManifest, rootOfTopic, StringComparison.OrdinalIgnoreCase))
            {
                var roleName = Path.GetFileName(roleDir);
                if (!Common.IsNoRole(roleName)) setOpt.role = roleName;
            }

            tags.Set(new TagData(topic, DateTime.Now, json), setOpt);
        }

        private void InstallAuditLogWatchers(QueryConfigTask device)
        {
            // Re-publish the daily audit file to onaudit/<YYYY>/<MM>/<DD> whenever the archive logger writes it.
            if (device.buffer <= 0) return;
            var auditRoot = Path.Combine(device.url, "his.log.audit");
            if (!Directory.Exists(auditRoot)) return;

            // Watch the unscoped subtree AND any role-scoped subdirectories that already exist.
            var roleDirs = Directory.GetDirectories(auditRoot).ToList();
            roleDirs.Add(auditRoot);
            foreach (var roleDir in roleDirs)
            {
                // The audit root maps to the empty role, and each subfolder maps to its own name.
                var roleName = roleDir == auditRoot ? "" : Path.GetFileName(roleDir);
                AttachAuditLogWatcher(device, roleDir, roleName);
            }

            // Watch the audit root itself for new role subdirectories appearing.
            var creationWatcher = new FileSystemWatcher(auditRoot)
            {
                NotifyFilter = NotifyFilters.DirectoryName,
                IncludeSubdirectories = false,
                EnableRaisingEvents = true
            };
            creationWatcher.Created += (sender, e) =>
            {
                try
                {
                    if (Directory.Exists(e.FullPath))
                        AttachAuditLogWatcher(device, e.FullPath, Path.GetFileName(e.FullPath));
                }
                catch (Exception ex) { status.LogException(ex, $"Failed to attach audit-log watcher for new role dir {e.FullPath}"); }
            };
            lock (auditLogWatcherLock) auditLogWatchers.Add(creationWatcher);
        }

        private void AttachAuditLogWatcher(QueryConfigTask device, string roleDir, string roleName)
        {
            if (!Directory.Exists(roleDir)) return;

            // Any .log change in this one folder is treated as a change to a day file. The day is
            // read from the file name in ScheduleAuditLogRepublish.
            var watcher = new FileSystemWatcher(roleDir)
            {
                Filter = "*.log",
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                IncludeSubdirectories = false,
                EnableRaisingEvents = true
            };

            FileSystemEventHandler handler = (sender, e) =>
            {
                try
                {
                    // Skips names starting with "datacount", which live in the same folders.
                    if (Path.GetFileName(e.FullPath).StartsWith("datacount", StringComparison.OrdinalIgnoreCase)) return;
                    ScheduleAuditLogRepublish(device, roleDir, roleName, e.FullPath);
                }
                catch (Exception ex) { status.LogException(ex, $"Audit-log watcher event failed for {roleDir}"); }
            };
            watcher.Changed += handler;
            watcher.Created += handler;
            watcher.Renamed += (sender, e) => handler(sender, e);
            // A deleted daily file republishes as empty content.
            watcher.Deleted += (sender, e) =>
            {
                try
                {
                    // A deleted day file goes through the same republish. With neither source file
                    // present, the day's retained topic is set to "[]".
                    if (Path.GetFileName(e.FullPath).StartsWith("datacount", StringComparison.OrdinalIgnoreCase)) return;
                    ScheduleAuditLogRepublish(device, roleDir, roleName, e.FullPath);
                }
                catch (Exception ex) { status.LogException(ex, $"Audit-log watcher delete-event failed for {roleDir}"); }
            };
            lock (auditLogWatcherLock) auditLogWatchers.Add(watcher);
        }

        // Coalesces the logger's write/flush callbacks into one publish per file and burst.
        private void ScheduleAuditLogRepublish(QueryConfigTask device, string roleDir, string roleName, string triggerPath)
        {
            // The day comes from the name, so "20240307_sql.log" and "20240307.log" both give
            // "20240307".
            var fileDate = Path.GetFileNameWithoutExtension(triggerPath).Replace("_sql", "");
            if (string.IsNullOrEmpty(fileDate)) return;

            // Today's file uses the long debounce because the logger keeps appending to it.
            var fileDateNow = DateTime.UtcNow.Date.ToString("yyyyMMdd");
            var debounceMs = fileDate == fileDateNow ? AuditLogTodayDebounceMs : AuditLogPastDayDebounceMs;

            // The key joins the folder and the day, so writes to a file and to its _sql sibling
            // share one timer.
            var key = roleDir + "::" + fileDate;
            lock (auditLogDebounce)
            {
                if (auditLogDebounce.TryGetValue(key, out var existing))
                {
                    try { existing.Dispose(); } catch { }
                }
                auditLogDebounce[key] = new Timer(_ =>
                {
                    // The timer passes the primary file path. RepublishRetainedAuditFile then
                    // picks the primary or the _sql file, whichever exists.
                    try { RepublishRetainedAuditFile(device, roleDir, roleName, Path.Combine(roleDir, fileDate + ".log")); }
                    catch (Exception ex) { status.LogException(ex, $"Debounced audit-log republish failed for {fileDate}"); }
                    finally
                    {
                        lock (auditLogDebounce)
                        {
                            if (auditLogDebounce.TryGetValue(key, out var t))
                            {
                                try { t.Dispose(); } catch { }
                                auditLogDebounce.Remove(key);
                            }
                        }
                    }
                }, null, debounceMs, Timeout.Infinite);
            }
        }

        // Read the daily file and replace the matching retained topic. The topic is keyed off
        // the file's date, not "now".
        private void RepublishRetainedAuditFile(QueryConfigTask device, string roleDir, string roleName, string filePath)
        {
            var fileDate = Path.GetFileNameWithoutExtension(filePath).Replace("_sql", "");
            if (string.IsNullOrEmpty(fileDate)) return;

            // Files at or before the buffer floor are published empty.
            if (!ParseAPI.ToDateTime(fileDate, out var fileUtcDate)) return;
            var floorDate = DateTime.Now.Date.AddDays(-device.buffer);
            if (fileUtcDate <= floorDate) { PublishRetainedAuditEmpty(roleName, fileDate); return; }

            var primary = Path.Combine(roleDir, fileDate + ".log");
            var sql = Path.Combine(roleDir, fileDate + "_sql.log");
            // Same order as ProcessAudit: the primary day file first, then the _sql sibling. With
            // neither, the topic is set to "[]".
            var srcPath = File.Exists(primary) ? primary : (File.Exists(sql) ? sql : null);
            if (srcPath == null) { PublishRetainedAuditEmpty(roleName, fileDate); return; }

            string content;
            // Lines are reversed and joined into one JSON array. A read failure is logged and
            // leaves the topic as it was.
            try { content = "[" + string.Join(',', File.ReadLines(srcPath).Reverse()) + "]"; }
            catch (Exception ex) { status.LogException(ex, $"Failed to read audit file {srcPath} for retain refresh"); return; }

            // The topic follows the file's date, not the current day, for example
            // onaudit/log/2024/03/07.
            var topic = "onaudit/" + TopicRotation("log", fileDate);
            var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true };
            if (!Common.IsNoRole(roleName)) setOpt.role = roleName;
            tags.Set(new TagData(topic, DateTime.Now, content), setOpt);
            status.LogDebug($"Retained audit republish role={(string.IsNullOrEmpty(roleName) ? "NoRole" : roleName)} date={fileDate} bytes={content.Length} src={Path.GetFileName(srcPath)}");
        }

        private void PublishRetainedAuditEmpty(string roleName, string fileDate)
        {
            // Writes "[]", an empty array, on the day topic. ClearExpiredRetainedTopics, in
            // contrast, writes an empty string.
            var topic = "onaudit/" + TopicRotation("log", fileDate);
            var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true };
            if (!Common.IsNoRole(roleName)) setOpt.role = roleName;
            tags.Set(new TagData(topic, DateTime.Now, "[]"), setOpt);
            status.LogDebug($"Retained audit cleared role={(string.IsNullOrEmpty(roleName) ? "NoRole" : roleName)} date={fileDate}");
        }

        private void ScheduleManifestPublish(string url, string subdir, string responseTopic, string roleDir, string triggerPath)
        {
            // One timer per role folder. A burst of manifest events becomes one
            // PublishSingleManifest call 200 ms after the last event.
            var key = roleDir; // one debounce per role folder
            lock (manifestDebounce)
            {
                if (manifestDebounce.TryGetValue(key, out var existing))
                {
                    try { existing.Dispose(); } catch { }
                }
                manifestDebounce[key] = new Timer(_ =>
                {
                    try { PublishSingleManifest(url, subdir, responseTopic, roleDir); }
                    catch (Exception ex) { status.LogException(ex, $"Debounced manifest publish failed for {roleDir}"); }
                    finally
                    {
                        lock (manifestDebounce)
                        {
                            if (manifestDebounce.TryGetValue(key, out var t))
                            {
                                try { t.Dispose(); } catch { }
                                manifestDebounce.Remove(key);
                            }
                        }
                    }
                }, null, ManifestDebounceMs, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Rereads the manifest when the timer fires, so the published content is the file as it is
        /// then.
        /// </summary>
        private void PublishSingleManifest(string url, string subdir, string responseTopic, string roleDir)
        {
            var manifestPath = Path.Combine(roleDir, "datacount.json");
            if (!File.Exists(manifestPath)) return;

            string json;
            try { json = File.ReadAllText(manifestPath); }
            catch (Exception ex) { status.LogException(ex, $"Failed to read manifest {manifestPath}"); return; }

            var root = Path.Combine(url, subdir);
            var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true };
            // Both paths are compared in absolute form without trailing separators, so the root is
            // recognised however it was written. The root manifest carries no role.
            if (!string.Equals(Path.GetFullPath(roleDir).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            {
                var roleName = Path.GetFileName(roleDir);
                if (!Common.IsNoRole(roleName)) setOpt.role = roleName;
            }
            tags.Set(new TagData(responseTopic, DateTime.Now, json), setOpt);
        }

        /// <summary>
        /// Example: date "20240307" and "ABC" give "log/2024/03/07/ABC". Callers put "onalm/" in
        /// front.
        /// </summary>
        private string SplitPath(string date, string time)
        {
            return TopicRotation("log", date) + "/" + time;
        }

        /// <summary>
        /// Initial read of an alarm folder: publishes each closed alarm file (!*.log) newer than the
        /// buffer floor, then merges the open alarm files (-*.log) into one onalm/load publish.
        /// </summary>
        protected void QueryAlarmPayload(int buffer, string path, string role)
        {
            // Only files dated after the floor are loaded. With buffer 7 on 2024-03-10 the floor
            // is 2024-03-03, so that day is excluded and 2024-03-04 is included.
            var floorDate = DateTime.Now.Date.AddDays(-buffer);

            foreach (var file in Directory.GetFiles(path, "!*.log")
                .Where(f => !f.EndsWith("_sql.log")).OrderBy(x => x))
            {
                // "!20240307-ABC" splits into "!20240307" and "ABC", and the '!' is trimmed from
                // the date.
                var fileDate = Path.GetFileNameWithoutExtension(file).Split("-",StringSplitOptions.RemoveEmptyEntries)[0].TrimStart('!');

                ParseAPI.ToDateTime(fileDate, out var fileDateTime);
                if (fileDateTime > floorDate)
                {
                    var mergedData = new List<string>();
                    foreach (var line in File.ReadAllLines(file).Where(l => !string.IsNullOrWhiteSpace(l)))
                    {
                        try
                        {
                            // Each non-blank line is an object of tag to event list, where every
                            // event is a list whose first element is a numeric timestamp.
                            var parsed = JsonFile.DeserializeObject<Dictionary<string, List<List<object>>>>(line, false);
                            if (parsed != null)
                            {
                                foreach (var entry in parsed)
                                {
                                    // Worked order: events with timestamps 5, 9 and 7, where the
                                    // one at 5 has indication "7", sort as 5, 9, 7. The
                                    // indication-7 event comes first and the rest follow newest
                                    // first.
                                    entry.Value.Sort((a, b) =>
                                    {
                                        // Indication 7 entries stay first, the rest newest first.
                                        var applyA = AlarmIndication(a);
                                        var applyB = AlarmIndication(b);
                                        if (applyA == "7" && applyB != "7")
                                            return -1;
                                        if (applyB == "7" && applyA != "7")
                                            return 1;
                                        return Convert.ToDouble(b[0]).CompareTo(Convert.ToDouble(a[0]));
                                    });
                                }

                                mergedData.Add(JsonFile.SerializeObject(parsed, Formatting.None));
                            }
                            else
                            {
                                // A line that deserializes to null, or fails to parse, is kept
                                // unchanged, so the line count of the published array stays the
                                // same.
                                mergedData.Add(line);
                            }
                        }
                        catch
                        {
                            mergedData.Add(line);
                        }
                    }
                    var content = "[" + string.Join(',', mergedData) + "]";
                    var fileNameParts = Path.GetFileNameWithoutExtension(file).Split('-',StringSplitOptions.RemoveEmptyEntries);
                    // The topic uses the date and the second dash segment, for example
                    // onalm/log/2024/03/07/ABC.
                    var topic = "onalm/" + SplitPath(fileNameParts[0].TrimStart('!'), fileNameParts[1]);

                    var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true };
                    if (!string.IsNullOrWhiteSpace(role)) setOpt.role = role;
                    tags.Set(new TagData(topic, DateTime.Now, content), setOpt);
                }
            }
            // Open alarm files ("-<date>-..." names) are merged by tag key. Lists for the same key
            // from several files are concatenated in file-name order.
            var merged = new Dictionary<string, List<List<object>>>();

            foreach (var file in Directory.GetFiles(path, "-*.log").Where(f => !f.EndsWith("_sql.log")).OrderBy(x => x))
            {
                var fileDate = Path.GetFileNameWithoutExtension(file).Split("-", StringSplitOptions.RemoveEmptyEntries)[0];
                ParseAPI.ToDateTime(fileDate, out var fileDateTime);
                if (fileDateTime <= floorDate) continue;
                try
                {
                    var parsed = JsonFile.DeserializeObject<Dictionary<string, List<List<object>>>>(File.ReadAllText(file), false);
                    if (parsed == null) continue;
                    foreach (var sess in parsed)
                    {
                        // AddRange extends the existing list; the first file's list is copied into
                        // a new one so the parsed result is not shared.
                        if (merged.ContainsKey(sess.Key)) merged[sess.Key].AddRange(sess.Value);
                        else merged[sess.Key] = new List<List<object>>(sess.Value);
                    }
                }
                catch (Exception ex) { status.LogWarning($"Failed to read alarm file {Path.GetFileName(file)}: {ex.Message}"); }
            }

            if (merged.Any())
            {
                var envelope = JsonFile.SerializeObject(merged, Formatting.None);
                var encodedSize = Encoding.UTF8.GetByteCount(envelope);
                // Payloads over 256 MiB only produce a warning and are still published.
                if (encodedSize > 256 * 1024 * 1024)
                {
                    status.LogWarning($"Alarm load payload for role '{role}' is {encodedSize / (1024 * 1024)}MB, exceeding 256MB MQTT size limit");
                }
                status.LogDebug($"Publish merged alarm load for role '{role}' with {merged.Count} alarm tags ({encodedSize / 1024}KB)");
                // The merged load is sent once per folder on onalm/load and is not retained.
                var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true, retain = false };
                if (!string.IsNullOrWhiteSpace(role)) setOpt.role = role;
                tags.Set(new TagData("onalm/load", DateTime.Now, envelope), setOpt);
            }
        }

        // Initial read of an audit folder. Publishes the last bufferDays of content into onaudit/<date>.
        private void QueryAuditPayload(int buffer, string path, string role)
        {
            // Every .log file is considered, including _sql siblings, whose topics have "_sql"
            // removed, so both files of one day publish on the same topic.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int count = 0;
            var floorDate = DateTime.Now.Date.AddDays(-buffer);
            foreach (var file in Directory.GetFiles(path, "*.log").OrderBy(x => x))
            {
                try
                {
                    var fileDate = Path.GetFileNameWithoutExtension(file).Replace("_sql", "");
                    ParseAPI.ToDateTime(fileDate, out var fileDateTime);

                    // The floor day itself is excluded; a failure for one file is logged and the
                    // loop goes on with the next.
                    if (fileDateTime > floorDate)
                    {
                        var content = "[" + string.Join(',', File.ReadLines(file).Reverse()) + "]";
                        var topic = "onaudit/" + TopicRotation("log", fileDate);
                        var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true };
                        if (!Common.IsNoRole(role)) setOpt.role = role;
                        tags.Set(new TagData(topic, DateTime.Now, content), setOpt);
                        count++;
                    }
                }
                catch (Exception ex) { status.LogException(ex, $"Failed to publish audit buffer for {file}"); }
            }
            status.LogDebug($"QueryAuditPayload role={role ?? "NoRole"} files={count} total={sw.ElapsedMilliseconds}ms");
        }

        protected override bool StartTask(QueryConfigTask device, CancellationToken token)
        {
            // Rotation is stored in a field shared by all tasks, so the last task started decides
            // the onlog topic layout.
            onlogRotate = device.rotation;
            if (!Path.Exists(device.url))
            {
                Directory.CreateDirectory(device.url);
                status.LogInformation($"Creating path {device.url}");
            }

            // Include the root logging directory ("" = NoRole)
            var dirs = Directory.GetDirectories(device.url).Select(Path.GetFileName).ToList();
            dirs.Add(string.Empty);

            // Created up front because ChangedFile sends every report change to this key.
            reportList.TryAdd("his.log.report", new ConcurrentQueue<string>());

            var alarmDir = Path.Combine(device.url, "his.log.alarm");
            if (Directory.Exists(alarmDir))
            {
                // Queues exist only for folders present now. Each queue's key is the role name
                // that PublishToBuffer uses when it publishes.
                alarmList.TryAdd("", new ConcurrentQueue<string>());
                foreach (var roleDir in Directory.GetDirectories(alarmDir))
                {
                    var roleName = Path.GetFileName(roleDir);
                    alarmList.TryAdd(roleName, new ConcurrentQueue<string>());
                }
            }
            var auditDir = Path.Combine(device.url, "his.log.audit");
            if (Directory.Exists(auditDir))
            {
                auditList.TryAdd("", new ConcurrentQueue<string>());
                foreach (var roleDir in Directory.GetDirectories(auditDir))
                {
                    var roleName = Path.GetFileName(roleDir);
                    auditList.TryAdd(roleName, new ConcurrentQueue<string>());
                }
            }

            // Publish any pre-existing datacount.json manifests so clients get an immediate count response.
            PublishManifests(device.url, "his.log.audit", "onaudit/count");
            PublishManifests(device.url, "his.log.alarm", "onalm/count");

            // Publish the buffered alarm and audit history of every role folder.
            if (device.buffer > 0)
            {
                // The alarm and audit histories load in parallel, each with up to four folders at
                // a time. StartTask blocks until both finish, so watchers are installed only after
                // the buffered history is out.
                var alarmTask = Task.Run(() =>
                {
                    if (!Directory.Exists(alarmDir)) return;
                    var alarmDirs = Directory.GetDirectories(alarmDir).ToList();
                    alarmDirs.Insert(0, alarmDir);
                    Parallel.ForEach(alarmDirs, new ParallelOptions { MaxDegreeOfParallelism = 4 }, dir =>
                    {
                        var roleName = dir == alarmDir ? "" : Path.GetFileName(dir);
                        QueryAlarmPayload(device.buffer, dir, roleName);
                    });
                });
                var auditTask = Task.Run(() =>
                {
                    if (!Directory.Exists(auditDir)) return;
                    var auditDirs = Directory.GetDirectories(auditDir).ToList();
                    auditDirs.Insert(0, auditDir);
                    Parallel.ForEach(auditDirs, new ParallelOptions { MaxDegreeOfParallelism = 4 }, dir =>
                    {
                        var roleName = dir == auditDir ? "" : Path.GetFileName(dir);
                        QueryAuditPayload(device.buffer, dir, roleName);
                    });
                });
                Task.WhenAll(alarmTask, auditTask).GetAwaiter().GetResult();
            }

            foreach (var dir in dirs)
            {
                // Report folders are recognised by ".report" in the name. With a buffer, recent
                // reports are published at once; with buffer 0 every report log is queued for
                // PublishToBuffer.
                if (dir.Contains(".report"))
                {
                    reportList.TryAdd(dir, new ConcurrentQueue<string>());
                    if (device.buffer > 0)
                    {
                        QueryReportPayload(device.buffer, Path.Combine(device.url, dir), dir);
                    }
                    else if (device.buffer == 0)
                    {
                        var reportPath = Path.Combine(device.url, dir);
                        if (Directory.Exists(reportPath))
                        {
                            foreach (var file in Directory.GetFiles(reportPath, "*.log", SearchOption.AllDirectories))
                                reportList[dir].Enqueue(file);
                        }
                    }
                }
                else if (!dir.Contains(".alarm") && !dir.Contains(".audit"))
                {
                    // Every other folder, other than alarm and audit folders, is treated as an
                    // onlog role folder and needs a datacount.log manifest.
                    var logPath = Path.Combine(device.url, dir);
                    var countFile = Path.Combine(logPath, "datacount.log");
                    filelist.TryAdd(dir, new ConcurrentQueue<string>());
                    if (File.Exists(countFile))
                    {
                        // The manifest is stored on the shared task object and is replaced by each
                        // folder in turn.
                        device.datacountInfo = JsonFile.DeserializeObjectFromFile<Dictionary<string, long>>(countFile);
                        // With buffer 0, every data file except _sql and datacount files is queued
                        // for streaming and the manifest is not consulted further.
                        if (device.buffer == 0)
                        {
                            foreach (var file in Directory.GetFiles(logPath, "*.log").Where(x => !x.EndsWith("_sql.log") && !x.Contains("datacount")))
                            {
                                if (filelist.ContainsKey(dir)) filelist[dir].Enqueue(file);
                            }
                            continue;
                        }
                        if (device.buffer > 0)
                        {
                            // With a buffer, the initial load requests the range floor_today. With
                            // buffer 7 on 2024-03-10 that is "20240303_20240310", and the files
                            // are published retained.
                            var floorDate = DateTime.Now.Date.AddDays(-device.buffer);
                            GatherFileBatch(device, logPath, floorDate.ToString("yyyyMMdd") + "_" + DateTime.Now.ToString("yyyyMMdd"), 0L, dir, "", true);
                        }
                    }
                    else
                    {
                        status.LogWarning($"File {countFile} not found.");
                    }
                }
            }

            // Install per-subfolder watchers on count manifests.
            InstallManifestWatchers(device);
            InstallFilteredManifestWatchers(device);
            InstallAlarmFilteredManifestWatchers(device);

            // Re-publish the daily audit snapshot as the archive logger appends events.
            InstallAuditLogWatchers(device);

            // Register a trigger to process and send files
            device.triggerObj.Monitor(token, (Trigger) =>
            {
                try
                {
                    // Each trigger handles at most one queued FileBatch. A failure is logged and
                    // the next trigger continues.
                    if (device.fileRequests.TryDequeue(out var filebatch))
                    {
                        ExtractFile(filebatch);
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex, $"Failed to query data for device {device.id}.");
                }
                return;
            });


            // file change log publishing using custom monitor tasks
            status.LogInformation($"Setup file change logging at path {device.url}");
            // Replaces the shared watcher field. It reacts only to Changed events on .log files
            // anywhere under the url, and hands them to ChangedFile.
            watcher = new FileSystemWatcher(device.url, "*.log")
            {
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size,
            };
            watcher.Changed += ChangedFile;
            watcher.IncludeSubdirectories = true;
            watcher.EnableRaisingEvents = true;
            device.triggerObj.Monitor(token, async (Trigger) =>
            {
                try
                {
                    // Daily one-shot retained-topic sweep.
                    if (device.buffer > 0)
                    {
                        // Runs once per local calendar day. Since lastCleanupDate starts at
                        // MinValue, the first trigger after start already runs the sweep.
                        if (DateTime.Now.Date > lastCleanupDate)
                        {
                            ClearExpiredRetainedTopics(device);
                            lastCleanupDate = DateTime.Now.Date;
                        }
                    }

                    // Publish queued entries to MQTT.
                    await PublishToBuffer(device);
                }
                catch (Exception ex)
                {
                    status.LogException(ex);
                }
                return;
            });

            return true;
        }

        // Accept the role topic only when it is a valid role name; otherwise warn ONCE and let
        // the caller drop the payload.
        private bool RoleNameOk(string role)
        {
            // An empty role is accepted as the no-role case. A rejected name is logged only the
            // first time it is seen.
            if (string.IsNullOrEmpty(role) || Common.IsValidRoleName(role)) return true;
            if (_warnedBadRole.TryAdd(role, 0))
                status.LogWarning($"Dropped a request addressed to an invalid role '{role}' (a role must be a single plain name).");
            return false;
        }

        // Read a file the logger may be writing concurrently, retrying a few times on a transient
        // IOException rather than dropping it.
        private string ReadFileWithRetry(string path, ReadMode mode, int maxAttempts = 3, int delayMs = 100)
        {
            // attempt starts at 0 and the filter allows retries while it is below maxAttempts, so
            // the defaults give up to four reads 100 ms apart before the IOException reaches the
            // caller.
            int attempt = 0;
            while (true)
            {
                try
                {
                    switch (mode)
                    {
                        case ReadMode.Text: return File.ReadAllText(path);
                        // Lines mode rejoins with "\n" only, so callers can split on '\n' without
                        // leftover '\r' characters.
                        case ReadMode.Lines: return string.Join("\n", File.ReadAllLines(path));
                        default: throw new NotSupportedException($"Unsupported read mode: {mode}");
                    }
                }
                catch (IOException) when (attempt < maxAttempts)
                {
                    attempt++;
                    System.Threading.Thread.Sleep(delayMs);
                }
            }
        }

        // Publish one queued path per role and queue. Errors are caught per path; a file that is
        // still present after an access error is re-queued.
        private async Task PublishToBuffer(QueryConfigTask device)
        {
            // Each call removes at most one path from each role queue, so a burst of changes
            // drains over several triggers.
            foreach (var role in alarmList.Keys)
            {
                if (alarmList[role].TryDequeue(out var filename))
                {
                    try
                    {
                        if (Path.GetFileName(filename).StartsWith('+')) continue;

                        // Files may have been removed since they were queued.
                        if (!File.Exists(filename))
                        {
                            status.LogDebug($"File {filename} not found. Skip for this file");
                            continue;
                        }

                        // Names are trimmed of a leading '-' first. A name starting with '!' is a
                        // closed alarm file; anything else is an open one.
                        var fileInfo = Path.GetFileNameWithoutExtension(filename).TrimStart('-');
                        var closed = fileInfo.StartsWith('!');
                        var lines = ReadFileWithRetry(filename, closed ? ReadMode.Lines : ReadMode.Text);
                        if (closed) // Closed alarm file data
                        {
                            // A closed file is reversed line by line into a JSON array.
                            // "!20240307-ABC" publishes on onalm/log/2024/03/07/ABC.
                            var lineArray = lines.Split('\n');
                            Array.Reverse(lineArray);
                            lines = "[" + string.Join(',', lineArray) + "]";
                            var fileNameParts = fileInfo.Split('-', StringSplitOptions.RemoveEmptyEntries);
                            var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true };
                            if (!string.IsNullOrWhiteSpace(role)) setOpt.role = role;
                            tags.Set(new TagData("onalm/" + SplitPath(fileNameParts[0].TrimStart('!'), fileNameParts[1]), DateTime.Now, lines), setOpt);
                            status.LogDebug($"Publish closed alarm {Path.GetFileNameWithoutExtension(fileNameParts[0].TrimStart('!'))}");
                        }
                        else // Init alarm file data
                        {
                            // An open alarm file is sent as its whole text on onalm/load and is
                            // not retained.
                            var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true, retain = false };
                            if (!string.IsNullOrWhiteSpace(role)) setOpt.role = role;
                            tags.Set(new TagData("onalm/load", DateTime.Now, lines), setOpt);
                            status.LogDebug($"Publish init alarm {fileInfo}");
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        // Re-queue only if still present.
                        if (File.Exists(filename))
                        {
                            // A file that is still present after an access error goes back to the
                            // end of its queue; a missing file is dropped with a debug message.
                            alarmList[role].Enqueue(filename);
                            status.LogError($"File access error, re-queued {filename}: {ex.Message}");
                        }
                        else status.LogDebug($"File no longer exists, skipping {filename}: {ex.Message}");
                    }
                    catch (Exception ex)
                    {
                        status.LogError($"Permanent error processing {filename} (skipped): {ex.Message}");
                    }
                }
            }

            // Drain queued audit daily files.
            foreach (var role in auditList.Keys)
            {
                if (auditList[role].TryDequeue(out var filepath))
                {
                    try
                    {
                        var lines = ReadFileWithRetry(filepath, ReadMode.Lines);
                        var lineArray = lines.Split('\n');
                        Array.Reverse(lineArray);
                        lines = "[" + string.Join(',', lineArray) + "]";
                        // ChangedFile never queues _sql.log files, so the file stem is taken as
                        // the date for the topic.
                        var topic = "onaudit/" + TopicRotation("log", Path.GetFileNameWithoutExtension(filepath));
                        var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true };
                        if (!Common.IsNoRole(role)) setOpt.role = role;
                        tags.Set(new TagData(topic, DateTime.Now, lines), setOpt);
                        status.LogDebug($"Publish audit {Path.GetFileNameWithoutExtension(filepath)}");
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        if (File.Exists(filepath))
                        {
                            auditList[role].Enqueue(filepath);
                            status.LogError($"File access error, re-queued {filepath}: {ex.Message}");
                        }
                        else status.LogDebug($"File no longer exists, skipping {filepath}: {ex.Message}");
                    }
                    catch (Exception ex)
                    {
                        status.LogError($"Permanent error processing {filepath} (skipped): {ex.Message}");
                    }
                }
            }

            // Drain client request queue
            foreach (var role in filelist.Keys)
            {
                if (filelist[role].TryDequeue(out var url))
                {
                    try
                    {
                        var subDir = Directory.GetParent(url).Name; // Not used now
                        var content = ReadFileWithRetry(url, ReadMode.Text);
                        // Retained only while the file's date is inside the buffer window.
                        // Oversized content is split by PublishPossiblySplit.
                        PublishPossiblySplit(GetTopic(url), content, new SetOption { rawValueAsPayload = true, useMultipubTopic = true, role = role, retain = IsInBufferWindow(url, device.buffer) });
                        status.LogDebug(string.IsNullOrWhiteSpace(role) ? $"Publish {Path.GetFileNameWithoutExtension(url)}" : $"Publish {Path.GetFileNameWithoutExtension(url)} for role {role}");
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        // Re-queue for retry only if the source still exists; otherwise log and drop it.
                        if (File.Exists(url)) { filelist[role].Enqueue(url); status.LogError($"File access error, re-queued {url}: {ex.Message}"); }
                        else status.LogDebug($"File no longer exists, skipping {url}: {ex.Message}");
                    }
                    catch (Exception ex)
                    {
                        status.LogError($"Permanent error processing {url} (skipped): {ex.Message}");
                    }
                }
            }

            // Drain queued report files.
            foreach (var reportDir in reportList.Keys)
            {
                if (reportList[reportDir].TryDequeue(out var filepath))
                {
                    try
                    {
                        if (!File.Exists(filepath))
                        {
                            status.LogDebug($"Report file {filepath} not found. Skipping.");
                            continue;
                        }
                        var content = ReadFileWithRetry(filepath, ReadMode.Text);
                        // The role comes from the report path, since the queue key is a folder
                        // name and not a role.
                        var topic = BuildReportTopic(filepath, reportDir, out var candidateRole);
                        if (topic != null)
                        {
                            var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true };
                            if (!Common.IsNoRole(candidateRole)) setOpt.role = candidateRole;
                            tags.Set(new TagData(topic, DateTime.Now, content), setOpt);
                            status.LogDebug($"Publish report {Path.GetFileNameWithoutExtension(filepath)}");
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                    {
                        // Skip on missing file; re-queue on transient lock.
                        if (File.Exists(filepath))
                        {
                            reportList[reportDir].Enqueue(filepath);
                            status.LogError($"File access error, re-queued {filepath}: {ex.Message}");
                        }
                        else status.LogDebug($"File no longer exists, skipping {filepath}: {ex.Message}");
                    }
                    catch (Exception ex)
                    {
                        status.LogError($"Permanent error processing report {filepath} (skipped): {ex.Message}");
                    }
                }
            }
        }

        // Periodic retained-topic cleanup. Clears every retained topic the `buffer`-day retention
        // window no longer covers.
        private void ClearExpiredRetainedTopics(QueryConfigTask device)
        {
            // The floor and today are local dates in yyyyMMdd form. Onlog topics are kept when
            // they fall within [floor, today], inclusive at both ends.
            if (device.buffer <= 0) return;
            var floorDate = DateTime.Now.Date.AddDays(-device.buffer);
            var floorStr = floorDate.ToString("yyyyMMdd");
            var todayStr = DateTime.Now.Date.ToString("yyyyMMdd");
            int cleared = 0;

            // Alarm: closed alarm files at or before the floor date.
            foreach (var role in alarmList.Keys)
            {
                // Closed alarm files dated on or before the floor have their topics overwritten
                // with an empty payload, one per session file.
                var alarmRoot = string.IsNullOrWhiteSpace(role) ? Path.Combine(device.url, "his.log.alarm") : Path.Combine(device.url, "his.log.alarm", role);
                if (!Directory.Exists(alarmRoot)) continue;
                foreach (var file in Directory.GetFiles(alarmRoot, "!*.log").Where(x => !x.EndsWith("_sql.log")))
                {
                    var parts = Path.GetFileNameWithoutExtension(file).TrimStart('!').Split('-', StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && ParseAPI.ToDateTime(parts[0], out var fileDateTime) && fileDateTime <= floorDate)
                    {
                        var topic = "onalm/" + SplitPath(parts[0], parts[1]);
                        var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true };
                        if (!Common.IsNoRole(role)) setOpt.role = role;
                        tags.Set(new TagData(topic, DateTime.Now, ""), setOpt);
                        cleared++;
                    }
                }
            }

            foreach (var role in auditList.Keys)
            {
                // Audit day files on or before the floor get the same empty payload. Names that do
                // not parse as dates are skipped.
                var auditRoot = string.IsNullOrWhiteSpace(role) ? Path.Combine(device.url, "his.log.audit") : Path.Combine(device.url, "his.log.audit", role);
                if (!Directory.Exists(auditRoot)) continue;
                foreach (var file in Directory.GetFiles(auditRoot, "*.log"))
                {
                    var fileDate = Path.GetFileNameWithoutExtension(file).Replace("_sql", "");
                    if (!ParseAPI.ToDateTime(fileDate, out var fileDateTime)) continue;
                    if (fileDateTime <= floorDate)
                    {
                        var topic = "onaudit/" + TopicRotation("log", fileDate);
                        var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true };
                        if (!Common.IsNoRole(role)) setOpt.role = role;
                        tags.Set(new TagData(topic, DateTime.Now, ""), setOpt);
                        cleared++;
                    }
                }
            }

            // onlog: tracked retained publishes outside [floor, today].
            foreach (var key in retainedOnlog.Keys.ToList())
            {
                // Keys take the form "<role>|<base topic>", as written by PublishPossiblySplit;
                // the role part may be empty.
                var sep = key.IndexOf('|');
                if (sep < 0) continue;
                var role = key.Substring(0, sep);
                var baseTopic = key.Substring(sep + 1);
                var fileDate = OnlogTopicDate(baseTopic);
                if (fileDate.Length == 0) continue;
                // Topics whose date part is not all digits are kept. Example: with floor 20240303
                // and today 20240310, "onlog/20240301-Flow" is emptied and "onlog/20240305-Flow"
                // is kept.
                if (fileDate.All(char.IsDigit) && !IsBetween(floorStr, fileDate, todayStr))
                {
                    var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true };
                    if (!Common.IsNoRole(role)) setOpt.role = role;
                    tags.Set(new TagData(baseTopic, DateTime.Now, ""), setOpt);

                    // Clear the continuation topics of a split publish too, with the same separator
                    // the publisher used: "/" if onlogRotate, else "-".
                    if (onlogPartN.TryRemove(key, out var n))
                        for (int p = 1; p <= n; p++)
                            tags.Set(new TagData(JsonFile.SectionTopic(baseTopic, p, onlogRotate ? "/" : "-"), DateTime.Now, ""), setOpt);

                    // The key is removed once emptied, so later sweeps do not publish to it again.
                    retainedOnlog.TryRemove(key, out _);
                    cleared++;
                }
            }
            if (cleared > 0) status.LogInformation($"Cleared {cleared} expired retained MQTT topic(s) older than {floorDate:yyyyMMdd}");
        }

        #region File Monitor Implementations
        #region SourceFileWatcher

        private void ChangedFile(object sender, FileSystemEventArgs e)
        {
            // _sql.log files never enter any queue.
            if (e.FullPath.EndsWith("_sql.log")) return;

            // Repeated events for a file whose write time has not changed are ignored, so one
            // write that raises several Changed events is queued once.
            var lastModify = File.GetLastWriteTime(e.FullPath);
            if (!lastRead.ContainsKey(e.FullPath) || (lastModify != lastRead[e.FullPath]))
            {
                lastRead.TryAdd(e.FullPath, lastModify);
                lastRead[e.FullPath] = lastModify;

                // Example: for <url>/his.log.alarm/R1/x.log the parent is "R1" and the grandparent
                // is "his.log.alarm".
                var parent = Path.GetFileName(Path.GetDirectoryName(e.FullPath));
                var grandparent = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(e.FullPath)));

                // onlog data folders
                foreach (var role in filelist.Keys)
                {
                    if (e.FullPath.Contains("datacount")) continue; // never stream datacount files
                    // && binds tighter than ||, so a file goes to the no-role queue when its
                    // folder is named "data", and to a role queue when the folder name equals the
                    // role.
                    if (parent.Equals("data") && Common.IsNoRole(role) || parent.Equals(role))
                    {
                        status.LogDebug($"Detected file change on {e.FullPath} {role}");
                        filelist[role].Enqueue(e.FullPath);
                    }
                }

                // His alarm: root (NoRole) or role subfolder
                if (!Path.GetFileName(e.FullPath).StartsWith('+'))
                {
                    // Root alarm files go to the "" queue and role-folder files to their role's
                    // queue. Names starting with '+' are never queued.
                    if (parent == "his.log.alarm" && alarmList.ContainsKey(""))
                    {
                        status.LogDebug($"Detected alarm change on {Path.GetFileNameWithoutExtension(e.FullPath)}");
                        alarmList[""].Enqueue(e.FullPath);
                    }
                    else if (grandparent == "his.log.alarm" && alarmList.ContainsKey(parent))
                    {
                        status.LogDebug($"Detected alarm change on {Path.GetFileNameWithoutExtension(e.FullPath)}");
                        alarmList[parent].Enqueue(e.FullPath);
                    }
                }

                // His audit: root (NoRole) or role subfolder
                if (parent == "his.log.audit" && auditList.ContainsKey(""))
                {
                    // Audit files are routed like alarm files, but without the '+' filter.
                    status.LogDebug($"Detected audit change on {Path.GetFileNameWithoutExtension(e.FullPath)}");
                    auditList[""].Enqueue(e.FullPath);
                }
                else if (grandparent == "his.log.audit" && auditList.ContainsKey(parent))
                {
                    status.LogDebug($"Detected audit change on {Path.GetFileNameWithoutExtension(e.FullPath)}");
                    auditList[parent].Enqueue(e.FullPath);
                }

                // Reports
                if (e.FullPath.Contains("his.log.report") && reportList.ContainsKey("his.log.report"))
                {
                    // Every .log file whose path contains his.log.report goes to the single report
                    // queue, whatever its subfolder.
                    status.LogDebug($"Detected report change on {Path.GetFileNameWithoutExtension(e.FullPath)}");
                    reportList["his.log.report"].Enqueue(e.FullPath);
                }
            }
        }

        private void GatherFileBatch(QueryConfigTask device, string path, string request, long datacount, string role, string tagname = "",
                                     bool initialize = false) // Initial load flag. Forces enqueue ignoring datacount diff
        {
            // Truncate each date token to its first 8 digits.
            const int maxLength = 8;
            // Date tokens longer than 8 characters are cut to 8. Example:
            // "20240307120000_20240308" becomes "20240307_20240308" and dateLength becomes 8.
            var requestArr = request.Split('_');
            var dateLength = requestArr[0].Length;
            if (dateLength > maxLength) 
            {
                dateLength = maxLength;
                requestArr = requestArr.Select(x => x.Length > maxLength ? x.Substring(0, maxLength) : x).ToArray();
                request = string.Join('_', requestArr);
            }

            // The initial load skips the manifest comparison and queues every file date in the
            // folder that lies within the range. A request with a single token is not
            // range-filtered at all.
            if (initialize)
            {
                // Initial load: every file date in the folder inside the requested range.
                foreach (var date in Directory.GetFiles(path, "*.log", SearchOption.TopDirectoryOnly)
                    .Where(x => !x.EndsWith("_sql.log") && !x.Contains("datacount"))
                    .Select(x => Path.GetFileNameWithoutExtension(x).Split('-', StringSplitOptions.RemoveEmptyEntries).First())
                    .Distinct().Where(x => requestArr.Length < 2 || IsBetween(requestArr[0], x, requestArr[1])))
                {
                    EnqueueDate(date, tagname);
                }
            }
            else if (requestArr.Length == 1)
            {
                // Exact-date query.
                if (device.datacountInfo.ContainsKey(JoinTagDate(tagname, request)))
                {
                    EnqueueDate(request, tagname);
                    return;
                }
            }
            else if (string.IsNullOrWhiteSpace(tagname))
            {
                // Untagged ranges take manifest keys of the same length as the request token, so a
                // month range matches only month keys.
                var availableDates = device.datacountInfo.Keys;
                foreach (var date in availableDates.Where(x => x.Length == dateLength && IsBetween(requestArr[0], x, requestArr[1]))
                    .OrderBy(x => x))
                {
                    EnqueueDate(date, tagname);
                }
            }
            else
            {
                var availableDates = device.datacountInfo.Keys;
                foreach (var file in availableDates.Where(x => x.Contains(tagname)))
                {
                    // Keys containing the tag are taken as "<tag>-<date>", so the date starts
                    // right after the tag and its dash.
                    var date = file.Substring(tagname.Length + 1);
                    if (date.Length == dateLength && IsBetween(requestArr[0], date, requestArr[1]))
                    {
                        EnqueueDate(date, tagname);
                    }
                }
            }

            void EnqueueDate(string date, string tagKey)
            {
                var key = JoinTagDate(tagKey, date);
                // The batch is queued when the server's count is higher than the client's count,
                // or on the initial load. The indexer is reached only in the compare branch, and
                // every key that gets there either comes from the manifest or has been checked
                // against it.
                if (initialize || device.datacountInfo[key] > datacount)
                {
                    var batch = new List<Tuple<string, string>>();

                    // active
                    var active = Path.Combine(path, key + ".log");
                    // The batch gathers the active file "<key>.log" and the split files "-<key>-*"
                    // and "<key>-*", each with the topic from GetTopic.
                    if (File.Exists(active)) batch.Add(new(active, GetTopic(active)));

                    foreach (var f in Directory.GetFiles(path, "-" + key + "-*", SearchOption.TopDirectoryOnly)) batch.Add(new(f, GetTopic(f)));
                    foreach (var f in Directory.GetFiles(path, key + "-*", SearchOption.TopDirectoryOnly)) batch.Add(new(f, GetTopic(f)));

                    // Batches from the initial load are retained. A negative client count asks for
                    // at most that many entries per tag; for example, -50 limits each tag to its
                    // first 50.
                    var fileBatch = new FileBatch(batch, role) { retain = initialize };
                    if (datacount < 0) fileBatch.maxData = Math.Abs(datacount);
                    if (fileBatch.files.Any()) device.fileRequests.Enqueue(fileBatch);

                    // Year and month requests also announce the counts of the next finer level.
                    if (dateLength < 7 && !initialize)
                        DispatchBatch(device.datacountInfo.Where(x => x.Key.Length == dateLength + 2));
                }
                else if (device.datacountInfo[key] < datacount)
                {
                    // When the client has more than the server, the server's counts at that level
                    // are sent back. Equal counts produce no output.
                    DispatchBatch(device.datacountInfo.Where(x => x.Key.Length == dateLength));
                }
            }

            // Publish the given manifest entries on onlog/? so the client can request them.
            void DispatchBatch(IEnumerable<KeyValuePair<string, long>> datacountPublish)
            {
                // Publishes the chosen manifest entries on onlog/? to the requesting role, not
                // retained.
                var jObject = new TagData("onlog/?", DateTime.Now, JsonFile.SerializeObject(datacountPublish.ToDictionary(x => x.Key, x => x.Value), Formatting.Indented));
                tags.Set(jObject, new SetOption { rawValueAsPayload = true, useMultipubTopic = true, retain = false, role = role });
            }
        }
        #endregion
        #endregion

        // MQTT logging processor
        #region MQTT File Publication

        /* Compare dates in 4, 6, and 8 char strings, truncated to the shortest length.
         */
        private bool IsBetween(string startString, string dateString, string endString)
        {
            // Values are compared on their shortest common prefix. Example: start "20240101", date
            // "202403", end "20241231" compare as 202401 ≤ 202403 ≤ 202412, which is true.
            // Non-digit prefixes throw from int.Parse.
            int minLength = new List<string> { startString, dateString, endString }
                .Min(x => x.Length);

            // Convert date segments to integers
            int startDate = int.Parse(startString.Substring(0, minLength));
            int endDate = int.Parse(endString.Substring(0, minLength));
            int dateValue = int.Parse(dateString.Substring(0, minLength));

            // Perform range comparison
            return dateValue >= startDate && dateValue <= endDate;
        }

        // True if a log file's date falls within [today - buffer, today]. Files without a date key,
        // or with no buffer configured, are always retained.
        private bool IsInBufferWindow(string filename, int buffer)
        {
            // Example: buffer 7 on 2024-03-10 makes the window 20240303 to 20240310, so
            // "20240301-Flow.log" is not retained and "20240305.log" is.
            if (buffer <= 0) return true;
            var key = Path.GetFileNameWithoutExtension(filename)
                .Split('-', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
            if (string.IsNullOrEmpty(key) || !key.All(char.IsDigit)) return true; // not a date key: retain

            var floorStr = DateTime.Now.Date.AddDays(-buffer).ToString("yyyyMMdd");
            var ceilingStr = DateTime.Now.Date.ToString("yyyyMMdd");
            return IsBetween(floorStr, key, ceilingStr);
        }

        // Date part of an onlog base topic: the first dash segment of a flat topic, or the
        // first three path segments of a rotated one.
        private string OnlogTopicDate(string baseTopic)
        {
            // Examples: "onlog/20240307-Flow" gives "20240307", and the rotated
            // "onlog/2024/03/07/Flow" gives "20240307".
            var parts = (baseTopic.StartsWith("onlog/") ? baseTopic.Substring("onlog/".Length) : baseTopic).Split('/');
            if (parts.Length == 1) return parts[0].Split('-')[0];
            return string.Concat(parts.Take(3));
        }

        private void ExtractFile(FileBatch filebatch)
        {
            foreach (var file in filebatch.files)
            {
                var sw = new Stopwatch();
                var sb = new StringBuilder();
                if (File.Exists(file.Item1))
                {
                    // The reader detects a byte order mark and otherwise reads as UTF-8. A file
                    // that no longer exists leaves the buffer empty and is skipped.
                    using (var stream = File.OpenRead(file.Item1))
                    using (var reader = new StreamReader(stream, Encoding.UTF8, true))
                    {
                        sw.Start();
                        sb.Append(reader.ReadToEnd());
                        // With a maximum set, the content is parsed as tag to event list and each
                        // list is cut to its first maxData entries before it is serialized again.
                        if (filebatch.maxData > 0)
                        {
                            // Keep only the first maxData entries of each tag.
                            var data = JsonConvert.DeserializeObject<Dictionary<string, List<List<object>>>>(sb.ToString());
                            var trimmed = new Dictionary<string, List<List<object>>>();
                            foreach (var pair in data)
                                trimmed.Add(pair.Key, pair.Value.Take((int)filebatch.maxData).ToList());
                            sb = new StringBuilder();
                            sb.Append(JsonConvert.SerializeObject(trimmed));
                        }
                        sw.Stop();
                        if (string.IsNullOrWhiteSpace(filebatch.role))
                            status.LogDebug($"Publish {Path.GetFileNameWithoutExtension(file.Item1)} in {sw.ElapsedMilliseconds}ms");
                        else
                            status.LogDebug($"Publish {Path.GetFileNameWithoutExtension(file.Item1)} in {sw.ElapsedMilliseconds}ms for role {filebatch.role}");
                    }
                }
                if (sb.Length != 0)
                {
                    // After publishing, the buffer is released and a collection is forced, since a
                    // single file's content can be very large.
                    PushToMqtt(ref sb, file.Item2, filebatch.role, filebatch.retain);
                    sb.Clear();
                    sb.Capacity = 0;
                    GC.Collect();
                }
            }
        }

        private void PushToMqtt(ref StringBuilder sb, string topic, string role, bool retain = true)
        {
            // Every onlog publish goes through the split path, which also records retained topics
            // and part counts.
            PublishPossiblySplit(topic, sb.ToString(), new SetOption { rawValueAsPayload = true, useMultipubTopic = true, role = role, retain = retain });
        }

        private string GetTopic(string url)
        {
            // Examples: "-20240307-Flow.log" gives "onlog/20240307-Flow" without rotation, and
            // "onlog/2024/03/07/Flow" with rotation. With rotation, dash segments after the second
            // are dropped.
            var name = Path.GetFileNameWithoutExtension(url).TrimStart('-');
            if (!onlogRotate)
                return !string.IsNullOrEmpty(name) ? "onlog/" + name : "onlog";

            var parts = name.Split('-', StringSplitOptions.RemoveEmptyEntries);
            var topic = parts.Length == 0 ? "onlog" : TopicRotation("onlog", parts[0]);
            if (parts.Length > 1) topic += "/" + parts[1];
            return topic;
        }

        // Publish a payload on its base topic; an oversized payload is split into continuation
        // topics and the base topic is emptied. Continuation topics left over from a larger prior
        // split are cleared.
        private void PublishPossiblySplit(string baseTopic, string payload, SetOption setOpt)
        {
            // The key combines role and topic, so part counts and retained entries are tracked per
            // role. Retained publishes are recorded for the daily cleanup.
            var parts = JsonFile.SplitObjectOfArrays(payload, ONLOG_SPLIT_CAP_BYTES);
            var sep = onlogRotate ? "/" : "-";
            var key = setOpt.role + "|" + baseTopic;
            int prevN;
            if (!onlogPartN.TryGetValue(key, out prevN)) prevN = 0;
            if (setOpt.retain) retainedOnlog[key] = 0;

            // A payload that stays in one part goes on the base topic. Every continuation topic
            // from an earlier split is emptied so no stale part remains.
            if (parts.Count <= 1)
            {
                tags.Set(new TagData(baseTopic, DateTime.Now, parts.Count == 1 ? parts[0] : payload), setOpt);
                for (int p = 1; p <= prevN; p++) tags.Set(new TagData(
                    JsonFile.SectionTopic(baseTopic, p, sep), DateTime.Now, ""), setOpt);
                onlogPartN[key] = 0;
                return;
            }
            // Split example: 3 parts earlier and 2 now publish sections 1 and 2, empty the base
            // topic, and empty section 3.
            for (int i = 0; i < parts.Count; i++)
                tags.Set(new TagData(TORDEVAN.JsonFile.SectionTopic(baseTopic, i + 1, sep), DateTime.Now, parts[i]), setOpt);
            tags.Set(new TagData(baseTopic, DateTime.Now, ""), setOpt);
            for (int p = parts.Count + 1; p <= prevN; p++) tags.Set(new TagData(
                TORDEVAN.JsonFile.SectionTopic(baseTopic, p, sep), DateTime.Now, ""), setOpt);
            onlogPartN[key] = parts.Count;
        }

        /// <summary>
        /// Append a date to a topic as /YYYY, /YYYY/MM or /YYYY/MM/DD; other values are appended as they are.
        /// </summary>
        private string TopicRotation(string topic, string date)
        {
            // Examples: "2024" gives "/2024", "202403" gives "/2024/03", and "20240307" gives
            // "/2024/03/07". Any other length is added unchanged after a slash.
            string suffix;
            switch (date.Length)
            {
                case 4:
                    suffix = "/" + date;
                    break;
                case 6:
                    suffix = "/" + date.Substring(0, 4) + "/" + date.Substring(4, 2);
                    break;
                case 8:
                    suffix = $"/{date.Substring(0, 4)}/{date.Substring(4, 2)}/{date.Substring(6, 2)}";
                    break;
                default:
                    suffix = "/" + date;
                    break;
            }
            return topic + suffix;
        }

        private string GetDate(string datestring)
        {
            string timeFormat = ""; // default

            var datestr = datestring.Split('-', StringSplitOptions.RemoveEmptyEntries);
            if (datestr.Length == 1)
            {
                switch (datestr[0].Length)
                {
                    case 4:
                        timeFormat = "yyyy";
                        break;
                    case 6:
                        timeFormat = "yyyyMM";
                        break;
                    case 8:
                        timeFormat = "yyyyMMdd";
                        break;
                }
            }
            else
            {
                timeFormat = "yyyyMMdd-HHmmss";
            }

            ParseAPI.ToDateTime(datestring.TrimStart('-'), timeFormat, out var datetime);
            return datetime.ToString(timeFormat.Split('-')[0]);
        }
        #endregion

        // Publishes every report log under the root whose filename date falls on or after the
        // buffer floor. One MQTT publish per log file.
        private void QueryReportPayload(int buffer, string reportRootPath, string role)
        {
            // Files dated before the floor are skipped, so the floor day itself is published.
            // Files without an 8-digit date are published whatever their age.
            if (!Directory.Exists(reportRootPath)) return;
            var floorDate = DateTime.Now.Date.AddDays(-buffer);

            foreach (var file in Directory.GetFiles(reportRootPath, "*.log", SearchOption.AllDirectories).OrderBy(f => f))
            {
                try
                {
                    var stem = Path.GetFileNameWithoutExtension(file);
                    // Locate "-YYYY..." separator (first '-' followed by 4+ digits).
                    var sep = -1;
                    for (int i = 0; i < stem.Length - 4; i++)
                    {
                        if (stem[i] != '-') continue;
                        int j = 0;
                        for (int k = i + 1; k < stem.Length && char.IsDigit(stem[k]); k++) j++;
                        if (j >= 4) { sep = i; break; }
                    }
                    if (sep < 0) continue;
                    // Filter by the first 8 digits of the date part when present.
                    var dateStr = stem.Substring(sep + 1).Split('-')[0];
                    if (dateStr.Length >= 8 && dateStr.All(char.IsDigit))
                    {
                        ParseAPI.ToDateTime(dateStr.Substring(0, 8), out var fileDateTime);
                        if (fileDateTime < floorDate) continue;
                    }

                    var content = File.ReadAllText(file);
                    // The folder name is passed as the role hint. BuildReportTopic rejects hints
                    // starting with "his.log.", so the role comes from a leading role folder when
                    // there is one.
                    var topic = BuildReportTopic(file, role, out var candidateRole);
                    if (topic != null)
                    {
                        var setOpt = new SetOption { rawValueAsPayload = true, useMultipubTopic = true };
                        if (!Common.IsNoRole(candidateRole)) setOpt.role = candidateRole;
                        tags.Set(new TagData(topic, DateTime.Now, content), setOpt);
                        status.LogDebug($"Publish buffered report {topic}");
                    }
                }
                catch (Exception ex) { status.LogException(ex, $"Failed to publish report buffer for {file}"); }
            }
        }

        /// <summary>
        /// Role folder names of a device URL: its own non-his.log.* subfolders and the subfolders of
        /// his.log.alarm and his.log.audit. Cached for 30 seconds.
        /// </summary>
        private HashSet<string> RoleFolders(string url)
        {
            // Results are cached per url for 30 seconds, measured in UTC. A listing error is
            // swallowed, and whatever was collected up to then is cached.
            if (_roleFolders.TryGetValue(url, out var cached) && (DateTime.UtcNow - cached.at).TotalSeconds < 30)
                return cached.roles;
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (Directory.Exists(url))
                {
                    // Top-level folders count as roles unless they start with "his.log.";
                    // subfolders of the alarm and audit trees count too. All names must pass
                    // IsValidRoleName, and matching ignores case.
                    foreach (var folder in Directory.GetDirectories(url).Select(Path.GetFileName))
                        if (!folder.StartsWith("his.log.", StringComparison.OrdinalIgnoreCase) && Common.IsValidRoleName(folder)) set.Add(folder);
                }
                foreach (var srcRoot in new[] { "his.log.alarm", "his.log.audit" })
                {
                    var srcPath = Path.Combine(url, srcRoot);
                    if (Directory.Exists(srcPath))
                        foreach (var folder in Directory.GetDirectories(srcPath).Select(Path.GetFileName))
                            if (Common.IsValidRoleName(folder)) set.Add(folder);
                }
            }
            catch { }
            _roleFolders[url] = (DateTime.UtcNow, set);
            return set;
        }

        // Topic for a report file under his.log.report:
        //   onreport/<preset>/<label>[/<period>]/<module>/<YYYY>[/<MM>[/<DD>]][/<time>]
        // The role comes from the hint or from a leading role folder, which is then skipped.
        private string BuildReportTopic(string filepath, string roleHint, out string role)
        {
            // Returns null for any path outside his.log.report, or without the required segments
            // or a dated stem. Callers skip such files.
            role = "";
            // Backslashes become '/' so the marker search and the segment split work the same on
            // either separator.
            var fileSep = filepath.Replace('\\', '/');
            var marker = "his.log.report/";
            var idx = fileSep.IndexOf(marker);
            if (idx < 0) return null;

            var parts = fileSep.Substring(idx + marker.Length).Split('/');
            if (parts.Length < 3) return null; // need at least <preset>/<label>/<file>.log

            var fileStem = Path.GetFileNameWithoutExtension(parts[parts.Length - 1]);
            var leadingSegments = parts.Take(parts.Length - 1).ToArray();

            string presetName = null, presetLbl = null, periodLbl = null;
            var devUrl = fileSep.Substring(0, idx).TrimEnd('/');
            // A valid hint wins. Otherwise the first folder becomes the role if it is a known role
            // folder of the device, and it is then dropped from the preset segments.
            if (!string.IsNullOrEmpty(roleHint) && !roleHint.StartsWith("his.log.", StringComparison.OrdinalIgnoreCase)
                && Common.IsValidRoleName(roleHint)) role = roleHint;
            else if (leadingSegments.Length > 0 && RoleFolders(devUrl).Contains(leadingSegments[0])) role = leadingSegments[0];
            if (!string.IsNullOrEmpty(role) && leadingSegments.Length > 0 && string.Equals(leadingSegments[0], role, StringComparison.OrdinalIgnoreCase))
                leadingSegments = leadingSegments.Skip(1).ToArray();
            // ordered leading segment list: [preset, label] or [preset, label, period].
            if (leadingSegments.Length < 2) return null;
            presetName = leadingSegments[0];
            presetLbl  = leadingSegments[1];
            periodLbl  = leadingSegments.Length > 2 ? leadingSegments[2] : "";

            // Find the separator between the module name and the timestamp (first '-' followed by 4+ digits).
            int presetPressureStemSepIndex = -1;
            // Example: ".../his.log.report/PresetA/Label/Pump-20240307-0800.log" gives module
            // "Pump", date "20240307" and time "0800", and so the topic
            // onreport/PresetA/Label/Pump/2024/03/07/0800.
            for (int i = 0; i < fileStem.Length - 4; i++)
            {
                if (fileStem[i] == '-' && i + 1 < fileStem.Length)
                {
                    int j = 0;
                    for (int k = i + 1; k < fileStem.Length && char.IsDigit(fileStem[k]); k++) j++;
                    if (j >= 4) { presetPressureStemSepIndex = i; break; }
                }
            }
            if (presetPressureStemSepIndex < 0) return null;
            var presetModule = fileStem.Substring(0, presetPressureStemSepIndex);
            var presetLayerStampRemainder = fileStem.Substring(presetPressureStemSepIndex + 1);

            var presetLayerStampDateSegment = presetLayerStampRemainder.Split('-', StringSplitOptions.None)[0];
            // The date part must be all digits and at least four long. Six or eight digits add
            // month and day levels.
            if (presetLayerStampDateSegment.Any(c => !char.IsDigit(c)) || presetLayerStampDateSegment.Length < 4) return null;

            var levelTopic = "onreport/" + presetName + "/" + presetLbl;
            if (!string.IsNullOrEmpty(periodLbl)) levelTopic += "/" + periodLbl;
            levelTopic += "/" + presetModule;

            if (presetLayerStampDateSegment.Length >= 4)
                levelTopic += "/" + presetLayerStampDateSegment.Substring(0, 4);
            if (presetLayerStampDateSegment.Length >= 6)
                levelTopic += "/" + presetLayerStampDateSegment.Substring(4, 2);
            if (presetLayerStampDateSegment.Length >= 8)
                levelTopic += "/" + presetLayerStampDateSegment.Substring(6, 2);

            // The time level is added only when the segment after the date's dash has at least two
            // characters, all digits.
            if (presetLayerStampRemainder.Contains('-'))
            {
                var timeSegment = presetLayerStampRemainder.Split('-')[1];
                if (timeSegment.Length >= 2 && timeSegment.All(char.IsDigit))
                    levelTopic += "/" + timeSegment;
            }
            
            return levelTopic;
		}

        #region Alarm Trigger Watcher Function Helpers
        /// <summary>
        /// An event's second element holds its indication data. Its first entry is returned as
        /// text, whether it arrived as a JArray or as a List; otherwise the result is "".
        /// </summary>
        internal static string AlarmIndication(List<object> evt)
        {
            if (evt.Count > 1 && evt[1] is JArray arr)
                return arr.First.ToString();
            if (evt.Count > 1 && evt[1] is List<object> bag && bag.Any())
                return bag[0].ToString();
            return "";
        }

        /// <summary>
        /// Empty parts are left out: ("Flow", "20240307") gives "Flow-20240307", and ("",
        /// "20240307") gives "20240307".
        /// </summary>
        internal static string JoinTagDate(string tagname, string date) =>
            string.Join('-', new[] { tagname, date }.Where(x => !string.IsNullOrWhiteSpace(x)));
        #endregion

        /// <summary>
        /// Text returns the file as it is, while Lines rejoins the lines with '\n' for callers that
        /// split and reverse them.
        /// </summary>
        private enum ReadMode
        {
            Text = 0,
            Lines = 1,
        }
        #endregion
    }
}
