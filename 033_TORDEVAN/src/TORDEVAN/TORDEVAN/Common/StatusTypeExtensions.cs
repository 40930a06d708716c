/*
 * Maps status types to logging levels and back; the round trip is lossy because several status
 * types share a level.
 */
using Microsoft.Extensions.Logging;

namespace TORDEVAN;

public static class StatusTypeExtensions
{
    /// <summary>
    /// Several types share a level, e.g. Success and Debug both map to Debug; unlisted types map to
    /// None.
    /// </summary>
    public static LogLevel ToLogLevel(this StatusType type)
    {
        return type switch
        {
            StatusType.Alarm => LogLevel.Warning,
            StatusType.Debug => LogLevel.Debug,
            StatusType.Detailed => LogLevel.Trace,
            StatusType.Exception => LogLevel.Critical,
            StatusType.Failed => LogLevel.Error,
            StatusType.Info => LogLevel.Information,
            StatusType.Migration => LogLevel.Information,
            StatusType.Success => LogLevel.Debug,
            StatusType.Warning => LogLevel.Warning,
            _ => LogLevel.None
        };
    }

    /// <summary>
    /// None and any other unlisted level fall back to Info, so Alarm, Success and Migration never
    /// come back from a level.
    /// </summary>
    public static StatusType ToStatusType(this LogLevel level)
    {
        return level switch
        {
            LogLevel.Critical => StatusType.Exception,
            LogLevel.Debug => StatusType.Debug,
            LogLevel.Error => StatusType.Failed,
            LogLevel.Information => StatusType.Info,
            LogLevel.Trace => StatusType.Detailed,
            LogLevel.Warning => StatusType.Warning,
            _ => StatusType.Info
        };
    }
}
