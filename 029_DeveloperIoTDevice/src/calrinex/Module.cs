/*
 * Moves data between MQTT brokers and the module's tag store in both directions. StartTask groups
 * tasks under a "server/projectName" key, opening one shared Tag connection per key and queuing
 * each task under it. Incoming messages reach OnData and then ProcessChangeTask. Read-only tasks
 * extract names, values and timestamps with JSONPath into their store; writing tasks rebuild
 * nested JSON from "onchange" data and publish it to the task topic. Buffered store contents go
 * out as "onchange" data, either on each config.update monitor callback or after each batch when
 * no update is configured.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TORDEVAN;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using calrinex;

/*
* MQTT Module
*
* Read Write MQTT broker
*/
namespace calrinex
{

    /// <summary>
    /// Combines the generic DXModule lifecycle with MQTT-specific mapping. The connection and tasks
    /// dictionaries are its only per-build state, and they are keyed identically.
    /// </summary>
    public class MQTTMap : DXModule<MqttConfig, MqttConfigTask, MqttConfigJson, MqttConfigTaskJson>
    {
        /// <summary>
        /// This value and DEFAULT_ADDINNAME are passed to Module.ProcessData in OnData.
        /// </summary>
        protected override ModuleType DEFAULT_MODULETYPE => (ModuleType)100;

        protected override string DEFAULT_ADDINNAME => " MQTT Map";

        /// <summary>
        /// A header row plus one sample mapping. The address column is handed to ProcessJsonPath as
        /// the value path, so the sample reads the tag name from $.name, the value from $.value and
        /// the time from $.timestamp.
        /// </summary>
        protected override string CSV_DEFAULT_CONTENT => $"{nameof(MqttConfigDataCsv.disable)},{nameof(MqttConfigDataCsv.name)},{nameof(MqttConfigDataCsv.address)},{nameof(MqttConfigDataCsv.time)},{nameof(MqttConfigDataCsv.description)}\n\"false\",\"$.name\", \"$.value\", \"$.timestamp\",value with timestamp";


        /// <summary>
        /// Keyed by server + "/" + projectName, so every task with the same key shares one Tag
        /// connection. For example, server "broker1" and project "lineA" give the key
        /// "broker1/lineA".
        /// </summary>
        private ConcurrentDictionary<string, Tag> connection = new ConcurrentDictionary<string, Tag>();
        /// <summary>
        /// Holds the tasks started for each connection key. ProcessChangeTask walks the queue of
        /// one key, so each message is offered to every task on that connection.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentQueue<MqttConfigTask>> tasks = new ConcurrentDictionary<string, ConcurrentQueue<MqttConfigTask>>();

        // How often a task that receives data matching none of its dataVal
        // jsonpaths is reported as a warning.
        private static readonly TimeSpan UnmappedReportInterval = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Tried by ParseTimestamp only after the general parse fails. K accepts Z or a colon
        /// offset, and FFFFFFF allows an optional fraction of up to seven digits.
        /// </summary>
        private static readonly string[] CompactIsoFormats = new[]
        {
            "yyyyMMdd'T'HHmmssK",
            "yyyyMMdd'T'HHmmss.FFFFFFFK",
            "yyyyMMdd'T'HHmmss",
            "yyyyMMdd'T'HHmmss.FFFFFFF"
        };

        public MQTTMap
        (
            CommandLineOption _cmdline,
            ILogger<MQTTMap> _logger,
            Microsoft.Extensions.Hosting.IHostApplicationLifetime _appLifetime
        ) : base(_cmdline, _logger, _appLifetime)
        {
        }

        protected override void ModuleBuilder(CancellationToken token)
        {
            // Both dictionaries are replaced before base.ModuleBuilder runs, so connections and
            // task queues from a previous build are not reused.
            connection = new ConcurrentDictionary<string, Tag>();
            tasks = new ConcurrentDictionary<string, ConcurrentQueue<MqttConfigTask>>();
            base.ModuleBuilder(token);
            if (config.update.configured)
            {
                // This callback is the flush point when an update schedule is configured.
                // ProcessChangeTask only flushes itself when config.update is not configured.
                config.update.Monitor(token, (_) =>
                {
                    HashSet<string> assignedTaskIds = null;
                    // With redundancy, this instance flushes only the tasks assigned to it. If
                    // nothing is assigned, the callback returns early, which also skips the
                    // unmapped-data reports.
                    if (IsRedundancyEnabled)
                    {
                        var assignedTasks = redundancyManager.GetTasksAssignedToThisInstance();
                        if (assignedTasks != null && assignedTasks.Any())
                        {
                            assignedTaskIds = new HashSet<string>(assignedTasks);
                        }
                        else
                        {
                            return;
                        }
                    }

                    foreach (var i in config.task)
                    {
                        // A null set means redundancy is off, so every task is flushed.
                        if (assignedTaskIds == null || assignedTaskIds.Contains(i.uniqueTaskId))
                        {
                            if (tags.AnyConnected)
                            {
                                //Only get what has changed
                                var getData = i.store.ReadAndClear(i.role, assignedTaskIds);
                                if (!String.IsNullOrWhiteSpace(getData))
                                {
                                    var t = new TagData("onchange", DateTime.Now, getData);
                                    // A role is set on the SetOption only when the task has one;
                                    // otherwise publishing uses no role.
                                    if (String.IsNullOrWhiteSpace(i.role))
                                    {
                                        tags.Set(t, new SetOption() { rawValueAsPayload = true, useMultipubTopic = true, retain = i.retain });
                                    }
                                    else
                                    {
                                        tags.Set(t, new SetOption() { rawValueAsPayload = true, useMultipubTopic = true, role = i.role, retain = i.retain });
                                    }

                                }
                            }

                            // TryBuildReport returns null until the interval has passed, so each
                            // task warns about unmapped sources at most about once every five
                            // minutes.
                            var unmappedReport = i.unmapped.TryBuildReport(DateTime.UtcNow, UnmappedReportInterval, i.id);
                            if (unmappedReport != null)
                            {
                                status.LogWarning(unmappedReport);
                            }
                        }
                    }
                });
            }
        }

        /// <summary>
        /// Disconnects every shared broker connection before the base shutdown runs.
        /// </summary>
        protected override Task EndWork()
        {
            foreach (var i in connection)
            {
                i.Value.Disconnect();
            }
            return base.EndWork();
        }



        /// <summary>
        /// Returning true enqueues the task on its connection. Returning false means it was skipped
        /// or the connection setup threw.
        /// </summary>
        protected override bool StartTask(MqttConfigTask task, CancellationToken token)
        {
            // A wildcard topic can never be published (MQTT forbids wildcards in publish),
            // so a publishing task whose topic contains + or # asks for the impossible.
            if (!task.readOnly && task.topic != null
                && (task.topic.Contains('+') || task.topic.Contains('#')))
            {
                // The task is rejected before any connection is created or shared for it.
                status.LogWarning($"Task '{task.id}' has a wildcard topic '{task.topic}' but is configured to publish (readOnly=false). Publish topics cannot contain wildcards. Skipping task.");
                return false;
            }

            try
            {
                // The task with the first occurrence of a key creates and connects the Tag. Later
                // tasks with the same key reuse that connection.
                var identifier = task.connector.server + "/" + task.connector.projectName;
                if (!connection.ContainsKey(identifier))
                {
                    connection.TryAdd(identifier, new Tag());
                    tasks.TryAdd(identifier, new ConcurrentQueue<MqttConfigTask>());
                    var tagConnection = connection[identifier];
                    // Three callbacks are registered. Data is routed to OnData with this key as
                    // its server, state changes are logged, and the final callback logs the
                    // subscribed topics.
                    tagConnection.Connect(task.connector,
                    (List<TagData> data, string topicSrc, string topicDst) =>
                    {
                        OnData(data, topicSrc, topicDst, identifier);
                    },
                    (_, server) =>
                    {
                        // Connected is logged as success and Disconnected as an error. Error
                        // produces the same disconnect text at warning level. Any failedReason
                        // from the connector is appended when it is not blank.
                        if (_ == ConnectionState.Connected)
                        {
                            status.LogSuccess($"Task connected to {server}.");
                        }
                        else if (_ == ConnectionState.Disconnected)
                        {
                            var failure = tagConnection.connector?.failedReason;
                            if (!string.IsNullOrWhiteSpace(failure))
                            {
                                status.LogError($"Task disconnected from {server}. {failure}");
                            }
                            else
                            {
                                status.LogError($"Task disconnected from {server}.");
                            }
                        }
                        else if (_ == ConnectionState.Error)
                        {
                            var failure = tagConnection.connector?.failedReason;
                            if (!string.IsNullOrWhiteSpace(failure))
                            {
                                status.LogWarning($"Task disconnected from {server}. {failure}");
                            }
                            else
                            {
                                status.LogWarning($"Task disconnected from {server}.");
                            }
                        }
                    },
                    (topics) =>
                    {
                        status.LogSuccess($"Subscribed to: {string.Join(", ", topics)}");
                    }
                    );
                }
                // a sibling task sharing the connection may still be connecting: wait for its connector
                else if (SpinWait.SpinUntil(() => connection[identifier].connector != null, 5000) && connection[identifier].connector is MqttConnector existing)
                {
                    // Custom topics of later tasks are added to the existing subscription instead
                    // of opening a new connection.
                    if (task.connector.customTopics != null)
                    {
                        existing.SubscribeCustomTopics(task.connector.customTopics);
                    }

                    // A shared connection used by any writing task must not stay read only.
                    if (!task.readOnly)
                    {
                        // A single writing task switches the whole shared connection to writable.
                        // No later task sets it back to read only.
                        existing.option.readOnly = false;
                    }
                }

                // Enqueuing comes after connection setup, so a task whose setup threw never gets
                // into the queue.
                tasks[identifier].Enqueue(task);

                return true;
            }
            catch (Exception e)
            {
                status.LogError("Could not connect to the client: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Module.ProcessData runs the callback with the tags it produces, which forwards them to
        /// ProcessChangeTask along with the key of the connection the message arrived on.
        /// </summary>
        public void OnData(List<TagData> data, string topicSrc, string topicDst, string server)
        {
            Module.ProcessData(DEFAULT_MODULETYPE, DEFAULT_ADDINNAME, data, status, null, null, (tag) =>
            {
                ProcessChangeTask(tag, server, topicSrc, topicDst);
            }, null);

        }

        /// <summary>
        /// Data that does not come through a specific connection is offered to the tasks of every
        /// connection key.
        /// </summary>
        protected override void ProcessChange(List<TagData> data, string topicSrc, string topicDst)
        {
            foreach (var server in tasks.Keys)
            {
                ProcessChangeTask(data, server, topicSrc, topicDst);
            }
        }

        /// <summary>
        /// Each task whose role is blank or equal to topicDst gets its own Task.Run. Tasks
        /// therefore handle the same batch concurrently, and this method returns without waiting
        /// for them.
        /// </summary>
        protected void ProcessChangeTask(List<TagData> data, string server, string topicSrc, string topicDst)
        {
            foreach (var task in tasks[server])
            {
                if (string.IsNullOrWhiteSpace(task.role) || task.role == topicDst)
                {
                    Task.Run(() =>
                    {
                        //Needs some time to ensure the connection is properly connected. This aims to prevent the 'value set null' bug.
                        try
                        {
                            // Only items stamped more than three seconds after startupTime are
                            // processed, compared in UTC. For example, with a startup at 10:00:00,
                            // an item stamped 10:00:02 is dropped and one stamped 10:00:04 is
                            // kept.
                            foreach (TagData d in data.Where(d => (ParseAPI.ToUtc(d.Timestamp) - ParseAPI.ToUtc(startupTime.AddSeconds(3))).Ticks > 0))
                            {
                                if (task.topic != null && MatchesTopic(task.topic, topicSrc))
                                {
                                    status.LogDebug("Topic " + topicSrc + " received payload");
                                }
                                // These counters cover one data item across all of the task's
                                // dataVal mappings and feed the unmapped tracker after the inner
                                // loop.
                                int mappedInBatch = 0;
                                bool batchObserved = false;
                                string batchSample = null;
                                foreach (var method in task.dataVal)
                                {
                                    // Read-only tasks map payloads whose source topic matches the
                                    // task topic, including + and # wildcards. The payload must
                                    // parse as JSON.
                                    if (task.readOnly && MatchesTopic(task.topic, topicSrc))
                                    {
                                        string message = d.Value.ToString();
                                        batchObserved = true;
                                        batchSample = message;

                                        bool isJsonList = false;
                                        try
                                        {
                                            if (JToken.Parse(message).Type == JTokenType.Array)
                                            {
                                                isJsonList = true;
                                            }
                                        }
                                        catch (Exception)
                                        {
                                            status.LogError("Json is not is correct format for message " + message);
                                            // This return leaves the whole Task.Run body. The
                                            // remaining items of the batch and the flush below are
                                            // skipped for this task.
                                            return;

                                        }
                                        if (isJsonList)
                                        {
                                            // For a JSON array payload, each element is
                                            // deserialized as an object and mapped separately. The
                                            // mapped counts are summed.
                                            foreach (var j in JsonFile.DeserializeObject<List<JObject>>(message, true))
                                            {
                                                mappedInBatch += ProcessJsonPath(j, method.name, method.time, method.address, task.store, task.role, task.id);
                                            }
                                        }
                                        else
                                        {
                                            JObject json = JsonFile.DeserializeObject<JObject>(message, true);
                                            mappedInBatch += ProcessJsonPath(json, method.name, method.time, method.address, task.store, task.role, task.id);
                                        }
                                    }
                                    else if (!task.readOnly && (config.projects.Any(topicSrc.Contains) && d.Name.Contains("onchange")))
                                    {
                                        ProcessJsonReverse(d, method.name, method.address, task.topic, task.id, task.retain, connection[server]);
                                    }
                                }

                                // Observe runs once per data item that reached a read-only
                                // mapping. Each new sample the tracker reports is logged once at
                                // information level.
                                if (batchObserved)
                                {
                                    task.unmapped.Observe(topicSrc, mappedInBatch, batchSample);
                                    while (task.unmapped.TryDrainNewSample(out var newSource, out var newSample))
                                    {
                                        status.LogInformation($"Task '{task.id}': source {newSource} delivered data that mapped to 0 tags; first payload: {newSample}");
                                    }
                                }
                            }


                            // Without an update monitor, read-only tasks flush after every batch.
                            // Null is passed instead of assigned task ids.
                            if (!config.update.configured && task.readOnly)
                            {
                                if (tags.AnyConnected)
                                {
                                    //Only get what has changed
                                    var getData = task.store.ReadAndClear(task.role, null);
                                    if (!String.IsNullOrWhiteSpace(getData))
                                    {
                                        var t = new TagData("onchange", DateTime.Now, getData);
                                        if (String.IsNullOrWhiteSpace(task.role))
                                        {
                                            tags.Set(t, new SetOption() { rawValueAsPayload = true, useMultipubTopic = true, retain = task.retain });
                                        }
                                        else
                                        {
                                            tags.Set(t, new SetOption() { rawValueAsPayload = true, useMultipubTopic = true, role = task.role, retain = task.retain });
                                        }
                                    }
                                }

                                var unmappedReport = task.unmapped.TryBuildReport(DateTime.UtcNow, UnmappedReportInterval, task.id);
                                if (unmappedReport != null)
                                {
                                    status.LogWarning(unmappedReport);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Exceptions are logged with the source topic and do not reach other
                            // tasks' runs.
                            status.LogException(e, $"Failed to process message batch from {topicSrc}.");
                        }
                    });
                }
            }
        }


        /// <summary>
        /// Two payload shapes are accepted. The previous format is a list of TagPayload entries
        /// with src and val. The other is a map from tag name to a list of lists, where the value
        /// is the second element of the first inner list, for example {"x":[[t, 21.5]]} gives 21.5.
        /// </summary>
        public void ProcessJsonReverse(TagData data, string tagname, string address, string topic, string taskid, bool retain, Tag taskConnection)
        {
            if (ParseAPI.CheckIsPreviousFormat(data.Value.ToString()))
            {
                foreach (var i in JsonFile.DeserializeObject<List<TagPayload>>(data.Value.ToString(), false))
                {
                    CreateReverseString(i.src, tagname, taskid, address, topic, i.val, retain, taskConnection);
                }
            }
            else
            {
                foreach (var i in JsonFile.DeserializeObject<Dictionary<string, List<List<object>>>>(data.Value.ToString(), false))
                {
                    CreateReverseString(i.Key, tagname, taskid, address, topic, i.Value[0][1], retain, taskConnection);
                }
            }
        }

        public void CreateReverseString(string dataname, string tagname, string taskid, string address, string topic, object val, bool retain, Tag taskConnection)
        {
            // Publishes only when the incoming tag name is the one this task's mapping would
            // produce, composed from config id, task id and tagname.
            if (dataname.Equals(Common.ComposeTagName(config.id, taskid, tagname)))
            {
                JObject json = new JObject();
                // The first address segment is skipped, usually the "$" root. For example, the
                // address "$.data.temperature" with the value 25 builds
                // {"data":{"temperature":25}}. An address with a single segment publishes an empty
                // object.
                string[] addressArray = address.Split('.');
                JObject currentline = json;
                for (int i = 1; i < addressArray.Length; i++)
                {
                    if (i == addressArray.Length - 1)
                    {
                        currentline.Add(addressArray[i], JToken.FromObject(val));
                    }
                    else
                    {
                        JObject jl = new JObject();
                        currentline.Add(addressArray[i], jl);
                        currentline = jl;
                    }
                }
                // The payload goes out compact on the task topic as a raw topic, with the task's
                // retain flag.
                taskConnection.Set(new TagData(topic, DateTime.Now, json.ToString(Formatting.None)), new SetOption() { rawValueAsPayload = true, useRawTopic = true, retain = retain });
                status.LogDebug($"Sent payload to topic {topic} with payload {json.ToString(Formatting.None)}.");
            }
        }

        // Decides whether a topic (payload source) matches a task topic. MQTT read tasks
        // subscribe with native wildcards (+ and #), so an exact string comparison silently
        // rejects every wildcard task. This keeps literal topics working (exact ==) while
        // honouring +/# as wildcards.
        private static bool MatchesTopic(string pattern, string topic)
        {
            // An exact match wins first. A pattern without wildcards that is not equal to the
            // topic never matches.
            if (pattern == topic) return true;
            if (!pattern.Contains('+') && !pattern.Contains('#')) return false;

            // Escape the pattern, then re-allow + and # as wildcard tokens.
            string regex = "^" +
                System.Text.RegularExpressions.Regex.Escape(pattern)
                    .Replace("\\+", "[^/]+").Replace("\\#", ".*") +
                "$";
            // + becomes one or more non-slash characters and # matches any remainder, slashes
            // included. For example, "plant/+/temp" matches "plant/a/temp" but not
            // "plant/a/b/temp", and "sensors/#" needs at least "sensors/".
            return System.Text.RegularExpressions.Regex.IsMatch(topic, regex);
        }
        /// <summary>
        /// Returns how many tags were written to the store, which ProcessChangeTask adds into its
        /// unmapped-data count.
        /// </summary>
        public int ProcessJsonPath(JObject jobj, string namePath, string timePath, string valuePath, Store store, string role, string taskId)
        {
            List<string> nameList = new List<string>();
            List<DateTime> timestampList = new List<DateTime>();
            List<object> valueList = new List<object>();

            // Track how many individual tags were successfully extracted from this payload so the
            // caller can report tasks that receive data but map nothing.
            int mapped = 0;

            // A name jsonpath ending in * (or .*) is a passthrough: write every leaf key under the
            // prefix as its own tag instead of one combined key.
            if (IsWildcardName(namePath, out var prefixParts, out var sep))
            {
                // The passthrough path returns its own count. None of the name, time or value
                // handling below applies to it.
                return ProcessPassthrough(jobj, prefixParts, sep, timePath, valuePath, store, role, taskId);
            }

            try
            {
                if (!String.IsNullOrEmpty(namePath))
                {
                    // A name without $ is a constant, so every extracted value is written under
                    // that one name.
                    if (!namePath.Contains('$'))
                    {
                        nameList.Add(namePath);
                    }
                    else if (namePath.Equals("$"))
                    {
                        //in this case, we are getting all the json name
                        nameList = jobj.Children<JProperty>().Select(x => x.Name).ToList();
                    }
                    else
                    {
                        /* In this case, we would to allow the user to combine Json name so that it would be easier to query.
                            Example if { 
                                        name: "tank 2",
                                        data:
                                            {
                                                temperature : 25,
                                                volume : 25
                                            }
                                        }
                                        The user would have $.name+$.data.temperature
                        */
                        IEnumerable<string> splitted = namePath.Split('+').Select(x => x.Trim());
                        // Each +-separated part is either a literal or a JSONPath whose first
                        // string match is appended. Paths that match nothing add nothing. For
                        // example, {name:"tank 2"} with "$.name+_temp" gives "tank 2_temp".
                        string nameCombined = "";
                        //for each split we will analyse if it was a constant or path.
                        foreach (var item in splitted)
                        {
                            if (item.StartsWith("$"))
                            {
                                var extractedValue = jobj.SelectTokens(item).Values<string>();
                                if (extractedValue.Any())
                                {
                                    nameCombined += extractedValue.First();
                                }
                            }
                            else
                            {
                                nameCombined += item;
                            }
                        }
                        nameList.Add(nameCombined);
                    }
                }

                // The timestamp list can end up shorter than the value list, because unparseable
                // tokens are dropped.
                if (!String.IsNullOrEmpty(timePath))
                {
                    // OfType skips timestamps that could not be parsed.
                    timestampList = jobj.SelectTokens(timePath).Select(ParseTimestamp).OfType<DateTime>().ToList();
                }
                if (!String.IsNullOrEmpty(valuePath))
                {
                    valueList = jobj.SelectTokens(valuePath).Values<object>().ToList();
                }

                // One name is applied to every value, or names are paired with values by index
                // when the counts are equal. Any other combination writes nothing and returns 0.
                // For example, 2 names and 3 values map nothing.
                if (nameList.Count == 1 || nameList.Count == valueList.Count)
                {
                    for (int i = 0; i < valueList.Count; i++)
                    {
                        var name = Common.ComposeTagName(config.id, taskId, nameList[nameList.Count == 1 ? 0 : i]);
                        // A single timestamp stamps every value. Otherwise timestamps are taken by
                        // index, and DateTime.Now fills in past the end of the list.
                        var time = timestampList.Count == 1 ? timestampList[0] : timestampList.Count > i ? timestampList[i] : DateTime.Now;

                        status.LogDebug("Successfully convert jsonpath");

                        // Numeric values are normalized with ParseAPI.ToNumeric. Everything else
                        // is stored as extracted.
                        if (ParseAPI.IsNumeric(valueList[i]))
                        {
                            store.Write(new TagData(name, time, ParseAPI.ToNumeric(valueList[i].ToString())), role, taskId);
                        }
                        else
                        {
                            store.Write(new TagData(name, time, valueList[i]), role, taskId);
                        }
                        mapped++;
                    }
                }
            }
            catch (System.Exception e)
            {
                // Failures are logged only at debug level. The returned count still includes tags
                // written before the exception.
                status.LogDebug($"Failed to parse JSONPath. {e}");
            }

            return mapped;
        }

        // True when namePath ends in a wildcard segment meaning "every leaf key":
        // ...PATH* (whole segment renamed) or ...PATH.* (dotted pass-through).
        // prefixParts are the name path pieces to concatenate (literals and $ paths);
        // sep is what to insert between the prefix and each leaf key.
        private static bool IsWildcardName(string namePath, out List<string> prefixParts, out string sep)
        {
            // The * must be its own +-separated part. For example, "$.dev+.*" gives prefix
            // ["$.dev"] with sep ".", and "line+*" gives ["line"] with sep "". "$.data.*" is one
            // part, so it returns false and takes the normal path.
            prefixParts = null;
            sep = null;
            if (string.IsNullOrEmpty(namePath) || namePath.IndexOf('*') < 0)
                return false;

            var splitted = namePath.Split('+').Select(x => x.Trim()).ToList();
            var last = splitted[splitted.Count - 1];
            if (last == "*")
                sep = "";
            else if (last == ".*")
                sep = ".";
            else
                return false;

            prefixParts = splitted.Take(splitted.Count - 1).ToList();
            return true;
        }

        // Writes every leaf key under value* as prefix+key (sep=""), or one tag per key under
        // value.* as prefix."."+key (sep="."). The per-leaf timestamp is read from the key named
        // by the last segment of the time path and parsed by ParseTimestamp.
        private int ProcessPassthrough(JObject jobj, List<string> prefixParts, string sep, string timePath, string valuePath, Store store, string role, string taskId)
        {
            // Prefix parts are resolved like combined names in ProcessJsonPath. A lone "*" leaves
            // no parts and so ends at the empty-prefix check.
            int mapped = 0;
            try
            {
                string prefixTemplate = "";
                foreach (var part in prefixParts)
                {
                    if (part.StartsWith("$"))
                    {
                        var extracted = jobj.SelectTokens(part).Values<string>();
                        if (extracted.Any())
                        {
                            prefixTemplate += extracted.First();
                        }
                    }
                    else
                    {
                        prefixTemplate += part;
                    }
                }

                // Empty prefix would yield bare leaf names (and would collide with every other
                // producer writing bare names); refuse rather than write garbage tags.
                if (string.IsNullOrEmpty(prefixTemplate))
                    return 0;

                // The timestamp key is the last segment of the time path; that key is skipped
                // as a leaf and used to stamp the other leaves.
                string timestampKey = null;
                if (!string.IsNullOrEmpty(timePath))
                {
                    // Only the last segment is kept. For example, "$.values.ts" and "ts" both give
                    // the key "ts", which is then looked up directly on each selected object.
                    int lastDot = timePath.LastIndexOf('.');
                    timestampKey = lastDot >= 0 ? timePath.Substring(lastDot + 1) : timePath;
                }

                // Each token selected by the value path that is a JSON object is expanded. Arrays
                // and scalars selected here are skipped.
                foreach (var token in jobj.SelectTokens(valuePath))
                {
                    if (!(token is JObject obj))
                        continue;

                    // DateTime.Now is used when the object has no timestamp key or its value fails
                    // to parse.
                    DateTime time = DateTime.Now;
                    if (timestampKey != null && obj[timestampKey] != null)
                    {
                        var parsed = ParseTimestamp(obj[timestampKey]);
                        if (parsed.HasValue)
                            time = parsed.Value;
                    }

                    // Only scalar leaves become tags. The timestamp key and nested objects or
                    // arrays are skipped, so deeper levels need their own mapping.
                    foreach (var leaf in obj.Properties())
                    {
                        if (timestampKey != null && leaf.Name == timestampKey)
                            continue;
                        if (leaf.Value is JObject || leaf.Value is JArray)
                            continue;

                        object value = (leaf.Value as JValue)?.Value;
                        // For example, the prefix "pump1" with sep "." and the leaf "speed" gives
                        // "pump1.speed" before config id and task id are composed in. With sep "",
                        // it gives "pump1speed".
                        var name = Common.ComposeTagName(config.id, taskId, prefixTemplate + sep + leaf.Name);
                        // A JSON null is written as a null value, not skipped.
                        if (value != null && ParseAPI.IsNumeric(value))
                        {
                            store.Write(new TagData(name, time, ParseAPI.ToNumeric(value.ToString())), role, taskId);
                        }
                        else
                        {
                            store.Write(new TagData(name, time, value), role, taskId);
                        }
                        mapped++;
                    }
                }
            }
            catch (Exception e)
            {
                status.LogDebug($"Failed to parse JSONPath (wildcard). {e}");
            }

            return mapped;
        }

        // Accepts ISO-8601 timestamps (Json.NET hands those over as Date tokens)
        // plus the compact ISO form.
        private static DateTime? ParseTimestamp(JToken token)
        {
            // Date tokens are returned with the kind Json.NET gave them, without a local-time
            // conversion.
            if (token.Type == JTokenType.Date)
            {
                return token.Value<DateTime>();
            }

            string text = token.ToString().Trim();
            if (string.IsNullOrEmpty(text))
            {
                return null;
            }

            // RoundtripKind keeps a Z or offset as UTC or local kind, and ToLocalTime then
            // converts the result to local time.
            if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AllowWhiteSpaces | System.Globalization.DateTimeStyles.RoundtripKind, out var invariant))
            {
                return invariant.ToLocalTime();
            }

            //compact ISO 8601 (20260308T121603Z or 20260308T121603.0940257Z), with or without an offset
            string normalized = System.Text.RegularExpressions.Regex.Replace(text.ToUpperInvariant(), "([+-]\\d{2})(\\d{2})$", "$1:$2");
            // AssumeUniversal treats compact strings without an offset as UTC, and
            // AdjustToUniversal yields a UTC value before ToLocalTime.
            if (DateTime.TryParseExact(normalized, CompactIsoFormats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out var compact))
            {
                return compact.ToLocalTime();
            }

            // Null makes ProcessJsonPath drop this timestamp, and makes ProcessPassthrough fall
            // back to DateTime.Now.
            return null;
        }
    }
}
