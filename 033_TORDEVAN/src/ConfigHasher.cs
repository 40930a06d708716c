using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TORDEVAN
{
	internal static class ConfigHasher
	{
		internal static byte[] Compute(string normalizedJson, string configDir, IEnumerable<string> csvPaths)
		{
			var sb = new StringBuilder(normalizedJson);

			// Fold CSV content into the hash fresh (not via recorded state), so an
			// out-of-band edit between runs changes the hash. Keyed by lower-cased
			// path relative to configDir; CRLF and trailing newlines normalized;
			// missing or unreadable files canonicalized to sentinels.
			if (csvPaths != null)
			{
				var resolved = new List<(string rel, string hash)>();
				foreach (var p in csvPaths)
				{
					if (string.IsNullOrWhiteSpace(p)) continue;
					string rel;
					// A null configDir becomes an empty base, which makes GetRelativePath throw,
					// so the raw path is used instead.
					try { rel = Path.GetRelativePath(configDir ?? "", p); }
					catch { rel = p; }
					// Paths differing only by case or separator give the same key; OrderBy is
					// stable, so such duplicates keep their input order.
					rel = rel.Replace('\\', '/').ToLowerInvariant();

					string contentHash;
					try
					{
						if (File.Exists(p))
						{
							var text = File.ReadAllText(p);
							// normalize CRLF -> LF, strip trailing newlines
							var norm = text.Replace("\r\n", "\n").Replace("\r", "\n").TrimEnd('\n');
							var data = Encoding.UTF8.GetBytes(norm);
							contentHash = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
						}
						else
						{
							contentHash = "<missing>";
						}
					}
					catch
					{
						contentHash = "<unreadable>";
					}
					resolved.Add((rel, contentHash));
				}
				// deterministic ordering for the path/hash portion independent of
				// enumeration order
				foreach (var r in resolved.OrderBy(e => e.rel, StringComparer.Ordinal))
				{
					sb.Append("\n$csv:").Append(r.rel).Append('=').Append(r.hash);
				}
			}

			// Returns a 32-byte SHA-256; with null or no usable paths, only the JSON is hashed.
			return SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
		}
	}
}
