using System;

namespace TORDEVAN
{
    /// <summary>Thrown by ConfigWriter when the live file no longer has the hash the edit was based on.</summary>
    public sealed class ConcurrencyException : Exception
    {
        public ConcurrencyException(string path, string expectedHash, string liveHash)
            : base($"'{path}' was changed by someone else (expected {expectedHash ?? "none"}, found {liveHash ?? "none"}). Reload and try again.") { }
    }
}
