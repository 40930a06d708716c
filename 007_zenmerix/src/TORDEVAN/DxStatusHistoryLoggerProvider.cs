using System;
using Microsoft.Extensions.Logging;

namespace TORDEVAN
{
    /// <summary>
    /// ILogger provider that mirrors each logged message into the active StatusHistory store.
    /// </summary>
    public class DxStatusHistoryLoggerProvider : ILoggerProvider
    {
        /// <summary>
        /// The currently active StatusHistory instance. Null when no log session is in progress;
        /// logger captures are silently dropped in that case.
        /// </summary>
        public static StatusHistory? ActiveHistory;

        private readonly LogLevel _minLevel;
        private readonly bool _logDebug;

        /// <summary>
        /// Constructs a status-history logger provider.
        /// </summary>
        /// <param name="minLevel">Minimum log level to capture.</param>
        /// <param name="logDebug">Whether debug-tagged messages should be captured as debug class, or suppressed entirely.</param>
        public DxStatusHistoryLoggerProvider(LogLevel minLevel, bool logDebug)
        {
            _minLevel = minLevel;
            _logDebug = logDebug;
        }

        /// <summary>
        /// Creates a new logger for the given category. Category is not recorded in the store.
        /// </summary>
        /// <param name="categoryName">Logger category name (typically the containing class).</param>
        /// <returns>A new <see cref="DxStatusHistoryLogger"/> instance.</returns>
        public ILogger CreateLogger(string categoryName)
        {
            // The category is dropped; every logger shares the same gate settings and the single
            // static ActiveHistory.
            return new DxStatusHistoryLogger(_minLevel, _logDebug);
        }

        /// <summary>
        /// Disposes the provider. No resources to release.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Maps an ILogger.LogLevel to a StatusType. Debug messages carrying the [dbug] prefix map to
        /// Debug, other Debug messages map to Success.
        /// </summary>
        /// <param name="level">ILogger log level.</param>
        /// <param name="isDebug">True when the message carries the [dbug] prefix.</param>
        /// <returns>Mapped StatusType.</returns>
        public static StatusType ClassifyType(LogLevel level, bool isDebug)
        {
            // Untagged Debug is reported as Success, so Debug also serves as the success channel;
            // None and any other value fall back to Info.
            return level switch
            {
                LogLevel.Debug       => isDebug ? StatusType.Debug : StatusType.Success,
                LogLevel.Information => StatusType.Info,
                LogLevel.Warning     => StatusType.Warning,
                LogLevel.Error       => StatusType.Failed,
                LogLevel.Critical    => StatusType.Exception,
                LogLevel.Trace       => StatusType.Detailed,
                _                    => StatusType.Info
            };
        }

        /// <summary>
        /// Decides whether a given log level + debug flag should be mirrored into the structured store,
        /// honoring both the provider's minimum level threshold and the <c>logDebug</c> suppression toggle.
        /// </summary>
        /// <param name="level">ILogger log level.</param>
        /// <param name="isDebug">True when the message already carries the [dbug] prefix.</param>
        /// <param name="minLevel">Provider minimum log level.</param>
        /// <param name="logDebug">Whether debug-prefixed messages are captured (true) or suppressed (false).</param>
        /// <returns>True if the message should be mirrored, false if it should be skipped.</returns>
        public static bool ShouldCapture(LogLevel level, bool isDebug, LogLevel minLevel, bool logDebug)
        {
            // Debug is decided before the threshold: untagged Debug always passes, and [dbug]
            // passes only when logDebug is set, whatever minLevel is. For example, with minLevel
            // Information and logDebug false, Debug "saved" passes, Debug "[dbug] x" is skipped
            // and Trace is skipped.
            if (level == LogLevel.Debug)
                return !isDebug || logDebug;
            return level >= minLevel;
        }

        /// <summary>
        /// Individual logger instance. Writes to the shared <see cref="ActiveHistory"/> if set,
        /// otherwise drops silently. No scope support.
        /// </summary>
        public class DxStatusHistoryLogger : ILogger
        {
            private readonly LogLevel _minLevel;
            private readonly bool _logDebug;

            /// <summary>
            /// Constructs a logger instance with a minimum level threshold and debug-suppression flag.
            /// </summary>
            /// <param name="minLevel">Minimum log level to capture.</param>
            /// <param name="logDebug">Whether debug-tagged messages are captured (true) or suppressed (false).</param>
            public DxStatusHistoryLogger(LogLevel minLevel, bool logDebug)
            {
                _minLevel = minLevel;
                _logDebug = logDebug;
            }

            /// <summary>
            /// Begins a logical scope. Not supported &mdash; returns null.
            /// </summary>
            /// <param name="state">Scope state (ignored).</param>
            /// <returns>Always null.</returns>
            public IDisposable? BeginScope<TState>(TState state)
            {
                return null;
            }

            /// <summary>
            /// Always returns true; the actual gate is applied in <see cref="Log{TState}"/> after formatting
            /// because debug-prefix suppression requires inspecting the rendered message text.
            /// </summary>
            /// <param name="logLevel">Log level being checked.</param>
            /// <returns>Always true.</returns>
            public bool IsEnabled(LogLevel logLevel)
            {
                return true;
            }

            /// <summary>
            /// Mirrors the log event into the active StatusHistory as a structured entry.
            /// Preserves the formatted message verbatim.
            /// </summary>
            public void Log<TState>(
                LogLevel logLevel,
                EventId eventId,
                TState state,
                Exception? exception,
                Func<TState, Exception?, string> formatter)
            {
                // The static field is read once, so setting it to null elsewhere between the check
                // and Append cannot affect this call.
                var history = ActiveHistory;
                if (history == null)
                    return;

                // A null formatter or an empty rendered message drops the event; the exception is
                // only seen through what the formatter renders.
                var message = formatter?.Invoke(state, exception);
                if (string.IsNullOrEmpty(message))
                    return;

                // The tag must be the very first characters of the rendered text; "[DBUG]" or a
                // leading space does not count as debug.
                var isDebug = message.StartsWith("[dbug]");
                if (!ShouldCapture(logLevel, isDebug, _minLevel, _logDebug))
                    return;

                // The timestamp is taken when the entry is captured, not from the event itself.
                history.Append(new StatusMessage
                {
                    Type      = ClassifyType(logLevel, isDebug),
                    Message   = message,
                    Timestamp = DateTimeOffset.UtcNow
                });
            }
        }
    }
}
