using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TORDEVAN
{
    // ──────────────────────────────────────────────────────────────────
    //  StatusMessage: ephemeral structure for passing status data
    // ──────────────────────────────────────────────────────────────────
    #region Class: StatusMessage
    public class StatusMessage
    {
        public StatusType Type { get; set; }
        public string Message { get; set; }
        public DateTimeOffset Timestamp { get; set; }

        /// <summary>
        /// Per-session grouping key for the status-log publish. Empty = use the
        /// local "this" session. Set on messages reconstructed from the broker so
        /// recovered history keeps its original session keys.
        /// </summary>
        public string Session { get; set; }

        /// <summary>
        /// When set, this exact line is republished verbatim (no formatting) — used
        /// when seeding history back from the broker so restored lines render exactly
        /// as they were recorded.
        /// </summary>
        public string PreformattedLine { get; set; }

        public string TagValue
        {
            get
            {
                // Example: a Type whose value is 3 with message x gives 3|x.
                string r = $"{(int)this.Type}|{this.Message}";
                return r;
            }
        }
    }
    #endregion////Class


    // ──────────────────────────────────────────────────────────────────
    //  StatusHistory: bounded recent-log buffer that RETAINS published lines
    //
    //  Owns its own buffer (Status.statusLog only holds the unpublished
    //  "pending" batch and is emptied each publish) so history survives, capped at
    //  a fixed line count, and can be repopulated from the broker.
    // ──────────────────────────────────────────────────────────────────
    #region Class: StatusHistory
    public class StatusHistory
    {
        private readonly int _capacity;
        private readonly LinkedList<StatusMessage> _lines = new LinkedList<StatusMessage>();
        private readonly object _l = new object();
        private long _version;

        /// <param name="cap">Max retained lines.</param>
        public StatusHistory(int cap = 1000) { _capacity = cap > 0 ? cap : 1000; }

        /// <summary>Append newly published entries; oldest are dropped once beyond capacity.</summary>
        public void Append(IEnumerable<StatusMessage> msgs)
        {
            if (msgs == null) return;
            lock (_l)
            {
                // Trimming happens after the whole batch, so a batch larger than capacity keeps
                // only its last lines. Null entries are skipped and do not bump the version.
                foreach (var m in msgs)
                {
                    if (m == null) continue;
                    _lines.AddLast(m);
                    _version++;
                }
                while (_lines.Count > _capacity) _lines.RemoveFirst();
            }
        }

        /// <summary>
        /// Insert older (broker-recovered) entries at the FRONT, in chronological order,
        /// capped so the retained history never exceeds capacity. Keeps any lines
        /// captured later this session intact at the end.
        /// </summary>
        public void PrependCapped(IEnumerable<StatusMessage> msgs)
        {
            if (msgs == null) return;
            lock (_l)
            {
                // Recovered lines only fill free room and never evict current ones. Example:
                // capacity 1000 holding 990 lines with 25 recovered keeps the newest 10 of them.
                int room = _capacity - _lines.Count;
                if (room <= 0) return;
                var list = msgs.Where(m => m != null).ToList();
                if (list.Count > room) list = list.Skip(list.Count - room).ToList(); // keep the most recent
                // The anchor stays the line that was first before the insert. Each added line goes
                // just before it, so the batch keeps its own order ahead of the existing lines.
                LinkedListNode<StatusMessage> anchor = _lines.First;
                foreach (var m in list)
                {
                    if (anchor == null) _lines.AddLast(m); else _lines.AddBefore(anchor, m);
                    _version++;
                }
            }
        }

        /// <summary>Chronological snapshot of retained lines (oldest → newest).</summary>
        public List<StatusMessage> Snapshot() { lock (_l) return new List<StatusMessage>(_lines); }

        /// <summary>Monotonic counter bumped on every change, so callers can skip a redundant re-publish.</summary>
        public long Version { get { lock (_l) return _version; } }

        /// <summary>
        /// This bumps the version so the next shared-history publish runs. An empty history sends
        /// no onstatus document but does reset the level to empty.
        /// </summary>
        public void Clear() { lock (_l) { _lines.Clear(); _version++; } }
    }
    #endregion////Class


    #region Statsus
    // ──────────────────────────────────────────────────────────────────
    //  Status: writes Structured AND Dynamic Text to the logger and MQTT
    // ──────────────────────────────────────────────────────────────────
    #region Class: Status
    public class Status
    {
        #region DECLARATIONS
        private readonly string statusTag;
        private readonly string propTag;
        private readonly ILogger _log;
        private readonly ModuleType module;
        private readonly string addin;
        private readonly int verbose;
        private readonly StatusHistory _history;
        /// <summary>
        /// -1 never equals a real version, since versions start at 0. The first shared-history
        /// publish therefore always runs and sends the level, even for an empty history.
        /// </summary>
        private long publishedVersion = -1;
        private int publishedMaxSev = -1;
        private List<MqttConnector> connectors = new List<MqttConnector>();
        private List<StatusMessage> statusLog = new List<StatusMessage>();
        private readonly object statusLocker = new object();

        // The version line is published once per session (_sessionVersionPublished).
        // _historySeeded runs the broker-history seed once.
        private bool _sessionVersionPublished;
        private bool _historySeeded;
        private MqttConnector _seedConnector;
        #endregion////Declarations


        #region CONSTRUCTORS
        public Status(ILogger logger, int verbose, ModuleType module, string addin, StatusHistory history = null)
        {
            _log = logger;
            this.verbose = verbose;
            this.module = module;
            this.addin = addin;
            _history = history;
            this.statusTag = Common.StatusTag(module, addin); // Helpers
            this.propTag = Common.PropTag(module, addin);     // Helpers
        }
        #endregion////Constructors


        /// <summary>
        /// Returns the primary active connector, or null if none is connected.
        /// </summary>
        public MqttConnector GetConnector() => connectors?.FirstOrDefault();

        #region Setup

        /// <summary>
        /// Stores the connector; no broker pub/sub.
        /// </summary>
        public bool Connect(MqttConnector connector)
        {
            if (connector != null) connectors.Add(connector);
            return true;
        }



        private void Health(List<TagData> data, string source) { }
        private void Health(ConnectionState state, string sub) { }



        public void Flush(string id, DateTime start, int maxWaitMs = 1500)
        {
            try
            {
                // Without connectors nothing is published, and pending lines stay queued.
                if (connectors == null || !connectors.Any()) return;
                Publish(id, start);

                // Short courtesy wait, bounded by maxWaitMs, so outstanding publishes
                // can drain before the caller goes on.
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // The first check comes after 50 ms, so Flush blocks at least that long. The loop
                // polls every 50 ms, so with the default 1500 it returns by about 1550 ms.
                System.Threading.Thread.Sleep(50);
                while (sw.ElapsedMilliseconds < maxWaitMs
                    && connectors.ToList().Any(c => c.PendingPublishCount > 0))
                {
                    System.Threading.Thread.Sleep(50);
                }
            }
            catch { /* fire-and-forget */ }
        }
        public void Disconnect()
        {
            if (connectors == null || !connectors.Any()) return;
            connectors.Clear();   // releases the connectors, does not close them
        }
        #endregion////Setup


        #region Append and Publish

        // Structured Data + Dynamic Line Output ~ Human Readable in Annotated Algorithmic Format
        public void Log(StatusType type, string message, params object[] args)
        {
            string formattedMessage = message;
            // Format runs only when arguments are given, so a message with literal braces and no
            // arguments passes through unchanged.
            if (args.Length > 0) formattedMessage = string.Format(message, args);
            var msgs = new List<StatusMessage>
            { new StatusMessage { Type = type, Message = formattedMessage } };
            Log(msgs);
        }



        public void Prop(StatusType type, string message, params object[] args)
        {
            if (connectors != null)
            {
                // This always formats, so literal braces in message must be doubled even when
                // there are no arguments.
                var formattedMessage = string.Format(message, args);
                connectors?.ForEach(c => c.Set(new TagData(propTag, DateTime.UtcNow, formattedMessage), new SetOption() { retain = false }));
            }
        }



        public void Log(List<StatusMessage> message)
        {
            if (message == null ||  !message.Any()) return;

            // Verbose <= 0: drop Debug and Detailed
            // Verbose = 1: drop Debug only
            if (verbose <= 0)
            {
                message = message.Where(m => m.Type != StatusType.Debug
                                          && m.Type != StatusType.Detailed).ToList();
            }
            else if (verbose == 1)
            {
                message = message.Where(m => m.Type != StatusType.Debug).ToList();
            }

            // Filtering may leave nothing. The stamping below changes the caller's StatusMessage
            // objects in place, because the filters copy only the list and share the elements.
            if (!message.Any()) return;

            // Stamp any unstamped entry so ordering and the published epoch are meaningful.
            message.ForEach(msg => { if (default(DateTimeOffset) == msg.Timestamp) msg.Timestamp = DateTimeOffset.UtcNow; });

            if (_log != null) message.ForEach(WriteLog);
            // With a shared history nothing is queued here. Log calls only reach the ILogger, and
            // the history gains lines only through its Append or PrependCapped.
            if (_history == null) lock (statusLocker) statusLog.AddRange(message);
        }


        public object convertList2Array(List<object> obj)
        {
            // create multidimensional array
            var multiArry = new object[(obj.Count / 2), 2];
            // Only an empty list returns null. A single element gives a 0-row array.
            if (obj.Count > 0)
            {
                // Pairs are read as [time, status] from consecutive elements, and an odd trailing
                // element is dropped. Example: 5 elements give 2 rows.
                for (int i = 0; i < (obj.Count / 2); i++)
                {
                    multiArry[i, 0] = obj[i + i]; // time
                    multiArry[i, 1] = obj[i + i + 1]; // status string
                }
                return multiArry;
            }
            else
            {
                return null;
            }
        }



        public void Publish(string id, DateTime start)
        {
            // Shared-history mode: publish ONE document holding the full retained
            // history, grouped by session key.
            if (_history != null)
            {
                PublishHistoryGated(id, start);
                return;
            }

            // per-module status topic (statusMessages)
            lock (statusLocker)
            {
                if (statusLog.Count > 0)
                {
                    // The key uses month-day and 12-hour time: host box, id a and a start of 5
                    // March 14:07:09 give box.a.0305-020709.
                    var sessionKey = $"{Dns.GetHostName()}.{id}.{start.ToString("MMdd-hhmmss")}";

                    var sessionData = new Dictionary<string, List<List<object>>> { { sessionKey, new List<List<object>>() } };

                    foreach (var s in statusLog)
                    {
                        string statusString = FormatStatusLine(s);    // LOGIC

                        // Types with no prefix in FormatStatusLine, such as Alarm and Migration,
                        // are left out of the document but are still cleared below.
                        if (statusString != null)
                            sessionData[sessionKey].Add(new List<object> { s.Timestamp.ToUnixTimeMilliseconds(), statusString });
                    }

                    // ToList iterates over a copy of the connector list.
                    connectors.ToList().ForEach(c => c.Set(new TagData("onstatus",
                                                                 DateTime.Now,
                                                                 JsonFile.SerializeObject(sessionData, Newtonsoft.Json.Formatting.Indented)),
                                                     new SetOption()
                                                     {
                                                         rawValueAsPayload = true,
                                                         useMultipubTopic = true,
                                                     }));

                    // Pending lines are cleared even when no connector is held, so they are
                    // dropped if Publish runs without one. Flush returns before reaching this
                    // case.
                    statusLog.Clear();
                }
            }
        }


        private static string FormatStatusLine(StatusMessage s)
        {
            if (s.Type == StatusType.Detailed)      return $"(») MORE: {s.Message}";
            if (s.Type == StatusType.Success)       return $"(√) GOOD: {s.Message}";
            if (s.Type == StatusType.Failed)        return $"(×) FAIL: {s.Message}";
            if (s.Type == StatusType.Exception)     return $"(×) ERR: {s.Message}";
            if (s.Type == StatusType.Info)          return $"(i) INFO: {s.Message}";
            if (s.Type == StatusType.Warning)       return $"(!) WARN: {s.Message}";
            if (s.Type == StatusType.Debug)         return $"(β) DBUG: {s.Message.Replace("[dbug]", "")}";
            return null;
        }


        // Shared-history publish. Builds ONE JSON document holding the full
        // retained history grouped by session key and publishes it, skipping
        // the publish when the history has not changed since the last one.
        private void PublishHistoryGated(string id, DateTime start)
        {
            // This ends any seed subscription still held before publishing. It is a no-op when
            // none is held.
            ReleaseHistorySeed();
            // This runs before the version gate, so the version line goes out even when the
            // history has not changed.
            EnsureVersionSessionBuilt();
            long version = _history.Version;
            if (version == publishedVersion) return;

            var sessionKey = $"{Dns.GetHostName()}.{id}.{start.ToString("MMdd-hhmmss")}";
            var lines = _history.Snapshot();
            // The level is only recomputed when the history version has changed.
            PublishLevel(lines);

            var sessionData = new Dictionary<string, List<List<object>>>();
            foreach (var s in lines)
            {
                // This writes the key into the shared history entry itself. A line keeps the key
                // of the first publish that saw it, even when later publishes use another id or
                // start.
                if (string.IsNullOrEmpty(s.Session)) s.Session = sessionKey;
                string statusString = s.PreformattedLine ?? FormatStatusLine(s);     // LOGIC
                if (statusString == null) continue;
                List<List<object>> bucket;
                if (!sessionData.TryGetValue(s.Session, out bucket))
                {
                    bucket = new List<List<object>>();
                    sessionData[s.Session] = bucket;
                }
                bucket.Add(new List<object> { s.Timestamp.ToUnixTimeMilliseconds(), statusString });
            }
            publishedVersion = version;   // mark observed so an empty pass isn't retried every publish
            if (sessionData.Count == 0) return;

            connectors.ToList().ForEach(c => c.Set(new TagData("onstatus",
                                                         DateTime.Now,
                                                         JsonFile.SerializeObject(sessionData, Newtonsoft.Json.Formatting.Indented)),
                                             new SetOption()
                                             {
                                                 rawValueAsPayload = true,
                                                 useMultipubTopic = true,
                                             }));
        }


        // Publishes the severity of the newest line ("2" = error, "1" = warning,
        // empty = none) on "onlevel", only when it changed since the last publish.
        private void PublishLevel(List<StatusMessage> lines)
        {
            int level = 0;
            StatusMessage newest = null;
            foreach (var m in lines)
                if (newest == null || m.Timestamp > newest.Timestamp) newest = m;
            if (newest != null) level = SeverityOf(newest);
            if (level == publishedMaxSev) return;
            publishedMaxSev = level;

            // Level 0 is sent as an empty string.
            var levelValue = level > 0 ? level.ToString() : "";
            connectors.ToList().ForEach(c => c.Set(new TagData("onlevel",
                                                          DateTime.Now,
                                                          levelValue),
                                              new SetOption()
                                              {
                                                  rawValueAsPayload = true,
                                                  useMultipubTopic = true,
                                              }));
        }


        // Publishes this instance's version line ONCE per session.
        private void EnsureVersionSessionBuilt()
        {
            if (_sessionVersionPublished) return;
            // The flag is set before sending, so with no connectors the version line is not
            // retried until MarkForRepublish.
            _sessionVersionPublished = true;

            var versionLine = Module.ProductName + " version " + Module.ProductVersion;
            connectors.ToList().ForEach(c => c.Set(new TagData("onver",
                                                          DateTime.Now,
                                                          versionLine),
                                              new SetOption()
                                              {
                                                  rawValueAsPayload = true,
                                                  useMultipubTopic = true,
                                              }));
        }


        // Forces the next Publish() to re-send the history, level and version.
        public void MarkForRepublish()
        {
            // long.MinValue can never match a real version, since versions start at 0 and only
            // grow.
            publishedVersion = long.MinValue;
            publishedMaxSev = -1;
            _sessionVersionPublished = false;
        }


        private static int SeverityOf(StatusType type)
        {
            switch (type)
            {
                case StatusType.Failed:
                case StatusType.Exception:
                    return 2;
                case StatusType.Warning:
                case StatusType.Alarm:
                    return 1;
                default:
                    return 0;
            }
        }

        // Severity read from a formatted line's prefix: "(×"/"(x" = error, "(!" = warning.
        private static int SeverityOfLine(string line)
        {
            // The length check guards the read of line[1]. Lines without a leading parenthesis
            // rate 0.
            if (string.IsNullOrEmpty(line) || line.Length < 2 || line[0] != '(') return 0;
            char marker = line[1];
            if (marker == '×' || marker == 'x') return 2;
            if (marker == '!') return 1;
            return 0;
        }

        private static int SeverityOf(StatusMessage message)
        {
            int severity = SeverityOf(message.Type);
            // Seeded lines carry Type Info, so their severity comes from the preserved prefix
            // instead.
            if (severity == 0) return SeverityOfLine(message.PreformattedLine);
            return severity;
        }


        // ── Shared-history recovery ────────────────────────────────────
        // Subscribes to this instance's own onstatus topic for the retained document,
        // parses it into _history, then releases the subscription.
        public void Seed()
        {
            if (_historySeeded || _history == null) return;

            MqttConnector sub = null;
            // This waits at most 20 × 50 ms = 1 s for a connector to appear.
            for (int i = 0; i < 20 && sub == null; i++)
            {
                sub = connectors?.FirstOrDefault();
                if (sub == null) Thread.Sleep(50);
            }
            if (sub == null) { LogWarning("Status log seed skipped: no connector available."); return; }
            // This is marked only after a connector is found, so a call that found none can be
            // retried.
            _historySeeded = true;
            _seedConnector = sub;

            LogDebug("Recovering prior status log from " + sub.OwnOnStatusTopic() + ".");
            var done = new ManualResetEventSlim(false);
            sub.BeginStatusSeed(seedPayload =>
            {
                try { ParseSeedPayload(seedPayload); }
                finally { done.Set(); }
            });
            // On timeout the seed goes on without data, and the subscription is still released
            // below.
            done.Wait(1000);   // bounded; one retained delivery arrives immediately when one exists
            ReleaseHistorySeed();
        }

        // Release the onstatus seed subscription. Idempotent.
        private void ReleaseHistorySeed()
        {
            var c = _seedConnector;
            if (c == null) return;
            _seedConnector = null;
            c.EndStatusSeed();
        }

        // Parse a shared-history payload back into StatusMessages and seed
        // them into _history. The payload is the whole session tree:
        //   { "<sessionKey>": [ [epochMs, "(##) TYPE: message"], ... ], ... }
        // Each line is kept verbatim with its session key and original timestamp.
        private void ParseSeedPayload(string payload)
        {
            if (string.IsNullOrWhiteSpace(payload) || _history == null) return;

            var collected = new List<StatusMessage>();
            try
            {
                var tokenSrc = JObject.Parse(JsonFile.DeserializeJsonES6(payload));
                foreach (JProperty session in tokenSrc.Properties())
                {
                    if (session.Value is JArray lines)
                    {
                        foreach (var lineTok in lines)
                        {
                            // Entries that are not arrays of at least two items are skipped.
                            if (!(lineTok is JArray arr) || arr.Count < 2) continue;
                            long ms;
                            // A non-numeric first element throws on the cast, and only that entry
                            // is skipped.
                            try { ms = (long)arr[0]; } catch { continue; }   // uniform "[ms, line]" pair
                            string line = (string)arr[1];
                            // Empty lines are skipped, so they never count toward capacity.
                            if (string.IsNullOrEmpty(line)) continue;
                            collected.Add(new StatusMessage
                            {
                                Type = StatusType.Info,
                                Message = line,
                                PreformattedLine = line,    // republished verbatim — preserves its own type prefix
                                Session = session.Name,     // keep its broker session key through the re-publish
                                Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(ms),
                            });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any parse error drops the whole payload, including lines already collected
                // before it.
                LogWarning($"Status log seed parse failed: {ex.Message}");
                return;
            }

            if (collected.Count > 0)
            {
                // The sort runs across all sessions, so PrependCapped, which keeps the tail, keeps
                // the newest lines by time.
                collected.Sort((a, b) => a.Timestamp.CompareTo(b.Timestamp));
                _history.PrependCapped(collected);     // capped at its capacity
            }

            if (collected.Count > 0)
                LogDebug($"Recovered {collected.Count} prior status line(s).");
        }
        #endregion////Append and Publish



        #region Wrappers: Overloads params string[] -> object[]
        // Wrapper for Exception

        public void LogException(Exception ex) // overload missing formatting but not missing data
        {
            Common.WriteDmpz(Module.ModuleName(module, addin), ex, string.Empty);
            Log(StatusType.Exception, ex.Message);
        }

        public void LogException(Exception ex, string message, params object[] args)
        {
            var logMessage = string.Format(message, args);
            Common.WriteDmpz(Module.ModuleName(module, addin), ex, logMessage);
            // The exception text follows the formatted message on its own line.
            Log(StatusType.Exception, logMessage + "\n" + ex.Message);
        }

        // Wrapper for LogLevel
        public void Log(LogLevel level, string message, params object[] args)
        {
            Log(
                StatusTypeExtensions.ToStatusType(level),
                message,
                args
            );
        }
        // Custom
        public void LogSuccess(string message, params object[] args)
        {
            Log(StatusType.Success, message, args);
        }

        #region Standard Cases
        public void LogCritical(string message, params object[] args)
        {
            Log(StatusType.Exception, message, args);
        }

        public void LogDebug(string message, params object[] args)
        {
            // The prefix becomes part of the format string and FormatStatusLine strips it again.
            // The ILogger still receives it.
            Log(StatusType.Debug, "[dbug]" + message, args);
        }

        public void LogError(string message, params object[] args)
        {
            Log(StatusType.Failed, message, args);
        }

        public void LogInformation(string message, params object[] args)
        {
            Log(StatusType.Info, message, args);
        }

        public void LogTrace(string message, params object[] args)
        {
            Log(StatusType.Detailed, message, args);
        }

        public void LogWarning(string message, params object[] args)
        {
            Log(StatusType.Warning, message, args);
        }
        #endregion
        #endregion


        #region Licensing Helper
        /// <summary>
        /// Routes a licensing message to Status.Log based on the tag's
        /// suffix (<c>.success</c>/<c>.info</c>/<c>.failed</c>/etc.). Only
        /// <c>$sys.license.state.*</c> tags are recognized — other tag names are
        /// a no-op.
        /// </summary>
        public void LogLicense(string tag, string message)
        {
            if (string.IsNullOrWhiteSpace(tag)) return;
            var t = tag.ToLower();
            // Tag matching is case-insensitive, and an unknown suffix falls through to Detailed.
            if (!t.StartsWith("$sys.license.state.")) return;

            if      (t.EndsWith(".success"))   Log(StatusType.Success,   message);
            else if (t.EndsWith(".failed"))    Log(StatusType.Failed,    message);
            else if (t.EndsWith(".info"))      Log(StatusType.Info,      message);
            else if (t.EndsWith(".warning"))   Log(StatusType.Warning,   message);
            else if (t.EndsWith(".debug"))     Log(StatusType.Debug,     message);
            else if (t.EndsWith(".detailed"))  Log(StatusType.Detailed,  message);
            else if (t.EndsWith(".alarm"))     Log(StatusType.Alarm,     message);
            else if (t.EndsWith(".exception")) Log(StatusType.Exception, message);
            else if (t.EndsWith(".migration")) Log(StatusType.Migration, message);
            else                               Log(StatusType.Detailed,  message);
        }
        #endregion



        #region Prettyprint + Testing

        public void Test() // Status Message Testing
        {
            #region Structured Data + Dynamic Line Output ~ Human Readable in Annotated Algorithmic Format
            LogSuccess("\nTEST: Success (with empty line in front)");
            LogCritical("TEST: Critical");
            LogDebug("TEST: Debug");
            LogError("TEST: Error");
            LogInformation("TEST: Information");
            LogTrace("TEST: Trace");
            LogWarning("TEST: Warning (with empty line behind)\n");
            #endregion

            #region Console colors

            ConsoleColor[] colors = (ConsoleColor[])Enum.GetValues(typeof(ConsoleColor));
            ConsoleColor BG = Console.BackgroundColor;
            ConsoleColor FG = Console.ForegroundColor;
            Console.WriteLine("All the foreground colors except {0}, the background color:", BG);
            foreach (ConsoleColor clr in colors)
            {
                if (clr == BG)
                    continue;
                Console.ForegroundColor = clr;
                Console.WriteLine("   The foreground color is {0}.", clr);
            }
            Console.WriteLine();
            // Foreground is restored before the background pass so every background line uses the
            // original text color.
            Console.ForegroundColor = FG;
            Console.WriteLine("All the background colors except {0}, the foreground color:", FG);
            foreach (ConsoleColor clr in colors)
            {
                if (clr == FG)
                    continue;
                Console.BackgroundColor = clr;
                Console.WriteLine("   The background color is {0}.", clr);
            }
            Console.ResetColor();
            Console.WriteLine("Original colors restored...");
            Console.WriteLine();
            #endregion
        }
        #endregion



        #region Converters
        #region Write To Log
        // Forwards a status message to the ILogger
        void WriteLog(StatusMessage message)
        {
            _log.Log(StatusTypeExtensions.ToLogLevel(message.Type), message.Message);
        }
        #endregion
        #endregion
    }
    #endregion////Class
    #endregion////Status
}
