/*
 * Runs a device driver against the tag manager: it connects with an invalid-value payload built
 * from task defaults, subscribes to the topics and triggers each task needs, and routes incoming
 * tag changes into per-task write buffers, trigger callbacks and oninit/onchange bookkeeping.
 * Device values enter through SetTag. The Store either publishes them at once or, when an update
 * trigger is configured, holds them until ForwardTag drains them per role and topic. A background
 * loop, woken by a semaphore, hands buffered writes to each task's write behaviour. A DataWatchdog
 * built in ModuleBuilder is told about incoming data and connection state. EndWork tears this down
 * in a fixed order, publishing final payloads and defaults before the store is cleared and
 * triggers are unregistered.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using System.Reflection;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using MoreLinq;

#nullable enable

namespace TORDEVAN
{
    /// <summary>
    /// Generic driver base. The four type parameters tie the parsed config, its tasks and their
    /// JSON forms together, so these members can read each task's id, role, url, tag list and
    /// trigger object the same way. Subclasses supply StopDevices and IOBuilder and may override
    /// the virtual hooks.
    /// </summary>
    public abstract class DXDriver<DXConfig, DXTask, DXJson, DXTaskJson> : DXModule<DXConfig, DXTask, DXJson, DXTaskJson>
        where DXConfig : IDriverConfig<DXConfig, DXTask>, new()
        where DXTask : IDriverTask<DXTask>, new()
        where DXJson : DriverConfigJson<DXTaskJson>, new()
        where DXTaskJson : DriverConfigTaskJson
    {
        /// <summary>
        /// Buffer of values written by the driver. It is created in InitializeStartingObject, so it
        /// is null until that runs. ForwardTag, EndWork, SetDeviceOffline and the oninit handlers
        /// read, drain and clear it.
        /// </summary>
        protected Store store;
        protected readonly string oninit;
        protected readonly string onchange;
        /// <summary>
        /// Starts as the onchange topic. ForwardTag always adds it to the topic set, so it passes
        /// the publish gate even while the gate is closed.
        /// </summary>
        protected string ForwardTopic;
        /// <summary>
        /// Latest non-blank onchange payload per source topic, kept by ProcessOnChange. A message
        /// with only blank values stores null for that topic.
        /// </summary>
        protected ConcurrentDictionary<string, string> onchange_topicSrc;
        /// <summary>
        /// Last allowlisted oninit query per subscriber. The key is the source topic, or
        /// "topic|role" when a role is given. A query that filters down to nothing removes the key.
        /// </summary>
        protected ConcurrentDictionary<string, string> onchange_demandTags;
        /// <summary>
        /// Pending writes per task id. ProcessWriteTags appends to them and the WriteTasksTag loop
        /// empties them. List contents are only touched under bufferLock.
        /// </summary>
        protected ConcurrentDictionary<string, List<TagData>> writeTags;
        /// <summary>
        /// Roles of all tasks, filled in RegisterTags. When the config has no tasks it holds a
        /// single empty role.
        /// </summary>
        protected HashSet<string> roleList;
        /// <summary>
        /// Starts at zero. Each Release in ProcessWriteTags lets the write loop make one pass. A
        /// pass drains every task buffer, so a later pass woken by an extra release may find the
        /// buffers empty and do nothing.
        /// </summary>
        protected readonly SemaphoreSlim writeTagSignal = new SemaphoreSlim(0);
        protected bool init;
        /// <summary>
        /// Built once with ??= in ModuleBuilder. On later starts it is kept and only reset in
        /// InitializeStartingObject.
        /// </summary>
        protected DataWatchdog? watchdog;
        /// <summary>
        /// Guards the writeTags lists between the receive path that appends and the write loop that
        /// copies and clears.
        /// </summary>
        private readonly object bufferLock = new object();

        public DXDriver(CommandLineOption _cmdline, ILogger<DXDriver<DXConfig, DXTask, DXJson, DXTaskJson>> _logger, IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime)
        {
            oninit = "oninit";
            onchange = "onchange";
            ForwardTopic = onchange;
        }

        /// <summary>
        /// Produces the progress line logged while a task loads, with the add-in name, task id,
        /// description and URL.
        /// </summary>
        protected override string LOAD_TASK_MSG(DXTask task)
        {
            return "Loading " + DEFAULT_ADDINNAME + " " + task.id + " (desc:" + task.desc + ", URL:" + task.url + ")...";
        }

        /// <summary>
        /// Recreates the store and every lookup table on each start, so no topic, demand, write or
        /// role entry from an earlier run carries over into the new config.
        /// </summary>
        protected override void InitializeStartingObject()
        {
            base.InitializeStartingObject();
            store = new Store();
            // Exceptions raised inside the store are routed to the status log instead of being
            // thrown to the caller.
            store.exceptionStatusBehaviour = (ex, msg) => status.LogException(ex, msg);
            writeTags = new ConcurrentDictionary<string, List<TagData>>();
            onchange_topicSrc = new ConcurrentDictionary<string, string>();
            onchange_demandTags = new();
            roleList = new();
            watchdog?.Reset();
        }

        protected abstract void StopDevices();
        protected abstract void IOBuilder(object client, DXTask task, CancellationToken token);
        /// <summary>
        /// Empty by default. ModuleBuilder calls it before the base builder, so an override runs
        /// ahead of all device and trigger setup.
        /// </summary>
        protected virtual void InitializeLicense()
        {

        }

        /// <summary>
        /// On each MQTT connect it records the startup time before the base connection handling
        /// runs. Afterwards it marks the store's oninit data for republishing, so subscribers can
        /// be refreshed after a reconnect.
        /// </summary>
        protected override void OnMqttConnect()
        {
            store.startupTime = DateTime.UtcNow; // Record startup time
            base.OnMqttConnect();
            store?.MarkOninitForRepublish();
        }

        protected override async Task EndWork()
        {
            // Guards against a second teardown, so the final publishing below happens at most
            // once.
            if (hasEndWork)
                return;
            if (config == null) // the configuration never loaded: no task to tear down
            {
                await base.EndWork();
                return;
            }
            // While this flag is set, ProcessOnTriggerData and NotifyStatusToTriggers return at
            // once, so the status and default writes below do not fire trigger callbacks.
            _tearingDown = true; // v= makes onfail publish below return early

            // The watchdog is stopped and the store callback detached first, so values written
            // during teardown are not counted as fresh device data.
            watchdog?.Stop();
            store.onDataChanged = null;

            // Devices are stopped before the final state is published, so no late device value
            // lands after the defaults.
            StopDevices();

            // In a handoff teardown the final status, payload and defaults are not published. Only
            // the store clear and trigger unregistration below run.
            if (!_handoffTeardown)
            {
                config.task.ForEach(x =>
                {
                    // Each task goes to status code 0 with an empty message and a false state.
                    SetTaskStatusCode(x, 0, "");
                    SetTaskStatus(x, false);
                });

                // The pending payload is read before ClearTags and sent on both onchange and
                // oninit. Live subscribers and later oninit readers then see the same last values.
                string onchangePayload = store.Read();
                store.ClearTags();
                if (!string.IsNullOrWhiteSpace(onchangePayload) && tags != null)
                {
                    tags.Set(new TagData("onchange", DateTime.Now, onchangePayload), new SetOption() { rawValueAsPayload = true, useMultipubTopic = true });
                    tags.Set(new TagData("oninit", DateTime.Now, onchangePayload), new SetOption() { rawValueAsPayload = true, useMultipubTopic = true });
                }

                // Defaults are written into the cleared store, and the loop below forwards them
                // once per distinct role.
                WriteShutdownDefaults();

                foreach (var r in store.GetDistinctRoles())
                    ForwardTag(r);
            }

            // Runs on both paths, after any final forwarding has drained what it needed.
            store.Clear();

            // Trigger subscriptions are removed last, after nothing more will be published.
            config.task.ForEach(x => x.triggerObj.Unregister());
            config.update.Unregister();
            await base.EndWork();
        }

        protected override void InitializeRedundancy(CancellationToken token)
        {
            base.InitializeRedundancy(token);
            if (IsRedundancyEnabled)
            {
                // With redundancy on, the watchdog checks each task through this predicate, so it
                // only judges data flow for tasks this instance owns.
                watchdog?.SetRedundancyCheck(uniqueTaskId => redundancyManager.IsTaskAssignedToThisInstance(uniqueTaskId));
            }
        }

        /// <summary>
        /// The setup order matters. Licensing runs first, then the base builder, then the update
        /// trigger and the write loop. The watchdog comes last, once the tasks and the store exist
        /// to register with it.
        /// </summary>
        protected override void ModuleBuilder(CancellationToken token)
        {
            InitializeLicense();

            base.ModuleBuilder(token);

            // On each update tick every role is forwarded: those seen in RegisterTags plus every
            // task role. TriggerUpdate then forwards the no-role set as well.
            TriggerUpdate(token, () =>
            {
                HashSet<string> allRoles = new(roleList);
                allRoles.UnionWith(config.task.Select(x => x.role).Distinct());
                foreach (string r in allRoles)
                    ForwardTag(r);
            });

            // Starts the background loop that delivers buffered incoming writes to the tasks.
            WriteTasksTag(token);

            // v= build watchdog instance using config settings
            string moduleDirectory = Path.GetDirectoryName(cmdline.config);
            string logDirectory = Path.Combine(moduleDirectory, "log");
            // Created only when absent. Its restart callback sets cmd to Restart, so the module
            // restarts itself when the watchdog decides data has stalled.
            watchdog ??= new DataWatchdog(config.watchdog, status, logDirectory, Module.ProcessName, () => cmd = Command.Restart);

            // v= register all tasks with watchdog for data flow monitoring.
            // v= the logical task id drives telemetry; the unique task id is the data baseline key.
            config.task.ForEach(t => watchdog.RegisterTask(t.id, t.url, t.uniqueTaskId));

            // v= wire store data callback to watchdog for the current task.
            store.onDataChanged = () => watchdog?.NotifyDataReceived(PollingContext.CurrentTaskId);

            // v= start watchdog monitoring timer
            watchdog.Start();
        }

        /// <summary>
        /// Values from the file config win. The update trigger takes the first valid of file then
        /// shared, and a watchdog value of 0 counts as unset and takes the shared value.
        /// </summary>
        protected override void MergeSharedConfig(DXJson sharedcfgs, DXJson filecfgs)
        {
            base.MergeSharedConfig(sharedcfgs, filecfgs);

            filecfgs.update = ParseAPI.CoalesceValid(filecfgs.update, sharedcfgs.update);

            // v= merge watchdog from shared config when not set in file config
            if (filecfgs.watchdog == 0)
            {
                filecfgs.watchdog = sharedcfgs.watchdog;
            }
        }

        /// <summary>
        /// Builds one default list for every task: its tag defaults, its status tag as false, and
        /// its array status tag as false when that id differs. The list becomes the invalid value
        /// handed to the connector.
        /// </summary>
        protected override bool ConnectionSetup(CancellationToken token)
        {
            List<TagData> tagDefaults = new List<TagData>();
            foreach (var t in config.task)
            {
                tagDefaults.AddRange(GetTaskDefaults(t));
                tagDefaults.Add(new TagData(GetStatusID(t), DateTime.UnixEpoch, false));
                string arrayStatusId = GetStatusArrayID(t);
                if (!GetStatusID(t).Equals(arrayStatusId))
                    tagDefaults.Add(new TagData(arrayStatusId, DateTime.UnixEpoch, false));
            }

            // May drop the per-tag defaults when the payload grows too big (see GetLastWill).
            string invalidValue = GetLastWill(tagDefaults);

            return tags.Connect(BuildConnectorOption(invalidValue), status, OnData, token);
        }

        /// <summary>
        /// Builds the payload given to the connector as its invalid value: default tag values plus,
        /// for redundant setups, this instance's own announcement, so a peer sees this instance as
        /// gone.
        /// </summary>
        private string GetLastWill(List<TagData> tagDefaults)
        {
            Store invalidStore = new Store(true, true);

            // A peer is assumed when any configured server has a priority above 0. The
            // announcement also needs both the config hash and the unique id to be set.
            bool hasRedundancyPeer = config.servers.Any(s => s.priority > 0);
            if (hasRedundancyPeer && !string.IsNullOrEmpty(_configHash) && !string.IsNullOrEmpty(_redundancyUniqueGuid))
            {
                // v= include own redundancy announcement in invalid payload so the peer sees us offline
                string announceTopic = $"$.redundancy.{_configHash}";
                // The announcement value pairs this process id with the redundancy id, in the form
                // processId/guid.
                string winningValue = $"{Environment.ProcessId}/{_redundancyUniqueGuid}";
                invalidStore.Write(new TagData(announceTopic, DateTime.UnixEpoch, winningValue));
            }

            // v= write device-relevant defaults (per-task, and per-tag overrides via GetTaskDefaults)
            foreach (var tagDefault in tagDefaults)
                invalidStore.Write(tagDefault);

            string invalidPayload = invalidStore.Read();
            // v= keep the payload under 128 KB (wire ~2x UTF-16 chars).
            if ((long)invalidPayload.Length * 2 >= 128L * 1024)
            {
                status.LogWarning("The invalid indicator for every tags has exceeded the system limit, which you may turn off by using last good value with the following setting. \r\n\"default\": \"\",\r\n\r\nYou may try to shorten the IDs and tag name to optimize the size. Otherwise, you may simply split the tasks into separate JSON file.");
                // The fallback payload keeps only the redundancy announcement and the status tags
                // and drops every per-tag default.
                invalidStore = new Store(true, true);

                if (hasRedundancyPeer && !string.IsNullOrEmpty(_configHash) && !string.IsNullOrEmpty(_redundancyUniqueGuid))
                {
                    string announceTopic = $"$.redundancy.{_configHash}";
                    string winningValue = $"{Environment.ProcessId}/{_redundancyUniqueGuid}";
                    invalidStore.Write(new TagData(announceTopic, DateTime.UnixEpoch, winningValue));
                }
                foreach (var t in config.task)
                {
                    invalidStore.Write(new TagData(GetStatusID(t), DateTime.UnixEpoch, false));
                    string arrayStatusId = GetStatusArrayID(t);
                    if (!GetStatusID(t).Equals(arrayStatusId))
                        invalidStore.Write(new TagData(arrayStatusId, DateTime.UnixEpoch, false));
                }
                invalidPayload = invalidStore.Read();
            }
            return invalidPayload;
        }

        /// <summary>
        /// Registers the task's data list under its role in the store. ProcessWriteTags later
        /// relies on this through store.Filter.
        /// </summary>
        protected virtual void RegisterWriteFilter(DXTask task)
        {
            store.Register(task.dataList, task.role);
        }

        protected override void RegisterTags()
        {
            // Without a tag connection nothing can be subscribed. The roles and triggers are left
            // unregistered too.
            if (tags == null)
            {
                status.LogError("Cannot set up tag monitoring — not connected to the tag manager.");
                return;
            }

            // Each task is registered in its own try, so one failing trigger does not stop the
            // remaining tasks from registering.
            config.task.ForEach(x =>
            {
                try
                {
                    roleList.Add(x.role);
                    RegisterWriteFilter(x);
                    x.triggerObj.Subscribe(tags);
                }
                catch (Exception e)
                {
                    status.LogException(e, "Failed to register trigger(s)");
                }
            });

            // Only happens when there are no tasks, so later forwarding still has one role to
            // iterate.
            if (!roleList.Any())
                roleList.Add("");

            var tagList = new List<string>{
                Common.ConfigTag(DEFAULT_MODULETYPE, DEFAULT_ADDINNAME),
                Common.CommandTag(DEFAULT_MODULETYPE, DEFAULT_ADDINNAME)
            };

            // Tag names from all tasks, with duplicates removed.
            var filterTag = new HashSet<string>(config.task.SelectMany(x => x.tagList.Select(a => a.name)));
            // If any name contains a wildcard, the single "+" subscription replaces the explicit
            // name list.
            if (filterTag.Any(x => x.Contains("*")))
            {
                tagList.Add("+");
            }
            else
            {
                tagList.AddRange(filterTag);
            }

            // Adds a command topic specific to this instance, alongside the general command tag.
            tagList.Add($"{Common.CommandTag(DEFAULT_MODULETYPE, DEFAULT_ADDINNAME)}.{GetUniqueId()}");
            AddMetaNameCommand(tagList);

            // The "?" names carry the oninit and onchange queries that ProcessChange picks out.
            tagList.Add($"{oninit}/?");
            tagList.Add($"{onchange}/?");
            tags.Register(tagList, OnChangeEnum.OnChange | OnChangeEnum.AutoOnInit);

            // An empty tag list is reported as information rather than as an error, since the
            // module can run before its CSV is filled.
            if (!filterTag.Any())
                status.LogInformation("No tags configured yet — fill this module's CSV via DX Edit and it will start reading/writing them.");
            else
                status.LogSuccess("Successfully setup tag monitoring.");
        }
        /// <summary>
        /// Dispatches one batch of incoming tags. It first rejects foreign projects and other
        /// containers, then derives the role and feeds writes, triggers, oninit queries and
        /// onchange queries in that order.
        /// </summary>
        protected override void ProcessChange(List<TagData> data, string topicSrc, string topicDst)
        {
            if (data == null || !data.Any())
                return;
            // The first dot segment of the source must be a configured project. For example,
            // "p1.drv.x" is checked as "p1".
            if (!config.projects.Contains(topicSrc.Split('.').First()))
                return; // not project dx data

            // v= topic contains $ → must be same container
            if (!string.IsNullOrEmpty(topicDst))
            {
                // A destination of the form "r1$c1" is accepted only when c1 matches this
                // container case-insensitively. It is then cut back to "r1".
                int dollarIdx = topicDst.IndexOf('$');
                if (dollarIdx >= 0)
                {
                    if (!string.Equals(topicDst.Substring(dollarIdx + 1), ContainerDiscriminator(), StringComparison.OrdinalIgnoreCase))
                        return;
                    topicDst = topicDst.Substring(0, dollarIdx);
                }
            }

            try
            {
                bool isBroadcast = topicDst == "all" && config.projects.Contains(topicSrc.Split('.').First());
                // The role is empty when the destination is the source project, any configured
                // project, or "all". Otherwise the destination is the role. From source "p1.drv",
                // destination "r2" gives "r2" and destination "p1" gives "".
                string role = ((topicDst == topicSrc.Split('.').First()) || config.projects.Contains(topicDst) || isBroadcast) ? "" : topicDst;

                ProcessWriteTags(data, role, topicSrc);
                ProcessOnTriggerData(data, role);
                ProcessOnInit(data.Where(d => d.Name.Equals("?") && d.Topic.Equals(oninit)), topicSrc, role);
                ProcessOnChange(data.Where(d => d.Name.Equals("?") && d.Topic.Equals(onchange)), topicSrc);
            }
            catch (Exception e)
            {
                status.LogException(e, $"Failed to process data changes of {data.Count} tag(s) from topic {topicSrc}.");
            }
        }

        /// <summary>Tag-name allowlist for an incoming oninit query — subscribers may only request names visible to their role (own tags, or another driver's registrar-shared tags). null = malformed, discard.</summary>
        protected virtual string? FilterOnInitQuery(string query, string role)
        {
            // A blank query, or a missing store, is passed on unchanged rather than filtered.
            if (string.IsNullOrWhiteSpace(query) || store == null)
                return query;
            try
            {
                var requested = JsonConvert.DeserializeObject<Dictionary<string, object>>(query);
                if (requested == null || !requested.Any())
                    return query;
                // Only names the store says are visible to this role are kept. If none survive,
                // null is returned, and the caller treats that as nothing to answer.
                var filtered = requested.Where(kv => store.VisibleToRole(kv.Key, role)).ToDictionary(kv => kv.Key, kv => kv.Value);
                return filtered.Any() ? JsonConvert.SerializeObject(filtered) : null;
            }
            catch { return null; }
        }

        /// <summary>Re-answers a subscriber's allowlisted oninit request: own tags are answered from the last-registered snapshot directly (it may not be in the shared file), the rest via the shared store.</summary>
        protected virtual string? AnswerOnInitQuery(string allowedQuery, string role)
        {
            try
            {
                // Invalid JSON, or any failure below, ends in the catch and yields null, so no
                // reply is published.
                var requested = JsonConvert.DeserializeObject<Dictionary<string, object>>(allowedQuery);
                if (requested == null || !requested.Any())
                    return null;
                // Names the store holds are answered from its last good values for this role.
                // Every other name is looked up on its own below.
                var own = requested.Keys.Where(n => store != null && store.Contains(n)).ToList();
                var answer = store != null ? store.ReadLastGoodPayload(own, role) : new Dictionary<string, List<List<object>>>();
                foreach (var name in requested.Keys.Where(n => !own.Contains(n)))
                {
                    // Each foreign name is read as a one-entry query such as {"T1":null}. Its
                    // result overwrites any entry already in the answer under the same key.
                    var foreign = Init.Read(JsonConvert.SerializeObject(new Dictionary<string, object>() { { name, null! } }), "[", "]", true);
                    if (!string.IsNullOrWhiteSpace(foreign))
                    {
                        var entry = JsonConvert.DeserializeObject<Dictionary<string, List<List<object>>>>(foreign);
                        if (entry != null)
                            foreach (var kv in entry) answer[kv.Key] = kv.Value;
                    }
                }
                return answer.Any() ? JsonConvert.SerializeObject(answer) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Replays go to the original destination and to every task role that is not a no-role
        /// value. With no config loaded, only the destination is returned.
        /// </summary>
        protected override IEnumerable<string> OnfailReplayDestinations(string topicDst)
        {
            List<string> dsts = new List<string>() { topicDst };
            foreach (var t in config?.task ?? new List<DXTask>())
                if (!Common.IsNoRole(t.role))
                    dsts.Add(t.role);
            return dsts;
        }

        /// <summary>
        /// A task with a blank role receives every batch. A task with a role receives only batches
        /// whose derived role matches it exactly.
        /// </summary>
        protected virtual void ProcessOnTriggerData(IEnumerable<TagData> data, string role)
        {
            if (_tearingDown || stopping)
                return;

            config.task.ForEach(task =>
            {
                if (string.IsNullOrWhiteSpace(task.role) || task.role.Equals(role))
                    task.triggerObj?.OnData(data.ToList());
            });
        }

        /// <summary>
        /// The update trigger sees the whole raw batch first. Each matching task then gets only the
        /// entries that store.Filter lets through for its read-only flag, role and source.
        /// </summary>
        protected virtual void ProcessWriteTags(List<TagData> data, string role, string topicSrc = "")
        {
            config.update?.OnData(data);
            config.task.ForEach(x =>
            {
                if (string.IsNullOrWhiteSpace(x.role) || x.role.Equals(role))
                {
                    List<TagData> filteredWrite = store.Filter(data, x.readOnly, role, topicSrc, false, x.role);

                    try
                    {
                        if (filteredWrite.Any())
                        {
                            foreach (var item in filteredWrite)
                            {
                                status.LogDebug($"Recv tag {item.Name} = {item.Value}");
                            }

                            // TryAdd leaves an existing list in place, so a list added by another
                            // thread is not replaced.
                            if (!writeTags.ContainsKey(x.id))
                                writeTags.TryAdd(x.id, new List<TagData>());

                            lock (bufferLock)
                            {
                                writeTags[x.id].AddRange(filteredWrite);
                            }
                            // One release per task that received data. Each release wakes at most
                            // one pass of the write loop.
                            writeTagSignal.Release();
                        }
                    }
                    catch (Exception e)
                    {
                        status.LogException(e, "Failed to filter write tags from topic " + topicSrc + ".");
                    }
                }
            });
        }

        /// <summary>
        /// Runs two passes over the queries. The first answers each allowed query straight back to
        /// its sender. The second keeps the last non-blank allowed query as the sender's standing
        /// demand, or removes the demand when none is allowed.
        /// </summary>
        protected void ProcessOnInit(IEnumerable<TagData> data, string topicSrc, string role = "")
        {
            try
            {
                foreach (var item in data)
                {
                    // Set for any oninit message, even one whose query is filtered out completely.
                    init = true;
                    string? filteredInit = FilterOnInitQuery(item.Value?.ToString()!, role);
                    if (!string.IsNullOrWhiteSpace(filteredInit))
                    {
                        string? refreshed = AnswerOnInitQuery(filteredInit, role);
                        if (!string.IsNullOrWhiteSpace(refreshed))
                        {
                            TagData output = new TagData("oninit", DateTime.Now, refreshed);
                            // pubToTargetedReceriver sends the answer only to the requesting
                            // topic, not to every oninit subscriber.
                            tags.Set(output, new SetOption { rawValueAsPayload = true, useMultipubTopic = true, pubToTargetedReceriver = topicSrc });
                        }
                    }
                }

                string? demandPayload = null;
                foreach (var item in data)
                {
                    string? filteredInit = FilterOnInitQuery(item.Value?.ToString()!, role);
                    if (!string.IsNullOrWhiteSpace(filteredInit))
                        demandPayload = filteredInit;
                }

                // For example, source "p1.drvA" with role "r1" gives "p1.drvA|r1", and with no
                // role gives "p1.drvA".
                string dictKey = Common.IsNoRole(role) ? topicSrc : $"{topicSrc}|{role}";
                if (string.IsNullOrWhiteSpace(demandPayload))
                    onchange_demandTags.TryRemove(dictKey, out _);
                else
                    onchange_demandTags[dictKey] = demandPayload;
            }
            catch (Exception e)
            {
                status.LogException(e, "Failed to process oninit data from topic " + topicSrc + ".");
            }
        }

        /// <summary>
        /// The last non-blank value in the batch wins. If every value is blank, null is stored for
        /// the source topic.
        /// </summary>
        protected void ProcessOnChange(IEnumerable<TagData> data, string topicSrc)
        {
            try
            {
                string payload = null;
                foreach (var item in data)
                {
                    if (!string.IsNullOrWhiteSpace(item.Value.ToString()))
                        payload = item.Value.ToString();
                }

                // Together these branches act as an upsert. If TryAdd loses a race to another
                // thread, the indexer still overwrites with this payload.
                if (onchange_topicSrc.TryGetValue(topicSrc, out _))
                {
                    onchange_topicSrc[topicSrc] = payload;
                }
                else if (!onchange_topicSrc.TryAdd(topicSrc, payload))
                {
                    onchange_topicSrc[topicSrc] = payload;
                }

            }
            catch (Exception e)
            {
                status.LogException(e, "Failed to process onchange data from topic " + topicSrc + ".");
            }
        }




        /// <summary>
        /// Executes an action for each task that is assigned to this instance.
        /// If redundancy is disabled, executes for all tasks.
        /// </summary>
        protected void ForEachAssignedTask(Action<DXTask> action)
        {
            // Without redundancy every task runs. With it, only tasks the redundancy manager
            // assigns to this instance run, in config order.
            if (!IsRedundancyEnabled)
            {
                config.task.ForEach(task => action(task));
                return;
            }

            config.task.ForEach(task =>
            {
                if (redundancyManager.IsTaskAssignedToThisInstance(task.uniqueTaskId))
                    action(task);
            });
        }

        /// <summary>
        /// Asynchronous version of ForEachAssignedTask.
        /// </summary>
        protected async Task ForEachAssignedTaskAsync(Func<DXTask, Task> action)
        {
            // Tasks are awaited one at a time in config order, so a slow task delays the tasks
            // after it.
            foreach (var task in config.task)
            {
                if (!IsRedundancyEnabled || redundancyManager.IsTaskAssignedToThisInstance(task.uniqueTaskId))
                    await action(task);
            }
        }

        /// <summary>
        /// Trigger task with assigned behaviour.
        /// Sets PollingContext so device call telemetry is attributed to the correct task.
        /// </summary>
        protected void TriggerTask(DXTask task, CancellationToken token, Action behaviour)
        {
            // The callback skips work once stopping is set. It attributes the run to this task
            // through PollingContext, so SetTag calls without an explicit id and the watchdog data
            // callback use this task. The finally clears the context even when the behaviour
            // throws.
            task.triggerObj.Monitor(token, (trigger) =>
            {
                if (stopping)
                    return;

                PollingContext.CurrentTaskId = task.id;
                PollingContext.CurrentUniqueTaskId = task.uniqueTaskId;
                try
                {
                    behaviour?.Invoke();
                }
                finally
                {
                    PollingContext.CurrentTaskId = null;
                    PollingContext.CurrentUniqueTaskId = null;
                }
            });
        }

        /// <summary>
        /// Overload for synchronous action that returns status code.
        /// Sets PollingContext so device call telemetry is attributed to the correct task.
        /// </summary>
        protected void TriggerTask(DXTask task, CancellationToken token, Func<StatusCode> behaviour)
        {
            // Same as the Action overload, but the returned code is written as the task status. A
            // null behaviour yields no code, and the status is left as it was.
            task.triggerObj.Monitor(token, (trigger) =>
            {
                if (stopping)
                    return;

                PollingContext.CurrentTaskId = task.id;
                PollingContext.CurrentUniqueTaskId = task.uniqueTaskId;
                try
                {
                    var code = behaviour?.Invoke();
                    if (code.HasValue)
                        SetTaskStatusCode(task, code.Value);
                }
                finally
                {
                    PollingContext.CurrentTaskId = null;
                    PollingContext.CurrentUniqueTaskId = null;
                }
            });
        }

        /// <summary>
        /// Async overload: sets PollingContext for the duration of the awaited behaviour.
        /// </summary>
        protected void TriggerTaskAsync(DXTask task, CancellationToken token, Func<Task> behaviour)
        {
            // The context is set before the awaited behaviour starts and cleared in finally after
            // it completes or throws.
            task.triggerObj.Monitor(token, async (trigger) =>
            {
                if (stopping)
                    return;

                PollingContext.CurrentTaskId = task.id;
                PollingContext.CurrentUniqueTaskId = task.uniqueTaskId;
                try
                {
                    await behaviour();
                }
                finally
                {
                    PollingContext.CurrentTaskId = null;
                    PollingContext.CurrentUniqueTaskId = null;
                }
            });
        }

        protected void TriggerUpdate(CancellationToken token, Action behaviour)
        {
            // Without a configured update trigger nothing is monitored. In that case SetTag
            // publishes values directly instead of buffering them for ForwardTag.
            if (config.update.configured)
            {
                config.update.Monitor(token, (_) =>
                {
                    if (stopping)
                        return;

                    behaviour?.Invoke();
                    // v= forward the no-role tags as well after each update.
                    ForwardTag("");
                });
            }
        }

        /// <summary>
        /// Only stores the callback. The write loop later calls it with each task's merged writes.
        /// </summary>
        protected void WriteProcess(DXTask task, CancellationToken token, Action<Dictionary<string, object>> writeBehaviour)
        {
            task.writeBehaviour = writeBehaviour;
        }

        /// <summary>
        /// Background loop. Each pass drains every task buffer that has pending writes, keeps the
        /// newest value per tag name, and hands the result to the task's write behaviour.
        /// Cancellation makes the wait throw outside the try, which ends the loop.
        /// </summary>
        protected void WriteTasksTag(CancellationToken token)
        {
            _ = Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    // The exception handler below only covers processing, so a failed pass is
                    // logged and the loop waits for the next signal.
                    await writeTagSignal.WaitAsync(token);
                    try
                    {
                        foreach (var taskid in config.taskIdList)
                        {
                            List<TagData> tags = new List<TagData>();
                            if (writeTags.ContainsKey(taskid))
                            {
                                if (writeTags.TryGetValue(taskid, out var value))
                                {
                                    // Copy and clear happen under one lock. Entries appended
                                    // during processing stay in the buffer for the next pass.
                                    lock (bufferLock)
                                    {
                                        tags.AddRange(value);
                                        writeTags[taskid].Clear();
                                    }
                                }

                                if (tags.Any())
                                {
                                    // When several entries share a name, the newest timestamp
                                    // wins. With A=1 at t1 and A=2 at t2, the task receives A=2.
                                    Dictionary<string, object> data = tags.GroupBy(p => p.Name)
                                        .Select(g => g.OrderByDescending(p => p.Timestamp).First())
                                        .ToDictionary(x => x.Name, y => y.Value);

                                    foreach (var item in data)
                                    {
                                        status.LogDebug($"Write tag {item.Key} = {item.Value}");
                                    }

                                    // Every task with this id receives the same merged dictionary.
                                    foreach (var task in config.task.Where(x => x.id == taskid))
                                    {
                                        task.writeBehaviour?.Invoke(data);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        status.LogError($"Failed to load {DEFAULT_ADDINNAME} write tag(s).\n{e}");
                    }
                }
            });
        }

        /// <summary>
        /// Publishes each task's CSV files once per project as retained raw payloads, so
        /// subscribers that join later still receive them. The target segment is the task role, or
        /// the project when the role is blank.
        /// </summary>
        protected override void PublishCsvData()
        {
            config.task.ForEach(task =>
            {
                task.csv.ForEach(filename =>
                {
                    foreach (var project in config.projects)
                    {
                        try
                        {
                            string target = string.IsNullOrWhiteSpace(task.role) ? project : task.role;
                            tags.Set(
                                new TagData($"xda.csv://{project}.{Assembly.GetEntryAssembly().GetName().Name}.{GetUniqueId()}/{target}/{Path.GetFileName(filename)}", DateTime.Now, GetCSVString(filename, task.id)),
                                new SetOption { useRawTopic = true, rawValueAsPayload = true, retain = true });
                        }
                        catch (IOException)
                        {
                            status.LogError("Unable to read file $" + filename + ". Please ensure that no other application is locking the csv file");
                        }
                    }
                });
            });
        }

        protected void SetTag(string name, DateTime timestamp, object value, string? role = null, string? uniqueTaskId = null)
        {
            TagData data = new TagData(name, timestamp, value);
            SetTag(data, role, uniqueTaskId);
        }

        /// <summary>
        /// A null role list becomes a single call with a null role, so the value is still written
        /// once.
        /// </summary>
        protected void SetTag(TagData data, List<string> roles, string? uniqueTaskId = null)
        {
            (roles ?? new List<string> { null }).ForEach(role => SetTag(data, role, uniqueTaskId));
        }

        /// <summary>
        /// A null tag is ignored. The task id comes from the argument, or else from the current
        /// PollingContext. With an update trigger the value waits in the store for ForwardTag;
        /// otherwise it is buffered and published at once for the given role.
        /// </summary>
        protected override void SetTag(TagData? data, string? role = null, string? uniqueTaskId = null)
        {
            if (data == null)
                return;

            string? effectiveTaskId = uniqueTaskId ?? PollingContext.CurrentUniqueTaskId;
            try
            {
                if (config.update.configured)
                {
                    store.Write(data, role, effectiveTaskId);
                }
                else
                {
                    store.AddBuffer(data, role);
                    tags.Set(data, new SetOption() { role = role });
                }
            }
            catch (Exception e)
            {
                status.LogError($"Failed to set value for tag.\n{e}");
            }
        }

        protected void SetTag(List<TagData> data, List<string> roles, string? uniqueTaskId = null)
        {
            (roles ?? new List<string> { null }).ForEach(role => SetTag(data, role, uniqueTaskId));
        }

        /// <summary>
        /// List form of the single-tag path, with the same choice between buffering in the store
        /// and publishing at once.
        /// </summary>
        protected void SetTag(List<TagData> data, string? role = null, string? uniqueTaskId = null)
        {
            string? effectiveTaskId = uniqueTaskId ?? PollingContext.CurrentUniqueTaskId;
            try
            {
                if (config.update.configured)
                {
                    store.Write(data, role, effectiveTaskId);
                }
                else
                {
                    store.AddBuffer(data, role);
                    tags.Set(data, new SetOption() { role = role });
                }
            }
            catch (Exception e)
            {
                status.LogError($"Failed to set value for tag.\n{e}");
            }
        }

        protected override void SetStatusTag(TagData data)
        {
            try
            {
                // When values are buffered, the status is stored too. Triggers are told right away
                // instead of waiting for it to be forwarded.
                if (config.update.configured)
                {
                    store.Write(data);
                    NotifyStatusToTriggers(data);
                }
                else
                {
                    base.SetStatusTag(data);
                }
            }
            catch (Exception e)
            {
                status.LogError($"Failed to set status.\n{e}");
            }
        }

        protected override void NotifyStatusToTriggers(TagData data)
        {
            if (_tearingDown || stopping)
                return;
            // Sent with an empty role, so only tasks whose role is blank see status changes this
            // way.
            ProcessOnTriggerData(new List<TagData> { data }, "");
        }

        protected virtual void ForwardTag(JArray roles)
        {
            roles.ForEach(role => ForwardTag(role.ToString()));
        }

        /// <summary>
        /// Publishes everything the store holds for one role, one raw payload per topic. It then
        /// refreshes oninit subscribers when the store asks for it. With redundancy it only
        /// forwards tasks assigned to this instance.
        /// </summary>
        protected virtual void ForwardTag(string role = "")
        {
            try
            {
                if (stopping)
                    return;

                if (tags == null)
                    return; // v= publish callback may fire before config init reaches ConnectionSetup

                HashSet<string>? assigned = null;
                if (IsRedundancyEnabled)
                {
                    // An empty assignment means this instance is inactive. It returns before both
                    // the forward and the oninit refresh.
                    var list = redundancyManager.GetTasksAssignedToThisInstance();

                    if (list != null && list.Any())
                    {
                        assigned = new HashSet<string>(list);
                    }
                    else
                    {
                        // v= we are inactive; do not forward anything from here
                        return;
                    }
                }

                // v= skip data forward while no server is connected; status publishing uses its own Set path.
                // v= we just leave pending values in the store; they'll be forwarded once we reconnect.
                if (!tags.AnyConnected)
                {
                    // The warning is logged once per disconnected period. The flag is reset, and
                    // resumption is logged, when a server is connected again.
                    if (!_forwardNoConnLogged)
                    {
                        _forwardNoConnLogged = true;
                        status?.LogWarning("Data forward skipped: no server is marked connected (status publishing may still work).");
                    }
                    // v= still gets the oninit refresh below.
                }
                else
                {
                    if (_forwardNoConnLogged)
                    {
                        _forwardNoConnLogged = false;
                        status?.LogInformation("Data forward resumed: a server is marked connected.");
                    }

                HashSet<string> availableTopic = store.GetTopics();
                availableTopic.Add(ForwardTopic);
                // While the publish gate is closed, only the onchange, oninit and forward topics
                // are drained. Other topics keep their values in the store.
                List<string> randomTopicOrder = availableTopic
                    .Where(t => _publishGateOpen || t == onchange || t == oninit || t == ForwardTopic)
                    .ToList();
                // v= drain the per-topic payloads for this role and publish each one raw.
                foreach (var kv in store.ReadTopicsAndClear(role, randomTopicOrder, assigned))
                {
                    string payload = kv.Value;
                    List<TagData> batch = new List<TagData> { new TagData(kv.Key, DateTime.Now, payload) };
                    // While initializeTag is set, the first onchange payload is also sent as
                    // oninit. The flag is then cleared, so this happens once.
                    if (initializeTag && kv.Key.Equals(onchange))
                    {
                        batch.Add(new TagData(oninit, DateTime.Now, payload));
                        initializeTag = false;
                    }
                    // v= noRole/wildcard publishes raw so the plain system topic carries the raw payload.
                    if (Common.IsNoRole(role))
                        tags.Set(batch, new SetOption { rawValueAsPayload = true, useMultipubTopic = true });
                    else
                        tags.Set(batch, new SetOption { rawValueAsPayload = true, useMultipubTopic = true, role = role });
                }
                } // v= close else block for connected gate

                // Runs whether or not a server is connected, after any forwarding above.
                if (store.CheckOninitRefresh(role))
                    store.UpdateOninit(tags, role, assigned);
            }
            catch (Exception e)
            {
                status?.LogException(e, "Error in forwarding tag");
            }
        }

        /// <summary>
        /// A null default gives every tag a null value stamped now. A non-blank default gives each
        /// tag its own default stamped at the Unix epoch. A blank default produces no defaults at
        /// all, which also keeps per-tag values out of the invalid payload.
        /// </summary>
        protected virtual List<TagData> GetTaskDefaults(DXTask task)
        {
            List<TagData> defaults = new List<TagData>();
            if (task.@default == null)
            {
                foreach (var t in task.tagList)
                    defaults.Add(new TagData(t.name, DateTime.Now, null));
            }
            else if (!string.IsNullOrWhiteSpace(task.@default))
            {
                foreach (var t in task.tagList)
                    defaults.Add(new TagData(t.name, DateTime.UnixEpoch, t.@default));
            }
            return defaults;
        }

        protected virtual void WriteShutdownDefaults()
        {
            // Defaults are written under the task role through the store's existing-role path,
            // ready for the per-role forward in EndWork.
            config.task.ForEach(x => store.WriteWithExistingRole(GetTaskDefaults(x), x.role));
        }

        /// <summary>
        /// Marks the task offline, with status 0 and false, and writes its defaults. It then reads
        /// back just those names for the task role and publishes them on onchange at once, without
        /// waiting for ForwardTag.
        /// </summary>
        protected virtual void SetDeviceOffline(DXTask task)
        {
            SetTaskStatusCode(task, 0);
            SetTaskStatus(task, false);
            List<TagData> defaults = GetTaskDefaults(task);
            if (defaults.Any())
            {
                store.Write(defaults, task.role);
                // The read query maps each default name to null, for example
                // {"T1":null,"T2":null}. Duplicate names collapse to one key.
                string payload = JsonConvert.SerializeObject(defaults
                    .Where(t => t != null && !string.IsNullOrWhiteSpace(t.Name))
                    .GroupBy(t => t.Name)
                    .ToDictionary(g => g.Key, g => (object?)null));
                string rawValues = store.Read(payload, task.role, "", true);
                if (!string.IsNullOrWhiteSpace(rawValues) && tags != null)
                {
                    TagData onchangeTag = new TagData("onchange", DateTime.Now, rawValues);
                    if (Common.IsNoRole(task.role))
                        tags.Set(onchangeTag, new SetOption() { rawValueAsPayload = true, useMultipubTopic = true });
                    else
                        tags.Set(onchangeTag, new SetOption() { rawValueAsPayload = true, useMultipubTopic = true, role = task.role });
                }
            }
        }

        /// <summary>Override to opt out of watchdog connection tracking for request/response drivers.</summary>
        protected virtual bool TrackConnectionState => true;

        /// <summary>
        /// Besides the base status update, the state is reported to the watchdog unless the driver
        /// opts out through TrackConnectionState.
        /// </summary>
        public override void SetTaskStatus(DXTask task, bool state)
        {
            base.SetTaskStatus(task, state);
            if (TrackConnectionState)
                watchdog?.NotifyConnectionState(task.id, state);
        }
    }
}
