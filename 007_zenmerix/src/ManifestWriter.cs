using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TORDEVAN
{
    /// <summary>
    /// Maintains <c>datacount.json</c> per storage-policy (roleDir).
    /// The "daily" object holds per-day write-line counts.
    /// "total" is the SUM of all daily values.
    /// </summary>
    public static class ManifestWriter
    {
        public const string ManifestFileName = "datacount.json";

        /// <summary>
        /// Write the full daily dictionary + total (temp + replace).
        /// </summary>
        public static void Write(string roleDir, IDictionary<string, long> daily)
        {
            if (String.IsNullOrEmpty(roleDir)) return;
            if (!Directory.Exists(roleDir)) return;

            string manifestPath = Path.Combine(roleDir, ManifestFileName);

            // Empty dict = remove the manifest so the next reader treats it as "unknown".
            // (Never writes total=0 -- that would lie about whether the roleDir is empty
            // vs the manifest is missing; file presence is the authoritative signal.)
            if (daily == null || daily.Count == 0)
            {
                if (File.Exists(manifestPath))
                {
                    try { File.Delete(manifestPath); }
                    catch { /* best-effort; non-fatal */ }
                }
                return;
            }

            JObject dailyObj = new JObject();
            long total = 0;
            foreach (var kvp in daily.OrderByDescending(x => x.Key, StringComparer.Ordinal))
            {
                dailyObj[kvp.Key] = kvp.Value;
                total += kvp.Value;
            }

            JObject root = new JObject
            {
                ["daily"] = dailyObj,
                ["total"] = total,
                ["lastUpdated"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
            };

            string tmpPath = manifestPath + ".tmp";
            File.WriteAllText(tmpPath, root.ToString(Formatting.Indented));
            if (File.Exists(manifestPath))
            {
                File.Delete(manifestPath);
            }
            File.Move(tmpPath, manifestPath);
        }

        /// <summary>
        /// Read total from datacount.json, if present. Prefers explicit "total";
        /// falls back to summing "daily" for manifests that predate the total field.
        /// Returns 0 for missing/invalid file.
        /// </summary>
        public static long ReadTotal(string roleDir)
        {
            if (String.IsNullOrEmpty(roleDir)) return 0;
            string manifestPath = Path.Combine(roleDir, ManifestFileName);
            if (!File.Exists(manifestPath)) return 0;

            try
            {
                string text = File.ReadAllText(manifestPath);
                if (String.IsNullOrWhiteSpace(text)) return 0;

                JObject root = JObject.Parse(text);
                JToken? totalTok = root["total"];
                if (totalTok != null)
                {
                    if (totalTok.Type == JTokenType.Integer)
                        return totalTok.Value<long>();
                    if (long.TryParse(totalTok.ToString(), out long tv))
                        return tv;
                }

                if (root["daily"] is JObject daily)
                {
                    long fallbackSum = 0;
                    foreach (var kvp in daily)
                    {
                        if (kvp.Value == null) continue;
                        if (kvp.Value.Type == JTokenType.Integer)
                            fallbackSum += kvp.Value.Value<long>();
                        else if (long.TryParse(kvp.Value.ToString(), out long dv))
                            fallbackSum += dv;
                    }
                    return fallbackSum;
                }
            }
            catch
            {
                // Corrupt / unreadable manifest.
            }

            return 0;
        }

        /// <summary>
        /// Returns the per-day dictionary stored in manifest, or empty if missing/invalid.
        /// </summary>
        public static Dictionary<string, long> ReadDaily(string roleDir)
        {
            Dictionary<string, long> result = new Dictionary<string, long>();
            if (String.IsNullOrEmpty(roleDir)) return result;
            string manifestPath = Path.Combine(roleDir, ManifestFileName);
            if (!File.Exists(manifestPath)) return result;

            try
            {
                string text = File.ReadAllText(manifestPath);
                if (String.IsNullOrWhiteSpace(text)) return result;
                JObject root = JObject.Parse(text);
                if (root["daily"] is not JObject daily) return result;
                foreach (var kvp in daily)
                {
                    if (kvp.Value == null) continue;
                    if (kvp.Value.Type == JTokenType.Integer)
                        result[kvp.Key] = kvp.Value.Value<long>();
                    else if (long.TryParse(kvp.Value.ToString(), out long v))
                        result[kvp.Key] = v;
                }
            }
            catch (IOException) { throw; }
            catch
            {
                result.Clear();
            }
            return result;
        }

        public static bool Exists(string roleDir)
        {
            if (String.IsNullOrEmpty(roleDir)) return false;
            string manifestPath = Path.Combine(roleDir, ManifestFileName);
            if (!File.Exists(manifestPath)) return false;
            try
            {
                string text = File.ReadAllText(manifestPath);
                if (String.IsNullOrWhiteSpace(text)) return false;
                JObject root = JObject.Parse(text);
                return root["daily"] is JObject;
            }
            catch
            {
                return false;
            }
        }
    }
}
