/*
 * Reads and writes JSON through Newtonsoft.Json in a text form that carries multi-line strings as
 * backtick-quoted blocks. SerializeObject turns escaped line breaks into such blocks through
 * SerializeJsonES6, and the deserialize paths run DeserializeJsonES6 first to turn them back into
 * standard JSON strings. Trend logs are dictionaries of [time, value] point lists: WriteTrendLog
 * dedupes, sorts and strips old four-digit date stamps before SerializeObjectToLog appends the
 * current one, and MergeTrendLog reads a file back through the same path. Other helpers run work
 * under a named mutex per file, split oversized JSON objects into capped pieces and guess a file's
 * text encoding.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using TORDEVAN;

namespace TORDEVAN
{
    public static class JsonFile
    {
        /// <summary>
        /// Returns false without running action when the path is blank, action is null or the wait
        /// passes timeoutMs. If no mutex can be made, action runs unguarded and true is returned. A
        /// new Mutex object is opened and disposed on each call, because the sharing comes from the
        /// name.
        /// </summary>
        public static bool WithFileLock(string path, Action action, int timeoutMs = 5000)
        {
            if (string.IsNullOrWhiteSpace(path) || action == null) return false;
            Mutex mutex = GetFileLock(path);
            if (mutex == null) { action(); return true; }   // no coordination possible
            bool acquired = false;
            try
            {
                try { acquired = mutex.WaitOne(timeoutMs); }
                catch (AbandonedMutexException) { acquired = true; }   // prior holder died
                if (!acquired) return false;
                action();
                return true;
            }
            finally
            {
                if (acquired) { try { mutex.ReleaseMutex(); } catch { } }
                mutex.Dispose();
            }
        }

        // Process-wide lock for one file, keyed on the lower-cased full path so
        // that the same file locks the same way even via differently-cased paths.
        private static Mutex GetFileLock(string path)
        {
            string hash;
            try
            {
                string full = Path.GetFullPath(path).ToLowerInvariant();
                // Hashing keeps the name short and free of path backslashes, which a mutex name
                // may not carry after its Global\ or Local\ prefix. A null result here makes
                // WithFileLock run without locking.
                byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(full));
                hash = "dxfile." + Convert.ToHexString(bytes, 0, 16);   // 32 hex chars
            }
            catch { return null; }

            // "Global\" is visible across session boundaries; fall back to "Local\"
            // if Global is not permitted.
            try { return new Mutex(false, @"Global\" + hash); } catch { }
            try { return new Mutex(false, @"Local\" + hash); } catch { return null; }
        }


        /// <summary>
        /// Returns null for an empty path, a missing file or empty content. Malformed JSON may
        /// still give a partly filled or null object.
        /// </summary>
        public static T DeserializeObjectFromFile<T>(string path) where T : class, new()
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                String content = Common.ReadFile(path, Encoding.UTF8); 
                if (!string.IsNullOrEmpty(content))
                {
                    return JsonFile.DeserializeObject<T>(content);
                }
            }
            return null;
        }

        public static object DeserializeObjectFromFile(string path)
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                String content = Common.ReadFile(path, Encoding.UTF8);
                if (!string.IsNullOrEmpty(content))
                {
                    return JsonFile.DeserializeObject(content);
                }
            }
            return null;
        }

        public static object DeserializeObject(string json, bool errorMsg = true)
        {
            // Prints only the first error, since errorMsg is captured and then cleared. Each error
            // is marked handled, so Newtonsoft skips the bad part instead of throwing.
            JsonSerializerSettings _settings = new JsonSerializerSettings
            {
                Error = (sender, args) =>
                {
                    if (errorMsg)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("The JSON string consists of format error. Please provide the correct format.");
                        Console.WriteLine(args.ErrorContext.Error.Message);
                        Console.ResetColor();
                        errorMsg = false;
                    }
                    args.ErrorContext.Handled = true;
                }
            };

            return Newtonsoft.Json.JsonConvert.DeserializeObject(JsonFile.DeserializeJsonES6(json), _settings);
        }

        public static T DeserializeObject<T>(string json, bool errorMsg = true) where T : new()
        {
            var strErrorMsg = json;

            JsonSerializerSettings _settings = new JsonSerializerSettings
            {
                Error = (sender, args) =>
                {
                    if (errorMsg)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("The JSON string consists of format error. Please provide the correct format for JSON:\n" + strErrorMsg);
                        Console.WriteLine(args.ErrorContext.Error.Message);
                        Console.ResetColor();
                        errorMsg = false;
                    }
                    args.ErrorContext.Handled = true;
                }
            };

            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(JsonFile.DeserializeJsonES6(json), _settings);

        }

        /// <summary>
        /// Turns backtick blocks that span lines into double-quoted JSON strings. Single-line
        /// backtick blocks pass through with their backticks.
        /// </summary>
        public static string DeserializeJsonES6(string content)
        {
            // Doubled backticks and backslash-escaped backticks are hidden behind placeholders, so
            // the scan sees only block delimiters. Both are restored at the end, an escaped
            // backtick as a bare one.
            var tmpContent = content.Replace("``", "!@##@!").Replace("\\`", "@#$$#@"); //"@#$$#@" to replace "\`"

            var output = "";
            int pos = 0;
            do
            {
                int first_pos = tmpContent.IndexOf('`', pos);
                // Each pass copies the text up to the next backtick after pos, then the block, and
                // moves pos past the closing backtick. When no further backtick is found, the rest
                // is copied and the loop ends.
                if (first_pos > pos)
                {
                    int second_pos = tmpContent.IndexOf('`', first_pos + 1);
                    if(second_pos > first_pos)
                    {
                        output += tmpContent.Substring(pos, first_pos - pos);
                        var sectString = tmpContent.Substring(first_pos + 1, second_pos - first_pos - 1);

                        if (sectString.Contains('\n') || sectString.Contains('\r'))
                        {
                            //found to replace
                            output += "\"";

                            // Backslashes are escaped first, so the escapes added next are not
                            // doubled. Each CRLF, LFCR, CR or LF becomes one \n escape, tabs
                            // become \t and quotes become \". A block of a, a line feed, then b"c
                            // becomes "a\nb\"c".
                            output += sectString
                                .Replace("\\", "\\\\")
                                .Replace("\r\n", "\\n")
                                .Replace("\n\r", "\\n")
                                .Replace("\r", "\\n")
                                .Replace("\n", "\\n")
                                .Replace("\\`", "`")
                                .Replace("\t", "\\t")
                                .Replace("\"", "\\\"")
                                ;
                            
                            output += "\"";
                        }
                        else
                        {
                            output += tmpContent.Substring(first_pos, second_pos - first_pos + 1);

                        }
                        pos = second_pos + 1;
                    }
                    else
                    {
                        // With no closing backtick, the rest is copied as it is and pos becomes
                        // -1, which ends the loop.
                        output += tmpContent.Substring(pos);
                        pos = second_pos;
                    }
                    
                }
                else
                {
                    output += tmpContent.Substring(pos);
                    break;
                }
            } while (pos > 0);

            if(string.IsNullOrEmpty(output))
            {
                output = tmpContent;
            }

            output = output.Replace("!@##@!", "``").Replace("@#$$#@", "`");

            return output;
        }

        /// <summary>
        /// Writes compact JSON reshaped by text replacement: each inner array gets the current day
        /// as an MMdd string and starts on a new line. For example, {"k":[[1,2],[3,4]]} is written
        /// as {"k":[[ then a line break, then 1,2,"MMdd"],[ and a line break, then 3,4,"MMdd"]]}.
        /// These stamps are the four-digit strings that StripVersionStrings removes.
        /// </summary>
        public static void SerializeObjectToLog(object value, string path)
        {
            string strDate;

            DateTime date = DateTime.Now;
            date = date.Date;
            strDate = date.ToString("MMdd");

            File.WriteAllText(path, JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.None).
                Replace("],[", ",\"" + strDate + "\"],[\n").Replace("[[", "[[\n").Replace("]],", "]],\n")
                .Replace("]]", ",\"" + strDate + "\"]]"));

        }

        public static string SerializeObjectToFile(object value, string path, bool indent = true)
        {
            string ret = SerializeObject(value, indent ? Newtonsoft.Json.Formatting.Indented : Newtonsoft.Json.Formatting.None);
            File.WriteAllText(path, ret);
            return ret;

        }
        /// <summary>
        /// String values that hold line-break escapes come out as backtick blocks, so the text has
        /// to be read back through DeserializeObject.
        /// </summary>
        public static string SerializeObject(object value, Newtonsoft.Json.Formatting formatting = Newtonsoft.Json.Formatting.Indented)
        {
            return JsonFile.SerializeJsonES6(JsonConvert.SerializeObject(value, formatting));
        }

        /// <summary>
        /// Does the reverse of DeserializeJsonES6: each double-quoted string holding \r or \n
        /// escapes is rewritten as a backtick block with real line breaks.
        /// </summary>
        public static string SerializeJsonES6(string json)
        {
            // Placeholders hide backtick forms, escaped backslashes and escaped quotes. This keeps
            // an escaped backslash followed by n from being read as a \n escape, and leaves only
            // string boundaries for the quote search below.
            var tmpContent = json.Replace("``", "!@##@!").Replace("\\\\`", "@#$$#@").Replace("\\`", "@#$$#@")
                .Replace(@"\\", "$%##%$")
                .Replace("\\\"", "#$%%$#"); ; //"@#$$#@" to replace "\`"


            var output = "";
            int pos = 0;
            do
            {
                int first_r_pos = tmpContent.IndexOf(@"\r", pos);
                int first_n_pos = tmpContent.IndexOf(@"\n", pos);
                int first_pos = -1;
                string target = "";

                // The earlier of the next \r and \n escapes sets the break form for this string.
                // When the two are two characters apart, as in \r\n or \n\r, the four-character
                // pair is the target; otherwise the single escape is. Only that form becomes a
                // real line break.
                if(first_r_pos > 0 && first_n_pos > 0)
                {
                    first_pos = Math.Min(first_r_pos, first_n_pos);
                    if (Math.Max(first_r_pos, first_n_pos) - first_pos == 2)
                    {
                        target = tmpContent.Substring(first_pos, 4);
                    }
                    else if (first_pos == first_r_pos)
                    {
                        target = @"\r";
                    }
                    else if (first_pos == first_n_pos)
                    {
                        target = @"\n";
                    }
                }
                else if(first_r_pos > 0)
                {
                    first_pos = first_r_pos;
                    target = @"\r";
                }
                else if(first_n_pos > 0)
                {
                    first_pos = first_n_pos;
                    target = @"\n";
                }
                else
                {
                    output += tmpContent.Substring(pos);
                    break;
                }


                // The enclosing string runs from the last quote before the escape, searched from
                // pos, to the first quote after it. Offsets are made absolute only when found, so
                // -1 stays -1.
                int second_pos_start = tmpContent.Substring(pos, first_pos - pos).LastIndexOf('"');

                if(second_pos_start > 0)
                {
                    second_pos_start = second_pos_start + pos;
                }

                int second_pos_end = tmpContent.Substring(first_pos).IndexOf('"');

                if(second_pos_end > 0)
                {
                    second_pos_end = second_pos_end + first_pos;
                }
                // Converts only when both quotes are found and the opening one lies after pos.
                // Otherwise the rest is copied unchanged and the scan stops.
                if (second_pos_end > second_pos_start && second_pos_start > pos)
                {
                    output += tmpContent.Substring(pos, second_pos_start - pos);

                    var sectString = tmpContent.Substring(second_pos_start + 1, second_pos_end - second_pos_start - 1);
                    
                    //found to replace
                    output += "`";

                    // The chosen break becomes a real newline, escaped quotes and tabs become
                    // plain characters, backticks gain a backslash and escaped backslashes become
                    // single. For example, "a":"x\ny" yields "a": followed by a backtick block of
                    // x, a newline, then y.
                    output += sectString.Replace(target, "\n")
                        .Replace("#$%%$#", "\"")
                        .Replace("`", "\\`")
                        .Replace(@"\\", @"\")
                        .Replace(@"\t", "\t")
                        .Replace("$%##%$", @"\")
                        ;

                    output += "`";

                    pos = second_pos_end + 1;
                }
                else
                {
                    output += tmpContent.Substring(pos);
                    break;
                }
            } while (pos > 0);

            if (string.IsNullOrEmpty(output))
            {
                output = tmpContent;
            }

            output = output.Replace("!@##@!", "``").Replace("@#$$#@", "`")
                .Replace("#$%%$#", "\\\"")
                .Replace("$%##%$", @"\\")
                ;

            return output;
        }

        public static string SectionTopic(string baseTopic, int k, string sep = "/")
        {
            return $"{baseTopic}{sep}s{k}";
        }

        // ---- Trend log helpers ----
        // A point is a [timestamp, value] pair.

        // Time of the point's first element, read as epoch milliseconds or as a
        // date; otherwise null.
        public static DateTime? PointTime(List<object> point)
        {
            if (point == null || point.Count < 1 || point[0] == null) return null;
            string first = point[0].ToString();
            if (string.IsNullOrWhiteSpace(first)) return null;

            // A number is read as Unix epoch milliseconds with any fraction dropped, so 1500.7 is
            // 1.5 seconds after the epoch. Out-of-range values make the conversion throw, which
            // gives null. Other text is parsed as a date and taken as UTC.
            if (double.TryParse(first, NumberStyles.Any, CultureInfo.InvariantCulture, out double ms))
            {
                try { return DateTimeOffset.FromUnixTimeMilliseconds((long)ms).UtcDateTime; }
                catch { return null; }
            }
            if (DateTime.TryParse(first, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime dt))
                return dt;
            return null;
        }

        public static bool IsVersionStamp(string str)
        {
            return str != null && str.Length == 4 && str.All(char.IsDigit)
                && str != "null" && str != "timeout" && str != "shutdown";
        }

        // Removes version stamp strings from every point.
        public static void StripVersionStrings(Dictionary<string, List<List<object>>> data)
        {
            foreach (var kv in data)
            {
                foreach (var list in kv.Value)
                {
                    // The lists are rebuilt in place, so any caller holding the same point lists
                    // also sees the stamps removed.
                    var clean = list.Where(o => !(o is string s && IsVersionStamp(s))).ToList();
                    list.Clear();
                    list.AddRange(clean);
                }
            }
        }

        // "time|value" line used to find exact duplicates.
        private static string FormatLine(List<object> point)
        {
            DateTime? tm = PointTime(point);
            // The time becomes milliseconds since DateTime.MinValue, so one instant written either
            // as an epoch number or as a date string gives the same key. A point whose time cannot
            // be read keys on its raw first element, and a missing value counts as null.
            string key = tm.HasValue
                ? (tm.Value.ToUniversalTime().Ticks / 10000L).ToString(CultureInfo.InvariantCulture)
                : (point != null && point.Count > 0
                    ? Convert.ToString(point[0], CultureInfo.InvariantCulture) : "");

            object val = (point != null && point.Count > 1) ? point[1] : null;
            string jsonVal = val == null ? "null"
                : (val is JToken t) ? t.ToString(Newtonsoft.Json.Formatting.None) : Convert.ToString(val, CultureInfo.InvariantCulture);

            return key + "|" + jsonVal;
        }

        // Write a trend file: per key, exact time|value repeats are dropped
        // (the same time with a different value is kept) and the points are
        // ordered newest first.
        public static void WriteTrendLog(string path, Dictionary<string, List<List<object>>> data)
        {
            foreach (var kv in data)
            {
                var seen = new HashSet<string>(StringComparer.Ordinal);
                // HashSet.Add returns false for a repeat, so the first occurrence of each
                // time|value line is kept. Appended stamps sit after the first two elements and do
                // not affect matching.
                kv.Value.RemoveAll(point => !seen.Add(FormatLine(point)));
                // Comparing b to a gives newest first. Nullable.Compare ranks null below any time,
                // so points without a readable time go last. List.Sort is unstable, so ties may
                // change order.
                kv.Value.Sort((a, b) => Nullable.Compare(PointTime(b), PointTime(a)));
            }
            // Old stamps are removed only at this point, and SerializeObjectToLog then appends the
            // current one. The dictionary passed in is changed in place.
            StripVersionStrings(data);
            SerializeObjectToLog(data, path);
        }

        // Merge incoming points into an existing trend file on disk (creating
        // it if absent). If reading the existing file fails, the merge aborts
        // without writing.
        public static void MergeTrendLog(string targetPath,
            Dictionary<string, List<List<object>>> incoming)
        {
            var existing = new Dictionary<string, List<List<object>>>();
            if (File.Exists(targetPath))
            {
                try
                {
                    var txt = File.ReadAllText(targetPath);
                    if (!string.IsNullOrWhiteSpace(txt))
                        existing = JsonConvert.DeserializeObject<
                            Dictionary<string, List<List<object>>>>(JsonFile.DeserializeJsonES6(txt)) ?? existing;
                }
                catch { return; }
            }

            foreach (var kv in incoming)
            {
                // Points are added by reference, and a new key gets a new outer list over the same
                // point lists. The stamp stripping in WriteTrendLog therefore edits the caller's
                // points too.
                if (existing.TryGetValue(kv.Key, out var lst))
                    lst.AddRange(kv.Value);
                else
                    existing[kv.Key] = new List<List<object>>(kv.Value);
            }
            WriteTrendLog(targetPath, existing);
        }
        // ---- Trend log helpers (end) ----

        // ---- Oversized MQTT payloads: split a JSON object element by element ----
        // Returns one or more complete JSON strings, each within capBytes where
        // possible, each a valid object with the same shape as the input,
        // publishable as-is into one MQTT message. The input's property order is kept.
        public static List<string> SplitObjectOfArrays(string json, long capBytes)
        {
            var chunks = new List<string>();
            if (string.IsNullOrEmpty(json)) { chunks.Add(json ?? ""); return chunks; }
            if (capBytes <= 0 || Encoding.UTF8.GetByteCount(json) <= capBytes)
            { chunks.Add(json); return chunks; }

            JObject root;
            // JObject.Parse also throws for JSON that is not an object, such as an array, so that
            // input is also sent unsplit.
            try { root = JObject.Parse(json); }
            catch { chunks.Add(json); return chunks; }   // unparseable: send as-is

            var frags = new List<string>();          // complete fragments awaiting packing
            long fragBytes = 0;
        // Emits the pending fragments as one object and resets the shared packing state. It runs
        // before each oversized property and at the end, which keeps the property order.
        void Flush()
            {
                if (frags.Count == 0) return;
                chunks.Add("{" + string.Join(",", frags) + "}");
                frags.Clear();
                fragBytes = 0;
            }

            foreach (JProperty prop in root.Properties())
            {
                string keyJson = JsonConvert.ToString(prop.Name);
                string whole = keyJson + ":" + prop.Value.ToString(Newtonsoft.Json.Formatting.None);
                long wholeBytes = Encoding.UTF8.GetByteCount(whole);

                // Properties that fit are packed together, and the check counts two braces plus
                // one comma per join. With a cap of 20, a pending 8-byte fragment and a new 8-byte
                // one need 2 + 8 + 8 + 1 = 19 bytes and share a chunk; a third would need 28, so a
                // flush comes first.
                if (wholeBytes + 2 <= capBytes)
                {
                    if (frags.Count > 0 && 2 + fragBytes + wholeBytes + frags.Count > capBytes) Flush();
                    frags.Add(whole);
                    fragBytes += wholeBytes;
                    continue;
                }

                Flush();
                var arr = prop.Value as JArray;
                if (arr == null) { chunks.Add("{" + whole + "}"); continue; }

                // Array pieces take the form {key:[...]}: shell counts the braces, key, colon and
                // brackets, and acc.Count adds the commas. Every piece repeats the key, so a
                // receiver joins the arrays. An item larger than the cap still forms a piece of
                // its own.
                long shell = 2 + Encoding.UTF8.GetByteCount(keyJson + ":[]");
                var acc = new List<string>();
                long accBytes = 0;
                foreach (JToken item in arr)
                {
                    string js = item.ToString(Newtonsoft.Json.Formatting.None);
                    long jsBytes = Encoding.UTF8.GetByteCount(js);
                    if (acc.Count > 0 && shell + accBytes + jsBytes + acc.Count > capBytes)
                    {
                        chunks.Add("{" + keyJson + ":[" + string.Join(",", acc) + "]}");
                        acc.Clear(); accBytes = 0;
                    }
                    acc.Add(js);
                    accBytes += jsBytes;
                }
                if (acc.Count > 0)
                    chunks.Add("{" + keyJson + ":[" + string.Join(",", acc) + "]}");
            }
            Flush();

            if (chunks.Count == 0) chunks.Add("{}");
            return chunks;
        }

        // True when the file is valid UTF-8 and contains no NUL characters.
        internal static bool IsValidTextFile(string filePath)
        {
            // A DecoderFallbackException from the strict decoder means false; other read errors
            // reach the caller. The file is then read a second time as text to look for NUL
            // characters.
            try
            {
                byte[] bytes = File.ReadAllBytes(filePath);
                new UTF8Encoding(false, true).GetCharCount(bytes);
                if (File.ReadAllText(filePath).Contains("\0")) return false;
                return true;
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
        }

        public static Encoding DetectEncoding(string filePath)
        {
            using (var sr = new StreamReader(filePath, detectEncodingFromByteOrderMarks: true))
            {
                // Peek forces a read, so CurrentEncoding reflects any byte order mark. With no
                // mark, the reader keeps its UTF-8 default.
                sr.Peek();
                Encoding detected = sr.CurrentEncoding;

                // Only a UTF-8 result is checked further. BOM-less UTF-16 text made of ASCII
                // characters is valid UTF-8 but full of NUL bytes, so IsValidTextFile rejects it
                // and UTF-16 is returned.
                if (detected.Equals(Encoding.UTF8))
                {
                    byte[] bom = detected.GetPreamble();
                    bool realBom = bom.Length > 0 &&
                        File.ReadAllBytes(filePath).Take(bom.Length).SequenceEqual(bom);

                    // No BOM and not clean UTF-8 text: treat the file as UTF-16.
                    if (!realBom && !IsValidTextFile(filePath))
                        return Encoding.Unicode;
                }
                return detected;
            }
        }
    }
}
