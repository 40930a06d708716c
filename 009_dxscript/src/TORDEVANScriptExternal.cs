namespace dxscript
{
    /// <summary>
    /// Console functions for TORDEVANScript
    /// </summary>
    /// <param name="status"></param>
    public class TORDEVANScriptConsole(TORDEVAN.Status? status)
    {
        /// <summary>
        /// With a null status every log call below does nothing.
        /// </summary>
        private TORDEVAN.Status? status = status;

        // Timestamp for timers
        private Dictionary<string, DateTime> timestamps = new();

        /// <summary>
        /// Log error
        /// </summary>
        /// <param name="msg"></param>
        public void error(string msg)
        {
            this.status?.LogError(msg);
        }

        /// <summary>
        /// Log information message
        /// </summary>
        /// <param name="msg"></param>
        public void info(string msg)
        {
            this.status?.LogInformation(msg);
        }

        /// <summary>
        /// Log warning message
        /// </summary>
        /// <param name="msg"></param>
        public void warn(string msg)
        {
            this.status?.LogWarning(msg);
        }

        /// <summary>
        /// Log trace message
        /// </summary>
        /// <param name="msg"></param>
        public void trace(string msg)
        {
            this.status?.LogTrace(msg);
        }

        /// <summary>
        /// Log debug message
        /// </summary>
        /// <param name="msg"></param>
        public void debug(string msg)
        {
            this.status?.LogDebug(msg);
        }

        /// <summary>
        /// Start timer with event id
        /// </summary>
        /// <param name="label"></param>
        public void time(string label)
        {
            // Calling time again with a label already in use restarts that timer.
            this.timestamps[label] = DateTime.Now;
        }

        /// <summary>
        /// Report timing for event
        /// </summary>
        /// <param name="label"></param>
        public void timeLog(string label)
        {
            // An unknown or already ended label logs nothing.
            if (this.timestamps.ContainsKey(label))
            {
                this.status?.LogInformation(
                    $"{label}: {DateTime.Now.Subtract(this.timestamps[label]).TotalMilliseconds}ms");
            }
        }

        /// <summary>
        /// End timing and log end message (with timing)
        /// </summary>
        /// <param name="label"></param>
        public void timeEnd(string label)
        {
            if (this.timestamps.ContainsKey(label))
            {
                this.status?.LogInformation(
                    $"{label}: {DateTime.Now.Subtract(this.timestamps[label]).TotalMilliseconds}ms - timer ended");

                // Remove timestamp
                this.timestamps.Remove(label);
            }
        }
    }
}
