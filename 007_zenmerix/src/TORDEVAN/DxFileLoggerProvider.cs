using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;

namespace TORDEVAN
{
    /// <summary>
    /// Custom file logger provider for TORDEVAN Agent
    /// Creates log files with pattern: {prefix}-{yyyyMMdd}.log
    /// </summary>
    public partial class DxFileLoggerProvider : ILoggerProvider
    {
        private readonly LogLevel _minLevel;
        private readonly string _logFolder;
        private readonly string _prefix;

        /// <summary>
        /// Initializes a new file logger provider
        /// </summary>
        /// <param name="minLevel">Minimum log level to write to file</param>
        /// <param name="folder">Folder where log files will be created</param>
        /// <param name="prefix">Log file prefix (e.g., "tordevan" creates tordevan-20251031.log)</param>
        public DxFileLoggerProvider(LogLevel minLevel, string folder, string prefix)
        {
            _minLevel = minLevel;
            _logFolder = folder;
            _prefix = prefix;
        }

        /// <summary>
        /// Creates a new file logger instance for the specified category
        /// </summary>
        /// <param name="categoryName">Category name (typically class name)</param>
        /// <returns>File logger instance</returns>
        public ILogger CreateLogger(string categoryName)
        {
            // Every category gets its own instance, but all of them write to the same daily file
            // because folder and prefix are shared.
            return new DxFileLogger(_minLevel, categoryName, _logFolder, _prefix);
        }

        /// <summary>
        /// Disposes the logger provider (no unmanaged resources to release)
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Individual file logger instance
        /// </summary>
        public partial class DxFileLogger : ILogger
        {
            private static readonly object Locker = new();
            private readonly string _category;
            private readonly LogLevel _minLevel;
            private readonly string _logFolder;
            private readonly string _prefix;

            /// <summary>
            /// Initializes a new file logger instance
            /// </summary>
            /// <param name="minLevel">Minimum log level to write</param>
            /// <param name="categoryName">Logger category name</param>
            /// <param name="folder">Folder where log files will be created</param>
            /// <param name="prefix">Log file prefix</param>
            public DxFileLogger(LogLevel minLevel, string categoryName, string folder, string prefix)
            {
                _minLevel = minLevel;
                _category = categoryName;
                _logFolder = folder;
                _prefix = prefix;
            }

            /// <summary>
            /// Writes a log message to the daily log file
            /// </summary>
            private void Log(LogLevel logLevel, EventId eventId, List<string> headline)
            {
                // One timestamp drives both the file name and the header, so an entry never lands
                // in a file whose date differs from its own header.
                var timestamp = DateTime.UtcNow;
                // The date in the name is UTC, so a new file starts at UTC midnight, not local
                // midnight; prefix "app" gives app-yyyyMMdd.log.
                var logFileName = $"{_prefix}-{timestamp:yyyyMMdd}.log";
                var logFilePath = Path.Combine(_logFolder, logFileName);

                // Called on every write so a missing or deleted folder is recreated before
                // appending; it does nothing when the folder already exists.
                Directory.CreateDirectory(_logFolder);

                List<string> header =
                [
                    $"UTC {timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level(logLevel)} [{eventId.Id}, {eventId.Name}]"
                ];

                // Each AppendAllLines opens and closes the file and adds a line break after every
                // line, so one entry takes three separate appends.
                File.AppendAllLines(logFilePath, header);
                File.AppendAllLines(logFilePath, headline);

                // The dashed rule and the empty string leave a separator line followed by a blank
                // line after every entry.
                List<string> footer =
                [
                    "--------- --------- --------- --------- --------- --------- --------- ",
                    ""
                ];

                File.AppendAllLines(logFilePath, footer);
            }

            /// <summary>
            /// Converts LogLevel to TORDEVAN-specific log level names
            /// </summary>
            private string Level(LogLevel level)
                => level switch
                {
                    LogLevel.Debug => "debug",
                    LogLevel.None => "success",
                    LogLevel.Information => "info",
                    LogLevel.Warning => "warning",
                    LogLevel.Error => "failed",
                    LogLevel.Critical => "exception",
                    LogLevel.Trace => "details",
                    _ => "details"
                };

            /// <summary>
            /// Checks if the specified log level is enabled
            /// </summary>
            public bool IsEnabled(LogLevel logLevel)
            {
                // Levels run from Trace (0) to Critical (5), with None (6) above them; for
                // example, a minimum of Warning passes Warning, Error and Critical.
                return logLevel >= _minLevel;
            }

            /// <summary>
            /// Begins a logical operation scope (not supported by file logger)
            /// </summary>
            public IDisposable? BeginScope<TState>(TState state)
            {
                // Scopes are not tracked; the interface allows null, and a using block over it
                // does nothing on dispose.
                return null;
            }
        }
    }
}
