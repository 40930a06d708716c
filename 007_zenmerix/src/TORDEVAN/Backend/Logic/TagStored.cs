using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using BufferMem = System.Collections.Generic.LinkedList<TORDEVAN.Data>;
using Topics = System.Collections.Generic.HashSet<string>;

namespace TORDEVAN
{

    /// <summary>
    /// Represents a tag that is stored in the system, including its metadata, values, and historical data.
    /// </summary>
    /// <remarks>The <see cref="TagStored"/> class encapsulates information about a tag, including its name,
    /// associated topics, roles, and historical values. It is designed to support tracking and querying of tag-related
    /// data, including timestamps, values, and error states. This class also provides methods for cloning, serialization,
    /// and equality comparison.</remarks>
    public class TagStored : IPrototype<TagStored>
    {
        /// <summary>
        /// Gets or sets the name of the tag.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the collection of topics associated with the tag.
        /// </summary>
        public Topics Topics { get; set; }

        /// <summary>
        /// Gets or sets the set of roles associated with the tag.
        /// </summary>
        public Topics Roles { get; set; }

        /// <summary>
        /// Gets or sets the buffer of historical data for the tag.
        /// </summary>
        public BufferMem Buffer { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the previous value of the tag is null.
        /// </summary>
        public bool IsPreviousNull { get; set; }

        /// <summary>
        /// Gets or sets the last recorded value of the tag.
        /// </summary>
        public object LastValue { get; set; }

        /// <summary>
        /// Gets or sets the timestamp of the last recorded value.
        /// </summary>
        public DateTime LastTimestamp { get; set; }

        /// <summary>
        /// Epoch (timestamp stored as unix) of the tag
        /// </summary>
        public bool IsEpochFormat { get; set; }

        /// <summary>
        /// Gets or sets the timestamp indicating when the tag was marked as null.
        /// </summary>
        public DateTime NullTimeStamp { get; set; }

        // ---------------------------------
        // Window aggregation tracking
        // ---------------------------------

        /// <summary>
        /// Gets or sets a value indicating whether detailed window aggregation tracking is enabled for this tag.
        /// <para>When <c>true</c>, the tag maintains first/min/max observations for the current window via the latest-only properties
        /// (<see cref="WinFirst"/>, <see cref="WinMin"/>, <see cref="WinMax"/>) and their timestamps.</para>
        /// <para>This flag is intentionally per-tag to avoid tracking multiple policies simultaneously, which would be
        /// difficult to serialize/restore and could create unbounded per-event memory usage.</para>
        /// </summary>
        public bool TrackWindow { get; set; }

        /// <summary>
        /// Gets or sets the first observed value for the current aggregation window.
        /// <para>This value changes whenever a new "first" arrives (after clear/start) and does not accumulate history.</para>
        /// </summary>
        public object WinFirst { get; set; }

        /// <summary>
        /// Timestamp of <see cref="WinFirst"/> for the current window.
        /// </summary>
        public DateTime WinFirstTs { get; set; }

        /// <summary>
        /// Gets or sets the minimum observed value for the current aggregation window.
        /// <para>Updated only when a new numeric minimum arrives during window tracking.</para>
        /// </summary>
        public object WinMin { get; set; }

        /// <summary>
        /// Timestamp of <see cref="WinMin"/> for the current window.
        /// </summary>
        public DateTime WinMinTs { get; set; }

        /// <summary>
        /// Gets or sets the maximum observed value for the current aggregation window.
        /// <para>Updated only when a new numeric maximum arrives during window tracking.</para>
        /// </summary>
        public object WinMax { get; set; }

        /// <summary>
        /// Timestamp of <see cref="WinMax"/> for the current window.
        /// </summary>
        public DateTime WinMaxTs { get; set; }

        // ---------------------------------
        // Existing fields
        // ---------------------------------


        /// <summary>
        /// Gets or sets a value indicating whether the tag's value has been set.
        /// </summary>
        public bool valueSet { get; set; }

        /// <summary>
        /// Gets or sets the collection of roles associated with the last write operation for the tag.
        /// </summary>
        public Topics LastWriteRole { get; set; }

        /// <summary>
        /// Gets or sets the collection of roles associated with the last clear operation.
        /// </summary>
        public Topics LastClearRole { get; set; }

        /// <summary>
        /// Gets or sets the last onInit values per role.
        /// </summary>
        public ConcurrentDictionary<string, object> LastOnInitValues { get; set; }

        /// <summary>
        /// Gets or sets the last onInit timestamps per role.
        /// </summary>
        public ConcurrentDictionary<string, DateTime> LastOnInitTimestamps { get; set; }

        /// <summary>
        /// Last write value per role (independent history).
        /// Single-value: do not mix read + write from the same role.
        /// </summary>
        public ConcurrentDictionary<string, object>? LastWriteValues { get; set; }

        /// <summary>
        /// Last write timestamp per role.
        /// </summary>
        public ConcurrentDictionary<string, DateTime>? LastWriteTimestamps { get; set; }

        /// <summary>
        /// TAG owner role (creator of the signal). Assigned at creation time.
        /// Old snapshots are empty (treated as null semantics -> allow everything as before).
        /// </summary>
        public string OwnerRole { get; set; }

        /// <summary>
        /// TAG DECLARED roles: owner + roles that have ever written/cleared this TAG.
        /// </summary>
        public Topics DeclaredRoles { get; set; }

        /// <summary>
        /// Gets or sets the collection of task identifiers associated with the current instance.
        /// </summary>
        public Topics TaskIds { get; set; }

        /// <summary>
        /// Only re-publishes when the TAG content (Role+Timestamp+Value) actually changes.
        /// Key = Role + "|" + Timestamp (ms UTC) + "|" + Canonical(Value), so a repeated
        /// update from the same role with the same data is suppressed.
        /// </summary>
        public bool DedupEvents { get; set; }

        /// <summary>
        /// When <see cref="DedupEvents"/> is enabled, optionally produce a stable key for deciding
        /// whether a tag update is different from the last stored update.
        /// Return <c>null</c> to fall back to the historical <see cref="TagData"/>-canonical behavior.
        /// </summary>
        /// <remarks>
        /// The selector runs on the incoming <see cref="TagData"/> before it is stored. Use this for
        /// integration-specific noisy fields (execution ids, request ids, etc.) that should not
        /// participate in dedupe.
        /// </remarks>
        public Func<TagData, string>? DedupKeySelector { get; set; }

        // Runtime dedup cache; not persisted.
        private HashSet<string>? DedupKeys;

        // Canonical Value serialization used exclusively for dedup comparison.
        // JToken.ToString() is always unindented -> "{"Id":1}" and "{ "Id": 1 }" produce the same string.
        // Primitive values (int/double/bool) are invariant-culture formatted.
        // Existing snapshots are unaffected - this field is not persisted.
        internal string BuildDedupKey(TagData d)
        {
            // A non-null custom key replaces the whole timestamp and value key, but Add still puts
            // the role in front of it, so dedup stays per role. Returning null falls back to the
            // built-in key.
            if (DedupKeySelector?.Invoke(d) is string customKey)
                return customKey;

            // Culture-invariant text keeps the key the same on every machine: 1.5 becomes "1.5"
            // even where the local decimal separator is a comma. JSON values are written
            // unindented, so whitespace differences do not change the key.
            string valStr = d.Value == null ? "null"
                          : d.Value is JToken jt                    ? jt.ToString(Formatting.None)
                          : Convert.ToString(d.Value, System.Globalization.CultureInfo.InvariantCulture)!;
            // The timestamp is cut to whole milliseconds (10,000 ticks each), so two updates
            // inside the same millisecond with the same value give the same key. A DateTime of
            // unspecified kind is treated as local time when converted.
            long ts = d.Timestamp.ToUniversalTime().Ticks / TimeSpan.TicksPerMillisecond;
            // For role "A", a timestamp of 1000 ms and value 5, Add ends up storing "A|1000|5".
            return ts + "|" + valStr;
        }

        /// <summary>
        /// Clears the runtime dedup cache. Call when starting a new test/session or after
        /// DB reconciliation so that any publish is reflected even if the value is unchanged.
        /// </summary>
        public void ResetDedup() => DedupKeys = null;

        /// <summary>
        /// Rebuilds the runtime dedup cache from the current history. Called after a snapshot restore
        /// so pre-restart events remain deduplicated on the first live publish after restart.
        /// </summary>
        public void RebuildDedup()
        {
            // With dedup off, the cache is left exactly as it was.
            if (!DedupEvents) return;
            // Only buffer entries that carry a key are used. Entries stored while dedup was off
            // have no key and are skipped, so their values can be published again.
            DedupKeys = new HashSet<string>(
                Buffer.Where(d => d.DedupKey != null).Select(d => d.DedupKey!),
                StringComparer.Ordinal);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TagStored"/> class with default settings.
        /// </summary>
        /// <remarks>This constructor creates a new <see cref="TagStored"/> instance with the specified epoch format and initializes all internal collections and values to their default states.</remarks>
        /// <param name="Epoch">A value indicating whether the tag uses epoch-based time formatting.</param>
        public TagStored(bool Epoch)
        {
            Buffer = new BufferMem();
            Topics = new Topics();
            Roles = new Topics();
            // This starts as a fresh placeholder object rather than null, so LastValue never
            // equals another instance's until a real value is written.
            LastValue = new object();
            LastWriteRole = new Topics();
            LastClearRole = new Topics();
            LastOnInitValues = new ConcurrentDictionary<string, object>();
            LastOnInitTimestamps = new ConcurrentDictionary<string, DateTime>();
            LastWriteValues = new ConcurrentDictionary<string, object>();
            LastWriteTimestamps = new ConcurrentDictionary<string, DateTime>();
            OwnerRole = "";
            DeclaredRoles = new Topics();
            TaskIds = new Topics();
            IsEpochFormat = Epoch;
        }

        /// <summary>
        /// Track Task Mounting/Demounting Roles
        /// </summary>
        /// <param name="data"></param>
        /// <param name="DefaultTopic"></param>
        /// <param name="role"></param>
        /// <param name="taskId"></param>
        public void Add(TagData data, string DefaultTopic = "onchange", string role = "", string taskId = "")
        {
            // A blank role and an empty role both become "NoRole", so they share one dedup key and
            // one entry in Roles.
            if (string.IsNullOrWhiteSpace(role)) role = "NoRole";

            // DEDUP: key combines role and content so a repeated value
            // from the same role is detected and suppressed.
            string? dedupKey = null;
            // Window tags skip dedup, so dedupKey stays null for them.
            if (DedupEvents && !TrackWindow /* window tags always record - every role needs its window observation preserved */)
            {
                dedupKey = role + "|" + BuildDedupKey(data);
                // The cache is created on first use and again after ResetDedup. Keys are only ever
                // removed by ResetDedup or replaced by RebuildDedup.
                DedupKeys ??= new HashSet<string>(StringComparer.Ordinal);
                // The key is recorded before anything else changes. A duplicate returns here,
                // leaving Name, TaskIds, Topics, Roles, LastValue and Buffer untouched.
                if (!DedupKeys.Add(dedupKey))
                {
                    return; // content unchanged - subscribers already have this value
                }
            }

            // Name is copied from every accepted update.
            Name = data.Name;

            // Track Task IDs
            if (!string.IsNullOrWhiteSpace(taskId))
                TaskIds.Add(taskId);

            // save topic + role history
            if (!string.IsNullOrWhiteSpace(data.Topic))
                Topics.Add(data.Topic);
            else
                Topics.Add(DefaultTopic);
            // Every accepted writer is recorded here, including "NoRole".
            Roles.Add(role);

            // always update LastValue/LastTimestamp
            Update(data);

            // Keep history unless window tracking is enabled (latest-only window mode).
            if (!TrackWindow)
            {
                // Entries are added at the head, so Buffer is ordered newest first. Equals depends
                // on this order.
                if (IsEpochFormat)
                    Buffer.AddFirst(new EpochFormat(data, role) { DedupKey = dedupKey });
                else
                    Buffer.AddFirst(new StandardFormat(data, role) { DedupKey = dedupKey });
            }
        }

        /// <summary>
        /// Updates the current state of the tag with the specified tag data.
        /// </summary>
        /// <remarks>If the data contains a non-null value, the method updates the last recorded value
        /// and timestamp, clears any previous null state, and optionally updates window tracking statistics if window
        /// tracking is enabled. If the data value is null, the method marks the tag as having a null value and records
        /// the provided timestamp.</remarks>
        /// <param name="data">The tag data used to update the tag's value and timestamp. If the value is not null, it is used to update the
        /// last value and timestamp; otherwise, the tag is marked as having a null value.</param>
        public void Update(TagData data)
        {
            // A null value never overwrites LastValue or LastTimestamp. Only the null flag and
            // NullTimeStamp change, so the last non-null reading is kept.
            if (data.Value != null)
            {
                LastTimestamp = data.Timestamp;
                LastValue = data.Value;
                IsPreviousNull = false;

                if (TrackWindow)
                {
                    // WinFirst is kept until something sets it back to null, which starts a new
                    // window.
                    if (WinFirst == null)
                    {
                        WinFirst = data.Value;
                        WinFirstTs = data.Timestamp;
                    }

                    // Non-numeric values still update LastValue and WinFirst, but they are never
                    // considered for min or max.
                    if (ParseAPI.IsNumeric(data.Value))
                    {
                        double v = Convert.ToDouble(data.Value);
                        // A new minimum replaces the old one only if it is strictly lower. If the
                        // same value arrives again, WinMinTs keeps the earlier timestamp.
                        bool first = (WinMin == null) || (ParseAPI.IsNumeric(WinMin) && v < Convert.ToDouble(WinMin));
                        if (first)
                        {
                            WinMin = data.Value;
                            WinMinTs = data.Timestamp;
                        }
                        // The first numeric value in a window sets both min and max. For example,
                        // 5, then 3, then 5 ends with min 3 and max 5, and the max timestamp stays
                        // at the first 5.
                        bool maxFirst = (WinMax == null) || (ParseAPI.IsNumeric(WinMax) && v > Convert.ToDouble(WinMax));
                        if (maxFirst)
                        {
                            WinMax = data.Value;
                            WinMaxTs = data.Timestamp;
                        }
                    }
                }
            }
            else
            {
                IsPreviousNull = true;
                NullTimeStamp = data.Timestamp;
            }
        }

        /// <summary>
        /// Creates a deep copy of the current TagStored object.
        /// </summary>
        /// <returns>A new TagStored instance that is a deep copy of the original object.</returns>
        public TagStored Clone()
        {
            // MemberwiseClone shares every reference with the original, including Name, LastValue,
            // the Win* values and DedupKeySelector. Each mutable collection is replaced below so
            // the copy and the original can change independently.
            TagStored copy = (TagStored)this.MemberwiseClone();
            // Each entry is copied with its own Clone, and the newest-first order is kept.
            copy.Buffer = new BufferMem(this.Buffer.Select(item => (Data)item.Clone()));
            copy.TaskIds = new Topics(this.TaskIds);
            copy.Topics = new Topics(this.Topics);
            copy.Roles = new Topics(this.Roles);
            // A null DeclaredRoles becomes an empty set in the copy. The two write dictionaries
            // below are handled the same way.
            copy.DeclaredRoles = new Topics(this.DeclaredRoles ?? new Topics());
            copy.LastWriteRole = new Topics(this.LastWriteRole);
            copy.LastClearRole = new Topics(this.LastClearRole);
            copy.LastOnInitValues = new ConcurrentDictionary<string, object>(this.LastOnInitValues);
            copy.LastOnInitTimestamps = new ConcurrentDictionary<string, DateTime>(this.LastOnInitTimestamps);
            copy.LastWriteValues = new ConcurrentDictionary<string, object>(this.LastWriteValues ?? new ConcurrentDictionary<string, object>());
            copy.LastWriteTimestamps = new ConcurrentDictionary<string, DateTime>(this.LastWriteTimestamps ?? new ConcurrentDictionary<string, DateTime>());
            // The copy gets its own dedup cache, so later updates to one instance do not affect
            // what the other suppresses. A null cache stays null.
            copy.DedupKeys = this.DedupKeys == null ? null : new HashSet<string>(this.DedupKeys, StringComparer.Ordinal);
            return copy;
        }

        /// <summary>
        /// Determines whether the specified object is equal to the current <see cref="TagStored"/> instance.
        /// </summary>
        /// <param name="obj">The object to compare with the current instance. Can be <see langword="null"/>.</param>
        /// <returns><see langword="true"/> if the specified object is a <see cref="TagStored"/> instance that is equal to the
        /// current instance; otherwise, <see langword="false"/>.</returns>
        public override bool Equals(object obj)
        {
            if (obj is not TagStored other)
                return false;

            // Only Name, Roles, LastValue, LastTimestamp and Buffer are compared. Topics, TaskIds,
            // owner and declared roles, window values and dedup state are ignored.
            bool name = Name.Equals(other.Name);
            bool roles = Roles.SetEquals(other.Roles);
            bool lastValue = LastValue == null ? other.LastValue == null : LastValue.Equals(other.LastValue);
            bool lastTs = LastTimestamp.Equals(other.LastTimestamp);
            // This comparison depends on order and uses each entry's own Equals.
            bool bufferEq = Buffer.SequenceEqual(other.Buffer);

            return name && roles && lastValue && lastTs && bufferEq;
        }

        /// <summary>
        /// Returns a hash code for the current <see cref="TagStored"/> object.
        /// </summary>
        /// <returns>A hash code for the current <see cref="TagStored"/> object, based on its <see cref="Name"/>,
        /// <see cref="LastValue"/>, and <see cref="LastTimestamp"/> properties.</returns>
        public override int GetHashCode()
        {
            // The hash is built from a subset of the fields Equals compares, so instances that are
            // equal always produce the same hash.
            return HashCode.Combine(Name, LastValue, LastTimestamp);
        }
    }
}
