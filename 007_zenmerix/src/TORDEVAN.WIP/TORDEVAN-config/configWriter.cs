using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TORDEVAN
{
    /// <summary>
    /// Atomic, base-hash-guarded, path-confined config-file writer.
    /// </summary>
    public sealed class ConfigWriter
    {
        /// <summary>
        /// Writing without a BOM keeps Hash(string) equal to the hash of the bytes actually
        /// written.
        /// </summary>
        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);

        private readonly string _cfgRoot;   // <install>/configs/SlotX
        private readonly string _draftRoot; // <install>/configs/drafts/SlotX
        private readonly string _historyRoot; // <install>/configs/history/SlotX  — per-save backups + audit log (null = disabled)

        /// <summary>
        /// Optional hook invoked once after the final file is in place (after the .bak swap on an
        /// overwrite), before verification. Default null.
        /// </summary>
        internal Action afterReplace = null;

        public ConfigWriter(string configRoot, string draftRoot, string historyRoot = null)
        {
            if (string.IsNullOrWhiteSpace(configRoot)) throw new ArgumentException("configRoot required", nameof(configRoot));
            if (string.IsNullOrWhiteSpace(draftRoot)) throw new ArgumentException("draftRoot required", nameof(draftRoot));
            // Roots are normalised once, so confinement always compares full paths.
            _cfgRoot = Path.GetFullPath(configRoot);
            _draftRoot = Path.GetFullPath(draftRoot);
            _historyRoot = string.IsNullOrWhiteSpace(historyRoot) ? null : Path.GetFullPath(historyRoot);
        }

        /// <summary>
        /// Lowercase hex SHA-256, always 64 characters, over the raw bytes.
        /// </summary>
        public static string Hash(ReadOnlySpan<byte> bytes)
            => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        public static string Hash(string content) => Hash(Utf8NoBom.GetBytes(content));

        public (string content, string hash) ReadLive(string relPath)
        {
            var full = Confine(_cfgRoot, relPath);
            var bytes = File.ReadAllBytes(full);
            // The returned text has any BOM stripped, but the hash covers the raw bytes including
            // the BOM. That is the same value ApplyCommit and Delete compare expectedBaseHash
            // against.
            return (Utf8NoBom.GetString(StripBom(bytes)), Hash(bytes));
        }

        /// Save content to the draft tree only (no live change). Returns the NEW draft hash.
        public string SaveDraft(string relPath, string content)
        {
            // The result is discarded; the call only throws if the path would escape the live
            // tree, so a draft can never be staged that ApplyCommit would refuse.
            Confine(_cfgRoot, relPath); // the path must also be confined to the live tree
            var path = Confine(_draftRoot, relPath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var bytes = Utf8NoBom.GetBytes(content);
            File.WriteAllBytes(path, bytes);
            return Hash(bytes);
        }

        /// Promote a draft to the live file with a concurrency guard. Returns the NEW live hash.
        /// <param name="expectedBaseHash">
        /// null = no guard. Otherwise the caller asserts the live file hashes to exactly this value.
        /// </param>
        public string ApplyCommit(string relPath, string expectedBaseHash = null)
        {
            var live = Confine(_cfgRoot, relPath);
            var draft = Confine(_draftRoot, relPath);
            // ApplyCommitValidated always stages the draft just before calling this.
            if (!File.Exists(draft)) throw new FileNotFoundException("No staged draft to apply.", draft);

            var draftBytes = File.ReadAllBytes(draft);
            var draftHash = Hash(draftBytes);

            bool existed = File.Exists(live);
            // For a new file liveHash is null, so any non-null expectedBaseHash fails and a create
            // passes only with no guard.
            string liveHash = existed ? Hash(File.ReadAllBytes(live)) : null;
            // Enforce the guard against the current live state; a mismatch is a ConcurrencyException.
            if (expectedBaseHash != null && expectedBaseHash != liveHash)
                throw new ConcurrencyException(relPath, expectedBaseHash, liveHash);

            // Atomic within-volume replace (File.Replace => ReplaceFileW): the target
            // is never absent due to our own move, so callers/jobs never see a transient
            // "file not found" and a crash cannot leave the live file missing. The .bak
            // doubles as a one-level rollback.
            var tmp = live + ".tmp";
            var bak = live + ".bak";
            // This clears a stale .tmp left by an interrupted earlier apply.
            TryDelete(tmp);
            Directory.CreateDirectory(Path.GetDirectoryName(live)!);
            if (existed) ClearReadOnly(live); // File.Replace cannot overwrite a read-only target
            // The .tmp sits beside the live file, so Replace and Move stay on one volume.
            File.WriteAllBytes(tmp, draftBytes);
            try
            {
                if (existed)
                    File.Replace(tmp, live, bak); // atomic; old content preserved as .bak
                else
                    File.Move(tmp, live);

                // Runs after the atomic swap and before the verification below.
                afterReplace?.Invoke();

                var final = Hash(File.ReadAllBytes(live));
                // The check is against the draft bytes read above, not against the caller's
                // content.
                if (final != draftHash) throw new IOException($"Post-write verification failed for '{relPath}'.");
                // RecordApply runs only after verification passes and always removes the .bak
                // afterwards.
                RecordApply(relPath, bak, existed, liveHash, final);
                return final;
            }
            catch
            {
                // Destination/contents suspect on any post-commit failure (e.g. File.Replace
                // succeeded but the hash-verify threw). Restore from whatever state we can
                // still establish rather than leave the live file missing or corrupt.
                if (File.Exists(bak)) { ClearReadOnly(live); File.Replace(bak, live, null); }
                else if (!existed && File.Exists(live)) TryDelete(live);
                // The original exception is rethrown after the restore attempt.
                throw;
            }
            finally { TryDelete(tmp); }
        }

        /// <summary>
        /// Backup + apply audit trail, recorded after the commit is in place and verified.
        /// Best-effort: history is an audit/safety net, so a failure here must never
        /// abort the edit — the file itself is already in place and verified.
        /// Records under the FULL relPath.
        /// </summary>
        private void RecordApply(string relPath, string bak, bool existed, string oldHash, string newHash)
        {
            // With history disabled the .bak is simply dropped, leaving no rollback copy.
            if (_historyRoot == null) { TryDelete(bak); return; }
            try
            {
                Directory.CreateDirectory(_historyRoot);
                if (existed && File.Exists(bak))
                {
                    // Backups are named "<file>.<ts>.bak", nested under the relPath's own parent dirs.
                    var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
                    // Example: relPath "a/b.json" becomes
                    // "<history>/a/b.json.<yyyyMMdd-HHmmss-fff>.bak" with a UTC stamp.
                    var backup = Path.Combine(Confine(_historyRoot, relPath) + "." + stamp + ".bak");
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    File.Copy(bak, backup, overwrite: true);
                }
                // One tab-separated line per apply: UTC time, relPath, old hash or "(new)", and
                // new hash.
                File.AppendAllText(Path.Combine(_historyRoot, "_apply-audit.log"),
                                   $"{DateTime.UtcNow:o}\t{relPath}\t{oldHash ?? "(new)"}\t{newHash}\n", Utf8NoBom);
            }
            catch { /* best-effort */ }
            finally { TryDelete(bak); }
        }

        /// <summary>
        /// Delete a config file, guarded by SHA-256 like the other writers: when
        /// <paramref name="expectedBaseHash"/> is non-null it must equal the live file's current
        /// hash (else <see cref="ConcurrencyException"/>); null means no guard. Returns false when
        /// the file does not exist. The content is archived to the history tree before removal so
        /// the deletion stays recoverable.
        /// </summary>
        public bool Delete(string relPath, string expectedBaseHash = null)
        {
            var live = Confine(_cfgRoot, relPath);
            // A missing file returns false before the guard is checked, even when expectedBaseHash
            // is given.
            if (!File.Exists(live)) return false;
            var liveHash = Hash(File.ReadAllBytes(live));
            if (expectedBaseHash != null && expectedBaseHash != liveHash)
                throw new ConcurrencyException(relPath, expectedBaseHash, liveHash);

            // Archive to the same history tree ApplyCommit uses, before removing —
            // best-effort (a failed copy must not block the delete). The stamp carries
            // millisecond resolution so two deletions of the same name within one second
            // cannot collide and overwrite each other's record.
            if (_historyRoot != null)
            {
                try
                {
                    Directory.CreateDirectory(_historyRoot);
                    var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff");
                    // The ".deleted" suffix keeps delete archives apart from apply backups of the
                    // same file.
                    var backup = Confine(_historyRoot, relPath) + "." + stamp + ".deleted";
                    Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                    File.Copy(live, backup, overwrite: true);
                    File.AppendAllText(Path.Combine(_historyRoot, "_apply-audit.log"),
                                       $"{DateTime.UtcNow:o}\t{relPath}\t{liveHash}\t(deleted)\n", Utf8NoBom);
                }
                catch { /* best-effort archive — never block the delete */ }
            }

            // A read-only file would otherwise fail the delete with an access error.
            ClearReadOnly(live);
            File.Delete(live);
            return true;
        }

        // --- confinement -------------------------------------------------

        private static string Confine(string root, string relPath)
        {
            if (!TryConfine(root, relPath, out var full, out var reason))
                throw new PathConfinementException(relPath, reason);
            return full;
        }

        /// Non-throwing twin of <see cref="Confine"/>: returns true with the full path when
        /// <paramref name="relPath"/> resolves inside <paramref name="root"/> and crosses no
        /// reparse point/symlink/junction, else false with a <paramref name="reason"/> the
        /// caller copies straight into its own error message.
        public static bool TryConfine(string root, string relPath, out string full, out string reason)
        {
            full = null;
            reason = null;
            if (string.IsNullOrWhiteSpace(relPath)) { reason = "empty path"; return false; }
            // This rejects "/x", "C:\x", and also rooted-but-relative forms such as "\x" or "C:x"
            // that IsPathFullyQualified alone would let through.
            if (Path.IsPathRooted(relPath) || Path.IsPathFullyQualified(relPath))
            { reason = "absolute paths are not allowed"; return false; }

            var rootFull = Path.GetFullPath(root);

            // Combine → normalize → containment run BEFORE anything touches the filesystem,
            // so an out-of-root path fails without a single File/Directory call against it.
            var combined = Path.Combine(rootFull, relPath);
            var candidate = Path.GetFullPath(combined);
            var sep = Path.DirectorySeparatorChar;
            // The appended separator stops a sibling such as "SlotX2" from matching the prefix
            // "SlotX". It also rejects "." because the root itself lacks the trailing separator.
            if (!candidate.StartsWith(rootFull.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + sep, StringComparison.OrdinalIgnoreCase))
            { reason = "resolves outside the root"; return false; }
            // Path.GetFullPath is lexical and File.ReadAllBytes follows reparse objects,
            // so reject any symlink/junction on the way down.
            if (IsReparse(rootFull, candidate))
            { reason = "path crosses a symlink/junction"; return false; }

            full = candidate;
            return true;
        }

        /// True if any existing component from <paramref name="rootFull"/> down to
        /// <paramref name="candidate"/> is a reparse point (symlink/junction/mount point).
        /// Runs ONLY after TryConfine's Combine/GetFullPath/containment steps.
        private static bool IsReparse(string rootFull, string candidate)
        {
            // Every component below the root is checked, not only the final target.
            var rel = Path.GetRelativePath(rootFull, candidate);
            var cur = rootFull;
            foreach (var p in rel.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }))
            {
                if (p.Length == 0 || p == ".") continue;
                cur = Path.Combine(cur, p);
                // Components that do not exist yet are skipped, so a path still to be created can
                // pass.
                if (!File.Exists(cur) && !Directory.Exists(cur)) continue;
                if (new FileInfo(cur).Attributes.HasFlag(FileAttributes.ReparsePoint)) return true;
            }
            return false;
        }

        private static void ClearReadOnly(string path)
        {
            var fi = new FileInfo(path);
            // A missing file is a no-op.
            if (fi.Exists && fi.IsReadOnly) fi.IsReadOnly = false;
        }

        private static void TryDelete(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); } catch { /* best-effort cleanup */ }
        }

        private static byte[] StripBom(byte[] b)
            => b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? b[3..] : b;
    }

    public sealed class PathConfinementException : Exception
    {
        public PathConfinementException(string path, string reason)
            : base($"Path '{path}' rejected: {reason}.") { }
    }
}
