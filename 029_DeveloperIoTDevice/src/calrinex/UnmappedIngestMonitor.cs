using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace calrinex
{
    /// <summary>
    /// Detects "alive but blind" sources — data arriving on a task's topics but mapping to zero tags.
    ///
    /// Counters are per-source over the whole process lifetime, so a source that stops arriving completely
    /// still shows up by its absence, as does a source that has NEVER mapped anything
    /// (`Msgs` > 0, `MappedTags` 0).
    /// Thread-safety: callers may come in from several receive threads at once; ConcurrentDictionary + Interlocked
    /// here cover that.
    /// </summary>
    public sealed class UnmappedIngestMonitor
    {
        sealed class SourceStat
        {
            public long Msgs;
            public long MappedTags;
            public long Unmapped;           // messages that mapped zero tags (lifetime)
            public long UnmappedSinceReport;
            public string Sample;           // first unmapped payload seen for this source, truncated (lifetime)
        }

        readonly ConcurrentDictionary<string, SourceStat> _stats = new ConcurrentDictionary<string, SourceStat>();
        readonly ConcurrentQueue<(string, string)> _newSamples = new ConcurrentQueue<(string, string)>(); // (source, sample)
        readonly object _reportLock = new object(); // serializes TryBuildReport
        private bool _reportClockStarted;
        DateTime _lastReport;
        const int SampleMaxChars = 2048;

        /// <summary>Hot path — one call per parsed message, possibly from several threads. Must stay cheap:
        /// nothing but interlocked ops.</summary>
        public void Observe(string source, int mappedThisMsg, string rawPayload)
        {
            if (string.IsNullOrEmpty(source)) source = "(unknown)";

            // Under contention the factory may run more than once, but only one SourceStat is
            // stored and returned to every caller.
            var s = _stats.GetOrAdd(source, _ => new SourceStat());
            Interlocked.Increment(ref s.Msgs);

            if (mappedThisMsg > 0)
            {
                Interlocked.Add(ref s.MappedTags, mappedThisMsg);
                // Mapped messages never touch the unmapped counters or the sample.
                return;
            }

            Interlocked.Increment(ref s.Unmapped);
            Interlocked.Increment(ref s.UnmappedSinceReport);

            // This unsynchronised check only skips truncation once a sample exists. The CAS below
            // decides which thread publishes it.
            if (s.Sample == null)
            {
                var payload = Truncate(rawPayload);
                // Only the thread whose CAS wins enqueues, so each source queues at most one
                // sample. A null payload is stored as "", which still closes the slot.
                if (Interlocked.CompareExchange(ref s.Sample, payload, null) == null)
                    _newSamples.Enqueue((source, payload));
            }
        }

        /// <summary>First unmapped sample seen for a source (once, by CAS), together with the source name.</summary>
        public bool TryDrainNewSample(out string source, out string sample)
        {
            if (_newSamples.TryDequeue(out var d)) { source = d.Item1; sample = d.Item2; return true; }
            source = null; sample = null; return false;
        }

        /// <summary>If `interval` has elapsed since the last report, returns one aggregated warning covering every source
        /// that has delivered data since then without mapping to a single tag (and resets the since-last-report counters),
        /// or null. The first call only primes the clock.</summary>
        public string TryBuildReport(DateTime nowUtc, TimeSpan interval, string taskId)
        {
            lock (_reportLock)
            {
                // The first call only starts the window, so the first report needs at least one
                // full interval after it.
                if (!_reportClockStarted) { _reportClockStarted = true; _lastReport = nowUtc; return null; }
                if (nowUtc - _lastReport < interval) return null;

                // Sorted by count so the 20 listed sources are the worst ones.
                var offenders = _stats
                    .Where(kv => Interlocked.Read(ref kv.Value.UnmappedSinceReport) > 0)
                    .OrderByDescending(kv => Interlocked.Read(ref kv.Value.UnmappedSinceReport))
                    .ToList();
                if (offenders.Count == 0)
                {
                    // Advancing here makes the next window start now, not at the last non-empty
                    // report.
                    _lastReport = nowUtc; // nothing to say but keep the clock honest
                    return null;
                }

                var total = offenders.Sum(kv => Interlocked.Read(ref kv.Value.UnmappedSinceReport));
                var sources = offenders.Select(kv => kv.Key).ToList();
                var shown = string.Join(" ", sources.Take(20));
                // For example, 25 offenders print 20 names plus " (+5 more)".
                if (sources.Count > 20) shown += $" (+{sources.Count - 20} more)";
                // The sample is lifetime-scoped and may predate this window. If no offender has
                // one, the default pair yields the top offender and "".
                var example = offenders.FirstOrDefault(kv => kv.Value.Sample != null);
                var exampleSource = example.Key ?? offenders[0].Key;
                var exampleSample = example.Value?.Sample ?? "";

                foreach (var kv in offenders)
                    Interlocked.Exchange(ref kv.Value.UnmappedSinceReport, 0);
                _lastReport = nowUtc;

                // Minutes are rounded to whole numbers, so 15 seconds prints as "0m".
                return $"Task '{taskId}': {sources.Count} source(s) delivered data that mapped to 0 tags in the last {interval.TotalMinutes:0}m ({total} msg): {shown}. Sample {exampleSource}: {exampleSample}";
            }
        }

        /// <summary>Exposed for diagnostics/tests: total unmapped messages ever observed for a source (0 if never seen).</summary>
        public long TotalUnmapped(string source) => _stats.TryGetValue(source, out var s) ? Interlocked.Read(ref s.Unmapped) : 0;

        static string Truncate(string s)
        {
            // Null becomes "" so the stored sample is never null after a CAS.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            return s.Length <= SampleMaxChars ? s : s.Substring(0, SampleMaxChars);
        }
    }
}
