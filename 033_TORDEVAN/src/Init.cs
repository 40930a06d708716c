/*
 * Keeps the latest TagData per tag name in two dictionaries guarded by one lock: buffer holds the
 * TagData itself and new_buffer a one-entry list of [timestamp, value]. Update writes both. Read
 * looks up the names given as keys of a JSON object and returns either the payload JSON pieces
 * joined between prefix and postfix, or the new_buffer record.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TORDEVAN
{
    public static class Init
    {
        static private Dictionary<string, TagData> buffer = new Dictionary<string, TagData>();
        static private readonly object writeTags_lock = new object();

        static private Dictionary<string, List<List<object>>> new_buffer = new Dictionary<string, List<List<object>>>();
        static private readonly object bufferLock = new object();

        static public void Update(TagData data)
        {
            TagData _tagData = null;

            // A null argument is ignored.
            if (data != null)
                lock (bufferLock) //multiple threads
                {
                    // 버퍼에 있으면 업데이트, 없으면 추가
                    if (buffer.TryGetValue(data.Name, out _tagData))
                    {
                        // Both branches store the newest data and then refresh new_buffer.
                        buffer[data.Name] = data;
                        new_payload(data);

                    }
                    else
                    {
                        buffer.Add(data.Name, data);
                        new_payload(data);
                    }
                }
        }

        static private void new_payload(TagData tagData)
        {
            // Update already holds bufferLock; Monitor locks are reentrant on the same thread, so
            // this nested lock does not block.
            lock (bufferLock)
            {
                List<List<object>> value;

                if (new_buffer.TryGetValue(tagData.Name, out value))
                {
                    // The K specifier appends the UTC offset or Z according to the DateTime kind,
                    // after a millisecond time.
                    string time = tagData.Timestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fffK");
                    // The existing first entry is overwritten, so each list keeps exactly one
                    // [time, value] pair.
                    value[0] = new List<object>() { time, tagData.Value };

                    new_buffer[tagData.Name] = value;
                }
                else
                {
                    string time = tagData.Timestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fffK");
                    List<List<object>> _new_buf = new List<List<object>> { };

                    _new_buf.Add(new List<object>() { time, tagData.Value });
                    new_buffer.Add(tagData.Name, _new_buf);
                }
            }
        }

        static public string Read(string query, string prefix, string postfix, bool n_payload = false)
        {
            string result = null;
            // Only the keys of the query object are used; their values are ignored.
            Dictionary<string, object> Game = JsonConvert.DeserializeObject<Dictionary<string, object>>(query);

            StringBuilder the_one_and_only = new StringBuilder();
            if (!string.IsNullOrWhiteSpace(prefix))
                the_one_and_only.Append(prefix);

            foreach (var item in Game)
            {
                List<List<object>> the_old;
                lock (bufferLock)
                {
                    if (n_payload)
                    {
                        var record = new Dictionary<string, List<List<object>>>();

                        if (new_buffer.TryGetValue(item.Key, out the_old))
                        {
                            record.Add(item.Key, the_old);
                        }
                        // result is reassigned for each key found, so the returned JSON holds only
                        // the last key, in query order, present in new_buffer. Prefix and postfix
                        // are not applied on this path, and null comes back when no key is found.
                        if (record.Any())
                            result = JsonConvert.SerializeObject(record);
                        else
                            continue;
                    }
                    else
                    {
                        TagData td;
                        if (buffer.TryGetValue(item.Key, out td))
                        {
                            var f = JsonConvert.SerializeObject(new TagPayload(td), new JsonSerializerSettings()
                            {
                                DateFormatString = "yyyy'-'MM'-'dd'T'HH':'mm':'ss.fffK"
                            });

                            // Each payload is followed by ", " as a separator.
                            the_one_and_only.Append(f).Append(", ");
                        }
                    }
                }
            }
            // Removes only the comma of the final ", ", leaving a trailing space. Example: prefix
            // "[" and two payloads give "[{a}, {b}, ", which becomes "[{a}, {b} " before postfix
            // "]" is appended. With no payloads and a one-character prefix, the length test
            // prevents any removal.
            if ((the_one_and_only.Length > 1) && (the_one_and_only[the_one_and_only.Length - 2] == ','))
            {
                the_one_and_only.Remove(the_one_and_only.Length - 2, 1);
            }

            if (!string.IsNullOrWhiteSpace(postfix))
                the_one_and_only.Append(postfix);

            if (!n_payload)
                result = the_one_and_only.ToString();

            return result;
        }
    }
}
