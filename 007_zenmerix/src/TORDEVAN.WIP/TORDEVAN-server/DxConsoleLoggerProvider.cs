using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Extensions.Logging;

namespace TORDEVAN
{
    /// <summary>
    /// Holds no resources. Every logger it creates shares the static console state below.
    /// </summary>
    public class DxConsoleLoggerProvider : ILoggerProvider
    {
        private readonly LogLevel _minLevel;
        private readonly bool _logDebug;

        /// <summary>
        /// Creates an instance of <see cref="DxConsoleLoggerProvider"/>.
        /// The <paramref name="minLevel"/> is the minimum logging level to use.
        /// Determines whether debug messages should use special formatting and color or be ignored.
        /// </summary>
        /// <param name="minLevel"></param>
        /// <param name="logDebug"></param>
        public DxConsoleLoggerProvider(LogLevel minLevel, bool logDebug)
        {
            _minLevel = minLevel;
            _logDebug = logDebug;
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose() { }

        /// <summary>
        /// Creates a <see cref="DxConsoleLogger"/> instance.
        /// </summary>
        /// <param name="categoryName">The category name for the logger.</param>
        /// <returns>A <see cref="DxConsoleLogger"/> instance for the specified category.</returns>
        public ILogger CreateLogger(string categoryName) => new DxConsoleLogger(_minLevel, _logDebug, categoryName); 
        
        /// <summary>
        /// Represents a console logger that writes logs to a console window.
        /// </summary>
        public class DxConsoleLogger : ILogger
        {
            /// <summary>
            /// These statics are shared by all logger instances, so the gutter, the date header and
            /// line coalescing span the whole console, not one category.
            /// </summary>
            private static DateTime? headerDate = null;
            private static int h = -1;
            private static int m = -1;
            private static int s = -1;
            private static int l = -1;
            private static bool shortLogLevelLabel = true;
            /// <summary>
            /// Short labels pad to 3 characters (" i "), long ones to 11.
            /// </summary>
            private static int logLevelWidth = shortLogLevelLabel ? 3 : 11;
            private static int logIndent = shortLogLevelLabel ? 16 : 1;

            private readonly LogLevel _logLevel;
            private readonly bool _logDebug;
            private readonly string _name;
            private readonly string _version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            private static readonly object _lock = new object();
            private static List<string> previousLines = new List<string>();
            private static int lineCount = 0;
            private static int messageCount = 0;
            private static int repeatCount = 0;
            private static char messageType = '\0';
            /// <summary>
            /// The console probe runs once per process and its result is cached for every logger.
            /// </summary>
            private static bool? s_consoleCheck = null;

            /// <summary>
            /// Creates an instance of <see cref="DxConsoleLogger"/>.
            /// The <paramref name="minLevel"/> is the minimum logging level to use.
            /// Determines whether debug messages should use special formatting and color or be ignored.
            /// </summary>
            /// <param name="minLevel">The minimum logging level to use.</param>
            /// <param name="logDebug">Determines whether debug messages should use special formatting and color or be ignored.</param>
            public DxConsoleLogger(LogLevel minLevel, bool logDebug, string categoryName)
            {
                _logLevel = minLevel;
                _logDebug = logDebug;
                _name = categoryName;
            }

            /// <summary>
            /// Determines whether the current output stream is the console.
            /// </summary>
            /// <returns>True if stdout is the console; otherwise, false.</returns>
            private static bool IsConsole()
            {
                if (s_consoleCheck.HasValue)
                    return s_consoleCheck.Value;

                bool result = false;
                try
                {
                    // Any exception while reading the cursor or window width also counts as "not a
                    // console".
                    if (!Console.IsOutputRedirected)
                    {
                        // If we can read the cursor and window position, we must be in a real console
                        int _ = Console.CursorTop;
                        int __ = Console.WindowWidth;
                        result = true;
                    }
                }
                catch
                {
                    result = false;
                }

                s_consoleCheck = result;
                return result;
            }

            /// <summary>
            /// Writes a single log line to stdout/stderr. Used when stdout is not a console
            /// (containers, systemd, ...), where the console-only cosmetics -- cursor
            /// positioning, BG/FG color -- would render as noise in the log pipeline.
            /// </summary>
            private void WritePlainLine(LogLevel logLevel, EventId eventId, bool isDebug, string message)
            {
                // The "[dbug]" marker is stripped here too, so plain output never shows it.
                if (isDebug && message.StartsWith("[dbug]"))
                    message = message.Substring("[dbug]".Length).TrimStart();

                string lvl = logLevel switch
                {
                    LogLevel.Critical    => "EXCEPTION",
                    LogLevel.Error       => "FAILED",
                    LogLevel.Warning     => "WARNING",
                    LogLevel.Information => "INFO",
                    LogLevel.Debug       => isDebug ? "DEBUG" : "OK",
                    _                    => "TRACE"
                };

                // Example: "[INFO]" padded to 12 gives "[INFO]      ". Continuation lines are
                // indented by the full prefix length so they line up under the message.
                var prefix = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {("[" + lvl + "]").PadRight(12)} ";
                var lines = new List<string>();
                if (logLevel == LogLevel.Critical)
                    lines.Add($"{_name}[{eventId.Id}]");
                lines.AddRange(message.Split('\n'));

                // Error and Critical go to stderr; everything else goes to stdout.
                var stream = logLevel >= LogLevel.Error ? Console.Error : Console.Out;
                try
                {
                    for (int i = 0; i < lines.Count; i++)
                        stream.WriteLine((i == 0 ? prefix : new string(' ', prefix.Length)) + lines[i]);
                }
                catch { /* never let logging take the process down */ }
            }

            /// <summary>
            /// Write log message to console
            /// </summary>
            /// <typeparam name="TState"></typeparam>
            /// <param name="logLevel"></param>
            /// <param name="eventId"></param>
            /// <param name="state"></param>
            /// <param name="exception"></param>
            /// <param name="formatter"></param>
            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                var message = formatter(state, exception);
                // The "[dbug]" prefix, not the LogLevel, marks a debug message.
                bool isDebug = message.StartsWith("[dbug]");
                // Debug-marked messages are dropped unless _logDebug is set. Everything else is
                // filtered by IsEnabled.
                if ((isDebug && !_logDebug) || !IsEnabled(logLevel, isDebug && _logDebug))
                    return;

                // Containers, systemd, pipes, files: plain lines, no console cosmetics.
                if (!IsConsole())
                {
                    WritePlainLine(logLevel, eventId, isDebug, message);
                    return;
                }

                // The lock serialises cursor moves and the shared counters; interleaved writers
                // would redraw over each other's rows.
                lock (_lock)
                {
                    // This must run before the "[dbug]" prefix is stripped, because GetConfig
                    // picks its colours from that prefix.
                    var cfg = GetConfig(logLevel, message);

                    if (isDebug)
                        message = message.Substring("[dbug]".Length).TrimStart();
                    var current = new List<string>();
                    // Critical errors lead with the category name and event id.
                    if (logLevel == LogLevel.Critical)
                        current.Add($"{_name}[{eventId.Id}]");
                    current.AddRange(message.Split('\n'));

                    // line coalescing
                    var s1 = string.Join("\n", previousLines);
                    var s2 = string.Join("\n", current);
                    // A message equal to the previous one is redrawn over it rather than appended.
                    if (s1 == s2)
                    {
                        // same as last message
                        Console.SetCursorPosition(0, Console.CursorTop - lineCount);
                        // A leading '\b' followed by a type character marks a typed message; the
                        // two characters are removed before printing.
                        if (current[0].Length > 2 && current[0][0] == '\b')
                        {
                            // '\b' + type char prefix: count consecutive messages of the same type
                            if (messageType == current[0][1]) messageCount++;
                            messageType = current[0][1];
                            current[0] = current[0].Substring(2);
                        }
                        else
                        {
                            // a plain repeated line, add 1
                            repeatCount++;
                            messageCount = 0;
                            messageType = '\0';
                        }
                    }
                    else
                    {
                        // different message
                        if (current[0].Length > 2 && current[0][0] == '\b')
                        {
                            // A new message with the same type character as the last one erases
                            // the previous output and replaces it in place, counting the run in
                            // messageCount.
                            if (messageType == current[0][1])
                            {
                                PreviousClear();
                                messageCount++;
                            }
                            messageType = current[0][1];
                            current[0] = current[0].Substring(2);
                        }
                        else
                        {
                            messageCount = 0;
                            messageType = '\0';
                        }
                        // Any different text restarts the repeat count.
                        repeatCount = 0;
                    }
                    // This stores the text as printed, with any '\b' prefix already removed.
                    previousLines.Clear();
                    previousLines.AddRange(current);

                    OutputLines(cfg, current);
                }
            }

            /// <summary>
            /// Write one formatted (possibly multi-line) message to the console: a
            /// timestamp gutter on the first line, an indented gutter on continuations.
            /// </summary>
            /// <param name="cfg"></param>
            /// <param name="current"></param>
            private void OutputLines(LogLabel cfg, List<string> current)
            {
                var dt = DateTime.Now;
                WriteHeader(dt);
                bool printGutter = true;
                int rowTop = Console.CursorTop;
                current.ForEach(str =>
                {
                    // Only the first non-empty line gets the time gutter. Earlier empty lines and
                    // all later lines get the logIndent indent.
                    if (printGutter && !String.IsNullOrEmpty(str))
                    {
                        // Each cell is bright only when it changed since the previous message.
                        // Example: a second message within the same minute shows the hour and
                        // minute dimmed.
                        Write(h != dt.Hour, $"{dt.Hour,2}", ':');
                        Write(m != dt.Minute, $"{dt.Minute:D2}", ':');
                        // The millisecond cell appears only when _logDebug is set.
                        Write(s != dt.Second, $"{dt.Second:D2}", _logDebug ? ':' : '\0');
                        h = dt.Hour; m = dt.Minute; s = dt.Second;
                        if (_logDebug)
                        {
                            Write(l != dt.Millisecond, $"{dt.Millisecond:D3}", '\0');
                            l = dt.Millisecond;
                        }
                        Console.BackgroundColor = ConsoleColor.Black;
                        Console.ForegroundColor = ConsoleColor.White;
                        Console.Write('|');
                        Console.Write(GetVersionString().PadLeft(5, '0'));
                        Console.ResetColor();
                        Console.BackgroundColor = cfg.Background();
                        Console.ForegroundColor = cfg.Foreground();
                        Console.Write(cfg.Text());
                        Console.ResetColor();
                        Console.Write(" ");
                        // Badges show the total count. Example: repeatCount 2 prints " 3 ".
                        if (repeatCount >= 1)
                        {
                            Console.BackgroundColor = ConsoleColor.DarkRed;
                            Console.ForegroundColor = ConsoleColor.Yellow;
                            Console.Write($" {repeatCount + 1} ");
                            Console.ResetColor();
                            Console.Write(" ");
                        }
                        if (messageCount >= 1)
                        {
                            Console.BackgroundColor = ConsoleColor.DarkYellow;
                            Console.ForegroundColor = ConsoleColor.Black;
                            Console.Write($" {messageCount + 1} ");
                            Console.ResetColor();
                            Console.Write(" ");
                        }
                        printGutter = false;
                    }
                    else
                    {
                        Console.Write(new string(' ', logIndent));
                    }
                    Console.ForegroundColor = cfg.Accent();
                    // The UTF-8 label glyphs mojibake on a non-UTF-8 console code page.
                    Console.OutputEncoding = System.Text.Encoding.UTF8;
                    Console.WriteLine((String)str);
                });
                Console.ResetColor();
                // The number of rows just printed, used by the next repeat or erase to move back
                // up.
                lineCount = Console.CursorTop - rowTop;
            }

            /// <summary>
            /// Clears the last <see cref="lineCount"/> lines of the console buffer.
            /// </summary>
            private static void PreviousClear()
            {
                Console.SetCursorPosition(0, Console.CursorTop - lineCount);
                int currentLine = Console.CursorTop;
                // Blanks five window widths' worth of characters from the start of the previous
                // output, then returns the cursor there.
                Console.WriteLine(new string(' ', Console.WindowWidth * 5));
                Console.SetCursorPosition(0, currentLine);
            }

            /// <summary>
            /// Writes a date-change separator whenever the date turns over.
            /// </summary>
            /// <param name="dt"></param>
            private void WriteHeader(DateTime dt)
            {
                // The header is printed before the first message and then once per calendar-day
                // change, shared across all loggers.
                if (headerDate == null || headerDate.Value.Date != dt.Date)
                {
                    Console.ForegroundColor = ConsoleColor.Magenta;
                    Console.WriteLine(" ");
                    Console.WriteLine(dt.ToString("yyyy MMMM d"));
                    Console.WriteLine(" ");
                    Console.ResetColor();
                    headerDate = dt;
                }
            }

            /// <summary>
            /// Builds the version string shown in the gutter: the year's last digit
            /// (the "." separator is dropped), followed by the version's build digits.
            /// </summary>
            private string GetVersionString()
            {
                // Get the current year's last digit
                string currentYear = DateTime.Now.Year.ToString();
                char yearLastDigit = currentYear[currentYear.Length - 1];

                // Combine the year's last digit with the build digits
                string[] versionParts = _version.Split('.');
                string version = yearLastDigit + versionParts[versionParts.Length - 2].PadLeft(4, '0') + versionParts[versionParts.Length - 1];
                return version;
            }

            /// <summary>
            /// Writes one gutter cell's value — normal shade when <paramref name="changed"/>
            /// (the cell differs from the previous line), dim otherwise — followed by the
            /// optional <paramref name="separator"/>, always in the dim shade.
            /// </summary>
            private void Write<T>(bool changed, T value, char separator = '\0')
            {
                Console.ForegroundColor = changed ? ConsoleColor.Gray : ConsoleColor.DarkGray;
                // Values are right-aligned to at least 2 characters. The 3-digit millisecond value
                // prints unchanged.
                Console.Write(string.Format("{0,2}", value));
                if (separator != '\0')
                {
                    Console.ForegroundColor = ConsoleColor.DarkGray;
                    Console.Write(separator);
                }
            }

            /// <summary>
            /// Gets the colors and label for a <paramref name="logLevel"/>, the label padded
            /// to the fixed gutter width.
            /// </summary>
            /// <returns></returns>
            private LogLabel GetConfig(LogLevel logLevel, string message)
            {
                // The label gets a leading space and is padded to logLevelWidth. Example: "i"
                // becomes " i " with short labels.
                LogLabel cfg;
                string lvl = LevelLabel(logLevel);
                switch (logLevel)
                {
                    case LogLevel.Debug:
                        // A Debug-level message without "[dbug]" is shown as a success line in
                        // green.
                        if (message.StartsWith("[dbug]"))
                            cfg = new LogLabel(LevelLabel(LogLevel.Debug), ConsoleColor.White, ConsoleColor.Magenta, ConsoleColor.Magenta);
                        else
                            cfg = new LogLabel(LevelLabel(LogLevel.None), ConsoleColor.White, ConsoleColor.DarkGreen, ConsoleColor.DarkGreen);
                        break;
                    case LogLevel.Information:
                        cfg = new LogLabel(lvl, ConsoleColor.White, ConsoleColor.DarkBlue, ConsoleColor.DarkCyan);
                        break;
                    case LogLevel.Warning:
                        cfg = new LogLabel(lvl, ConsoleColor.Black, ConsoleColor.Yellow, ConsoleColor.Yellow);
                        break;
                    case LogLevel.Error:
                        cfg = new LogLabel(lvl, ConsoleColor.White, ConsoleColor.Red, ConsoleColor.Red);
                        break;
                    case LogLevel.Critical:
                        cfg = new LogLabel(lvl, ConsoleColor.White, ConsoleColor.DarkRed, ConsoleColor.Red);
                        break;
                    case LogLevel.Trace:
                    default:
                        cfg = new LogLabel(lvl, ConsoleColor.White, ConsoleColor.DarkGray, ConsoleColor.DarkGray);
                        break;
                }

                // Pad the label to the fixed gutter width for alignment.
                cfg.Text((" " + cfg.Text()).PadRight(logLevelWidth, ' '));

                return cfg;
            }

            private string LevelLabel(LogLevel logLevel)
            {
                return logLevel switch
                {
                    LogLevel.Debug => shortLogLevelLabel ? "β" : "debug",
                    LogLevel.None => shortLogLevelLabel ? "√" : "success",
                    LogLevel.Information => shortLogLevelLabel ? "i" : "info",
                    LogLevel.Warning => shortLogLevelLabel ? "!" : "warning",
                    LogLevel.Error => shortLogLevelLabel ? "×" : "failed",
                    LogLevel.Critical => shortLogLevelLabel ? "*" : "exception",
                    LogLevel.Trace => shortLogLevelLabel ? "»" : "details",
                    _ => shortLogLevelLabel ? "»" : "details"
                };
            }

            /// <summary>
            /// Checks whether a <paramref name="logLevel"/> should be logged.
            /// </summary>
            /// <param name="logLevel"></param>
            /// <param name="isDebug"></param>
            public bool IsEnabled(LogLevel logLevel, bool isDebug)
            {
                // A Debug-level message without the debug flag bypasses the minimum level.
                if (logLevel == LogLevel.Debug && !isDebug)
                {
                    // Debug-level messages without the debug flag are always shown
                    return true;
                }

                // Everything else must reach the configured minimum level.
                return logLevel >= _logLevel;
            }

            /// <summary>
            /// IsEnabled
            /// </summary>
            /// <param name="logLevel"></param>
            public bool IsEnabled(LogLevel logLevel) => true;

            /// <summary>
            /// BeginScope
            /// </summary>
            /// <typeparam name="TState"></typeparam>
            /// <param name="state"></param>
            public IDisposable BeginScope<TState>(TState state) => null;

            private class LogLabel
            {
                public LogLabel()
                { Foreground(ConsoleColor.White); Background(ConsoleColor.Black); Accent(ConsoleColor.White); }

                public LogLabel(string text, ConsoleColor foreground, ConsoleColor background, ConsoleColor accent)
                {
                    Text(text);
                    Foreground(foreground);
                    Background(background);
                    Accent(accent);
                }

                private string text;
                public string Text() => text;
                public void Text(string value) => text = value;

                private ConsoleColor foreground;
                public ConsoleColor Foreground() => foreground;
                public void Foreground(ConsoleColor value) => foreground = value;

                private ConsoleColor background;
                public ConsoleColor Background() => background;
                public void Background(ConsoleColor value) => background = value;

                private ConsoleColor accent;
                public ConsoleColor Accent() => accent;
                public void Accent(ConsoleColor value) => accent = value;
            }
        }
    }
}
