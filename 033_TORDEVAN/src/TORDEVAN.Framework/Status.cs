/*
 * Collects status messages for one module and publishes them to MQTT connectors as JSON on the
 * onstatus tag. Log filters by verbosity, stamps missing times and writes to the local ILogger.
 * When no StatusHistory is given, Log also appends to an in-memory buffer that Publish drains into
 * one session entry. With a StatusHistory, Publish instead sends the whole history snapshot
 * grouped by session, but only when its version changed, and publishes the newest message's
 * severity on onlevel. Seed loads this module's retained onstatus payload into the history, and
 * EndSeed closes that subscription.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;

namespace TORDEVAN
{
    public class Status
    {        
        private readonly string statusTag;
        /// <summary>
        /// Tag that Prop writes to, derived from module and addin.
        /// </summary>
        private readonly string propTag;
        private readonly ILogger logger;
        private readonly ModuleType module;
        private readonly string addin = "";
        /// <summary>
        /// 0 or less hides Debug and Detailed, 1 hides Debug only, 2 or more shows everything.
        /// </summary>
        private readonly int verbose;
        private List<MqttConnector> connectors = new List<MqttConnector>();
        /// <summary>
        /// Filled only when history is null; every access goes through buffer_lock.
        /// </summary>
        private List<StatusMessage> buffer = new List<StatusMessage>();
        private readonly object buffer_lock = new object();
        private readonly StatusHistory history;
        /// <summary>
        /// Set once Seed finds a connector, so later Seed calls return at once.
        /// </summary>
        private bool seedDone;
        /// <summary>
        /// Connector with an open recovery subscription; EndSeed clears it.
        /// </summary>
        private MqttConnector? seedConnector;
        /// <summary>
        /// Last history version sent by PublishWindow; an equal version skips publishing.
        /// </summary>
        private long lastPublishedVersion = -1;
        /// <summary>
        /// Last onlevel value sent; -1 lies outside LevelOf's 0–2 range, so the first PublishLevel
        /// always publishes.
        /// </summary>
        private int lastPublishedLevel = -1;
        public Status(ILogger logger,int verbose, ModuleType module, string addin, StatusHistory? history = null)
        {
            this.logger = logger;
            this.verbose = verbose;
            this.module = module;
            this.addin = addin;
            this.history = history;
            statusTag = Common.StatusTag(module, addin);
            propTag = Common.PropTag(module, addin);
        }

        /// <summary>
        /// Connects status object to sessions
        /// </summary>
        /// <param name="connector"></param>
        /// <returns></returns>
        public bool Connect(MqttConnector connector)
        {
            if(connector != null)
            {
                connectors.Add(connector);
            }
            
            return true;
        }

        /// <summary>
        /// Returns the first connector, or null when none is connected.
        /// </summary>
        public MqttConnector GetConnector() => connectors?.FirstOrDefault();

        /// <summary>
        /// Status is receiving data, this can happen from engine or monitor modules
        /// </summary>
        /// <param name="data">data entries</param>
        /// <param name="topicSrc"></param>
        void OnData(List<TagData> data, string topicSrc)
        {
        }

        void OnConnect(ConnectionState state, string server)
        {
        }

        /// <summary>
        /// Flushes any buffered status messages.
        /// </summary>
        public void Flush(string id, DateTime start, int maxWaitMs = 1500)
        {

            // Publishes, then polls every 50 ms until no connector reports pending publishes or
            // maxWaitMs passes; with the default 1500 it stops waiting after about 1.5 s. Any
            // exception is caught, so Flush doesn't throw.
            try
            {
                if (connectors is null || !connectors.Any())
                {                    
                    return;
                }                
                Publish(id, start);                
                var sw = Stopwatch.StartNew();                
                Thread.Sleep(50);
                while (sw.ElapsedMilliseconds < maxWaitMs && connectors.ToList().Any(c => c.PendingPublishCount > 0))
                {
                    Thread.Sleep(50);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Disconnect as status client
        /// </summary>
        public void Disconnect()
        {
            // Only forgets the connectors; nothing is called on them.
            if(connectors is null || !connectors.Any())
            {
                return;
            }
            connectors.Clear();
        }

        /// <summary>
        /// Log text to the messaging system
        /// </summary>
        /// <param name="message"></param>
        public void Log(StatusType type,string message, params object[] args)
        {
            // string.Format runs only when args are given, so a message with braces and no args is
            // logged verbatim.
            string log = message;
            if(args.Length > 0)
            {
                log = string.Format(message, args);
            }

            var data = new List<StatusMessage>()
            {
                new StatusMessage() { Type = type, Message = log } // Timestamp gets set in Log()
            };
            Log(data);
        }
        /// <summary>
        /// Log text to the messaging system
        /// </summary>
        /// <param name="message"></param>
        public void Prop(StatusType type, string message, params object[] args)
        {
            // Prop bypasses verbosity, the local logger and the buffer, and sends the text to
            // propTag on each connector without retain. The message always goes through
            // string.Format, so literal braces must be doubled.
            string msg;
            if (connectors is null)
            {
                return;
            }
            msg = string.Format(message, args);
            connectors?.ForEach(x =>
            {
                x.Set(new TagData(propTag, DateTime.UtcNow, msg), new SetOption { retain = false });
            });
        }

        /// <summary>
        /// Filtering reassigns message to a new list, so the caller's list keeps its length, but
        /// timestamps are still set on the caller's StatusMessage objects.
        /// </summary>
        public void Log(List<StatusMessage> message)
        {
            if(message is null || !message.Any())
            {
                return;
            }

            // Apply verbosity filter
            if (verbose <= 0) 
            {
                message = message.Where(x => x.Type != StatusType.Debug && x.Type != StatusType.Detailed).ToList();
            }
            else if (verbose == 1)
            {
                message = message.Where(x => x.Type != StatusType.Debug).ToList();                
            }

            if(!message.Any())
            {
                return;
            }

            message.ForEach(x => {
                // A default DateTimeOffset marks an unset time; only those get the current UTC
                // time, so preset times survive.
                if(default == x.Timestamp)
                {
                    x.Timestamp = DateTimeOffset.UtcNow;
                }
            });

            // Local logging (File, Eventlog, console)
            if (logger != null)
            {
                message.ForEach(x => logger.Log(x.Type.ToLogLevel(), x.Message));
            }

            // With a history attached nothing is buffered here, and Publish reads the history
            // instead.
            if (history is null)
            {
                lock (buffer_lock)
                {
                    buffer.AddRange(message);
                }
            }
        }

        /// <summary>
        /// Pairs consecutive items into rows, e.g. [a,1,b,2] gives {{a,1},{b,2}}. An odd trailing
        /// item is dropped, and an empty list returns null.
        /// </summary>
        public object? convertList2Array(List<object> obj)
        {
            object[,]? arr = new object[obj.Count / 2, 2];

            if (obj.Count > 0)
            {
                for (int i = 0; i < obj.Count / 2; i++)
                {
                    arr[i, 0] = obj[i + i];
                    arr[i, 1] = obj[i + i + 1];
                }

                return arr;
            }

            return null;
        }

        /// <summary>
        /// Publish pending status messages.
        /// </summary>
        public void Publish(string id, DateTime start)
        {
            // In history mode the window path is the only one taken.
            if (history != null)
            {
                PublishWindow(id, start);
                return;
            }

            lock (buffer_lock)
            {
                if (buffer.Count > 0)
                {
                    // The session key joins the host name, id and start time. hh is the 12-hour
                    // clock, so a start at 14:05:09 renders its time part as 020509, the same as
                    // 02:05:09.
                    string session = $"{Dns.GetHostName()}.{id}.{start:MMdd-hhmmss}";
                    var payload = new Dictionary<string, List<List<object>>> {
                        { session, new List<List<object>>() }
                    };
                    foreach (StatusMessage info in buffer)
                    {
                        // Types with no prefix, such as Alarm and Migration, are skipped here but
                        // are still removed by Clear.
                        var tag = FormatStatusLine(info);
                        if(tag is null)
                        {                            
                            continue;
                        }
                        payload[session].Add(
                          new List<object>()
                          {
                            info.Timestamp.ToUnixTimeMilliseconds(),
                            tag
                          });
                    }
                    // If there are connectors selected, publish to them
                    connectors.ToList().ForEach(x => x.Set(
                      new TagData("onstatus", DateTime.Now, JsonFile.SerializeObject(payload, Newtonsoft.Json.Formatting.Indented)),
                      new SetOption { rawValueAsPayload = true, useMultipubTopic = true }
                    ));
                    // The lock is held through serialisation and Set, so Log can't add a message
                    // between building the payload and Clear.
                    buffer.Clear();
                }
            }
        }

        /// <summary>
        /// The Debug branch strips the [dbug] marker that LogDebug adds.
        /// </summary>
        private static string? FormatStatusLine(StatusMessage info)
        {
            switch (info.Type)
            {
                case StatusType.Detailed:
                    return "(») MORE: " + info.Message;
                case StatusType.Success:
                    return "(√) GOOD: " + info.Message;
                case StatusType.Failed:
                    return "(×) FAIL: " + info.Message;
                case StatusType.Exception:
                    return "(×) ERR: " + info.Message;
                case StatusType.Info:
                    return "(i) INFO: " + info.Message;
                case StatusType.Warning:
                    return "(!) WARN: " + info.Message;
                case StatusType.Debug:
                    return "(β) DBUG: " + info.Message.Replace("[dbug]", "");
                default:
                    return null;
            }
        }

        /// <summary>
        /// Window-style publish: publishes the whole history snapshot grouped by session.
        /// Messages without a session get the current one. Nothing is published while
        /// the history version is unchanged.
        /// </summary>
        private void PublishWindow(string id, DateTime start)
        {
            EndSeed();
            long version = history.Version;
            // The version check comes before PublishLevel, so an unchanged history also skips
            // onlevel until MarkForRepublish resets both fields.
            if (version == lastPublishedVersion) return;

            string session = $"{Dns.GetHostName()}.{id}.{start:MMdd-hhmmss}";
            var window = history.Snapshot();

            PublishLevel(window);

            var payload = new Dictionary<string, List<List<object>>>();
            foreach (StatusMessage info in window)
            {
                if (string.IsNullOrEmpty(info.Session)) info.Session = session;
                // Seeded entries reuse their stored line as is, so their prefix isn't added a
                // second time by reformatting.
                var tag = info.PreformattedLine ?? FormatStatusLine(info);
                if (tag is null) continue;
                if (!payload.TryGetValue(info.Session, out var list))
                {
                    list = new List<List<object>>();
                    payload[info.Session] = list;
                }
                list.Add(new List<object> { info.Timestamp.ToUnixTimeMilliseconds(), tag });
            }
            // The version is recorded even when no line could be formatted, so that window isn't
            // tried again until the history changes.
            lastPublishedVersion = version;
            if (payload.Count == 0) return;
            connectors.ToList().ForEach(x => x.Set(
              new TagData("onstatus", DateTime.Now, JsonFile.SerializeObject(payload, Newtonsoft.Json.Formatting.Indented)),
              new SetOption { rawValueAsPayload = true, useMultipubTopic = true }
            ));
        }

        /// <summary>
        /// Publishes the level of the window's newest message to onlevel: 0 = none,
        /// 1 = warning, 2 = failure/exception. Only published when the level changed.
        /// </summary>
        private void PublishLevel(List<StatusMessage> window)
        {
            // The newest message is chosen by timestamp, not position, and the first of equal
            // timestamps wins. An empty window yields level 0.
            int level = 0;
            StatusMessage? newest = null;
            foreach (var m in window)
            {
                if (newest is null || m.Timestamp > newest.Timestamp) newest = m;
            }
            if (newest is not null) level = LevelOf(newest);
            if (level == lastPublishedLevel) return;
            lastPublishedLevel = level;

            // Level 0 goes out as an empty string, e.g. levels 2 then 0 publish "2" then "".
            string payload = level > 0 ? level.ToString() : "";
            connectors.ToList().ForEach(x => x.Set(
              new TagData("onlevel", DateTime.Now, payload),
              new SetOption { rawValueAsPayload = true, useMultipubTopic = true }
            ));
        }

        /// <summary>
        /// Forces onlevel + onstatus to be re-published on the next publish, even if the
        /// snapshot version hasn't changed.
        /// </summary>
        public void MarkForRepublish()
        {
            // long.MinValue fails the next version check unless history reports exactly that
            // value, and -1 forces onlevel out too.
            lastPublishedVersion = long.MinValue;
            lastPublishedLevel = -1;
        }

        /// <summary>
        /// Alarm counts as a warning here, although FormatStatusLine gives it no line.
        /// </summary>
        private static int SeverityLevel(StatusType t) => t switch
        {
            StatusType.Failed or StatusType.Exception => 2,
            StatusType.Warning or StatusType.Alarm => 1,
            _ => 0
        };

        /// <summary>
        /// Severity level (0 = none, 1 = warning, 2 = fail/exception) read from the prefix
        /// of a PreformattedLine.
        /// </summary>
        private static int LevelFromLine(string? line)
        {
            // Only the second character is read: "(×) FAIL: x" gives 2, "(!) WARN: x" gives 1,
            // anything else 0. A plain x is also taken as a failure mark.
            if (string.IsNullOrEmpty(line) || line.Length < 2 || line[0] != '(') return 0;
            char c = line[1];
            if (c == '×' || c == 'x') return 2; // FormatStatusLine's "×" (FAIL/ERR)
            if (c == '!') return 1;             // FormatStatusLine's "(!) WARN:"
            return 0;
        }

        private static int LevelOf(StatusMessage m)
        {
            int fromType = SeverityLevel(m.Type);
            // A non-zero type level wins. Seeded lines are typed Info, so their level comes from
            // the stored prefix.
            return fromType != 0 ? fromType : LevelFromLine(m.PreformattedLine);
        }

        /// <summary>
        /// Recovers the earlier status window from this module's retained onstatus payload.
        /// </summary>
        public void Seed()
        {
            // Waits up to 20 × 50 ms for a connector, then up to 1000 ms for the retained payload.
            // If no connector turns up, seedDone stays false, so a later call tries again.
            if (seedDone || history is null) return;

            MqttConnector? connector = null;
            for (int i = 0; i < 20 && connector == null; i++)
            {
                connector = connectors?.FirstOrDefault();
                if (connector == null) Thread.Sleep(50);
            }
            if (connector == null)
            {
                LogWarning("Status log seed skipped: no connector available.");
                return;
            }

            seedDone = true;
            seedConnector = connector;
            LogDebug($"Recovering prior status log from {connector.OwnOnStatusTopic()}.");
            var done = new ManualResetEventSlim(false);
            // The callback sets done in finally, so a failed parse doesn't leave Wait blocked
            // until the timeout.
            connector.BeginStatusSeed(payload => { try { SeedFromPayload(payload); } finally { done.Set(); } });
            // Wait's result is ignored; on a timeout Seed simply goes on to EndSeed.
            done.Wait(1000);
            EndSeed();
        }

        private void SeedFromPayload(string? payload)
        {
            if (string.IsNullOrWhiteSpace(payload) || history == null) return;
            var all = new List<StatusMessage>();
            try
            {
                // Expects an object keyed by session, each holding [unix-ms, line] arrays, the
                // shape Publish writes. The raw text first passes through DeserializeJsonES6.
                var root = Newtonsoft.Json.Linq.JObject.Parse(JsonFile.DeserializeJsonES6(payload!));
                foreach (var prop in root.Properties()) // one entry per session
                {
                    if (prop.Value is not Newtonsoft.Json.Linq.JArray lines) continue;
                    foreach (var el in lines)
                    {
                        // Must be [timestamp, line]
                        if (el is not Newtonsoft.Json.Linq.JArray pair || pair.Count < 2) continue;
                        long ms;
                        try
                        {
                            // A non-numeric timestamp skips only that entry.
                            ms = (long)pair[0];
                        }
                        catch
                        {
                            continue;
                        }
                        // A value that can't convert to a string, such as a nested array, throws
                        // to the outer catch, which drops the whole seed.
                        string line = (string)pair[1];
                        if (string.IsNullOrEmpty(line)) continue;
                        var ts = DateTimeOffset.FromUnixTimeMilliseconds(ms);
                        // Seeded entries keep their original session and time; their Type is Info,
                        // so LevelOf reads the severity from PreformattedLine.
                        all.Add(new StatusMessage { Type = StatusType.Info, Message = line, PreformattedLine = line, Session = prop.Name, Timestamp = ts });
                    }
                }
            }
            catch (Exception ex)
            {
                LogWarning("Status log seed parse failed: " + ex.Message);
                return;
            }
            if (all.Count > 0)
            {
                // Sorting merges all sessions into one chronological list before it is appended to
                // the history.
                all.Sort((a, b) => a.Timestamp.CompareTo(b.Timestamp));
                history.Append(all);
            }
            if (all.Count > 0) LogDebug($"Recovered {all.Count} prior status line(s).");
        }

        /// <summary>
        /// Ends the onstatus recovery subscription started by Seed.
        /// </summary>
        private void EndSeed()
        {
            // The field is cleared before EndStatusSeed is called, so a second call does nothing.
            var c = seedConnector;
            if (c == null) return;
            seedConnector = null;
            c.EndStatusSeed();
        }
        /// <summary>
        /// Convenience logging
        /// </summary>
        /// <param name="ex">Exception to record in the log</param>
        public void LogException(Exception ex)
        {
            // Passes the exception to Common.WriteDmpz, then logs only ex.Message as an Exception
            // entry.
            Common.WriteDmpz(Module.ModuleName(module,addin), ex, string.Empty);
            Log(StatusType.Exception, ex.Message);
        }

        /// <summary>
        /// Convenience logging
        /// </summary>
        /// <param name="ex">Exception to record in the log</param>
        public void LogException(Exception ex, string message, params object[] args)
        {
            // The message is formatted even with no args, so braces must be valid format items.
            // The logged text is the formatted text, a newline, then ex.Message.
            var exception_text = string.Format(message, args);
            Common.WriteDmpz(Module.ModuleName(module, addin), ex, exception_text);
            Log(StatusType.Exception, exception_text + "\n" + ex.Message);
        }

        public void Log(LogLevel level, string message, params object[] args)
        {
            // Maps the ILogger level through ToStatusType and reuses the formatting overload.
            Log(level.ToStatusType(), message, args);
        }
        public void LogSuccess(string message, params object[] args)
        {
            Log(StatusType.Success, message, args);
        }
        /// <summary>
        /// Critical is logged as Exception, so it shows as ERR and raises onlevel to 2.
        /// </summary>
        public void LogCritical(string message, params object[] args)
        {
            Log(StatusType.Exception, message, args);
        }
        /// <summary>
        /// Nachricht an das Log senden
        /// </summary>
        /// <param name="message">Debug message</param>
        public void LogDebug(string message, params object[] args)
        {
            // The [dbug] marker is added before formatting and removed again by FormatStatusLine.
            // These entries appear only when verbose is 2 or more.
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
        public void LogLicense(string tag, string message)
        {
            // Only tags starting with $sys.license.state., in any case, are logged, and the suffix
            // picks the type. E.g. "$SYS.License.State.X.Warning" logs a Warning, and an unknown
            // suffix falls back to Detailed.
            if (string.IsNullOrWhiteSpace(tag)) return;
            var lower = tag.ToLower();
            if (!lower.StartsWith("$sys.license.state.")) return;
            if (lower.EndsWith(".success"))
                Log(StatusType.Success, message);
            else if (lower.EndsWith(".failed"))
                Log(StatusType.Failed, message);
            else if (lower.EndsWith(".info"))
                Log(StatusType.Info, message);
            else if (lower.EndsWith(".warning"))
                Log(StatusType.Warning, message);
            else if (lower.EndsWith(".debug"))
                Log(StatusType.Debug, message);
            else if (lower.EndsWith(".detailed"))
                Log(StatusType.Detailed, message);
            else if (lower.EndsWith(".alarm"))
                Log(StatusType.Alarm, message);
            else if (lower.EndsWith(".exception"))
                Log(StatusType.Exception, message);
            else if (lower.EndsWith(".migration"))
                Log(StatusType.Migration, message);
            else
                Log(StatusType.Detailed, message);
        }

        /// <summary>
        /// Logs one line per common type, then prints every console foreground and background
        /// colour and restores the defaults with ResetColor. The Debug and Trace lines show only at
        /// higher verbosity.
        /// </summary>
        public void Test()
        {
            LogSuccess("\nTEST: Success (with empty line in front)");
            LogCritical("TEST: Critical");
            LogDebug("TEST: Debug");
            LogError("TEST: Error");
            LogInformation("TEST: Information");
            LogTrace("TEST: Trace");
            LogWarning("TEST: Warning (with empty line behind)\n");

            ConsoleColor[] colors = (ConsoleColor[])ConsoleColor.GetValues(typeof(ConsoleColor));
            ConsoleColor bgColor = Console.BackgroundColor, fgColor = Console.ForegroundColor;

            Console.WriteLine("All the foreground colors except {0}, the background color:", bgColor);
            foreach (var color in colors)
                if (color != bgColor)
                {
                    Console.ForegroundColor = color;
                    Console.WriteLine("   The foreground color is {0}.", color);
                }

            Console.WriteLine();
            Console.ForegroundColor = fgColor;
            Console.WriteLine("All the background colors except {0}, the foreground color:", fgColor);

            foreach (var color in colors)
                if (color != fgColor)
                {
                    Console.BackgroundColor = color;
                    Console.WriteLine("   The background color is {0}.", color);
                }

            Console.ResetColor();
            Console.WriteLine("Original colors restored...");
            Console.WriteLine();
        }
    }
}
