/*
 * Runs configured JavaScript files, text templates and inline expressions in ClearScript V8
 * engines as a DXDriver script module, and gives the scripts tag reads and writes through a host
 * object named tag. During RegisterTags, each enabled task's rows are loaded into script source
 * and scanned for literal get/getTag names; these fill the per-task, per-role and full tag sets
 * that RegisterWriteFilter then registers with the store. StartTask groups a task's rows by CSV
 * trigger and role and joins each group into one script with a line map. Each time the group's
 * trigger fires, the script runs in a fresh engine, and names read at run time that the scan
 * missed are registered afterwards. Incoming writes, CSV payloads and onalm alarm payloads fill
 * concurrent buffers that tag.get and almGet read from, and retained oninit messages can seed the
 * store at startup.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TORDEVAN;
using Microsoft.ClearScript;
using Microsoft.ClearScript.JavaScript;
using Microsoft.ClearScript.V8;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MoreLinq.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dxscript {
    public class TORDEVANScript : DXDriver<TORDEVANScriptConfig, TORDEVANScriptConfigTask, TORDEVANScriptConfigJson, TORDEVANScriptConfigTaskJson> {
        /// <summary>
        /// Default task CSV used when no other content exists: a header with the columns disable,
        /// name, trigger, role, expression and description, and one enabled row that runs my.js
        /// with trigger value 1000. CreateDemoTimeScript writes that my.js beside the config file.
        /// </summary>
        private const string DEFAULT_CONTENT = "disable,name,trigger,role,expression,description\n\"false\",\"my.js\",\"1000\",\"\",\"\",\"\"";
        private TORDEVANScriptConsole console;

        /// <summary>
        /// Executed in every engine right after the tag host object is added. getTag(n) forwards to
        /// tag.get(n). setTag forwards to tag.set(a, b) when given two or more arguments and to the
        /// one-argument object form tag.set(a) otherwise, so setTag({x: 1, y: 2}) writes several
        /// tags at once.
        /// </summary>
        public const string GLOBAL_TAG_ALIAS_JS = "function getTag(n){return tag.get(n);}function setTag(a,b){return arguments.length>1?tag.set(a,b):tag.set(a);}";

        protected override ModuleType DEFAULT_MODULETYPE { get { return ModuleType.SCRIPT; } }
        protected override string DEFAULT_ADDINNAME { get { return "TORDEVAN Script"; } }
        protected override string CSV_DEFAULT_CONTENT { get { return DEFAULT_CONTENT; } }

        /// <summary>
        /// Rebuilt from the current config on each read. The two onalm wildcard topics, two and
        /// three + segments deep, are added as soon as any task has eventMode "onalm"; adding them
        /// again for further such tasks has no effect in a HashSet. The CSV topic is always
        /// included, so ProcessChange receives CSV payloads even without onalm tasks.
        /// </summary>
        protected override HashSet<string> CUSTOMIZE_TOPICS {
            get {
                var topics = new HashSet<string>();
                if (config?.task != null) {
                    foreach (var task in config.task) {
                        if (task.eventMode == "onalm") {
                            topics.Add("xda.json://+/+/onalm");
                            topics.Add("xda.json://+/+/+/onalm");
                        }
                    }
                }
                topics.Add("xda.csv://+/+/+");
                return topics;
            }
        }

        /// <summary>
        /// Latest value per tag name as the scripts see it. It is filled by tag.set and by incoming
        /// writes, both through setBuffer, and read by tag.get.
        /// </summary>
        private ConcurrentDictionary<string, TagData> valueBuffer = new ConcurrentDictionary<string, TagData>();
        /// <summary>
        /// Tag name to the type column of expression rows. Both set overloads convert values
        /// through GetTypeObject when the name has an entry here.
        /// </summary>
        private ConcurrentDictionary<string, string> tagType = new ConcurrentDictionary<string, string>();
        private List<TagData> datas = new List<TagData>();
        private readonly object writeTags_lock = new object();
        /// <summary>
        /// Used as a concurrent set (every value is 0) of tag names already known, both from the
        /// static scan in RegisterContent and from names discovered at run time. tag.get records a
        /// name as new only when it is missing here.
        /// </summary>
        private ConcurrentDictionary<string, byte> fulltaglist = new ConcurrentDictionary<string, byte>();
        /// <summary>
        /// Task id to the union of tag names read by that task's scripts, from the static scan and
        /// from runtime discovery.
        /// </summary>
        private ConcurrentDictionary<string, List<string>> taglistbytask = new ConcurrentDictionary<string, List<string>>();
        /// <summary>
        /// Role to the set of tag names read under that role, with the empty string standing for no
        /// role. RegisterWriteFilter registers every bucket with the store.
        /// </summary>
        private ConcurrentDictionary<string, HashSet<string>> tagsByRole = new ConcurrentDictionary<string, HashSet<string>>();
        /// <summary>
        /// Last TagData written to each tag from outside, as delivered by ProcessWriteTags. Array
        /// tag.get prefers it over valueBuffer.
        /// </summary>
        protected ConcurrentDictionary<string, TagData> writeTag = new ConcurrentDictionary<string, TagData>();
        /// <summary>
        /// Names of tags whose write command was echoed back. WriteShutdownDefaults leaves these
        /// names out.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _writeOriginTags = new ConcurrentDictionary<string, byte>();
        /// <summary>
        /// Collects names read through get when no per-run list is passed, as happens when the
        /// driver itself is the tag host in DummyRun.
        /// </summary>
        private List<string> newName = new List<string>();
        private object roleLock = new object();
        /// <summary>
        /// Alarm id to the entry list from the latest onalm payload that carried it. almGet reads
        /// entry 0 of that list.
        /// </summary>
        private ConcurrentDictionary<string, List<List<object>>> alarmBuffer = new ConcurrentDictionary<string, List<List<object>>>();
        /// <summary>
        /// Row name to a header-to-field map for each row of the received CSV payloads; a later row
        /// with the same name replaces the earlier map.
        /// </summary>
        private ConcurrentDictionary<string, Dictionary<string, string>> csvDataBuffer = new ConcurrentDictionary<string, Dictionary<string, string>>();

        public TORDEVANScript(CommandLineOption _cmdline, ILogger<TORDEVANScript> _logger, IHostApplicationLifetime _appLifetime)
            : base(_cmdline, _logger, _appLifetime) {
        }

        /// <summary>
        /// Initializes the instance.
        /// The tags will be recreated.
        /// </summary>
        protected override void InitializeStartingObject() {
            // Replaces the listed buffers with empty ones, so a restart collects tag names, types
            // and values again from scratch. alarmBuffer, csvDataBuffer and _writeOriginTags are
            // not reset here and keep their contents across a re-initialization.
            base.InitializeStartingObject();
            tagType = new ConcurrentDictionary<string, string>();
            valueBuffer = new ConcurrentDictionary<string, TagData>();
            datas = new List<TagData>();
            fulltaglist = new ConcurrentDictionary<string, byte>();
            taglistbytask = new ConcurrentDictionary<string, List<string>>();
            tagsByRole = new ConcurrentDictionary<string, HashSet<string>>();
            writeTag = new ConcurrentDictionary<string, TagData>();
            newName = new List<string>();
        }

        /// <summary>
        /// Writes js/my.js next to the config file and creates the folder if needed; an existing
        /// my.js is never overwritten. The demo script writes month, hour, minute and second tags
        /// and reads my.max, seeding it with 55 when it is falsy. It then writes that many
        /// my.rand.tagNN and my.ctr.tagNN tags, zero-padding indices below 10 (index 7 gives
        /// my.rand.tag07).
        /// </summary>
        protected void CreateDemoTimeScript() {
            string dir = Path.Combine(Path.GetDirectoryName(cmdline.config), "js");
            Directory.CreateDirectory(dir);

            string file = Path.Combine(dir, "my.js");
            if (!File.Exists(file)) {
                status.LogInformation("Creating demo file my.js");
                using (StreamWriter w = File.CreateText(file)) {
                    w.WriteLine("var d = new Date();");
                    w.WriteLine("var mo = d.getMonth();");
                    w.WriteLine("var hh = d.getHours();");
                    w.WriteLine("var mm = d.getMinutes();");
                    w.WriteLine("var ss = d.getSeconds();");
                    w.WriteLine("var ms = d.getMilliseconds();");
                    w.WriteLine();
                    w.WriteLine("tag.set( \"my.time.mo\", mo);");
                    w.WriteLine("tag.set( \"my.time.hh\", hh);");
                    w.WriteLine("tag.set( \"my.time.mm\", mm);");
                    w.WriteLine("tag.set( \"my.time.ss\", ss);");
                    w.WriteLine();
                    w.WriteLine("var i, t, v;");
                    w.WriteLine("var lim = tag.get(\"my.max\");");
                    w.WriteLine("if (!lim) {");
                    w.WriteLine("    tag.set( \"my.max\", 55);");
                    w.WriteLine("    lim = 55;");
                    w.WriteLine("}");
                    w.WriteLine();
                    w.WriteLine("for (i=0; i<lim; ++i) {");
                    w.WriteLine("    v = Math.random() * 100;");
                    w.WriteLine("    t = \"my.rand.tag\" + (i<10? \"0\": \"\") + i;");
                    w.WriteLine("    tag.set( t, +(v.toFixed(2))); //toFixed has str output that should be converted back to number with the + syntax.");
                    w.WriteLine("}");
                    w.WriteLine("");
                    w.WriteLine("for (i=0; i<lim; ++i) {");
                    w.WriteLine("    t = \"my.ctr.tag\" + (i<10? \"0\": \"\") + i;");
                    w.WriteLine("    tag.set(t, ms);");
                    w.WriteLine("}");
                }
            }
        }

        /// <summary>
        /// StartEngine runs first because ExecutePrebuiltScript hands the shared console to every
        /// engine. The TriggerUpdate callback forwards tags once per role in use. Each data row
        /// contributes its own role, or the task's role(s) when it has none. A task whose rows name
        /// no role, or which has no rows, forwards under the empty role.
        /// </summary>
        protected override void ModuleBuilder(CancellationToken token) {
            StartEngine();
            RunTaskAsync(token);
            TriggerUpdate(token, () => {
                config.task.ForEach((task) => {
                    var roleList = new HashSet<string>();
                    foreach (var data in task.dataVal) {
                        if (!string.IsNullOrEmpty(data.role)) {
                            roleList.Add(data.role);
                        } else {
                            if (task.role is JArray jArray) {
                                foreach (var r in jArray) {
                                    roleList.Add(r.ToString());
                                }
                            } else if (task.role is string str) {
                                roleList.Add(str);
                            }
                        }
                    }
                    if (!roleList.Any()) {
                        roleList.Add("");
                    }
                    foreach (var r in roleList) {
                        ForwardTag(r);
                    }
                });
            });
        }

        /// <summary>
        /// Returns no default tags for any task, so WriteShutdownDefaults finds nothing to write
        /// unless a subclass overrides this.
        /// </summary>
        protected override List<TagData> GetTaskDefaults(TORDEVANScriptConfigTask task) {
            return new List<TagData>();
        }

        /// <summary>
        /// Unregisters the task-level trigger and every row trigger, so none of them schedules
        /// further script runs.
        /// </summary>
        protected override void StopDevices() {
            config.task.ForEach((task) => {
                task.triggerObj.Unregister();
                task.dataVal.ForEach((data) => {
                    data.triggerObj.Unregister();
                });
            });
        }

        /// <summary>
        /// The demo script must exist before RegisterContent reads its rows. RegisterContent fills
        /// the tag sets, tagType and the task tag lists before the base registration runs.
        /// </summary>
        protected override void RegisterTags() {
            CreateDemoTimeScript();
            RegisterContent();
            base.RegisterTags();
        }

        /// <summary>
        /// Builds task.roles from the task role, where a JSON array gives one role per element and
        /// a string gives one role, plus each distinct non-empty row role. ProcessWriteTags uses
        /// these roles to decide whether a write reaches this task. The store registration below is
        /// not per task: each call registers every role bucket from tagsByRole.
        /// </summary>
        protected override void RegisterWriteFilter(TORDEVANScriptConfigTask task) {
            if (task.role is JArray jArray) {
                foreach (var role in jArray) {
                    task.roles.Add(role.ToString());
                }
            } else if (task.role is string) {
                task.roles.Add(task.role.ToString());
            }

            // Also register data-level roles
            foreach (var data in task.dataVal) {
                if (!string.IsNullOrEmpty(data.role) && !task.roles.Contains(data.role)) {
                    task.roles.Add(data.role);
                }
            }

            foreach (var tagGroup in tagsByRole) {
                var role = tagGroup.Key;
                var tags = tagGroup.Value.ToList();
                if (!string.IsNullOrEmpty(role)) {
                    store.Register(tags, role);
                } else {
                    // Tags with no role are registered in the store under the empty-role bucket.
                    store.Register(tags, "");
                }
            }
        }

        /// <summary>
        /// For each enabled task, loads each row's script source into t.content and scans it for
        /// literal tag reads. Found names go into fulltaglist, into the task's list (as a union
        /// with earlier rows), into the role bucket and into the task's tagList. A task that is not
        /// enabled contributes no names at all.
        /// </summary>
        private void RegisterContent() {
            config.task.ForEach((u) => {
                if (u.enable) {
                    u.dataVal.ForEach((t) => {
                        t.content = ScriptContent(u.url, t);
                        var temp = RegexForGetTag(t.content);
                        if (temp != null && temp.Any()) {
                            foreach (string s in temp) {
                                fulltaglist.TryAdd(s, 0);
                            }

                            if (taglistbytask.TryGetValue(u.id, out List<string> val)) {
                                var temp2 = val.Union(temp).ToList();
                                taglistbytask[u.id] = temp2;
                            } else {
                                taglistbytask.TryAdd(u.id, temp);
                            }

                            // A non-empty row role wins, then a string task role. A JSON-array
                            // task role or no role falls to the empty bucket, so a row without a
                            // role in a task with role ["a","b"] lands under "".
                            var role = !string.IsNullOrEmpty(t.role) ? t.role : u.role as string ?? "";
                            // Merges into an existing set, so several rows of the same role
                            // accumulate their names instead of replacing each other.
                            tagsByRole.AddOrUpdate(
                                role,
                                _ => new HashSet<string>(temp),
                                (_, existing) => {
                                    foreach (var tag in temp) {
                                        existing.Add(tag);
                                    }
                                    return existing;
                                }
                            );
                        }

                        // RegexForGetTag never returns null, so rows with no literal reads add
                        // nothing here.
                        u.tagList.AddRange(temp.Select(x => new TagDef { name = x }));

                        // Only expression rows, whose names end in neither .js nor .txt, record a
                        // type. The first type seen for a name is kept.
                        if (!t.name.EndsWith(".js")) {
                            if (!t.name.EndsWith(".txt")) {
                                if (!tagType.TryGetValue(t.name, out _)) {
                                    tagType.TryAdd(t.name, t.type);
                                }
                            }
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Callback function that deals with changes fetched from the server.
        /// CSV payloads are parsed into the CSV buffer; onalm payloads fill the alarm buffer.
        /// </summary>
        /// <param name="data">TagData Telegram list of data returned from the server</param>
        protected override void ProcessChange(List<TagData> data, string topicSrc, string topicDst) {
            // An empty or null batch is ignored and is not passed on to the base class either.
            if (data == null || !data.Any()) return;

            // CSV payloads are handled fully here and return early, so they never reach
            // base.ProcessChange. A value that fails to parse is logged at debug level, and the
            // other values in the batch are still parsed.
            if (topicSrc.Contains("xda.csv://")) {
                foreach (var d in data) {
                    if (d.Value != null) {
                        try {
                            ParseAndStoreCsv(d.Value.ToString());
                        } catch (Exception ex) {
                            status.LogDebug("Failed to parse CSV data: " + ex.Message);
                        }
                    }
                }
                return;
            } else {
                // Process onalm tag for app.alarm
                foreach (var d in data.Where(d => d.Name == "onalm" && d.Value != null)) {
                    try {
                        // Parse alarm data: arrayMap[alarmid][0,1,2,3,4] where 0=>id, 1=>data, 2=>timestamp, 3=>status, 4=>acknowledge
                        var arrayMap = JsonConvert.DeserializeObject<Dictionary<string, List<List<object>>>>(d.Value.ToString());
                        if (arrayMap != null) {
                            foreach (var alarmEntry in arrayMap) {
                                // Each alarm id in the payload replaces its previous entry list as
                                // a whole. Ids absent from this payload keep their old entries.
                                alarmBuffer[alarmEntry.Key] = alarmEntry.Value;
                            }
                        }
                    } catch (Exception ex) {
                        status.LogDebug("Failed to parse onalm data: " + ex.Message);
                    }
                }
            }

            // Call base class to handle common processing (tag filtering, forwarding)
            base.ProcessChange(data, topicSrc, topicDst);
        }

        /// <summary>
        /// Stores incoming write tags in the script buffers and echoes commands
        /// for writable tasks.
        /// </summary>
        protected override void ProcessWriteTags(List<TagData> data, string role, string topicSrc) {
            // Internal plumbing tags and null entries are dropped before any task sees the batch;
            // if nothing remains, the method returns without logging.
            var isFe = IsFeSource(topicSrc);
            var writable = data?.Where(d => d != null && !IsInternalTag(d.Name)).ToList()
                           ?? new List<TagData>(); // skip SYS plumbing tags from the base-tier feed

            if (!writable.Any()) return;

            // A write counts as a command when it comes from an FE source or carries a non-blank
            // role. Only commands are echoed back.
            var isCommand = isFe || !string.IsNullOrWhiteSpace(role);

            bool anyEchoed = false;

            // Non-FE writes are also handed to config.update, when one is set, before they are
            // dispatched to the tasks.
            if (!isFe) //fe pulish command like simulation and IoT user alarm, no need simulation
            {
                config.update?.OnData(writable);
            }
            config.task.ForEach((x) => {
                // A task is skipped when it has roles and either some role is non-blank but the
                // incoming role is not among them, or it has source filters and none of them
                // occurs in the topic. For example, roles ["lineA"] with incoming role "lineB"
                // skip the task, while roles [""] accept any role.
                if (x.roles.Any() &&
                    ((!x.roles.All((r) => string.IsNullOrWhiteSpace(r)) && !x.roles.Contains(role)) ||
                     (x.srcFilter.Any() && !x.srcFilter.Any((f) => topicSrc.Contains(f))))) return;

                // The store filters the writes against this task's read-only flag, the incoming
                // role, the topic and the task role. Only what remains is buffered and possibly
                // echoed.
                var valuesInRole = store.Filter(writable, x.readOnly, role, topicSrc, false, (string)x.role?.ToString());
                if (!valuesInRole.Any()) return;

                foreach (TagData item in valuesInRole) {
                    try {
                        // Keeps only the latest write per tag. setBuffer then mirrors it into
                        // valueBuffer so tag.get can see it, subject to that method's
                        // newer-and-different rule.
                        if (!writeTag.ContainsKey(item.Name)) {
                            writeTag.TryAdd(item.Name, item);
                        } else {
                            writeTag[item.Name] = item;
                        }

                        setBuffer(item.Name, item);
                    } catch (Exception ex) {
                        status.LogException(ex, $"Failed to filter write tags from topic {topicSrc}.");
                    }
                }

                // Echo commands for writable tasks and remember which tags were echoed.
                if (isCommand && !x.readOnly) {
                    // A failed echo is logged and the remaining tasks are still processed; in that
                    // case anyEchoed is not set by this task.
                    try {
                        store.WriteEcho(valuesInRole, role);
                        anyEchoed = true;
                        foreach (TagData echoed in valuesInRole) {
                            _writeOriginTags.TryAdd(echoed.Name, 0);
                        }
                    } catch (Exception ex) {
                        status.LogException(ex, $"Failed to echo command tags from topic {topicSrc}.");
                    }
                }
            });

            // Soft diagnostic: a command that matched nothing is visible rather than silently dropped.
            if (isCommand && !anyEchoed) {
                status.LogDebug($"dxscript: write command from '{topicSrc}' (role='{role}') matched no owned writable tag — not echoed.");
            }
        }

        private static bool IsFeSource(string topicSrc) {
            if (string.IsNullOrEmpty(topicSrc)) return false;
            return topicSrc.Split(new[] { '/', '.' }, StringSplitOptions.RemoveEmptyEntries)
                           .Any(s => s == "FE");
        }

        /// <summary>
        /// Script-framework plumbing tags: names starting with "$" or "tordevan.".
        /// These are not scriptable tags, so the write dispatch skips them.
        /// </summary>
        private static bool IsInternalTag(string name) =>
            !string.IsNullOrEmpty(name) && (name.StartsWith("$") || name.StartsWith("tordevan."));

        /// <summary>
        /// On shutdown, writes each task's default values, except for tags that
        /// already received a command echo.
        /// </summary>
        protected override void WriteShutdownDefaults() {
            // Each task's defaults are filtered separately, but a tag echoed by any task is
            // skipped for all tasks.
            config.task.ForEach((x) => {
                var defaults = GetTaskDefaults(x)
                    .Where(t => !_writeOriginTags.ContainsKey(t.Name))
                    .ToList();
                if (defaults.Any()) {
                    store.WriteWithExistingRole(defaults);
                }
            });
        }

        /// <summary>
        /// Returns at once when there is no connector. The wait ends at the first delivered
        /// retained message or after 1000 ms, whichever comes first. Messages that arrive before
        /// EndDataSeed are still handled by the callback. EndDataSeed always runs, and its
        /// exceptions are ignored.
        /// </summary>
        protected override void SeedDataStore() {
            // Seed the store from retained oninit messages, waiting up to one second.
            var client = status?.GetConnector();
            if (client == null) return;

            var seeded = new ManualResetEventSlim(false);
            try {
                client.BeginDataSeed((topic, payload) => {
                    try {
                        SeedFromRetainedOninit(topic, payload);
                    } finally {
                        // The event is set in finally, so a payload that throws still releases the
                        // wait.
                        seeded.Set();
                    }
                });
                seeded.Wait(1000);
            } finally {
                try { client.EndDataSeed(); } catch { }
                seeded.Dispose();
            }
        }

        private void SeedFromRetainedOninit(string topic, string payload) {
            if (string.IsNullOrWhiteSpace(payload)) return;

            // The role is the second-to-last topic segment, unless that segment is a project.
            var parts = topic.Split('/');
            var role = parts.Length >= 2 ? parts[parts.Length - 2] : "";
            if (config.projects?.Contains(role) == true) role = "";
            var dataMap = JsonConvert.DeserializeObject<Dictionary<string, List<List<object>>>>(payload);
            if (dataMap == null) return;

            var batch = new List<TagData>();
            foreach (var kv in dataMap) {
                if (IsInternalTag(kv.Key)) continue; // skip $default / $role plumbing
                var series = kv.Value;
                var last = series?.LastOrDefault();
                // Entries with fewer than two elements or a null value are skipped, so a tag whose
                // last entry is incomplete is not seeded at all.
                if (last == null || last.Count < 2 || last[1] == null) continue;
                batch.Add(new TagData(kv.Key, ParseSeedTimestamp(last[0]), last[1]));
            }
            if (batch.Any()) store.Write(batch, role);
        }

        // Falls back to the current UTC time; an unspecified kind is treated as local time.
        private static DateTime ParseSeedTimestamp(object ts) {
            // A parsed time whose kind is Utc or Local is returned as it is.
            if (ts == null || !ParseAPI.TryToTimestamp(ts, out DateTime dt))
                return DateTime.UtcNow;
            return dt.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dt, DateTimeKind.Local) : dt;
        }

        /// <summary>
        /// Passes the updated tags to the trigger of every data item of every enabled task.
        /// </summary>
        protected override void ProcessOnTriggerData(IEnumerable<TagData> data, string role) {
            // Every data row of every enabled task receives the whole batch regardless of its
            // role, and the role argument is not used here. A new list copy is made for each row.
            config.task
                .Where(x => x.enable)
                .ForEach(x => {
                    foreach (var d in x.dataVal) {
                        d.triggerObj?.OnData(data.ToList());
                    }
                });
        }

        /// <summary>
        /// Groups the task's data items by (csv trigger, role) and schedules one
        /// combined script per group on the group's trigger.
        /// </summary>
        /// <param name="task">The parent script task.</param>
        /// <param name="token">Cancellation token.</param>
        protected override void IOBuilder(object client, TORDEVANScriptConfigTask task, CancellationToken token) {
            // Key format: "csvTrigger\0role" — empty string for empty-trigger and null-role cases.
            var csvGroups = new Dictionary<string, (Trigger trigger, List<TORDEVANScriptConfigData> items, string role)>();

            // The group's role is the row role, else a string task role, else null. A null role
            // makes ExecutePrebuiltScript fall back to the task role, including a JSON array, at
            // run time.
            foreach (var data in task.dataVal) {
                string berole;
                if (!string.IsNullOrEmpty(data.role)) {
                    berole = data.role;
                } else if (task.role is string roleStr) {
                    berole = roleStr;
                } else {
                    berole = null;
                }

                // Two rows with an empty csvTrigger and role "a" share the key "\0a" and run as
                // one script on the task trigger. A row with csvTrigger "t1" and the same role
                // gets its own group under the key "t1\0a", on that row's trigger.
                var csvTrigger = string.IsNullOrEmpty(data.csvTrigger) ? "" : data.csvTrigger;
                var groupKey = csvTrigger + "\0" + (berole ?? "");
                if (!csvGroups.TryGetValue(groupKey, out var group)) {
                    // A group without a CSV trigger uses the task trigger. Otherwise the trigger
                    // of the first row that created the group is used for all rows in it.
                    group = (string.IsNullOrEmpty(csvTrigger) ? task.triggerObj : data.triggerObj,
                        new List<TORDEVANScriptConfigData>(), berole);
                    csvGroups[groupKey] = group;
                }
                group.items.Add(data);
            }

            foreach (var kvp in csvGroups) {
                var group = kvp.Value;
                // The script text and its source map are built once here and reused by every
                // firing, so later changes to a row's content are not seen by this monitor.
                var prebuiltScript = BuildGroupContent(group.items, task.url, out var sources);
                var role = group.role;

                // Each firing runs the whole group in a new engine; the trigger argument passed to
                // the callback is not used.
                group.trigger.Monitor(token, trigger => {
                    ExecutePrebuiltScript(token, task, prebuiltScript, role, sources);
                });
            }
        }

        /// <summary>
        /// Concatenate the rows' generated source into one script and capture
        /// a combined-line -> file source map. For .js and .txt rows with a local
        /// task url, the file is prefixed with that url.
        /// </summary>
        private string BuildGroupContent(List<TORDEVANScriptConfigData> items, string url,
                                         out List<(int atLine, string file)> sources) {
            var sb = new StringBuilder();
            sources = new List<(int, string)>();
            // Only a local url gives a base folder: backslashes become slashes and trailing
            // slashes are removed, so "js\\" becomes "js". An http url, or no url, leaves file
            // names as they are.
            string baseDir = string.IsNullOrWhiteSpace(url) || url.StartsWith("http")
                ? null : url.Replace('\\', '/').TrimEnd('/');
            int combinedLine = 1;

            foreach (var item in items) {
                if (string.IsNullOrWhiteSpace(item.content)) continue;

                var name = item.name.Replace('\\', '/');
                bool isScript = name.EndsWith(".js") || name.EndsWith(".txt");
                var file = baseDir != null && isScript ? baseDir + "/" + name : name;

                sources.Add((combinedLine, file));
                sb.AppendLine(item.content);
                combinedLine += item.content.Count(c => c == '\n') + 1;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Initializes the scripting engine.
        /// </summary>
        private void StartEngine() {
            // One console is shared by every engine this driver creates.
            console = new TORDEVANScriptConsole(status);
        }

        /// <summary>
        /// Starts a task by building its triggers; the content was already prepared in RegisterTags.
        /// </summary>
        protected override bool StartTask(TORDEVANScriptConfigTask task, CancellationToken token) {
            // Builds the groups and starts their trigger monitors. Any exception while doing so is
            // logged and marks the start as failed instead of propagating.
            try {
                IOBuilder(null, task, token);
            } catch (Exception e) {
                status.LogError($"Failed to start task with id {task.id}. {e}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Type names are matched case-insensitively, so "Int32" and "int32" both convert through
        /// ParseAPI.ChangeType&lt;int&gt;. A blank or unknown type returns the value unchanged.
        /// </summary>
        private object GetTypeObject(string type, object val) {
            if (string.IsNullOrWhiteSpace(type)) return val;

            switch (type.ToLower()) {
                case "boolean":
                case "bool":
                    return ParseAPI.ChangeType<bool>(val);

                case "string":
                    return ParseAPI.ChangeType<string>(val);

                case "int16":
                    return ParseAPI.ChangeType<short>(val);

                case "int32":
                    return ParseAPI.ChangeType<int>(val);

                case "int64":
                    return ParseAPI.ChangeType<long>(val);

                case "real32":
                case "float":
                    return ParseAPI.ChangeType<float>(val);

                case "real64":
                case "double":
                    return ParseAPI.ChangeType<double>(val);

                default:
                    return val;
            }
        }

        /// <summary>
        /// Converts the value through the configured type when the name has one and stamps it with
        /// the local current time. It is passed to SetTag with the script's roles and task id, then
        /// mirrored into valueBuffer so later tag.get calls in any engine can see it.
        /// </summary>
        public void set(string tagName, object objVal, List<string> _role, string taskId = null) {
            if (string.IsNullOrEmpty(tagName)) {
                throw new Exception(
                    "tag.set(tagName, tagValue) should pass a valid tagName parameter that is not empty/null.");
            }

            object val = tagType.ContainsKey(tagName) ? GetTypeObject(tagType[tagName], objVal) : objVal;
            var tagData = new TagData(tagName, DateTime.Now, val);
            SetTag(tagData, _role, taskId);
            setBuffer(tagName, tagData);
        }

        /// <summary>
        /// tag.set with a tagItem
        /// valid form:
        /// 1. tag.set({name: value, name1: value1, ...});
        /// </summary>
        /// <param name="item"></param>
        public void set(dynamic item, List<string> _role, string taskId = null) {
            if (item == null) {
                throw new Exception(
                    "tag.set(tagItems) should pass an object as tagItems parameter.\r\nThe object should be in the form {\"tagName1\": tagValue1, \"tagName2\": tagValue2, ...}");
            }

            string[] keys = null;
            try {
                // PropertyNames is read through the dynamic binder. An argument without it, such
                // as a number or a string, throws and is reported with the same message as a null
                // argument.
                keys = item.PropertyNames;
            } catch {
                throw new Exception(
                    "tag.set(tagItems) should pass an object as tagItems parameter.\r\nThe object should be in the form {\"tagName1\": tagValue1, \"tagName2\": tagValue2, ...}");
            }

            if (keys == null || keys.Length == 0) {
                throw new Exception(
                    "tag.set(tagItems) should pass an object as tagItems parameter.\r\nThe object should be in the form {\"tagName1\": tagValue1, \"tagName2\": tagValue2, ...}");
            }

            // All tags of one call share one timestamp and are handed to SetTag as a single batch.
            var date = DateTime.Now;
            var datas = new List<TagData>();
            foreach (string key in keys) {
                dynamic val = tagType.ContainsKey(key) ? GetTypeObject(tagType[key], item[key]) : item[key];
                datas.Add(new TagData(key, date, val));
            }

            SetTag(datas, _role, taskId);
            datas.ForEach(x => setBuffer(x.Name, x));
        }

        /// <summary>
        /// An existing entry is replaced only when the new timestamp is later and the value
        /// differs, so repeating the same value does not refresh its timestamp. For example, with
        /// 5@10:00 in the buffer, 5@10:01 is ignored, 6@10:01 replaces it and 7@09:59 is ignored. A
        /// name not yet buffered is always added.
        /// </summary>
        private void setBuffer(string tagName, TagData tagData) {
            if (valueBuffer.ContainsKey(tagName)) {
                if (valueBuffer[tagName].Timestamp < tagData.Timestamp &&
                    !Equals(valueBuffer[tagName].Value, tagData.Value)) {
                    valueBuffer[tagName] = tagData;
                }
            } else {
                valueBuffer.TryAdd(tagName, tagData);
            }
        }

        /// <summary>
        /// Returns the buffered value, or 0 when the tag is not buffered. Names missing from
        /// fulltaglist are appended to the per-run list, or to newName, so ExecutePrebuiltScript
        /// can register them after the run. A name read twice in one run is appended twice.
        /// </summary>
        public dynamic get(string tagName, List<string> localNewName = null) {
            if (string.IsNullOrEmpty(tagName)) {
                throw new Exception("tag.get(tagName) should pass a valid tagName parameter that is not empty/null.");
            }

            dynamic ret = 0;

            if (!fulltaglist.ContainsKey(tagName)) {
                (localNewName ?? newName).Add(tagName);
            }

            // Update local tagbuffer
            if (valueBuffer.ContainsKey(tagName)) {
                if (valueBuffer.TryGetValue(tagName, out TagData temp) && temp != null) {
                    ret = temp.Value;
                } else {
                    ret = 0;
                }
            } else {
                ret = 0;
            }

            // The write buffer is consulted only when the value buffer held an entry whose value
            // is null; the last written value is then returned instead.
            lock (writeTags_lock) {
                if (writeTag.ContainsKey(tagName) && ret == null) {
                    if (writeTag.TryGetValue(tagName, out TagData writeTemp) && writeTemp != null) {
                        ret = writeTemp.Value;
                    } else {
                        ret = null;
                    }
                } else {
                    // With no write entry and a null value, a name containing "?" writes a tag
                    // named by the text before the first "?" plus "?", with the next segment as
                    // its value. For example, "q?abc" writes tag "q?" with value "abc".
                    if (!writeTag.ContainsKey(tagName) && ret == null && tagName.Contains("?")) {
                        string[] keys = tagName.Split("?");
                        TagData tempTag = new TagData(keys[0] + "?", DateTime.Now, keys[1]);
                        SetTag(tempTag);
                        setBuffer(keys[0] + "?", tempTag);
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// tag.get with a String Array
        /// valid form:
        /// 1. tag.get(["name", "name1", ...]);
        /// </summary>
        /// <param name="item"></param>
        /// <param name="localNewName"></param>
        /// <returns></returns>
        public dynamic get(dynamic item, List<string> localNewName = null) {
            // Expects a script array: its length is read dynamically and items are indexed from 0.
            // A null argument, a non-array or an empty array throws.
            if (item == null) {
                throw new Exception(
                    "tag.get(tagName) should pass an array of string as tagNames parameter.\r\nThe array should be in the form [\"tagName1\", \"tagName2\", ...]");
            }

            long itemCount = 0;
            try {
                itemCount = item.length;
            } catch {
                throw new Exception(
                    "tag.get(tagName) should pass an array of string as tagNames parameter.\r\nThe array should be in the form [\"tagName1\", \"tagName2\", ...]");
            }

            if (itemCount == 0) {
                throw new Exception(
                    "tag.get(tagName) should pass an array of string as tagNames parameter.\r\nThe array should be in the form [\"tagName1\", \"tagName2\", ...]");
            }

            // Each found name maps to its value, taking the write buffer before the value buffer,
            // and unknown names are left out. For example, ["a","b"] with only a buffered as 3
            // gives {"a":3}.
            var ret = new Dictionary<string, object>();
            lock (writeTags_lock) {
                for (long i = 0; i < itemCount; i++) {
                    string tagName = item[i];

                    // add a tagData
                    if (!fulltaglist.ContainsKey(tagName)) {
                        (localNewName ?? newName).Add(tagName);
                    }

                    // Update local tagbuffer
                    if (writeTag.ContainsKey(tagName) && writeTag.TryGetValue(tagName, out TagData temp)) {
                        ret.Add(tagName, temp.Value);
                    } else {
                        if (valueBuffer.ContainsKey(tagName) && valueBuffer.TryGetValue(tagName, out TagData rtemp)) {
                            ret.Add(tagName, rtemp.Value);
                        }
                    }
                }
            }

            // The result is a JSON string, not an object, so a script has to JSON.parse it to use
            // the values.
            return System.Text.Json.JsonSerializer.Serialize(ret);
        }

        /// <summary>
        /// Minimal CSV parser for TORDEVAN format: header + data lines with quoted strings
        /// </summary>
        private void ParseAndStoreCsv(string csvPayload) {
            // Blank lines are dropped by the split. A payload needs a header plus at least one
            // row, and the header must contain a name column. Headers are normalized, so "Trigger
            // Role" becomes "trigger_role".
            var lines = csvPayload.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length < 2) return;

            var headers = ParseCsvLine(lines[0]).Select(h => h.ToLower().Trim().Replace(" ", "_")).ToArray();
            var nameIndex = Array.IndexOf(headers, "name");
            if (nameIndex < 0) return;

            for (int i = 1; i < lines.Length; i++) {
                var fields = ParseCsvLine(lines[i]);
                // Rows too short to reach the name column, or with a blank name, are skipped.
                // Fields beyond the header count are ignored, and missing trailing fields are
                // simply absent from the map.
                if (fields.Length <= nameIndex) continue;

                var name = fields[nameIndex].Trim();
                if (string.IsNullOrWhiteSpace(name)) continue;

                var fileData = new Dictionary<string, string>();
                for (int j = 0; j < headers.Length && j < fields.Length; j++) {
                    fileData[headers[j]] = fields[j];
                }

                csvDataBuffer[name] = fileData;
            }
        }

        /// <summary>
        /// Commas inside quotes stay in the field, and a doubled quote inside quotes yields one
        /// quote. The quote characters themselves are dropped, and fields are not trimmed. For
        /// example, "a,b","x""y", gives the three fields a,b then x"y then an empty field from the
        /// trailing comma.
        /// </summary>
        private string[] ParseCsvLine(string line) {
            var result = new List<string>();
            bool inQuotes = false;
            string current = "";

            for (int i = 0; i < line.Length; i++) {
                if (line[i] == '"') {
                    if (inQuotes && i + 1 < line.Length && line[i + 1] == '"') {
                        current += "\"";
                        i++; // Skip the next quote
                    } else {
                        inQuotes = !inQuotes;
                    }
                } else if (line[i] == ',' && !inQuotes) {
                    result.Add(current);
                    current = "";
                } else {
                    current += line[i];
                }
            }
            result.Add(current);
            return result.ToArray();
        }

        /// <summary>
        /// Convert template literal to TORDEVAN script format.
        /// Inline placeholders reference query-fields and resolve via fileQuery(query).
        /// </summary>
        private string ConvertTemplateToScript(string template, string outputTagName) {
            string scriptContent = template.Trim();
            if (scriptContent.StartsWith("`") && scriptContent.EndsWith("`")) {
                scriptContent = scriptContent.Substring(1, scriptContent.Length - 2);
            }

            // Convert: ${file://qf&time=now[0]} -> ${fileQuery(`file://qf&time=now`)}
            var fileQueryPattern = @"\$\{(file://(?:[^{}]|\{[^{}]*\})*)\}";
            scriptContent = Regex.Replace(scriptContent, fileQueryPattern,
             match => $"${{fileQuery(`{match.Groups[1].Value}`)}}");

            // Convert: ${tagOrQueryField[n]} -> ${almGet("tagOrQueryField", n)}
            var indexedPattern = @"\$\{([^}\[]+)\[(\d+)\]\}";
            scriptContent = Regex.Replace(scriptContent, indexedPattern, match => {
                string fieldName = match.Groups[1].Value;
                string index = match.Groups[2].Value;
                return $"${{almGet(\"{fieldName}\", {index})}}";
            });

            // Convert remaining ${name} -> ${tag.get("name")}.
            var variablePattern = @"\$\{(?!almGet|tag\.get|fileQuery)([^}]+)\}";
            scriptContent = Regex.Replace(scriptContent, variablePattern, match => {
                string varName = match.Groups[1].Value;
                return "${tag.get(\"" + varName + "\")}";
            });

            // The whole template becomes one tag.set call whose value is the interpolated string.
            return $"tag.set(\"{outputTagName}\", `{scriptContent}`);";
        }

        /// <summary>
        /// This is a textual scan. Every get(" or getTag(" yields the text up to the next quote or
        /// closing parenthesis, so tag.get("a.b") gives a.b. Reads with single quotes, template
        /// literals or variables are not found here and are picked up only at run time. Duplicates
        /// are kept, and blank input yields an empty list.
        /// </summary>
        private List<string> RegexForGetTag(string str) {
            if (!string.IsNullOrWhiteSpace(str)) {
                var tagList = new List<string>();
                var pattern = @"(?<=get(?:Tag)?\(""{1})(?<tag>[^\)""]+)";
                var matchs = Regex.Matches(str, pattern);
                foreach (Match rgStr in matchs) {
                    var temp = rgStr.Groups["tag"].Value;
                    tagList.Add(temp);
                }

                return tagList;
            }

            return new List<string>();
        }

        /// <summary>
        /// Executes a prebuilt script in a new V8 engine with the tag, console, random,
        /// almGet and fileQuery host objects, then registers tag names discovered at runtime.
        /// </summary>
        private void ExecutePrebuiltScript(CancellationToken token, TORDEVANScriptConfigTask task, string content, string resolvedRole = null, List<(int atLine, string file)> sources = null) {
            // Nothing runs after cancellation or for a blank script. A new engine is created and
            // disposed for each run, so script globals do not survive between firings.
            if (token.IsCancellationRequested || string.IsNullOrWhiteSpace(content)) return;

            using (V8ScriptEngine engine = new V8ScriptEngine()) {
                var roleList = new List<string>();
                // Roles come from the group's resolved role, else each element of a JSON-array
                // task role, else a string task role, else the empty role; the list always gets at
                // least one entry.
                if (resolvedRole != null) {
                    roleList.Add(resolvedRole);
                } else if (task.role is JArray jArray) {
                    foreach (var r in jArray) {
                        roleList.Add(r.ToString());
                    }
                } else if (task.role is string str) {
                    roleList.Add(str);
                } else {
                    roleList.Add("");
                }

                // TagFunctions attaches these roles and the task's unique id to every tag.set, and
                // collects names this run reads that were not yet known.
                var tagFunctions = new TagFunctions(this, roleList, task.uniqueTaskId);
                // Loading documents from files is enabled, with the config folder as the search
                // path.
                engine.DocumentSettings.SearchPath = Path.GetDirectoryName(cmdline.config);
                engine.DocumentSettings.AccessFlags = DocumentAccessFlags.EnableFileLoading;
                engine.AddHostObject("tag", tagFunctions);
                engine.Execute(GLOBAL_TAG_ALIAS_JS);
                engine.AddHostObject("console", console);
                engine.AddHostObject("random", new Random());
                // almGet(name, i) reads element i of the value array in the first entry buffered
                // for that alarm. JSON integers, floats, strings and booleans come back as long,
                // double, string and bool, and other tokens as their JSON text. An unknown alarm,
                // a missing value array or an out-of-range index gives null.
                engine.AddHostObject("almGet", new Func<string, int, object>((alarmName, index) => {
                    if (alarmBuffer.TryGetValue(alarmName, out var alarmData) && alarmData.Count > 0) {
                        // Latest alarm timestamp tuple (first element in JSON array format)
                        var latestEntry = alarmData[0];
                        if (latestEntry.Count > 1 && latestEntry[1] is JArray valueArray) {
                            // Bounds check and convert specific JToken to object
                            if (index >= 0 && index < valueArray.Count) {
                                var valueToken = valueArray[index];
                                return valueToken.Type switch {
                                    Newtonsoft.Json.Linq.JTokenType.Integer => valueToken.Value<long>(),
                                    Newtonsoft.Json.Linq.JTokenType.Float => valueToken.Value<double>(),
                                    Newtonsoft.Json.Linq.JTokenType.String => valueToken.Value<string>(),
                                    Newtonsoft.Json.Linq.JTokenType.Boolean => valueToken.Value<bool>(),
                                    _ => valueToken.ToString()
                                };
                            }
                        } else if (latestEntry.Count > 1 && latestEntry[1] is List<object> strAry) {
                            // Bounds check
                            if (index >= 0 && index < strAry.Count) {
                                return strAry[index];
                            }
                        }
                    }
                    return null;
                }));
                // fileQuery global - fetches query-field JSON and unwraps {"results":[[payload]]}
                var _fileQueryConfigDir = Path.GetDirectoryName(Path.GetFullPath(cmdline.config));
                engine.AddHostObject("fileQuery", new Func<string, object>((placeholder) => {
                    return TemplateResolver.FileQuery(placeholder, _fileQueryConfigDir, (level, msg) => {
                        if (level == "error") status.LogError(msg);
                        else if (level == "warn") status.LogWarning(msg);
                        else status.LogDebug(msg);
                    });
                }));
                try {
                    // The content runs as a standard module document. A script error with details
                    // is logged mapped to its source file and line, and other exceptions are
                    // logged with the task id. Either way, names read before the failure are still
                    // registered below.
                    var docInfo = new DocumentInfo {
                        Category = ModuleCategory.Standard
                    };

                    engine.Execute(docInfo, content);
                } catch (ScriptEngineException ex) {
                    if (ex.ErrorDetails != null) {
                        status.LogError(MapScriptError(ex.ErrorDetails, sources));
                    }
                } catch (Exception e) {
                    status.LogError(task.id + " id error: " + e.Message);
                }

                // Unknown names read during this run are registered as outgoing tags and added to
                // fulltaglist, so later runs no longer report them. They are also merged into the
                // task's list and registered with the store and tagsByRole under each role.
                List<string> localNewNames = tagFunctions.NewNames;
                if (localNewNames.Any()) {
                    // since runtime brought some new tagnames
                    // update local RegList
                    tags.Register(localNewNames, OnChangeEnum.TAG_OUT);

                    // for batch
                    localNewNames.ForEach(x => fulltaglist.TryAdd(x, 0));
                    if (taglistbytask.TryGetValue(task.id, out List<string> val)) {
                        var temp = val.Union(localNewNames).ToList();
                        taglistbytask[task.id] = temp;
                    } else {
                        taglistbytask.TryAdd(task.id, new List<string>(localNewNames));
                    }

                    if (roleList.Count > 0) {
                        roleList.ForEach(role => {
                            store.Register(localNewNames, role);
                            tagsByRole.AddOrUpdate(
                                role,
                                _ => new HashSet<string>(localNewNames),
                                (_, existing) => {
                                    foreach (var tag in localNewNames) {
                                        existing.Add(tag);
                                    }
                                    return existing;
                                }
                            );
                        });
                    } else {
                        // Runtime-discovered tags with no role are registered under the empty-role bucket.
                        store.Register(localNewNames, "");
                        tagsByRole.AddOrUpdate(
                            "",
                            _ => new HashSet<string>(localNewNames),
                            (_, existing) => {
                                foreach (var tag in localNewNames) {
                                    existing.Add(tag);
                                }
                                return existing;
                            }
                        );
                    }
                }
            }
        }

        // Maps "Module:<line>:<col>" diagnostics of a combined script to "<file>:<fileLine>:<col>"
        // using the source map built by BuildGroupContent: the source is the last entry
        // starting at or before the error line.
        private string MapScriptError(string details, List<(int atLine, string file)> sources) {
            if (string.IsNullOrWhiteSpace(details) || sources == null || sources.Count == 0)
                return details;

            var m = Regex.Match(details, @"Module:(\d+):(\d+)");
            if (!m.Success) return details;

            int absLine = int.Parse(m.Groups[1].Value);
            int col = int.Parse(m.Groups[2].Value);

            var (atLine, file) = sources[0];
            // Stops at the first entry that starts after the error line, which relies on the
            // entries being in ascending line order, as BuildGroupContent adds them.
            for (int k = 1; k < sources.Count && sources[k].atLine <= absLine; k++)
                (atLine, file) = sources[k];

            int fileLine = absLine - atLine + 1;
            string message = details.Split('\n')[0].TrimEnd('\r');

            return $"{file}:{fileLine}:{col} {message}";
        }

        /// <summary>
        /// Chooses by extension. A .txt row is a template file turned into one tag.set, a .js row
        /// is read verbatim, and any other name is an inline expression from the expression column
        /// written to a tag with the row's name. Returns null when nothing could be loaded or the
        /// expression is blank.
        /// </summary>
        private string ScriptContent(string parentPath, TORDEVANScriptConfigData data, bool dummyRun = false) {
            string filepath;
            string content = null;

            if (data.name.EndsWith(".txt")) {
                filepath = ResolveFilePath(parentPath, data.name);
                if (string.IsNullOrWhiteSpace(filepath)) {
                    status.LogError("Template file path cannot be empty.");
                    return null;
                }

                string scriptContent = filepath.StartsWith("http")
                    ? ReadFromUrl(filepath)
                    : ReadFromScriptFile(filepath, dummyRun);

                if (!string.IsNullOrWhiteSpace(scriptContent)) {
                    // Use expression as output tag name, fallback to filename (without extension)
                    string outputTag = !string.IsNullOrWhiteSpace(data.expression)
                        ? data.expression
                        : Path.GetFileNameWithoutExtension(data.name);
                    content = ConvertTemplateToScript(scriptContent, outputTag);
                }
            } else if (!data.name.EndsWith(".js")) {
                if (!string.IsNullOrWhiteSpace(data.expression)) {
                    // Prebuild inline fileQuery placeholders before any tag-based conversion so
                    // constructs like ${file://...} are resolved as fileQuery calls (not tags)
                    string fileQueryConverted = Regex.Replace(data.expression,
                        @"\$\{(file://(?:[^{}]|\{[^{}]*\})*)\}",
                        match => "fileQuery(`" + match.Groups[1].Value + "`)");
                    // Expression "$a + ${b.c}" in row sum becomes tag.set("sum", tag.get("a") +
                    // tag.get("b.c")); and ${app.alarm[X].status} becomes tag.get("X"). A bare
                    // $name only counts when it is followed by whitespace, one of the listed
                    // operator or punctuation characters, or the end.
                    string scriptContent = Regex.Replace(fileQueryConverted, @"\$\{app\.alarm\[([^\]]+)\]\.status\}",
                        match => "tag.get(\"" + match.Groups[1].Value + "\")");
                    scriptContent = Regex.Replace(scriptContent,
                        @"\$(\{(\w+(\.\w+|\[\w+\])*)\}|(\w+(\.\w+|\[\w+\])*))(?=\s|[+\-*/\\|&()<>=,?^%#@!:;`~%^*]|$)",
                        match => {
                            var rgName = match.Groups[2].Success ? match.Groups[2].Value : match.Groups[4].Value;
                            return "tag.get(\"" + rgName + "\")";
                        });
                    // Leading and trailing {, } and | characters are stripped from the converted
                    // expression before it is wrapped.
                    content = "tag.set(\"" + data.name + "\", " +
                              scriptContent.Trim(new[] { '{', '}', '|' }) + ");";
                }
            } else {
                // For .js rows the path is resolved first. A blank name is logged and leaves the
                // content null.
                filepath = ResolveFilePath(parentPath, data.name);
                if (string.IsNullOrWhiteSpace(data.name)) {
                    status.LogError("File name cannot be empty.");
                } else if (filepath.StartsWith("http")) {
                    content = ReadFromUrl(filepath);
                } else {
                    content = ReadFromScriptFile(filepath, dummyRun);
                }
            }

            return content;
        }

        /// <summary>
        /// In local paths, both slash kinds become the platform separator. An http parent yields a
        /// URL join with forward slashes, and an http file name is used as it is. Otherwise the
        /// file is located under the config file's folder, so config /opt/x/cfg.json, parent js and
        /// name my.js give /opt/x/js/my.js. An absolute parent replaces that folder, as
        /// Path.Combine does.
        /// </summary>
        private string ResolveFilePath(string parentPath, string fileName) {
            if (!string.IsNullOrEmpty(parentPath) && !parentPath.StartsWith("http"))
                parentPath = parentPath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            if (!string.IsNullOrEmpty(fileName) && !fileName.StartsWith("http"))
                fileName = fileName.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            if (!string.IsNullOrWhiteSpace(parentPath) && parentPath.StartsWith("http")) {
                return parentPath.TrimEnd('/') + '/' + fileName.Replace('\\', '/');
            } else if (fileName.StartsWith("http")) {
                return fileName;
            } else {
                var rootPath = new DirectoryInfo(Path.GetFullPath(cmdline.config)).Parent.ToString();
                return !string.IsNullOrWhiteSpace(parentPath)
                    ? Path.Combine(rootPath, parentPath, fileName)
                    : Path.Combine(rootPath, fileName);
            }
        }

        /// <summary>
        /// A missing file returns null and is logged only during a dummy run. A read failure is
        /// logged and also returns null.
        /// </summary>
        private string ReadFromScriptFile(String filepath, bool dummyRun) {
            string content = null;

            if (File.Exists(filepath)) {
                try {
                    content = File.ReadAllText(filepath);
                } catch (Exception ex) {
                    status.LogException(ex);
                }
            } else if (dummyRun) {
                status.LogError("File (" + filepath + ") not exists.");
            }

            return content;
        }

        /// <summary>
        /// Downloads the script text with WebClient; any failure is logged and yields null.
        /// </summary>
        private string ReadFromUrl(String filepath) {
            string content = null;

            using (var wc = new WebClient()) {
                try {
                    content = wc.DownloadString(filepath);
                }
                catch (Exception ex) {
                    status.LogException(ex);
                }
            }

            return content;
        }

        /// <summary>
        /// Executes the scripts once in a temp script engine with their tag.set/setTag
        /// calls removed.
        /// </summary>
        private void DummyRun() {

            // Registers the driver itself as tag, so reads go to get without a per-run list and
            // land in newName.
            V8ScriptEngine temp_engine = new V8ScriptEngine();
            temp_engine.AddHostObject("tag", this);
            temp_engine.AddHostObject("random", new Random());

            // Each tag.set or setTag statement ending with ); on its line is removed before
            // running, so this pass reads tags but writes none; script errors are ignored.
            var pattern = @"(?:tag\.set|setTag)\s*\(.*\);";
            config.task.ForEach((u) => {
                if (u.enable) {
                    u.dataVal.ForEach((t) => {
                        // Reloads every row's content with dummyRun set, so missing files are
                        // logged, and stores the result back into t.content.
                        t.content = ScriptContent(u.url, t, true);
                        var content = t.content;
                        if (!string.IsNullOrWhiteSpace(content)) {
                            var matchs = Regex.Matches(t.content, pattern);
                            foreach (Match regStr in matchs) {
                                content = content.Replace(regStr.Value, "");
                            }

                            try {
                                temp_engine.Execute(content);
                            } catch (Exception) {
                            }
                        }
                    });
                }
            });

            temp_engine.Dispose();
        }

        /// <summary>
        /// Clears the task's status code and text, then sets the task status to false through the
        /// base class.
        /// </summary>
        protected override void SetDeviceOffline(TORDEVANScriptConfigTask task) {
            SetTaskStatusCode(task, 0, "");
            base.SetTaskStatus(task, false);
        }

        /// <summary>
        /// Host object exposed to the scripts as "tag".
        /// Forwards tag.set/tag.get calls to the driver with the task's roles and id,
        /// and collects the tag names read at runtime.
        /// </summary>
        public class TagFunctions {
            private readonly TORDEVANScript _parent;
            private readonly List<String> _role;
            /// <summary>Unique task id passed on with every tag.set.</summary>
            private readonly string _taskId;

            /// <summary>
            /// One TagFunctions is created for each script execution, so this list starts empty on
            /// every run and holds only that run's unknown names.
            /// </summary>
            public List<string> NewNames { get; } = new();


            public TagFunctions(TORDEVANScript parent, List<string> role, string taskId = null) {
                _parent = parent;
                _role = role;
                _taskId = taskId;
            }


            /*****************************************************************/
            /*    TagFunctions: setter functions                             */
            /*****************************************************************/
            public void set(dynamic item) => _parent.set(item, _role, _taskId);
            public void set(string tagName, object objVal) => _parent.set(tagName, objVal, _role, _taskId);


            /*****************************************************************/
            /*    TagFunctions: getter functions                             */
            /*****************************************************************/

            public dynamic get(string tagName) {
                // Passes NewNames so unknown names read by this run are collected here rather than
                // in the driver's shared list.
                return _parent.get(tagName, NewNames);
            }

            public dynamic get(dynamic item) {
                return _parent.get(item, NewNames);
            }
        }
    }
}
