/*
 * Abstract base for drivers that connects configured device tasks to a tag connection, in both
 * directions. Incoming messages go through ProcessChange, which hands them to task triggers and
 * buffers write requests per task. A background loop drains those buffers and passes them to each
 * task's write callback. Values the driver produces go through SetTag. When an update trigger is
 * configured they collect in the Store and ForwardTag publishes them on each update tick;
 * otherwise they are published at once. Separately, oninit queries are answered and recorded as
 * per-subscriber demand. With redundancy on, forwarding and the task helpers cover only tasks
 * assigned to this instance, and EndWork publishes a final snapshot and default values before
 * clearing everything.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using TORDEVAN.OperatorHelper;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MoreLinq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TORDEVAN
{
  /// <summary>
  /// The four type parameters tie together the runtime config, the task type and their JSON shapes,
  /// and the constraints require parameterless constructors for config, task and JSON types.
  /// </summary>
  public abstract class DXDriver<DXConfig, DXTask, DXJson, DXTaskJson> : DXModule<DXConfig,DXTask, DXJson, DXTaskJson>
    where DXConfig : IDriverConfig<DXConfig, DXTask>, new()
    where DXTask : IDriverTask<DXTask>, new()
    where DXJson : DriverConfigJson<DXTaskJson>, new()
    where DXTaskJson : DriverConfigTaskJson
  {
    /// <summary>
    /// Holds tag values written by SetTag and SetStatusTag when an update trigger is configured;
    /// ForwardTag reads and clears it. A new instance is made on every InitializeStartingObject.
    /// </summary>
    protected Store store;
    /// <summary>
    /// Used both as a topic name in subscriptions ("oninit/?") and as the name of the tag that
    /// carries oninit answers and snapshots.
    /// </summary>
    protected readonly string oninit;
    protected readonly string onchange;
    /// <summary>
    /// Starts out equal to onchange; ForwardTag always adds it to the set of store topics it
    /// publishes, even while the publish gate is closed.
    /// </summary>
    protected string ForwardTopic;
    /// <summary>
    /// Keyed by source topic; ProcessOnChange stores the last non-blank onchange value received
    /// from that source, or null when all were blank.
    /// </summary>
    protected ConcurrentDictionary<string, string> onchange_topicSrc;
    /// <summary>
    /// Keyed by source topic, or by "source|role" when a role applies; the value is the last oninit
    /// query that survived role filtering.
    /// </summary>
    protected ConcurrentDictionary<string, string> onchange_demandTags;
    /// <summary>
    /// Pending write requests per task id. ProcessWriteTags appends to the lists and WriteTasksTag
    /// drains them, with both holding the act lock while touching list contents.
    /// </summary>
    protected ConcurrentDictionary<string, List<TagData>> writeTags;
    /// <summary>
    /// Roles seen while registering tasks, with "" added when no task supplied one; the update tick
    /// forwards each of them.
    /// </summary>
    protected HashSet<string> roleList;
    /// <summary>
    /// Starts at zero and is released once per non-empty batch added to writeTags, so each release
    /// wakes the write loop for one pass over all task ids.
    /// </summary>
    protected readonly SemaphoreSlim writeTagSignal = new SemaphoreSlim(0);
    /// <summary>
    /// Guards the List&lt;TagData&gt; values inside writeTags, which the dictionary itself does not
    /// protect.
    /// </summary>
    private readonly object act = new();
    protected bool init;
    /// <summary>
    /// Created in ModuleBuilder, so code that can run earlier reaches it through the
    /// null-conditional operator.
    /// </summary>
    protected DataWatchdog watchdog;
    public DXDriver(CommandLineOption _cmdline, ILogger<DXDriver<DXConfig,DXTask,DXJson,DXTaskJson>> _logger,
      IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime)
    {
      oninit = "oninit";
      onchange = "onchange";
      ForwardTopic = onchange;
    }
    protected abstract void StopDevices();
    protected abstract void IOBuilder(
      object client,  
      DXTask task, 
      CancellationToken token);

    protected override string LOAD_TASK_MSG(DXTask task)
    {
      return $"Loading {DEFAULT_ADDINNAME} {task.id} (desc:{task.desc}, URL:{task.url})...";
    }

    /// <summary>
    /// Rebuilds the store and all per-run collections so a restart begins empty; a watchdog left
    /// over from an earlier run is reset rather than recreated here.
    /// </summary>
    protected override void InitializeStartingObject()
    {
      base.InitializeStartingObject();
      store = new Store(false, false, false);
      // Exceptions raised inside the store are logged through the module status rather than thrown
      // to the caller.
      store.exceptionStatusBehaviour = (ex, msg) => status.LogException(ex, msg);
      writeTags = new();
      onchange_topicSrc = new();
      onchange_demandTags = new();
      roleList = new();
      watchdog?.Reset();
    }
    /// <summary>
    /// Per-driver license check, called before the module is built.
    /// </summary>
    protected virtual void InitializeLicense() { }

    /// <summary>
    /// The startup time is stamped before the base connect logic runs; after it returns, the store
    /// marks its oninit data to be published again for the new session.
    /// </summary>
    protected override void OnMqttConnect()
    {
      store.startupTime = DateTime.UtcNow;
      base.OnMqttConnect();
      store?.MarkOninitForRepublish();
    }
    protected override async Task EndWork()
    {
      // Makes teardown run at most once per module instance.
      if (hasEndWork) return;
      if (config == null) { await base.EndWork(); return; } // the configuration never loaded: no task to tear down

      // Setting this first makes ProcessOnTriggerData and NotifyStatusToTriggers ignore data that
      // arrives while devices are being stopped.
      _tearingDown = true;
      watchdog?.Stop();
      StopDevices(); // Stop all devices before the final tag writes

      // On a handoff teardown the final status, snapshot, defaults and forwarding are skipped, but
      // the store is still cleared and the triggers unregistered below.
      if (!_handoffTeardown)
      {
        config.task.ForEach((task) => { 
          SetTaskStatusCode(task, (byte)(StatusCode.Uninitialized));
          SetTaskStatus(task, false);
        });

        // Publish the last cached snapshot as both onchange and oninit.
        string cachejson = store.Read();
        store.ClearTags();
        if (!string.IsNullOrWhiteSpace(cachejson) && tags != null)
        {
          // The same cached JSON goes out under both names, so subscribers of either topic get the
          // final state.
          TagData onchange_data = new("onchange", DateTime.Now, cachejson);
          tags.Set(onchange_data, new SetOption() { rawValueAsPayload = true, useMultipubTopic = true });
          TagData oninit_data = new("oninit", DateTime.Now, cachejson);
          tags.Set(oninit_data, new SetOption() { rawValueAsPayload = true, useMultipubTopic = true });
        }

        // Writes each task's default values into the store under its existing role; the ForwardTag
        // calls that follow publish them per role.
        WriteShutdownDefaults();

        // Forward every role the store knows about.
        foreach (string role in store.GetDistinctRoles())
        {
          ForwardTag(role);
        }
      }

      // Runs on both paths, after any final publishing, so nothing buffered is forwarded later.
      store.Clear();
      config.task.ForEach(task => task.triggerObj.Unregister());
      config.update.Unregister();

      await base.EndWork();
    }
    protected override void InitializeRedundancy(CancellationToken token)
    {
      base.InitializeRedundancy(token);

      if (IsRedundancyEnabled)
      {
        // When the watchdog exists, it is given a predicate so it can check whether a task, by
        // unique id, belongs to this instance.
        watchdog?.SetRedundancyCheck(taskUniqueId => redundancyManager.IsTaskAssignedToThisInstance(taskUniqueId));
      }
    }
    /// <summary>
    /// The license check comes first, then the base build. The update trigger is then wired to
    /// forwarding, the write loop started and the watchdog created with one entry per task.
    /// </summary>
    protected override void ModuleBuilder(CancellationToken token)
    {
      // Check the addin license before building the module. Override InitializeLicense().
      InitializeLicense();
      base.ModuleBuilder(token);
      // On each update tick this forwards every role in the union of registered roles and task
      // roles; TriggerUpdate then also calls ForwardTag with the empty role. For roleList {"A"}
      // and task roles {"A","B"} that forwards A, B and then "".
      TriggerUpdate(token, () =>
      {
        HashSet<string> roles = new(roleList);
        roles.UnionWith(config.task.Select(x => x.role).Distinct());
        foreach (string role in roles)
        {
          ForwardTag(role);
        }
      });
      WriteTasksTag(token);

      // The log folder sits next to the config file: a config at "/etc/drv/cfg.json" gives
      // "/etc/drv/log".
      string logdir = Path.Combine(Path.GetDirectoryName(cmdline.config), "log");
      // The watchdog's restart callback only sets cmd to Restart; the module acts on that command
      // elsewhere.
      watchdog = new DataWatchdog(config.watchdog, status, logdir, Module.ProcessName, () => { cmd = Command.Restart; });
      config.task.ForEach(task => { 
          watchdog.RegisterTask(task.id, task.url, task.uniqueTaskId);
      });
      // The current task id is set by the TriggerTask helpers while a task's behaviour runs and
      // cleared afterwards, so store changes are attributed to the task that caused them.
      store.onDataChanged = () => 
      {
        watchdog?.NotifyDataReceived(PollingContext.CurrentTaskId);
      };
      watchdog.Start();
    }

    protected override void MergeSharedConfig(DXJson sharedcfgs, DXJson filecfgs)
    {
      base.MergeSharedConfig(sharedcfgs, filecfgs);
      filecfgs.update = ParseAPI.CoalesceValid(filecfgs.update, sharedcfgs.update);

      // A local watchdog value of 0 falls back to the shared value.
      if (filecfgs.watchdog == 0)
      {
        filecfgs.watchdog = sharedcfgs.watchdog;
      }
    }
    /// <summary>
    /// Builds an initial snapshot in a separate store and passes it to the connector when
    /// connecting. The snapshot holds each task's defaults, a false status tag per task and the
    /// redundancy identifier when needed. OnData is registered as the change callback.
    /// </summary>
    protected override bool ConnectionSetup(CancellationToken token)
    {
      List<TagData> setupTags = new();
      // Seed task defaults and status keys before connecting.
      config.task.ForEach(task => { 
          setupTags.AddRange(GetTaskDefaults(task));
          // Status tags start as false with the Unix epoch as timestamp.
          setupTags.Add(new TagData(GetStatusID(task), DateTime.UnixEpoch, false));
          string arrId = GetStatusArrayID(task);
          // The array status id is added only when it differs from the plain status id, so the
          // same key is not written twice.
          if (!GetStatusID(task).Equals(arrId))
          {
            setupTags.Add(new TagData(arrId, DateTime.UnixEpoch, false));
          }
      });

      // Advertise this instance's redundancy identifier when several servers are prioritized.
      {
        Store seed = new Store(true, true, false);

        // Multi-server mode means at least one server has a priority above zero; the identifier is
        // written only when the config hash and instance guid are also set.
        bool IsMultiServer = config.servers.Any(x => x.priority > 0);
        if (IsMultiServer && !string.IsNullOrEmpty(_configHash) && !string.IsNullOrEmpty(_redundancyUniqueGuid))
        {
          string identifierTag = $"$.redundancy.{_configHash}";
          // The value is the process id and instance guid joined by "/", e.g. "4120/<guid>",
          // stored under "$.redundancy.<hash>".
          string initialValue = $"{Environment.ProcessId}/{_redundancyUniqueGuid}";
          seed.Write(new TagData(identifierTag, DateTime.UnixEpoch, initialValue));
        }

        foreach (TagData td in setupTags)
        {
          seed.Write(td);
        }

        string initialized = seed.Read();
        // Length times two estimates UTF-16 bytes and uses long arithmetic. The limit of 131072
        // corresponds to 65536 characters, so a 70000-character snapshot (140000) takes the
        // reduced path.
        if (initialized.Length * 2L >= 131072L)
        {
          status.LogWarning("The invalid indicator for every tags has exceeded the system limit, "+
          "which you may turn off by using last good value with the following setting. " + "\r\n" +
          "\"default\": \"\"," + "\r\n" + "\r\n" +
          "You may try to shorten the IDs and tag name to optimize the size. " + 
          "Otherwise, you may simply split the tasks into separate JSON file.");
          // Reset
          seed = new Store(true, true, false);
          // The reduced snapshot keeps the redundancy identifier and status tags but drops all
          // task default values.
          if (IsMultiServer && !string.IsNullOrEmpty(_configHash) && !string.IsNullOrEmpty(_redundancyUniqueGuid)) 
          {
              string identifierTag = $"$.redundancy.{_configHash}";
              string initialValue = $"{Environment.ProcessId}/{_redundancyUniqueGuid}";
              seed.Write(new TagData(identifierTag, DateTime.UnixEpoch, initialValue));
          }

          // Default tag value as invalid
          foreach (DXTask task in config.task) 
          {
            seed.Write(new TagData(GetStatusID(task), DateTime.UnixEpoch, false));
            string arrId = GetStatusArrayID(task);
            if (!GetStatusID(task).Equals(arrId))
            {
              seed.Write(new TagData(arrId, DateTime.UnixEpoch, false));
            }
          }
          // Check again
          initialized = seed.Read();
        }

        // The snapshot is not measured again after the reduction; whatever it yields is passed to
        // the connector.
        return tags.Connect(BuildConnectorOption(initialized), status,
          new OnChange(this.OnData), token);
      }
    }
    /// <summary>
    /// Derived drivers can override this to change which tags of a task the store accepts as
    /// writable and under which role.
    /// </summary>
    protected virtual void RegisterWriteFilter(DXTask task) 
    {
      store.Register(task.dataList, task.role);
    }
    protected override void RegisterTags()
    {
      if (tags == null)
      {
        status.LogError("Cannot set up tag monitoring — not connected to the tag manager.");
        return;
      }

      config.task.ForEach(task => { 
        // Each task is registered in its own try block, so one failing trigger does not stop
        // registration of the remaining tasks.
        try 
        {
          roleList.Add(task.role);
          RegisterWriteFilter(task);
          task.triggerObj.Subscribe(tags);
        } catch (Exception ex)
        {
          status.LogException(ex, "Failed to register trigger(s)");
        }
      });

      if (!roleList.Any())
      {
        // The empty role stands for "no role" so that the update tick still forwards at least
        // once.
        roleList.Add("");
      }

      List<string> tag = [
          Common.ConfigTag(DEFAULT_MODULETYPE, DEFAULT_ADDINNAME),
          Common.CommandTag(DEFAULT_MODULETYPE, DEFAULT_ADDINNAME)
      ];
      // Tag names are collected across all tasks into a set, so a name used by several tasks is
      // registered once.
      HashSet<string> allTags = new(config.task.SelectMany(x => x.tagList.Select(t => t.name)));

      // If any name contains "*", a single "+" subscription is registered in place of the
      // individual names.
      if (allTags.Any(t => t.Contains("*")))
      {
        tag.Add("+");
      }
      else
      {
        tag.AddRange(allTags);
      }

      // Per-instance command topic.
      tag.Add(Common.CommandTag(DEFAULT_MODULETYPE, DEFAULT_ADDINNAME) + "." + GetUniqueId());
      AddMetaNameCommand(tag);

      // ProcessChange picks these up as entries named "?" whose topic is oninit or onchange.
      tag.Add(oninit + "/?");
      tag.Add(onchange + "/?");

      tags.Register(tag, OnChangeEnum.SubscribeToPublishForcedPeriodical);
      
      if (!allTags.Any())
      {
        status.LogInformation("No tags configured yet — fill this module's CSV " +
          "via DX Edit and it will start reading/writing them.");
      }
      else
      {
        status.LogSuccess("Successfully setup tag monitoring.");
      }
    }
    /// <summary>
    /// Input is accepted only when the first dot segment of the source topic is a configured
    /// project; "plant.line1" is checked as "plant".
    /// </summary>
    protected override void ProcessChange(List<TagData> data, string topicSrc, string topicDst)
    {
      if (data == null || !data.Any() || !config.projects.Contains(topicSrc.Split('.').First())) return;

      // A destination suffixed with "$<discriminator>" is only accepted by the matching container.
      if (!string.IsNullOrEmpty(topicDst))
      {
        // A destination like "roleA$c2" is handled only by the container whose discriminator is
        // "c2" (case-insensitive) and then continues as "roleA".
        int dollarIdx = topicDst.IndexOf('$');
        if (dollarIdx >= 0)
        {
          if (!string.Equals(topicDst.Substring(dollarIdx + 1),
                             ContainerDiscriminator(),
                             StringComparison.OrdinalIgnoreCase))
            return;
          topicDst = topicDst.Substring(0, dollarIdx);
        }
      }

      try
      {
        bool dstAll = topicDst == "all" && config.projects.Contains(topicSrc.Split('.').First());
        // The role becomes "" when the destination is the source's project, any configured project
        // or "all"; otherwise the destination itself is used as the role. Source "plant.x" with
        // destination "roleA" gives role "roleA".
        string topicRole = (topicDst == topicSrc.Split('.').First() || config.projects.Contains(topicDst) || dstAll)
        ? "" : topicDst;
        // Triggers see the data first, then write requests are queued, then oninit queries are
        // answered and onchange requests recorded.
        ProcessOnTriggerData(data, topicRole);
        ProcessWriteTags(data, topicRole, topicSrc);
        ProcessOnInit(data.Where(x => x.Name.Equals("?") && x.Topic.Equals(oninit)), 
          topicSrc, topicRole);
        ProcessOnChange(data.Where(x => x.Name.Equals("?") && x.Topic.Equals(onchange)),
          topicSrc);
      } catch (Exception ex) {
        status.LogException(ex, $"Failed to process data changes of {data.Count} tag(s) from topic {topicSrc}.");
      }
    }
    /// <summary>
    /// The query is a JSON object whose keys are tag names; only keys the store shows to this role
    /// are kept. {"a":null,"b":null} with only "a" visible becomes {"a":null}. A blank query or
    /// missing store returns the input, and an unparsable query or no visible key returns null.
    /// </summary>
    protected virtual string FilterOnInitQuery(string query, string role)
    {
      if (string.IsNullOrWhiteSpace(query) || store == null) return query;

      try
      {
        Dictionary<string, object> demanded = JsonConvert.DeserializeObject<Dictionary<string, object>>(query);
        if (demanded == null || !demanded.Any()) return query;

        Dictionary<string, object> allowed = demanded
          .Where(kvp => store.VisibleToRole(kvp.Key, role))
          .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

        return allowed.Any() ? JsonConvert.SerializeObject(allowed) : null;
      }
      catch { return null; }
    }

    /// <summary>
    /// Names held by the store are answered from its last good payloads for the role; every other
    /// name is looked up one at a time through Init. The merged map of name to list of rows is
    /// returned as JSON, or null when empty or on any exception.
    /// </summary>
    protected virtual string AnswerOnInitQuery(string allowedQuery, string role)
    {
      try
      {
        Dictionary<string, object> allowedNames = JsonConvert.DeserializeObject<Dictionary<string, object>>(allowedQuery);
        if (allowedNames == null || !allowedNames.Any()) return null;

        List<string> namesList = allowedNames.Keys.Where(name => store != null && store.Contains(name)).ToList();
        Dictionary<string, List<List<object>>> result = store != null
          ? store.ReadLastGoodPayload(namesList, role)
          : new Dictionary<string, List<List<object>>>();

        foreach (string name in allowedNames.Keys.Where(name => !namesList.Contains(name)))
        {
          string cached = Init.Read(JsonConvert.SerializeObject(new Dictionary<string, object> { { name, null } }), "[", "]", true);
          if (!string.IsNullOrWhiteSpace(cached))
          {
            Dictionary<string, List<List<object>>> fallback = JsonConvert.DeserializeObject<Dictionary<string, List<List<object>>>>(cached);
            if (fallback != null)
            {
              foreach (KeyValuePair<string, List<List<object>>> kvp in fallback)
              {
                // A fallback entry replaces any result already held under the same key.
                result[kvp.Key] = kvp.Value;
              }
            }
          }
        }

        return result.Any()
          ? JsonConvert.SerializeObject(result)
          : null;
      }
      catch { return null; }
    }
    /// <summary>
    /// On-fail replay destinations: the given destination plus every task role.
    /// </summary>
    protected override IEnumerable<string> OnfailReplayDestinations(string topicDst)
    {
      // The requested destination always comes first, followed by each task role in config order
      // that is not a no-role value.
      List<string> dests = [topicDst];
      foreach (DXTask task in (config?.task ?? new List<DXTask>()))
        if (!Common.IsNoRole(task.role)) dests.Add(task.role);
      return dests;
    }

    /// <summary>
    /// Tasks with a blank role receive every delivery, while tasks with a role receive only data
    /// for that exact role. Each task is handed its own list copy.
    /// </summary>
    protected virtual void ProcessOnTriggerData(IEnumerable<TagData> data, string role)
    {
      if (_tearingDown || stopping) return;
      config.task.ForEach(task => {
        if (string.IsNullOrWhiteSpace(task.role) || task.role.Equals(role))
        {
          task.triggerObj?.OnData(data.ToList());
        }
      });
    }

    protected virtual void ProcessWriteTags(List<TagData> data, 
      string role, string topicSrc = "")
    {
      // The update trigger sees all incoming data before any role filtering.
      config.update?.OnData(data);
      config.task.ForEach(task => {
        if (string.IsNullOrWhiteSpace(task.role) || task.role.Equals(role))
        {
          // The store filter decides which incoming tags are writes for this task, taking its
          // read-only flag, the message role, source and task role into account.
          List<TagData> writedata = store.Filter(data, task.readOnly, role, topicSrc, false, task.role);
          try
          {
            if (writedata.Any())
            {
              foreach (var tag in writedata)
              {
                status.LogDebug($"Recv tag {tag.Name} = {tag.Value}");
              }

              // TryAdd does nothing if another thread added the key in between, so the indexer
              // below always finds a list.
              if (!writeTags.ContainsKey(task.id))
              {
                writeTags.TryAdd(task.id, new List<TagData>());
              }
              
              lock (act)
              {
                writeTags[task.id].AddRange(writedata);       
              }
              // One release per non-empty batch; the write loop drains all tasks on each wake-up,
              // so later releases may find empty lists.
              writeTagSignal.Release();
            }
          } catch (Exception ex)
          {
            status.LogException(ex, $"Failed to filter write tags from topic {topicSrc}.");
          }
        }
      });
    }
    /// <summary>
    /// The first pass answers each query directly to the requesting source. The second pass keeps
    /// the last query that survived filtering as this subscriber's onchange demand, or removes the
    /// demand when none did. The init flag is set once any query is seen, even a filtered-out one.
    /// </summary>
    protected void ProcessOnInit(IEnumerable<TagData> data, string topicSrc, string role = "")
    {
      try
      {
        foreach (TagData kvp in data)
        {
          init = true;
          string demandQuery = kvp.Value?.ToString();
          string filteredQuery = FilterOnInitQuery(demandQuery, role);
          if (string.IsNullOrWhiteSpace(filteredQuery))
          {
            continue;
          }

          string answer = AnswerOnInitQuery(filteredQuery, role);
          if (!string.IsNullOrWhiteSpace(answer))
          {
            TagData oninit_data = new("oninit", DateTime.Now, answer);
            tags.Set(oninit_data, new SetOption() { 
                rawValueAsPayload = true, 
                useMultipubTopic = true, 
                pubToTargetedReceriver = topicSrc
            });
          }
        }

        string lastValidDemandQuery = null;
        foreach (TagData kvp in data)
        {
          string demandQuery = kvp.Value?.ToString();
          string filteredQuery = FilterOnInitQuery(demandQuery, role);
          if (!string.IsNullOrWhiteSpace(filteredQuery))
          {
            lastValidDemandQuery = filteredQuery;
          }
        }

        // With no role the key is the source topic, e.g. "plant.x"; with role "A" it becomes
        // "plant.x|A".
        string onChangeDemandTarget = Common.IsNoRole(role) ? topicSrc : topicSrc + "|" + role;
        if (string.IsNullOrWhiteSpace(lastValidDemandQuery))
        {
          if (onchange_demandTags.TryGetValue(onChangeDemandTarget, out _))
          {
            onchange_demandTags.TryRemove(onChangeDemandTarget, out _);
          }
        }
        else
        {
          onchange_demandTags[onChangeDemandTarget] = lastValidDemandQuery;
        }
      } catch (Exception ex)
      {
        status.LogException(ex, "Failed to process oninit data from topic " + topicSrc + ".");
      }
    }

    protected void ProcessOnChange(IEnumerable<TagData> data, string topicSrc)
    {
      try
      {
        // Only the last non-blank value counts; if every value is blank, the stored entry becomes
        // null.
        string lastValid = null;
        foreach (TagData ddata in data)
        {
          if (!string.IsNullOrWhiteSpace(ddata.Value.ToString()))
          {
            lastValid = ddata.Value.ToString();
          }
        }
        if (onchange_topicSrc.TryGetValue(topicSrc, out _))
        {
          onchange_topicSrc[topicSrc] = lastValid;
        }
        else if (!onchange_topicSrc.TryAdd(topicSrc, lastValid))
        {
          onchange_topicSrc[topicSrc] = lastValid;
        }
      }
      catch (Exception ex)
      {
        status.LogException(ex, "Failed to process onchange data from topic " + topicSrc + ".");
      }
    }

    /// <summary>
    /// With redundancy on, tasks whose unique id is not assigned to this instance are skipped
    /// entirely.
    /// </summary>
    protected void ForEachAssignedTask(Action<DXTask> action)
    {
      if (!IsRedundancyEnabled)
      {
        // Without redundancy, execute for all tasks
        config.task.ForEach(action);
      }
      else
      {
        // With redundancy, only execute for tasks assigned to this instance
        config.task.ForEach(task =>
        {
          if (redundancyManager.IsTaskAssignedToThisInstance(task.uniqueTaskId))
          {
            action(task);
          }
        });
      }
    }
    /// <summary>
    /// Actions run one after another in config order; each is awaited before the next task starts.
    /// </summary>
    protected async Task ForEachAssignedTaskAsync(Func<DXTask, Task> action)
    {
      if (!IsRedundancyEnabled)
      {
        // Without redundancy, execute for all tasks
        foreach (var task in config.task)
        {
          await action(task);
        }
      }
      else
      {
        // With redundancy, only execute for tasks assigned to this instance
        foreach (var task in config.task)
        {
          if (redundancyManager.IsTaskAssignedToThisInstance(task.uniqueTaskId))
          {
            await action(task);
          }
        }
      }
    }
    /// <summary>
    /// The task ids are put in PollingContext while the behaviour runs, so SetTag calls without a
    /// task id and store change notifications are tied to this task. The finally block clears them
    /// even when the behaviour throws.
    /// </summary>
    protected void TriggerTask(DXTask task, CancellationToken token, System.Action behaviour)
    {
      task.triggerObj.Monitor(token, (_) =>
      {
        if (stopping) return;
        PollingContext.CurrentTaskId = task.id;
        PollingContext.CurrentUniqueTaskId = task.uniqueTaskId;
        try { behaviour?.Invoke(); }
        finally { PollingContext.CurrentTaskId = null; PollingContext.CurrentUniqueTaskId = null; }
      });
    }
    /// <summary>
    /// The returned code becomes the task status; a null behaviour counts as Good. If the behaviour
    /// throws, the exception leaves before the status is set.
    /// </summary>
    protected void TriggerTask(DXTask task, CancellationToken token, Func<StatusCode> behaviour)
    {
      task.triggerObj.Monitor(token, (_) =>
      {
        if (stopping) return;
        StatusCode fail = StatusCode.Good;
        PollingContext.CurrentTaskId = task.id;
        PollingContext.CurrentUniqueTaskId = task.uniqueTaskId;
        try { fail = behaviour?.Invoke() ?? StatusCode.Good; }
        finally { PollingContext.CurrentTaskId = null; PollingContext.CurrentUniqueTaskId = null; }

        SetTaskStatusCode(task, (byte)fail);
      });
    }

    protected void TriggerTaskAsync(DXTask task, 
      CancellationToken token, Func<Task> behaviour)
    {
      // The behaviour is awaited without a null check, so a null delegate fails when the trigger
      // fires.
      task.triggerObj.Monitor(token, async (_) =>
      {
        if (stopping) return;
        PollingContext.CurrentTaskId = task.id;
        PollingContext.CurrentUniqueTaskId = task.uniqueTaskId;
        try { await behaviour(); }
        finally { PollingContext.CurrentTaskId = null; PollingContext.CurrentUniqueTaskId = null; }
      });
    }

    /// <summary>
    /// Nothing is scheduled without a configured update trigger. In that case SetTag publishes at
    /// once rather than through ForwardTag.
    /// </summary>
    protected void TriggerUpdate(CancellationToken token, System.Action behaviour)
    {
      if (config.update.configured)
      {
        config.update.Monitor(token, (_) =>
        {
          if (stopping) return;
          behaviour?.Invoke();
          // After the caller's behaviour, the empty role is always forwarded as well.
          ForwardTag();
        });
      }
    }
    protected void WriteProcess(DXTask task, CancellationToken token, 
      Action<Dictionary<string, object>> writeBehaviour)
    {
      // The callback is stored on the task and later invoked by the write loop with a map of tag
      // name to value.
      task.writeBehaviour = writeBehaviour;
    }
    // Run writing tags in another thread
    protected void WriteTasksTag(CancellationToken token)
    {
      // Each pass drains every task's pending list under the lock, then keeps only the newest
      // value per tag name. [x=1@t1, x=2@t2, y=5@t1] becomes {x:2, y:5}, and equal timestamps keep
      // the earliest arrival. Cancellation makes WaitAsync throw outside the try block, which ends
      // the loop.
      Task.Run(async () =>
      {
          while (!token.IsCancellationRequested)
          {
            await writeTagSignal.WaitAsync(token);
            try
            {
              foreach (string tid in config.taskIdList)
              {
                List<TagData> resultTagData = new();
                if (writeTags.ContainsKey(tid))
                {
                  if (writeTags.TryGetValue(tid, out List<TagData> tagData))
                  {
                    lock (act)
                    {
                      resultTagData.AddRange(tagData);
                      writeTags[tid].Clear();
                    }
                  }

                  if (resultTagData.Any())
                  {
                    var writeData = resultTagData
                      .GroupBy(x => x.Name)
                      .Select(x => x.OrderByDescending(y => y.Timestamp).First())
                     .ToDictionary(item => item.Name, item => item.Value);

                    foreach (var kvp in writeData)
                    {
                        status.LogDebug($"Write tag {kvp.Key} = {kvp.Value}");
                    }  

                    // Every task sharing this id receives the same deduplicated map.
                    foreach (var writeTask in config.task.Where(task => task.id == tid))
                    {
                      writeTask.writeBehaviour?.Invoke(writeData);
                    }
                  }
                }
              } 
            } catch (Exception ex)
            {
              // An exception ends the current pass, skipping the remaining task ids, but the loop
              // keeps waiting for the next signal.
              status.LogError($"Failed to load {DEFAULT_ADDINNAME} write tag(s).\n{ex}");
            }
          }
      });
    }
    protected override void PublishCsvData()
    {
      foreach (var task in config.task)
      {
        task.csv.ForEach(csv => ImportCSVData(task, csv));
      }
    }
    protected void SetTag(string name, DateTime timestamp, 
      object value, string role = null, string taskId = null)
    {
      TagData newData = new(name, timestamp, value);
      SetTag(newData, role, taskId);
    }

    protected void SetTag(TagData data, List<string> roles, string taskId = null)
    {
      roles.ForEach(role => SetTag(data, role, taskId));
    }

    /// <summary>
    /// The task id falls back to the one set by the TriggerTask helpers. With an update trigger the
    /// value only goes into the store for later forwarding; otherwise the store resolves its output
    /// role, buffers it and publishes it at once, with no role sent as null.
    /// </summary>
    protected override void SetTag(TagData data, string role = null, string taskId = null)
    {
      if (data == null) return;

      string resolvedTaskId = taskId ?? PollingContext.CurrentUniqueTaskId;

      try
      {
        if (config.update.configured)
        {
          store.Write(data, role, resolvedTaskId);
        }
        else
        {
          string outRole = store.ResolveWriteRole(data.Name, role);
          store.AddBuffer(data, outRole);
          tags.Set(data, new SetOption() { role = Common.IsNoRole(outRole) ? null : outRole });
        }
      } 
      catch (Exception ex)
      {
        status.LogError($"Failed to set value for tag.\n{ex}");
      }
    }

    protected void SetTag(List<TagData> data, List<string> roles, string taskId = null)
    {
      roles.ForEach(role => SetTag(data, role, taskId));
    }
    /// <summary>
    /// Without an update trigger, tags are grouped by their resolved role and each group is
    /// published as one batch. For a→"A", b→"" and c→"A" that gives [a,c] with role A and [b] with
    /// no role. Null entries are dropped.
    /// </summary>
    protected void SetTag(List<TagData> data, string role = null, string taskId = null)
    {
      string resolvedTaskId = taskId ?? PollingContext.CurrentUniqueTaskId;
      try
      {
        if (config.update.configured)
        {
          store.Write(data, role, resolvedTaskId);
        }
        else
        {
          // Publish each resolved write role as its own batch.
          foreach (var grp in (data ?? new List<TagData>())
            .Where(x => x != null)
            .GroupBy(t => store.ResolveWriteRole(t.Name, role)))
          {
            List<TagData> batch = grp.ToList();
            store.AddBuffer(batch, grp.Key);
            tags.Set(batch, new SetOption() { role = Common.IsNoRole(grp.Key) ? null : grp.Key });
          }
        }
      }
      catch (Exception ex)
      {
        status.LogError($"Failed to set value for tag.\n{ex}");
      }
    }

    protected override void SetStatusTag(TagData data)
    {
      try
      {
        // With an update trigger, the status goes into the store and is also handed to tasks
        // without a role as trigger data.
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
      catch (Exception ex)
      {
        status.LogError($"Failed to set status.\n{ex}");
      }
    }

    protected override void NotifyStatusToTriggers(TagData data)
    {
      // Passing the empty role means only tasks with a blank role receive status changes.
      if (_tearingDown || stopping) return;
      ProcessOnTriggerData(new List<TagData>() { data }, "");
    }
    protected virtual void ForwardTag(JArray roles)
    {
      roles.ForEach(role => { ForwardTag(role.ToString()); });
    }
    /// <summary>
    /// Publishes the store's pending topics for one role and then refreshes oninit if the store
    /// asks for it. With redundancy on and no assigned tasks it returns before either step. Without
    /// a connected server only the no-connection warning is logged, once, and the oninit check
    /// still runs.
    /// </summary>
    protected virtual void ForwardTag(string role = "")
    {
      if (stopping || tags == null) return;

      try
      {
        HashSet<string> allowedTaskIds = null;
        if (IsRedundancyEnabled)
        {
          List<string> assignedUniqueTaskIds = redundancyManager.GetTasksAssignedToThisInstance();
          // No task assigned to this instance: nothing to forward.
          if (assignedUniqueTaskIds == null
             || !assignedUniqueTaskIds.Any())
            return;
          // Forward only tags owned by this instance's assigned tasks.
          allowedTaskIds = new HashSet<string>(assignedUniqueTaskIds);
        }

        // Skip forwarding while no server is connected; the store keeps accumulating.
        if (!tags.AnyConnected)
        {
          if (!_forwardNoConnLogged)
          {
            _forwardNoConnLogged = true;
            status?.LogWarning("Data forward skipped: no server is marked connected (status publishing may still work).");
          }
        }
        else
        {
          if (_forwardNoConnLogged)
          {
            _forwardNoConnLogged = false;
            status?.LogInformation("Data forward resumed: a server is marked connected.");
          }

          HashSet<string> topics = store.GetTopics();
          topics.Add(ForwardTopic);
          // While the publish gate is closed, only the onchange, oninit and forward topics are
          // published, and other topics stay in the store.
          List<string> missedTopic = new(topics.Where(topic => _publishGateOpen || topic == onchange || topic == oninit || topic == ForwardTopic));
          foreach (var data_pair in store.ReadTopicsAndClear(role, missedTopic, allowedTaskIds))
          {
            string payload = data_pair.Value;
            List<TagData> outTag = new() { new(data_pair.Key, DateTime.Now, payload) };
            // The first onchange payload after initializeTag is set is also published as oninit,
            // once.
            if (initializeTag && data_pair.Key.Equals(onchange))
            {
              outTag.Add(new(oninit, DateTime.Now, payload));
              initializeTag = false;
            }

            if (Common.IsNoRole(role))
            {
              tags.Set(outTag, new SetOption() { rawValueAsPayload = true, useMultipubTopic = true });
            }
            else 
            {
              tags.Set(outTag, new SetOption() { rawValueAsPayload = true, useMultipubTopic = true, role = role });
            }
          }
        }

        if (store.CheckOninitRefresh(role))
        {
            store.UpdateOninit(tags, role, allowedTaskIds);
        }
      }
      catch (Exception ex)
      {
        status?.LogException(ex, "Error in forwarding tag");
      }
    }
    /// <summary>
    /// A null default yields every tag with a null value stamped now. A non-blank default yields
    /// every tag with its own default stamped at the Unix epoch. An empty or whitespace default
    /// yields no tags.
    /// </summary>
    protected virtual List<TagData> GetTaskDefaults(DXTask task)
    {
      List<TagData> tagData = new();

      if (task.@default == null)
      {
        foreach (var tag in task.tagList)
        {
          // No default specified: write null as the tag value.
          tagData.Add(new(tag.name, DateTime.Now, null));
        }
      }
      else if (!string.IsNullOrWhiteSpace(task.@default))
      {
        foreach (var tag in task.tagList)
        {
          tagData.Add(new(tag.name, DateTime.UnixEpoch, tag.@default));
        }
      }
      return tagData;
    }
    protected virtual void WriteShutdownDefaults()
    {
      config.task.ForEach(task =>
      {
        store.WriteWithExistingRole(GetTaskDefaults(task), task.role);
      });
    }
    /// <summary>
    /// Marks the task uninitialized and offline, writes its defaults into the store under its role
    /// and publishes a snapshot of those names on the onchange topic. Defaults a and b are read
    /// back with the query {"a":null,"b":null}. With no defaults only the status changes.
    /// </summary>
    protected virtual void SetDeviceOffline(DXTask task)
    {
      SetTaskStatusCode(task, (byte)(StatusCode.Uninitialized));
      SetTaskStatus(task, false);
      List<TagData> defaults = GetTaskDefaults(task);
      if (defaults.Any())
      {
        store.Write(defaults, task.role);
        // Query every default tag name to build a full snapshot for this task.
        string invalidJson = JsonConvert.SerializeObject(defaults
          .Where(t => t != null && !string.IsNullOrWhiteSpace(t.Name))
          .GroupBy(t => t.Name)
          .ToDictionary(g => g.Key, g => (object)null));
        string cachejson = store.Read(invalidJson, task.role, "", true);
        if (!string.IsNullOrWhiteSpace(cachejson) && tags != null)
        {
          TagData data = new(onchange, DateTime.Now, cachejson);
          if (Common.IsNoRole(task.role))
          {
            tags.Set(data, new SetOption() { rawValueAsPayload = true, useMultipubTopic = true });
          }
          else 
          {
            tags.Set(data, new SetOption() { rawValueAsPayload = true, useMultipubTopic = true, role = task.role });
          }
        }
      }
    }

    /// <summary>
    /// When true, per-task connection state is reported to the watchdog.
    /// </summary>
    protected virtual bool TrackConnectionState => true;

    /// <summary>
    /// Forwards the connection state to the watchdog when <see cref="TrackConnectionState"/> is true.
    /// </summary>
    public override void SetTaskStatus(DXTask task, bool state)
    {
      // The base status update runs before the watchdog hears about the new connection state.
      base.SetTaskStatus(task, state);
      if (TrackConnectionState)
      {
        watchdog?.NotifyConnectionState(task.id, state);
      }
    }
  }
}
