/*
 * Wraps incoming tag samples as timestamped values and collects them per tag in TagStored. Data
 * holds a sample's value and role. EpochFormat stores the time as Unix milliseconds, while
 * StandardFormat keeps the DateTime and renders it as text through GetTime. TagStored.Add turns a
 * blank role into NoRole and can drop duplicates by (role, key) through a lazily created set. It
 * then records the topic, role and task id, calls Update to refresh the last-value and window
 * state, and, unless TrackWindow is set, pushes a Data onto the front of Buffer. Clone gives the
 * copy its own collections.
 */
using System.Collections.Generic;
using System.Linq;

namespace TORDEVAN
{
    /// <summary>
    /// Equality needs both the value and the subclass's GetTime result to match, so the time format
    /// matters. A null-value instance equals any other null-value Data whatever its time.
    /// </summary>
    public abstract class Data : System.ICloneable
    {
        public object Value { get; }
        public string Role { get; }

        /// <summary>
        /// Client-side de-dup key for Buffer (see TagStored). Set by TagStored.Add when
        /// DedupEvents is enabled.
        /// </summary>
        public string DedupKey { get; set; }
        /// <summary>
        /// Copies only the tag's value; each subclass constructor captures the timestamp in its own
        /// form.
        /// </summary>
        public Data(TagData tag, string role = "")
        {
            Value = tag.Value;
            Role = role;
        }
        /// <summary>
        /// Shallow copy: Value and DedupKey references are shared with the clone.
        /// </summary>
        public object Clone()
        {
            return MemberwiseClone();
        }
        public override bool Equals(object obj)
        {
            if (!(obj is Data this_other)) return false;
            if (Value != null)
            {
                return Value.Equals(this_other.Value) && GetTime().Equals(this_other.GetTime());
            }
            else
            {
                return this_other.Value == null;
            }

        }
        /// <summary>
        /// Every null-value instance hashes to 0, which fits Equals treating them all as equal.
        /// </summary>
        public override int GetHashCode()
        {
            if (Value != null)
                return System.HashCode.Combine(Value, GetTime());
            return 0;
        }

        /// <summary>
        /// GetTime gives the payload form of the time (a long for EpochFormat, a string for
        /// StandardFormat); GetDateTime gives it back as a DateTime.
        /// </summary>
        public abstract object GetTime();
        public abstract System.DateTime GetDateTime();
    }
    public class EpochFormat : Data
    {
        private long Timestamp { get; }
        public EpochFormat(TagData tag, string role = "") : base(tag, role)
        {
            // Converts to UTC before subtracting the epoch and truncates to whole milliseconds;
            // e.g. a time 1500.7 ms after the epoch becomes 1500.
            Timestamp = (long)tag.Timestamp.ToUniversalTime().Subtract(System.DateTime.UnixEpoch).TotalMilliseconds;
        }
        public override object GetTime()
        {
            return Timestamp;
        }
        public override System.DateTime GetDateTime()
        {
            // The round trip yields a UTC DateTime at millisecond resolution, so sub-millisecond
            // ticks and the original Kind are lost.
            return System.DateTimeOffset.FromUnixTimeMilliseconds(Timestamp).UtcDateTime;
        }
    }
    public class StandardFormat : Data
    {
        private System.DateTime Timestamp { get; }
        public StandardFormat(TagData tag, string role = "") : base(tag, role)
        {
            // The DateTime is kept as given, Kind included, so GetTime's K specifier writes Z for
            // UTC, an offset for local, or nothing for unspecified.
            Timestamp = tag.Timestamp;
        }
        public override object GetTime()
        {
            // Quoted literal separators keep the text independent of culture; fff adds
            // milliseconds.
            return Timestamp.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fffK");
        }
        public override System.DateTime GetDateTime()
        {
            return Timestamp;
        }
    }
    public class TagStored : IPrototype<TagStored>
    {
        /// <summary>
        /// Null until the first deduplicated Add or after ResetDedup; compares keys ordinally.
        /// </summary>
        private HashSet<string> seenKeys; // shadow dedup set (DedupEvents only)
        public string Name { get; set; }
        public HashSet<string> Topics { get; set; }
        public HashSet<string> Roles { get; set; }
        public LinkedList<Data> Buffer { get; set; }
        /// <summary>
        /// Update sets this, together with NullTimeStamp, when a null-value sample arrives; the
        /// next non-null sample clears it.
        /// </summary>
        public bool IsPreviousNull { get; set; }
        public object LastValue { get; set; }
        public System.DateTime LastTimestamp { get; set; }
        public bool IsEpochFormat { get; set; }
        public System.DateTime NullTimeStamp { get; set; }
        /// <summary>
        /// When true, Add neither dedups nor buffers, and Update tracks the first, min and max
        /// values with their timestamps.
        /// </summary>
        public bool TrackWindow { get; set; }
        public object WinFirst { get; set; }
        public System.DateTime WinFirstTs { get; set; }
        public object WinMin { get; set; }
        public System.DateTime WinMinTs { get; set; }
        public object WinMax { get; set; }
        public System.DateTime WinMaxTs { get; set; }
        public bool valueSet { get; set; }
        public HashSet<string> LastWriteRole { get; set; }
        public HashSet<string> LastClearRole { get; set; }
        public System.Collections.Concurrent.ConcurrentDictionary<string, object> LastOnInitValues { get; set; }
        public System.Collections.Concurrent.ConcurrentDictionary<string, System.DateTime> LastOnInitTimestamps { get; set; }
        public System.Collections.Concurrent.ConcurrentDictionary<string, object> LastWriteValues { get; set; }
        public System.Collections.Concurrent.ConcurrentDictionary<string, System.DateTime> LastWriteTimestamps { get; set; }
        public string OwnerRole { get; set; }
        public HashSet<string> DeclaredRoles { get; set; }
        public HashSet<string> TaskIds { get; set; } // task ids passed to Add
        public TagStored(bool Epoch)
        {
            Buffer = new LinkedList<Data>();
            Topics = new HashSet<string>();
            Roles = new HashSet<string>();
            // LastValue starts as a fresh placeholder object rather than null until Update stores
            // a real value.
            LastValue = new object();
            LastWriteRole = new HashSet<string>();
            LastClearRole = new HashSet<string>();
            LastOnInitValues = new System.Collections.Concurrent.ConcurrentDictionary<string, object>();
            LastOnInitTimestamps = new System.Collections.Concurrent.ConcurrentDictionary<string, System.DateTime>();
            LastWriteValues = new System.Collections.Concurrent.ConcurrentDictionary<string, object>();
            LastWriteTimestamps = new System.Collections.Concurrent.ConcurrentDictionary<string, System.DateTime>();
            OwnerRole = ""; DeclaredRoles = new HashSet<string>(); TaskIds = new HashSet<string>(); IsEpochFormat = Epoch;
        }
        // ── Client-side de-dup (Buffer path ONLY) ──────────────────────────────
        // The TrackWindow path never dedups. Scope is (role, key) — one role's re-stated
        // value never swallows the identical value from another role.
        // DedupKeySelector provides the key when set; otherwise a raw-value + UTC
        // millisecond timestamp key is used (DedupKeyOf).
        public bool DedupEvents { get; set; }
        public System.Func<TagData, string> DedupKeySelector { get; set; }
        /// <summary>
        /// Without a selector the key is milliseconds counted from the DateTime tick origin plus
        /// the value text. E.g. UTC Ticks 12,345,678 and value 3.5 give "1234|3.5". JTokens become
        /// single-line JSON and null becomes "null".
        /// </summary>
        internal string DedupKeyOf(TagData data)
        {
            string valPart;
            if (data.Value != null)
                valPart = data.Value is Newtonsoft.Json.Linq.JToken jt
                    ? jt.ToString(Newtonsoft.Json.Formatting.None)
                    : System.Convert.ToString(data.Value, System.Globalization.CultureInfo.InvariantCulture);
            else
                valPart = "null";
            return (DedupKeySelector != null)
                ? DedupKeySelector(data)
                : ((long)(((System.DateTime)data.Timestamp).ToUniversalTime().Ticks / System.TimeSpan.TicksPerMillisecond)).ToString() + "|" + valPart;
        }
        /// <summary>Clears the shadow dedup set; the next Buffer Add lazily recreates it.</summary>
        public void ResetDedup() { seenKeys = null; }
        /// <summary>Rebuilds the shadow set from the DedupKeys of Buffer's content.
        /// No-op unless DedupEvents is enabled.</summary>
        public void RebuildDedup()
        {
            if (!DedupEvents) return;
            // Items buffered while DedupEvents was off carry null keys and are left out, so they
            // never block later samples.
            seenKeys = new HashSet<string>(
                Buffer.Where(b => b.DedupKey != null).Select(b => b.DedupKey),
                System.StringComparer.Ordinal);
        }
        /// <summary>
        /// A duplicate returns before any state changes: Name, Topics, Roles, TaskIds, the last
        /// value and Buffer stay as they were.
        /// </summary>
        public void Add(TagData data, string DefaultTopic = "onchange", string role = "", string taskId = "")
        {
            // Blank roles collapse to NoRole, so they share one dedup scope and one Roles entry.
            if (string.IsNullOrWhiteSpace(role)) role = "NoRole";
            string dedupKey = null;
            // Evaluate first (shadow added inside) so the buffered item can carry its DedupKey.
            if (DedupEvents && !TrackWindow)
            {
                // The role prefix scopes dedup per role, e.g. "A|1234|3.5" and "B|1234|3.5" are
                // both kept.
                dedupKey = role + "|" + DedupKeyOf(data);
                if (seenKeys == null) seenKeys = new HashSet<string>(System.StringComparer.Ordinal);
                if (!seenKeys.Add(dedupKey)) { return; } // duplicate drop: identical role+key
            }
            Name = data.Name;
            if (!string.IsNullOrWhiteSpace(taskId)) TaskIds.Add(taskId);
            // Records the sample's own topic, or DefaultTopic when it has none, so Topics gathers
            // every topic seen.
            if (!string.IsNullOrWhiteSpace(data.Topic)) { Topics.Add(data.Topic); } else { Topics.Add(DefaultTopic); }
            Roles.Add(role);
            // Update runs for every accepted sample in both modes, before any buffering.
            Update(data);
            if (!TrackWindow)
            {
                // AddFirst keeps the newest sample at the head of Buffer.
                if (IsEpochFormat)
                    Buffer.AddFirst(new EpochFormat(data, role) { DedupKey = dedupKey });
                else
                    Buffer.AddFirst(new StandardFormat(data, role) { DedupKey = dedupKey });
            }
        }
        /// <summary>
        /// Non-null samples overwrite LastValue and LastTimestamp in arrival order, even when a
        /// later sample carries an older timestamp.
        /// </summary>
        public void Update(TagData data)
        {
            if (data.Value != null)
            {
                LastTimestamp = data.Timestamp;
                LastValue = data.Value;
                IsPreviousNull = false;
                if (TrackWindow)
                {
                    // first is the first non-null value received
                    if (WinFirst == null) { WinFirst = data.Value; WinFirstTs = data.Timestamp; }
                    // Only numeric values take part in min and max. The comparisons are strict, so
                    // ties keep the earlier timestamp, e.g. 5 then 5 leaves WinMinTs at the first
                    // sample.
                    if (ParseAPI.IsNumeric(data.Value))
                    {
                        double num = System.Convert.ToDouble(data.Value);
                        if (WinMin == null || (ParseAPI.IsNumeric(WinMin) && num < System.Convert.ToDouble(WinMin))) { WinMin = data.Value; WinMinTs = data.Timestamp; }
                        if (WinMax == null || (ParseAPI.IsNumeric(WinMax) && num > System.Convert.ToDouble(WinMax))) { WinMax = data.Value; WinMaxTs = data.Timestamp; }
                    }
                }
            }
            else
            {
                // A null sample leaves LastValue and the window untouched; only the flag and its
                // time change.
                IsPreviousNull = true;
                NullTimeStamp = data.Timestamp;
            }
        }

        /// <summary>
        /// Copies Buffer entries, every set, the shadow dedup set and the dictionaries. LastValue,
        /// the window values and DedupKeySelector stay shared references. A null DeclaredRoles or
        /// LastWrite dictionary becomes empty in the copy.
        /// </summary>
        public TagStored Clone()
        {
            var T = (TagStored)MemberwiseClone();
            T.Buffer = new LinkedList<Data>(Buffer.Select(x => (Data)x.Clone()));
            T.seenKeys = seenKeys == null ? null : new HashSet<string>(seenKeys, System.StringComparer.Ordinal);
            T.TaskIds = new HashSet<string>(TaskIds);
            T.Topics = new HashSet<string>(Topics);
            T.Roles = new HashSet<string>(Roles);
            T.DeclaredRoles = new HashSet<string>(DeclaredRoles ?? new HashSet<string>());
            T.LastWriteRole = new HashSet<string>(LastWriteRole);
            T.LastClearRole = new HashSet<string>(LastClearRole);
            T.LastOnInitValues = new System.Collections.Concurrent.ConcurrentDictionary<string, object>(LastOnInitValues);
            T.LastOnInitTimestamps = new System.Collections.Concurrent.ConcurrentDictionary<string, System.DateTime>(LastOnInitTimestamps);
            T.LastWriteValues = new System.Collections.Concurrent.ConcurrentDictionary<string, object>(
                LastWriteValues ?? new System.Collections.Concurrent.ConcurrentDictionary<string, object>());
            T.LastWriteTimestamps = new System.Collections.Concurrent.ConcurrentDictionary<string, System.DateTime>(
                LastWriteTimestamps ?? new System.Collections.Concurrent.ConcurrentDictionary<string, System.DateTime>());
            return T;
        }
        /// <summary>
        /// Compares the name, the role set, the last value and timestamp, and Buffer order via
        /// Data.Equals. Topics, window state and dedup settings are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is TagStored other)) return false;
            bool e1 = Name.Equals(other.Name);
            bool e2 = Roles.SetEquals(other.Roles);
            bool e3 = LastValue == null ? other.LastValue == null : LastValue.Equals(other.LastValue);
            bool e4 = LastTimestamp.Equals(other.LastTimestamp);
            bool e5 = Buffer.SequenceEqual(other.Buffer);
            return e1 && e2 && e3 && e4 && e5;
        }
        /// <summary>
        /// Hashes only fields that Equals also compares, so equal instances get equal hashes.
        /// </summary>
        public override int GetHashCode()
        {
            return System.HashCode.Combine(Name, LastValue, LastTimestamp);
        }
    }
}
