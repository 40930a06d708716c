/*
 * Writes log messages to the console in one of two modes. DxConsoleLoggerProvider gives each
 * category a DxConsoleLogger with the same minimum level and debug switch. Log filters each
 * message, then takes one of two paths. If the console is redirected or cannot report cursor and
 * width, it prints timestamped plain lines. Otherwise, under a lock, it prints colored rows with a
 * date header, changed-time highlighting, a version tag and a short label. Cursor, time, repeat
 * and delete state are static, so all logger instances share it and one message may redraw rows
 * another instance wrote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.Logging;

namespace TORDEVAN
{
    public class DxConsoleLoggerProvider : ILoggerProvider
    {
        private readonly LogLevel minLogLevel;
        private readonly bool logDebug;

        public DxConsoleLoggerProvider(LogLevel minLevel, bool logDebug)
        {
            minLogLevel = minLevel;
            this.logDebug = logDebug;
        }

        public void Dispose()
        {
        }

        public ILogger CreateLogger(string categoryName)
        {
            // Each logger gets the provider's level and debug switch; the provider keeps no
            // reference to the loggers it creates, so Dispose has nothing to release.
            return new DxConsoleLogger(minLogLevel, logDebug, categoryName);
        }

        public class DxConsoleLogger : ILogger
        {
            /// <summary>
            /// With short labels, the label column is 3 characters wide and continuation lines of a
            /// message are indented 16 spaces.
            /// </summary>
            private const bool isShortLabel = true;
            /// <summary>
            /// A message whose first line starts with this character and an indicator character is
            /// treated as a replaceable update (see Log).
            /// </summary>
            private const char BACKSP = '\b';
            private static readonly int labelWidth = isShortLabel ? 3 : 11;
            private static readonly int labelIndent = isShortLabel ? 16 : 1;
            /// <summary>
            /// One lock for all console loggers, because the static cursor, time and duplicate
            /// state below is shared by every instance.
            /// </summary>
            private static readonly object log_lock = new object();

            private readonly string categoryName;
            private readonly LogLevel minLogLevel;
            private readonly bool logDebug;

            // date portion
            private static DateTime? lastMsgDt = null;

            // time portion
            private static int lastHour = -1;
            /// <summary>
            /// The -1 starting values never match a real clock field, so the first message
            /// highlights every time part.
            /// </summary>
            private static int lastMinute = -1;
            private static int lastSecond = -1;
            private static int lastMilliSecond = -1;

            // for supressing duplicates
            private static List<string> prevMsg = new List<string>();
            /// <summary>
            /// Rows the last rich message took, measured by cursor movement so wrapped lines count;
            /// used to move the cursor back over it.
            /// </summary>
            private static int prevMsgRowCount = 0;
            /// <summary>
            /// Times the last message has been repeated after its first showing; the badge shows
            /// this plus one.
            /// </summary>
            private static int prevMsgRepeatCount = 0;
            /// <summary>
            /// The indicator is reset to '\0' after any untagged message, so the first
            /// backspace-tagged message after one never deletes anything.
            /// </summary>
            private static int prevMsgDeleteCount = 0;
            private static char prevMsgDeleteIndicator = '\0';

            // component version
            private readonly string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            public DxConsoleLogger(LogLevel minLevel, bool logDebug, string categoryName)
            {
                minLogLevel = minLevel;
                this.logDebug = logDebug;
                this.categoryName = categoryName;
            }

            // is the console rich & msg update ready?
            static bool? _richConsole = null;
            /// <summary>
            /// Decides once whether the console supports cursor movement and caches the answer in
            /// _richConsole. Output must not be redirected, and reading CursorTop and WindowWidth
            /// must not throw; any exception counts as a plain console. Later calls return the
            /// cached answer even if the console changes.
            /// </summary>
            private static bool RichConsole()
            {
                if (_richConsole != null)
                    return (bool)_richConsole;

                bool result;

                try
                {
                    if (!Console.IsOutputRedirected)
                    {
                        // The values are unused; reading them is the test, since these properties
                        // throw when there is no real console window.
                        var foo = Console.CursorTop;
                        var bar = Console.WindowWidth;

                        result = true;
                    }
                    else
                    {
                        result = false;
                    }
                }
                catch
                {
                    result = false;
                }

                _richConsole = result;

                return result;
            }

            /// <summary>
            /// Fallback when RichConsole is false. The first line gets a 'yyyy-MM-dd HH:mm:ss
            /// [LABEL]' prefix with the bracketed label padded to 12 characters, and later lines
            /// are indented by the prefix's length. It takes no lock and keeps no duplicate state.
            /// </summary>
            private void WritePlain(LogLevel logLevel, EventId eventId, bool isDebug, string logmsg)
            {
                // Log sets isDebug from the same prefix test, so the prefix is removed only from
                // tagged messages.
                if (isDebug)
                    if (logmsg.StartsWith("[dbug]"))
                        logmsg = logmsg.Substring("[dbug]".Length).TrimStart();

                // Debug level without the prefix is a success-style message and shows as OK; Trace
                // and any unlisted level fall to TRACE.
                var label = logLevel switch
                {
                    LogLevel.Critical => "EXCEPTION",
                    LogLevel.Error => "FAILED",
                    LogLevel.Warning => "WARNING",
                    LogLevel.Information => "INFO",
                    LogLevel.Debug => isDebug ? "DEBUG" : "OK",
                    _ => "TRACE"
                };
                var prefix = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {($"[{label}]").PadRight(12)} ";

                var msg = new List<string>();
                if (logLevel == LogLevel.Critical)
                    msg.Add(string.Format("{0}[{1}]", categoryName, eventId.Id));
                msg.AddRange(logmsg.Split('\n'));

                // Error and above go to standard error, lower levels to standard output, by
                // comparing the enum's numeric values.
                var wrt = (int)logLevel >= (int)LogLevel.Error ? Console.Error : Console.Out;
                // Write failures are swallowed so a failed write does not throw into the caller.
                try
                {
                    for (var i = 0; i < msg.Count; i++)
                        wrt.WriteLine((i == 0 ? prefix : new string(' ', prefix.Length)) + msg[i]);
                }
                catch { }
            }

            /// <summary>
            /// The message is formatted before filtering because its '[dbug]' prefix decides the
            /// filter. A tagged message is dropped unless logDebug is on, and it still needs its
            /// level to reach the minimum. An untagged Debug message always passes (see
            /// IsEnabled(LogLevel, bool)). Example: with minimum Information and logDebug on,
            /// '[dbug] x' at Debug is dropped, while 'done' at Debug is shown with the success
            /// label.
            /// </summary>
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                var logmsg = formatter(state, exception);
                var isDebug = logmsg.StartsWith("[dbug]");
                if ((isDebug && !logDebug) || !IsEnabled(logLevel, isDebug && logDebug))
                    return;

                if (!RichConsole())
                {
                    WritePlain(logLevel, eventId, isDebug, logmsg);
                    return;
                }

                lock (log_lock)
                {
                    // Label and colors are chosen before the prefix is stripped, since GetMsgProp
                    // looks for '[dbug]' to tell debug from success messages.
                    var prop = GetMsgProp(logLevel, logmsg);
                    if (isDebug)
                        logmsg = logmsg.Substring("[dbug]".Length).TrimStart();

                    var msg = new List<string>();
                    // Critical messages get an extra first line of category and event id, e.g.
                    // 'Jobs[42]'.
                    if (logLevel == LogLevel.Critical)
                        msg.Add(string.Format("{0}[{1}]", categoryName, eventId.Id));
                    msg.AddRange(logmsg.Split('\n'));

                    // check duplicate message
                    if (string.Join("\n", prevMsg) == string.Join("\n", msg))
                    {
                        Console.SetCursorPosition(0, Console.CursorTop - prevMsgRowCount);

                        if (msg[0].Length > 2 && msg[0][0] == BACKSP)
                        {
                            if (prevMsgDeleteIndicator == msg[0][1])
                                prevMsgDeleteCount++;
                            prevMsgDeleteIndicator = msg[0][1];
                            msg[0] = msg[0].Substring(2);
                        }
                        else
                        {
                            prevMsgRepeatCount++;
                            prevMsgDeleteCount = 0;
                            prevMsgDeleteIndicator = '\0';
                        }
                    }
                    else
                    {
                        // A first line of backspace, indicator and at least one more character
                        // marks an update. If the indicator matches the previous message's, that
                        // message is blanked and the new one takes its place; otherwise it is
                        // written below. Example: after an untagged message, '\bxA' is written
                        // normally, then '\bxB' erases it, sets the delete count to 1 and shows a
                        // ' 2 ' badge. The two marker characters are stripped before writing.
                        if (msg[0].Length > 2 && msg[0][0] == BACKSP)
                        {
                            if (prevMsgDeleteIndicator == msg[0][1])
                            {
                                DeletePrevMessage();
                                prevMsgDeleteCount++;
                            }
                            prevMsgDeleteIndicator = msg[0][1];
                            msg[0] = msg[0].Substring(2);
                        }
                        else
                        {
                            prevMsgDeleteCount = 0;
                            prevMsgDeleteIndicator = '\0';
                        }

                        // Any new text resets the repeat count, so the repeat badge covers only an
                        // unbroken run.
                        prevMsgRepeatCount = 0;
                    }

                    // Stored after stripping, so the next comparison sees the text as displayed.
                    prevMsg.Clear();
                    prevMsg.AddRange(msg);

                    WriteMessage(prop, msg);
                }
            }

            /// <summary>
            /// Moves to the start of the previous message, overwrites five window widths of spaces,
            /// then returns the cursor there so the next message is written in the cleared area.
            /// </summary>
            private void DeletePrevMessage()
            {
                Console.SetCursorPosition(0, Console.CursorTop - prevMsgRowCount);
                var cpos = Console.CursorTop;
                Console.WriteLine(new string(' ', Console.WindowWidth * 5));
                Console.SetCursorPosition(0, cpos);
            }

            /// <summary>
            /// Draws one message at the current cursor. A date header comes first if the day
            /// changed, then the header on the first non-empty line and a 16-space indent on the
            /// others. prevMsgRowCount is measured from the row after the date header.
            /// </summary>
            private void WriteMessage(MsgProp msgProp, List<string> msg)
            {
                var now = DateTime.Now;
                WriteDatePortion(now);

                var top = Console.CursorTop;
                var firstLine = true;
                msg.ForEach(x =>
                {
                    // Empty lines before the first non-empty one get the indent, not the header.
                    if (firstLine && !string.IsNullOrEmpty(x))
                    {
                        // write time portion
                        WriteTimePortion(lastHour != now.Hour, $"{now.Hour,2}", ':');
                        WriteTimePortion(lastMinute != now.Minute, $"{now.Minute:D2}", ':');

                        // Each time part is white when it differs from the last message's value
                        // and grey otherwise. With logDebug, seconds get a trailing colon and
                        // milliseconds follow, e.g. ' 9:05:07:042'; without it the time ends at
                        // seconds, e.g. ' 9:05:07'.
                        if (!logDebug)
                            WriteTimePortion(lastSecond != now.Second, $"{now.Second:D2}");
                        else
                            WriteTimePortion(lastSecond != now.Second, $"{now.Second:D2}", ':');

                        // These statics are compared across all loggers, so the highlight marks
                        // what changed since the last message from any category.
                        lastHour = now.Hour;
                        lastMinute = now.Minute;
                        lastSecond = now.Second;

                        // write milliseconds if log debugging
                        if (logDebug)
                        {
                            WriteTimePortion(lastMilliSecond != now.Millisecond, $"{now.Millisecond:D3}");
                            lastMilliSecond = now.Millisecond;
                        }

                        Console.BackgroundColor = ConsoleColor.Black;
                        Console.ForegroundColor = ConsoleColor.White;
                        Console.Write('|');
                        // Version tag from GetVersion, after a '|' separator.
                        Console.Write(GetVersion().PadLeft(5, '0'));
                        Console.ResetColor();

                        // message label
                        Console.BackgroundColor = msgProp.labelBg;
                        Console.ForegroundColor = msgProp.labelFg;
                        Console.Write(msgProp.label);

                        Console.ResetColor();
                        Console.Write(" ");

                        // write message repeat count
                        if (prevMsgRepeatCount >= 1)
                        {
                            Console.BackgroundColor = ConsoleColor.DarkRed;
                            Console.ForegroundColor = ConsoleColor.Yellow;
                            Console.Write($" {prevMsgRepeatCount + 1} ");
                            Console.ResetColor();
                            Console.Write(" ");
                        }

                        // write message delete count
                        if (prevMsgDeleteCount >= 1)
                        {
                            Console.BackgroundColor = ConsoleColor.DarkYellow;
                            Console.ForegroundColor = ConsoleColor.Black;
                            Console.Write($" {prevMsgDeleteCount + 1} ");
                            Console.ResetColor();
                            Console.Write(" ");
                        }

                        firstLine = false;
                    }
                    else
                    {
                        // Continuation lines and leading empty lines.
                        Console.Write(new string(' ', labelIndent));
                    }

                    Console.ForegroundColor = msgProp.msgFg;

                    // to show UTF-8 chars
                    Console.OutputEncoding = Encoding.UTF8;
                    Console.WriteLine(x);
                });

                Console.ResetColor();

                // Counting by cursor movement includes lines the console wrapped, so a later
                // redraw moves back far enough.
                prevMsgRowCount = Console.CursorTop - top;
            }

            /// <summary>
            /// Prints a magenta 'yyyy MMMM d' line between blank lines before the first message and
            /// whenever the local date differs from the last header. lastMsgDt is updated only
            /// here, so it holds the date of the last header.
            /// </summary>
            private void WriteDatePortion(DateTime now)
            {
                if (lastMsgDt == null || lastMsgDt.Value.Date != now.Date)
                {
                    Console.ForegroundColor = ConsoleColor.Magenta;
                    Console.WriteLine(" ");
                    Console.WriteLine(now.ToString("yyyy MMMM d"));
                    Console.WriteLine(" ");
                    Console.ResetColor();

                    lastMsgDt = now;
                }
            }

            /// <summary>
            /// Joins the last digit of the current year, the second-to-last version part
            /// left-padded with zeros to four digits, and the last version part. Example: in a year
            /// ending in 5, a version whose last parts are 12 and 3 gives '500123'.
            /// </summary>
            private string GetVersion()
            {
                var year = DateTime.Now.Year.ToString();
                var heartbeat = year.Last();
                var versionparts = version.Split('.');
                return string.Concat(heartbeat, versionparts[versionparts.Length - 2].PadLeft(4, '0'), versionparts[versionparts.Length - 1]);
            }

            /// <summary>
            /// Writes one time part right-aligned to width 2, white when it changed and dark grey
            /// when not. A dark grey separator follows unless postfix is '\0'.
            /// </summary>
            private void WriteTimePortion<T>(bool diff, T current, char postfix = '\0')
            {
                Console.ForegroundColor = diff ? ConsoleColor.White : ConsoleColor.DarkGray;
                Console.Write($"{current,2}");

                if (postfix != '\0')
                {
                    Console.ForegroundColor = ConsoleColor.DarkGray;
                    Console.Write(postfix);
                }
            }

            /// <summary>
            /// Label text and colors for one message; GetMsgProp replaces the label with its padded
            /// form.
            /// </summary>
            private class MsgProp
            {
                public string label { get; set; }
                public ConsoleColor labelFg { get; set; }
                public ConsoleColor labelBg { get; set; }
                public ConsoleColor msgFg { get; set; }
                public MsgProp()
                {
                    labelFg = ConsoleColor.White;
                    labelBg = ConsoleColor.Black;
                    msgFg = ConsoleColor.White;
                }
                public MsgProp(string label, ConsoleColor labelFg, ConsoleColor labelBg, ConsoleColor msgFg)
                {
                    this.label = label;
                    this.labelFg = labelFg;
                    this.labelBg = labelBg;
                    this.msgFg = msgFg;
                }
            }

            /// <summary>
            /// Picks label and colors by level. Debug splits on the '[dbug]' prefix: tagged
            /// messages get the debug symbol in magenta, untagged ones the success symbol (the None
            /// label) in dark green. Trace and None fall to dark grey. The label then gets a
            /// leading space and is padded to labelWidth, e.g. 'i' becomes ' i '.
            /// </summary>
            private MsgProp GetMsgProp(LogLevel logLevel, string msg)
            {
                MsgProp prop = null;
                var label = LogLevelToLabel(logLevel);

                switch (logLevel)
                {
                    case LogLevel.Debug:
                        if (msg.StartsWith("[dbug]"))
                            prop = new MsgProp(LogLevelToLabel(LogLevel.Debug), ConsoleColor.White,  ConsoleColor.Magenta,    ConsoleColor.Magenta);
                        else
                            prop = new MsgProp(LogLevelToLabel(LogLevel.None),  ConsoleColor.White,  ConsoleColor.DarkGreen,  ConsoleColor.DarkGreen);
                        break;
                    case LogLevel.Information:
                        prop = new MsgProp(label,               ConsoleColor.White,  ConsoleColor.DarkBlue,     ConsoleColor.DarkCyan);
                        break;
                    case LogLevel.Warning:
                        prop = new MsgProp(label,               ConsoleColor.Black,  ConsoleColor.Yellow,       ConsoleColor.Yellow);
                        break;
                    case LogLevel.Error:
                        prop = new MsgProp(label,               ConsoleColor.White,  ConsoleColor.Red,          ConsoleColor.Red);
                        break;
                    case LogLevel.Critical:
                        prop = new MsgProp(label,               ConsoleColor.White,  ConsoleColor.DarkRed,      ConsoleColor.Red);
                        break;
                    default:
                        prop = new MsgProp(label,               ConsoleColor.White,  ConsoleColor.DarkGray,     ConsoleColor.DarkGray);
                        break;
                }

                // align left
                prop.label = (" " + prop.label).PadRight(labelWidth, ' ');

                return prop;
            }

            /// <summary>
            /// LogLevel.None stands for the success label used for untagged Debug messages.
            /// </summary>
            private string LogLevelToLabel(LogLevel logLevel)
            {
                return logLevel switch
                {
                    LogLevel.Debug => isShortLabel ? "β" : "debug",
                    LogLevel.None => isShortLabel ? "√" : "success",
                    LogLevel.Information => isShortLabel ? "i" : "info",
                    LogLevel.Warning => isShortLabel ? "!" : "warning",
                    LogLevel.Error => isShortLabel ? "×" : "failed",
                    LogLevel.Critical => isShortLabel ? "*" : "exception",
                    _ => isShortLabel ? "»" : "details"
                };
            }

            /// <summary>
            /// Filter used by Log. An untagged Debug message passes whatever the minimum level;
            /// everything else must reach minLogLevel.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel, bool isDebug)
            {
                if (logLevel == LogLevel.Debug && !isDebug)
                    return true;

                return logLevel >= minLogLevel;
            }

            /// <summary>
            /// Always true, so the framework hands every message to Log, which does the real
            /// filtering.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel)
            {
                return true;
            }

            /// <summary>
            /// Scopes are not supported; returns null.
            /// </summary>
            public IDisposable BeginScope<TState>(TState state)
            {
                return default!;
            }
        }
    }
}
