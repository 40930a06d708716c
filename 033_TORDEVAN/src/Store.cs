/*
 * Keeps a per-tag buffer of timestamped values split by role, and turns it into JSON payloads that
 * map each tag name to lists of [time, value] pairs. Writers call Write, which resolves a role for
 * each tag, creates unknown tags through AddBuffer, drops older or unchanged samples, fans
 * roleless writes out to the declared partitions, and records per-role oninit values and refresh
 * flags. Readers call Read, ReadAndClear or ReadTopicsAndClear to collect one role's rows,
 * filtered by topic and task id, and then clear only that role's rows; UpdateOninit and
 * ReadLastGoodValue publish last-good values through Tags.Set. Filter works the other way: it
 * decodes incoming onchange and oninit messages into each tag's last value and per-partition last
 * write, and returns the values that pass its change and order checks. Tags live in a queue that
 * Store only appends to, so the position stored in tagLocater stays valid, and most buffer access
 * runs under bufferLock.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TORDEVAN
{
    public class Store
    {
        /// <summary>
        /// Passed to each new TagStored. UpdateOninit also uses it to choose between epoch
        /// milliseconds and ISO text for timestamps.
        /// </summary>
        private bool IsEpoch { get; set; }
        /// <summary>
        /// Set from the constructor's logAll. When true, Write stores every incoming sample and
        /// skips both the timestamp order check and the unchanged-value check.
        /// </summary>
        private bool IgnoreCondition { get; set; }
        /// <summary>
        /// Copied into each TagStored as TrackWindow when the tag is created.
        /// </summary>
        private bool trackWindow { get; set; }
        /// <summary>
        /// Guards new_buffer and the tags inside it. Monitor locks are reentrant, so ReadAndClear
        /// and ReadTopicsAndClear can call Read and ClearTags while they already hold it.
        /// </summary>
        private readonly object bufferLock = new object();
        /// <summary>
        /// Holds tags in creation order. Nothing in Store dequeues from it, so a tag's position
        /// never changes and ElementAt can reach it.
        /// </summary>
        private ConcurrentQueue<TagStored> new_buffer { get; set; }
        /// <summary>
        /// Maps a tag name to its position in new_buffer. It is written only inside bufferLock,
        /// right after the tag is enqueued, so a name found here always has its tag in the queue.
        /// </summary>
        private ConcurrentDictionary<string,int> tagLocater = new ConcurrentDictionary<string,int>();
        /// <summary>
        /// Records, per role, whether its oninit payload should be published again. Write and
        /// AddBuffer set it to oninit_publish when the role gets a new non-null value,
        /// MarkOninitForRepublish forces it true, and UpdateOninit resets it to false after
        /// publishing.
        /// </summary>
        private ConcurrentDictionary<string,bool> oninit_refresh { get; set; }
        /// <summary>
        /// Topic passed with every sample added by AddBuffer, Write and Register. Read also uses it
        /// when no topic is given.
        /// </summary>
        private string DefaultTopic = "onchange";
        /// <summary>
        /// DedupEvents and DedupKeySelector are copied into a TagStored only when it is created, so
        /// existing tags keep the settings they were created with.
        /// </summary>
        public bool DedupEvents {  get; set; }
        public Func<TagData, string> DedupKeySelector {  get; set; }

        /// <summary>
        /// Value stored in oninit_refresh whenever a role receives a new oninit value. When false,
        /// MarkOninitForRepublish does nothing.
        /// </summary>
        public bool oninit_publish { get; set; }
        public DateTime startupTime { get; set; }
        /// <summary>
        /// Receives each exception caught in this class, with a short message. When it is null,
        /// caught errors are dropped and the method returns its fallback result.
        /// </summary>
        public Action<Exception, string> exceptionStatusBehaviour { get; set; }
        /// <summary>
        /// Called after a new tag is created or an accepted change is buffered. Both calls happen
        /// while bufferLock is held.
        /// </summary>
        public Action onDataChanged { get; set; }
        /// <summary>
        /// Maps a source name to the roles that already took an oninit message from it. Filter uses
        /// it so each role applies a source's oninit only once.
        /// </summary>
        public ConcurrentDictionary<string, ConcurrentQueue<string>> oninitCheck { get; set; }
        /// <summary>
        /// Epoch selects numeric timestamps, logAll turns off change filtering in Write, and
        /// trackWindow is copied into every new tag. oninit_publish starts true, so new values mark
        /// their role for an oninit publish.
        /// </summary>
        public Store(bool Epoch = false, bool logAll = false, bool trackWindow = false) 
        {
            new_buffer = new ConcurrentQueue<TagStored>();
            IsEpoch = Epoch;
            IgnoreCondition = logAll;
            this.trackWindow = trackWindow;
            oninit_publish = true;
            oninit_refresh = new ConcurrentDictionary<string, bool>();
            startupTime = DateTime.UtcNow;
            oninitCheck = new ConcurrentDictionary<string, ConcurrentQueue<string>>();
        }

        #region Operation
        private void PublishExceptionToConsole(Exception ex, string msg)
        {
            exceptionStatusBehaviour?.Invoke(ex, msg);
        }
        /// <summary>
        /// Later Add calls, and Read calls without a topic, use the new value. Topics already
        /// handed to tags are not changed.
        /// </summary>
        public void SetDefaultTopic(string topic)
        {
            DefaultTopic = topic;
        }
        public bool CheckOninitRefresh(string role = "")
        {
            // A blank role means the shared NoRole partition, the same normalisation the public
            // methods here apply.
            if (string.IsNullOrWhiteSpace(role)) role = "NoRole";
            try
            {
                // A role that Write or AddBuffer has never seen has no entry and reports false.
                return oninit_refresh.ContainsKey(role) ? oninit_refresh[role] : false;
            }
            catch (Exception ex)
            {
                PublishExceptionToConsole(ex, "Error in checking oninit refresh");
                return false;
            }
        }
        /// <summary>
        /// Creates or joins a tag without Write's change checks. The role is resolved first, so a
        /// roleless add reuses the tag's declared partition, and the created-or-not result is
        /// discarded.
        /// </summary>
        public void AddBuffer(TagData data, string role = "")
        {
            AddBuffer(data, out _, ResolveWriteRole(data?.Name, role));
        }

        /// <summary>
        /// When the writer did not apply a specific role, reuse a role the tag is already
        /// declared under (resolved from DeclaredRoles) rather than forcing it to NoRole.
        /// </summary>
        public string ResolveWriteRole(string name, string role)
        {
            // An explicit role other than NoRole is used as given.
            if (!string.IsNullOrWhiteSpace(role) && role != "NoRole") return role;
            // Only an existing tag whose declared roles exclude NoRole can redirect the write. For
            // example, a tag declared under A and B with owner A resolves a roleless write to A;
            // with owner C it resolves to the first declared role.
            if (!string.IsNullOrWhiteSpace(name) && tagLocater.TryGetValue(name, out int existing))
            {
                lock (bufferLock)
                {
                    TagStored t = new_buffer.ElementAt(existing);
                    var declared = t.DeclaredRoles;
                    if (declared != null && declared.Count > 0 && !declared.Contains("NoRole"))
                    {
                        // Prefer the current bucket owner when it is a declared partition.
                        return declared.Contains(t.OwnerRole) ? t.OwnerRole : declared.First();
                    }
                }
            }
            // Unknown tags, and tags declared under NoRole or under nothing, stay in the shared
            // partition.
            return "NoRole";
        }
        // Whether a tag is visible to the role; unknown tags are visible to NoRole only.
        public bool VisibleToRole(string name, string role)
        {
            // Role names that Common.IsNoRole accepts are folded into NoRole before the lookup.
            string r = Common.IsNoRole(role) ? "NoRole" : role;
            // A blank or unknown name has no Roles set to check, so it counts as belonging only to
            // the shared partition.
            if (string.IsNullOrWhiteSpace(name) || !tagLocater.TryGetValue(name, out int idx)) return r == "NoRole";
            lock (bufferLock) { return new_buffer.ElementAt(idx).Roles.Contains(r); }
        }

        // A roleless write to an explicitly partitioned tag fans one input change out to every declared
        // partition. An explicit-role write, or a roleless write to a single-role tag, stays a single target.
        private static List<string> FanOutTargets(TagStored tag, string requestedRole, string resolvedRole)
        {
            // Compares with the literal NoRole, which Write puts in place of a blank requested
            // role. For example, a roleless write to a tag declared under A and B returns both; a
            // tag declared under A alone returns just the resolved role.
            if (requestedRole == "NoRole" && tag.DeclaredRoles != null && tag.DeclaredRoles.Count > 1)
                return tag.DeclaredRoles.ToList();
            return new List<string> { resolvedRole };
        }
        /// <summary>
        /// Each item is added with the same role. A null list throws from the foreach.
        /// </summary>
        public void AddBuffer(List<TagData> data, string role = "")
        {
            foreach (TagData d in data) AddBuffer(d, role);
        }
        /// <summary>
        /// Returns true only when it created the tag; the sample is then already buffered and Write
        /// skips its change checks. For an existing tag it only adds the role and task id, returns
        /// false and leaves index at the tag's position.
        /// </summary>
        private bool AddBuffer(TagData data, out int index, string role = "", string taskId = "")
        {
            if (string.IsNullOrWhiteSpace(role)) role = "NoRole";
            // data.Name must not be null, because the ConcurrentDictionary lookup throws on a null
            // key.
            if (!tagLocater.TryGetValue(data.Name, out index))
            {
                lock (bufferLock)
                {
                    // The name is checked again under the lock, so two threads racing on the same
                    // new name create only one tag.
                    if (!tagLocater.TryGetValue(data.Name, out index))
                    {
                        TagStored tagStored = new TagStored(IsEpoch);
                        tagStored.TrackWindow = trackWindow;
                        tagStored.DedupEvents = DedupEvents;
                        tagStored.DedupKeySelector = DedupKeySelector;
                        tagStored.Add(data, DefaultTopic, role, taskId);
                        // The creating role becomes OwnerRole, which ResolveWriteRole prefers when
                        // that role is also declared.
                        tagStored.OwnerRole = role;
                        // valueSet lets GetLastGood and UpdateOninit include the tag. Register
                        // does not set it, so a tag that is only registered stays out of both
                        // until Write sets it.
                        tagStored.valueSet = true;
                        // Records the creator as a writer of the current value, so Write treats
                        // the same value from the same role as unchanged.
                        tagStored.LastWriteRole.Add(role);
                        new_buffer.Enqueue(tagStored);
                        // Count - 1 is the new tag's position because enqueuing happens only under
                        // bufferLock.
                        index = new_buffer.Count - 1;
                        tagLocater[data.Name] = index;
                        // Only a non-null value seeds the role's oninit value and flags the role
                        // for republish.
                        if (data.Value != null)
                        {
                            tagStored.LastOnInitValues[role] = data.Value;
                            tagStored.LastOnInitTimestamps[role] = data.Timestamp;
                            oninit_refresh[role] = oninit_publish;
                        }
                        onDataChanged?.Invoke();
                        return true;
                    }
                }
            }
            lock (bufferLock)
            {
                // An existing tag joins the role on its first contact with it. Task ids are
                // collected in both branches, so Read and the clear methods can match them later.
                if (!new_buffer.ElementAt(index).Roles.Contains(role))
                {
                    new_buffer.ElementAt(index).Roles.Add(role);
                    if (!string.IsNullOrWhiteSpace(taskId)) new_buffer.ElementAt(index).TaskIds.Add(taskId);
                    return false;
                }
                else
                {
                    if (!string.IsNullOrWhiteSpace(taskId)) new_buffer.ElementAt(index).TaskIds.Add(taskId);
                }
            }
            return false;
        }
        /// <summary>
        /// Buffers a batch for requestedRole. For an existing tag a sample is kept only when its
        /// timestamp is not older than LastTimestamp and it carries a new value, follows a null, or
        /// comes from a role that has not yet written the current value.
        /// </summary>
        public void Write(List<TagData> datas, string requestedRole = "", string taskId = "")
        {
            if (string.IsNullOrWhiteSpace(requestedRole)) requestedRole = "NoRole";
            // Adds the role to oninit_refresh as false, so CheckOninitRefresh and
            // MarkOninitForRepublish know it before it holds any value.
            if (!oninit_refresh.ContainsKey(requestedRole)) oninit_refresh.TryAdd(requestedRole, false);
            if (datas != null && datas.Any())
            {
                // Null items and items with a blank name are skipped here but still reach
                // Init.Update below.
                foreach (var data in datas.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Name)))
                {
                    string role = ResolveWriteRole(data.Name, requestedRole);
                    if (!oninit_refresh.ContainsKey(role)) oninit_refresh.TryAdd(role, false);
                    // A true result means the tag was just created with this sample, so there is
                    // nothing left to compare.
                    if (!AddBuffer(data, out int index, role, taskId))
                    {
                        lock (bufferLock)
                        {
                            TagStored tagStored = new_buffer.ElementAt(index);
                            // Equal timestamps pass, so a second role can deliver a value for the
                            // same instant. An older sample is dropped without touching the tag.
                            if (IgnoreCondition || ParseAPI.ToUtc(data.Timestamp) >= ParseAPI.ToUtc(tagStored.LastTimestamp))
                            {
                                tagStored.valueSet = true;
                                // The sample is buffered when it is null, follows a null, differs
                                // from LastValue, or comes from a role not in LastWriteRole. For
                                // example, with LastValue 5 written by A, a 5 from B passes, while
                                // another 5 from A falls through to the timestamp update below.
                                if (IgnoreCondition || data.Value == null || tagStored.IsPreviousNull || !object.Equals(tagStored.LastValue, data.Value) || !tagStored.LastWriteRole.Contains(role))
                                {
                                    if (IgnoreCondition || !object.Equals(tagStored.LastValue, data.Value) || tagStored.IsPreviousNull || !tagStored.LastWriteRole.Contains(role))
                                    {
                                        // A real change of value empties the writer set, so every
                                        // role must write again to be counted. A repeat of the
                                        // same value only adds its role.
                                        if (tagStored.IsPreviousNull || !object.Equals(tagStored.LastValue, data.Value)) tagStored.LastWriteRole.Clear();
                                        tagStored.LastWriteRole.Add(role);
                                        // With a fan-out, one input becomes one sample per
                                        // declared partition, and each partition is marked as a
                                        // writer of the value.
                                        var fanOut = FanOutTargets(tagStored, requestedRole, role);
                                        foreach (var target in fanOut)
                                        {
                                            tagStored.Add(data, DefaultTopic, target, taskId);
                                            tagStored.LastWriteRole.Add(target);
                                        }
                                        onDataChanged?.Invoke();
                                        // A null value is buffered but never becomes an oninit
                                        // value, so the last non-null value survives for oninit
                                        // publishing.
                                        if (data.Value != null)
                                        {
                                            tagStored.LastOnInitValues[role] = data.Value;
                                            tagStored.LastOnInitTimestamps[role] = data.Timestamp;
                                            oninit_refresh[role] = oninit_publish;
                                            // Each fan-out partition gets the same oninit value
                                            // and timestamp. Its refresh key is created first if
                                            // the role was new.
                                            if (fanOut.Count > 1)
                                            {
                                                foreach (var target in fanOut)
                                                {
                                                    if (target == role) continue;
                                                    tagStored.LastOnInitValues[target] = data.Value;
                                                    tagStored.LastOnInitTimestamps[target] = data.Timestamp;
                                                    if (!oninit_refresh.ContainsKey(target)) oninit_refresh.TryAdd(target, false);
                                                    oninit_refresh[target] = oninit_publish;
                                                }
                                            }
                                        }
                                        continue;
                                    }
                                    if (data.Value != null && !tagStored.LastOnInitValues.ContainsKey(role))
                                    {
                                        tagStored.LastOnInitValues[role] = data.Value;
                                        tagStored.LastOnInitTimestamps[role] = data.Timestamp;
                                        oninit_refresh[role] = oninit_publish;
                                    }
                                    continue;
                                }
                                // Reached when a role repeats the current value it already wrote.
                                // No sample is buffered, but LastTimestamp moves forward, so later
                                // order checks compare against the newest time.
                                if (!IgnoreCondition || ParseAPI.ToUtc(data.Timestamp) > ParseAPI.ToUtc(tagStored.LastTimestamp)) tagStored.LastTimestamp = data.Timestamp;
                            }
                        }
                    }
                }
                // Init.Update receives every entry of the batch, including those skipped above,
                // after the buffer has been updated.
                foreach (var d in datas.ToList())
                {
                    Init.Update(d);
                }
            }
        }
        /// <summary>
        /// A null item is ignored rather than forwarded.
        /// </summary>
        public void Write(TagData data, string role = "", string taskId = "")
        {
            if (data != null) Write(new List<TagData> { data }, role, taskId);
        }
        /// <summary>
        /// Write tags preserving each tag's existing role (from DeclaredRoles or OwnerRole).
        /// </summary>
        public void WriteWithExistingRole(List<TagData> datas, string fallbackRole = "")
        {
            // A null or empty list does nothing.
            if (datas == null || !datas.Any()) return;
            foreach (var data in datas.Where(x => x != null && !string.IsNullOrWhiteSpace(x.Name)))
            {
                // Tags not yet in the buffer use fallbackRole.
                string role = fallbackRole;
                if (tagLocater.TryGetValue(data.Name, out var idx))
                {
                    var t = new_buffer.ElementAt(idx);
                    var dr = t.DeclaredRoles;
                    // A declared tag gets a blank role, so Write resolves it through
                    // ResolveWriteRole and, when more than one role is declared, fans it out to
                    // all of them. An undeclared tag keeps its OwnerRole.
                    role = (dr != null && dr.Count > 0) ? "" : t.OwnerRole;
                }
                Write(new List<TagData> { data }, role);
            }
        }
        /// <summary>
        /// Writes accepted command values back for the role, also when Filter already took them as the tag's last value.
        /// </summary>
        public void WriteEcho(List<TagData> datas, string role = "")
        {
            // Removing the resolved role from LastWriteRole makes Write see that role as a new
            // writer. An echo equal to LastValue, which Filter may already have set, is then still
            // buffered for the role. Unknown names are skipped here and created later by Write.
            lock (bufferLock)
                foreach (var d in datas.Where(x => x != null && tagLocater.ContainsKey(x.Name)))
                    new_buffer.ElementAt(tagLocater[d.Name]).LastWriteRole.Remove(ResolveWriteRole(d.Name, role));
            Write(datas, role);
        }
        /// <summary>
        /// Returns all distinct roles across all tags currently in the buffer.
        /// </summary>
        public HashSet<string> GetDistinctRoles()
        {
            // The roles are copied under the lock, so the returned set does not change while the
            // caller uses it.
            var roles = new HashSet<string>();
            lock (bufferLock)
            {
                foreach (var tag in new_buffer)
                    foreach (var role in tag.Roles)
                        roles.Add(role);
            }
            return roles;
        }
        /// <summary>
        /// Builds a JSON object that maps tag names to lists of [time, value] pairs for one role
        /// and topic, or returns an empty string when nothing matches. When a query is given, it is
        /// a JSON object whose keys name the tags to read; its values are ignored.
        /// </summary>
        public string Read(string query = "", string role = "", string topic = "", bool clear = false, HashSet<string> assignedTaskIds = null)
        {
            Dictionary<string, dynamic> dict = new Dictionary<string, dynamic>();
            if (string.IsNullOrWhiteSpace(role)) role = "NoRole";
            if (string.IsNullOrWhiteSpace(topic)) topic = DefaultTopic;
            string payload = string.Empty;
            Dictionary<string, List<List<dynamic>>> dictList = new Dictionary<string, List<List<dynamic>>>();
            try
            {
                // A malformed query throws inside the try, so the error is reported and an empty
                // payload is returned.
                if (!string.IsNullOrWhiteSpace(query)) dict = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(query);
                lock (bufferLock)
                {
                    if (dict != null && dict.Any())
                    {
                        foreach (var key in dict.Keys)
                        {
                            if (tagLocater.TryGetValue(key, out var index))
                            {
                                // Task ids filter only when the caller passes a set and the tag
                                // has ids of its own. A tag with no task ids is visible to every
                                // task.
                                bool taskIdMatch = assignedTaskIds == null || !new_buffer.ElementAt(index).TaskIds.Any() || new_buffer.ElementAt(index).TaskIds.Any(t => assignedTaskIds.Contains(t));
                                // The tag must carry the role, the topic and a matching task id.
                                // Otherwise it adds no data and is not cleared.
                                TagStored tagStored = new_buffer.ElementAt(index).Roles.Contains(role) && new_buffer.ElementAt(index).Topics.Contains(topic) && taskIdMatch
                                    ? new_buffer.ElementAt(index) : null;
                                if (tagStored != null && tagStored.Buffer.Any())
                                {
                                    // NoRole reads rows whose role is blank or NoRole; any other
                                    // role reads only its own rows, which keeps per-partition
                                    // samples of a shared tag apart.
                                    var filteredData = tagStored.Buffer.Where(b => role == "NoRole" ? string.IsNullOrWhiteSpace(b.Role) || b.Role == "NoRole" : b.Role == role).ToList();
                                    if (filteredData.Any()) dictList.Add(key, filteredData.Select(x => new List<dynamic> { x.GetTime(), x.Value }).ToList());
                                }
                                // Clearing in the keyed path keeps the other roles' rows and
                                // rebuilds the dedup state from them. It runs for every matched
                                // tag, even one where no rows were read.
                                if (clear && tagStored != null)
                                {
                                    var retained = tagStored.Buffer.Where(b => role == "NoRole" ? !string.IsNullOrWhiteSpace(b.Role) && b.Role != "NoRole" : b.Role != role).ToList();
                                    tagStored.Buffer.Clear();
                                    foreach (var r in retained) tagStored.Buffer.AddLast(r);
                                    tagStored.RebuildDedup();
                                }
                            }
                        }
                        if (dictList.Any()) payload = JsonConvert.SerializeObject(dictList);
                    }
                    else
                    {
                        // Without a query, every tag that carries the role, the topic and a
                        // matching task id is read. ToList takes the selection before the loop
                        // starts.
                        foreach (TagStored tag in new_buffer.Where(x => x.Roles.Contains(role) && x.Buffer.Any() && x.Topics.Contains(topic) && (assignedTaskIds == null || !x.TaskIds.Any() || x.TaskIds.Any(t => assignedTaskIds.Contains(t)))).ToList())
                        {
                            if (!dictList.ContainsKey(tag.Name))
                            {
                                var filteredData = tag.Buffer.Where(b => role == "NoRole" ? string.IsNullOrWhiteSpace(b.Role) || b.Role == "NoRole" : b.Role == role).ToList();
                                if (filteredData.Any()) dictList.Add(tag.Name, filteredData.Select(x => new List<dynamic> { x.GetTime(), x.Value }).ToList());
                            }
                        }
                        bool anyData = false;
                        if (dictList.Any())
                        {
                            payload = JsonConvert.SerializeObject(dictList);
                            anyData = true;
                        }
                        // Clearing here goes through ClearTags. It runs only when some data was
                        // read, and it removes the role's rows from every tag with that role,
                        // including tags left out above by topic or task id.
                        if (clear && anyData) ClearTags(role);
                    }
                }
            }
            catch (Exception ex)
            {
                // payload keeps whatever was assigned before the failure.
                PublishExceptionToConsole(ex, "Error in reading stored data");
            }
            return payload;
        }
        // Resolve a tag's last-good value for one partition:
        //   1. the role's own LastOnInitValues entry, with its own timestamp when present;
        //   2. otherwise, for a tag with at most one role, the tag-wide LastValue and LastTimestamp;
        //   3. otherwise nothing, so a shared tag is never seeded with another partition's value.
        private static bool TryLastGoodForRole(TagStored tag, string role, out object lastTs, out object lastVal)
        {
            // The role's own oninit entry wins. Its timestamp falls back to the tag-wide
            // LastTimestamp when no per-role timestamp was stored.
            if (tag.LastOnInitValues != null && tag.LastOnInitValues.TryGetValue(role, out var roleVal))
            {
                lastVal = roleVal;
                lastTs = tag.LastOnInitTimestamps != null && tag.LastOnInitTimestamps.TryGetValue(role, out var roleTs) ? roleTs : tag.LastTimestamp;
                return true;
            }
            if (tag.Roles.Count <= 1)
            {
                lastTs = tag.LastTimestamp;
                lastVal = tag.LastValue;
                return true;
            }
            lastTs = null;
            lastVal = null;
            return false;
        }
        /// <summary>
        /// Publishes two onchange messages to topicSrc through tags.Set: one with each selected
        /// tag's last-good [time, value] for the role, and one with a null reset entry for each
        /// such tag whose previous value was null. Unlike Read, it has no catch, so a malformed
        /// query throws to the caller.
        /// </summary>
        public void ReadLastGoodValue(Tags tags, string query, string topicSrc, string role = "")
        {
            if (string.IsNullOrWhiteSpace(role)) role = "NoRole";
            Dictionary<string, dynamic> dict = new Dictionary<string, dynamic>();
            if (!string.IsNullOrWhiteSpace(query)) dict = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>(query);
            string data = null;
            string resettedData = null;
            // An empty buffer publishes nothing.
            if (new_buffer.Any())
            {
                Dictionary<string, List<List<dynamic>>> dictTsData = new Dictionary<string, List<List<dynamic>>>();
                Dictionary<string, List<List<dynamic>>> resetTsValue = new Dictionary<string, List<List<dynamic>>>();
                lock (bufferLock)
                {
                    if (dict != null && dict.Any())
                    {
                        foreach (var key in dict.Keys)
                        {
                            if (tagLocater.TryGetValue(key, out int index))
                            {
                                // Tags that do not carry the role are skipped, even when the query
                                // names them.
                                var tag = new_buffer.ElementAt(index).Roles.Contains(role) ? new_buffer.ElementAt(index) : null;
                                if (tag != null && TryLastGoodForRole(tag, role, out var lastTs, out var lastVal))
                                {
                                    dictTsData.Add(key, new List<List<dynamic>>());
                                    dictTsData[key].Add(new List<dynamic> { lastTs, lastVal });
                                    if (new_buffer.ElementAt(index).IsPreviousNull)
                                    {
                                        resetTsValue.Add(key, new List<List<dynamic>>());
                                        // The keyed path stamps reset entries with the Unix epoch,
                                        // while the path below uses the tag's NullTimeStamp.
                                        resetTsValue[key].Add(new List<dynamic> { DateTime.UnixEpoch, null });
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        foreach (var tag in new_buffer.Where(x => x.Roles.Contains(role)).ToList())
                        {
                            if (TryLastGoodForRole(tag, role, out var lastTs, out var lastVal))
                            {
                                dictTsData.Add(tag.Name, new List<List<dynamic>>());
                                dictTsData[tag.Name].Add(new List<dynamic> { lastTs, lastVal });
                                if (tag.IsPreviousNull)
                                {
                                    resetTsValue.Add(tag.Name, new List<List<dynamic>>());
                                    resetTsValue[tag.Name].Add(new List<dynamic> { tag.NullTimeStamp, null });
                                }
                            }
                        }
                    }
                }
                if (dictTsData.Any()) data = JsonConvert.SerializeObject(dictTsData);
                if (resetTsValue.Any()) resettedData = JsonConvert.SerializeObject(resetTsValue);
            }
            if (!string.IsNullOrWhiteSpace(data))
            {
                // The envelope is stamped with local DateTime.Now; the stored timestamps travel
                // inside the JSON value.
                TagData cached = new TagData("onchange", DateTime.Now, data);
                SetOption option = new SetOption { rawValueAsPayload = true, useMultipubTopic = true, pubToTargetedReceriver = topicSrc };
                tags.Set(cached, option);
                // The reset message is sent whenever last-good data was sent. Its value is null
                // when no tag had a null previous value.
                TagData resettedCached = new TagData("onchange", DateTime.Now, resettedData);
                SetOption resettedOption = new SetOption { rawValueAsPayload = true, useMultipubTopic = true, pubToTargetedReceriver = topicSrc };
                tags.Set(resettedCached, resettedOption);
            }
        }
        /// <summary>
        /// Returns the tag-wide LastValue, not the role's own oninit value. A tag is included when
        /// it has been written, carries the role and has a non-default LastTimestamp.
        /// </summary>
        public List<TagData> GetLastGood(string role = "")
        {
            if (string.IsNullOrWhiteSpace(role)) role = "NoRole";
            List<TagData> dictTsData = new List<TagData>();
            lock (bufferLock)
            {
                foreach (var tag in new_buffer.Where(x => x.valueSet && x.Roles.Contains(role) && x.LastTimestamp != default).ToList())
                {
                    dictTsData.Add(new TagData(tag.Name, tag.LastTimestamp, tag.LastValue));
                }
            }
            return dictTsData;
        }
        /// <summary>
        /// GetFirst, GetMin and GetMax return the window values kept on each tag, with their
        /// timestamps. They skip tags whose value is null, as it is right after ResetWindow.
        /// </summary>
        public List<TagData> GetFirst(string role = "")
        {
            if (string.IsNullOrWhiteSpace(role)) role = "NoRole";
            List<TagData> dictTsData = new List<TagData>();
            lock (bufferLock)
            {
                foreach (var tag in new_buffer.Where(x => x.Roles.Contains(role) && x.WinFirst != null).ToList())
                    dictTsData.Add(new TagData(tag.Name, tag.WinFirstTs, tag.WinFirst));
            }
            return dictTsData;
        }
        public List<TagData> GetMin(string role = "")
        {
            if (string.IsNullOrWhiteSpace(role)) role = "NoRole";
            List<TagData> dictTsData = new List<TagData>();
            lock (bufferLock)
            {
                foreach (var tag in new_buffer.Where(x => x.Roles.Contains(role) && x.WinMin != null).ToList())
                    dictTsData.Add(new TagData(tag.Name, tag.WinMinTs, tag.WinMin));
            }
            return dictTsData;
        }
        public List<TagData> GetMax(string role = "")
        {
            if (string.IsNullOrWhiteSpace(role)) role = "NoRole";
            List<TagData> dictTsData = new List<TagData>();
            lock (bufferLock)
            {
                foreach (var tag in new_buffer.Where(x => x.Roles.Contains(role) && x.WinMax != null).ToList())
                    dictTsData.Add(new TagData(tag.Name, tag.WinMaxTs, tag.WinMax));
            }
            return dictTsData;
        }
        /// <summary>Reset window accumulators after a checkpoint was sent.</summary>
        public void ResetWindow(string role = "")
        {
            if (string.IsNullOrWhiteSpace(role)) role = "NoRole";
            lock (bufferLock)
            {
                foreach (var tag in new_buffer.Where(x => x.Roles.Contains(role)).ToList())
                {
                    tag.WinFirst = null;
                    tag.WinMin = null;
                    tag.WinMax = null;
                }
            }
        }
        /// <summary>
        /// Marks the oninit payload of every known role (refresh keys and roles holding
        /// oninit values) for republish, even when equal to the previous payload.
        /// </summary>
        public void MarkOninitForRepublish()
        {
            // With publishing turned off, every flag is left as it is.
            if (!oninit_publish) return;
            lock (bufferLock)
            {
                // Roles come from both the refresh keys and every tag's oninit values, so a role
                // seeded only through fan-out is marked too.
                var roles = new HashSet<string>(oninit_refresh.Keys);
                foreach (var t in new_buffer)
                    foreach (var role in t.LastOnInitValues.Keys)
                        roles.Add(role);
                foreach (var role in roles)
                    oninit_refresh[role] = true;
            }
        }
        /// <summary>
        /// Publishes an oninit message for the role with each eligible tag's own oninit value, then
        /// clears the role's refresh flag. Only the role's LastOnInitValues entry is used, so a tag
        /// without one is left out even when it has a LastValue. The tag list is a ToList snapshot
        /// taken without bufferLock.
        /// </summary>
        public void UpdateOninit(Tags tags, string role = "", HashSet<string> assignedTaskIds = null)
        {
            if (string.IsNullOrWhiteSpace(role)) role = "NoRole";
            Dictionary<string, List<List<dynamic>>> dictTsData = new Dictionary<string, List<List<dynamic>>>();
            try
            {
                foreach (var tag in new_buffer.Where(x =>
                    x.valueSet
                    && x.Roles.Contains(role)
                    && (assignedTaskIds == null || !x.TaskIds.Any() || x.TaskIds.Any(t => assignedTaskIds.Contains(t))))
                    .ToList())
                {
                    if (!dictTsData.ContainsKey(tag.Name))
                    {
                        object value = null;
                        var ts = tag.LastTimestamp;
                        if (tag.LastOnInitValues.TryGetValue(role, out var roleValue))
                        {
                            value = roleValue;
                            ts = tag.LastOnInitTimestamps.TryGetValue(role, out var roleTs) ? roleTs : tag.LastTimestamp;
                        }
                        if (value != null)
                        {
                            // Epoch mode sends milliseconds since the Unix epoch in UTC; for
                            // example, a UTC time one second after the epoch gives 1000.
                            // ToUniversalTime treats an Unspecified time as local. ISO mode keeps
                            // milliseconds and appends the Kind offset, which is Z for a UTC time.
                            object t = IsEpoch ? (long)ts.ToUniversalTime().Subtract(DateTime.UnixEpoch).TotalMilliseconds : ts.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fffK");
                            dictTsData.Add(tag.Name, new List<List<dynamic>>());
                            dictTsData[tag.Name].Add(new List<dynamic> { t, value });
                        }
                    }
                }
                string data = null;
                if (dictTsData.Any()) data = JsonConvert.SerializeObject(dictTsData);
                if (!string.IsNullOrWhiteSpace(data))
                {
                    TagData onInit = new TagData("oninit", DateTime.Now, data);
                    // The shared partition publishes without a role; any other partition names its
                    // role in the SetOption.
                    if (role.Equals("NoRole"))
                        tags.Set(onInit, new SetOption { rawValueAsPayload = true, useMultipubTopic = true });
                    else
                        tags.Set(onInit, new SetOption { rawValueAsPayload = true, useMultipubTopic = true, role = role });
                    // The flag is cleared only when something was published, so a role with no
                    // values stays flagged.
                    oninit_refresh[role] = false;
                }
            }
            catch (Exception ex)
            {
                PublishExceptionToConsole(ex, $"Error in updating oninit publish");
            }
        }
        /// <summary>
        /// Unions the topics of every tag, read without bufferLock. On a failure the error is
        /// reported and the set gathered so far is returned.
        /// </summary>
        public HashSet<string> GetTopics()
        {
            HashSet<string> availableTopics = new HashSet<string>();
            try
            {
                List<HashSet<string>> topicsList = new_buffer.Select(t => t.Topics).ToList();
                foreach (var topics in topicsList)
                {
                    availableTopics.UnionWith(topics);
                }
            }
            catch (Exception ex)
            {
                PublishExceptionToConsole(ex, "Error in getting buffer topics");
            }
            return availableTopics;
        }
        /// <summary>
        /// Returns Clone copies of every tag, including tags with empty buffers. By default it also
        /// clears all samples under the same lock, so no write can land between the copy and the
        /// clear.
        /// </summary>
        public List<TagStored> Transfer(bool clear = true)
        {
            List<TagStored> payload;
            lock (bufferLock)
            {
                payload = new_buffer.Select(tag => tag.Clone()).ToList();
                if (clear) Clear();
            }
            return payload;
        }
        /// <summary>Remove the buffered samples older than the given time; returns copies of the tags holding only those samples.</summary>
        public List<TagStored> EvictBefore(DateTime time)
        {
            var evicted = new List<TagStored>();
            lock (bufferLock)
            {
                foreach (var tag in new_buffer)
                {
                    // Splits each tag's samples at the cutoff, compared in UTC. For example, with
                    // samples at 10:00 and 10:05 and a cutoff of 10:03, the copy gets 10:00 and
                    // the tag keeps 10:05. Tags with nothing older are left alone and not
                    // returned.
                    var parts = tag.Buffer.ToLookup(x => x.GetDateTime().ToUtc() < time.ToUtc());
                    if (!parts[true].Any()) continue;
                    var copy = tag.Clone();
                    copy.Buffer = new LinkedList<Data>(parts[true]);
                    evicted.Add(copy);
                    // ToLookup keeps source order inside each group, so both parts stay in their
                    // original order before dedup is rebuilt.
                    tag.Buffer = new LinkedList<Data>(parts[false]);
                    tag.RebuildDedup();
                }
            }
            return evicted;
        }
        /// <summary>
        /// Read and clear only data belonging to the specified role.
        /// Data from other roles is preserved in the buffer.
        /// </summary>
        public string ReadAndClear(string role = "", HashSet<string> assignedTaskIds = null)
        {
            // Holding the lock across Read and the clear stops a concurrent Write, which also
            // takes this lock, from adding rows that would be cleared unread.
            lock (bufferLock)
            {
                // Only the default topic is read, but the clear goes by role and task id, not by
                // topic.
                string payload = Read(string.Empty, role, clear: false, assignedTaskIds: assignedTaskIds);
                // Nothing is cleared when the read found no data.
                if (!string.IsNullOrWhiteSpace(payload))
                {
                    if (assignedTaskIds != null && assignedTaskIds.Any())
                        ClearTagsByTaskIds(role, assignedTaskIds);
                    else
                        ClearTags(role);
                }
                return payload;
            }
        }
        /// <summary>
        /// Read each given topic for the role, then clear the role's data from the buffer.
        /// </summary>
        public Dictionary<string, string> ReadTopicsAndClear(string role, IEnumerable<string> topics, HashSet<string> assignedTaskIds = null)
        {
            var payloads = new Dictionary<string, string>();
            if (topics == null) return payloads;
            lock (bufferLock)
            {
                foreach (var topic in topics)
                {
                    // Every topic is read before anything is cleared. Topics that produce no data
                    // are left out of the result.
                    string payload = Read(string.Empty, role, topic, clear: false, assignedTaskIds: assignedTaskIds);
                    if (!string.IsNullOrWhiteSpace(payload)) payloads[topic] = payload;
                }
                // Unlike ReadAndClear, the role's rows are cleared even when no topic produced a
                // payload.
                if (assignedTaskIds != null && assignedTaskIds.Any())
                    ClearTagsByTaskIds(role, assignedTaskIds);
                else
                    ClearTags(role);
            }
            return payloads;
        }
        /// <summary>
        /// Drops every sample and all dedup state but keeps the tags, their roles and tagLocater,
        /// so stored positions stay valid.
        /// </summary>
        public void Clear()
        {
            lock (bufferLock)
            {
                foreach (var tagStored in new_buffer.ToList())
                {
                    tagStored.Buffer.Clear();
                    tagStored.ResetDedup();
                }
            }
        }
        /// <summary>
        /// Clear only data belonging to the specified role from tags
        /// that have that role. Other roles' data is preserved.
        /// </summary>
        public void ClearTags(string role = "")
        {
            if (string.IsNullOrWhiteSpace(role)) role = "NoRole";
            try
            {
                lock (bufferLock)
                {
                    foreach (var tagStored in new_buffer.Where(x => x.Roles.Contains(role)).ToList())
                    {
                        // Rows with a blank role count as NoRole rows, so clearing NoRole removes
                        // them and clearing a named role keeps them.
                        var retained = tagStored.Buffer.Where(b => role == "NoRole" ? !string.IsNullOrWhiteSpace(b.Role) && b.Role != "NoRole" : b.Role != role).ToList();
                        tagStored.Buffer.Clear();
                        foreach (var r in retained) tagStored.Buffer.AddLast(r);
                        tagStored.RebuildDedup();
                    }
                }
            }
            catch (Exception ex) { PublishExceptionToConsole(ex, "Error in clearing tag"); }
        }

        /// <summary>
        /// Clear only data belonging to the specified role AND matching taskIds, so
        /// multiple tasks sharing the role do not wipe each other's changes.
        /// </summary>
        public void ClearTagsByTaskIds(string role = "", HashSet<string> taskIds = null)
        {
            if (string.IsNullOrWhiteSpace(role)) role = "NoRole";
            // An empty or missing task id set means a plain role clear.
            if (taskIds == null || !taskIds.Any()) { ClearTags(role); return; }
            try
            {
                lock (bufferLock)
                {
                    // A tag without task ids is cleared for every task; any other tag only when
                    // one of its ids is in the set.
                    foreach (var tagStored in new_buffer.Where(x => x.Roles.Contains(role) && (!x.TaskIds.Any() || x.TaskIds.Any(t => taskIds.Contains(t)))).ToList())
                    {
                        var retained = tagStored.Buffer.Where(b => role == "NoRole" ? !string.IsNullOrWhiteSpace(b.Role) && b.Role != "NoRole" : b.Role != role).ToList();
                        // hadMatching is true only when this role actually had rows to remove.
                        bool hadMatching = tagStored.Buffer.Count > retained.Count;
                        tagStored.Buffer.Clear();
                        foreach (var r in retained) tagStored.Buffer.AddLast(r);
                        tagStored.RebuildDedup();
                        // Record that the consuming role has drained its data; reset once all roles have.
                        if (hadMatching)
                        {
                            tagStored.LastClearRole.Add(role);
                            // For example, with Roles {A, B}, A drains and LastClearRole becomes
                            // {A}. When B drains it equals Roles and is emptied for the next
                            // round.
                            if (tagStored.LastClearRole.SetEquals(tagStored.Roles)) tagStored.LastClearRole.Clear();
                        }
                    }
                }
            }
            catch (Exception ex) { PublishExceptionToConsole(ex, "Error in clearing tags by task IDs"); }
        }
        /// <summary>
        /// Declares tags for a role. An unknown name is created with a null placeholder sample, and
        /// the role becomes its owner and a declared role. A known name gains the role in Roles and
        /// DeclaredRoles. Declared roles steer ResolveWriteRole, FanOutTargets and Filter's
        /// IsDeclaredFor.
        /// </summary>
        public void Register(List<string> tagName, string role = "")
        {
            if (string.IsNullOrWhiteSpace(role)) role = "NoRole";
            lock (bufferLock)
            {
                foreach (string t in tagName)
                {
                    if (!tagLocater.TryGetValue(t, out int index))
                    {
                        TagStored tagStored = new TagStored(IsEpoch);
                        tagStored.TrackWindow = trackWindow;
                        tagStored.DedupEvents = DedupEvents;
                        tagStored.DedupKeySelector = DedupKeySelector;
                        // The placeholder is stamped with local DateTime.Now and a null value.
                        tagStored.Add(new TagData(t, DateTime.Now, null), DefaultTopic, role);
                        tagStored.OwnerRole = role;
                        tagStored.DeclaredRoles.Add(role);
                        new_buffer.Enqueue(tagStored);
                        tagLocater[t] = new_buffer.Count - 1;
                    }
                    else
                    {
                        TagStored tagStored = new_buffer.ElementAt(index);
                        if(!tagStored.Roles.Contains(role)) tagStored.Roles.Add(role);
                        // Explicitly declared role.
                        tagStored.DeclaredRoles.Add(role);
                    }
                }
            }
            // Runs after the lock is released. It removes the role's buffered rows from every tag
            // that carries the role, so registration leaves no pending samples for it.
            ClearTags(role);
        }
        /// <summary>
        /// The role also serves as the partition that last writes are compared against.
        /// </summary>
        public List<TagData> Filter(IEnumerable<TagData> data, bool readOnly, string role = "", string topicSrc = "", bool allEntries = false)
        {
            return Filter(data, readOnly, role, topicSrc, allEntries, role);
        }
        // `taskRole` is the partition consuming these tags, the role the fast-track compares
        // last written values against, whereas `role` selects which declared tag entries apply.
        public List<TagData> Filter(IEnumerable<TagData> data, bool readOnly, string role, string topicSrc, bool allEntries, string taskRole)
        {
            // Role names that Common.IsNoRole accepts share the NoRole partition for last-write
            // tracking.
            string partition = Common.IsNoRole(taskRole) ? "NoRole" : taskRole;
            var list = new List<TagData>();
            // Starts with every input. The onchange and oninit envelopes are removed as they are
            // decoded, so what remains are plain tag values.
            var windowsAll = new HashSet<TagData>(data);

            // An envelope named onchange or oninit carries many tags in its value, and each one is
            // applied through the local Write.
            foreach (TagData onc in data.Where(x => x.Name.Equals("onchange") || x.Name.Equals("oninit")))
            {
                // A repeated oninit from the same source for the same role is skipped. It stays in
                // windowsAll, but it can pass the check below only if a tag named oninit is
                // declared for the role.
                if (onc.Name.Equals("oninit") && CheckOninitQueue(role, topicSrc)) { continue; }
                string payloadText = onc.Value?.ToString() ?? "";
                // Auto-detect payload wire format:
                //   JALBEDEX:  [{"src":"tag","ts":"iso","val":value}, ...]
                //   OTIS: {"tag": [[ts,val],[ts,val],...], ...}
                if (payloadText.TrimStart().StartsWith("["))
                {
                    // A payload whose first non-blank character is [ is read as the entry list.
                    // Entries with no src are skipped, a missing ts is replaced by the current UTC
                    // time, and a failure in one entry is reported without stopping the rest.
                    var jalbedexEntries = JsonFile.DeserializeObject<List<TagPayload>>(payloadText, false);
                    foreach (var entry in jalbedexEntries)
                    {
                        try
                        {
                            if (entry == null || string.IsNullOrEmpty(entry.src)) continue;
                            DateTime ts = entry.ts == default ? DateTime.UtcNow : entry.ts;
                            Write(entry.src, ts, entry.val);
                        }
                        catch (Exception ex) { PublishExceptionToConsole(ex, $"Error in filtering JALBEDEX onchange payload from {topicSrc}"); }
                    }
                }
                else
                {
                    // Any other payload is read as the tag-keyed object. Each tag key is handled
                    // in its own try, so one bad tag does not stop the others.
                    var dictTsData = JsonFile.DeserializeObject<Dictionary<string, List<List<object>>>>(payloadText, false);
                    foreach (var kv in dictTsData)
                    {
                        try
                        {
                            string key = kv.Key;
                            // Without allEntries only the first pair of each tag is applied; with
                            // it, all pairs in the reverse of their listed order. An empty list
                            // makes kv.Value[0] throw, and the catch reports it.
                            IEnumerable<List<object>> dataEntries = allEntries ? kv.Value.AsEnumerable().Reverse() : new List<object>[] { kv.Value[0] };
                            foreach (var entry in dataEntries)
                            {
                                object raw = entry[0];
                                // A string that DateTime.TryParse accepts is used as a date;
                                // anything else is taken as Unix milliseconds with Unspecified
                                // Kind, so 1000 becomes one second after the epoch. The unboxing
                                // cast throws unless the value is boxed as a long.
                                DateTime ts = raw is DateTime dt ? dt : DateTime.TryParse(raw.ToString(), out var parsed) ? parsed : DateTimeOffset.FromUnixTimeMilliseconds((long)raw).DateTime;
                                Write(key, ts, entry[1]);
                            }
                        }
                        catch (Exception ex) { PublishExceptionToConsole(ex, $"Error in filtering {kv} payload from {topicSrc}"); }
                    }
                }
                windowsAll.Remove(onc);
            }
            // A readOnly caller gets an empty list, although the envelope values above have still
            // updated the tags' last values.
            if (!readOnly)
                list.AddRange(windowsAll.Where(d => IsDeclaredFor(d.Name) && ShouldFastTrackWithRec(d.Name, d.Timestamp, d.Value)).ToList());
            return list;

            // Whether the tag is declared for the role; tags without declared roles count as NoRole.
            bool IsDeclaredFor(string name)
            {
                // Unknown tags never pass.
                if (!tagLocater.TryGetValue(name, out int index)) return false;
                var declared = new_buffer.ElementAt(index).DeclaredRoles;
                string r = Common.IsNoRole(role) ? "NoRole" : role;
                if (declared == null || declared.Count == 0) return r == "NoRole";
                return declared.Contains(r);
            }

            // Apply a received data value to the named tag's last-known value and the partition's last write.
            void Write(string name, DateTime timestamp, object value)
            {
                // Clamp timestamps lying too far in the future.
                DateTime ceiling = DateTime.UtcNow.Add(MaxCommandFutureSkew);
                // For example, a timestamp two minutes ahead is moved to now plus 60 seconds. A
                // far-future time would otherwise be stored and make every later value fail the
                // order check.
                if (ParseAPI.ToUtc(timestamp) > ceiling) timestamp = ceiling;
                lock (bufferLock)
                {
                    // Both checks run under the lock, so the comparison and the update below see
                    // the same tag state.
                    if (!IsDeclaredFor(name)) return;
                    if (!ShouldFastTrackWithRec(name, timestamp, value)) return;
                    if (!readOnly)
                        list.Add(new TagData(name, timestamp, value));
                    if (tagLocater.TryGetValue(name, out int i))
                    {
                        TagStored t = new_buffer.ElementAt(i);
                        // LastValue and IsPreviousNull change for the whole tag. That is why
                        // WriteEcho must remove the role from LastWriteRole before an echo of this
                        // value can be buffered.
                        t.LastValue = value;
                        t.LastTimestamp = timestamp;
                        t.IsPreviousNull = (value == null);
                        // The partition's own last write is what the next ShouldFastTrackWithRec
                        // call compares against.
                        t.LastWriteValues[partition] = value;
                        t.LastWriteTimestamps[partition] = timestamp;
                    }
                }
            }

            // A value passes when it differs from the partition's last write (or, without one, from the
            // tag's values) and is not older than the partition's last write (or the tag's last timestamp).
            bool ShouldFastTrackWithRec(string name, DateTime timestamp, object value)
            {
                if (!tagLocater.TryGetValue(name, out int index)) return false;
                TagStored t = new_buffer.ElementAt(index);
                bool hasOwn = t.LastWriteValues.TryGetValue(partition, out var ownValue);
                bool changed;
                // A null always counts as changed. With its own record, a partition passes any
                // value different from its last write. Without one, it passes a value another
                // partition already wrote, or one that differs from LastValue. For example, if A
                // wrote 5 and LastValue is 5, a 5 for B passes because B has not had it yet.
                if (value == null) changed = true;
                else if (hasOwn) changed = !ValuesEqual(ownValue, value);
                else changed = t.LastWriteValues.Values.Any(v => ValuesEqual(v, value)) || !ValuesEqual(t.LastValue, value);
                // Equal timestamps count as in order. The partition's own last timestamp is used
                // when it has one, otherwise the tag-wide LastTimestamp.
                bool inOrder = hasOwn && t.LastWriteTimestamps.TryGetValue(partition, out var ownTs)
                    ? ParseAPI.ToUtc(timestamp) >= ParseAPI.ToUtc(ownTs)
                    : ParseAPI.ToUtc(timestamp) >= ParseAPI.ToUtc(t.LastTimestamp);
                return changed && inOrder;
            }

            // True when the role already received an oninit from this source; otherwise records it.
            bool CheckOninitQueue(string queueRole, string source)
            {
                // The first oninit from a source for a role is recorded and returns false, so it
                // gets applied; later ones return true.
                oninitCheck.TryAdd(source, new ConcurrentQueue<string>());
                if (oninitCheck[source].Contains(queueRole)) return true;
                oninitCheck[source].Enqueue(queueRole);
                return false;
            }
        }
        /// <summary>
        /// Clears every sample of the tag, for all roles, and resets its dedup state. An unknown
        /// name throws from the tagLocater indexer.
        /// </summary>
        public void Remove(string tag)
        {
            lock (bufferLock)
            {
                new_buffer.ElementAt(tagLocater[tag]).Buffer.Clear();
                new_buffer.ElementAt(tagLocater[tag]).ResetDedup();
            }
        }
        /// <summary>
        /// Remove only the role-specific rows of a tag from its buffer. Rows belonging to other
        /// roles are kept, and the tag's dedup state is rebuilt from what is left.
        /// </summary>
        public void Remove(string tag, string role)
        {
            // Unknown tags are ignored. Rows with a blank role count as NoRole rows, as in
            // ClearTags.
            string want = Common.IsNoRole(role) ? "NoRole" : role;
            lock (bufferLock)
            {
                if (!tagLocater.TryGetValue(tag, out int i)) return;
                TagStored t = new_buffer.ElementAt(i);
                var retained = t.Buffer.Where(b => want == "NoRole" ? !string.IsNullOrWhiteSpace(b.Role) && b.Role != "NoRole" : b.Role != want).ToList();
                t.Buffer.Clear();
                foreach (var r in retained) t.Buffer.AddLast(r);
                t.RebuildDedup();
            }
        }
        public bool Contains(string name)
        {
            // A blank name is never reported as present.
            return !string.IsNullOrWhiteSpace(name) && tagLocater.ContainsKey(name);
        }

        /// <summary>
        /// A received timestamp may be at most this far ahead of the current clock.
        /// </summary>
        private static readonly TimeSpan MaxCommandFutureSkew = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Returns each named tag's last-good value for the role, keyed by tag name. Values keep
        /// their type; DateTime timestamps are formatted as ISO text.
        /// </summary>
        public Dictionary<string, List<List<dynamic>>> ReadLastGoodPayload(IEnumerable<string> names, string role)
        {
            var obj = new Dictionary<string, List<List<dynamic>>>();
            // A null names list gives an empty dictionary. Unlike ReadLastGoodValue, the result is
            // returned instead of published.
            if (names == null) return obj;
            string owner = Common.IsNoRole(role) ? "NoRole" : role;
            lock (bufferLock)
            {
                foreach (var name in names)
                {
                    if (string.IsNullOrWhiteSpace(name) || !tagLocater.TryGetValue(name, out int index)) continue;
                    var tag = new_buffer.ElementAt(index);
                    // Only tags that carry the role and have a non-null last-good value are
                    // included. A DateTime timestamp becomes ISO text with milliseconds and its
                    // Kind offset; any other timestamp is passed through.
                    if (tag.Roles.Contains(owner) && TryLastGoodForRole(tag, owner, out var ts, out var val) && val != null)
                        obj[name] = new List<List<dynamic>> { new List<dynamic> { ts is DateTime d ? d.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss.fffK") : ts, val } };
                }
            }
            return obj;
        }

        /// <summary>
        /// Runs without a role filter, so every row of every tag is included, and a tag with an
        /// empty buffer yields an empty list.
        /// </summary>
        public static Dictionary<string, List<List<dynamic>>> Convert(IEnumerable<TagStored> tags)
        {
            return Convert(tags, null);
        }

        // role: when non-null, only Data entries whose Role equals this value are included,
        // and tags without such entries are skipped.
        public static Dictionary<string, List<List<dynamic>>> Convert(IEnumerable<TagStored> tags, string role)
        {
            var obj = new Dictionary<string, List<List<dynamic>>>();
            bool filter = role != null;
            // Role names that Common.IsNoRole accepts filter as NoRole, which also matches rows
            // with a blank role.
            string want = filter && Common.IsNoRole(role) ? "NoRole" : role;
            foreach (var tag in tags)
            {
                var entries = tag.Buffer
                    .Where(x => !filter || (want == "NoRole"
                        ? string.IsNullOrWhiteSpace(x.Role) || x.Role == "NoRole"
                        : x.Role == want))
                    .Select(x => new List<dynamic> { x.GetTime(), x.Value })
                    .ToList();
                if (filter && !entries.Any()) continue;
                // Copies that share a tag name are merged by appending their rows under one key,
                // in input order.
                if (obj.ContainsKey(tag.Name))
                {
                    obj[tag.Name].AddRange(entries);
                }
                else
                {
                    obj[tag.Name] = entries;
                }
            }
            return obj;
        }
        public bool TestNewBuffer(List<TagStored> check)
        {
            // Compares the given list with the tags in queue order, using TagStored's equality.
            return check.SequenceEqual(new_buffer);
        }
        public bool TestEmpty()
        {
            // True only when no tag exists at all; a tag whose buffer is empty still counts.
            return !new_buffer.Any();
        }

        /// <summary>
        /// Equal by object.Equals, or as numbers when both values are numeric.
        /// </summary>
        internal static bool ValuesEqual(object left, object right)
        {
            // Values of the same type and value, or two nulls, return true here.
            if (object.Equals(left, right)) return true;
            if (left == null || right == null) return false;
            // For example, a boxed int 5 and a long 5 differ under object.Equals, but both convert
            // to 5.0 and match. A conversion failure falls through to false.
            if (ParseAPI.IsNumeric(left) && ParseAPI.IsNumeric(right))
            {
                try
                {
                    return System.Convert.ToDouble(left, CultureInfo.InvariantCulture) == System.Convert.ToDouble(right, CultureInfo.InvariantCulture);
                }
                catch { }
            }
            return false;
        }
        #endregion
    }
}
