/*
 * Converts between StatusType and LogLevel in both directions, but the two mappings do not
 * round-trip. Alarm and Warning both become Warning and come back as Warning. Success becomes
 * Debug and comes back as Debug. Migration becomes Information and comes back as Info.
 */
using System;
using Microsoft.Extensions.Logging;

namespace TORDEVAN
{
    /// <summary>
    /// Extension methods for translating between TORDEVAN StatusType and Microsoft ILogger LogLevel
    /// </summary>
    public static class StatusTypeExtensions
    {
        /// <summary>
        /// Translates TORDEVAN StatusType to Microsoft.Extensions.Logging.LogLevel
        /// </summary>
        public static LogLevel ToLogLevel(this StatusType type)
        {
            switch (type)
            {
                case StatusType.Alarm:
                    return LogLevel.Warning;
                case StatusType.Debug:
                    return LogLevel.Debug;
                case StatusType.Detailed:
                    return LogLevel.Trace;
                // Exception is the only status sent to Critical, and the reverse mapping turns
                // Critical back into Exception.
                case StatusType.Exception:
                    return LogLevel.Critical;
                case StatusType.Failed:
                    return LogLevel.Error;
                case StatusType.Info:
                    return LogLevel.Information;
                case StatusType.Migration:
                    return LogLevel.Information;
                case StatusType.Success:
                    return LogLevel.Debug; // Success states mapped to Debug level
                case StatusType.Warning:
                    return LogLevel.Warning;
                default:
                    // Any status not listed above is mapped to None.
                    return LogLevel.None;
            }
        }

        /// <summary>
        /// Translates Microsoft.Extensions.Logging.LogLevel to TORDEVAN StatusType
        /// </summary>
        public static StatusType ToStatusType(this LogLevel level)
        {
            switch (level)
            {
                case LogLevel.Critical:
                    return StatusType.Exception;
                case LogLevel.Debug:
                    return StatusType.Debug;
                case LogLevel.Error:
                    return StatusType.Failed;
                case LogLevel.Information:
                    return StatusType.Info;
                case LogLevel.Trace:
                    return StatusType.Detailed;
                case LogLevel.Warning:
                    return StatusType.Warning;
                // LogLevel.None and any other unlisted value fall back to Info rather than
                // failing.
                default:
                    return StatusType.Info;
            }
        }
    }
}
