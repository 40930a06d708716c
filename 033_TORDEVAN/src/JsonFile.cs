/*
 * JSON helpers built on Newtonsoft.Json. WithFileLock serializes file access across processes
 * through a named mutex derived from the file path. Deserialization reports only the first format
 * error and keeps going. Serialization writes an "ES6" form in which string values holding line
 * breaks become backtick literals, and deserialization converts that form back before parsing, so
 * written files read back unchanged. DetectEncoding tells UTF-8 apart from UTF-16 for text files.
 */
using System;
using System.Linq;
using System.Threading;
using System.Text;
using System.Text.Json;
using System.IO;
using Newtonsoft.Json;
using Microsoft.Win32;
using IniParser;
using IniParser.Model;
using System.Management;
using Quartz;
using Microsoft.Extensions.Logging;
using Quartz.Logging;
using System.IO.Pipes;
using System.Runtime.Versioning;
using static System.Net.Mime.MediaTypeNames;
using System.Net.NetworkInformation;

namespace TORDEVAN
{
    public static class JsonFile
    {
        /// <summary>
        /// 在獨佔模式處理檔案
        /// </summary>
        /// <remarks>
        /// 傳入 path + action
        /// <para>* <b>避免多進程同時存取同一檔案（例如 DXLicenseManager.json）</b>，用於全寫或整批讀取</para>
        /// <para>* 檔案小、操作短</para>
        /// <para>* 若為 append-only，改用 Mutex 比 FileShare 穩定</para>
        /// </remarks>
        public static bool WithFileLock(string path, Action action, int timeoutMs = 5000)
        {
            // Returns false without running the action when the path is blank or the action is
            // null.
            if (string.IsNullOrWhiteSpace(path) || action == null) return false;

            // If no mutex can be created, the action still runs, unlocked, and the call reports
            // success.
            var mutex = CreateFileMutex(path);
            if (mutex == null)
            {
                // 終極 fallback：無法建立 mutex，就至少不要阻塞
                action();
                return true;
            }

            bool locked = false;
            try
            {
                try
                {
                    // Returns false after timeoutMs without running the action. An abandoned mutex
                    // still grants ownership, so it counts as locked.
                    locked = mutex.WaitOne(timeoutMs);
                }
                catch (AbandonedMutexException)
                {
                    // 前一個 owner 掛了但持有 mutex，我們視為已接手
                    locked = true;
                }

                if (!locked) return false;

                action();
                return true;
            }
            finally
            {
                // The mutex is released only when it was acquired. Release happens even if action
                // throws, and that exception still reaches the caller.
                if (locked)
                {
                    try { mutex.ReleaseMutex(); } catch {  }
                }
                mutex.Dispose();
            }
        }

        /// <summary>
        /// 建立程序間共用的 Mutex（優先 Global，失敗再 Local）
        /// </summary>
        private static Mutex? CreateFileMutex(string path)
        {
            // 把檔名轉成合法的 mutex 名稱
            string name;
            try
            {
                // 正規化路徑讓同一檔案在不同相對路徑下仍對應同一個 mutex
                var full = Path.GetFullPath(path).ToLowerInvariant();
                var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(full));
                // The first 16 bytes of the hash give 32 hex characters, which keeps the name
                // short and free of path characters.
                name = "dxfile." + Convert.ToHexString(hash, 0, 16); // 16 bytes 夠用
            }
            catch
            {
                return null;
            }

            // 先用 Global（跨 session / 容器更好），不行再退回 Local
            try
            {
                // If creation in the Global namespace fails, the Local namespace is tried, which
                // is scoped to the current session.
                return new Mutex(false, @"Global\" + name);
            }
            catch
            {
                // ignore
            }
            try
            {
                return new Mutex(false, @"Local\" + name);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// 讀取檔案並將 JSON 反序列化成物件
        /// </summary>
        public static T? DeserializeObjectFromFile<T>(string path) where T : class, new()
        {
            // Returns null when the path is empty, the file is missing, or its content is empty.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                var json = Common.ReadFile(path, System.Text.Encoding.UTF8);
                if (!string.IsNullOrEmpty(json))
                {
                    return DeserializeObject<T>(json, true);
                }
            }
            return null;
        }

        /// <summary>
        /// 讀取檔案並將 JSON 反序列化成物件
        /// </summary>
        public static object? DeserializeObjectFromFile(string path)
        {
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                var json = Common.ReadFile(path, System.Text.Encoding.UTF8);
                if (!string.IsNullOrEmpty(json))
                {
                    return DeserializeObject(json, true);
                }
            }
            return null;
        }

        /// <summary>
        /// 將 JSON 反序列化成物件
        /// </summary>
        public static T DeserializeObject<T>(string json, bool errorMsg = true) where T : new()
        {
            // once limits the console report to the first error. Setting Handled lets parsing
            // continue past bad tokens, so the result may be only partly filled.
            var once = true;
            var obj = JsonConvert.DeserializeObject<T>(DeserializeJsonES6(json), new JsonSerializerSettings
            {
                Error = (sender, args) =>
                {
                    // We only print the first error if we are able to parse it.
                    if (once && errorMsg)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("The JSON string consists of format error. Please provide the correct format for JSON:\n" + json);
                        Console.WriteLine(args.ErrorContext.Error.Message);
                        Console.ResetColor();
                        once = false;
                    }
                    
                    args.ErrorContext.Handled = true;
                    return;
                }
            });
            // A null result, such as from the JSON literal null, is replaced by a new T, so this
            // method never returns null.
            return obj ?? new T();
        }
        
        /// <summary>
        /// 將 JSON 反序列化成物件
        /// </summary>
        public static object? DeserializeObject(string json, bool errorMsg = true)
        {
            var once = true;
            return JsonConvert.DeserializeObject(DeserializeJsonES6(json), new JsonSerializerSettings
            {
                Error = (sender, args) =>
                {
                    // We only print the first error if we are able to parse it.
                    if (once && errorMsg)
                    {
                        Console.ForegroundColor = ConsoleColor.Red;
                        Console.WriteLine("The JSON string consists of format error. Please provide the correct format.");
                        Console.WriteLine(args.ErrorContext.Error.Message);
                        Console.ResetColor();
                        once = false;
                    }
                    
                    args.ErrorContext.Handled = true;
                    return;
                }
            });
        }
        
        /// <summary>
        /// 將 JSON (ES6) 轉換成 JSON
        /// </summary>
        public static string DeserializeJsonES6(string content)
        {
            var ret = content.Replace("``", "!@##@!").Replace("\\`", "@#$$#@");
            var newContent = "";
            var last = 0;
            do
            {
                var pos = ret.IndexOf('`', last);
                // A backtick pair whose text spans lines becomes a quoted JSON string. For
                // example, `x<LF>y` becomes "x\ny". A pair with no line break is copied unchanged,
                // backticks included.
                if (pos > last)
                {
                    var pos2 = ret.IndexOf('`', pos + 1);
                    if (pos2 > pos)
                    {
                        newContent += ret.Substring(last, pos - last);
                        var txt = ret.Substring(pos + 1, pos2 - pos - 1);
                        if (txt.Contains('\n') || txt.Contains('\r'))
                        {
                            newContent += "\"";
                            // Backslashes are doubled first, so the escapes added afterwards are
                            // not doubled again. Every line-break style becomes \n, and tabs and
                            // quotes are escaped.
                            newContent += txt.Replace("\\", "\\\\")
                                .Replace("\r\n", "\\n")
                                .Replace("\n\r", "\\n")
                                .Replace("\r", "\\n")
                                .Replace("\n", "\\n")
                                .Replace("\\`", "`")
                                .Replace("\t", "\\t")
                                .Replace("\"", "\\\"");
                            newContent += "\"";
                        }
                        else
                        {
                            newContent += ret.Substring(pos, pos2 - pos + 1);
                        }
                        last = pos2 + 1;
                        continue;
                    }
                    else
                    {
                        // An unmatched opening backtick copies the rest of the text, and pos2 = -1
                        // ends the loop.
                        newContent += ret.Substring(last);
                        last = pos2;
                        continue;
                    }
                }
                else
                {
                    newContent += ret.Substring(last);
                    break;
                }
            } while (last > 0);
            // Covers input that produced no output, such as an empty string.
            if (string.IsNullOrEmpty(newContent))
            {
                newContent = ret;
            }
            newContent = newContent.Replace("!@##@!", "``").Replace("@#$$#@", "`");
            return newContent;
        }

        /// <summary>
        /// 將資料物件轉換成日誌
        /// </summary>
        public static void SerializeObjectToLog(object value, string path)
        {
            string date;
            {
                var now = DateTime.Now;
                now = now.Date;
                // The date stamp takes the form MMdd, for example "0105".
                date = now.ToString("MMdd");
            }
            // Rewrites compact output for an array of arrays: each inner array gets the date stamp
            // appended and starts on a new line. [[1,2],[3,4]] becomes
            // [[\n1,2,"MMdd"],[\n3,4,"MMdd"]], with the stamp in place of MMdd. The ES6 conversion
            // is skipped here.
            File.WriteAllText(path, JsonConvert.SerializeObject(value, Formatting.None)
                .Replace("],[", ",\""+ date +"\"],[\n").Replace("[[", "[[\n").Replace("]],", "]],\n").Replace("]]", ",\""+ date +"\"]]"));
        }

        /// <summary>
        /// 將資料物件轉換成 JSON 檔案
        /// </summary>
        public static string SerializeObjectToFile(object value, string path, bool indent = true)
        {
            // The file receives the ES6 form, so it may hold backtick strings;
            // DeserializeObjectFromFile converts them back.
            var json = SerializeObject(value, indent ? Formatting.Indented : Formatting.None);
            File.WriteAllText(path, json);
            return json;
        }

        /// <summary>
        /// 將資料物件轉換成 JSON
        /// </summary>
        public static string SerializeObject(object value, Formatting formatting = Formatting.Indented)
        { 
            return SerializeJsonES6(JsonConvert.SerializeObject(value, formatting));
        }

        /// <summary>
        /// 將 JSON 轉換成 JSON (ES6)
        /// </summary>
        public static string SerializeJsonES6(string json)
        {
            // Placeholders hide escaped backticks, escaped backslashes and escaped quotes, so that
            // the quote search below finds only real string delimiters.
            var ret = json.Replace("``", "!@##@!").Replace("\\\\`", "@#$$#@").Replace("\\`", "@#$$#@").Replace("\\\\", "$%##%$").Replace("\\\"", "#$%%$#");
            var newJson = "";
            var last = 0;
            do
            {
                var newlineR = ret.IndexOf("\\r", last);
                var newlineN = ret.IndexOf("\\n", last);
                var newlinePos = -1;
                var newline = "";
                if (newlineR > 0 && newlineN > 0)
                {
                    newlinePos = Math.Min(newlineR, newlineN);
                    // Escaped \r and \n two characters apart form one line-break token, either
                    // "\r\n" or "\n\r", taken as four characters.
                    if (Math.Max(newlineR, newlineN) - newlinePos == 2)
                    {
                        newline = ret.Substring(newlinePos, 4);
                    }
                    else if (newlinePos == newlineR)
                    {
                        newline = "\\r";
                    }
                    else if (newlinePos == newlineN)
                    {
                        newline = "\\n";
                    }
                }
                else if (newlineR > 0)
                {
                    newlinePos = newlineR;
                    newline = "\\r";
                }
                else if (newlineN > 0)
                {
                    newlinePos = newlineN;
                    newline = "\\n";
                }
                else
                {
                    newJson += ret.Substring(last);
                    break;
                }
                // Finds the quote before the line break, which opens the string, and the first
                // quote after it, which closes it. Both offsets are converted back to absolute
                // positions.
                var pos = ret.Substring(last, newlinePos - last).LastIndexOf('"');
                if (pos > 0)
                {
                    pos += last;
                }
                var postpos = ret.Substring(newlinePos).IndexOf('"');
                if (postpos > 0)
                {
                    postpos += newlinePos;
                }
                if (postpos > pos && pos > last)
                {
                    newJson += ret.Substring(last, pos - last);
                    var txt = ret.Substring(pos + 1, postpos - pos - 1);
                    newJson += "`";
                    // Only the line-break token found first becomes a real line break; other
                    // escape forms in the same string stay escaped. Tabs become real tabs, and
                    // backticks are escaped.
                    newJson += txt.Replace(newline, "\n").Replace("#$%%$#", "\"").Replace("`", "\\`").Replace("\\t", "\t").Replace("$%##%$", "\\");
                    newJson += "`";
                    last = postpos + 1;
                    continue;
                }
                else
                {
                    // If no enclosing quotes are found, the rest is copied unchanged and no later
                    // strings are converted.
                    newJson += ret.Substring(last);
                    break;
                }
            } while (last > 0);
            if (string.IsNullOrEmpty(newJson))
            {
                newJson = ret;
            }
            newJson = newJson.Replace("!@##@!", "``").Replace("@#$$#@", "`").Replace("#$%%$#", "\\\"").Replace("$%##%$", "\\\\");
            return newJson;
        }

        /// <summary>
        /// 檢查文字檔編碼來源是 UTF-8 還是 Unicode
        /// </summary>
        public static Encoding DetectEncoding(string filePath)
        {
            // The reader detects a BOM, and Peek forces that detection before CurrentEncoding is
            // read.
            using (var reader = new StreamReader(filePath, true))
            {
                reader.Peek();
                var encoding = reader.CurrentEncoding;
                if (encoding.Equals(Encoding.UTF8))
                {
                    byte[] preamble = encoding.GetPreamble();
                    // Only a reported UTF-8 encoding with no BOM in the file is validated. If that
                    // validation fails, the file is taken as UTF-16 little-endian.
                    if (preamble.Length == 0 || !System.IO.File.ReadAllBytes(filePath).Take(preamble.Length).SequenceEqual(preamble))
                    {
                        if (!IsValidUtf8(filePath))
                        {
                            return Encoding.Unicode;
                        }
                    }
                }
                return encoding;
            }
        }

        /// <summary>
        /// 檢查 file 是否為 UTF-8
        /// </summary>
        static bool IsValidUtf8(string filePath)
        {
            try
            {
                byte[] fileBytes = File.ReadAllBytes(filePath);
                Encoding utf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
                // A strict decoder throws on the first invalid byte sequence, and that exception
                // is caught below as false.
                utf8.GetCharCount(fileBytes);

                string content = File.ReadAllText(filePath);
                // UTF-16 text of ASCII characters is also valid UTF-8 but contains zero bytes, so
                // any NUL character rejects the file.
                if (content.Contains('\0'))
                {
                    return false;
                }
                return true;
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
        }
    }
}
