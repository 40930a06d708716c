using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dxhisagg
{
    /// <summary>
    /// Per-device daily maintenance for his.log.alarm data:
    ///
    /// 1. UNCLOSED alarm files (<c>-YYYYMMDD...log</c>):
    ///    The whole file is one JSON object. The same alarm key (epochMs + cardAS[0])
    ///    may appear more than once. Dedup within each bucket and across the
    ///    past-day files of the same role.
    ///
    /// 2. CLOSED alarm files (<c>!YYYYMMDD...log</c>):
    ///    One JSON object per line. Dedup within each line, then carry the last
    ///    kept sequence per time key across lines: a bucket whose sequence equals
    ///    the carried one is dropped as a whole.
    ///
    /// 3. MANIFEST RECOUNT:
    ///    If closed files changed, recount per-day keys from the cleaned files and
    ///    rewrite the manifest if it differs.
    ///
    /// Today's files are skipped.
    ///
    /// Atomicity: rewrite via <c>.tmp</c> + Move. Companion <c>.dup</c> file
    /// receives evicted entries.
    /// </summary>
    internal static class AlarmReconciler
    {
        public static void RunForDevice(AggregationConfigTask device, TORDEVAN.Status status)
        {
            if (device == null || string.IsNullOrEmpty(device.url))
            {
                return;
            }

            string alarmRoot = Path.Combine(device.url, "his.log.alarm");
            if (!Directory.Exists(alarmRoot))
            {
                return;
            }

            // This is a UTC date in the same yyyyMMdd form that ExtractDateFromAlarmFile returns,
            // so the two compare as plain strings.
            string todayUtc = DateTime.UtcNow.ToString("yyyyMMdd");

            List<string> roleDirs = Directory.GetDirectories(alarmRoot).ToList();
            // Subdirectories are only enumerated at the top level, so including the root adds its
            // own files without re-processing role subfolders. Its role name in logs is
            // "his.log.alarm".
            roleDirs.Add(alarmRoot); // fallback bucket for files directly in his.log.alarm/

            status.LogInformation($"Alarm reconcile: START roles={roleDirs.Count} today={todayUtc}");

            foreach (string roleDir in roleDirs)
            {
                // Each role fails independently, so one bad directory does not stop the others.
                try
                {
                    ReconcileRole(roleDir, todayUtc, status);
                }
                catch (Exception ex)
                {
                    status.LogException(ex, $"Alarm reconcile failed for {roleDir}");
                }
            }

            status.LogInformation($"Alarm reconcile: END roles={roleDirs.Count}");
        }

        /// <summary>
        /// Per-role pipeline. Order matters: do the per-file dedup first, then
        /// recount the manifest only if anything changed.
        /// </summary>
        private static void ReconcileRole(string roleDir, string todayUtc, TORDEVAN.Status status)
        {
            string role = Path.GetFileName(roleDir);
            int unclosedDups = 0;
            int closedDups = 0;

            // Step 1: dedup UNCLOSED files (whole-JSON shape).
            DedupUnclosedFiles(roleDir, todayUtc, status, ref unclosedDups);

            // Step 2: dedup CLOSED files (newline-delimited per-line, sequence carry-over).
            DedupClosedFiles(roleDir, todayUtc, status, ref closedDups);

            // Step 3: recount + manifest update if anything changed.
            if (closedDups > 0)
            {
                RecountAndUpdateManifest(roleDir, status);
            }

            if (unclosedDups > 0 || closedDups > 0)
            {
                status.LogInformation($"Alarm reconcile: role={role} unclosedDups={unclosedDups} closedDups={closedDups}");
            }
        }

        // ====================================================================
        // Unclosed: -YYYYMMDD...log
        // The whole file is one JSON object: {timeKey -> [ [ts,[code,...]], ... ]}
        // Dedup by (epochMs, cardAS[0]) within the bucket and across files.
        // ====================================================================

        private static void DedupUnclosedFiles(string roleDir, string todayUtc, TORDEVAN.Status status, ref int totalDups)
        {
            List<string> files;
            try
            {
                // The pattern selects unclosed files by their leading '-'. "_sql.log" files share
                // the prefix but are excluded.
                files = Directory.EnumerateFiles(roleDir, "-*.log", SearchOption.TopDirectoryOnly)
                    .Where(f => !f.EndsWith("_sql.log"))
                    .ToList();
            }
            catch (Exception ex)
            {
                status.LogException(ex, $"Alarm dedup: failed to enumerate unclosed in {roleDir}");
                return;
            }

            // Only past-day files. Today's file may still be appended to.
            var archived = files
                .Select(f => new { path = f, date = ExtractDateFromAlarmFile(f) })
                .Where(x => x.date != null && x.date != todayUtc)
                .OrderBy(x => x.date, StringComparer.Ordinal) // oldest first
                .ThenBy(x => x.path, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Cross-file dedup: an unclosed key seen in day N must not reappear in
            // day N+1 either. Track seen keys per role across the entire pass.
            var seenAcrossFiles = new HashSet<string>(StringComparer.Ordinal);

            foreach (var f in archived)
            {
                try
                {
                    DedupSingleObjectFile(f.path, seenAcrossFiles, ref totalDups);
                }
                catch (Exception ex)
                {
                    status.LogException(ex, $"Alarm dedup: failed to clean unclosed {f.path}");
                }
            }
        }

        /// <summary>
        /// Removes duplicate events from one unclosed file. Keys added to seenAcrossFiles persist
        /// into the following files of the pass.
        /// </summary>
        private static void DedupSingleObjectFile(string filePath, HashSet<string> seenAcrossFiles, ref int totalDups)
        {
            // Read whole file: unclosed files are small enough to fit in memory.
            string content;
            // FileShare.ReadWrite lets the file be read while another process still holds it open
            // for writing.
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
            {
                content = sr.ReadToEnd();
            }

            if (string.IsNullOrWhiteSpace(content))
            {
                return;
            }

            JObject root;
            try
            {
                // JObject.Parse also throws when the root is an array or scalar, so any non-object
                // file is left untouched.
                root = JObject.Parse(content);
            }
            catch
            {
                // Corrupt JSON: leave the file alone.
                return;
            }

            // Walk the root: each value is a bucket array of event entries.
            JObject newRoot = new JObject();
            JObject droppedRoot = new JObject();
            int localDups = 0;

            foreach (var prop in root.Properties())
            {
                if (prop.Value is not JArray bucketArr)
                {
                    // Unknown shape: preserve verbatim.
                    newRoot[prop.Name] = prop.Value;
                    continue;
                }

                var seenInBucket = new HashSet<string>(StringComparer.Ordinal);
                var keptBucket = new JArray();
                var droppedBucket = new JArray();

                foreach (var evtToken in bucketArr)
                {
                    // Non-array events and entries without a usable key are always kept and never
                    // enter either seen set.
                    if (evtToken is not JArray evtArr)
                    {
                        keptBucket.Add(evtToken);
                        continue;
                    }

                    string key = ExtractDedupKeyString(evtArr);
                    if (key == null)
                    {
                        keptBucket.Add(evtToken);
                        continue;
                    }

                    // First check within the same bucket
                    if (!seenInBucket.Add(key))
                    {
                        droppedBucket.Add(evtToken);
                        localDups++;
                        continue;
                    }

                    // Then check across files (cross-day replay)
                    string crossKey = $"{prop.Name}|{key}";
                    if (!seenAcrossFiles.Add(crossKey))
                    {
                        droppedBucket.Add(evtToken);
                        localDups++;
                        continue;
                    }

                    keptBucket.Add(evtToken);
                }

                // A time key whose events were all dropped is omitted from the rewritten file
                // rather than written as an empty array.
                if (keptBucket.Count > 0)
                {
                    newRoot[prop.Name] = keptBucket;
                }
                if (droppedBucket.Count > 0)
                {
                    droppedRoot[prop.Name] = droppedBucket;
                }
            }

            // Files without duplicates are never rewritten, so their original formatting survives.
            if (localDups == 0)
            {
                return;
            }

            // Atomic rewrite
            string tmpPath = filePath + ".tmp";
            try
            {
                // The kept object is written compact on one line.
                File.WriteAllText(tmpPath, newRoot.ToString(Formatting.None));
                File.Delete(filePath);
                File.Move(tmpPath, filePath);
            }
            catch (IOException)
            {
                try
                {
                    if (File.Exists(filePath)) File.Delete(tmpPath);
                }
                catch { /* ignore */ }
                return;
            }

            // This is only counted after the rewrite succeeds. A failed write leaves the file as
            // it was, adds nothing to the .dup file and cannot trigger a manifest recount.
            totalDups += localDups;

            // Companion .dup file (append, NDJSON-style flat object per line).
            if (droppedRoot.Count > 0)
            {
                // For example "-x.log" becomes "-x.dup". Closed and unclosed files keep separate
                // .dup files because their prefixes differ. Appending accumulates evicted entries
                // across runs.
                string dupPath = Path.ChangeExtension(filePath, ".dup");
                try
                {
                    File.AppendAllText(dupPath, droppedRoot.ToString(Formatting.None) + Environment.NewLine);
                }
                catch (IOException)
                {
                    // Not fatal: the file itself has already been cleaned.
                }
            }
        }

        // ====================================================================
        // Closed: !YYYYMMDD...log
        // Each line is one frame: {timeKey -> [ [ts,[code,...]], ... ]}
        // Dedup within each line, then carry the last sequence per time key
        // across lines: a bucket repeating that sequence is dropped.
        // ====================================================================

        private static void DedupClosedFiles(string roleDir, string todayUtc, TORDEVAN.Status status, ref int totalDups)
        {
            List<string> files;
            try
            {
                files = Directory.EnumerateFiles(roleDir, "!*.log", SearchOption.TopDirectoryOnly)
                    .Where(f => !f.EndsWith("_sql.log"))
                    .ToList();
            }
            catch (Exception ex)
            {
                status.LogException(ex, $"Alarm dedup: failed to enumerate closed in {roleDir}");
                return;
            }

            foreach (string f in files)
            {
                string date = ExtractDateFromAlarmFile(f);
                if (date == null || date == todayUtc)
                {
                    continue;
                }

                try
                {
                    DedupLineByLineFile(f, ref totalDups);
                }
                catch (Exception ex)
                {
                    status.LogException(ex, $"Alarm dedup: failed to clean closed {f}");
                }
            }
        }

        /// <summary>
        /// Walk each line of a closed file. Per time key, events repeated within
        /// the same line are dropped. The remaining sequence of (epochMs, code) is
        /// compared with the sequence carried for that time key: if equal, the
        /// whole bucket is dropped; if it is longer, it becomes the carried one.
        /// Unparseable lines are kept verbatim.
        /// </summary>
        private static void DedupLineByLineFile(string filePath, ref int totalDups)
        {
            var lines = new List<string>();
            using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
            {
                string l;
                // Blank lines are skipped here. They only disappear from disk if the file is
                // rewritten.
                while ((l = sr.ReadLine()) != null)
                {
                    if (!string.IsNullOrWhiteSpace(l))
                    {
                        lines.Add(l);
                    }
                }
            }

            if (lines.Count == 0)
            {
                return;
            }

            // Last carried sequence per time key, across all lines of the file.
            var sequenceChain = new Dictionary<string, List<(long tsMs, string valueStr)>>(StringComparer.Ordinal);

            var keptLines = new List<string>();
            var droppedLines = new List<string>();
            int localDups = 0;

            foreach (string rawLine in lines)
            {
                JObject root;
                try
                {
                    root = JObject.Parse(rawLine);
                }
                catch
                {
                    // Unparseable lines are kept verbatim and take no part in the sequence
                    // carry-over.
                    keptLines.Add(rawLine);
                    continue;
                }

                var keptRoot = new JObject();
                var droppedRoot = new JObject();
                bool hasKept = false;
                bool hasDropped = false;

                foreach (var prop in root.Properties())
                {
                    if (prop.Value is not JArray bucketArr)
                    {
                        keptRoot[prop.Name] = prop.Value;
                        hasKept = true;
                        continue;
                    }

                    var seenInLine = new HashSet<string>(StringComparer.Ordinal);
                    var keptBucket = new JArray();
                    var droppedBucket = new JArray();

                    foreach (var evtToken in bucketArr)
                    {
                        if (evtToken is not JArray evtArr)
                        {
                            keptBucket.Add(evtToken);
                            continue;
                        }

                        string key = ExtractDedupKeyString(evtArr);
                        if (key == null)
                        {
                            keptBucket.Add(evtToken);
                            continue;
                        }

                        // Within-frame dedup.
                        if (!seenInLine.Add(key))
                        {
                            droppedBucket.Add(evtToken);
                            localDups++;
                            continue;
                        }

                        keptBucket.Add(evtToken);
                    }

                    // The sequence is taken from the bucket after in-line dedup. Unkeyed entries
                    // are left out of it, and order matters to SequencesEqual.
                    var sequence = ExtractSequence(keptBucket);
                    if (sequenceChain.TryGetValue(prop.Name, out var previous))
                    {
                        if (SequencesEqual(previous, sequence))
                        {
                            // Same sequence re-sent: move the whole bucket to the dropped side.
                            foreach (var token in keptBucket)
                            {
                                droppedBucket.Add(token);
                            }
                            localDups += keptBucket.Count;
                            keptBucket = new JArray();
                        }
                        else if (sequence.Count > previous.Count)
                        {
                            sequenceChain[prop.Name] = sequence;
                        }
                    }
                    else
                    {
                        sequenceChain[prop.Name] = sequence;
                    }

                    if (keptBucket.Count > 0)
                    {
                        keptRoot[prop.Name] = keptBucket;
                        hasKept = true;
                    }
                    if (droppedBucket.Count > 0)
                    {
                        droppedRoot[prop.Name] = droppedBucket;
                        hasDropped = true;
                    }
                }

                // A line whose buckets were all dropped, and which has no non-array properties, is
                // omitted from the rewrite entirely.
                if (hasKept)
                {
                    keptLines.Add(keptRoot.ToString(Formatting.None));
                }
                if (hasDropped)
                {
                    droppedLines.Add(droppedRoot.ToString(Formatting.None));
                }
            }

            if (localDups == 0)
            {
                return;
            }

            // Atomic rewrite
            string tmpPath = filePath + ".tmp";
            try
            {
                // Each kept line is re-serialized compact. Only lines that failed to parse keep
                // their original text.
                File.WriteAllLines(tmpPath, keptLines);
                File.Delete(filePath);
                File.Move(tmpPath, filePath);
            }
            catch (IOException)
            {
                try
                {
                    if (File.Exists(filePath)) File.Delete(tmpPath);
                }
                catch { /* ignore */ }
                return;
            }

            // Same rule as for unclosed files: closedDups only grows when the rewritten file is in
            // place. This is what gates the manifest recount.
            totalDups += localDups;

            if (droppedLines.Count > 0)
            {
                string dupPath = Path.ChangeExtension(filePath, ".dup");
                try
                {
                    // Each dropped line is written as a flat object holding only the dropped
                    // entries for its time keys.
                    File.AppendAllLines(dupPath, droppedLines);
                }
                catch (IOException) { /* non-fatal */ }
            }
        }

        // ====================================================================
        // Manifest recount
        // ====================================================================

        /// <summary>
        /// Recount closed alarm keys per date from the cleaned files and rewrite the
        /// manifest if it differs.
        /// </summary>
        private static void RecountAndUpdateManifest(string roleDir, TORDEVAN.Status status)
        {
            try
            {
                // Unlike the dedup passes, today's closed files are included here, so the manifest
                // covers every dated closed file in the role.
                var closedFiles = Directory.EnumerateFiles(roleDir, "!*.log", SearchOption.TopDirectoryOnly)
                    .Where(f => !f.EndsWith("_sql.log"))
                    .ToList();

                var perDay = new Dictionary<string, long>();

                foreach (string f in closedFiles)
                {
                    string date = ExtractDateFromAlarmFile(f);
                    if (date == null)
                    {
                        continue;
                    }

                    long count = CountClosedAlarmKeys(f);
                    // Days with a zero count get no entry. A manifest that lists a day as 0
                    // therefore differs from perDay and is rewritten.
                    if (count > 0)
                    {
                        if (!perDay.ContainsKey(date))
                        {
                            perDay[date] = 0;
                        }
                        perDay[date] += count;
                    }
                }

                var current = TORDEVAN.ManifestWriter.ReadDaily(roleDir);
                if (!ManifestCountsEqual(current, perDay))
                {
                    TORDEVAN.ManifestWriter.Write(roleDir, perDay);
                    status.LogDebug("Alarm reconcile: manifest updated for " + Path.GetFileName(roleDir));
                }
            }
            catch (Exception ex)
            {
                status.LogException(ex, $"Alarm reconcile: manifest recount failed for {roleDir}");
            }
        }

        /// <summary>
        /// Count keys in a closed alarm file across every line: a key counts when the
        /// first entry of its bucket has data[0] == 7 (bucket[0][1][0]).
        /// </summary>
        private static long CountClosedAlarmKeys(string filePath)
        {
            long count = 0;
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var sr = new StreamReader(fs);
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    JObject lineRoot;
                    try
                    {
                        lineRoot = JObject.Parse(line);
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (var prop in lineRoot.Properties())
                    {
                        // Empty buckets and non-array values never count.
                        if (prop.Value is not JArray bucketArr || bucketArr.Count == 0)
                        {
                            continue;
                        }

                        // bucketArr[0] = [tsToken, dataToken]; dataToken = [codeToken, ...]
                        if (bucketArr[0] is not JArray evtArr || evtArr.Count < 2)
                        {
                            continue;
                        }
                        if (evtArr[1] is not JArray dataArr || dataArr.Count < 1)
                        {
                            continue;
                        }

                        // Only the first entry of each bucket is examined, once per line. A time
                        // key that appears on three lines can count three times.
                        string kind = dataArr[0].ToString();
                        if (kind.Equals("7"))
                        {
                            count++;
                        }
                    }
                }
            }
            catch
            {
                // Best effort: corrupt file shouldn't fail the whole reconcile pass.
            }

            return count;
        }

        private static bool ManifestCountsEqual(Dictionary<string, long> a, Dictionary<string, long> b)
        {
            // With equal sizes, checking that every key of a is in b with the same value is
            // enough, because dictionary keys are unique.
            if (a.Count != b.Count)
            {
                return false;
            }
            foreach (var kv in a)
            {
                if (!b.TryGetValue(kv.Key, out long v) || v != kv.Value)
                {
                    return false;
                }
            }
            return true;
        }

        // ====================================================================
        // Helpers
        // ====================================================================

        /// <summary>
        /// Extract <c>YYYYMMDD</c> from an alarm file name. Formats observed:
        /// <c>!YYYYMMDD...log</c> (closed)
        /// <c>-YYYYMMDD...log</c> (unclosed)
        /// Returns null for non-matching files.
        /// </summary>
        private static string ExtractDateFromAlarmFile(string filePath)
        {
            string name = Path.GetFileNameWithoutExtension(filePath);
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            // Leading '!', '-' and '+' are all stripped, so a closed, unclosed or '+'-prefixed
            // name yields the same date. The digits are only checked to be digits, not to form a
            // real calendar date. For example "!12345678-ab" becomes "12345678-ab", then
            // "12345678".
            string trimmed = name.TrimStart('!', '-', '+');
            string idPart = trimmed.Contains('-') ? trimmed.Substring(0, trimmed.IndexOf('-')) : trimmed;
            // Returns null when the part before the first '-' is shorter than 8 characters. That
            // also covers "!-..." names, whose part before the '-' is empty.
            if (idPart.Length < 8)
            {
                return null;
            }

            string prefix = idPart.Substring(0, 8);
            foreach (char c in prefix)
            {
                if (c < '0' || c > '9')
                {
                    return null;
                }
            }

            return prefix;
        }

        /// <summary>
        /// Extract the dedup key from an event entry. Shape:
        /// <c>[tsToken, [codeToken, ...], ...]</c>.
        /// Key = <c>epochMs-cardAS[0]</c>. Returns null if shape unexpected.
        /// </summary>
        private static string ExtractDedupKeyString(JArray evtArr)
        {
            if (evtArr.Count < 2)
            {
                return null;
            }

            // An integer, float or numeric-string timestamp all map to one value, so 1700 and
            // "1700" collide as duplicates.
            if (!TryExtractEpochMs(evtArr[0], out long epochMs))
            {
                return null;
            }

            if (evtArr[1] is not JArray dataArr || dataArr.Count < 1)
            {
                return null;
            }

            // dataArr[0] is formatted through its ToString. A JSON string "12" and an integer 12
            // give the same key, as in 1700000000000-12.
            return $"{epochMs}-{dataArr[0]}";
        }

        /// <summary>
        /// The result is a list of (epochMs, first data value) pairs in bucket order, skipping
        /// malformed entries.
        /// </summary>
        private static List<(long tsMs, string valueStr)> ExtractSequence(JArray events)
        {
            var list = new List<(long, string)>(events.Count);
            foreach (var evt in events)
            {
                if (evt is not JArray evtArr || evtArr.Count < 2)
                {
                    continue;
                }
                if (!TryExtractEpochMs(evtArr[0], out long ts))
                {
                    continue;
                }
                if (evtArr[1] is not JArray dataArr || dataArr.Count < 1)
                {
                    continue;
                }
                list.Add((ts, dataArr[0].ToString()));
            }
            return list;
        }

        private static bool SequencesEqual(List<(long tsMs, string valueStr)> a, List<(long tsMs, string valueStr)> b)
        {
            if (a.Count != b.Count)
            {
                return false;
            }
            for (int i = 0; i < a.Count; i++)
            {
                if (a[i].tsMs != b[i].tsMs || a[i].valueStr != b[i].valueStr)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool TryExtractEpochMs(JToken token, out long value)
        {
            value = 0;
            if (token == null)
            {
                return false;
            }
            if (token.Type == JTokenType.Integer)
            {
                value = token.Value<long>();
                return true;
            }
            if (token.Type == JTokenType.Float)
            {
                // The cast truncates the fractional part toward zero. For example, 1700.9 becomes
                // 1700.
                value = (long)token.Value<double>();
                return true;
            }
            // A string token's ToString is its raw text, so "1700" parses. Booleans and
            // non-numeric text return false.
            if (long.TryParse(token.ToString(), out long parsed))
            {
                value = parsed;
                return true;
            }
            return false;
        }
    }
}
