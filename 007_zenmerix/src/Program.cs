/*
 * Builds a SHA-256 fingerprint from an input string plus the contents of CSV files. Each non-blank
 * path becomes a lowercase, forward-slash path relative to a root, and its content is hashed after
 * line endings are normalized. Missing or unreadable files get marker text instead of a hash.
 * Entries are sorted by relative path and appended as "$csv:" lines before the whole text is
 * hashed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Licensing
{
    internal static class FingerprintBuilder
    {
        internal static byte[] ComputeFingerprint(string fingerprintInput, string? digitizingRoot, IEnumerable<string?> csvPaths)
        {
            System.Text.StringBuilder fingerprintBuilder = new System.Text.StringBuilder(fingerprintInput);
            if (csvPaths != null)
            {
                List<(string rel, string hash)> csvHashes = new List<(string rel, string hash)>();
                foreach (string? csvPath in csvPaths)
                {
                    if (string.IsNullOrWhiteSpace(csvPath)) continue;
                    string rel;
                    // A null root becomes an empty string, which GetRelativePath rejects, so the
                    // catch keeps the full path.
                    try { rel = Path.GetRelativePath(digitizingRoot ?? "", csvPath); }
                    catch { rel = csvPath; }
                    rel = rel.Replace('\\', '/').ToLowerInvariant();
                    string csvHash;
                    try
                    {
                        if (File.Exists(csvPath))
                        {
                            // "a\r\nb\r\n" and "a\nb" hash identically.
                            string content = File.ReadAllText(csvPath).Replace("\r\n", "\n").Replace("\r", "\n").TrimEnd('\n');
                            csvHash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(content))).ToLowerInvariant();
                        }
                        else
                        {
                            csvHash = "<missing>";
                        }
                    }
                    catch { csvHash = "<unreadable>"; }
                    csvHashes.Add((rel, csvHash));
                }
                // Ordinal sorting makes the result independent of enumeration order, and the
                // stable sort keeps duplicate paths in input order.
                foreach ((string rel, string csvHash) entry in csvHashes.OrderBy(entry => entry.rel, StringComparer.Ordinal))
                {
                    string rel = entry.rel;
                    string csvHash = entry.csvHash;
                    fingerprintBuilder.Append("\n$csv:").Append(rel).Append('=').Append(csvHash);
                }
            }
            return System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(fingerprintBuilder.ToString()));
        }
    }
}
