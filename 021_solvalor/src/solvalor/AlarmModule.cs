/*
 * Evaluates configured alarm expressions against monitored tag values for each task and publishes
 * the results as alarm records on "onalm", state codes on "onchange", audit records on "onaudit"
 * and per-role "onalm/init" snapshots. Inbound data enters through ProcessChange and GetTagVal,
 * which update each task's value monitors; StartTask wires those monitors to SetAlarmChecker,
 * which raises and clears alarms. Received onalm states are merged into the same state bitmask,
 * and onalm/load messages are replayed by a single background worker. Each alarm's bitmask gathers
 * bits 1, 2 and 4; at 7 the alarm is closed and reset to 0. ForwardTag drains the buffering stores
 * role by role and, under redundancy, only for this instance's tasks. Audit-mode tasks persist
 * their alarmActive map to a per-task file every minute and at stop, and reload it at start.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using static System.HashCode;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using System.IO;
using Newtonsoft.Json;
using static TORDEVAN.Common;
using System.Threading.Tasks;
using System.Threading;
using static TORDEVAN.JsonFile;
using TORDEVAN;

namespace solvalor
{
    /// <summary>
    /// Alarm collector built on DXDriver; it overrides the driver's start, forward, change and stop
    /// hooks and keeps its own buffers for the extra topics it publishes.
    /// </summary>
    public class AlarmModule : DXDriver<AlarmConfig, AlarmConfigTask, AlarmConfigJson, AlarmConfigTaskJson>
    {
        /// <summary>
        /// Buffers onchange state-code tags, which ForwardTag publishes as a batch under "onchange"
        /// when update buffering is configured.
        /// </summary>
        private Store storeOnchange;
        /// <summary>
        /// Buffers audit records, published by ForwardTag under "onaudit".
        /// </summary>
        private Store storeOnAudit;

        // alarmName -> role -> stack of init data entries (get/pop latest data)
        private ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentStack<List<object>>>> storeOnInit;
        // alarmName -> set of taskIds that wrote init data for it
        private ConcurrentDictionary<string, HashSet<string>> storeOnInitTaskIds;

        /// <summary>
        /// Per alarm and role, the HashCode.Combine(timestamp, value) results already stored, so
        /// SetInitTag skips a pair it has already pushed for that alarm and role.
        /// </summary>
        private ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentQueue<long>>> checkInitUnique; // for onInit duplicate checking
        /// <summary>
        /// Worker flag changed only through Interlocked: 1 while a ProcessLoadQueue worker runs, 0
        /// when none does.
        /// </summary>
        private int loadProcessing;
        private readonly object alarmLock = new object();
        /// <summary>
        /// Keys are effective role names, with "NoRole" for the empty role; ForwardTag rebuilds and
        /// publishes onalm/init for a role only when its key is present, and removes the key when
        /// it does.
        /// </summary>
        private ConcurrentDictionary<string, bool> initChangeRoles = new ConcurrentDictionary<string, bool>(); // track which roles need init data publish
        // Single background worker for onalm/load processing
        private ConcurrentQueue<(TagData, AlarmConfigTask, string)> loadQueue = new ConcurrentQueue<(TagData, AlarmConfigTask, string)>();

        // Per-file write locks for audit state files
        private static readonly ConcurrentDictionary<string, object> _fileWriteLocks =
            new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        // Role names already warned about (bad naming) – warn once per role
        private readonly ConcurrentDictionary<string, byte> _warnedBadRole = new ConcurrentDictionary<string, byte>();

        // Alarm instances already warned about an undecodable onalm timestamp – warn once per alarm
        private readonly ConcurrentDictionary<string, byte> _warnedBadTimestamp = new ConcurrentDictionary<string, byte>();

        protected override bool TrackConnectionState => false;

        protected override ModuleType DEFAULT_MODULETYPE => ModuleType.Collector;

        protected override string DEFAULT_ADDINNAME => "Historian Alarm";

        /// <summary>
        /// Topic patterns for this module's subscriptions: onalm at two depths plus the onalm/load
        /// path.
        /// </summary>
        protected override HashSet<string> CUSTOMIZE_TOPICS => new HashSet<string>()
        {
            "xda.json://+/+/onalm",
            "xda.json://+/+/onalm/load",
            "xda.json://+/+/+/onalm"
        };
        /// <summary>
        /// Header row for the default alarm CSV; its columns include the three operands, the two
        /// conditions, the deadband settings and the role.
        /// </summary>
        protected override string CSV_DEFAULT_CONTENT => "disable,name,msg,v1,cond1,v2,cond2,v3,deadbandVal,deadbandType,role,description\n";

        /// <summary>
        /// Wires the base driver and then sets ForwardTopic, which InitializeStartingObject later
        /// uses as the default topic of the main store.
        /// </summary>
        public AlarmModule(CommandLineOption _cmdline, ILogger<AlarmModule> _logger, IHostApplicationLifetime _appLifetime) :
            base(_cmdline, _logger, _appLifetime)
        {
            // Must be set before InitializeStartingObject runs, because that method copies it into
            // the main store.
            this.ForwardTopic = "onalm";
        }


        /// <summary>
        /// Replaces the main store and creates the module's own buffers;
        /// base.InitializeStartingObject runs first so these assignments are not overwritten.
        /// </summary>
        protected override void InitializeStartingObject()
        {
            base.InitializeStartingObject();
            this.store = new Store(true, true, false);
            this.store.SetDefaultTopic(this.ForwardTopic);
            // The main store's own oninit publishing is turned off; ForwardTag builds and
            // publishes alarm init data from storeOnInit on "onalm/init" instead.
            this.store.oninit_publish = false;
            this.storeOnchange = new Store(false, true, false);
            this.storeOnAudit = new Store(true, true, false);
            this.storeOnAudit.SetDefaultTopic("onaudit");
            this.storeOnInit = new ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentStack<List<object>>>>();
            this.storeOnInitTaskIds = new ConcurrentDictionary<string, HashSet<string>>();
            this.checkInitUnique = new ConcurrentDictionary<string, ConcurrentDictionary<string, ConcurrentQueue<long>>>();
            this.initChangeRoles = new ConcurrentDictionary<string, bool>();
            // Registers the empty (no-role) name in roleList from the start, as ProcessChange does
            // for each role it accepts later.
            this.roleList.Add("");
        }
        protected override void WriteShutdownDefaults() { }

        /// <summary>
        /// Restores audit state, attaches an alarm check to every monitored tag that an alarm uses,
        /// and starts the periodic audit-state save. Returns true in every case.
        /// </summary>
        protected override bool StartTask(AlarmConfigTask task, CancellationToken token)
        {
            // Runs before the handlers are attached, so the first evaluation already sees the
            // saved alarmActive flags.
            if (task.AuditMode)
                LoadAuditInit(task);

            foreach (var item in task.ValueRecord)
            {
                // An alarm that reads several tags gets one handler on each of those monitors, so
                // a change to any operand re-evaluates it.
                foreach (var expression in task.alarmProcesses.Where(x => x.taglist.Contains(item.Key)))
                {
                    // Seeds each alarm with state 2 and active false, which SetOnchangeTag turns
                    // into onchange value 1, timestamped twelve months after the Unix epoch. With
                    // update buffering configured the seed is wiped by storeOnchange.Clear()
                    // below; otherwise it is sent straight through tags.Set.
                    this.SetOnchangeTag(expression.id, DateTime.UnixEpoch.AddMonths(12), 2, task.role, false, taskId: task.uniqueTaskId);
                    // The handler uses this copy, i.e. the id read at registration, rather than
                    // reading task.uniqueTaskId when it fires.
                    var capturedTaskId = task.uniqueTaskId;
                    // The lambda body is evaluated when the event fires, so it passes the
                    // monitor's Timestamp at that moment. The Task returned by SetAlarmChecker is
                    // not awaited, so the handler returns as soon as the checker reaches its first
                    // await.
                    item.Value.OnValueChange += () => 
                        this.SetAlarmChecker(expression, task.ValueRecord, task.alarmState, task.alarmActive, task.alarmReceive, item.Value.Timestamp, task.AuditMode, task.role, taskId: capturedTaskId);
                }
            }

            // remove onchange data after init (only for onchange activation event)
            this.storeOnchange.Clear();
            // monitor for save process if set
            task.triggerObj.Register(60000, 10);
            // Runs WriteAuditInit each time the registered trigger fires; for tasks that are not
            // in audit mode that call does nothing.
            task.triggerObj.Monitor(token, trigger => this.WriteAuditInit(task));

            return true;
        }

        /// <summary>
        /// Builds the per-task audit state file name from config meta.id when one is set, otherwise
        /// from the config file name without its extension; e.g. config "plant.json" with task
        /// index 2 gives "plant[2].ini". Callers place it in the config file's directory.
        /// </summary>
        private string GetAuditInitFileName(AlarmConfigTask task)
        {
            if (this.config.meta != null && !string.IsNullOrWhiteSpace(this.config.meta.id))
                return $"{this.config.meta.id}[{task.index}].ini";
            return $"{Path.GetFileNameWithoutExtension(this.cmdline.config)}[{task.index}].ini";
        }

        /// <summary>
        /// Reads the saved active flags back into task.alarmActive. Only alarms already present in
        /// alarmActive are updated, keys found only in the file are ignored, and a missing file
        /// leaves every flag unchanged.
        /// </summary>
        private void LoadAuditInit(AlarmConfigTask task)
        {
            string fileDir = Path.GetDirectoryName(this.cmdline.config);
            string filePath = Path.Combine(fileDir, this.GetAuditInitFileName(task));
            if (File.Exists(filePath))
            {
                // Despite the .ini extension, the file holds the JSON dictionary of alarm name to
                // bool that WriteAuditInit writes.
                Dictionary<string, bool> alarmInitStates = DeserializeObjectFromFile<Dictionary<string, bool>>(filePath);
                this.status.LogDebug("Succesfully load init state for audit for file " + GetAuditInitFileName(task));
                foreach (var key in task.alarmActive.Keys)
                {
                    if (alarmInitStates.ContainsKey(key))
                        task.alarmActive[key] = alarmInitStates[key];
                }
            }
        }

        /// <summary>
        /// Builds an alarm record as [value, operand, operand, third operand, elapsed ms]. For each
        /// operand, the live monitor value is used when the expression names a tag found in
        /// valueRef, otherwise the configured constant. With ORCondition set, Exp1's second operand
        /// comes before its first. Example (AND): value 1, tag1 "T1" = 50, tag2 null with val2 80,
        /// Exp2 val2 90, source 250 ms before currentTime gives [1, 50, 80, 90, 250].
        /// </summary>
        private List<object> GetAlarmPayload(AlarmProcess alarm, ConcurrentDictionary<string, ValueMonitor> valueRef, object value, 
            long sourcetime, DateTime currentTime)
        {
            List<object> payload = new List<object>() { value };
            string tag1 = alarm.Exp1.tag1;
            string tag2 = alarm.Exp1.tag2;
            string tag3 = alarm.Exp2.tag2;
            if (alarm.ORCondition)
            {
                if (tag2 != null && valueRef.ContainsKey(tag2))
                    payload.Add(valueRef[tag2].Value);
                else
                    payload.Add(alarm.Exp1.val2);

                if (tag1 != null && valueRef.ContainsKey(tag1))
                    payload.Add(valueRef[tag1].Value);
                else
                    payload.Add(alarm.Exp1.val1);

                if (tag3 != null && valueRef.ContainsKey(tag3))
                    payload.Add(valueRef[tag3].Value);
                else
                    payload.Add(alarm.Exp2.val2);
            }
            else
            {
                if (tag1 != null && valueRef.ContainsKey(tag1))
                    payload.Add(valueRef[tag1].Value);
                else
                    payload.Add(alarm.Exp1.val1);

                if (tag2 != null && valueRef.ContainsKey(tag2))
                    payload.Add(valueRef[tag2].Value);
                else
                    payload.Add(alarm.Exp1.val2);

                if (tag3 != null && valueRef.ContainsKey(tag3))
                    payload.Add(valueRef[tag3].Value);
                else
                    payload.Add(alarm.Exp2.val2);
            }
            // use epoch for time measurement
            long timestamp = Convert.ToInt64((currentTime.ToUniversalTime()).Subtract(DateTime.UnixEpoch).TotalMilliseconds);
            // Elapsed time is the current epoch ms minus the source epoch ms. The closing calls
            // pass sourcetime 0 and currentTime DateTime.UnixEpoch, giving 0 - 0 = 0.
            payload.Add(timestamp - sourcetime);
            return payload;
        }

        /// <summary>
        /// Raises or clears one alarm after a monitored value changes. Outside audit mode, bit 1 is
        /// set on activation and bit 2 on deactivation; bit 4 arrives only through received onalm
        /// or onalm/load states. When the mask reaches 7 the alarm is closed: state is reset to 0,
        /// a value-7 record is sent and its init data is cleared. Precondition: alarmState,
        /// alarmActive and alarmReceive must already hold alarm.id, since their indexers are read
        /// directly.
        /// </summary>
        private async Task SetAlarmChecker(AlarmProcess alarm, ConcurrentDictionary<string, ValueMonitor> valueRef,
            ConcurrentDictionary<string, int> alarmState, ConcurrentDictionary<string, bool> alarmActive,
            ConcurrentDictionary<string, bool> alarmReceive, DateTime time, bool AuditMode,
            string role, string taskId = null)
        {
            // Local wall-clock time; it feeds the onchange timestamps and the elapsed-time column
            // of the payload.
            DateTime currentTime = DateTime.Now;
            var timestampUTC = time.ToUniversalTime();
            var span = timestampUTC.Subtract(DateTime.UnixEpoch);
            var epochTime = Convert.ToInt64(span.TotalMilliseconds);

            // A change timestamp equal to the Unix epoch, giving 0 ms, is treated as missing and
            // replaced by the current time.
            if (epochTime == 0)
            {
                epochTime = ParseAPI.ToEpochMilliseconds(currentTime);
                time = currentTime;
            }
            // get alarm state
            if (alarm.CheckOnchangeVal)
            {
                // Any value change runs a full cycle. In audit mode it is written at once: audit
                // value 1 one millisecond before value 7, and onchange state 5 (code 2) just
                // before state 1 (code 4). The one-millisecond offsets keep the pairs in order by
                // timestamp.
                if (AuditMode)
                {
                    this.status.LogDebug("Audit " + alarm.id + " set active");
                    this.SetAuditTag(alarm.id, time.AddMilliseconds(-1), this.GetAlarmPayload(alarm, valueRef, 1, epochTime, currentTime), role, taskId);
                    this.SetAuditTag(alarm.id, time, this.GetAlarmPayload(alarm, valueRef, 7, epochTime, currentTime), role, taskId);
                    this.SetOnchangeTag(alarm.id, currentTime.AddMilliseconds(-1), 5, role, true, taskId);
                    this.SetOnchangeTag(alarm.id, currentTime, 1, role, true, taskId);
                }
                else
                {
                    // The non-audit cycle raises the alarm now and clears it after a wait.
                    alarmState[alarm.id] |= 1;
                    alarmActive[alarm.id] = true;
                    this.status.LogDebug("Alarm " + alarm.id + " set active");
                    var tagPayload = this.GetAlarmPayload(alarm, valueRef, 1, epochTime, currentTime);
                    this.SetTag(alarm.id, time, tagPayload, role, taskId);
                    this.SetInitTag(alarm.id, time, tagPayload, role, taskId);
                    this.SetOnchangeTag(alarm.id, currentTime, alarmState[alarm.id], role, true, taskId);

                    // With a time deadband, dbVal is read as a whole number of seconds to hold the
                    // alarm active; any other case, or an unparseable dbVal, waits one second.
                    if (alarm.dbType.Equals(DeadbandType.Time) && int.TryParse(alarm.dbVal, out var delay))
                    {
                        // The handler has already returned to its caller at this point, so further
                        // value changes can run this method for the same alarm before the inactive
                        // step.
                        await Task.Delay(TimeSpan.FromSeconds(delay));
                        epochTime += delay;
                    }
                    else
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(1000));
                        epochTime += 1000;
                    }

                    // The inactive record still uses the original change time and the currentTime
                    // captured before the wait.
                    alarmState[alarm.id] |= 2;
                    alarmActive[alarm.id] = false;
                    this.status.LogDebug("Alarm " + alarm.id + " set inactive");
                    tagPayload = this.GetAlarmPayload(alarm, valueRef, 2, epochTime, currentTime);
                    this.SetTag(alarm.id, time, tagPayload, role, taskId);
                    this.SetInitTag(alarm.id, time, tagPayload, role, taskId);
                    this.SetOnchangeTag(alarm.id, currentTime, alarmState[alarm.id], role, false, taskId);

                    // Reaches 7 only if bit 4 was merged in from received data; otherwise the mask
                    // stays at 3 and the alarm stays open.
                    if (alarmState[alarm.id] == 7)
                    {
                        alarmState[alarm.id] = 0;
                        // The closing record is stamped DateTime.Now, and its elapsed column is 0
                        // (see GetAlarmPayload).
                        this.SetTag(alarm.id, DateTime.Now, this.GetAlarmPayload(alarm, valueRef, 7, 0, DateTime.UnixEpoch), role, taskId);
                        this.ClearInitDataAlarm(alarm.id);
                        this.status.LogDebug("Alarm " + alarm.id + " set closed");
                    }
                }
            }
            else
            {
                // Condition-driven alarms: with ORCondition either expression may trip the alarm,
                // otherwise both must.
                if (alarm.ORCondition
                    ? (alarm.Exp1.GetResult(valueRef) || alarm.Exp2.GetResult(valueRef))
                    : (alarm.Exp1.GetResult(valueRef) && alarm.Exp2.GetResult(valueRef)))
                {
                    // Records are emitted only on the inactive-to-active edge; while the condition
                    // stays true, later changes only keep alarmActive set.
                    if (!alarmActive[alarm.id])
                    {
                        if (AuditMode)
                        {
                            // checkDuplicate holds the change times already audited, so a repeated
                            // change with the same timestamp writes no second audit cycle.
                            if (!alarm.checkDuplicate.Contains(time))
                            {
                                this.status.LogDebug("Audit " + alarm.id + " set active");
                                this.SetAuditTag(alarm.id, time.AddMilliseconds(-1), this.GetAlarmPayload(alarm, valueRef, 1, epochTime, currentTime), role, taskId);
                                this.SetAuditTag(alarm.id, time, this.GetAlarmPayload(alarm, valueRef, 7, epochTime, currentTime), role, taskId);
                                this.SetOnchangeTag(alarm.id, currentTime.AddMilliseconds(-1), 5, role, true, taskId);
                                this.SetOnchangeTag(alarm.id, currentTime, 1, role, true, taskId);
                                alarm.checkDuplicate.Add(time);
                            }
                        }
                        else
                        {
                            alarmState[alarm.id] |= 1;
                            var tagPayload = this.GetAlarmPayload(alarm, valueRef, 1, epochTime, currentTime);
                            this.SetTag(alarm.id, time, tagPayload, role, taskId);
                            this.SetInitTag(alarm.id, time, tagPayload, role, taskId);
                            this.SetOnchangeTag(alarm.id, currentTime, alarmState[alarm.id], role, true, taskId);
                            this.status.LogDebug("Alarm " + alarm.id + " set active");
                        }

                        // Updated on each activation edge, in both audit and normal mode.
                        alarm.lastOcurrence = time;
                    }

                    alarmActive[alarm.id] = true;
                }
                else if (alarm.dbType == DeadbandType.None || alarm.DeadBandCheck(valueRef))
                {
                    if (alarmActive[alarm.id])
                    {
                        // Audit mode writes no inactive record here, because the whole audit cycle
                        // was already written at activation.
                        if (!AuditMode)
                        {
                            alarmState[alarm.id] |= 2;
                            var tagPayload = this.GetAlarmPayload(alarm, valueRef, 2, epochTime, currentTime);
                            this.SetTag(alarm.id, time, tagPayload, role, taskId);
                            this.SetInitTag(alarm.id, time, tagPayload, role, taskId);
                            this.SetOnchangeTag(alarm.id, currentTime, alarmState[alarm.id], role, false, taskId);
                            this.status.LogDebug("Alarm " + alarm.id + " set inactive");
                        }

                        // Closing is checked in both modes, so an audit-mode alarm whose mask
                        // already holds 7 is also closed here.
                        if (alarmState[alarm.id] == 7)
                        {
                            alarmState[alarm.id] = 0;
                            this.SetTag(alarm.id, DateTime.Now, this.GetAlarmPayload(alarm, valueRef, 7, 0, DateTime.UnixEpoch), role, taskId);
                            this.ClearInitDataAlarm(alarm.id);
                            this.status.LogDebug("Alarm " + alarm.id + " set closed");
                        }
                    }

                    alarmActive[alarm.id] = false;
                }
            }

            // Marks that live data has been evaluated for this alarm; from then on
            // ProcessOnalmLoad no longer lets replayed states change alarmActive.
            alarmReceive[alarm.id] = true;   
        }

        /// <summary>
        /// Publishes everything buffered for one role: the base store, then onchange, onaudit and,
        /// when flagged, the onalm/init snapshot. With redundancy enabled, only data from tasks
        /// assigned to this instance is read and cleared; an instance with no assigned tasks
        /// returns before forwarding anything, including the base store.
        /// </summary>
        protected override void ForwardTag(string role = "")
        {
            // Get tasks assigned to this instance if redundancy is enabled
            HashSet<string> assignedTaskIds = null;
            if (this.IsRedundancyEnabled)
            {
                var taskIds = this.redundancyManager.GetTasksAssignedToThisInstance();
                if (taskIds != null && taskIds.Any())
                    assignedTaskIds = new HashSet<string>(taskIds);
                else
                    return; // This instance has no assigned tasks, skip forwarding
            }

            // write regular tag
            base.ForwardTag(role);
            // write onchange tag
            string onchangeTopic = "onchange";
            // Read yields the batch as one string; blank means nothing is pending for this role.
            var onchangeValues = this.storeOnchange.Read(role: role, topic: onchangeTopic, assignedTaskIds: assignedTaskIds);
            if (!string.IsNullOrWhiteSpace(onchangeValues))
            {
                var onchangeTags = new List<TagData>() { new TagData(onchangeTopic, DateTime.Now, onchangeValues) };
                // The no-role case omits the role option, so the batch goes out on the unscoped
                // topic.
                if (Common.IsNoRole(role))
                    this.tags.Set(onchangeTags, new SetOption() { rawValueAsPayload = true, useMultipubTopic = true });
                else
                    this.tags.Set(onchangeTags, new SetOption() { rawValueAsPayload = true, useMultipubTopic = true, role = role });
            }
            // Republishes the onchange store's oninit snapshot when the store reports that a
            // refresh is due for this role.
            if (this.storeOnchange.CheckOninitRefresh(role))
                this.storeOnchange.UpdateOninit(this.tags, role, assignedTaskIds: assignedTaskIds);
            // Buffers are emptied only while connected, so values read during a disconnection are
            // still pending afterwards.
            if (this.tags.AnyConnected) // only invoke if already connected
            {
                if (assignedTaskIds != null)
                    this.storeOnchange.ClearTagsByTaskIds(role, assignedTaskIds);
                else
                    this.storeOnchange.ClearTags(role);
            }

            // write onaudit tag
            string auditTopic = "onaudit";
            // Same read, publish and clear sequence as onchange, applied to the audit buffer.
            var auditValues = this.storeOnAudit.Read(role: role, topic: auditTopic, assignedTaskIds: assignedTaskIds);
            if (!string.IsNullOrWhiteSpace(auditValues))
            {
                var auditTags = new List<TagData>() { new TagData(auditTopic, DateTime.Now, auditValues) };
                if (Common.IsNoRole(role))
                    this.tags.Set(auditTags, new SetOption() { rawValueAsPayload = true, useMultipubTopic = true });
                else
                    this.tags.Set(auditTags, new SetOption() { rawValueAsPayload = true, useMultipubTopic = true, role = role });
            }
            // As above, audit entries are kept until a connection exists.
            if (this.tags.AnyConnected) // only invoke if already connected
            {
                if (assignedTaskIds != null)
                    this.storeOnAudit.ClearTagsByTaskIds(role, assignedTaskIds);
                else
                    this.storeOnAudit.ClearTags(role);
            }

            // write init data tag (per-role tracking: clear this role's data after publish)
            string effectiveRole = Common.IsNoRole(role) ? "NoRole" : role;
            // TryRemove both tests and consumes the role's flag, so each batch of SetInitTag or
            // clear calls leads to one snapshot publish for that role.
            if (this.initChangeRoles.TryRemove(effectiveRole, out _))
            {
                ConcurrentDictionary<string, ConcurrentStack<List<object>>> destinationValues = new ConcurrentDictionary<string, ConcurrentStack<List<object>>>();
                // Collects this role's stack for every alarm. The stacks themselves are added, not
                // copies.
                foreach (var store in storeOnInit)
                {
                    // Under redundancy, an alarm is skipped only when it has recorded task ids and
                    // none of them is assigned here; alarms with no recorded task id are always
                    // included.
                    if (store.Value.ContainsKey(effectiveRole))
                    {
                        // filter by assigned task ids if redundancy enabled
                        if (assignedTaskIds != null && 
                            this.storeOnInitTaskIds.ContainsKey(store.Key) &&
                            this.storeOnInitTaskIds[store.Key].Any() &&
                            !this.storeOnInitTaskIds[store.Key].Any(t => assignedTaskIds.Contains(t)))
                        {
                            continue;
                        }
                        destinationValues.TryAdd(store.Key, store.Value[effectiveRole]);
                    }
                }
                // At least one alarm has entries. ConcurrentStack enumerates newest first, so the
                // JSON has the form {"alarm":[[epochMs,value],...]} with the latest entry first.
                if (destinationValues.Any(x => x.Value.Any()))
                {
                    var destinationValuesJson = SerializeObject(destinationValues, Newtonsoft.Json.Formatting.None);
                    if (!string.IsNullOrWhiteSpace(destinationValuesJson))
                    {
                        var initTags = new List<TagData>() { new TagData($"onalm/init", DateTime.Now, destinationValuesJson) };
                        if (Common.IsNoRole(role))
                            this.tags.Set(initTags, new SetOption() { rawValueAsPayload = true, useMultipubTopic = true });
                        else
                            this.tags.Set(initTags, new SetOption() { rawValueAsPayload = true, useMultipubTopic = true, role = role });
                        // Returns straight after a non-empty publish, so the stacks remain and are
                        // resent on the next flagged forward.
                        return;
                    }
                }
                else if (destinationValues.Any())
                {
                    // Empty-only snapshot: publish an empty onalm/init so consumers clear stale data
                    var initTags = new List<TagData>() { new TagData($"onalm/init", DateTime.Now, "") };
                    // Every collected stack is empty, as after ClearInitDataAlarm, so an empty
                    // onalm/init is sent and the empty entries are then dropped.
                    if (Common.IsNoRole(role))
                        this.tags.Set(initTags, new SetOption() { rawValueAsPayload = true, useMultipubTopic = true });
                    else
                        this.tags.Set(initTags, new SetOption() { rawValueAsPayload = true, useMultipubTopic = true, role = role });

                    // CLEAR STALE DATA: Remove alarms from storeOnInit if their stack is now empty
                    foreach (var store in destinationValues.Where(x => !x.Value.Any()))
                    {
                        // Removes the role's empty stack, and drops the alarm from all three init
                        // dictionaries once no role is left, so it is not collected again.
                        if (this.storeOnInit.ContainsKey(store.Key))
                        {
                            this.storeOnInit[store.Key].TryRemove(effectiveRole, out _);
                            // If no roles remain for this alarm, remove it from the main dictionary
                            if (!this.storeOnInit[store.Key].Any())
                            {
                                this.storeOnInit.TryRemove(store.Key, out _);
                                this.storeOnInitTaskIds.TryRemove(store.Key, out _);
                                this.checkInitUnique.TryRemove(store.Key, out _);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Converts the timestamp to epoch ms in UTC before storing; e.g. a UTC time one second
        /// after the epoch is stored as 1000.
        /// </summary>
        protected void SetInitTag(string name, DateTime timestamp, object value, string role = null, string taskId = null)
        {
            var epoch = (long)timestamp.ToUniversalTime().Subtract(DateTime.UnixEpoch).TotalMilliseconds;
            this.SetInitTag(name, epoch, value, role, taskId);
        }
        /// <summary>
        /// Pushes one [epochMs, value] entry onto the alarm's stack for the role and flags that
        /// role for ForwardTag. Missing per-alarm and per-role entries are created first, so
        /// storeOnInit, storeOnInitTaskIds and checkInitUnique hold the same alarm keys.
        /// </summary>
        protected void SetInitTag(string name, long timestamp, object value, string role = null, string taskId = null)
        {
            string origRole = Common.IsNoRole(role) ? "NoRole" : role;

            if (!this.storeOnInit.ContainsKey(name))
            {
                this.storeOnInit.TryAdd(name, new ConcurrentDictionary<string, ConcurrentStack<List<object>>>());
                this.storeOnInitTaskIds.TryAdd(name, new HashSet<string>());
                this.checkInitUnique.TryAdd(name, new ConcurrentDictionary<string, ConcurrentQueue<long>>());
            }

            if (!this.storeOnInit[name].ContainsKey(origRole))
            {
                this.storeOnInit[name].TryAdd(origRole, new ConcurrentStack<List<object>>());
                this.checkInitUnique[name].TryAdd(origRole, new ConcurrentQueue<long>());
            }

            // Remembers which task wrote data for this alarm; ForwardTag and
            // ClearInitDataByTaskIds filter on these ids.
            if (!string.IsNullOrWhiteSpace(taskId))
                this.storeOnInitTaskIds[name].Add(taskId);

            // Duplicate check on the combined hash. A List<object> payload hashes by instance, so
            // a new list with the same contents is stored again; a repeated pair is not pushed and
            // does not flag the role.
            if (!this.checkInitUnique[name][origRole].Contains(HashCode.Combine(timestamp, value)))
            {
                this.checkInitUnique[name][origRole].Enqueue(HashCode.Combine(timestamp, value));
                this.storeOnInit[name][origRole].Push(new List<object>() { timestamp, value });
                // Flags the role so the next ForwardTag for it publishes a fresh snapshot.
                this.initChangeRoles.TryAdd(origRole, true);
            }
        }
        /// <summary>
        /// Empties the alarm's stacks and duplicate checks for every role but keeps the keys. The
        /// next ForwardTag for each flagged role then sees empty stacks, publishes an empty
        /// onalm/init and removes the keys.
        /// </summary>
        protected void ClearInitDataAlarm(string name)
        {
            if (this.storeOnInit.ContainsKey(name))
            {
                foreach (var item in this.storeOnInit[name])
                {
                    this.initChangeRoles.TryAdd(item.Key, true);
                    item.Value.Clear();
                }
            }
            if (this.storeOnInitTaskIds.ContainsKey(name))
                this.storeOnInitTaskIds[name].Clear();
            if (this.checkInitUnique.ContainsKey(name))
            {
                foreach (var item in this.checkInitUnique[name])
                    item.Value.Clear();
            }
        }

        /// <summary>
        /// Clear init data for alarms that have any of the specified taskIds, for all roles.
        /// Pass null to clear all init data (single-instance mode).
        /// </summary>
        protected void ClearInitDataByTaskIds(HashSet<string> taskIds)
        {
            // Every role that had data is flagged before the dictionaries are cleared, so each one
            // gets a republished snapshot.
            if (taskIds == null)
            {
                // null means clear all - use the simple method
                foreach (var kvp in storeOnInit)
                {
                    foreach (var roleKey in kvp.Value.Keys)
                        this.initChangeRoles.TryAdd(roleKey, true);
                }
                storeOnInit.Clear();
                storeOnInitTaskIds.Clear();
                checkInitUnique.Clear();
                return;
            }

            // Selects the alarms written by any of the given tasks, plus every alarm with no
            // recorded task id.
            var keysToProcess = storeOnInit.Keys.Where(name =>
            {
                if (storeOnInitTaskIds.ContainsKey(name) && storeOnInitTaskIds[name].Any())
                    return storeOnInitTaskIds[name].Any(t => taskIds.Contains(t));
                return true;
            }).ToList();

            // Stacks are emptied rather than removed, so ForwardTag's empty-snapshot path does the
            // final removal, as with ClearInitDataAlarm.
            foreach (var name in keysToProcess)
            {
                if (storeOnInit.ContainsKey(name))
                {
                    foreach (var item in storeOnInit[name])
                    {
                        this.initChangeRoles.TryAdd(item.Key, true);
                        item.Value.Clear();
                    }
                }
                
                if (storeOnInitTaskIds.ContainsKey(name))
                    storeOnInitTaskIds[name].Clear();

                if (checkInitUnique.ContainsKey(name))
                {
                    foreach (var item in checkInitUnique[name])
                        item.Value.Clear();
                }
            }
        }

        /// <summary>
        /// Sends an audit record, buffered in storeOnAudit when update buffering is configured,
        /// otherwise set directly with the given role. Failures are logged and not rethrown.
        /// </summary>
        protected void SetAuditTag(string name, DateTime timestamp, object value, string role = null, string taskId = null)
        {
            TagData tag = new TagData(name, timestamp, value);
            if (tag == null)
                return;
            try
            {
                if (this.config.update.configured)
                    this.storeOnAudit.Write(tag, role: role, taskId: taskId);
                else
                    this.tags.Set(tag, new SetOption() { role = role });
            }
            catch (Exception ex)
            {
                this.status.LogError("Failed to set value for tag", ex);
            }
        }
        /// <summary>
        /// With buffering the record is kept under its role and task id; without it, it is sent at
        /// once and the no-role case passes a null role.
        /// </summary>
        private void SetOnchangeTag(TagData data, string role, string taskId = null)
        {
            if (this.config.update.configured)
                this.storeOnchange.Write(data, role: role, taskId: taskId);
            else
                this.tags.Set(data, new SetOption() { role = Common.IsNoRole(role) ? null : role });
        }
        /// <summary>
        /// Maps an alarm state mask to the onchange code: 1 gives 4, 2 gives 1, 5 gives 2, 6 gives
        /// 0; 3 gives 4 if active else 1, and 7 gives 2 if active else 0. Any other mask, such as 0
        /// or 4, writes nothing. Example: mask 3 with active false writes 1.
        /// </summary>
        private void SetOnchangeTag(string name, DateTime time, int alarmState, string role, bool active = true, string taskId = null)
        {
            // UTC times are converted to local time; local and unspecified times are kept as
            // given.
            if (time.Kind == DateTimeKind.Utc)
                time = time.ToLocalTime();

            TagData onchangeTag = null;
            switch (alarmState)
            {
                case 1:
                    onchangeTag = new TagData(name, time, 4);
                    break;
                case 2:
                    onchangeTag = new TagData(name, time, 1);
                    break;
                case 3:
                    onchangeTag = new TagData(name, time, active ? 4 : 1);
                    break;
                case 5:
                    onchangeTag = new TagData(name, time, 2);
                    break;
                case 6:
                    onchangeTag = new TagData(name, time, 0);
                    break;
                case 7:
                    onchangeTag = new TagData(name, time, active ? 2 : 0);
                    break;
            }

            if (onchangeTag != null)
                this.SetOnchangeTag(onchangeTag, role, taskId: taskId);
        }
        /// <summary>
        /// With update buffering configured, status tags are put into storeOnchange with empty role
        /// and task id, so they go out with the onchange batch.
        /// </summary>
        protected override void SetStatusTag(TagData data)
        {
            if (this.config.update.configured)
                this.storeOnchange.Write(data, "", "");
            else
                base.SetStatusTag(data);
        }

        /// <summary>
        /// Accepts batches only from topics containing one of the configured project names, works
        /// out the role, and hands the batch to each task. Exceptions are logged, and that batch is
        /// dropped.
        /// </summary>
        protected override void ProcessChange(List<TagData> data, string topicSrc, string topicDst)
        {
            if (data == null || !data.Any() || !this.config.projects.Any(topicSrc.Contains))
                return; 

            try
            {
                // The role is empty when topicDst equals the first dot-separated part of topicSrc,
                // is a project name, or counts as no role; e.g. topicSrc "plantA.line1" with
                // topicDst "plantA" gives "". Otherwise topicDst is the role.
                string role = (topicDst == topicSrc.Split('.').First()) || this.config.projects.Contains(topicDst) ||
                    IsNoRole(topicDst) ? "" : topicDst;

                // Reject malformed/invalid role names.
                if (!RoleNameOk(role))
                    return;

                // Records the role so it is known to the role-based publishing code.
                this.roleList.Add(role);

                // Each task receives the same batch and applies its own role and source filters in
                // GetTagVal.
                this.config.task.ForEach(task => {
                    this.GetTagVal(data, task, role, topicSrc, topicDst);
                });
            }
            catch (Exception ex)
            {
                this.status.LogException(ex, $"Unable to process data changes from topic {topicSrc}.\n" +
                    $"The following message(s) from that topic will be ignored:");
            }
        }

        // Reports (warns once per role) on invalid names; returns false to drop the message.
        private bool RoleNameOk(string role)
        {
            // The empty role means no role and is accepted.
            if (string.IsNullOrEmpty(role) || IsValidRoleName(role))
                return true;
            // TryAdd succeeds only the first time, so each bad role name is warned about once.
            if (this._warnedBadRole.TryAdd(role, 0))
                this.status.LogWarning($"Dropped data addressed to an invalid role '{role}' (a role must be a single plain name).");
            return false;
        }

        /// <summary>
        /// Decodes an inbound timestamp. Null when undecodable; callers skip the malformed entry.
        /// </summary>
        private DateTime? convertDate(object date)
        {
            // ParseAPI.TryToTimestamp decides which inputs decode; any input it rejects gives
            // null.
            return ParseAPI.TryToTimestamp(date, out var t) ? t : (DateTime?)null;
        }

        /// <summary>
        /// Handles one batch for one task. onchange and oninit update the task's value monitors,
        /// onalm merges received alarm states, and onalm/load is queued for the background worker.
        /// Tags with a null value are ignored.
        /// </summary>
        private void GetTagVal(List<TagData> data, AlarmConfigTask task, string role, string topicSrc, string topicDst)
        {
            foreach (var t in data)
            {
                if (t.Value != null)
                {
                    // Value updates are taken only for the task's role (or any role if the task
                    // has none), only from sources that match srcFilter, and never from topics
                    // containing ".FE".
                    if (t.Name.Equals("onchange") || t.Name.Equals("oninit"))
                    {
                        // ignore source data if config active
                        if ((string.IsNullOrWhiteSpace(task.role) || task.role.Equals(role)) &&
                            (string.IsNullOrEmpty(task.srcFilter) || topicSrc.Contains(task.srcFilter)) && !topicSrc.Contains(".FE"))
                        {
                            try
                            {
                                if (t.Name.Equals("oninit"))
                                {
                                    // The task accepts only the first oninit per source and
                                    // destination pair; later ones from the same pair are skipped.
                                    task.oninitCheck.TryAdd(topicSrc, new ConcurrentQueue<string>());
                                    if (task.oninitCheck[topicSrc].Contains(topicDst))
                                        continue;
                                    task.oninitCheck[topicSrc].Enqueue(topicDst);
                                }

                                // Data in the older format ends processing of the whole batch for
                                // this task, not only this tag.
                                if (ParseAPI.CheckIsPreviousFormat(t.Value.ToString()))
                                    return;

                                // Expected value: {"tag":[[timestamp, value], ...]}. Keys that are
                                // not monitored by the task are ignored.
                                foreach(var content in DeserializeObject<Dictionary<string, List<List<object>>>>(t.Value.ToString(), false))
                                {
                                    if (task.ValueRecord.Keys.Any(content.Key.Equals))
                                    {
                                        // Walks from the last entry to the first, so the entry at
                                        // index 0 is written last and is what the monitor holds
                                        // afterwards. Entries with undecodable timestamps are
                                        // skipped with one warning per key.
                                        for (int i = content.Value.Count - 1; i >= 0 ; i--)
                                        {
                                            var tagTS = this.convertDate(content.Value[i][0]);
                                            if (tagTS == null)
                                            {
                                                if (this._warnedBadTimestamp.TryAdd(content.Key, 0))
                                                    this.status.LogWarning($"Skipped {t.Name} update for '{content.Key}': undecodable timestamp '{content.Value[i][0] ?? "(null)"}' ({content.Value[i][0]?.GetType().Name ?? "null"}).");
                                                continue;
                                            }
                                            task.ValueRecord[content.Key].Timestamp = tagTS.Value;
                                            task.ValueRecord[content.Key].Value = content.Value[i][1];
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                this.status.LogException(ex, "Error writing " + t.Name + " data for alarm");
                            }
                        }
                    }
                    else if (t.Name.Equals("onalm"))
                    {
                        // Expected value: {"alarm":[[timestamp, [state, ...]], ...]}; only the
                        // first entry of each alarm is used.
                        foreach(var content in DeserializeObject<Dictionary<string, List<List<object>>>>(t.Value.ToString(), false))
                        {
                            if (string.IsNullOrWhiteSpace(task.role) || task.role.Equals(role))
                            {
                                // Applies only to alarms this task defines and only outside audit
                                // mode.
                                if (task.alarmState.ContainsKey(content.Key) && task.alarmActive.ContainsKey(content.Key) && !task.AuditMode)
                                {
                                    try
                                    {
                                        // The state is the first element of the entry's payload
                                        // array.
                                        int state = Convert.ToInt32(((JToken)content.Value[0][1]).First.ToString());
                                        var onalmTS = this.convertDate(content.Value[0][0]);
                                        if (onalmTS == null)
                                        {
                                            // Never fabricate DateTime.Now for a historical onalm record.
                                            if (this._warnedBadTimestamp.TryAdd(content.Key, 0))
                                                this.status.LogWarning($"Skipped onalm state for '{content.Key}': undecodable timestamp '{content.Value[0][0] ?? "(null)"}' ({content.Value[0][0]?.GetType().Name ?? "null"}).");
                                            continue;
                                        }
                                        var time = onalmTS.Value;

                                        // The received state is ORed into the local mask, which
                                        // can add the acknowledge bit (4) that local evaluation
                                        // never sets.
                                        task.alarmState[content.Key] |= state;
                                        // The received payload is stored as init data under the
                                        // task's role with the record's own time.
                                        this.SetInitTag(content.Key, time, content.Value.First()[1], task.role, taskId: task.uniqueTaskId);
                                        this.SetOnchangeTag(content.Key, time, task.alarmState[content.Key], task.role, task.alarmActive[content.Key],
                                            taskId: task.uniqueTaskId);

                                        this.status.LogDebug("Alarm " + content.Key + " received state " + GetState(state));

                                        // A received state completes the mask to 7 while the alarm
                                        // is locally inactive, so the alarm is closed and its init
                                        // data cleared.
                                        if (task.alarmState[content.Key] == 7 && !task.alarmActive[content.Key])
                                        {
                                            task.alarmState[content.Key] = 0;
                                            DateTime currentTime = DateTime.Now;
                                            // First throws if no alarm process has this id; the
                                            // catch below logs it and the closing record and init
                                            // clear for that key are skipped.
                                            this.SetTag(content.Key, currentTime, this.GetAlarmPayload(task.alarmProcesses.First(x => x.id.Equals(content.Key)), 
                                                task.ValueRecord, 7, 0, DateTime.UnixEpoch), task.role, uniqueTaskId: task.uniqueTaskId);
                                            this.ClearInitDataAlarm(content.Key);
                                            this.status.LogDebug("Alarm " + content.Key + " set closed");
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        this.status.LogException(ex, "Error writing onalm data " + content.Key);
                                    }
                                }
                            }
                        }
                    }
                    else if (t.Topic.Equals("onalm") && t.Name.Equals("load"))
                    {
                        // Each task takes only its first onalm/load; the return ends this whole
                        // batch for the task. A load for another role is dropped without setting
                        // the flag.
                        if (task.loadReceived) return;
                        if (!string.IsNullOrWhiteSpace(task.role) && !task.role.Equals(role)) return;
                        // The flag is set before enqueueing, so a second load for the task is
                        // refused even while the first is still waiting in the queue.
                        task.loadReceived = true;
                        // Starts a worker only when it moves loadProcessing from 0 to 1, so at
                        // most one ProcessLoadQueue loop runs at a time.
                        loadQueue.Enqueue((t, task, role));
                        // Start background thread only if not already running
                        if (Interlocked.CompareExchange(ref loadProcessing, 1, 0) == 0)
                            Task.Run(() => ProcessLoadQueue());
                    }
                }
            }
        }

        /// <summary>
        /// Drains the load queue one item at a time. When the queue looks empty, the flag is
        /// cleared first and the queue is checked again; an item enqueued in that gap starts a new
        /// worker, and only one thread can win the 0-to-1 exchange.
        /// </summary>
        private void ProcessLoadQueue()
        {
            while (true)
            {
                if (!loadQueue.TryDequeue(out var item))
                {
                    // Queue empty, stop and exit
                    Interlocked.Exchange(ref loadProcessing, 0);
                    // Double-check: another item may have been enqueued while we were stopping
                    if (!loadQueue.IsEmpty && Interlocked.CompareExchange(ref loadProcessing, 1, 0) == 0)
                        Task.Run(() => ProcessLoadQueue()); // restart only if we're the one who set it 0→1
                    // Exits this worker; any restart above runs as a separate task.
                    break;
                }
                var (tag, task, role) = item;
                try
                {
                    // Errors are logged per item and the loop goes on with the next one.
                    ProcessOnalmLoad(tag, task, role);
                }
                catch (Exception ex)
                {
                    this.status.LogException(ex, "Error processing onalm/load in background");
                }
            }
        }

        /// <summary>
        /// Replays saved alarm history for a task. For each alarm the task fully tracks, outside
        /// audit mode, entries are applied in order of item[0] plus the last number of the payload
        /// array; e.g. [1000, [1, 50, 80, 90, 250]] sorts at 1250. Each entry restores state, init
        /// data and onchange, and a mask of 7 on an inactive alarm closes it at the end.
        /// </summary>
        private void ProcessOnalmLoad(TagData tag, AlarmConfigTask task, string role)
        {
            foreach (var content in DeserializeObject<Dictionary<string, List<List<object>>>>(tag.Value.ToString(), false))
            {
                if (task.alarmState.ContainsKey(content.Key) && task.alarmReceive.ContainsKey(content.Key) && 
                    task.alarmLastGoodTime.ContainsKey(content.Key) && task.alarmActive.ContainsKey(content.Key) && !task.AuditMode)
                {
                    foreach(var item in content.Value.OrderBy(
                        x => (long)x.First() + (long)(JArray.Parse(x[1].ToString())).ToObject<List<object>>().Last()))
                    {
                        try
                        {
                            // The payload is read as numbers: the first is the state, the last is
                            // the offset added to the entry time. A null first value throws and is
                            // logged for that entry.
                            var rawArr = DeserializeObject<List<double?>>(item[1].ToString(), true);
                            int state = (int)rawArr.First().Value;
                            long time = (long)item[0] + (long)rawArr.Last().Value;

                            // Take the latest loaded state while no fresh data has been received
                            if (!task.alarmReceive[content.Key] && task.alarmLastGoodTime[content.Key] < time)
                            {
                                // Only entries newer than the last applied time change
                                // alarmActive, and only until live data has arrived; state 1 sets
                                // it, state 2 clears it, and other states move the time forward
                                // only.
                                task.alarmLastGoodTime[content.Key] = time;
                                if (state == 1) task.alarmActive[content.Key] = true;
                                else if (state == 2) task.alarmActive[content.Key] = false;
                            }
                            // The bits are merged whether or not the entry was newer.
                            task.alarmState[content.Key] |= state;

                            // Stored with the entry's own timestamp and raw payload, so repeated
                            // loads of the same entry are skipped by SetInitTag's duplicate check.
                            this.SetInitTag(content.Key, (long)item[0], item[1], task.role, taskId: task.uniqueTaskId);
                            this.SetOnchangeTag(content.Key, DateTimeOffset.FromUnixTimeMilliseconds(time).LocalDateTime, task.alarmState[content.Key],
                                task.role, task.alarmActive[content.Key], taskId: task.uniqueTaskId);

                            // Empties storeOnchange after each entry, so replayed onchange records
                            // are not left for ForwardTag; only the direct tags.Set path, used
                            // when buffering is off, sends them out.
                            this.storeOnchange.Clear();
                        }
                        catch (Exception ex)
                        {
                            this.status.LogException(ex, "Error writing init data for alarm " + content.Key);
                        }
                    }

                    // Checked once per alarm after all its entries, so the close uses the mask
                    // built from the whole history.
                    if (task.alarmState[content.Key] == 7 && !task.alarmActive[content.Key])
                    {
                        task.alarmState[content.Key] = 0;
                        DateTime currentTime = DateTime.Now;
                        this.SetTag(content.Key, currentTime, this.GetAlarmPayload(task.alarmProcesses.First(x => x.id.Equals(content.Key)), 
                            task.ValueRecord, 7, 0, DateTime.UnixEpoch), task.role, uniqueTaskId: task.uniqueTaskId);
                        this.ClearInitDataAlarm(content.Key);
                        this.status.LogDebug("Alarm " + content.Key + " set closed");
                    }
                }
            }
        }
        /// <summary>
        /// Log label for a received state value: 0 and 2 read inactive, 1 active, 4 acknowledge, 7
        /// closed, anything else unknown.
        /// </summary>
        private string GetState(int state)
        {
            if (state == 0 || state == 2)
                return "inactive";
            else if (state == 1)
                return "active";
            else if (state == 4)
                return "acknowledge";
            else if (state == 7)
                return "closed";
            else
                return "unknown";
        }

        /// <summary>
        /// Write JSON to <paramref name="path"/> using an atomic temp-file + File.Move(overwrite)
        /// with a per-file lock, so concurrent writers cannot corrupt the file.
        /// Errors are propagated; callers wrap in try/catch as needed.
        /// </summary>
        public static void WriteJsonFileSafe(string path, object value)
        {
            // Serialization runs before the lock is taken, so a serialization error never leaves a
            // temp file behind.
            var text = SerializeObject(value, Newtonsoft.Json.Formatting.Indented);
            // One lock object per path, compared case-insensitively and static, so every instance
            // in the process shares it.
            var lockObj = _fileWriteLocks.GetOrAdd(path, _ => new object());
            lock (lockObj)
            {
                // The temp file goes in the same directory as the target, so File.Move replaces
                // the target in a single rename.
                string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(tmp, text);
                // Retries the move after an IOException with waits of 20, 40, 60, 80 and 100 ms
                // for i = 0 to 4. A sixth IOException, or any other error, falls to the last
                // catch, which deletes the temp file and rethrows.
                for (int i = 0; ; i++)
                {
                    try
                    {
                        File.Move(tmp, path, overwrite: true);
                        break;
                    }
                    catch (IOException) when (i < 5)
                    {
                        Thread.Sleep(20 * (i + 1));
                    }
                    catch
                    {
                        // Cleanup failures are ignored so the original move exception is the one
                        // rethrown.
                        try { File.Delete(tmp); } catch { /* best-effort cleanup */ }
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Saves the task's alarmActive map as JSON in the file LoadAuditInit reads. Does nothing
        /// outside audit mode, and logs write errors instead of throwing them.
        /// </summary>
        private void WriteAuditInit(AlarmConfigTask task)
        {
            if (task.AuditMode)
            {
                string fileDir = Path.GetDirectoryName(this.cmdline.config);
                try
                {
                    WriteJsonFileSafe(Path.Combine(fileDir, this.GetAuditInitFileName(task)), task.alarmActive);
                }
                catch (Exception ex)
                {
                    this.status.LogException(ex, "Error writing audit init state file");
                }
            }
        }

        /// <summary>
        /// Final save of audit state for each configured task when the devices stop.
        /// </summary>
        protected override void StopDevices()
        {
            foreach (var task in this.config.task)
                this.WriteAuditInit(task);
        }

        protected override void IOBuilder(object client, AlarmConfigTask task, CancellationToken token)
        {

        }
    }
}
