/*
 * Keeps per-filter, per-day match counts for the audit and alarm log directories in JSON manifest
 * files stored beside the logs, plus an in-memory memo of counts keyed by filter hash, directory
 * and date. Client request handlers resolve a role directory. They then either build a manifest by
 * scanning every dated log (ComputeRoleTotals, ComputeAlarmRoleTotals) or refresh an existing one
 * from the UTC day of its "ts" stamp onward. Background passes (IncrementalUpdateProps,
 * IncrementalUpdateAlarmProps, InvalidateAndRescanDates) recount only selected dates. They find
 * changed dates by diffing the unfiltered daily manifest from ManifestWriter.ReadDaily against the
 * copy kept from the previous pass. Every manifest stores its filterHash and filterSpec, so later
 * passes can rebuild the filter without the client, and each rewrite goes through a temp file, a
 * delete and a move.
 */
#nullable disable
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TORDEVAN;
using TORDEVAN.DXHist;
using Newtonsoft.Json.Linq;

namespace dxhisagg
{
    /// <summary>
    /// Maintains the <c>datacount_p_*.json</c> and <c>datacount_l_*.json</c>
    /// filtered data-count manifests.
    ///
    /// <para><c>p_</c>  — props-filter manifests (audit, role dirs).</para>
    /// <para><c>l_</c>  — alarm-ID manifests (audit, role dirs).  Same file
    ///   format; distinguished by prefix only — no separate class.</para>
    ///
    /// <para>Staleness detection: the daily manifest is compared with the
    /// snapshot taken on the previous incremental pass; dates whose count
    /// changed, plus today, are re-evaluated.</para>
    ///
    /// <para>First-request snapshot: when a filtered manifest does not exist
    /// yet, HandlePropsRequest/HandleLiveRequest scans all log files and
    /// writes it.  Later updates are incremental via IncrementalUpdateProps
    /// and InvalidateAndRescanDates.</para>
    /// </summary>
    internal sealed class FilteredCountCache
    {
        private readonly Status status;
        /// <summary>
        /// Passed unchanged into every FilterEvaluator count call; this class never reads it
        /// itself.
        /// </summary>
        private readonly AlarmIdMessageStore msgs;
        /// <summary>
        /// Root folder that holds the his.log.audit and his.log.alarm trees; when null or empty,
        /// both role resolvers return null and every handler does nothing.
        /// </summary>
        private readonly string deviceUrl;

        /// <summary>
        /// Memo of filtered counts, with dates as yyyyMMdd strings. Audit entries are keyed by the
        /// plain filter hash. Alarm entries use "alm_" plus the hash plus ":" plus the log file
        /// name (one per part file), and RefreshAlarmCountFromTimestamp writes per-date totals
        /// under "alm_" plus the hash alone.
        /// </summary>
        private readonly ConcurrentDictionary<(string filterHash, string roleDir, string date), long> cache = new();
        /// <summary>
        /// One semaphore per directory and date, shared by all filters, so only one full-scan count
        /// for a given day runs at a time; entries are created on demand and never removed.
        /// </summary>
        private readonly ConcurrentDictionary<(string roleDir, string date), SemaphoreSlim> computeLocks = new();
        /// <summary>
        /// Records the most recent spec seen for each filter hash; handlers and incremental passes
        /// overwrite it every time they parse a spec. Hash keys compare ordinally (case-sensitive).
        /// </summary>
        private readonly ConcurrentDictionary<string, TORDEVAN.DXHist.FilterSpec> specByHash = new(StringComparer.Ordinal);
        /// <summary>
        /// Forwarded to AuditReconciler.IsPlausibleDate for audit log names and to CountAlarmInFile
        /// for alarm logs.
        /// </summary>
        private readonly int manifestSanityWindowYears;
        /// <summary>
        /// Starts at MinValue so the first DailyCleanupLive call always runs; it is updated without
        /// any lock.
        /// </summary>
        private DateTime lastLiveCleanupUtc = DateTime.MinValue;

        public FilteredCountCache(Status status, AlarmIdMessageStore msgs, string deviceUrl, int manifestSanityWindowYears)
        {
            this.status = status;
            this.msgs = msgs;
            this.deviceUrl = deviceUrl;
            this.manifestSanityWindowYears = manifestSanityWindowYears;
        }

        /// <summary>
        /// Called when the client asks for datacount_p_.  Creates the filtered
        /// manifest if it does not exist yet, otherwise refreshes its counts.
        /// </summary>
        public void HandlePropsRequest(string role, JObject filterJson, string filterHash)
        {
            // Any failure here, including an invalid hash rejected by CombineManifestPath or an IO
            // error, is logged and swallowed, so callers never see an exception and a missing
            // manifest is simply rebuilt on the next request.
            try
            {
                var spec = FilterSpec.FromJson(filterJson);
                // An empty filter produces no manifest at all, and specByHash is left untouched.
                if (spec.IsEmpty()) return;
                specByHash[filterHash] = spec;
                // Null means the audit root or the role folder is missing, or the role name would
                // point outside the audit root.
                string? roleDir = ResolveRoleDir(role);
                if (roleDir == null) return;

                string manifestPath = GetPropsManifestPath(roleDir, filterHash);
                if (File.Exists(manifestPath))
                {
                    // Manifest exists — refresh the daily counts from the logs.
                    RefreshAuditCountFromTimestamp(roleDir, manifestPath, spec, filterHash);
                    return;
                }

                // Full scan of every plausible dated log with no cancellation; past days already
                // memoised for this hash are reused and not re-read.
                var (total, daily) = ComputeRoleTotals(roleDir, spec, filterHash, CancellationToken.None);
                // The props manifest carries filterSpec and filterHash but no alarmIds array.
                WriteFilteredManifest(manifestPath, total, daily, spec, filterHash, null);
                status.LogDebug($"FilteredCountCache: props manifest created hash={filterHash} role={role} total={total}");
            }
            catch (Exception ex)
            {
                status.LogException(ex, "FilteredCountCache.HandlePropsRequest failed role=" + role + " hash=" + filterHash);
            }
        }

        /// <summary>
        /// Called when the client asks for datacount_l_.  Creates the filtered
        /// manifest if it does not exist yet, otherwise refreshes its counts.
        ///
        /// <para><c>alarmIds</c> — alarm IDs for <c>cols["alarmid"]</c>.</para>
        /// <para><c>propsAlarmIds</c> — alarm IDs for <c>cols["alarmid_props"]</c>.</para>
        /// </summary>
        public void HandleLiveRequest(string role, string filterHash, List<string> alarmIds, List<string>? propsAlarmIds = null)
        {
            try
            {
                // Empty or null alarm ID lists give an empty spec, and the next line then returns
                // without writing.
                var spec = BuildLiveFilterSpec(alarmIds, propsAlarmIds);
                if (spec.IsEmpty()) return;
                specByHash[filterHash] = spec;
                string? roleDir = ResolveRoleDir(role);
                if (roleDir == null) return;

                string manifestPath = GetLiveManifestPath(roleDir, filterHash);
                if (File.Exists(manifestPath))
                {
                    RefreshAuditCountFromTimestamp(roleDir, manifestPath, spec, filterHash);
                    return;
                }

                var (total, daily) = ComputeRoleTotals(roleDir, spec, filterHash, CancellationToken.None);
                // Only the plain alarmIds list is copied into the manifest's alarmIds field;
                // propsAlarmIds is kept only inside filterSpec.cols.
                WriteFilteredManifest(manifestPath, total, daily, spec, filterHash, null, alarmIds);
                status.LogDebug($"FilteredCountCache: live manifest created hash={filterHash} role={role} total={total}");
            }
            catch (Exception ex)
            {
                status.LogException(ex, "FilteredCountCache.HandleLiveRequest failed role=" + role + " hash=" + filterHash);
            }
        }

        /// <summary>
        /// Deletes all <c>datacount_l_</c> manifests in the audit and alarm
        /// directories and their role sub-directories.  Rate-limited to once
        /// per 24h.  They are recreated on the next request.
        /// </summary>
        public void DailyCleanupLive()
        {
            // Example: a run at 10:00 UTC followed by a call at 09:59 UTC the next day gives about
            // 23.98 hours, so the call returns without deleting anything.
            var elapsed = DateTime.UtcNow - lastLiveCleanupUtc;
            if (elapsed.TotalHours < 24) return;
            // The stamp is set before any deletion, so even if every delete fails, the next
            // attempt still waits another 24 hours.
            lastLiveCleanupUtc = DateTime.UtcNow;

            int deleted = 0;

            // his.log.audit
            string auditRoot = Path.Combine(deviceUrl, "his.log.audit");
            if (Directory.Exists(auditRoot))
            {
                try
                {
                    // Covers the audit root itself and each immediate sub-directory; deeper
                    // folders are not visited.
                    deleted += CleanupLiveFiles(auditRoot);
                    foreach (string roleSub in Directory.GetDirectories(auditRoot))
                        deleted += CleanupLiveFiles(roleSub);
                }
                catch (Exception e) { status.LogException(e, "FilteredCountCache.DailyCleanupLive failed (audit)"); }
            }

            // his.log.alarm
            string alarmRoot = Path.Combine(deviceUrl, "his.log.alarm");
            if (Directory.Exists(alarmRoot))
            {
                try
                {
                    // Same sweep as the audit tree, applied to the alarm root and its immediate
                    // sub-directories.
                    deleted += CleanupLiveFiles(alarmRoot);
                    foreach (string roleSub in Directory.GetDirectories(alarmRoot))
                        deleted += CleanupLiveFiles(roleSub);
                }
                catch (Exception e) { status.LogException(e, "FilteredCountCache.DailyCleanupLive failed (alarm)"); }
            }

            // The count covers only files that were actually deleted; failed deletes are not
            // included.
            if (deleted > 0)
                status.LogDebug($"FilteredCountCache: daily cleanup removed {deleted} live filter files");

            // Also evict stale incremental cache entries (yesterday's date in cache key)
            {
                // Computes the previous UTC day as yyyyMMdd. Only cache keys carrying exactly that
                // date are evicted: a run on UTC day D removes entries for D-1, and entries for
                // other dates stay.
                DateTime yUtc = DateTime.UtcNow;
                yUtc = yUtc.AddDays(-1);
                string yesterday = yUtc.ToString("yyyyMMdd");
                // Iterates over a snapshot of the keys, so removals during the loop do not disturb
                // enumeration.
                foreach (var key in cache.Keys.ToList())
                {
                    if (key.date == yesterday)
                        cache.TryRemove(key, out _);
                }
            }
        }

        /// <summary>Deletes datacount_l_*.json files in <paramref name="directory"/>.</summary>
        private static int CleanupLiveFiles(string directory)
        {
            // Each file delete is tried on its own; a file that cannot be removed is skipped
            // silently and not counted. A failure to enumerate the directory returns whatever
            // count was reached.
            int deleted = 0;
            try
            {
                foreach (string f in Directory.EnumerateFiles(directory, "datacount_l_*.json"))
                {
                    try { File.Delete(f); deleted++; } catch { }
                }
            }
            catch { }
            return deleted;
        }

        /// <summary>
        /// Incremental update driven by changes in the daily data-count manifest.
        ///
        /// <para>A count change for date D in the daily manifest means the log
        /// file for D changed; those dates and today are re-evaluated for every
        /// <c>datacount_p_</c> and <c>datacount_l_</c> manifest.</para>
        /// </summary>
        public void IncrementalUpdateProps(string roleDir)
        {
            // Cleanup first (rate-limited to once per 24 h internally).
            DailyCleanupLive();

            // The null and existence check comes after the cleanup, so the cleanup runs even when
            // this role directory is invalid.
            if (roleDir == null || !Directory.Exists(roleDir)) return;

            string todayUtc = DateTime.UtcNow.ToString("yyyyMMdd");
            // Unfiltered per-date counts for the role directory; their changes drive which dates
            // get recounted under every filter.
            var currentDaily = ManifestWriter.ReadDaily(roleDir);
            // On the first pass for a roleDir there is no stored snapshot, so this set is empty
            // and only today is processed.
            var changedDates = DetectChangedDates(roleDir, currentDaily);
            // Always include today — log may have new lines even without count change in manifest
            changedDates.Add(todayUtc);

            foreach (string date in changedDates)
            {
                // Audit logs are named yyyyMMdd.log; a date with no such file is skipped, so this
                // loop leaves that date's entries in the filtered manifests as they are.
                string logFile = Path.Combine(roleDir, date + ".log");
                if (!File.Exists(logFile)) continue;
                // Props manifests are updated first, then live manifests, with the same per-file
                // routine.
                IncrementalUpdateFilterManifests(roleDir, date, logFile, "datacount_p_*.json");
                IncrementalUpdateFilterManifests(roleDir, date, logFile, "datacount_l_*.json");
            }

            // The snapshot is stored only after all dates are processed, and the next pass diffs
            // against it.
            lastKnownManifest[roleDir] = currentDaily;
        }

        /// <summary>
        /// Per-directory copies of the unfiltered daily counts from the last incremental pass, one
        /// map for audit and one for alarm, so the two passes never compare against each other's
        /// data.
        /// </summary>
        private readonly ConcurrentDictionary<string, Dictionary<string, long>> lastKnownManifest = new();
        private readonly ConcurrentDictionary<string, Dictionary<string, long>> lastKnownAlarmManifest = new();

        private HashSet<string> DetectChangedDates(
            string roleDir,
            Dictionary<string, long> currentDaily)
        {
            // Returns an empty set when no snapshot exists yet. Otherwise it adds each date whose
            // count differs or is new, and each date that has vanished. Example: previous {A:3,
            // B:5}, current {B:6, C:1} gives {A, B, C}.
            var changed = new HashSet<string>();
            if (!lastKnownManifest.TryGetValue(roleDir, out var prev))
                return changed;

            foreach (var (date, cnt) in currentDaily)
            {
                if (!prev.TryGetValue(date, out long prevCnt) || prevCnt != cnt)
                    changed.Add(date);
            }
            // Dates that disappeared entirely (log deleted)
            foreach (string date in prev.Keys)
            {
                if (!currentDaily.ContainsKey(date))
                    changed.Add(date);
            }
            return changed;
        }

        private void IncrementalUpdateFilterManifests(string roleDir, string todayUtc, string todayFile, string pattern)
        {
            try
            {
                // The file list is snapshotted before the loop because each manifest is rewritten
                // inside it.
                foreach (string manifestPath in Directory.EnumerateFiles(roleDir, pattern,
                    SearchOption.TopDirectoryOnly).ToList())
                {
                    try
                    {
                        // A manifest without a filterHash or filterSpec, or one that cannot be
                        // parsed, is skipped without any log entry.
                        var (spec, hash) = ReadFilterSpecFromManifest(manifestPath);
                        if (spec == null || hash == null) continue;
                        specByHash[hash] = spec;

                        // Counts matches of the stored spec in this single day's log file.
                        long todayCount = FilterEvaluator.CountInFile(
                            todayFile, spec, msgs, 10);

                        // The memo is overwritten with this fresh count even when the date is
                        // today, unlike ComputeForDate, which never caches today.
                        cache[(hash, roleDir, todayUtc)] = todayCount;

                        // Update the filtered manifest in-place
                        var updated = ReadManifestDaily(manifestPath);
                        // A zero count removes the date, so the daily object only ever holds
                        // positive counts.
                        if (todayCount > 0)
                            updated[todayUtc] = todayCount;
                        else
                            updated.Remove(todayUtc);
                        // The total is recomputed from every daily entry, not adjusted by a delta,
                        // so earlier days stored in the file still count toward it.
                        long newTotal = 0; foreach (var v in updated.Values) newTotal += v;

                        // Written unconditionally, even when the count is unchanged, so ts is
                        // refreshed on every incremental pass.
                        WriteFilteredManifest(manifestPath, newTotal, updated, spec, hash);
                    }
                    catch (Exception perFile)
                    {
                        // A failing manifest is logged and the loop moves on to the next one, so
                        // one corrupt file does not block the rest.
                        status.LogException(perFile, "FilteredCountCache.IncrementalUpdateFilterManifests failed for " + Path.GetFileName(manifestPath));
                    }
                }
            }
            catch (Exception ex)
            {
                status.LogException(ex, "FilteredCountCache.IncrementalUpdateFilterManifests(" + pattern + ") failed for roleDir=" + roleDir);
            }
        }

        /// <summary>
        /// Invalidates cache entries and rescans log files for specific
        /// dates, then updates every filtered manifest accordingly.
        ///
        /// <para>The caller already knows which dates were touched by the
        /// accumulate pass.</para>
        /// </summary>
        public void InvalidateAndRescanDates(string roleDir, IEnumerable<string> dates)
        {
            // A null directory, null dates or an empty date set returns without evicting anything
            // or touching the disk.
            if (roleDir == null || dates == null) return;
            var dateSet = new HashSet<string>(dates);
            if (dateSet.Count == 0) return;

            // 1. Evict cache entries for these dates so re-evaluation
            //    reads from disk rather than returning stale memoised
            //    counts.
            foreach (var key in cache.Keys.ToList())
            {
                // Evicts entries only for this role directory; the same dates in other directories
                // keep their memoised counts.
                if (key.roleDir != roleDir) continue;
                if (dateSet.Contains(key.date))
                    cache.TryRemove(key, out _);
            }

            // 2. Walk every filtered manifest for this role.  Re-evaluate
            //    only the touched dates; rewrite the manifest once with all
            //    changes batched.
            try
            {
                foreach (string manifestPath in Directory.EnumerateFiles(
                    roleDir, "datacount_p_*.json",
                    SearchOption.TopDirectoryOnly).ToList())
                {
                    try
                    {
                        // Manifests missing the stored spec or hash are skipped, because the
                        // counts cannot be recomputed without them.
                        var (spec, hash) = ReadFilterSpecFromManifest(manifestPath);
                        if (spec == null || hash == null) continue;

                        var daily = ReadManifestDaily(manifestPath);
                        bool modified = false;

                        // Each touched date's log is re-read once per manifest, so the cost grows
                        // with manifests times dates.
                        foreach (string date in dateSet)
                        {
                            string logFile = Path.Combine(roleDir, date + ".log");
                            long newCount = 0;
                            // A date whose log file no longer exists counts as zero, which removes
                            // it from the daily object below.
                            if (File.Exists(logFile))
                                newCount = FilterEvaluator.CountInFile(
                                    logFile, spec, msgs, 10);

                            long oldCount = daily.GetValueOrDefault(date, 0);
                            // Example: stored 5 and recounted 0 removes the date and marks the
                            // manifest modified; stored 5 and recounted 5 changes nothing, and no
                            // cache entry is written.
                            if (newCount != oldCount)
                            {
                                if (newCount > 0) daily[date] = newCount;
                                else daily.Remove(date);
                                cache[(hash, roleDir, date)] = newCount;
                                modified = true;
                            }
                        }

                        // The file is rewritten once with all date changes batched; an unchanged
                        // manifest keeps its old ts.
                        if (modified)
                        {
                            long total = 0; foreach (var v in daily.Values) total += v;
                            WriteFilteredManifest(manifestPath, total, daily, spec, hash);
                        }
                    }
                    catch (Exception perFile)
                    {
                        status.LogException(perFile, "FilteredCountCache.InvalidateAndRescanDates failed for " + Path.GetFileName(manifestPath));
                    }
                }
            }
            catch (Exception ex)
            {
                status.LogException(ex, "FilteredCountCache.InvalidateAndRescanDates failed roleDir=" + roleDir);
            }

            // Also invalidate and rescan datacount_l_ manifests (live/alarm-ID filters)
            try
            {
                // The same recount and batch rewrite applied to the live (datacount_l_) manifests,
                // with separate error logging.
                foreach (string manifestPath in Directory.EnumerateFiles(
                    roleDir, "datacount_l_*.json",
                    SearchOption.TopDirectoryOnly).ToList())
                {
                    try
                    {
                        var (spec, hash) = ReadFilterSpecFromManifest(manifestPath);
                        if (spec == null || hash == null) continue;

                        var daily = ReadManifestDaily(manifestPath);
                        bool modified = false;

                        foreach (string date in dateSet)
                        {
                            string logFile = Path.Combine(roleDir, date + ".log");
                            long newCount = 0;
                            if (File.Exists(logFile))
                                newCount = FilterEvaluator.CountInFile(
                                    logFile, spec, msgs, 10);

                            long oldCount = daily.GetValueOrDefault(date, 0);
                            if (newCount != oldCount)
                            {
                                if (newCount > 0) daily[date] = newCount;
                                else daily.Remove(date);
                                cache[(hash, roleDir, date)] = newCount;
                                modified = true;
                            }
                        }

                        if (modified)
                        {
                            long total = 0; foreach (var v in daily.Values) total += v;
                            WriteFilteredManifest(manifestPath, total, daily, spec, hash);
                        }
                    }
                    catch (Exception perFile)
                    {
                        status.LogException(perFile, "FilteredCountCache.InvalidateAndRescanDates(live) failed for " + Path.GetFileName(manifestPath));
                    }
                }
            }
            catch (Exception ex2)
            {
                status.LogException(ex2, "FilteredCountCache.InvalidateAndRescanDates(live) failed roleDir=" + roleDir);
            }
        }

        // -------------------------------------------------------------------
        // Pure helpers
        // -------------------------------------------------------------------

        /// <summary>
        /// Builds a minimal <see cref="FilterSpec"/> from a client-supplied
        /// alarm ID list (and optional propsAlarmIds).
        ///
        /// <para>alarmIds populates <c>cols["alarmid"]</c>; propsAlarmIds
        /// populates <c>cols["alarmid_props"]</c>.</para>
        /// </summary>
        private static TORDEVAN.DXHist.FilterSpec BuildLiveFilterSpec(List<string>? alarmIds, List<string>? propsAlarmIds = null)
        {
            // Each list is added only when it is non-null and non-empty; both missing leaves the
            // spec empty, which callers treat as "do nothing".
            var spec = new TORDEVAN.DXHist.FilterSpec();
            if (alarmIds != null && alarmIds.Count > 0)
                spec.ColsCi["alarmid"] = alarmIds;

            if (propsAlarmIds != null && propsAlarmIds.Count > 0)
                spec.ColsCi["alarmid_props"] = propsAlarmIds;

            return spec;
        }

        /// <summary>
        /// Resolves <c>&lt;deviceUrl&gt;/his.log.audit</c> and (optionally)
        /// the <paramref name="role"/> sub-directory.  A no-role value maps to
        /// the bare <c>his.log.audit/</c>.  Returns null if the
        /// directory does not exist.
        /// </summary>
        private string? ResolveRoleDir(string role)
        {
            // Resolves under his.log.audit only; the alarm variant is ResolveAlarmRoleDir. A role
            // value that Common.IsNoRole accepts maps to the root itself.
            if (string.IsNullOrEmpty(deviceUrl)) return null;
            string auditRoot = Path.Combine(deviceUrl, "his.log.audit");
            if (!Directory.Exists(auditRoot)) return null;
            if (Common.IsNoRole(role)) return auditRoot;
            string roleDir = Path.Combine(auditRoot, role);
            // Rejects role values such as ".." or "a/b" whose combined path is not an immediate
            // child of the audit root.
            if (!IsDirectChildOf(auditRoot, roleDir)) return null;
            return Directory.Exists(roleDir) ? roleDir : null;
        }

        private static bool IsDirectChildOf(string root, string candidate)
        {
            // Both paths are made absolute and stripped of a trailing separator before comparing
            // the parent. The comparison is ordinal, so a difference in letter case counts as a
            // mismatch.
            string rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            string candidateFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate));
            string parent = Path.GetDirectoryName(candidateFull);
            return parent != null && string.Equals(parent, rootFull, StringComparison.Ordinal);
        }

        private static string CombineManifestPath(string roleDir, string fileName)
        {
            // A filter hash containing a directory separator changes what GetFileName returns,
            // which triggers this exception; the handlers catch and log it.
            if (Path.GetFileName(fileName) != fileName)
                throw new ArgumentException("Invalid filter hash for manifest file name.", nameof(fileName));
            return Path.Combine(roleDir, fileName);
        }

        private (long Total, Dictionary<string, long> Daily) ComputeRoleTotals(
            string roleDir, FilterSpec spec, string cacheKey, CancellationToken ct)
        {
            var daily = new Dictionary<string, long>();
            long total = 0;

            string utcToday = DateTime.UtcNow.ToString("yyyyMMdd");
            // Keeps .log files whose names, after stripping leading '!', '-' or '+', start with
            // eight digits that AuditReconciler accepts as a plausible date; any other .log name
            // is ignored.
            var files = Directory.EnumerateFiles(roleDir, "*.log", SearchOption.TopDirectoryOnly)
                .Select(p => new { path = p, date = ExtractYyyyMmDd(Path.GetFileNameWithoutExtension(p)) })
                .Where(x => x.date != null && AuditReconciler.IsPlausibleDate(x.date, manifestSanityWindowYears))
                .ToList();

            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                // Today's file may still be growing, so its count bypasses the memo and is never
                // stored in it.
                bool useCache = f.date != utcToday;   // today's count may still grow
                long count = ComputeForDate(f.path, roleDir, f.date!, spec, cacheKey, useCache, ct);
                // Zero counts add nothing to daily, and the total is the sum of every per-file
                // count.
                if (count > 0) daily[f.date!] = count;
                total += count;
            }

            return (total, daily);
        }

        private long ComputeForDate(
            string filePath, string roleDir, string yyyymmdd, FilterSpec spec,
            string cacheKey, bool useCache, CancellationToken ct)
        {
            var key = (cacheKey, roleDir, yyyymmdd);
            // Fast path without a lock when the day is already memoised.
            if (useCache && cache.TryGetValue(key, out long cached))
                return cached;

            // Takes the per-directory-and-date semaphore, then re-checks the memo, so a second
            // caller waiting on the same day reuses the first caller's result instead of
            // rescanning.
            var sem = computeLocks.GetOrAdd((roleDir, yyyymmdd), _ => new SemaphoreSlim(1, 1));
            sem.Wait(ct);
            try
            {
                if (useCache && cache.TryGetValue(key, out long cached2)) return cached2;
                // This overload takes the cancellation token, unlike the incremental passes, which
                // call the token-less form.
                long count = FilterEvaluator.CountInFile(filePath, spec, msgs, ct, 10);
                if (useCache) cache[key] = count;
                return count;
            }
            finally { sem.Release(); }
        }

        // -------------------------------------------------------------------
        // I/O — manifest writing and reading
        // -------------------------------------------------------------------

        private static void WriteFilteredManifest(
            string manifestPath, long total, Dictionary<string, long> daily,
            FilterSpec? spec, string filterHash, string? browserId = null,
            List<string>? alarmIds = null)
        {
            var dailyObj = new JObject();
            // Keys are sorted in descending ordinal order, which for yyyyMMdd strings puts the
            // newest day first.
            foreach (var kv in daily.OrderByDescending(x => x.Key, StringComparer.Ordinal))
                dailyObj[kv.Key] = kv.Value;

            var obj = new JObject
            {
                ["daily"] = dailyObj,
                ["total"] = total,
                ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            };
            // Single-filter variant header.
            if (filterHash != null) obj["filterHash"] = filterHash;
            if (browserId != null) obj["browserId"] = browserId;
            if (alarmIds != null && alarmIds.Count > 0)
                obj["alarmIds"] = new JArray(alarmIds.Cast<object>().ToArray());

            // filterSpec for incremental eval updates
            if (spec != null && filterHash != null)
            {
                var specObj = new JObject();
                if (spec.ColsCi.Count > 0)
                {
                    var ci = new JObject();
                    foreach (var kv in spec.ColsCi)
                        ci[kv.Key] = new JArray(kv.Value.Cast<object>().ToArray());
                    specObj["cols"] = ci;
                }
                if (spec.Exact.Count > 0)
                {
                    var ex = new JObject();
                    foreach (var kv in spec.Exact)
                        ex[kv.Key] = new JArray(kv.Value.Cast<object>().ToArray());
                    specObj["exact"] = ex;
                }
                if (spec.TimeRangeStart.HasValue) specObj["tStart"] = spec.TimeRangeStart.Value;
                if (spec.TimeRangeEnd.HasValue) specObj["tEnd"] = spec.TimeRangeEnd.Value;
                obj["filterSpec"] = specObj;
            }

            string dir = Path.GetDirectoryName(manifestPath)!;
            // When the target directory has vanished, the write is skipped silently and no
            // exception is raised.
            if (!Directory.Exists(dir)) return;

            // The manifest is written to a temp file first. The target is deleted before the move
            // because File.Move without an overwrite flag throws if the destination exists, so
            // between the delete and the move no manifest is present.
            string tmp = manifestPath + ".tmp";
            File.WriteAllText(tmp, obj.ToString(Newtonsoft.Json.Formatting.Indented));
            if (File.Exists(manifestPath)) File.Delete(manifestPath);
            File.Move(tmp, manifestPath);
        }

        /// <summary>
        /// Reads the filterSpec and filterHash from an existing manifest file.
        /// Used to reconstruct specs for incremental updates.
        /// </summary>
        private static (TORDEVAN.DXHist.FilterSpec? spec, string? hash) ReadFilterSpecFromManifest(string manifestPath)
        {
            try
            {
                // Any read or parse failure, empty text, or a missing filterHash or filterSpec
                // yields (null, null), which callers treat as "skip this file".
                string text = File.ReadAllText(manifestPath);
                if (string.IsNullOrWhiteSpace(text)) return (null, null);
                var root = JObject.Parse(text);
                string? hash = root["filterHash"]?.ToString();
                var specObj = root["filterSpec"] as JObject;
                if (hash == null || specObj == null) return (null, null);
                return (FilterSpec.FromJson(specObj), hash);
            }
            catch { return (null, null); }
        }

        private static Dictionary<string, long> ReadManifestDaily(string manifestPath)
        {
            var result = new Dictionary<string, long>();
            // Unlike ReadFilterSpecFromManifest, this lets IO and JSON errors propagate; the
            // per-file catch blocks in the callers handle them.
            string text = File.ReadAllText(manifestPath);
            if (string.IsNullOrWhiteSpace(text)) return result;
            var root = JObject.Parse(text);
            var daily = root["daily"] as JObject;
            if (daily == null) return result;
            foreach (var kvp in daily)
            {
                if (kvp.Value == null) continue;
                // Integer tokens are read directly; other tokens are parsed from their text, and
                // values that cannot be parsed are dropped.
                if (kvp.Value.Type == JTokenType.Integer)
                    result[kvp.Key] = kvp.Value.Value<long>();
                else if (long.TryParse(kvp.Value.ToString(), out long v))
                    result[kvp.Key] = v;
            }
            return result;
        }

        /// <summary>
        /// Refreshes the daily counts in an existing <c>datacount_*.json</c>
        /// manifest by re-evaluating the log files dated on or after the day
        /// of the manifest's <c>ts</c>.
        ///
        /// Called on every client request when the manifest already exists.
        /// Count is evaluated directly from the log using the stored filterSpec
        /// and filterHash — same method as HandlePropsRequest/HandleLiveRequest.
        /// </summary>
        private bool RefreshAuditCountFromTimestamp(string roleDir, string manifestPath, FilterSpec spec, string filterHash)
        {
            JObject root;
            // An unreadable, empty or malformed manifest returns false and is left on disk
            // unchanged.
            try
            {
                string text = File.ReadAllText(manifestPath);
                if (string.IsNullOrWhiteSpace(text)) return false;
                root = JObject.Parse(text);
            }
            catch { return false; }

            // --- start day from manifest "ts" ---
            var tsToken = root["ts"];
            long tsMs = 0;
            if (tsToken != null && tsToken.Type == JTokenType.Integer)
                tsMs = tsToken.Value<long>();
            // A missing, non-integer or non-positive ts starts the scan at today. Otherwise the
            // scan starts at the UTC calendar day of ts, so a ts late on day D recounts D and
            // every later day.
            string startDateUtc = tsMs <= 0
                ? DateTime.UtcNow.ToString("yyyyMMdd")
                : DateTimeOffset.FromUnixTimeMilliseconds(tsMs).UtcDateTime.Date.ToString("yyyyMMdd");

            var daily = root["daily"] as JObject ?? new JObject();
            bool changed = false;

            // Iterate plausible log files dated on or after the ts day
            foreach (var day in Directory.EnumerateFiles(roleDir, "*.log", SearchOption.TopDirectoryOnly)
                .Select(p => new { path = p, date = ExtractYyyyMmDd(Path.GetFileNameWithoutExtension(p)) })
                .Where(x => x.date != null
                            && string.Compare(x.date, startDateUtc, StringComparison.Ordinal) >= 0
                            && AuditReconciler.IsPlausibleDate(x.date!, manifestSanityWindowYears))
                .ToList())
            {
                // Every selected day is recounted from disk, even when the memo already holds a
                // value for it.
                long count = FilterEvaluator.CountInFile(day.path, spec, msgs, 10);
                // Today is memoised here too, even though the full-scan path never caches it.
                cache[(filterHash, roleDir, day.date!)] = count;
                // The JObject indexer returns null for a missing date, which is treated as a
                // previous count of zero.
                var prevToken = daily[day.date!];
                long prev = prevToken == null ? 0L : prevToken.Value<long>();
                if (count != prev)
                {
                    changed = true;
                    if (count > 0) daily[day.date!] = count;
                    else daily.Remove(day.date!);
                }
            }

            // When nothing changed, the file and its ts are left as they are, so the next refresh
            // starts from the same day again.
            if (!changed) return false;

            // Recompute total from updated daily.
            long newTotal = 0;
            // The total covers every stored day, including those before the start day that were
            // not recounted.
            foreach (var p in daily.Properties()) newTotal += p.Value.Value<long>();

            root["daily"] = daily;
            root["total"] = newTotal;
            // Moving ts to now means the next refresh only recounts from today onward.
            root["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Atomic temp-write + rename (Windows-safe: delete then rename).
            string tmp = manifestPath + ".tmp";
            File.WriteAllText(tmp, root.ToString(Newtonsoft.Json.Formatting.Indented));
            if (File.Exists(manifestPath)) File.Delete(manifestPath);
            File.Move(tmp, manifestPath);
            return true;
        }

        // -------------------------------------------------------------------
        // Filename helpers.  Pure functions.
        // -------------------------------------------------------------------

        /// <summary>
        /// Returns the manifest filename for a filtered props-filter count.
        /// Format: <c>datacount_p_&lt;filterHash&gt;.json</c>.
        /// </summary>
        internal static string GetPropsManifestFileName(string filterHash)
            => "datacount_p_" + filterHash + ".json";

        /// <summary>
        /// Returns the manifest filename for a filtered alarm-ID count.
        /// Format: <c>datacount_l_&lt;filterHash&gt;.json</c>.
        /// </summary>
        internal static string GetLiveManifestFileName(string filterHash)
            => "datacount_l_" + filterHash + ".json";

        private static string GetPropsManifestPath(string roleDir, string filterHash)
            => CombineManifestPath(roleDir, GetPropsManifestFileName(filterHash));

        private static string GetLiveManifestPath(string roleDir, string filterHash)
            => CombineManifestPath(roleDir, GetLiveManifestFileName(filterHash));

        private static string? ExtractYyyyMmDd(string nameNoExt)
        {
            if (string.IsNullOrEmpty(nameNoExt)) return null;
            // Leading '!', '-' and '+' are stripped, so an alarm name like !yyyyMMdd-2 yields its
            // eight digits. Only the digit characters are checked, not whether the month or day is
            // valid.
            string trimmed = nameNoExt.TrimStart('!', '-', '+');
            if (trimmed.Length < 8) return null;
            string candidate = trimmed.Substring(0, 8);
            foreach (char c in candidate) if (c < '0' || c > '9') return null;
            return candidate;
        }

        // -------------------------------------------------------------------
        // ALARM IDX helpers — alarm events live in ``!`` files.  All scans
        // and incremental updates target the ``!`` family instead.
        // -------------------------------------------------------------------

        public void HandleAlarmPropsRequest(string role, JObject filterJson, string filterHash)
        {
            try
            {
                // Alarm counterpart of HandlePropsRequest. It resolves under his.log.alarm and
                // uses the same datacount_p_ file name in that directory.
                var spec = FilterSpec.FromJson(filterJson);
                if (spec.IsEmpty()) return;
                specByHash[filterHash] = spec;
                string? roleDir = ResolveAlarmRoleDir(role);
                if (roleDir == null) return;

                string manifestPath = GetPropsManifestPath(roleDir, filterHash);
                if (File.Exists(manifestPath))
                {
                    // Recounts both ! parts for each day on or after the ts day of the existing
                    // manifest.
                    RefreshAlarmCountFromTimestamp(roleDir, manifestPath, spec, filterHash);
                    return;
                }

                var (total, daily) = ComputeAlarmRoleTotals(roleDir, spec, filterHash, CancellationToken.None);
                WriteFilteredManifest(manifestPath, total, daily, spec, filterHash, null);
                status.LogDebug($"FilteredCountCache: alarm props manifest created hash={filterHash} role={role} total={total}");
            }
            catch (Exception ex)
            {
                status.LogException(ex, "FilteredCountCache.HandleAlarmPropsRequest failed role=" + role + " hash=" + filterHash);
            }
        }

        public void HandleAlarmLiveRequest(string role, string filterHash, List<string> alarmIds, List<string>? propsAlarmIds = null)
        {
            try
            {
                // Alarm counterpart of HandleLiveRequest; the manifest gets the same datacount_l_
                // name, placed under the alarm tree.
                var spec = BuildLiveFilterSpec(alarmIds, propsAlarmIds);
                if (spec.IsEmpty()) return;
                specByHash[filterHash] = spec;
                string? roleDir = ResolveAlarmRoleDir(role);
                if (roleDir == null) return;

                string manifestPath = GetLiveManifestPath(roleDir, filterHash);
                if (File.Exists(manifestPath))
                {
                    RefreshAlarmCountFromTimestamp(roleDir, manifestPath, spec, filterHash);
                    return;
                }

                var (total, daily) = ComputeAlarmRoleTotals(roleDir, spec, filterHash, CancellationToken.None);
                // As on the audit side, the plain alarm ID list is copied into the manifest's
                // alarmIds field.
                WriteFilteredManifest(manifestPath, total, daily, spec, filterHash, null, alarmIds);
                status.LogDebug($"FilteredCountCache: alarm live manifest created hash={filterHash} role={role} total={total}");
            }
            catch (Exception ex)
            {
                status.LogException(ex, "FilteredCountCache.HandleAlarmLiveRequest failed role=" + role + " hash=" + filterHash);
            }
        }

        /// <summary>
        /// Unlike IncrementalUpdateProps, this pass does not trigger DailyCleanupLive.
        /// </summary>
        public void IncrementalUpdateAlarmProps(string roleDir)
        {
            if (roleDir == null || !Directory.Exists(roleDir)) return;

            string todayUtc = DateTime.UtcNow.ToString("yyyyMMdd");
            var currentDaily = ManifestWriter.ReadDaily(roleDir);
            // Diffs against the alarm snapshot, so the audit and alarm passes track their previous
            // counts separately.
            var changedDates = DetectAlarmChangedDates(roleDir, currentDaily);
            // Always include today.
            changedDates.Add(todayUtc);

            foreach (string date in changedDates)
            {
                // Only part files !yyyyMMdd-1.log and !yyyyMMdd-2.log are considered here; each
                // part that exists triggers an update, and each update counts both parts.
                for (int part = 1; part <= 2; part++)
                {
                    string logFile = Path.Combine(roleDir, $"!{date}-{part}.log");
                    if (!File.Exists(logFile)) continue;
                    IncrementalUpdateAlarmFilterManifests(roleDir, date, logFile, "datacount_p_*.json");
                    IncrementalUpdateAlarmFilterManifests(roleDir, date, logFile, "datacount_l_*.json");
                }
            }

            // Saved after processing, so the next alarm pass compares against these counts.
            lastKnownAlarmManifest[roleDir] = currentDaily;
        }

        /// <summary>
        /// Same diff as DetectChangedDates: empty on the first pass, otherwise new, changed and
        /// vanished dates.
        /// </summary>
        private HashSet<string> DetectAlarmChangedDates(string roleDir, Dictionary<string, long> currentDaily)
        {
            var changed = new HashSet<string>();
            if (!lastKnownAlarmManifest.TryGetValue(roleDir, out var prev))
                return changed;

            foreach (var (date, cnt) in currentDaily)
            {
                if (!prev.TryGetValue(date, out long prevCnt) || prevCnt != cnt)
                    changed.Add(date);
            }
            foreach (string date in prev.Keys)
            {
                if (!currentDaily.ContainsKey(date))
                    changed.Add(date);
            }
            return changed;
        }

        private void IncrementalUpdateAlarmFilterManifests(string roleDir, string date, string logFile, string pattern)
        {
            try
            {
                foreach (string manifestPath in Directory.EnumerateFiles(roleDir, pattern,
                    SearchOption.TopDirectoryOnly).ToList())
                {
                    try
                    {
                        // Unreadable manifests or ones without a stored spec and hash are skipped.
                        var (spec, hash) = ReadFilterSpecFromManifest(manifestPath);
                        if (spec == null || hash == null) continue;

                        var ct = CancellationToken.None;
                        // The cancellation token is never signalled here, and the sanity window is
                        // forwarded for CountAlarmInFile to use.
                        long count = FilterEvaluator.CountAlarmInFile(
                            logFile, spec, msgs, ct, manifestSanityWindowYears);

                        // Also count the other !-part for this date
                        string otherLog = logFile.Contains("-1.log")
                            ? logFile.Replace("-1.log", "-2.log")
                            : logFile.Replace("-2.log", "-1.log");
                        if (File.Exists(otherLog))
                            count += FilterEvaluator.CountAlarmInFile(
                                otherLog, spec, msgs, ct, manifestSanityWindowYears);

                        var manifestRoot = JObject.Parse(File.ReadAllText(manifestPath));
                        var daily = manifestRoot["daily"] as JObject ?? new JObject();
                        var prevToken = daily[date];
                        long prev = prevToken == null ? 0L : prevToken.Value<long>();
                        // An equal count skips the rewrite, so ts only moves when the day's count
                        // actually changes.
                        if (count == prev) continue;

                        if (count > 0) daily[date] = count;
                        else daily.Remove(date);

                        long total = 0;
                        // The total is rebuilt from every daily entry, assuming each value is an
                        // integer token.
                        foreach (var p in daily.Properties()) total += p.Value.Value<long>();

                        manifestRoot["daily"] = daily;
                        manifestRoot["total"] = total;
                        manifestRoot["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

                        string tmp = manifestPath + ".tmp";
                        File.WriteAllText(tmp, manifestRoot.ToString(Newtonsoft.Json.Formatting.Indented));
                        if (File.Exists(manifestPath)) File.Delete(manifestPath);
                        File.Move(tmp, manifestPath);
                    }
                    catch { }
                }
            }
            catch { }
        }

        private string? ResolveAlarmRoleDir(string role)
        {
            if (string.IsNullOrEmpty(deviceUrl)) return null;
            string alarmRoot = Path.Combine(deviceUrl, "his.log.alarm");
            if (!Directory.Exists(alarmRoot)) return null;
            // A role value that Common.IsNoRole accepts maps to the alarm root; any other role
            // must be an existing immediate sub-folder.
            if (Common.IsNoRole(role)) return alarmRoot;
            string roleDir = Path.Combine(alarmRoot, role);
            if (!IsDirectChildOf(alarmRoot, roleDir)) return null;
            return Directory.Exists(roleDir) ? roleDir : null;
        }

        private (long Total, Dictionary<string, long> Daily) ComputeAlarmRoleTotals(
            string roleDir, FilterSpec spec, string cacheKey, CancellationToken ct)
        {
            var daily = new Dictionary<string, long>();
            long total = 0;

            string utcToday = DateTime.UtcNow.ToString("yyyyMMdd");
            // Takes every .log file whose name starts with '!', excluding names ending in
            // _sql.log, and keeps those with an eight-digit date prefix; unlike the audit scan,
            // there is no plausibility filter here.
            var files = Directory.EnumerateFiles(roleDir, "!*.log", SearchOption.TopDirectoryOnly)
                .Where(f => !f.EndsWith("_sql.log"))
                .Select(p => new { path = p, date = ExtractYyyyMmDd(Path.GetFileNameWithoutExtension(p)) })
                .Where(x => x.date != null)
                .ToList();

            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                // Each part file is counted separately and then summed into its date. Example:
                // parts with 3 and 4 matches give daily 7 and add 7 to the total.
                bool useCache = f.date != utcToday;
                long count = ComputeAlarmForDate(f.path, roleDir, f.date!, spec, cacheKey, useCache, ct);
                if (count > 0)
                {
                    if (!daily.ContainsKey(f.date!)) daily[f.date!] = 0;
                    daily[f.date!] += count;
                }
                total += count;
            }

            return (total, daily);
        }

        private long ComputeAlarmForDate(
            string filePath, string roleDir, string yyyymmdd, FilterSpec spec,
            string cacheKey, bool useCache, CancellationToken ct)
        {
            // One entry per file: a date can have several ! parts.
            var key = ("alm_" + cacheKey + ":" + Path.GetFileName(filePath), roleDir, yyyymmdd);
            // Part files of past days are memoised per file; today's parts are always recounted.
            if (useCache && cache.TryGetValue(key, out long cached))
                return cached;

            // All part files of one date share a single semaphore, so their counts run one after
            // another.
            var sem = computeLocks.GetOrAdd((roleDir, yyyymmdd), _ => new SemaphoreSlim(1, 1));
            sem.Wait(ct);
            try
            {
                if (useCache && cache.TryGetValue(key, out long cached2)) return cached2;
                // Passes the sanity window through; the count for this single part file is
                // returned unsummed.
                long count = FilterEvaluator.CountAlarmInFile(filePath, spec, msgs, ct, manifestSanityWindowYears);
                if (useCache) cache[key] = count;
                return count;
            }
            finally { sem.Release(); }
        }

        private bool RefreshAlarmCountFromTimestamp(string roleDir, string manifestPath, FilterSpec spec, string filterHash)
        {
            JObject root;
            try
            {
                string text = File.ReadAllText(manifestPath);
                if (string.IsNullOrWhiteSpace(text)) return false;
                root = JObject.Parse(text);
            }
            catch { return false; }

            var tsToken = root["ts"];
            long tsMs = 0;
            if (tsToken != null && tsToken.Type == JTokenType.Integer)
                tsMs = tsToken.Value<long>();
            // Same start-day rule as the audit refresh: no usable ts means today, otherwise the
            // UTC day of ts.
            string startDateUtc = tsMs <= 0
                ? DateTime.UtcNow.ToString("yyyyMMdd")
                : DateTimeOffset.FromUnixTimeMilliseconds(tsMs).UtcDateTime.Date.ToString("yyyyMMdd");

            var daily = root["daily"] as JObject ?? new JObject();
            bool changed = false;
            var ct = CancellationToken.None;

            foreach (string date in Directory.EnumerateFiles(roleDir, "!*.log", SearchOption.TopDirectoryOnly)
                .Where(f => !f.EndsWith("_sql.log"))
                .Select(p => ExtractYyyyMmDd(Path.GetFileNameWithoutExtension(p)))
                .Where(d => d != null
                            && string.Compare(d, startDateUtc, StringComparison.Ordinal) >= 0)
                .Distinct()
                .ToList())
            {
                long count = 0;
                // Only parts 1 and 2 are summed for each selected date.
                for (int part = 1; part <= 2; part++)
                {
                    string logFile = Path.Combine(roleDir, $"!{date}-{part}.log");
                    if (File.Exists(logFile))
                        count += FilterEvaluator.CountAlarmInFile(logFile, spec, msgs, ct, manifestSanityWindowYears);
                }

                var prevToken = daily[date];
                long prev = prevToken == null ? 0L : prevToken.Value<long>();

                // This per-date total is stored under "alm_" plus the hash with no file suffix, so
                // it is kept apart from the per-file entries that ComputeAlarmForDate looks up.
                cache[("alm_" + filterHash, roleDir, date)] = count;

                if (count != prev)
                {
                    changed = true;
                    if (count > 0) daily[date] = count;
                    else daily.Remove(date);
                }
            }

            // An unchanged manifest keeps its old ts and contents.
            if (!changed) return false;

            long total = 0;
            foreach (var p in daily.Properties()) total += p.Value.Value<long>();

            root["daily"] = daily;
            root["total"] = total;
            root["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // Same temp-write, delete and move sequence as WriteFilteredManifest, keeping every
            // other field of the original JSON.
            string tmp = manifestPath + ".tmp";
            File.WriteAllText(tmp, root.ToString(Newtonsoft.Json.Formatting.Indented));
            if (File.Exists(manifestPath)) File.Delete(manifestPath);
            File.Move(tmp, manifestPath);
            return true;
        }
    }
}
