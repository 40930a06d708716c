/*
 * Appends log messages to one text file per UTC day, named '<prefix>-yyyyMMdd.log' in the
 * configured folder. DxFileLoggerProvider gives each category a DxFileLogger with the same minimum
 * level, folder and prefix. Log filters by level, strips a leading '[dbug]' and trims trailing
 * whitespace from each line. It then writes a header, the lines and a separator under one lock
 * shared by all instances. I/O errors are not caught here and reach the caller of Log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace TORDEVAN
{
    public class DxFileLoggerProvider : ILoggerProvider
    {
        private readonly LogLevel minLogLevel;
        private readonly string logFolder;
        private readonly string logFilePrefix;

        public DxFileLoggerProvider(LogLevel minLevel, string folder, string prefix)
        {
            minLogLevel = minLevel;
            logFolder = folder;
            logFilePrefix = prefix;
        }

        public void Dispose()
        {
        }

        public ILogger CreateLogger(string categoryName)
        {
            return new DxFileLogger(minLogLevel, categoryName, logFolder, logFilePrefix);
        }

        public class DxFileLogger : ILogger
        {
            /// <summary>
            /// Shared by all file loggers so one message's three appends are not interleaved with
            /// another message's within this process.
            /// </summary>
            private static readonly object log_lock = new object();

            private readonly string categoryName;
            private readonly LogLevel minLogLevel;
            private readonly string logFolder;
            private readonly string logFilePrefix;

            public DxFileLogger(LogLevel minLevel, string categoryName, string folder, string prefix)
            {
                minLogLevel = minLevel;
                this.categoryName = categoryName;
                logFolder = folder;
                logFilePrefix = prefix;
            }

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                if (!IsEnabled(logLevel))
                    return;

                lock (log_lock)
                {
                    var logmsg = formatter(state, exception);
                    if (logmsg.StartsWith("[dbug]"))
                        logmsg = logmsg.Substring("[dbug]".Length).TrimStart();

                    // Splitting on '\n' and trimming line ends also removes the '\r' of CRLF text.
                    var msg = logmsg.Split('\n').Select(x => x.TrimEnd()).ToList();
                    WriteMessage(logLevel, eventId, msg);
                }
            }

            private void WriteMessage(LogLevel logLevel, EventId eventId, List<string> msg)
            {
                var utcnow = DateTime.UtcNow;
                // The file name uses the UTC date at write time, so a new file starts at UTC
                // midnight.
                var logFile = Path.Combine(logFolder, string.Format("{0}-{1:yyyyMMdd}.log", logFilePrefix, utcnow));

                // make sure folder exists
                Directory.CreateDirectory(logFolder);

                // write per day log
                File.AppendAllLines(logFile, new List<string>()
                {
                    $"UTC {utcnow:yyyy-MM-dd HH:mm:ss.fff} {LogLevelToLabel(logLevel)} [{eventId.Id}, {eventId.Name}]"
                });

                // continue detailed log
                File.AppendAllLines(logFile, msg);
                // A dashed line and a blank line separate entries.
                File.AppendAllLines(logFile, new List<string>()
                {
                    "--------- --------- --------- --------- --------- --------- --------- ",
                    ""
                });
            }

            private string LogLevelToLabel(LogLevel logLevel)
            {
                return logLevel switch
                {
                    LogLevel.Debug => "debug",
                    LogLevel.None => "success",
                    LogLevel.Information => "info",
                    LogLevel.Warning => "warning",
                    LogLevel.Error => "failed",
                    LogLevel.Critical => "exception",
                    _ => "details"
                };
            }

            /// <summary>
            /// Level filtering only, so untagged Debug messages must also reach the minimum here.
            /// </summary>
            public bool IsEnabled(LogLevel logLevel)
            {
                return logLevel >= minLogLevel;
            }

            /// <summary>
            /// Scopes are not supported.
            /// </summary>
            public IDisposable BeginScope<TState>(TState state)
            {
                return null;
            }
        }
    }
}
