/*
 * Keeps status messages in a bounded history guarded by one lock: Append adds them in order and
 * drops the oldest past the cap, Snapshot copies the list for readers, and Version rises on each
 * stored message and each Clear so pollers can detect changes.
 */
using System;
using System.Collections.Generic;

namespace TORDEVAN
{
    public class StatusMessage
    {
        public StatusType Type { get; set; }
        public string? Message { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public string? Session { get; set; }
        public string? PreformattedLine { get; set; }
        /// <summary>
        /// Example: a Type whose underlying value is 3, with Message "ok", gives "3|ok".
        /// </summary>
        public string TagValue => $"{(int)Type}|{Message}";
    }

    // Thread-safe capped history with a monotonic version for change detection.
    public class StatusHistory
    {
        private readonly int cap;
        private readonly LinkedList<StatusMessage> items = new();
        private readonly object gate = new();
        private long version;

        public StatusHistory(int cap = 1000)
        {
            // Zero or negative caps fall back to 1000.
            this.cap = cap > 0 ? cap : 1000;
        }

        public void Append(IEnumerable<StatusMessage> msgs)
        {
            if (msgs == null) return;
            lock (gate)
            {
                foreach (var m in msgs)
                {
                    if (m == null) continue;
                    items.AddLast(m);
                    // Counts each stored message, even one the cap trims right after; null entries
                    // are skipped and not counted.
                    version++;
                }
                while (items.Count > cap) items.RemoveFirst();
            }
        }

        public void Append(StatusMessage msg)
        {
            Append(new[] { msg });
        }

        public List<StatusMessage> Snapshot()
        {
            lock (gate)
            {
                return new List<StatusMessage>(items);
            }
        }

        public long Version
        {
            get { lock (gate) { return version; } }
        }

        public void Clear()
        {
            lock (gate)
            {
                items.Clear();
                version++;
            }
        }
    }
}
