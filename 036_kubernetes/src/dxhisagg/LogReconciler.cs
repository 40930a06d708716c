using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TORDEVAN;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dxhisagg
{
    /// <summary>
    /// Re-homes samples into the trend log file that matches their own timestamp hour.
    ///
    /// A sample belongs in the log file named by the hour it was *sampled*, but it gets collected
    /// in the hour it is *received*. Those differ whenever a device clock runs ahead of our clock
    /// or after a backlog re-scrape. Left alone, every such sample is miscounted by hour and by date.
    ///
    /// Samples stamped with the current hour or later stay where they are until that hour has
    /// passed. datacount.log is corrected for every date a sample moved into or out of.
    /// </summary>
    internal static class LogReconciler
    {
        /// <summary>Top-level directories under his.log that are not device role folders.</summary>
        private static readonly string[] ReservedDirs = new string[] { "his.log.alarm", "his.log.audit", "his.log.report" };

        /// <summary>State guarded by <see cref="StateLock"/>.</summary>
        private static readonly object StateLock = new object();

        /// <summary>
        /// Per device role directory, when the last reconcile pass ran (UTC). Files whose last-write
        /// time predates this watermark cannot contain samples misfiled since the previous pass -
        /// every move inside a file rewrites it - so a pass visits only the files changed since the
        /// watermark, plus any file still awaiting its hour. Held in memory only: the first pass of
        /// a folder after startup is a full scan.
        /// </summary>
        private static readonly Dictionary<string, DateTime> LastPassUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Per role directory, the files that a past pass left holding samples at or after the current
        /// hour: they stay eligible across passes until they are rescanned. Guarded by <see cref="StateLock"/>.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> DeferredFiles = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Per role directory, the <c>currentKey</c> of the previous pass. Files whose hour slot is at
        /// or after it are rescanned regardless of their last-write time. Guarded by <see cref="StateLock"/>.
        /// </summary>
        private static readonly Dictionary<string, string> LastCurrentKey = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Role directories with a reconcile already running. The aggregator may reach the same
        /// directories through several configured profiles; concurrent passes over one folder
        /// are skipped, the one that is already running covers them. Guarded by <see cref="StateLock"/>.
        /// </summary>
        private static readonly HashSet<string> PassInProgress = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Runs one reconcile pass over every device role directory of the device. Returns, per role
        /// directory, the compact dates whose datacount now needs recomputing.
        ///
        /// A source file is rewritten only if it actually moved samples.
        ///
        /// Steady state the cost is a directory listing plus a last-write check per file: only the
        /// files changed since the previous pass - plus any still carrying samples at or after the
        /// current hour - are read at all.
        /// </summary>
        /// <param name="full">
        /// When true the pass rescans every history file from scratch, regardless of last-write time.
        /// </param>
        public static Dictionary<string, HashSet<string>> RunForDevice(
            AggregationConfigTask device, TORDEVAN.Status status, bool full = true)
        {
            Dictionary<string, HashSet<string>> affectedDatesByDir = new Dictionary<string, HashSet<string>>();
            if (device == null || String.IsNullOrEmpty(device.url) || !Directory.Exists(device.url))
                return affectedDatesByDir;

            DateTime nowUtc = DateTime.UtcNow;

            List<string> roleDirs = new List<string>();
            roleDirs.Add(device.url); // the device folder itself is a role directory too
            foreach (string subdir in Directory.GetDirectories(device.url))
            {
                string name = Path.GetFileName(subdir);
                bool reserved = ReservedDirs.Any(r => name.Equals(r, StringComparison.OrdinalIgnoreCase));
                // skip *.report dirs
                if (!reserved && !name.Contains(".report", StringComparison.OrdinalIgnoreCase))
                    roleDirs.Add(subdir);
            }

            foreach (string roleDir in roleDirs)
            {
                // Claim the directory. If a pass is already running over it, skip it - see PassInProgress.
                lock (StateLock)
                {
                    if (!PassInProgress.Add(roleDir)) continue;
                }
                try
                {
                HashSet<string> dates = ReconcileRole(roleDir, nowUtc, status, full);
                if (dates.Count > 0) affectedDatesByDir[roleDir] = dates;
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Log reconcile failed for " + roleDir);
                }
                finally
                {
                    lock (StateLock) { PassInProgress.Remove(roleDir); }
                }
            }

            return affectedDatesByDir;
        }

        private static HashSet<string> ReconcileRole(
            string roleDir, DateTime nowUtc, TORDEVAN.Status status, bool full)
        {
            DateTime? watermark;
            HashSet<string> carriedDeferrals;
            string lastCurrentKey;
            HashSet<string> affectedDates = new HashSet<string>(StringComparer.Ordinal);

            string currentKey = nowUtc.ToString("yyyyMMddHH", CultureInfo.InvariantCulture);

            lock (StateLock)
            {
                if (!LastPassUtc.TryGetValue(roleDir, out DateTime w))
                    full = true; // first pass for this folder since startup
                watermark = full ? (DateTime?)null : w;
                carriedDeferrals = DeferredFiles.TryGetValue(roleDir, out HashSet<string> df)
                    ? new HashSet<string>(df, StringComparer.OrdinalIgnoreCase)
                    : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                LastCurrentKey.TryGetValue(roleDir, out lastCurrentKey);
            }

            List<(string path, string slot)> files = Directory.EnumerateFiles(roleDir, "*.log", SearchOption.TopDirectoryOnly)
                .Select(path => (path, slot: HourSlot(Path.GetFileNameWithoutExtension(path))))
                // only hour-slotted files take part
                .Where(x => x.slot != null)
                // only hours before the current one
                .Where(x => String.CompareOrdinal(x.slot, currentKey) < 0)
                .Where(x => full
                            || Changed(x.path, watermark.Value)
                            || carriedDeferrals.Contains(x.path)
                            // any file holding a slot the previous pass saw as current or later
                            // is worth a read even when the watermark would skip it
                            || (lastCurrentKey != null && String.CompareOrdinal(x.slot, lastCurrentKey) >= 0))
                // hour-ascending
                .OrderBy(x => x.slot, StringComparer.Ordinal)
                .ToList();

            lock (StateLock)
            {
                LastPassUtc[roleDir] = nowUtc;
                LastCurrentKey[roleDir] = currentKey;
            }
            if (files.Count == 0) return affectedDates;

            int moved = 0;
            int skippedCurrent = 0;
            // Source files holding samples that reach the current hour. They
            // linger until a later pass rescans them (see the write-back below).
            HashSet<string> deferredSources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var src in files)
            {
                try
                {
                    int before = skippedCurrent;
                    int movedFromSrc = ReconcileFile(src.path, src.slot, currentKey,
                        status, affectedDates, ref skippedCurrent);
                    moved += movedFromSrc;
                    if (skippedCurrent > before) deferredSources.Add(src.path);
                }
                catch (Exception ex)
                {
                    status.LogException(ex, "Log reconcile failed for " + src.path);
                }
            }

            lock (StateLock)
            {
                if (full)
                {
                    // A full pass has seen every file: the new set is authoritative.
                    DeferredFiles[roleDir] = deferredSources;
                }
                else
                {
                    HashSet<string> retained;
                    if (!DeferredFiles.TryGetValue(roleDir, out retained))
                        retained = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var src in files) retained.Remove(src.path);
                    foreach (string keep in deferredSources) retained.Add(keep);
                    DeferredFiles[roleDir] = retained;
                }
            }

            if (affectedDates.Count > 0)
                RecountDataCount(roleDir, affectedDates, status);

            if (moved > 0)
            {
                string roleName = Path.GetFileName(roleDir);
                status.LogInformation("Log reconcile: role=" + (String.IsNullOrEmpty(roleName) ? "NoRole" : roleName)
                    + " pass=" + (full ? "full" : "incremental")
                    + " files=" + files.Count + " moved=" + moved
                    + " deferredToCurrentHour=" + skippedCurrent);
            }

            return affectedDates;
        }

        /// <summary>
        /// Whether a file was written at or after the pass watermark. A failed stat (vanished between
        /// listing and check) counts as changed so the next pass re-evaluates it.
        /// </summary>
        private static bool Changed(string path, DateTime watermarkUtc)
        {
            try { return File.GetLastWriteTimeUtc(path) >= watermarkUtc; }
            catch { return true; }
        }

        /// <summary>
        /// Forgets the per-folder pass state, forcing the next reconcile pass of every folder to be
        /// a full scan. For tests that rebuild a history tree while the process is running.
        /// </summary>
        internal static void ResetIncrementalState()
        {
            lock (StateLock)
            {
                LastPassUtc.Clear();
                LastCurrentKey.Clear();
                DeferredFiles.Clear();
                PassInProgress.Clear();
            }
        }

        /// <summary>
        /// Moves one source file's samples into the files named for their own timestamp hour.
        /// Samples whose hour is the current one or later and samples without a usable timestamp
        /// stay where they are. Returns the number of samples actually moved, and adds the affected
        /// compact dates to <paramref name="affectedDates"/>.
        /// </summary>
        private static int ReconcileFile(
            string srcPath, string srcSlot, string currentKey,
            TORDEVAN.Status status, HashSet<string> affectedDates, ref int skippedCurrent)
        {
            Dictionary<string, List<List<object>>> source;
            try
            {
                string text = File.ReadAllText(srcPath);
                if (String.IsNullOrWhiteSpace(text)) return 0;
                source = JsonConvert.DeserializeObject<Dictionary<string, List<List<object>>>>(JsonFile.DeserializeJsonES6(text));
            }
            catch (Exception ex)
            {
                status.LogWarning("Log reconcile: cannot read " + Path.GetFileName(srcPath) + ": " + ex.Message);
                return 0;
            }
            if (source == null || source.Count == 0) return 0;

            string dir = Path.GetDirectoryName(srcPath);
            // destination hour key (yyyyMMddHH) -> tag -> points, in encounter order
            Dictionary<string, Dictionary<string, List<List<object>>>> byTargetHour
                = new Dictionary<string, Dictionary<string, List<List<object>>>>();
            int moved = 0;

            foreach (KeyValuePair<string, List<List<object>>> kv in source)
            {
                List<List<object>> keep = new List<List<object>>();
                foreach (List<object> point in kv.Value)
                {
                    DateTime? dt = HistorianAggregator.PointTime(point);
                    if (dt == null)
                    {
                        keep.Add(point); // no timestamp -> leave as-is, never guess a destination
                        continue;
                    }
                    string hourKey = dt.Value.ToString("yyyyMMddHH", CultureInfo.InvariantCulture);

                    if (hourKey == srcSlot)
                    {
                        // Already home.
                        keep.Add(point);
                    }
                    else if (String.CompareOrdinal(hourKey, currentKey) < 0)
                    {
                        Dictionary<string, List<List<object>>> byTag;
                        if (!byTargetHour.TryGetValue(hourKey, out byTag))
                        {
                            byTag = new Dictionary<string, List<List<object>>>();
                            byTargetHour[hourKey] = byTag;
                        }
                        List<List<object>> points;
                        if (!byTag.TryGetValue(kv.Key, out points))
                        {
                            points = new List<List<object>>();
                            byTag[kv.Key] = points;
                        }
                        points.Add(point);
                        moved++;
                    }
                    else
                    {
                        // Stamped at or past the current hour: wait for the hour to pass.
                        keep.Add(point);
                        skippedCurrent++;
                    }
                }
                kv.Value.Clear();
                kv.Value.AddRange(keep);
            }

            if (moved == 0) return 0;

            foreach (KeyValuePair<string, Dictionary<string, List<List<object>>>> hour in byTargetHour)
            {
                string targetPath = ResolveTargetPath(dir, hour.Key);
                MergeInto(targetPath, hour.Value, status);
                affectedDates.Add(hour.Key.Substring(0, 8));
            }

            // drop tags the move emptied, then write the source back
            foreach (string tag in source.Where(x => x.Value.Count == 0).Select(x => x.Key).ToList())
                source.Remove(tag);
            WriteLogFile(srcPath, source);
            affectedDates.Add(srcSlot.Substring(0, 8));
            return moved;
        }

        /// <summary>
        /// Resolves the destination file for an hour key, reusing an existing file in either naming
        /// convention ("-yyyyMMdd-HH.log" or "yyyyMMdd-HH.log"). If none exists, the dash-prefixed
        /// form is used.
        /// </summary>
        private static string ResolveTargetPath(string dir, string hourKey)
        {
            string date = hourKey.Substring(0, 8);
            string hh = hourKey.Substring(8, 2);
            string padded = Path.Combine(dir, "-" + date + "-" + hh + ".log");
            if (File.Exists(padded)) return padded;
            string unpadded = Path.Combine(dir, date + "-" + hh + ".log");
            if (File.Exists(unpadded)) return unpadded;
            return padded;
        }

        /// <summary>
        /// Merges incoming samples into the target file. If an existing target cannot be read,
        /// nothing is written to it.
        /// </summary>
        private static void MergeInto(string targetPath, Dictionary<string, List<List<object>>> incoming, TORDEVAN.Status status)
        {
            Dictionary<string, List<List<object>>> existing = new Dictionary<string, List<List<object>>>();
            if (File.Exists(targetPath))
            {
                try
                {
                    string text = File.ReadAllText(targetPath);
                    if (!String.IsNullOrWhiteSpace(text))
                        existing = JsonConvert.DeserializeObject<Dictionary<string, List<List<object>>>>(JsonFile.DeserializeJsonES6(text))
                                   ?? new Dictionary<string, List<List<object>>>();
                }
                catch (Exception ex)
                {
                    status.LogWarning("Log reconcile: cannot read target " + Path.GetFileName(targetPath) + ": " + ex.Message);
                    throw;
                }
            }

            foreach (KeyValuePair<string, List<List<object>>> kv in incoming)
            {
                List<List<object>> points;
                if (existing.TryGetValue(kv.Key, out points))
                    points.AddRange(kv.Value);
                else
                    existing[kv.Key] = new List<List<object>>(kv.Value);
            }

            WriteLogFile(targetPath, existing);
        }

        /// <summary>Writes a log file through <c>WriteTrendLog</c>.</summary>
        private static void WriteLogFile(string path, Dictionary<string, List<List<object>>> data)
            => JsonFile.WriteTrendLog(path, data);

        /// <summary>
        /// Identity key for a trend-log point: millisecond timestamp plus exact value.
        /// JToken values key on their compact JSON, everything else on
        /// <see cref="Convert.ToString(object, IFormatProvider)"/> with InvariantCulture.
        /// </summary>
        private static string PointDedupKey(List<object> point)
        {
            DateTime? dt = HistorianAggregator.PointTime(point);
            string tsKey = dt == null
                ? (point != null && point.Count > 0 ? Convert.ToString(point[0], CultureInfo.InvariantCulture) : "")
                : (dt.Value.ToUniversalTime().Ticks / TimeSpan.TicksPerMillisecond).ToString(CultureInfo.InvariantCulture);

            object v = point != null && point.Count > 1 ? point[1] : null;
            string valueKey = v == null ? "null"
                : v is JToken jv ? jv.ToString(Formatting.None)
                : Convert.ToString(v, CultureInfo.InvariantCulture);
            return tsKey + "|" + valueKey;
        }

        /// <summary>
        /// Recomputes the per-date sample counts in the role's <c>datacount.log</c> for the dates a
        /// move touched - both the dates samples left and the dates they arrived at - under the
        /// file lock of datacount.log.
        /// </summary>
        private static void RecountDataCount(string roleDir, HashSet<string> dates, TORDEVAN.Status status)
        {
            string datacount = Path.Combine(roleDir, "datacount.log");
            if (!File.Exists(datacount)) return; // nothing to recount against
            try
            {
                if (!JsonFile.WithFileLock(datacount, delegate
                {
                    // Re-read, set the reconciled dates, serialize back - so the stored count tracks
                    // what is actually on disk after the move.
                    Dictionary<string, long> counts = JsonFile.DeserializeObjectFromFile<Dictionary<string, long>>(datacount);
                    if (counts == null) counts = new Dictionary<string, long>();
                    foreach (string date in dates)
                        counts[date] = CountPointsForDate(roleDir, date);
                    JsonFile.SerializeObjectToFile(counts, datacount, true);
                }, 5000))
                {
                    status.LogWarning("Log reconcile: datacount.log in " + roleDir + " was busy; counts will be corrected on the next pass");
                }
            }
            catch (Exception ex)
            {
                status.LogException(ex, "Log reconcile: failed to recount datacount.log in " + roleDir);
            }
        }

        /// <summary>Sums the points across the role's hour files for one compact date.</summary>
        internal static long CountPointsForDate(string roleDir, string date)
        {
            long count = 0;
            foreach (string path in Directory.EnumerateFiles(roleDir, "*.log", SearchOption.TopDirectoryOnly))
            {
                string slot = HourSlot(Path.GetFileNameWithoutExtension(path));
                if (slot == null || !slot.StartsWith(date, StringComparison.Ordinal)) continue;
                try
                {
                    Dictionary<string, List<List<object>>> data = JsonFile.DeserializeObject<Dictionary<string, List<List<object>>>>(File.ReadAllText(path), true);
                    if (data != null) count += data.Sum(kv => (long)kv.Value.Count);
                }
                catch { /* unreadable file counts as zero */ }
            }
            return count;
        }

        /// <summary>
        /// Given a log file's name without extension (e.g. from <c>Path.GetFileNameWithoutExtension</c>),
        /// returns its hour-slot key ("yyyyMMddHH"), or null when the file is not hour-slotted.
        /// Hour files are "-yyyyMMdd-HH" / "yyyyMMdd-HH"; "_sql"-suffixed files and any other name
        /// have no hour.
        /// </summary>
        internal static string HourSlot(string fileNameWithoutExtension)
        {
            string name = fileNameWithoutExtension;
            if (String.IsNullOrEmpty(name)) return null;
            if (name.EndsWith("_sql", StringComparison.OrdinalIgnoreCase)) return null;

            if (name[0] == '-') name = name.Substring(1);
            // remaining layout is "yyyyMMdd-HH": 11 chars
            if (name.Length != 11) return null;
            if (name[8] != '-') return null;

            string datePart = name.Substring(0, 8);
            string hour = name.Substring(9, 2);
            if (!datePart.All(Char.IsDigit) || !hour.All(Char.IsDigit)) return null;
            if (!DateTime.TryParseExact(datePart, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                return null;
            if (Int32.Parse(hour, CultureInfo.InvariantCulture) > 23) return null;
            return datePart + hour; // yyyyMMddHH
        }
    }
}
