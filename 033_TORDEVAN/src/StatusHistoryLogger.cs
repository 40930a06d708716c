/*
 * Captures log messages into a shared StatusHistory. Every DxStatusHistoryLogger reads the static
 * ActiveHistory on each call, so setting or clearing it switches capture on or off for all
 * loggers; while it is null, messages are dropped. Captured messages keep their formatted text,
 * including any '[dbug]' prefix, with a type from ClassifyType and a UTC timestamp.
 */
using System;
using Microsoft.Extensions.Logging;

namespace TORDEVAN
{
    public class DxStatusHistoryLoggerProvider : ILoggerProvider
    {
        public static StatusHistory ActiveHistory = null;

        private readonly LogLevel minLevel;
        private readonly bool logDebug;

        public DxStatusHistoryLoggerProvider(LogLevel minLevel, bool logDebug)
        {
            this.minLevel = minLevel;
            this.logDebug = logDebug;
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new DxStatusHistoryLogger(minLevel, logDebug);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Untagged Debug messages count as successes; None and any unlisted level fall back to
        /// Info.
        /// </summary>
        public static StatusType ClassifyType(LogLevel level, bool isDebug) => level switch
        {
            LogLevel.Debug => isDebug ? StatusType.Debug : StatusType.Success,
            LogLevel.Information => StatusType.Info,
            LogLevel.Warning => StatusType.Warning,
            LogLevel.Error => StatusType.Failed,
            LogLevel.Critical => StatusType.Exception,
            LogLevel.Trace => StatusType.Detailed,
            _ => StatusType.Info
        };

        /// <summary>
        /// Untagged Debug always passes. Tagged Debug passes only with logDebug, whatever the
        /// minimum. Other levels must reach minLevel, even when tagged. Example: with minimum
        /// Warning and logDebug off, '[dbug] x' at Debug is dropped while 'x' at Debug is kept.
        /// </summary>
        public static bool ShouldCapture(LogLevel level, bool isDebug, LogLevel minLevel, bool logDebug)
        {
            if (level == LogLevel.Debug && !isDebug)
                return true;
            if (level == LogLevel.Debug && isDebug) return logDebug;
            return level >= minLevel;
        }

        public class DxStatusHistoryLogger : ILogger
        {
            private readonly LogLevel minLevel;
            private readonly bool logDebug;

            public DxStatusHistoryLogger(LogLevel minLevel, bool logDebug)
            {
                this.minLevel = minLevel;
                this.logDebug = logDebug;
            }

            public IDisposable BeginScope<TState>(TState state) => null;

            /// <summary>
            /// Always true; Log does the filtering through ShouldCapture.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                var activeHistory = DxStatusHistoryLoggerProvider.ActiveHistory;
                if (activeHistory == null || formatter == null)
                    return;

                var line = formatter(state, exception);

                if (string.IsNullOrEmpty(line))
                    return;

                bool isDebug = line.StartsWith("[dbug]");

                if (!ShouldCapture(logLevel, isDebug, minLevel, logDebug))
                    return;

                activeHistory.Append(new StatusMessage
                {
                    Type = ClassifyType(logLevel, isDebug),
                    Message = line,
                    Timestamp = DateTimeOffset.UtcNow
                });
            }
        }
    }
}
