using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TORDEVAN;
using MoreLinq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORDEVAN.DXHist;

namespace dxhisagg {
  /// <summary>
  /// Idempotent reconciliation pass over the his.log.audit tree.
  /// </summary>
  /// <remarks>
  /// PROBLEM
  /// -------
  /// Audit logs arrive at the central in real time, so an event that occurred on day D
  /// can show up in another day's file, and per-day counts built from those files
  /// end up attributed to the wrong day.
  ///
  /// FIX
  /// ---
  /// For every role directory (plus the legacy root-level files), `_sql` backfill files
  /// are first merged into their canonical YYYYMMDD.log. Then every YYYYMMDD.log except
  /// today's is read and each event row (row[0] = epoch ms) is compared with the file date:
  ///
  /// - Row date equals the file date: kept.
  /// - Row date is today UTC: kept, counted as SkippedForwardToToday.
  /// - Row date outside the plausibility window: kept, counted as SkippedImplausible.
  /// - Otherwise: moved to the row date's file (appended, created on demand).
  ///
  /// Afterwards:
  /// - Repeated (group key, epoch) rows inside each canonical date file are moved to a
  ///   `.dup` companion file.
  /// - When anything changed, the manifest is regenerated from the files; otherwise, if
  ///   the role holds implausible dates, those entries are filtered out of the manifest.
  /// - The affected dates are invalidated in the device's filtered count cache.
  ///
  /// IDEMPOTENT
  /// ----------
  /// Once rows sit in the file of their own date, a second run finds nothing to move.
  /// </remarks>
  static class AuditReconciler {
    public static void RunForDevice(AggregationConfigTask device, TORDEVAN.Status status) {
      if (device == null || string.IsNullOrEmpty(device.url)) return;
      string auditDir = Path.Combine(device.url, "his.log.audit");
      if (!Directory.Exists(auditDir)) return;

      // todayUtc is fixed once per run, so a pass that spans midnight UTC keeps treating the
      // earlier day as today in every role.
      string todayUtc = DateTime.UtcNow.ToString("yyyyMMdd");
      // A negative configured window is treated as 0.
      int    windowYears = Math.Max(0, device.manifestSanityWindowYears);

      // System + web roles, same shape as AuditCheckupLatest.
      var roleDirs = Directory.GetDirectories(auditDir).ToList();
      // The root is scanned with TopDirectoryOnly later, so its role subdirectories are not
      // processed twice.
      roleDirs.Add(auditDir);  // Legacy root-level files

      status.LogInformation($"Audit reconcile: START roles={roleDirs.Count} today={todayUtc}");

      foreach (string roleDir in roleDirs) {
        try {
          var touched = ReconcileRole(roleDir, todayUtc, windowYears, status);
          // The cache is invalidated only for dates whose files changed.
          if (touched.Count > 0 && device.filteredCountCache != null) {
            device.filteredCountCache.InvalidateAndRescanDates(roleDir, touched);
          }
        } catch (Exception ex) {
          // A failure in one role is logged and does not stop the remaining roles.
          status.LogException(ex, $"Audit reconcile failed for {roleDir}");
        }
      }

      status.LogInformation($"Audit reconcile: END roles={roleDirs.Count}");
    }

    /// <summary>
    /// One role directory. Merges `_sql` backfill files, then iterates every YYYYMMDD.log
    /// except today's; for any row whose date differs from the file date, moves it. Then
    /// removes repeated rows inside the canonical date files. When anything changed, the
    /// manifest is regenerated; otherwise implausible dates are filtered out of it.
    /// Returns the dates whose files were touched.
    /// </summary>
    static HashSet<string> ReconcileRole(string roleDir, string todayUtc, int windowYears, TORDEVAN.Status status) {
      bool roleTouched = false;
      HashSet<string> affectedDates = new HashSet<string>();
      string roleName = Path.GetFileName(roleDir);

      // Step 0: merge `_sql.log` suffixed files into their canonical counterpart.
      //
      // Backfilled rows may live in YYYYMMDD_sql.log next to the live YYYYMMDD.log, each
      // with potentially-overlapping but not identical event keys, so neither file alone
      // is comprehensive. Every existing _sql file is merged into the canonical
      // YYYYMMDD.log, deduping against existing keys, and deleted afterwards.
      //
      // After merge, the cross-date logic below sees a single canonical file per date.
      var sqlBefore = Directory.EnumerateFiles(roleDir, "*_sql.log", SearchOption.TopDirectoryOnly).ToList();
      MergeSqlSuffixedFiles(roleDir, todayUtc, status);
      // A _sql file that no longer exists was either renamed or merged and deleted. Files that
      // failed to merge, and today's file, still exist and mark nothing touched.
      foreach (var sqlPath in sqlBefore) {
        if (File.Exists(sqlPath)) continue;
        roleTouched = true;
        var mergedDate = ExtractYyyyMmDd(Path.GetFileNameWithoutExtension(sqlPath));
        if (mergedDate != null) affectedDates.Add(mergedDate);
      }

      // Collect file inventory before any rewrites.
      var files = Directory.EnumerateFiles(roleDir, "*.log", SearchOption.TopDirectoryOnly)
        .Select(path => new { path, date = ExtractYyyyMmDd(Path.GetFileNameWithoutExtension(path)) })
        .Where(x => x.date != null && x.date != todayUtc)  // Today's file is single-writer; skip.
        .OrderByDescending(x => x.date, StringComparer.Ordinal)
        .ToList();

      // Whole-role implausibility detection. When ANY file holds a date that falls
      // outside the sanity window, those specific dates are purged from the manifest
      // below. The manifest is never deleted wholesale, because legit dates from the
      // same role keep their cached counts.
      bool roleHadImplausibleFile = files.Any(c => !IsPlausibleDate(c.date, windowYears));

      int totalMoved = 0;
      int totalForward = 0;
      var sourceCounts = new Dictionary<string, int>();

      // Step 1: file-by-file row regrouping.
      foreach (var f in files) {
        var roleStat = ReconcileFile(f.path, f.date, todayUtc, windowYears, status);
        if (roleStat.RowsMoved > 0) {
          roleTouched = true;
          totalMoved += roleStat.RowsMoved;
          foreach (var d in roleStat.AffectedDates) {
            affectedDates.Add(d);
            // totalForward counts each (source file, destination date) pair once, not each row. A
            // file that moves 5 rows to D-1 and 3 rows to D-2 adds 8 to totalMoved and 2 to
            // totalForward.
            if (d != f.date) {
              // Target file received rows from a different source — invalidate it too.
              sourceCounts[d] = sourceCounts.TryGetValue(d, out var cur) ? cur + 1 : 1;
              totalForward++;
            }
          }
        }
      } // Closes  foreach (var f in files) {

      // Step 2: intra-date dedup.
      //
      // Within each canonical YYYYMMDD.log (except today's), any row whose
      // (group key, first-column epoch) was already seen earlier in the same file is
      // moved aside into a `.dup` companion for forensics.
      int totalDupsRemoved = 0;
      DedupStandaloneFiles(roleDir, todayUtc, status, ref roleTouched, ref totalDupsRemoved);

      // Regeneration already skips implausible dates, so the filter pass is needed only when
      // nothing was rewritten.
      if (roleTouched) {
        RegenerateAuditManifest(roleDir, windowYears, status);
      } else if (roleHadImplausibleFile) {
        // Even when nothing needed reconciling, the role may hold files dated far
        // outside the sanity window. Surgically filter implausible-date entries from
        // the manifest.
        FilterImplausibleFromManifest(roleDir, windowYears, status);
      }

      if (totalMoved > 0 || totalForward > 0 || totalDupsRemoved > 0) {
        status.LogInformation($"Audit reconcile: role={roleName} files={files.Count} " +
          $"movedCrossDate={totalMoved} receivedFromOther={totalForward} " +
          $"dupsRemoved={totalDupsRemoved}");
      }
      return affectedDates;
    }

    /// <summary>
    /// Remove manifest entries whose date is outside the plausibility window. The
    /// manifest is only rewritten when at least one entry was dropped.
    /// </summary>
    static void FilterImplausibleFromManifest(string roleDir, int windowYears, TORDEVAN.Status status) {
      try {
        var existing = TORDEVAN.ManifestWriter.ReadDaily(roleDir);
        // An empty or missing manifest is left as it is.
        if (existing.Count == 0) return;

        int kept = 0;
        var dropped = new List<string>();
        var filtered = new Dictionary<string, long>();
        foreach (var entry in existing) {
          if (IsPlausibleDate(entry.Key, windowYears)) {
            filtered[entry.Key] = entry.Value;
            kept++;
          } else {
            dropped.Add(entry.Key);
          }
        }
        // The manifest is rewritten only when an entry was dropped.
        if (dropped.Count == 0) return;

        TORDEVAN.ManifestWriter.Write(roleDir, filtered);
        status.LogInformation($"Audit reconcile: manifest filter for {roleDir} kept={kept} " +
          $"dropped={dropped.Count} ([{string.Join(",", dropped)}])");
      } catch (Exception ex) {
        status.LogException(ex, "Audit reconcile: manifest filter failed for " + roleDir);
      }
    }

    /// <summary>
    /// Reconcile a single file. Returns number of rows moved + the union of dates the
    /// rewrite touched (so the caller can invalidate the per-file-date cache for those
    /// dates even if they didn't appear in the file's listing block).
    /// </summary>
    internal sealed record ReconcileResult(
      int RowsMoved,
      int SkippedForwardToToday,
      int SkippedImplausible,
      HashSet<string> AffectedDates,
      bool AllReconciled);

    /// <summary>
    /// Per-file row-level reconcile. Reads every row, parses row[0] as epoch ms,
    /// computes its UTC date, and either:
    ///   1) keeps the row in this file (date matches, date is today UTC, or date is
    ///      outside the plausibility window), or
    ///   2) appends it to the destination date's file.
    ///
    /// Today's file is skipped entirely by the caller. The destination file is created
    /// on demand if absent (so no empty files). Moved rows are appended as they are;
    /// duplicates are cleaned up later by the dedup pass.
    ///
    /// Safety: if reading or rewriting the source fails, nothing is appended to the
    /// destinations. The rewrite goes through a temp file that replaces the source.
    /// </summary>
    static ReconcileResult ReconcileFile(string srcPath, string srcDate, string todayUtc, int windowYears, TORDEVAN.Status status) {
      string dir = Path.GetDirectoryName(srcPath);
      int moved = 0;
      int skippedForward = 0;
      int skippedImplausible = 0;
      HashSet<string> affected = new HashSet<string>();

      // Read all rows up front. We rewrite the source in-place at the end via temp.
      // For the source-file rewrite we keep the original structure: JObject per line
      // with arrays per event group; rows that move out are removed from their array.
      Dictionary<string, Dictionary<string, JArray>> perDestByGroup =
        new Dictionary<string, Dictionary<string, JArray>>();

      List<string> rewrittenLines = new List<string>();
      string[] srcLines;
      try {
        srcLines = File.ReadAllLines(srcPath);
      } catch (Exception ex) {
        status.LogWarning("Audit reconcile: cannot read " + srcPath + ": " + ex.Message);
        // Nothing has been moved yet, so a read failure leaves the file as it was.
        return new ReconcileResult(0, 0, 0, affected, false);
      }

      foreach (string line in srcLines) {
        // Blank and unparsable lines are passed through untouched, so they survive the rewrite.
        if (string.IsNullOrWhiteSpace(line)) { rewrittenLines.Add(line); continue; }
        JObject outerObj;
        try { outerObj = JObject.Parse(line); }
        catch { rewrittenLines.Add(line); continue; }

        bool changed = false;
        var newOuter = new JObject();
        foreach (var prop in outerObj.Properties()) {
          // Non-array properties are copied through unchanged.
          if (!(prop.Value is JArray groupArr)) { newOuter[prop.Name] = prop.Value; continue; }

          var keepGroup = new JArray();
          foreach (var evt in groupArr) {
            if (!(evt is JArray evtArr) || evtArr.Count < 1) { keepGroup.Add(evt); continue; }
            long epoch;
            if (!TryExtractEpochMs(evtArr[0], out epoch)) { keepGroup.Add(evt); continue; }
            // FromUnixTimeMilliseconds throws outside the DateTimeOffset range, so such epochs are
            // screened first and kept in place as implausible.
            if (epoch < DateTimeOffset.MinValue.ToUnixTimeMilliseconds() || epoch > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds()) {
              keepGroup.Add(evt); skippedImplausible++; continue;
            }
            string rowDate = DateTimeOffset.FromUnixTimeMilliseconds(epoch).UtcDateTime.ToString("yyyyMMdd");

            // The caller never passes today's file, so a row matching srcDate is never today's.
            // Today's rows are held back, because today's file has a single writer.
            if (rowDate == srcDate) { keepGroup.Add(evt); continue; }
            if (rowDate == todayUtc) { keepGroup.Add(evt); skippedForward++; continue; }
            if (!IsPlausibleDate(rowDate, windowYears)) { keepGroup.Add(evt); skippedImplausible++; continue; }

            // Move to destination date's file.
            if (!perDestByGroup.TryGetValue(rowDate, out var dest)) {
              dest = new Dictionary<string, JArray>();
              perDestByGroup[rowDate] = dest;
            }
            if (!dest.TryGetValue(prop.Name, out var destGroup)) {
              destGroup = new JArray();
              dest[prop.Name] = destGroup;
            }
            destGroup.Add(evt);
            moved++;
            changed = true;
            affected.Add(rowDate);
          }

          // An emptied group is left out of the rewritten line instead of being written as an
          // empty array.
          if (keepGroup.Count > 0) newOuter[prop.Name] = keepGroup;
          else changed = true;  // Group fully moved, drop the wrapper.
        }

        if (changed) {
          if (newOuter.Count > 0) rewrittenLines.Add(newOuter.ToString(Formatting.None));
          // Else: empty outer line, drop entirely.
        } else {
          // Unchanged lines keep their exact original text. Only changed lines are re-serialized
          // in compact form.
          rewrittenLines.Add(line);
        }
      }

      // When nothing moved, perDestByGroup is empty and the source is not rewritten.
      if (moved > 0) {
        // Atomic-ish: write tmp, rename, then append to destinations.
        affected.Add(srcDate);  // The source file's overall group counts shift even when
                                // the affected dates list didn't include srcDate.
        try {
          string tmp = srcPath + ".tmp";
          File.WriteAllLines(tmp, rewrittenLines);
          // File.Move without an overwrite flag fails when the target exists, so the old file is
          // deleted first. Between the delete and the move, only the .tmp copy holds the data.
          if (File.Exists(srcPath)) File.Delete(srcPath);
          File.Move(tmp, srcPath);
        } catch (Exception ex) {
          status.LogException(ex, "Audit reconcile: failed to rewrite " + srcPath);
          // The return happens before the append loop, so on a failed rewrite no destination
          // receives rows.
          return new ReconcileResult(0, skippedForward, skippedImplausible, new HashSet<string>(), false);
        }
      }

      // Append to destination files.
      foreach (var (destDate, destGroups) in perDestByGroup) {
        string destPath = Path.Combine(dir, destDate + ".log");
        JObject appendOuter = new JObject();
        foreach (var (gname, garr) in destGroups) appendOuter[gname] = garr;
        string appendLine = appendOuter.ToString(Formatting.None) + Environment.NewLine;
        try {
          File.AppendAllText(destPath, appendLine);
        } catch (Exception ex) {
          status.LogException(ex, "Audit reconcile: failed to append to " + destPath);
          // Rows that could not be appended go back to the source as one extra line, because the
          // source was already rewritten without them. If this append also throws, the exception
          // leaves ReconcileFile and is caught per role in RunForDevice.
          File.AppendAllText(srcPath, appendLine);  // Put the rows back into their source file.
          // Only this destination's rows are subtracted. Destinations appended earlier in the loop
          // stay counted.
          moved -= destGroups.Values.Sum(g => g.Count);
          affected.Remove(destDate);
        }
      }

      return new ReconcileResult(
        moved,
        skippedForward,
        skippedImplausible,
        affected,
        skippedForward == 0 && skippedImplausible == 0);
    }

    /// <summary>
    /// Merge every <c>YYYYMMDD_sql.log</c> file in the role directory into its
    /// canonical <c>YYYYMMDD.log</c>, deduping lines against the existing canonical
    /// content by the key from <see cref="TryExtractDedupKey"/>. Then delete the
    /// _sql file. If the canonical file does not exist, the _sql file is moved
    /// (renamed) to canonical and no merge logic runs. Today's _sql file is skipped.
    /// </summary>
    static void MergeSqlSuffixedFiles(string roleDir, string todayUtc, TORDEVAN.Status status) {
      List<string> sqlFiles;
      try {
        sqlFiles = Directory.EnumerateFiles(roleDir, "*_sql.log", SearchOption.TopDirectoryOnly)
                            .ToList();
      } catch (Exception ex) {
        status.LogException(ex, "Audit reconcile: failed to enumerate _sql.log in " + roleDir);
        return;
      }

      foreach (string sqlPath in sqlFiles) {
        try {
          string stem = Path.GetFileNameWithoutExtension(sqlPath);
          if (!stem.EndsWith("_sql", StringComparison.Ordinal)) continue;  // Defensive; the glob already filtered.
          string dateStr = stem.Substring(0, stem.Length - "_sql".Length);
          if (dateStr == todayUtc) continue;  // Today's file is single-writer; the writer writes to canonical only.

          string canonicalPath = Path.Combine(roleDir, dateStr + ".log");
          // With no canonical file, the rename carries the _sql content over unchanged, without
          // dedup.
          if (!File.Exists(canonicalPath)) {
            // No canonical yet — simplest merge is a rename.
            File.Move(sqlPath, canonicalPath);
            continue;
          }

          // Both exist. Load canonical's lines into a dedup set of whole lines. Lines
          // already seen are treated as duplicates; the first occurrence is kept,
          // later duplicates are dropped. Lines without a key are kept as they are.
          HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
          List<string> canonicalLines = new List<string>();
          int canonicalDupsDropped = 0;
          foreach (string line in File.ReadLines(canonicalPath)) {
            if (string.IsNullOrWhiteSpace(line)) { canonicalLines.Add(line); continue; }
            string fingerprint = TryExtractDedupKey(line);
            if (fingerprint == null) { canonicalLines.Add(line); continue; }
            if (!seen.Add(line)) { canonicalDupsDropped++; continue; }
            canonicalLines.Add(line);
          }

          // Now iterate the _sql file's rows; only rows whose fingerprint is NOT yet
          // in `seen` are appended. The fingerprint includes the group key.
          List<string> sqlAppends = new List<string>();
          int sqlDupsDropped = 0;
          foreach (string line in File.ReadLines(sqlPath)) {
            // Blank _sql lines are dropped, while blank canonical lines above are kept.
            if (string.IsNullOrWhiteSpace(line)) continue;
            string fingerprint = TryExtractDedupKey(line);
            if (fingerprint == null) { sqlAppends.Add(line); continue; }
            // Membership is tested on the whole line text, not on the fingerprint, so two lines
            // with the same group key and epoch but any other difference are both kept. The
            // fingerprint only decides whether a line takes part in dedup at all.
            if (!seen.Add(line)) { sqlDupsDropped++; continue; }
            sqlAppends.Add(line);
          }

          // Atomic write canonical via tmp + rename.
          string tmp = canonicalPath + ".tmp";
          // Existing canonical lines come first and new _sql lines follow, each in file order.
          File.WriteAllLines(tmp, canonicalLines.Concat(sqlAppends));
          File.Delete(canonicalPath);
          File.Move(tmp, canonicalPath);
          // The _sql file is deleted only after the canonical file has been replaced. Any earlier
          // failure leaves it in place for the next run.
          File.Delete(sqlPath);
          status.LogDebug($"Audit reconcile: merged {Path.GetFileName(sqlPath)} into {dateStr}.log");
        } catch (Exception ex) {
          status.LogException(ex, "Audit reconcile: failed to merge " + sqlPath);
        }
      }
    }

    /// <summary>
    /// Build a deterministic dedup key from the first (epoch-ish) value in the
    /// group arrays of an audit JSON line. The audit writer shape is
    /// {groupKey: [[ms, ...], ...]}, so we extract the first array of the first
    /// property and use its first element. Returns null if the shape doesn't fit
    /// (treated as "no key" — line is appended/kept as-is).
    ///
    /// Format: <c>{groupKey}-{ms}</c>, with ms taken as its string form, so a
    /// numeric and a string ms with the same text produce the same key.
    /// </summary>
    static string TryExtractDedupKey(string line) {
      try {
        JObject obj = JObject.Parse(line);
        var firstProp = obj.Properties().FirstOrDefault();
        if (firstProp == null) return null;
        JArray arr = firstProp.Value as JArray;
        if (arr == null || arr.Count == 0) return null;
        JArray evt = arr[0] as JArray;
        if (evt == null || evt.Count == 0) return null;
        // The key comes from the first property's first event only. For {"a":[[123,...]]} it is
        // "a-123".
        string epochStr = evt[0]?.ToString() ?? "";
        return firstProp.Name + "-" + epochStr;
      } catch {
        return null;
      }
    }

    /// <summary>True when the YYYYMMDD parses and lies within windowYears (clamped to
    /// at least 0) before or after today UTC, inclusive. Rows outside this window stay
    /// put in any file rather than being moved off into a malformed dated file.</summary>
    internal static bool IsPlausibleDate(string ymd, int windowYears) {
      // Calendar-invalid digits such as 99999999 fail to parse and count as implausible.
      if (!DateTime.TryParseExact(ymd, "yyyyMMdd", CultureInfo.InvariantCulture,
          DateTimeStyles.None, out var dt)) return false;
      DateTime asOf = DateTime.UtcNow.Date;
      int years = Math.Max(0, windowYears);
      // The bounds are inclusive. With windowYears = 2, dates from exactly two years before today
      // UTC to two years after pass. With 0, only today passes.
      if (dt < asOf.AddYears(-years)) return false;
      if (dt > asOf.AddYears(years)) return false;
      return true;
    }

    /// <summary>Intra-file duplicate removal.
    ///
    /// After per-file cross-date reconcile, a canonical date file can still hold the
    /// same event more than once (for example after moved rows were appended to a file
    /// that already had them).
    ///
    /// Strategy: for every canonical 8-character <c>????????.log</c> file whose name
    /// starts with a date, index every event by (groupKey, epoch_ms). Any later
    /// occurrence of the same pair in the same file is a dup and gets moved to
    /// <c>&lt;YYYYMMDD&gt;.dup</c>.
    ///
    /// Skip today's date (file is being actively updated; duplicates will be
    /// caught on a later reconcile pass).</summary>
    static void DedupStandaloneFiles(
        string roleDir, string todayUtc, TORDEVAN.Status status,
        ref bool anyMove, ref int totalDupsRemoved) {
      // Enumerate only canonical 8-digit .log files.
      List<string> canonicalFiles;
      try {
        // The wildcard alone does not guarantee eight digits. ExtractYyyyMmDd below is the real
        // filter.
        canonicalFiles = Directory.EnumerateFiles(roleDir, "????????.log", SearchOption.TopDirectoryOnly)
          .ToList();
      } catch (Exception ex) {
        status.LogException(ex, "Audit dedup: failed to enumerate .log in " + roleDir);
        return;
      }
      foreach (string path in canonicalFiles) {
        string dateStr = ExtractYyyyMmDd(Path.GetFileNameWithoutExtension(path));
        if (dateStr == null) continue;          // Not a canonical date file.
        if (dateStr == todayUtc) continue;       // Today is single-writer; let it complete day first.

        try {
          HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
          List<string> survivors = new List<string>();
          List<string> droppedDups = new List<string>();
          int droppedThisFile = 0;

          foreach (string rawLine in File.ReadLines(path)) {
            // Blank lines are dropped from the rewritten file, unlike in ReconcileFile, where they
            // are kept.
            if (string.IsNullOrWhiteSpace(rawLine)) continue;
            JObject obj;
            try { obj = JObject.Parse(rawLine); } catch { survivors.Add(rawLine); continue; }

            // Partition the line's groups: events whose (group, epoch) pair we have
            // not seen stay in a "survivors" object; events matching a known pair are
            // split into a "dupOnly" object destined for the .dup companion file.
            // seen[] is shared across the lines of the file.
            JObject groupsToKeep = new JObject();
            JObject groupsToMove = new JObject();
            bool anyKeep = false;
            bool anyDup = false;

            foreach (var prop in obj.Properties()) {
              if (!(prop.Value is JArray groupArr)) {
                // In-file audit metadata (e.g. "datacount") — keep verbatim.
                groupsToKeep[prop.Name] = prop.Value;
                anyKeep = true;
                continue;
              }
              JArray keepGroup = new JArray();
              JArray moveGroup = new JArray();

              foreach (JToken evt in groupArr) {
                // Events with fewer than two elements are kept without being indexed, so a row
                // holding only an epoch is never treated as a duplicate here.
                if (!(evt is JArray evtArr) || evtArr.Count < 2) {
                  keepGroup.Add(evt);
                  continue;
                }
                long epoch;
                if (!TryExtractEpochMs(evtArr[0], out epoch)) {
                  keepGroup.Add(evt);
                  continue;
                }

                // The key uses the parsed long, so 123, "123" and 123.0 under group g all become
                // "g-123" and count as one event. A float 123.9 is truncated to 123 as well.
                // TryExtractDedupKey compares text instead.
                string key = $"{prop.Name}-{epoch}";
                // seen spans every line of the file, so the first occurrence in file order is kept
                // and every later one is moved, even across lines.
                if (seen.Add(key)) {
                  keepGroup.Add(evt);
                } else {
                  moveGroup.Add(evt);
                  droppedThisFile++;
                }
              }

              if (keepGroup.Count > 0) { groupsToKeep[prop.Name] = keepGroup; anyKeep = true; }
              if (moveGroup.Count > 0) { groupsToMove[prop.Name] = moveGroup; anyDup = true; }
            }

            // Re-emit each side as its own line. This keeps the source format
            // intact (one outer JSON per day-row) while letting the .dup file
            // carry the duplicate ledger under the same shape.
            if (anyKeep) survivors.Add(groupsToKeep.ToString(Formatting.None));
            // Dup lines carry only duplicate events. Non-array metadata stays with the survivors.
            if (anyDup) droppedDups.Add(groupsToMove.ToString(Formatting.None));
          }

          if (droppedThisFile > 0) {
            string tmp = path + ".tmp";
            File.WriteAllLines(tmp, survivors);
            File.Delete(path);
            File.Move(tmp, path);

            // A YYYYMMDD.log file gets a YYYYMMDD.dup companion. It is appended to, so repeated
            // runs accumulate. The *.log scans never pick it up.
            string dupPath = Path.ChangeExtension(path, ".dup");
            File.AppendAllLines(dupPath, droppedDups);

            // Setting anyMove makes the caller regenerate the manifest from the rewritten files.
            anyMove = true;
            totalDupsRemoved += droppedThisFile;
          }
        } catch (Exception ex) {
          status.LogException(ex, "Audit dedup: failed to clean " + path);
        }
      }
    }

    /// <summary>Coerces JToken epoch value to long. Audit logs write the
    /// ms-since-1970 value either as a JSON number or as a JSON string.
    /// Returns false when the token is neither.</summary>
    static bool TryExtractEpochMs(JToken t, out long epoch) {
      epoch = 0;
      if (t == null) return false;
      if (t.Type == JTokenType.Integer) { epoch = t.Value<long>(); return true; }
      // A float epoch is truncated toward zero.
      if (t.Type == JTokenType.Float)   { epoch = (long) t.Value<double>(); return true; }
      // For a string token, ToString gives the raw text, so "123" parses but "12.5" does not.
      if (long.TryParse(t.ToString(), out epoch)) return true;
      return false;
    }

    /// <summary>Rebuild the manifest by scanning the role directory's .log files
    /// (except those named datacount*) whose names start with a YYYYMMDD date. Used after
    /// the reconciler has moved rows around so the counts snap to ground truth instead
    /// of compounding. Files with implausible dates are skipped; counts of files sharing
    /// a date are summed.</summary>
    static void RegenerateAuditManifest(string roleDir, int windowYears, TORDEVAN.Status status) {
      try {
        var canonicalFiles = Directory.EnumerateFiles(roleDir, "*.log", SearchOption.TopDirectoryOnly)
          .Where(f => !Path.GetFileName(f).StartsWith("datacount"))
          .ToList();

        // Build the manifest by counting events per file. The filename is the date.
        var manifest = new Dictionary<string, long>();
        int implausibleSkipped = 0;
        foreach (var f in canonicalFiles) {
          var d = ExtractYyyyMmDd(Path.GetFileNameWithoutExtension(f));
          if (d == null) continue;
          if (!IsPlausibleDate(d, windowYears)) { implausibleSkipped++; continue; }
          // Each file is deduped on its own, so an event present in two files that share a date is
          // counted twice in the sum.
          long n = CountState7Events(f, windowYears, status);
          if (!manifest.ContainsKey(d)) manifest[d] = 0;
          manifest[d] += n;
        }
        // The manifest is rebuilt only from plausible dates that have a file. A date with no
        // remaining file gets no entry.
        TORDEVAN.ManifestWriter.Write(roleDir, manifest);
        status.LogDebug($"Audit reconcile: manifest regenerated for {roleDir} ({manifest.Count} dates)");
      } catch (Exception ex) {
        status.LogException(ex, "Audit reconcile: manifest regenerate failed for " + roleDir);
      }
    }

    /// <summary>If the filename (sans extension) starts with 8 numeric chars, return them.
    /// Leading '!' '-' '+' are stripped first.</summary>
    static string ExtractYyyyMmDd(string nameNoExt) {
      if (string.IsNullOrEmpty(nameNoExt)) return null;
      // Stripping the prefix lets "-YYYYMMDD.log" map to the same date as "YYYYMMDD.log", and
      // their counts are summed in the manifest.
      string stripped = nameNoExt.TrimStart('!', '-', '+');
      if (stripped.Length < 8) return null;
      string candidate = stripped.Substring(0, 8);
      // Only digits are checked here. Calendar validity is left to IsPlausibleDate.
      foreach (char c in candidate) if (c < '0' || c > '9') return null;
      return candidate;
    }

    /// <summary>Count state=7 events in a single audit file whose epoch passes
    /// FilterEvaluator.IsPlausibleEpoch. Returns count after dedup by (group key, epoch).
    /// Used by RegenerateAuditManifest so the per-day total is recomputed from ground
    /// truth rather than carried forward.</summary>
    static long CountState7Events(string path, int windowYears, TORDEVAN.Status status) {
      long n = 0;
      HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
      try {
        // FileShare.ReadWrite lets the count run while another process holds the file open for
        // writing.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var reader = new StreamReader(fs)) {
          string line;
          while ((line = reader.ReadLine()) != null) {
            if (string.IsNullOrWhiteSpace(line)) continue;
            JObject obj;
            try { obj = JObject.Parse(line); } catch { continue; }
            foreach (var prop in obj.Properties()) {
              if (!(prop.Value is JArray arr)) continue;
              foreach (var evt in arr) {
                if (!(evt is JArray evtArr) || evtArr.Count < 2) continue;
                // The state is the text of evtArr[1][0], so a numeric 7 and a string "7" both
                // count.
                if (!(evtArr[1] is JArray f) || f.Count < 1) continue;
                if (!string.Equals(f[0].ToString(), "7", StringComparison.Ordinal)) continue;
                if (!TryExtractEpochMs(evtArr[0], out long epoch)) continue;
                if (!FilterEvaluator.IsPlausibleEpoch(epoch, windowYears)) continue;
                var key = $"{prop.Name}-{epoch}";
                if (seen.Add(key)) n++;
              }
            }
          }
        }
      } catch (Exception ex) {
        // On failure, the events counted before the error are still returned.
        status.LogDebug("Audit reconcile: count failed for " + path + ": " + ex.Message);
      }
      return n;
    }
  }
}
