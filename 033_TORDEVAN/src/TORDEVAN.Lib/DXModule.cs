/*
 * Runs a module as a hosted background service: it reads a JSON configuration and its CSV data
 * files, connects to a tag server, starts one job per configured task and keeps publishing status
 * tags. ExecuteAsync repeats a cycle of InitializeStartingObject, StartWork, a DoWork polling loop
 * and EndWork, and starts the cycle again when a Restart command arrives. File watchers and
 * commands set changeDetected; ConfigChange then either restarts in-process or hands over to a new
 * generation. In a handoff a successor process or service is started and the two instances
 * coordinate through marker files in a per-config swap directory, while named semaphores keep one
 * running instance per configuration file. The fields cmd, stopping and changeDetected are written
 * by callbacks and background loops and read by the main loop.
 */
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MQTTnet;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TORDEVAN
{
    /// <summary>
    /// Concrete modules supply the configuration, task and JSON types, StartTask and the DEFAULT_*
    /// properties. The constraints let ReadSetting build a DXConfig from a deserialized DXJson
    /// through Create, and let the status helpers iterate DXTask lists.
    /// </summary>
    public abstract class DXModule<DXConfig, DXTask, DXJson, DXTaskJson> : BackgroundService
        where DXConfig : IConfig<DXConfig, DXTask>, new()
        where DXTask : IConfigTask<DXTask>, new()
        where DXJson : BaseConfigJson<DXTaskJson>, new()
        where DXTaskJson : BaseConfigTaskJson
    {
        /// <summary>
        /// Seconds that PerformHandoff polls for the successor's stop marker before it gives up and
        /// removes the successor.
        /// </summary>
        private const int HANDOFF_READY_TIMEOUT_SEC = 60;
        /// <summary>
        /// After a failed handoff, new attempts with an unchanged config stamp are refused for this
        /// many seconds; RecordHandoffFailure sets the end of that window.
        /// </summary>
        private const int HANDOFF_BACKOFF_SEC = 60;
        // How long the successor waits for the displaced predecessor to write 'gone'
        // before taking over anyway.
        private const int HANDOFF_STOPPED_TIMEOUT_SEC = 30;

        // Modules that must free their exclusive resources (ports, device handles)
        // BEFORE the successor binds them override this to true.
        protected virtual bool ExclusiveResourceRestart => false;

        // Resource-release delay used after the predecessor has confirmed shutdown,
        // before the successor binds.
        protected virtual void WaitForExclusiveResourceRelease() => Thread.Sleep(1500);

        /// <summary>
        /// ConnectServer copies these topics into tags.customTopicsToSubscribe. The base getter
        /// builds a new empty set on every read.
        /// </summary>
        protected virtual HashSet<string> CUSTOMIZE_TOPICS => new HashSet<string>();

        protected readonly CommandLineOption cmdline;
        protected readonly ILogger logger;
        protected readonly IHostApplicationLifetime appLifetime;
        /// <summary>
        /// ExecuteAsync polls this after each DoWork call. Stop ends the host after EndWork;
        /// Restart reruns the whole cycle; Idle keeps looping.
        /// </summary>
        protected Command cmd;
        /// <summary>
        /// Recreated every cycle. Its token replaces the host token in ExecuteAsync, so cancelling
        /// it ends DoWork, the status trigger, ConfigChange and the task starts of that cycle.
        /// </summary>
        protected CancellationTokenSource cts;
        protected DXConfig config;
        protected Status status;
        protected Tags tags;
        /// <summary>
        /// Created once per module object and handed to the log provider in the constructor.
        /// InitializeStartingObject does not replace it, so the history survives in-process
        /// restarts.
        /// </summary>
        protected StatusHistory statusHistory = new StatusHistory(1000);
        /// <summary>
        /// Collects every status value written through SetStatusTag. FlushStateOninit publishes its
        /// snapshot as 'oninit', and EndWork also sends it as 'onchange'.
        /// </summary>
        private Store storeState = new(false, false, false);
        /// <summary>
        /// Reset at every cycle start and every MQTT connect; passed to status publishing and to
        /// the final flush.
        /// </summary>
        protected DateTime startupTime;
        //  Shutdown state:
        //   stopping      — graceful shutdown initiated; skips in-service tag writes.
        //   hasEndWork    — EndWork() has been run.
        //   bShutdown     — the host application should stop once EndWork completes.
        protected bool bShutdown = false;
        protected bool stopping = false;
        /// <summary>
        /// SetStatusTag checks this together with stopping; InitializeStartingObject clears it each
        /// cycle.
        /// </summary>
        protected bool _tearingDown = false;
        protected bool hasEndWork = false;
        // Exactly-once teardown gate for EndWork, which can be entered concurrently
        // from ExecuteAsync and StopAsync.
        private int _endWorkClaimed = 0;
        protected bool initializeTag = false;
        /// <summary>
        /// InitializeStartingObject does not reset this, so the status seeding in StartWork runs
        /// once per process, even across in-process restarts.
        /// </summary>
        private bool _statusSeeded = false;
        /// <summary>
        /// Volatile because file watcher callbacks and ProcessCommand set it from other threads
        /// while ConfigChange polls it.
        /// </summary>
        protected volatile bool changeDetected = false;
        protected RedundancyManager redundancyManager;
        protected bool isRedundancyEnabled = false;
        /// <summary>
        /// Holds either the base lock for this config or a per-generation lock. It is released
        /// early in EndWork so another instance can start while this one is still tearing down.
        /// </summary>
        private Semaphore _instanceLock;
        /// <summary>
        /// Set by StartWork when another process holds the lock. ExecuteAsync and StopAsync then
        /// skip EndWork, and ExecuteAsync only closes the connections.
        /// </summary>
        private bool _duplicateInstanceDetected = false;
        // Remembers the config-file stamp from the most recent failed handoff attempt so a
        // still-broken configuration is not retried every second; retrying resumes once the
        // configuration (or its CSV data files) actually change.
        private string _lastFailedConfigStamp;
        /// <summary>
        /// Incremented on each failed handoff and reset to zero when a handoff succeeds.
        /// </summary>
        private int _handoffFailCount = 0;
        protected volatile bool _forwardNoConnLogged = false;
        // Generation-swap state is coordinated through small marker files in a
        // host-owned directory.
        private string _swapDir;
        /// <summary>
        /// Set on the first SwapDir call, so the folder is resolved once per process. A null result
        /// is cached as well.
        /// </summary>
        private bool _swapDirResolved;
        // Cached spawn record (null when absent/expired/unreadable).
        private JObject _spawnMarker;
        /// <summary>
        /// Set by the first SpawnMarker call of a cycle. InitializeStartingObject clears it so each
        /// cycle reads the record again.
        /// </summary>
        private bool _spawnMarkerRead;
        // Live handle to the process we spawned, for cleanup if it never converges.
        private Process _successorProc;
        // Windows service to tear down if the successor never converges.
        private string _successorServiceName;
        /// <summary>
        /// Start of the 60-second grace window in which SuccessorAlive counts the successor as
        /// alive without other evidence.
        /// </summary>
        private DateTime _successorSpawnUtc;
        // True once this instance began a handoff, so teardown records the 'gone' marker.
        protected bool _handoffTeardown = false;
        // True while the lock held is the per-generation one; upgraded to the base lock
        // after displacing the predecessor.
        private bool _holdsGenerationLockOnly = false;
        // True once the predecessor has been displaced by this instance.
        private bool _predecessorDisplaced = false;
        /// <summary>
        /// Cleared while a successor waits for its predecessor to go and reopened after takeover.
        /// It is volatile because it is written from background takeover tasks.
        /// </summary>
        protected volatile bool _publishGateOpen = true;

        /// <summary>
        /// Set in ConnectServer only when some server has a priority above zero, and passed to the
        /// connection in BuildConnectorOption.
        /// </summary>
        protected string _configHash;
        protected string _redundancyUniqueGuid;

        /// <summary>
        /// Stores the host dependencies only. Status, tags and the token source are created per
        /// cycle in InitializeStartingObject.
        /// </summary>
        public DXModule(CommandLineOption _cmdline, ILogger<DXModule<DXConfig, DXTask, DXJson, DXTaskJson>> _logger, IHostApplicationLifetime _appLifetime)
        {
            cmdline = _cmdline;
            logger = _logger;
            appLifetime = _appLifetime;
            // Expose the rolling status history to the DX log provider.
            DxStatusHistoryLoggerProvider.ActiveHistory = statusHistory;
        }

        /// <summary>
        /// Resets the per-cycle state before each StartWork and creates fresh Status, Tags and
        /// token source objects. Verbose level 2 is used when there is no command line. The
        /// instance lock, swap directory cache and _statusSeeded are not reset here, so they carry
        /// over into an in-process restart.
        /// </summary>
        protected virtual void InitializeStartingObject()
        {
            stopping = false;
            _tearingDown = false;
            hasEndWork = false;
            _endWorkClaimed = 0;
            bShutdown = false;
            _handoffTeardown = false;
            _spawnMarkerRead = false;
            _spawnMarker = null;
            status = new Status(logger, cmdline == null ? 2 : cmdline.verbose, DEFAULT_MODULETYPE, DEFAULT_ADDINNAME, statusHistory);
            tags = new Tags();
            // Runs on every connect and reconnect, so CSV data and cached status reach the server
            // again after a link drop.
            tags.processOnConnect = () =>
            {
                OnMqttConnect();
            };
            initializeTag = true;
            cts = new CancellationTokenSource();
            cmd = Command.Idle;
            startupTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Order on connect: CSV data first, then status marked for republish, then the oninit
        /// snapshot. startupTime is reset so status reports time since the latest connect.
        /// </summary>
        protected virtual void OnMqttConnect()
        {
            PublishCsvData();
            status?.MarkForRepublish();
            FlushStateOninit();
            startupTime = DateTime.UtcNow;
        }

        #region  BackgroundService override
        /// <summary>
        /// Each pass of the outer loop is one full cycle. The host token is replaced by cts.Token,
        /// so host shutdown reaches the inner loop only through StopAsync, which cancels cts.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (true)
            {
                InitializeStartingObject();
                // From here on only cts controls the loop; the token passed in by the host is no
                // longer observed.
                stoppingToken = cts.Token;

                if (StartWork(stoppingToken))
                {
                    // Start tick handed to Common.GetConsistentDelay on every iteration, together
                    // with the current tick and the values 1000 and 200, to compute each wait.
                    var lastTick = DateTime.Now.Ticks;
                    while (!stoppingToken.IsCancellationRequested)
                    {
                        DoWork(stoppingToken);
                        // Stop sets bShutdown so EndWork stops the host. Restart leaves bShutdown
                        // false so the outer loop runs again after EndWork.
                        if (cmd == Command.Stop)
                        {
                            cmd = Command.Idle;
                            bShutdown = true;
                            break;
                        }
                        else if (cmd == Command.Restart)
                        {
                            break;
                        }
                        else
                            await Task.Delay(Common.GetConsistentDelay(lastTick, DateTime.Now.Ticks, 1000, 200), stoppingToken);
                    }
                }
                else if (_duplicateInstanceDetected)
                {
                    // Lost the single-instance lock race: drop the connections and stop
                    // the host without running the regular teardown.
                    try
                    {
                        // Short pause, then the connections opened by ConnectServer are closed
                        // without the rest of the teardown.
                        await Task.Delay(100);
                        status?.Disconnect();
                        tags?.Disconnect();
                    }
                    catch { }
                    // With status and tags nulled, later code that uses status?. or tags?. does
                    // nothing.
                    status = null;
                    tags = null;
                    bShutdown = true;
                    if (appLifetime != null)
                    {
                        appLifetime.StopApplication();
                    }
                    cmd = Command.Idle;
                    break;
                }
                else
                {
                    // Startup failed for another reason: EndWork still runs for cleanup and then
                    // stops the host because bShutdown is set.
                    bShutdown = true;
                }

                // Reached after Stop, Restart, cancellation or a failed start. If StopAsync
                // already claimed the teardown, this call only sets stopping, cancels and returns.
                await EndWork();

                // Only Restart loops. InitializeStartingObject then clears _endWorkClaimed, so the
                // next cycle's EndWork runs in full.
                if (cmd == Command.Restart)
                    continue;

                cmd = Command.Idle;
                break;
            }
        }

        //  Per-configuration instance lock name, optionally scoped to a generation.
        private string InstanceLockName(string generation)
        {
            // The path is normalised to a full, lowercase path with backslashes, so different
            // spellings of the same file give the same lock name; the MD5 hex keeps the name
            // short.
            string config = Path.GetFullPath(cmdline.config).ToLowerInvariant().Replace('/', '\\');
            string hash = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(config)));
            // On Windows the lock lives in the Global\ namespace so it is shared across sessions.
            string name = (Common.IsWindows() ? "Global\\" : "") + "DXModule_" + hash;
            // The generation suffix gives a separate lock that a spawned successor can hold while
            // its predecessor still owns the base one.
            if (!string.IsNullOrEmpty(generation)) name += "_" + generation;
            return name;
        }

        private static Semaphore TakeNamedLock(string name)
        {
            // Initial and maximum count of 1: WaitOne(0) succeeds only for the first holder and
            // fails at once for others. The held semaphore stays open in _instanceLock until it is
            // released.
            var sem = new Semaphore(1, 1, name);
            if (sem.WaitOne(0)) return sem;
            sem.Dispose();
            return null;
        }

        //  Normal path: take the per-config lock directly. A spawned successor with a
        //  fresh spawn marker may instead hold a per-generation lock when the base lock
        //  is busy, until it displaces the predecessor.
        private bool TryAcquireInstanceLock()
        {
            try
            {
                // First choice is the base lock for this configuration.
                _instanceLock = TakeNamedLock(InstanceLockName(null));
                if (_instanceLock != null)
                {
                    _holdsGenerationLockOnly = false;
                    return true;
                }
                // Fallback only for a process started with a generation whose spawn record still
                // exists and is within its deadline.
                if (!string.IsNullOrEmpty(cmdline.generation) && HasFreshSpawnMarker())
                {
                    _instanceLock = TakeNamedLock(InstanceLockName(cmdline.generation));
                    if (_instanceLock != null) { _holdsGenerationLockOnly = true; return true; }
                }
                // Base lock busy and no usable generation path: treated as a duplicate instance.
                return false;
            }
            catch (Exception)
            {
                //  If the named-lock machinery throws, prefer starting over failing to start.
                return true;
            }
        }

        // ---------------- generation-swap markers ----------------

        // Generation id used when no generation was given on the command line.
        private static readonly string BASELINE_GEN = "g" + new string('0', 23);

        /// <summary>
        /// Instances started without -g share the baseline id. It sorts below minted ids: 'g' and
        /// 23 zeros against 'g0638…' differs at the third character, and '0' comes before '6'.
        /// </summary>
        private string GenId()
        {
            if (!string.IsNullOrEmpty(cmdline?.generation))
                return cmdline.generation;
            return BASELINE_GEN;
        }

        //  The cached spawn record for this generation. Null when absent, expired,
        //  or unreadable.
        private JObject SpawnMarker()
        {
            // Cached per cycle, so every caller in a cycle sees the same record, even after an
            // expired one has been deleted.
            if (_spawnMarkerRead) return _spawnMarker;
            _spawnMarkerRead = true;
            // Only a process started with a generation can have a spawn record.
            if (string.IsNullOrEmpty(cmdline?.generation)) { _spawnMarker = null; return null; }
            try
            {
                var raw = ReadMarker(GenId(), "spawn");
                if (string.IsNullOrEmpty(raw)) { _spawnMarker = null; return null; }
                var m = JObject.Parse(raw);
                // A missing or zero deadline skips the expiry check. Example: a record written
                // with a deadline 150 s ahead is deleted by a successor that starts 200 s later,
                // and that successor then starts as a normal instance.
                long deadline = m["deadlineTicksUtc"]?.ToObject<long?>() ?? 0L;
                if (deadline > 0 && DateTime.UtcNow.Ticks > deadline)
                {
                    DeleteMarker(GenId(), "spawn");
                    status?.LogInformation("Expired hand-over record discarded, starting normally.");
                    _spawnMarker = null; return null;
                }
                return _spawnMarker = m;
            }
            catch (Exception e)
            {
                status?.LogWarning("Cannot read hand-over record, starting normally. " + e.Message);
                _spawnMarker = null; return null;
            }
        }

        private bool HasFreshSpawnMarker() => SpawnMarker() != null;

        //  Swap the generation lock for the base lock; the guard lock is released last.
        private void UpgradeToBaseInstanceLock()
        {
            // Nothing to do when the base lock is already held.
            if (!_holdsGenerationLockOnly) return;
            try
            {
                // The base lock is taken before the generation lock is released, so this process
                // holds a lock at every moment.
                var baseSem = TakeNamedLock(InstanceLockName(null));
                if (baseSem == null)
                {
                    // The instance keeps running on the generation lock.
                    status?.LogWarning("Another instance still holds the single-instance lock for this configuration.");
                    return;
                }
                var guard = _instanceLock;
                _instanceLock = baseSem;
                _holdsGenerationLockOnly = false;
                try { guard?.Release(); } catch { }
                try { guard?.Dispose(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Release errors, such as a semaphore already at its maximum count, are ignored. The field
        /// is cleared so a second call does nothing.
        /// </summary>
        private void ReleaseInstanceLock()
        {
            if (_instanceLock != null)
            {
                try { _instanceLock.Release(); } catch { }
                try { _instanceLock.Dispose(); } catch { }
                _instanceLock = null;
            }
            _holdsGenerationLockOnly = false;
        }
        #endregion

        #region implementation of DXModule
        /// <summary>
        /// Startup steps in order: license carry-over, config, connection, instance lock,
        /// predecessor port release, task start, redundancy, status seeding and publishing, change
        /// monitoring, and the successor handshake. Returns true only when all of them ran. A
        /// spawned successor that fails writes a fail marker so the waiting predecessor stops
        /// polling.
        /// </summary>
        private bool StartWork(CancellationToken stoppingToken)
        {
            var started = false;
            // Reason startup failed, if it did; reported to the launcher through the fail marker.
            string failReason = null;
            try
            {
                InheritLicenseDeadlineFromPredecessor();     // carry license window before config/license reads
                if (!ReadSetting())                      //  Step 1: configuration
                {
                    failReason = "the configuration could not be read (it is missing, empty, or has a syntax error).";
                }
                else if (!ConnectServer(stoppingToken))          //  Step 2: connect
                {
                    failReason = "could not connect to the server/broker.";
                }
                else
                {
                    //  Brief settle before contending for the single-instance lock.
                    Thread.Sleep(500);

                    //  Step 3: acquire the per-config instance lock.
                    if (!TryAcquireInstanceLock())
                    {
                        // The lock is contended after connecting, so a losing instance holds a
                        // connection; ExecuteAsync's duplicate branch closes it.
                        status.LogWarning("Another instance of " + DEFAULT_ADDINNAME + " with the same configuration is already running. This instance will be stopped.");

                        _duplicateInstanceDetected = true;
                        return false;
                    }

                    //  A spawned successor that needs exclusive resources first asks the
                    //  predecessor to release them.
                    (string spawnNonce, string predecessor) = ReadSpawnInfo();
                    // Only for a spawned successor with both nonce and predecessor whose module
                    // needs exclusive resources. Otherwise the predecessor is told to stop later,
                    // in BeginSuccessorHandshake.
                    if (predecessor != null && ExclusiveResourceRestart)
                    {
                        ReleasePredecessorForPortHandover(spawnNonce, predecessor, stoppingToken);
                    }

                    ModuleBuilder(stoppingToken);           //  Step 4: start tasks
                    InitializeRedundancy(stoppingToken);

                    //  Seed the status tags once: a successor reuses the cached status,
                    //  a fresh start clears it.
                    if (!_statusSeeded)
                    {
                        _statusSeeded = true;
                        // A successor keeps the existing onstatus and onlevel topics and seeds
                        // status from them. A fresh start clears both with empty raw payloads.
                        if (predecessor != null)
                        {
                            status?.Seed();
                        }
                        else
                        {
                            tags?.Set(new TagData("onstatus", DateTime.Now, ""), new SetOption { rawValueAsPayload = true, useMultipubTopic = true });
                            tags?.Set(new TagData("onlevel", DateTime.Now, ""), new SetOption { rawValueAsPayload = true, useMultipubTopic = true });
                        }
                    }

                    SeedDataStore();
                    PublishStatus(stoppingToken);

                    FlushStateOninit();
                    SetupConfigChangeMonitor();

                    // Called without await, so it runs as a background loop on the cycle token
                    // once it reaches its first delay.
                    ConfigChange(stoppingToken);

                    // Runs last, so the predecessor is asked to stop only after this instance has
                    // finished starting.
                    BeginSuccessorHandshake(spawnNonce, predecessor, stoppingToken);
                    started = true;
                }

            }
            catch(Exception e)
            {
                // The exception message becomes the reason that is written to the fail marker.
                failReason = e.Message;
                status.LogDebug(string.Format("Failed to start {0}.\n{1}", DEFAULT_ADDINNAME, e));
            }
            // Only a spawned successor with a live spawn record reports the failure.
            // _handoffTeardown is set when the predecessor was not yet displaced, so EndWork skips
            // the final task status and writes this generation's gone marker.
            if (failReason != null && HasFreshSpawnMarker())
            {
                //  Fail fast: publish the fail reason immediately so the launcher stops waiting.
                WriteFailMarker(failReason);
                _handoffTeardown = !_predecessorDisplaced;
                started = false;
            }
            hasEndWork = false;
            return started;
        }

        /// <summary>
        /// ExecuteAsync calls this about once a second. The base version only creates a delay on
        /// the token.
        /// </summary>
        protected virtual void DoWork(CancellationToken token)
        {
            Task.Delay(100, token);
        }

        /// <summary>
        /// Redundancy is on when any server has priority above zero. Task ids come from
        /// uniqueTaskIdList when it is set, otherwise from each task's uniqueTaskId. A failure is
        /// logged and redundancy is switched off so the module runs alone.
        /// </summary>
        protected virtual void InitializeRedundancy(CancellationToken token)
        {
            // Check if redundancy is enabled (priority > 0)
            isRedundancyEnabled = config.servers.Any(s => s.priority > 0);

            if (!isRedundancyEnabled)
            {
                return;
            }

            try
            {
                var taskIds = config.uniqueTaskIdList ?? new HashSet<string>(config.task.Select(t => t.uniqueTaskId));

                // Gets the same normalised config hash that ConnectServer computes, so peers with
                // matching configurations share it.
                redundancyManager = new RedundancyManager(GetJsonFileHashCode(), GetUniqueId(), config.projects, Assembly.GetEntryAssembly()?.GetName().Name, _redundancyUniqueGuid);

                redundancyManager.Initialize(tags, status, token, taskIds);
                redundancyManager.StartHeartbeat();

                redundancyManager.OnActiveNodesChanged += (activeNodes) =>
                {
                    status.LogDebug($"Active redundancy nodes: {string.Join(", ", activeNodes)}");
                };
            }
            catch (Exception ex)
            {
                status.LogException(ex, "Failed to initialize redundancy");
                isRedundancyEnabled = false;
            }
        }

        protected string ConfigHash => redundancyManager?.ConfigHash;
        protected string RedundancyUniqueGuid => redundancyManager?.UniqueGuid;

        /// <summary>
        /// Without active redundancy every task runs locally.
        /// </summary>
        protected virtual bool IsTaskAssignedToThisInstance(string taskId)
        {
            if (!isRedundancyEnabled || redundancyManager == null)
            {
                return true;
            }

            return redundancyManager.IsTaskAssignedToThisInstance(taskId);
        }


        protected bool IsRedundancyEnabled => isRedundancyEnabled && redundancyManager != null;

        protected string InstanceId => redundancyManager?.InstanceId ?? "unknown";

        protected List<string> GetActiveInstances()
        {
            return redundancyManager?.GetActiveInstances() ?? new List<string>();
        }
        /// <summary>
        /// Host shutdown path: cancels the cycle and runs EndWork here, because ExecuteAsync may be
        /// waiting. The claim in EndWork lets only one of the two callers do the teardown.
        /// Duplicates skip this; their connections were already closed in ExecuteAsync.
        /// </summary>
        public override async Task StopAsync(CancellationToken stoppingToken)
        {
            if (!_duplicateInstanceDetected)
            {
                cts?.Cancel();
                await EndWork();
            }
            await base.StopAsync(stoppingToken);
        }

        /// <summary>
        /// Every caller sets stopping and cancels, even one that then returns early. Teardown
        /// order: instance lock, StopTask, watchers, redundancy, final status tags, unregister,
        /// flush, disconnect, port wait, gone marker, and host stop.
        /// </summary>
        protected virtual async Task EndWork()
        {
            // Set before the claim, so status publishing and per-event status writes stop at once.
            stopping = true;
            cts?.Cancel();
            //  The claim is atomic before the first await, so exactly one caller runs the teardown.
            if (System.Threading.Interlocked.Exchange(ref _endWorkClaimed, 1) == 1) return;
            hasEndWork = true;

            //  Free the per-config instance lock early so another instance can start
            //  acquiring while this one is still tearing down.
            ReleaseInstanceLock();

            StopTask();                                       //  module hook
            DisposeConfigChangeMonitor();

            //  Stop redundancy before disconnecting from servers.
            if (redundancyManager != null)
            {
                try
                {
                    redundancyManager.Shutdown();
                    redundancyManager = null;
                }
                catch (Exception ex)
                {
                    status?.LogDebug($"Error shutting down redundancy: {ex}");
                }
            }

            // Skipped in a handoff teardown: task status is left as last published and no final
            // snapshot is sent.
            if (!_handoffTeardown)
            {
                //  Mark all tasks as stopped
                config?.task?.ForEach(x => { SetTaskStatusCode(x, 0); SetTaskStatus(x, false); });
                // The accumulated store is published once as onchange here and once as oninit by
                // FlushStateOninit.
                string strOnChange = storeState.Read(); //  READ ON CHANGE
                if (!string.IsNullOrWhiteSpace(strOnChange) && tags != null) tags.Set(new TagData("onchange", DateTime.Now, strOnChange), new SetOption { rawValueAsPayload = true, useMultipubTopic = true });
                FlushStateOninit();
            }

            status?.LogInformation("Disconnecting and closing DX " + DEFAULT_ADDINNAME + "...");
            if (tags != null)
            {
                try { tags.UnregisterAll(); status?.LogSuccess("Disconnected from server."); }
                catch (Exception) { status?.LogDebug("Failed to disconnect from server."); }
            }

            status?.LogInformation("DX " + DEFAULT_ADDINNAME + " stopped.");
            // Runs only with a loaded config, because it needs config.id. The startup time and the
            // value 1500 are passed to Status.Flush.
            if (config != null) status?.Flush(config.id, startupTime, 1500);
            await Task.Delay(100);

            try
            {
                status?.Disconnect();
                tags?.Disconnect();
            }
            catch (Exception ex)
            {
                status?.LogException(ex, "Failed to disconnect status.");
            }

            //  Port handover: give the OS time to release exclusive resources before
            //  the successor binds them.
            if (_handoffTeardown && ExclusiveResourceRestart)
            {
                WaitForExclusiveResourceRelease();
            }

            // Written after the connections are closed; the successor polls for this file before
            // it binds or takes over.
            if (_handoffTeardown) WriteGoneMarker();
            if (bShutdown && appLifetime != null)
            {
                appLifetime.StopApplication();
            }
        }

        protected virtual void ModuleBuilder(CancellationToken token) {
            try {
                RunTaskAsync(token);
            } catch (Exception e) {
                status.LogError("Failed to run task(s). Please restart again.\n" + e.ToString());
            }
        }

        protected virtual string LOAD_TASK_MSG(DXTask task)
        {
            return "Loading " + DEFAULT_ADDINNAME + " " + task.id + " (desc:" + task.desc + "...";
        }

        protected virtual void PublishCsvData() 
        {
            foreach (var task in config.task)
            {
                task.csv.ForEach(filename => {
                    foreach (var project in config.projects)
                    {
                        tags.Set(new TagData($"xda.csv://{project}.{Assembly.GetEntryAssembly().GetName().Name}.{GetUniqueId()}/{project}/{Path.GetFileName(filename)}", DateTime.Now, GetCSVString(filename, task.id)),
                            new SetOption { useRawTopic = true, rawValueAsPayload = true });
                    }
                });                
            }
        }

        //  Return the CSV data with tag names composed for this configuration and task
        protected string GetCSVString(string filename, string taskid)
        {
            // FileShare.ReadWrite allows reading while another process has the file open for
            // writing. The encoding comes from JsonFile.DetectEncoding.
            using var reader = new StreamReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), JsonFile.DetectEncoding(filename));

            var errorMsg = new List<StatusMessage>();
            // This local hides the config field; the module config is reached as this.config
            // below. Headers match in lowercase with spaces turned into underscores, rows that are
            // blank or only NUL characters are skipped, missing fields are tolerated and values
            // are trimmed.
            var config = new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                PrepareHeaderForMatch = args => args.Header?.ToLower().Trim().Replace(" ", "_"),
                ShouldSkipRecord = args => args.Row.Parser.Record.All(x => string.IsNullOrWhiteSpace(x) || x == "\0"),
                MissingFieldFound = args => { },
                HeaderValidated = args => { var f = args.InvalidHeaders.Any(); },
                TrimOptions = TrimOptions.Trim,
                BadDataFound = args =>
                {
                    errorMsg.Add(new StatusMessage { Type = StatusType.Debug, Message = "[dbug]Data file " + filename + ": Bad data found for field " + args.Field + " from raw record " + args.RawRecord + "." });
                }
            };

            List<Dictionary<string, string>> rawRecords;
            using (var csv = new CsvHelper.CsvReader(reader, config))
            {
                // Read header
                csv.Read();
                // The first row is taken as the header. HeaderRecord keeps the original header
                // text, so the output keeps the source spelling.
                csv.ReadHeader();
                var headers = csv.HeaderRecord;

                rawRecords = new List<Dictionary<string, string>>();
                while (csv.Read())
                {
                    var row = new Dictionary<string, string>();
                    // Every row is filled in header order with the raw header text as keys, so all
                    // rows share one key order.
                    foreach (var header in headers!)
                    {
                        row[header] = csv.GetField(header);
                    }
                    rawRecords.Add(row);
                }
            }

            //  Modify the Name field in the raw records
            foreach (var record in rawRecords)
            {
                // Only 'name', or failing that 'Name', is rewritten; a 'NAME' column stays as it
                // is. Example: config id 'A', task 't1', value 'temp' becomes
                // Common.ComposeTagName('A', 't1', 'temp').
                if (record.ContainsKey("name"))
                {
                    record["name"] = Common.ComposeTagName(this.config.id, taskid, record["name"]);
                }
                else if (record.ContainsKey("Name"))
                {
                    record["Name"] = Common.ComposeTagName(this.config.id, taskid, record["Name"]);
                }
            }

            //  Write modified records as CSV to memory
            using var stringWriter = new StringWriter(new StringBuilder());
            using var writer = new CsvHelper.CsvWriter(stringWriter, CultureInfo.InvariantCulture);
            // A file with a header but no data rows gives an empty string. Otherwise the header
            // comes from the first row's keys, which are in source header order.
            if (rawRecords.Any())
            {
                //  Write header with fields from "rawRecords" dictionary
                foreach (var header in rawRecords[0].Keys)
                {
                    writer.WriteField(header);
                }
                writer.NextRecord();

                //  Write raw data
                foreach (var record in rawRecords)
                {
                    foreach (var field in record.Values)
                        writer.WriteField(field);

                    writer.NextRecord();
                }
            }
            writer.Flush();

            return stringWriter.ToString();
        }

        /// <summary>
        /// List.ForEach with an async lambda starts every task without waiting, so this method
        /// returns before they run. Each lambda calls StartTask on the thread pool, writes code 1
        /// and true or code 0 and false, and then republishes the oninit snapshot.
        /// </summary>
        protected void RunTaskAsync(CancellationToken token)
        {
            if (config.task.Any())
            {
                config.task.ForEach(async x =>
                {
                    LOAD_TASK_MSG(x);

                    //  Add a small stagger so sibling tasks do not start at the same moment.
                    await Task.Delay(10 * (x.index + 1));

                    // The stagger above is 10 ms times (index + 1): index 0 waits 10 ms and index
                    // 3 waits 40 ms.
                    try
                    {
                    await Task.Run(() =>
                    {
                        var started = false;
                        try
                        {
                            // An exception from StartTask counts as a failed start and is logged
                            // as a warning.
                            started = StartTask(x, token);
                        }
                        catch (Exception ex)
                        {
                            started = false;
                            status.LogWarning($"Task start failed: {ex.Message}");
                        }
                        if (started)
                        {
                            SetTaskStatusCode(x, 1);
                            SetTaskStatus(x, true);
                        }
                        else
                        {
                            SetTaskStatusCode(x, 0);
                            SetTaskStatus(x, false);
                        }
                        FlushStateOninit();
                    }, token);
                    }
                    catch (OperationCanceledException) { }
                });
            }
            else
                status.LogWarning("No configuration(s) set up for module " + DEFAULT_ADDINNAME + ".");
        }
        /// <summary>
        /// Module hook that starts one task and returns true when it runs. It is called on pool
        /// threads, possibly for several tasks at once.
        /// </summary>
        protected abstract bool StartTask(DXTask task, CancellationToken token);

        /// <summary>
        /// Hook run early in EndWork, right after the instance lock is released and before the
        /// watchers and redundancy stop.
        /// </summary>
        protected virtual void StopTask()
        {

        }

        protected abstract ModuleType DEFAULT_MODULETYPE { get; }
        protected abstract string DEFAULT_ADDINNAME { get; }
        /// <summary>
        /// Content that EnsureCsvConfig writes into a data CSV that is missing or whitespace-only.
        /// </summary>
        protected abstract string CSV_DEFAULT_CONTENT { get; }

        /// <summary>
        /// Initial watchers, so DisposeConfigChangeMonitor has objects to dispose before the first
        /// setup.
        /// </summary>
        private FileSystemWatcher jsonwatcher = new();
        private FileSystemWatcher csvwatcher = new();

        /// <summary>
        /// Both watchers are rebuilt every cycle after the old ones are disposed. They watch only
        /// the config folder itself, not subfolders, and set changeDetected for ConfigChange to
        /// debounce.
        /// </summary>
        private void SetupConfigChangeMonitor()
        {
            DisposeConfigChangeMonitor();
            jsonwatcher = new FileSystemWatcher(Path.GetDirectoryName(cmdline.config), "*.json");
            jsonwatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime;
            //  Only the shared config or this instance's own config triggers a change.
            jsonwatcher.Changed += (sender, e) =>
            {
                // Case-sensitive comparison against 'dx.json' and the config file name.
                if (e.Name.Equals("dx.json") || e.Name.Equals(Path.GetFileName(cmdline.config)))
                    changeDetected = true;
            };
            jsonwatcher.EnableRaisingEvents = true;

            csvwatcher = new FileSystemWatcher(Path.GetDirectoryName(cmdline.config), "*.csv");
            //  Only the CSV files used by this configuration trigger a change.
            csvwatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime;
            // Matches only when the event's full path equals an entry of config.csvList exactly.
            csvwatcher.Changed += (sender, e) => { if (config.csvList.Contains(e.FullPath)) changeDetected = true; };
            csvwatcher.EnableRaisingEvents = true;
        }

        private void DisposeConfigChangeMonitor()
        {
            try { jsonwatcher?.Dispose(); } catch { }
            try { csvwatcher?.Dispose(); } catch { }
        }

        /// <summary>
        /// Background loop for one cycle. A change starts a 5-second countdown; if another change
        /// arrives during it, the handoff is skipped and the next pass starts a new countdown.
        /// PerformHandoff then stops this instance, ends the loop on cancel, requests an in-process
        /// restart, or keeps serving; KeepServing matches no case, so the loop goes on.
        /// </summary>
        protected virtual async Task ConfigChange(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                if (changeDetected)
                {
                    changeDetected = false;
                    int timer = 5;
                    // Example: a change at t=0 logs 5, 4, 3, 2, 1 one second apart. A save at t=2
                    // sets changeDetected again, the loop exits, and the check below skips the
                    // handoff.
                    while (!token.IsCancellationRequested && changeDetected == false && timer > 0)
                    {
                        status.LogWarning($"Changes are detected, restarting in {timer--}s.");
                        await Task.Delay(TimeSpan.FromSeconds(1));
                    }
                    if (changeDetected == false && !token.IsCancellationRequested)
                    {
                        switch (await PerformHandoff(token))
                        {
                            case HandoffResult.HandedOff:
                                //  Generation handoff: this instance stops.
                                status.LogInformation("Handover complete, stopping this instance.");
                                _handoffTeardown = true;
                                // Stop makes ExecuteAsync set bShutdown, so EndWork ends the host
                                // after writing the gone marker.
                                cmd = Command.Stop;
                                return;
                            case HandoffResult.Cancelled:
                                return;
                            case HandoffResult.FallBackInProcess:
                                //  No swap dir — in-process restart.
                                status.LogInformation("Restarting module configuration");
                                // Restart breaks ExecuteAsync's inner loop; this loop keeps
                                // polling until EndWork cancels the token.
                                cmd = Command.Restart;
                                break;
                        }
                    }
                }
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        }

        // ---------------- shared generation handoff ----------------

        private enum HandoffResult { HandedOff, KeepServing, FallBackInProcess, Cancelled }

        private DateTime _handoffBackoffUntil = DateTime.MinValue;

        /// <summary>
        /// 'g', then the UTC ticks padded to 19 digits, then 4 hex characters. The fixed width
        /// makes ordinal order follow creation time, which ReconcileOlderGenerations relies on.
        /// Example: ticks 638000000000000000 give 'g0638000000000000000' plus four hex characters.
        /// </summary>
        private static string MintGeneration()
        {
            return "g" + DateTime.UtcNow.Ticks.ToString("D19", CultureInfo.InvariantCulture) + RandHexLower(2);
        }

        /// <summary>
        /// 32 lowercase hex characters from 16 random bytes. Written into the spawn record, and
        /// expected back from the successor in this generation's stop marker.
        /// </summary>
        private static string MintNonce()
        {
            return RandHexLower(16);
        }

        private static string RandHexLower(int nbytes)
        {
            var bytes = new byte[nbytes];
            RandomNumberGenerator.Fill(bytes);
            return Convert.ToHexString(bytes).ToLowerInvariant();
        }

        //  Starts a successor with the new configuration and waits for it to signal
        //  readiness. Falls back to an in-process restart when no swap dir is available.
        private async Task<HandoffResult> PerformHandoff(CancellationToken token)
        {
            // Predecessor side of the handoff: check the swap folder and backoff, take
            // handoff.lock, write the new generation's spawn record, launch the successor, and
            // poll each second for a stop marker that carries the nonce. On success the lock and
            // the successor's spawn record stay for the successor to remove; every other exit
            // removes the successor and the lock.
            if (token.IsCancellationRequested) return HandoffResult.Cancelled;
            if (SwapDir() == null) return HandoffResult.FallBackInProcess;
            var oldGen = GenId();
            var configStamp = ConfigLastWriteStamp();

            //  Back off after a failed attempt until the config changes.
            if (DateTime.UtcNow < _handoffBackoffUntil && configStamp == _lastFailedConfigStamp)
            {
                // Backoff holds only while the stamp is unchanged; saving the config or any listed
                // CSV changes the stamp and allows a new attempt at once.
                status.LogWarning("Backing off after a failed successor. Fix the configuration and save again.");
                    
                return HandoffResult.KeepServing;
            }

            //  One handoff at a time per config (exclusive create).
            //  A dead/expired lock is reclaimed once.
            if (!TryCreateExclusive("handoff.lock", HandoffLockContent(), out var lockPath, out var lockCollision))
            {
                // Creation failed for a reason other than an existing file, so the marker protocol
                // cannot be used here.
                if (!lockCollision)
                {
                    status.LogWarning("Cannot create handoff lock, restarting in-process.");
                    return HandoffResult.FallBackInProcess;
                }
                // An existing lock is removed only when it is past its 90-second deadline or
                // unreadable, and creation is then tried once more. A live lock or a second
                // collision skips this attempt.
                if (!TryReclaimStaleHandoffLock(lockPath) || !TryCreateExclusive("handoff.lock", HandoffLockContent(), out lockPath, out var stillColliding))
                {
                    status.LogWarning("Handoff already in progress, skipping.");
                    return HandoffResult.KeepServing;
                }
            }

            var newGen = MintGeneration();
            var nonce = MintNonce();
            // Tells the finally block whether to clean up; set only after a stop marker with the
            // right nonce.
            var handedOff = false;
            try
            {
                // Spawn record for the successor; the nonce authorizes its stop signal.
                WriteMarker(newGen, "spawn", new JObject {
                    ["nonce"] = nonce, ["predecessor"] = oldGen,
                    ["deadlineTicksUtc"] = DateTime.UtcNow.AddSeconds(150).Ticks,
                    // Carry the license window to the successor.
                    ["licenseExpireTicks"] = Tag.LicenseExpireTicks
                }.ToString(Formatting.None));

                // The spawn record is written before launch so the successor finds it at startup.
                // Its 150-second deadline outlasts the 60-second readiness wait.
                if (!await SpawnSuccessor(newGen))
                {
                    status.LogError("Failed to launch successor, keeping current instance.");
                    RecordHandoffFailure(configStamp);
                    return HandoffResult.KeepServing;
                }
                status.LogInformation("Launched successor ID " + newGen);

                var deadline = DateTime.UtcNow.AddSeconds(HANDOFF_READY_TIMEOUT_SEC);
                while (DateTime.UtcNow < deadline)
                {
                    if (token.IsCancellationRequested) return HandoffResult.Cancelled;

                    //  The successor signals readiness by writing our 'stop' marker with the nonce.
                    var stopContent = ReadMarker(oldGen, "stop");
                    // A stop marker with the wrong content is deleted and polling goes on, so only
                    // the nonce from this spawn completes the handoff.
                    if (stopContent != null)
                    {
                        if (StopNonceValid(stopContent, nonce))
                        {
                            // Only the stop marker is removed; the successor deletes its spawn
                            // record and handoff.lock during its takeover.
                            DeleteMarker(oldGen, "stop");
                            _handoffFailCount = 0;
                            handedOff = true;
                            status.LogInformation("Successor is up, handing over.");
                            return HandoffResult.HandedOff;
                        }
                        status.LogWarning("Ignored stop signal with invalid token.");
                        DeleteMarker(oldGen, "stop");
                    }
                    // Checked every second: an exited process, a stopped Windows service, or a
                    // missing info marker after 60 s ends the wait early, with the fail marker's
                    // reason when there is one.
                    if (!SuccessorAlive(newGen))
                    {
                        var reason = ReadFailReason(newGen);
                        var why = reason != null ? " Reason: " + reason : " (likely a bad configuration).";
                        status.LogError("Successor failed to start, keeping current instance on the previous configuration. Fix the configuration and save again." + why);
                        RecordHandoffFailure(configStamp);
                        return HandoffResult.KeepServing;
                    }
                    // Cancellation during the wait returns Cancelled; the finally block still
                    // removes the successor.
                    try { await Task.Delay(1000, token); } catch (OperationCanceledException) { return HandoffResult.Cancelled; }
                }
                //  Successor never became ready in time.
                {
                    var reason = ReadFailReason(newGen);
                    var why = reason != null ? " Reason: " + reason : "";
                    status.LogError($"Successor not ready in {HANDOFF_READY_TIMEOUT_SEC}s, keeping current instance and removing it. Fix the configuration and save again.{why}");
                }
                RecordHandoffFailure(configStamp);
                return HandoffResult.KeepServing;
            }
            catch (Exception e)
            {
                status.LogError("Handoff failed, keeping current instance. " + e.Message);
                RecordHandoffFailure(configStamp);
                return HandoffResult.KeepServing;
            }
            finally
            {
                //  Every failed/cancelled path tears down the successor and releases the lock.
                if (!handedOff)
                {
                    // Removes all six marker kinds of the new generation, then kills, uninstalls
                    // or stops whatever was launched.
                    try { CleanupSuccessor(newGen); } catch { }
                    DeleteRawMarker("handoff.lock");
                }
            }
        }

        //  Launch the successor: a console process, a Windows service, or a detached
        //  service-manager command, depending on the operating mode.
        private async Task<bool> SpawnSuccessor(string newGen)
        {
            // Spawn time and handles are reset first, so SuccessorAlive and CleanupSuccessor act
            // only on this launch. Console mode runs the current executable; Windows service mode
            // installs a generation-specific service; other service modes start an instance
            // through dxservice and return true once the command is issued.
            _successorSpawnUtc = DateTime.UtcNow;
            _successorProc = null;
            _successorServiceName = null;
            //  Always respawn with the original config argument.
            var configPath = cmdline.config;
            bool isServiceMode = cmdline.mode == OperatingMode.Service;
            try
            {
                if (!isServiceMode)
                {
                    // Full path, because the child's working directory is set to the config
                    // folder.
                    var file = Path.GetFullPath(configPath);
                    var dx = new ProcessStartInfo
                    {
                        FileName = Module.ProcessPath,
                        UseShellExecute = Common.IsWindows(),
                        CreateNoWindow = false,
                        WorkingDirectory = Path.GetDirectoryName(file) ?? ""
                    };
                    dx.ArgumentList.Add($"-v={cmdline.verbose}");
                    dx.ArgumentList.Add("-s=c");
                    dx.ArgumentList.Add("-c=" + file);
                    dx.ArgumentList.Add("-g=" + newGen);
                    _successorProc = Process.Start(dx);
                    return _successorProc != null;
                }
                else if (Common.IsWindows())
                {
                    // The service config is built for the new generation so its name differs from
                    // the running service; the name is kept for cleanup.
                    var ssInfo = Module.GetServiceConfig(new CommandLineOption { config = configPath, verbose = cmdline.verbose, mode = OperatingMode.Service, generation = newGen }, DEFAULT_ADDINNAME, "DX " + DEFAULT_ADDINNAME);
                    if (ssInfo == null) return false;
                    _successorServiceName = ssInfo.name;
                    return new ServiceInstaller(ssInfo).Install(true);
                }
                else
                {
                    var processName = Module.ProcessName;
                    var configFile = Path.GetFileName(configPath);
                    RunDetachedCommand("dxservice", "start", processName, configFile, newGen);
                    await Task.CompletedTask;
                    return true;
                }
            }
            catch (Exception e)
            {
                status.LogError("Cannot spawn successor. " + e.Message);
                return false;
            }
        }

        //  Whether this generation's successor is plausibly alive: within the spawn
        //  grace window, by its process handle or service state, or by its info marker.
        private bool SuccessorAlive(string newGen)
        {
            // During the first 60 s after spawn the successor counts as alive unless a console
            // process handle shows it has exited. After that: console uses the handle, or the info
            // marker when there is none; a Windows service is checked by service state; other
            // services by the info marker.
            bool isService = cmdline.mode == OperatingMode.Service;
            bool wellWithinSpawnWindow = (DateTime.UtcNow - _successorSpawnUtc) < TimeSpan.FromSeconds(60);
            if (!isService)
            {
                if (_successorProc != null)
                {
                    // A readable process handle decides the result. If reading it throws, the
                    // window and marker checks decide instead.
                    try { return !_successorProc.HasExited; } catch { }
                }
                return wellWithinSpawnWindow || MarkerExists(newGen, "info");
            }
            else if (Common.IsWindows())
            {
                return wellWithinSpawnWindow || Module.IsServiceRunning(_successorServiceName);
            }
            else
            {
                return wellWithinSpawnWindow || MarkerExists(newGen, "info");
            }
        }

        //  Remove a successor that never took over: its markers and its process or service.
        private void CleanupSuccessor(string newGen)
        {
            // Markers of the new generation are removed in every mode before the process or
            // service is stopped.
            foreach (var ext in new[] { "spawn", "info", "stop", "gone", "ready", "fail" })
                DeleteMarker(newGen, ext);
            bool isServiceMode = cmdline.mode == OperatingMode.Service;
            try
            {
                if (!isServiceMode)
                {
                    if (_successorProc != null)
                    {
                        try
                        {
                            // Kill(true) ends the whole process tree of the successor.
                            if (!_successorProc.HasExited) _successorProc.Kill(true);
                        }
                        catch { }
                    }
                }
                else if (Common.IsWindows())
                {
                    var name = _successorServiceName;
                    // When the install never recorded a name, it is rebuilt from the same inputs
                    // as in SpawnSuccessor.
                    if (string.IsNullOrEmpty(name))
                        name = Module.GetServiceConfig(new CommandLineOption { config = cmdline.config, verbose = cmdline.verbose, mode = OperatingMode.Service, generation = newGen }, DEFAULT_ADDINNAME, "DX " + DEFAULT_ADDINNAME)?.name;
                    if (!string.IsNullOrEmpty(name)) ServiceInstaller.UninstallByName(name);
                }
                else
                {
                    var processName = Module.ProcessName;
                    var configFile = Path.GetFileName(cmdline.config);
                    RunDetachedCommand("dxservice", "stop", processName, configFile, newGen);
                }
            }
            catch { }
        }

        //  Last-write stamp of the config file and its CSV data files.
        private string ConfigLastWriteStamp()
        {
            // The stamp is the config's UTC write ticks, then '|' and the ticks of each CSV in
            // case-insensitive path order, with '?' for a file whose time cannot be read. Example:
            // config plus two CSVs, the second unreadable, gives '<ticks>|<ticks>|?'. Any other
            // failure gives an empty string.
            try
            {
                var sb = new StringBuilder();
                sb.Append(File.GetLastWriteTimeUtc(Path.GetFullPath(cmdline.config)).Ticks);
                var csvList = config?.csvList;
                if (csvList != null)
                {
                    foreach (var f in csvList.OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    {
                        sb.Append('|');
                        try { sb.Append(File.GetLastWriteTimeUtc(f).Ticks); } catch { sb.Append('?'); }
                    }
                }
                return sb.ToString();
            }
            catch { return ""; }
        }

        /// <summary>
        /// Records which config stamp failed and starts the 60-second backoff window that
        /// PerformHandoff checks.
        /// </summary>
        private void RecordHandoffFailure(string configStamp)
        {
            _handoffFailCount++;
            _lastFailedConfigStamp = configStamp;
            _handoffBackoffUntil = DateTime.UtcNow.AddSeconds(HANDOFF_BACKOFF_SEC);
        }

        //  Ask the predecessor to stop and wait (bounded) for its 'gone' marker before
        //  binding exclusive resources.
        private void ReleasePredecessorForPortHandover(string nonce, string predecessor, CancellationToken token)
        {
            // Blocks startup for up to 30 s, polling every 200 ms. The publish gate is closed and
            // the info marker reads 'connecting' while waiting.
            try
            {
                _publishGateOpen = false;
                WriteInfoMarker("connecting");
                status.LogInformation("Waiting for previous instance to release the port.");
                // The marker content is the spawn nonce, which the predecessor's PerformHandoff
                // compares before it stops.
                WriteMarker(predecessor, "stop", nonce);
                var deadline = DateTime.UtcNow.AddSeconds(30);
                while (DateTime.UtcNow < deadline && !token.IsCancellationRequested && !MarkerExists(predecessor, "gone"))
                {
                    Thread.Sleep(200);
                }
                // Set even when no gone marker arrived; StartWork's failure path uses it to decide
                // whether this instance writes its own gone marker.
                _predecessorDisplaced = true;
                if (MarkerExists(predecessor, "gone"))
                    status.LogInformation("Port released, binding now.");
                else
                    status.LogWarning("Port release not confirmed, binding anyway.");
            }
            catch (Exception e) { status?.LogDebug("Port-handover release failed: " + e.Message); }
        }

        //  Successor end of the handoff handshake, run as the last step of StartWork.
        private void BeginSuccessorHandshake(string nonce, string predecessor, CancellationToken token)
        {
            // Writes the 'ready' info marker first. After a port handover it upgrades the lock and
            // finishes in the background; otherwise it sends the stop signal and takes over in the
            // background once the predecessor is gone. A normal launch only removes older
            // generations. Any exception reopens the publish gate.
            if (SwapDir() == null) return;
            try
            {
                WriteInfoMarker("ready");
                if (predecessor != null)
                {
                    if (ExclusiveResourceRestart)
                    {
                        //  Port handover already displaced the predecessor in
                        //  ReleasePredecessorForPortHandover.
                        UpgradeToBaseInstanceLock();
                        _publishGateOpen = true;
                        try { FlushStateOninit(); } catch { }
                        // Started without await, so StartWork returns while the cleanup continues.
                        FinishTakeover(token);
                    }
                    else
                    {
                        //  Signal the predecessor to stop, then take over once it is gone.
                        _publishGateOpen = false;
                        // The predecessor's PerformHandoff poll sees this, returns HandedOff and
                        // tears down, writing its gone marker at the end of EndWork.
                        WriteMarker(predecessor, "stop", nonce);
                        TakeOverFromPredecessor(predecessor, token);
                    }
                }
                else
                {
                    //  Normal launch: just reconcile any abandoned older generations.
                    _publishGateOpen = true;
                    ReconcileOlderGenerations(token);
                }
            }
            catch (Exception e) { status?.LogDebug("Successor handshake setup failed: " + e.Message); _publishGateOpen = true; }
        }

        //  Finish a port-handover takeover: clean up older generations and the handoff files.
        private async Task FinishTakeover(CancellationToken token)
        {
            // The predecessor leaves its spawn record and handoff.lock in place on success;
            // removing them here closes the handoff.
            try
            {
                await ReconcileOlderGenerations(token);
                DeleteMarker(GenId(), "spawn");
                DeleteRawMarker("handoff.lock");
            }
            catch (Exception e) { status?.LogDebug("Takeover finish failed: " + e.Message); }
        }

        //  Wait (bounded by HANDOFF_STOPPED_TIMEOUT_SEC) for the predecessor to confirm
        //  it stopped, then widen to the base lock, publish and clean up.
        private async Task TakeOverFromPredecessor(string predecessor, CancellationToken token)
        {
            try
            {
                // Polls every 500 ms for up to 30 s. Afterwards the order is: mark displaced, take
                // the base lock, reopen publishing, send the oninit snapshot, then remove older
                // generations and the handoff files.
                var gateDeadline = DateTime.UtcNow.AddSeconds(HANDOFF_STOPPED_TIMEOUT_SEC);
                while (DateTime.UtcNow < gateDeadline && !token.IsCancellationRequested && !MarkerExists(predecessor, "gone"))
                {
                    try { await Task.Delay(500, token); } catch (OperationCanceledException) { break; }
                }
                bool confirmed = MarkerExists(predecessor, "gone");
                if (confirmed) status.LogInformation("Previous instance stopped, taking over.");
                else status.LogWarning("Previous instance did not confirm shutdown, taking over anyway.");

                _predecessorDisplaced = true;
                UpgradeToBaseInstanceLock();
                _publishGateOpen = true;
                try { FlushStateOninit(); } catch { }
                await ReconcileOlderGenerations(token);
                DeleteMarker(GenId(), "spawn");
                DeleteRawMarker("handoff.lock");
            }
            catch (Exception e) { status?.LogDebug("Takeover failed: " + e.Message); _publishGateOpen = true; }
        }

        //  Drop older generations: their services and swap-dir markers.
        private async Task ReconcileOlderGenerations(CancellationToken token)
        {
            // Each generation with an info marker whose id sorts below this one is removed: its
            // service is stopped and all six of its markers are deleted. Example: a current
            // 'g0638…' removes the baseline generation, which sorts lower at the third character.
            var dir = SwapDir();
            if (dir == null) return;
            var current = GenId();
            try
            {
                foreach (var f in Directory.GetFiles(dir, "*.info"))
                {
                    if (token.IsCancellationRequested) break;
                    var gen = Path.GetFileNameWithoutExtension(f);
                    if (!string.IsNullOrEmpty(gen) && string.CompareOrdinal(gen, current) < 0)
                    {
                        RemoveGenerationService(gen);
                        foreach (var ext in new[] { "info", "spawn", "stop", "gone", "ready", "fail" })
                        {
                            try { File.Delete(Path.Combine(dir, gen + "." + ext)); } catch { }
                        }
                        status.LogInformation("Removed old instance ID " + gen);
                    }
                }
            }
            catch (Exception e) { status?.LogDebug("Reconcile failed: " + e.Message); }
            await Task.CompletedTask;
        }

        //  Remove the service of an older generation.
        private void RemoveGenerationService(string gen)
        {
            // Does nothing outside service mode. The baseline generation maps to an empty
            // generation when a name is built. On Windows the recorded service name is used, or
            // else it is rebuilt; elsewhere dxservice stops the recorded unit, or one named from
            // process, config and generation.
            try
            {
                if (cmdline.mode != OperatingMode.Service) return;
                var svcGen = gen == BASELINE_GEN ? "" : gen;
                var recordedName = ReadRecordedServiceName(gen);
                if (Common.IsWindows())
                {
                    var name = recordedName;
                    if (string.IsNullOrEmpty(name))
                        name = Module.GetServiceConfig(new CommandLineOption { config = cmdline.config, verbose = cmdline.verbose, mode = OperatingMode.Service, generation = svcGen }, DEFAULT_ADDINNAME, "DX " + DEFAULT_ADDINNAME)?.name;
                    if (!string.IsNullOrEmpty(name)) ServiceInstaller.UninstallByName(name);
                }
                else if (!string.IsNullOrEmpty(recordedName))
                {
                    RunDetachedCommand("dxservice", "stop", recordedName);
                }
                else
                {
                    var processName = Module.ProcessName;
                    var configFile = Path.GetFileName(cmdline.config);
                    RunDetachedCommand("dxservice", "stop", processName, configFile, svcGen);
                }
            }
            catch { }
        }

        //  Record that this instance was handed over (GenId).
        private void WriteGoneMarker()
        {
            // The content is an ISO 8601 timestamp; the waiters check only that the file exists.
            try { WriteMarker(GenId(), "gone", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture)); } catch { }
        }

        #endregion
        #region helpers
        /// <summary>
        /// Shared servers replace the module's list when it is null, empty, or element-wise equal
        /// to Common.GetServers(). An id of '0' counts as unset on both sides.
        /// </summary>
        protected virtual void MergeSharedConfig(DXJson sharedcfgs, DXJson filecfgs)
        {
            if (filecfgs.servers == null || 
                (filecfgs.servers != null && !filecfgs.servers.Any()) ||
                filecfgs.servers.SequenceEqual(Common.GetServers())) 
                filecfgs.servers = sharedcfgs.servers;

            //  Take the id from the shared config when the module config has none.
            if (string.IsNullOrWhiteSpace(filecfgs.id) || filecfgs.id == "0")
            {
                if (!string.IsNullOrWhiteSpace(sharedcfgs.id) && sharedcfgs.id != "0")
                    filecfgs.id = sharedcfgs.id;
            }

        }
        /// <summary>
        /// Loads the module JSON, makes sure the referenced CSV files exist, merges dx.json from
        /// the same folder when present, falls back to default servers and builds config through
        /// Create. The do/while(false) lets break skip straight to logging. Returns true when
        /// config is non-null afterwards, and then also logs a summary and registers tags.
        /// </summary>
        protected bool ReadSetting()
        {
            bool returnStatus = false;
            var msgs = new List<StatusMessage>();
            if (cmdline != null) do
                {
                    try
                    {
                        var jsoncfgs = JsonFile.DeserializeObjectFromFile<DXJson>(cmdline.config);
                        if (jsoncfgs == null)
                            break;
                        else
                        {
                            //  Ensure every CSV referenced by a task's `$csv` entry exists,
                            //  creating it with the module's default content if missing.
                            var configDir = Path.GetDirectoryName(cmdline.config);
                            var configStem = Path.GetFileNameWithoutExtension(cmdline.config);
                            bool csvReferenced = false;
                            if (jsoncfgs.task != null)
                            {
                                foreach (var t in jsoncfgs.task)
                                {
                                    if (t?.data == null) continue;
                                    foreach (var dataRow in t.data)
                                    {
                                        if (dataRow == null) continue;
                                        if (dataRow.TryGetValue("$csv", out var csvVal))
                                        {
                                            var csvName = csvVal?.ToString();
                                            if (!string.IsNullOrWhiteSpace(csvName))
                                            {
                                                csvReferenced = true;
                                                // Relative names resolve against the config folder;
                                                // Path.Combine returns a rooted csvName unchanged.
                                                EnsureCsvConfig(Path.Combine(configDir, csvName), () => CSV_DEFAULT_CONTENT);
                                            }
                                        }
                                    }
                                }
                            }
                            //  Otherwise ensure the default CSV named after the config, unless
                            //  the module uses no data CSV.
                            if (!csvReferenced && !NoDataCsv)
                                EnsureCsvConfig(Path.Combine(configDir, configStem + ".csv"), () => CSV_DEFAULT_CONTENT);

                            //  Locate the shared configuration file(s)
                            bool bUseSharedCfgFile = false;
                            var sharedcfgfile = Path.Combine(Path.GetDirectoryName(cmdline.config), "dx.json");
                            if (File.Exists(sharedcfgfile))
                            {
                                status.LogInformation("Found shared config file, using shared configuration settings");
                                var sharedcfgs = JsonFile.DeserializeObjectFromFile<DXJson>(sharedcfgfile);
                                if (sharedcfgs != null)
                                {
                                    MergeSharedConfig(sharedcfgs, jsoncfgs);
                                    bUseSharedCfgFile = true;
                                }
                            }

                            // Applied after the merge, so the defaults are used only when neither
                            // file supplied servers.
                            if (jsoncfgs.servers == null || (jsoncfgs.servers != null && !jsoncfgs.servers.Any()))
                            {
                                jsoncfgs.servers = Common.GetServers();
                            }
                            // When dx.json was merged, Create receives the shared file's path
                            // instead of the module config path.
                            config = new DXConfig().Create(jsoncfgs, bUseSharedCfgFile ? sharedcfgfile : cmdline.config, ref msgs);
                        }
                    }
                    catch (Exception)
                    {
                        status.LogWarning("Failed to load setting from configuration file " + cmdline.config + ". Please make sure the configuration file is valid.");
                    }
                } while (false);
            if (msgs.Any())
                status.Log(msgs);

            if (config == null)
                status.LogWarning("Failed to load module configuration.");
            else
            {
                StringBuilder sb = new StringBuilder();
                int idx = 1;
                sb.AppendLine("Module configuration:").Append("Server  : ");
                // One line per server. Continuation lines are indented with ten spaces so they
                // line up under the first entry after 'Server  : '.
                config.servers.ForEach(x => {
                    if (idx > 1)
                        sb.Append("          ");
                    sb.Append(string.Format("{0}:{1} project {2}", x.url, x.port, x.project));
                    //  Only show the user name when one is configured.
                    if (!string.IsNullOrWhiteSpace(x.username))
                        sb.Append("as " + x.username);
                    sb.AppendLine();
                    ++idx;
                });

                if (config.task != null && config.task.Any())
                {
                    idx = 1;
                    sb.Append("Setting : ");
                    config.task.ForEach(x =>
                    {
                        if (idx > 1)
                            sb.Append("          ");
                        sb.AppendLine($"{x.dataList.Count} valid tag(s) from {DEFAULT_ADDINNAME} with id ({x.id}).");
                        ++idx;
                    });
                }
                else
                    sb.Append("No " + DEFAULT_ADDINNAME + " setting defined.");

                status.LogDebug(sb.ToString().Trim());
                returnStatus = true;
                // Runs before ConnectServer, so the names are registered on the Tags object before
                // the connection is made.
                RegisterTags();
            }
            return returnStatus;
        }

        //  Create the CSV file with the default content when it is missing or empty.
        public string EnsureCsvConfig(string config, Func<string> defaultContent) 
        {
            // A blank path or blank part falls back to the executable's folder and name. Example:
            // executable '/opt/m/mod' and a blank path give '/opt/m/mod.csv'. The folder is
            // created, the file is written only when missing or whitespace-only, and the resolved
            // path is returned.
            var csv = Module.ProcessPath;

            //  Default to a CSV named after the executable
            if (string.IsNullOrWhiteSpace(config))
            {
                var csvdir = Path.GetDirectoryName(csv);
                var csvname = Path.GetFileNameWithoutExtension(csv);
                config = Path.Combine(csvdir, csvname + ".csv");
            }


            var cfgdir = Path.GetDirectoryName(config);
            var cfgfile = Path.GetFileName(config);


            //  Check the file and directory name
            if (string.IsNullOrWhiteSpace(cfgdir))
                cfgdir = Path.GetDirectoryName(csv);
            if (string.IsNullOrWhiteSpace(cfgfile))
                cfgfile = Path.GetFileNameWithoutExtension(csv) + ".csv";
            
            config = Path.Combine(cfgdir, cfgfile);

            Directory.CreateDirectory(cfgdir);

            var isCreated = false;
            if (!File.Exists(config))
            {
                isCreated = true;
            }
            else if (string.IsNullOrWhiteSpace(Common.ReadFile(config, Encoding.UTF8)))
            {
                isCreated = true;
            }

            if (isCreated)
            {
                var filecontent = defaultContent();

                // File.CreateText writes UTF-8 and replaces a whitespace-only file.
                using (var writer = File.CreateText(config))
                {
                    writer.Write(filecontent);
                }

                Console.WriteLine("  Default CSV configuration file " + config + " created.");
                Console.WriteLine("  Please configure the default configuration using DX web editor.");
                Console.WriteLine();

            }

            return config;
        }


        /// <summary>
        /// Uses config.id, or the config file name without extension when the id is '0', then
        /// appends '$' and the container name. Example: id '0' and config '/data/site
        /// 1/cfg/pump.json' give 'pump$site_1', lowercased on Windows.
        /// </summary>
        protected string GetUniqueId()
        {
            var id = config.id.Equals("0") ? Path.GetFileNameWithoutExtension(cmdline.config) : config.id;

            //  Qualify the id with the container folder so copies of the same
            //  configuration in different folders stay distinct.
            var container = ContainerDiscriminator();
            if (!string.IsNullOrEmpty(container))
                return id + "$" + container;
            return id;
        }

        /// <summary>
        /// Normalizes a container folder name: the last path segment with spaces and dots
        /// replaced by underscores, lowercased on Windows. Empty when there is no name.
        /// </summary>
        protected static string NormalizeContainerName(string path)
        {
            // Trailing separators are trimmed so 'a/b/' yields 'b' and not an empty name.
            var name = Path.GetFileName((path ?? "").TrimEnd('\\', '/'));
            if (string.IsNullOrEmpty(name)) return "";
            name = name.Replace(' ', '_').Replace('.', '_');
            if (!Common.IsWindows()) return name;
            // Windows paths are case-insensitive.
            return name.ToLowerInvariant();
        }

        /// <summary>
        /// The container is the folder that holds the config's folder. Any error gives an empty
        /// discriminator, which leaves ids unqualified.
        /// </summary>
        protected string ContainerDiscriminator()
        {
            try { return NormalizeContainerName(Path.GetDirectoryName(Path.GetDirectoryName(cmdline.config))); }
            catch { return ""; }
        }

        /// <summary>
        /// Instance ids built from the entry assembly name and the configuration file
        /// name, plus the configured id when one is set.
        /// </summary>
        protected List<string> GetInstanceIds()
        {
            // Example: entry assembly 'mod', config 'pump.json' and id '7' give ['mod.pump',
            // 'mod.7'].
            var owner = Assembly.GetEntryAssembly().GetName().Name;
            var cfgStem = Path.GetFileNameWithoutExtension(cmdline.config);
            var result = new List<string> { owner + "." + cfgStem };
            if (!config.id.Equals("0"))
                result.Add(owner + "." + config.id);
            return result;
        }

        /// <summary>
        /// Optional fallback account for the connection. Null disables the fallback.
        /// </summary>
        protected virtual string ConnectionFallbackAccount => null;

        /// <summary>
        /// Whether the module runs without license enforcement.
        /// </summary>
        protected virtual bool LicenseFree => false;

        /// <summary>
        /// When true, ReadSetting does not create the default '&lt;config name&gt;.csv' file.
        /// </summary>
        protected virtual bool NoDataCsv => false;
        /// <summary>
        /// _configHash and _redundancyUniqueGuid are null unless ConnectServer computed them first.
        /// A blank will message leaves willMsg at its default.
        /// </summary>
        protected ConnectorOptionEx BuildConnectorOption(string willMsg = null)
        {
            var option = new ConnectorOptionEx
            {
                servers = config.servers,
                application = Assembly.GetEntryAssembly().GetName().Name,
                configFile = cmdline.config,
                allowDataBounceBack = false,
                uniqueId = GetUniqueId(),
                configHash = _configHash,
                redundancyGuid = _redundancyUniqueGuid,
                fallbackAccount = ConnectionFallbackAccount,
                licenseFree = LicenseFree
            };
            if (!string.IsNullOrWhiteSpace(willMsg))
                option.willMsg = willMsg;
            return option;
        }

        protected virtual bool ConnectionSetup(CancellationToken token)
        {
            return tags.Connect(BuildConnectorOption(), status, OnData, token);
        }

        //  if it fails to connect to at least one server, it will return false
        private bool ConnectServer(CancellationToken token)
        {
            // Copies config flags and topics to tags, computes the redundancy identifiers when any
            // server has a priority, then connects. On failure tags is nulled, so later
            // null-checked uses of tags do nothing.
            bool success = false;

            try
            {
                status.LogTrace("Connecting to servers...");

                tags.DefaultAdded = config.IsDefault;
                tags.PromptConnection = config.customServers;
                var customTopics = new HashSet<string>(CUSTOMIZE_TOPICS);

                //  Compute config hash for redundancy.
                if (config.servers.Any(s => s.priority > 0))
                {
                    var rawBytes = GetJsonFileHashCode();
                    _configHash = Convert.ToBase64String(rawBytes).Replace("/", "_").Replace("+", "-");
                    // include the generation so the handoff successor gets a distinct guid
                    _redundancyUniqueGuid = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(cmdline.config + "|" + GenId()))).ToLower();
                    status.LogDebug("Redundancy enabled - Config hash: " + _configHash + ", Instance GUID: " + _redundancyUniqueGuid);
                }

                tags.customTopicsToSubscribe = customTopics;
                success = ConnectionSetup(token);
                if (!success)
                {
                    status.LogError("Failed to connect to tag manager.");
                    tags = null;
                }
            }
            catch (Exception e)
            {
                status.LogException(e, "Failed to connect to tag manager:\n" + e.Message);
            }
            return success;
        }

        //  Also accept commands addressed to the configured meta name.
        protected void AddMetaNameCommand(List<string> names)
        {
            // Adds the plain and the unique-id-suffixed command tag for the meta name, skipping
            // entries already present.
            var metaName = config?.meta?.name;
            if (string.IsNullOrWhiteSpace(metaName)) return;
            var basic = Common.CommandTag(ModuleType.Addin, metaName);
            if (!names.Contains(basic)) names.Add(basic);
            var suffixed = $"{basic}.{GetUniqueId()}";
            if (!names.Contains(suffixed)) names.Add(suffixed);
        }

        /// <summary>
        /// Registers the config and command tags for the module name, the command tag with the
        /// unique-id suffix, the meta-name commands, and 'oninit/?' and 'onchange/?', all as
        /// ONCHANGE.
        /// </summary>
        protected virtual void RegisterTags()
        {
            if (tags == null)
            {
                status.LogError("Cannot set up tag monitoring — not connected to the tag manager.");
                return;
            }
            var names = new List<string> {
                Common.ConfigTag(this.DEFAULT_MODULETYPE, this.DEFAULT_ADDINNAME),
                Common.CommandTag(this.DEFAULT_MODULETYPE, this.DEFAULT_ADDINNAME)
            };
            //  Also accept commands addressed with this instance's id.
            names.Add(Common.CommandTag(this.DEFAULT_MODULETYPE, this.DEFAULT_ADDINNAME) + "." + GetUniqueId());
            AddMetaNameCommand(names);
            names.Add("oninit/?");
            names.Add("onchange/?");
            tags.Register(names, OnChangeEnum.ONCHANGE);
            status.LogSuccess("Successfully setup tag monitoring.");
        }

        /// <summary>
        /// The trigger is registered with 1000 and 10 and monitored on the cycle token. Each firing
        /// publishes status unless stopping is set.
        /// </summary>
        protected void PublishStatus(CancellationToken token)
        {
            Trigger t = new Trigger();
            t.Register(1000, 10);
            t.Monitor(token, _ =>
            {
                if (stopping) return;
                status?.Publish(config.id, startupTime);
            });
        }

        /// <summary>
        /// Every value goes into storeState. When not stopping, it is also published on its own as
        /// an onchange payload through a one-item Store, so onchange carries single changes while
        /// oninit carries the full state. Triggers are notified in every case.
        /// </summary>
        protected virtual void SetStatusTag(TagData data)
        {
            storeState.Write(data);
            //  No status writes while the service is going down.
            if (!_tearingDown && !stopping)
            {
                var eventStore = new Store(false, false, false);
                eventStore.Write(data);
                var payload = eventStore.Read();
                tags?.Set(new TagData("onchange", DateTime.Now, payload), new SetOption { rawValueAsPayload = true, useMultipubTopic = true });
            }
            NotifyStatusToTriggers(data);
        }

        //  Per-module hook, fired on every status event, also during shutdown.
        //  Default: no-op.
        protected virtual void NotifyStatusToTriggers(TagData data)
        {
        }

        protected virtual void SeedDataStore()
        {
        }

        /// <summary>
        /// Publishes the whole accumulated store as 'oninit'; skipped when the store is empty or
        /// tags is null.
        /// </summary>
        protected void FlushStateOninit()
        {
            string strOnInit = this.storeState.Read(); //  READ ON INIT  
            if (!string.IsNullOrWhiteSpace(strOnInit) && tags != null)
                tags.Set(new TagData("oninit", DateTime.Now, strOnInit), new SetOption { rawValueAsPayload = true, useMultipubTopic = true });
        }

        // --- Status ---
        public virtual void SetTaskStatus(DXTask task, bool state)
        {
            // Writes the state under both the status id and the array id, or once when the two are
            // equal.
            var now = DateTime.Now;
            var statusid = GetStatusID(task);
            var statusArrayId = GetStatusArrayID(task);
            SetStatusTag(new TagData(statusid, now, state));
            if (!statusid.Equals(statusArrayId))
                SetStatusTag(new TagData(statusArrayId, now, state));
        }

        /// <summary>
        /// Writes tag count, code and optional text under '&lt;status id&gt;.status.*'. Example:
        /// status id 'A.t1' gives 'A.t1.status.tag', 'A.t1.status.code' and 'A.t1.status.text'.
        /// </summary>
        public void SetTaskStatusCode(DXTask task, byte state, string msg = "")
        {
            var now = DateTime.Now;
            var statusid = GetStatusID(task);
            var statusArrayId = GetStatusArrayID(task);
            SetStatusTag(new TagData(string.Join('.', statusid, "status.tag"), now, task.dataList.Count));
            SetStatusTag(new TagData(string.Join('.', statusid, "status.code"), now, state));
            if (!string.IsNullOrWhiteSpace(msg))
                SetStatusTag(new TagData(string.Join('.', statusid, "status.text"), now, msg));
            //  Also write the array-id variant.
            if (!statusid.Equals(statusArrayId))
            {
                SetStatusTag(new TagData(string.Join('.', statusArrayId, "status.tag"), now, task.dataList.Count));
                SetStatusTag(new TagData(string.Join('.', statusArrayId, "status.code"), now, state));
                if (!string.IsNullOrWhiteSpace(msg))
                    SetStatusTag(new TagData(string.Join('.', statusArrayId, "status.text"), now, msg));
            }
        }

        /// <summary>
        /// Same as the byte overload, but without the tag count, and with code and text taken from
        /// the StatusCode.
        /// </summary>
        public void SetTaskStatusCode(DXTask task, StatusCode sc)
        {
            var now = DateTime.Now;
            var statusid = GetStatusID(task);
            var statusArrayId = GetStatusArrayID(task);
            SetStatusTag(new TagData(string.Join('.', statusid, "status.code"), now, sc.Code));
            if (!string.IsNullOrWhiteSpace(sc.Msg))
                SetStatusTag(new TagData(string.Join('.', statusid, "status.text"), now, sc.Msg));
            if (!statusid.Equals(statusArrayId))
            {
                SetStatusTag(new TagData(string.Join('.', statusArrayId, "status.code"), now, sc.Code));
                if (!string.IsNullOrWhiteSpace(sc.Msg))
                    SetStatusTag(new TagData(string.Join('.', statusArrayId, "status.text"), now, sc.Msg));
            }
        }

        //  Status id of a task: "<config id>.<task id>", or, when the configuration has
        //  no id, based on the meta id or the configuration file name.
        public string GetStatusID(DXTask task)
        {
            // Examples: config id 'A' and task 't1' give 'A.t1'. Config id '0', no meta id, config
            // 'pump.json', task id '0' at index 2 give 'pump[2]'; the same with task id 't1' gives
            // 'pump.t1'.
            if (config.id.Equals("0"))
            {
                var baseId = config.meta != null && !string.IsNullOrWhiteSpace(config.meta.id) ? config.meta.id
                    : Path.GetFileNameWithoutExtension(cmdline.config);
                if (task.id.Equals("0"))
                {
                    return $"{baseId}[{task.index}]";
                }
                return string.Join('.', baseId, task.id);
            }
            return string.Join('.', config.id, task.id);
        }

        //  Array form of the status id, indexed by the task's configuration index.
        public string GetStatusArrayID(DXTask task)
        {
            // Uses configIndex, not index. Example: meta id 'M' and configIndex 3 give 'M[3]'. It
            // differs from GetStatusID whenever a config id is set, so both forms get written.
            var arrayId = config.meta != null && !string.IsNullOrWhiteSpace(config.meta.id) ? config.meta.id
                : Path.GetFileNameWithoutExtension(cmdline.config);
            return $"{arrayId}[{task.configIndex}]";
        }

        /// <summary>
        /// With redundancy, onidle messages go to the manager and are removed, onfail messages go
        /// to the manager and are replayed as onchange, and all redundancy tags are then filtered
        /// out. The rest is dispatched by Module.ProcessData to the command, setting and change
        /// handlers.
        /// </summary>
        protected virtual void OnData(List<TagData> data, string topicSrc, string topicDst)
        {
            if (redundancyManager != null && isRedundancyEnabled)
            {
                // Iterates a copy because items are removed from data inside the loop.
                foreach (var td in data.ToList())
                {
                    if (td.Name == "onidle")
                    {
                        redundancyManager.ProcessOnidleMessage(td.Value?.ToString(), topicDst);
                        data.Remove(td);
                    }
                    else if (td.Name == "onfail")
                    {
                        redundancyManager.ProcessOnfailMessage(td, topicSrc);
                        ProcessOnfailAsOnchange(td, topicSrc, topicDst);
                    }
                }
                data = data.Where(d => !RedundancyManager.IsRedundancyTag(d.Name)).ToList();
            }

            Module.ProcessData(DEFAULT_MODULETYPE, DEFAULT_ADDINNAME, data, status,
                cmd => ProcessCommand(cmd),
                setting => ProcessSetting(setting),
                tag =>
                {
                    ProcessChange(tag, topicSrc, topicDst);
                }, config?.meta?.name);
        }

        //  Destinations an onfail message is replayed to as onchange. Default: the
        //  original destination only.
        protected virtual IEnumerable<string> OnfailReplayDestinations(string topicDst)
        {
            return new[] { topicDst };
        }

        /// <summary>
        /// Turns an onfail into an onchange with every top-level key starting with '$.' removed,
        /// then sends a fresh copy to each distinct destination. The incoming TagData is changed in
        /// place. Example: {"$.src":1,"v":2} becomes {"v":2} in indented form.
        /// </summary>
        protected virtual void ProcessOnfailAsOnchange(TagData onfailData, string topicSrc, string topicDst)
        {
            string RemoveKeysStartingWithDollarDot(string jsonString) {
                try
                {
                    var jsonObject = JObject.Parse(jsonString);

                    // Find all properties that start with "$."
                    var keysToRemove = jsonObject.Properties()
                        .Where(p => p.Name.StartsWith("$."))
                        .Select(p => p.Name)
                        .ToList();

                    // Remove them
                    foreach (var key in keysToRemove)
                    {
                        jsonObject.Remove(key);
                    }

                    return jsonObject.ToString();
                }
                catch
                {
                    // If the string is not valid JSON, return it unchanged
                    return jsonString;
                }
            }

            if (onfailData?.Value == null) return;

            try
            {
                var messageRaw = onfailData.Value.ToString();
                if (string.IsNullOrWhiteSpace(messageRaw)) return;

                var dataList = new List<TagData>();
                onfailData.Name = "onchange";
                onfailData.Value = RemoveKeysStartingWithDollarDot(messageRaw);
                dataList.Add(onfailData);

                if (dataList.Any())
                {
                    foreach (var dst in OnfailReplayDestinations(topicDst).Distinct().ToList())
                        ProcessChange(dataList.Select(d => new TagData(d.Name, d.Timestamp, d.Value)).ToList(), topicSrc, dst);
                }
            }
            catch (Exception ex)
            {
                status?.LogDebug($"Failed to process onfail as onchange: {ex}");
            }
        }

        /// <summary>
        /// Value 1 requests a restart through the same debounced path as a file change; 0 or
        /// Command.Exit stops. Restart wins when both appear in one batch.
        /// </summary>
        public void ProcessCommand(List<TagData> data)
        {
            if (data == null || !data.Any()) return;

            if (data.Any(x => (long)x.Value == 1))    //  restart
            {
                changeDetected = true;
                return;
            }

            if (data.Any(x => (long)x.Value == 0 || (long)x.Value == (long)Command.Exit))  //  stop
            {
                cmd = Command.Stop;
            }
        }
        /// <summary>
        /// Any setting data triggers an immediate in-process restart, without the debounce or a
        /// handoff.
        /// </summary>
        public void ProcessSetting(List<TagData> data)
        {
            if (data == null || !data.Any()) return;

            cmd = Command.Restart;
        }
        /// <summary>
        /// The base version only checks whether the source project, the text before the first '.',
        /// belongs to this config; modules override this to handle changes.
        /// </summary>
        protected virtual void ProcessChange(List<TagData> data, string topicSrc, string topicDst)
        {
            if (data == null || !data.Any()) return;

            var fromMe = config.projects.Contains(topicSrc.Split('.').First());
        }

        /// <summary>
        /// Errors are logged, not thrown; role is passed to the set options.
        /// </summary>
        protected virtual void SetTag(TagData data, string role = null, string uniqueTaskId = null)
        {
            try
            {
                tags.Set(data, new SetOption { role = role });
            }
            catch (Exception e)
            {
                status.LogError(string.Format("Failed to set value for tag.\n{0}", e));
            }
        }

        /// <summary>
        /// Publishes an empty raw payload on the multipub topic.
        /// </summary>
        protected virtual void ClearTopic(string topic, string role = null)
        {
            tags.Set(new TagData(topic, DateTime.Now, ""), new SetOption { rawValueAsPayload = true, useMultipubTopic = true, role = role });
        }

        /// <summary>
        /// True when the base64 input decodes to the current config hash; input that is not valid
        /// base64 throws FormatException.
        /// </summary>
        protected bool CheckForRedundant(string detectedFileHash)
        {
            var bytes = Convert.FromBase64String(detectedFileHash);
            return GetJsonFileHashCode().SequenceEqual(bytes);
        }

        /// <summary>
        /// Rereads the config file, drops every server's priority, sorts object keys recursively
        /// while keeping array order, serialises compactly, appends the container name when
        /// present, and passes that with the config folder and CSV list to ConfigHasher.Compute.
        /// Files that differ only in key order or server priority hash alike.
        /// </summary>
        protected byte[] GetJsonFileHashCode()
        {
            JObject SortProperties(JObject original)
            {
                JObject sorted = new JObject();
                foreach (var prop in original.Properties().OrderBy(p => p.Name))
                {
                    if (prop.Value is JObject obj)
                        sorted.Add(prop.Name, SortProperties(obj));
                    else if (prop.Value is JArray array)
                    {
                        var newArray = new JArray();
                        foreach (var element in array)
                        {
                            if (element is JObject elemObj)
                                newArray.Add(SortProperties(elemObj));
                            else
                                newArray.Add(element);
                        }
                        sorted.Add(prop.Name, newArray);
                    }
                    else
                        sorted.Add(prop.Name, prop.Value);
                }
                return sorted;
            }

            var jsonString = System.IO.File.ReadAllText(cmdline.config);
            var jObject = JObject.Parse(jsonString);
            // Normalize: remove the priority so peers with different priorities hash alike.
            if (jObject["servers"] is JArray srv)
                foreach (var s in srv.OfType<JObject>())
                    s.Remove("priority");
            var json = SortProperties(jObject).ToString(Newtonsoft.Json.Formatting.None);
            var disc = ContainerDiscriminator();
            return ConfigHasher.Compute(string.IsNullOrEmpty(disc) ? json : json + "\n$container:" + disc,
                Path.GetDirectoryName(cmdline.config), config?.csvList);
        }
        #endregion
        #region Generation swap / lifecycle state helpers

        // ---------------- Generation swap / lifecycle state ----------------
        //  A per-config directory holds one marker file per generation and purpose,
        //  '<genId>.<ext>' with ext in {info, spawn, stop, gone, ready, fail}, plus the
        //  handoff.lock file.

        private string SwapConfigKey()
        {
            // Same normalisation as InstanceLockName, so the lock names and the swap folder use
            // the hash of the same config path.
            var config = Path.GetFullPath(cmdline.config).ToLowerInvariant().Replace('/', '\\');
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(config)));
        }

        // Base directory plus the owned sub-path parts below it.
        private void SwapPathParts(out string basePath, out string[] owned)
        {
            // Windows: ProgramData for a service, local app data otherwise, temp as last resort.
            // Other systems: /var/lib for a service, else XDG_STATE_HOME or ~/.local/state. The
            // owned parts are the folders created below the base.
            bool isService = cmdline != null && cmdline.mode == OperatingMode.Service;
            string key = SwapConfigKey();
            if (Common.IsWindows())
            {
                basePath = isService
                    ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                    : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                //  Fall back to the canonical ProgramData root for a service when the
                //  folder lookup gives nothing usable.
                if (isService && (string.IsNullOrWhiteSpace(basePath) || basePath.IndexOf(' ') >= 0))
                    basePath = @"C:\ProgramData";
                if (string.IsNullOrWhiteSpace(basePath)) basePath = Path.GetTempPath();
                owned = new[] { "Lanvilor", "TORDEVAN", "swap", key };
            }
            else if (isService)
            {
                basePath = "/var/lib";
                owned = new[] { "tordevan", "swap", key };
            }
            else
            {
                var state = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
                if (string.IsNullOrWhiteSpace(state))
                {
                    var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    if (string.IsNullOrWhiteSpace(home)) home = Environment.GetEnvironmentVariable("HOME") ?? "/tmp";
                    state = Path.Combine(home, ".local", "state");
                }
                basePath = state;
                owned = new[] { "lanvilor-dx", "swap", key };
            }
        }

        //  Resolve, prepare and cache the per-config swap directory, or null when none
        //  is usable (then every caller falls back to in-process restarts). Symlinked
        //  directories and, for a Windows service, directories not owned by
        //  SYSTEM/Administrators are rejected.
        private string SwapDir()
        {
            // Walks the owned parts one level at a time. Existing folders must not be reparse
            // points, and for a Windows service the last one must be owned by SYSTEM or
            // Administrators. Missing folders get a protected ACL for a Windows service, or are
            // created and set to mode 700 elsewhere. A write-and-delete probe confirms access, and
            // any failure caches null.
            if (_swapDirResolved) return _swapDir;
            _swapDirResolved = true;
            try
            {
                bool isService = cmdline != null && cmdline.mode == OperatingMode.Service;
                SwapPathParts(out var dir, out var owned);
                foreach (var part in owned)
                {
                    dir = Path.Combine(dir, part);
                    if (Directory.Exists(dir))
                    {
                        var di = new DirectoryInfo(dir);
                        if ((di.Attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            status?.LogWarning("Swap directory '" + dir + "' is a symlink, seamless restart disabled.");
                            _swapDir = null;
                            return null;
                        }
                        // Only the final key folder gets the owner check; parent folders are only
                        // checked for links.
                        if (part == owned[^1] && isService && Common.IsWindows() && !DirectoryOwnedByTrustedWindows(dir))
                        {
                            status?.LogWarning("Swap directory '" + dir + "' is not owned by SYSTEM/Administrators, seamless restart disabled.");
                            _swapDir = null;
                            return null;
                        }
                        continue;
                    }
                    if (isService && Common.IsWindows())
                    {
                        if (!CreateSecuredDirectoryWindows(dir))
                        {
                            status?.LogWarning("Cannot secure swap directory '" + dir + "', seamless restart disabled.");
                            _swapDir = null;
                            return null;
                        }
                        continue;
                    }
                    Directory.CreateDirectory(dir);
                    HardenSwapDir(dir, isService);
                }
                //  Verify the directory is writable.
                var probe = Path.Combine(dir, ".probe");
                File.WriteAllText(probe, ""); File.Delete(probe);
                _swapDir = dir;
                return _swapDir;
            }
            catch (Exception ex)
            {
                status?.LogWarning("Cannot prepare swap directory, seamless restart disabled. " + ex.Message);
                _swapDir = null;
                return null;
            }
        }

        //  Best-effort narrowing of the directory to its owner on non-Windows hosts.
        private void HardenSwapDir(string dir, bool service)
        {
            // Runs 'chmod 700' on non-Windows hosts; any failure is ignored.
            try
            {
                if (!Common.IsWindows())
                    RunProc("chmod", "700", dir);
            }
            catch { }
        }

        // Create the directory with a protected ACL (SYSTEM and Administrators only)
        // applied at creation time, then verify it.
        [SupportedOSPlatform("windows")]
        private static bool CreateSecuredDirectoryWindows(string dir)
        {
            // The protected DACL drops inherited entries, leaving full control, inherited by child
            // folders and files, for SYSTEM and Administrators, with Administrators as owner. The
            // folder is created with this descriptor and then read back to check it.
            try
            {
                var admins = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                var system = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                var ds = new DirectorySecurity();
                ds.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                foreach (var sid in new[] { system, admins })
                    ds.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                ds.SetOwner(admins);
                new DirectoryInfo(dir).Create(ds);
                return DirectoryIsSecuredWindows(dir);
            }
            catch { return false; }
        }

        // Verify a directory: its DACL is protected and its owner is SYSTEM/Administrators.
        [SupportedOSPlatform("windows")]
        private static bool DirectoryIsSecuredWindows(string dir)
        {
            try
            {
                var ds = new DirectoryInfo(dir).GetAccessControl();
                if (!ds.AreAccessRulesProtected) return false;
                var owner = ds.GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                return owner != null && (owner.IsWellKnown(WellKnownSidType.LocalSystemSid) || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid));
            }
            catch { return false; }
        }

        // An existing directory is trusted if its owner is SYSTEM/Administrators.
        [SupportedOSPlatform("windows")]
        private static bool DirectoryOwnedByTrustedWindows(string dir)
        {
            try
            {
                // Checks only the owner, not whether the ACL is protected, unlike
                // DirectoryIsSecuredWindows.
                var owner = new DirectoryInfo(dir).GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                if (owner == null) return false;
                return owner.IsWellKnown(WellKnownSidType.LocalSystemSid)
                    || owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);
            }
            catch { return false; }
        }

        /// <summary>
        /// Starts the command without waiting or reading output. Empty arguments are skipped, so an
        /// empty generation drops out of the command line. Failures are ignored.
        /// </summary>
        private static void RunDetachedCommand(string file, params string[] args)
        {
            try
            {
                var info = new ProcessStartInfo { FileName = file, UseShellExecute = false, CreateNoWindow = true };
                foreach (var arg in args)
                    if (!string.IsNullOrEmpty(arg)) info.ArgumentList.Add(arg);
                Process.Start(info);
            }
            catch { }
        }

        /// <summary>
        /// Reads both output streams to the end, then waits up to 10 s and kills the process on
        /// timeout. Failures are ignored.
        /// </summary>
        private static void RunProc(string file, params string[] args)
        {
            try
            {
                using var p = new Process();
                p.StartInfo.FileName = file;
                foreach (var arg in args) p.StartInfo.ArgumentList.Add(arg);
                p.StartInfo.UseShellExecute = false; p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true; p.StartInfo.RedirectStandardError = true;
                p.Start(); p.StandardOutput.ReadToEnd(); p.StandardError.ReadToEnd();
                if (!p.WaitForExit(10000)) try { p.Kill(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Returns '&lt;swap dir&gt;/&lt;gen&gt;.&lt;ext&gt;', or null without a swap folder, which
        /// turns every marker helper into a no-op or a not-found result.
        /// </summary>
        private string MarkerPath(string gen, string ext)
        {
            var dir = SwapDir();
            return dir == null ? null : Path.Combine(dir, gen + "." + ext);
        }

        private bool MarkerExists(string gen, string ext)
        {
            var p = MarkerPath(gen, ext);
            return p != null && File.Exists(p);
        }

        /// <summary>
        /// Writes a temp file and moves it into place, so readers see either no file or the
        /// complete content, never a partial write. Errors are ignored, so callers cannot tell that
        /// a write failed.
        /// </summary>
        private void WriteMarker(string gen, string ext, string content)
        {
            var p = MarkerPath(gen, ext);
            if (p == null) return;
            try
            {
                var tmp = p + ".tmp";
                File.WriteAllText(tmp, content ?? "", Encoding.UTF8);
                if (File.Exists(p)) File.Delete(p);
                File.Move(tmp, p);
            }
            catch { }
        }

        private string ReadMarker(string gen, string ext)
        {
            var p = MarkerPath(gen, ext);
            if (p == null || !File.Exists(p)) return null;
            try { return File.ReadAllText(p, Encoding.UTF8); } catch { return null; }
        }

        private void DeleteMarker(string gen, string ext)
        {
            var p = MarkerPath(gen, ext);
            if (p == null) return;
            try { if (File.Exists(p)) File.Delete(p); } catch { }
        }

        /// <summary>
        /// FileMode.CreateNew fails when the file exists, so creation works as an atomic
        /// test-and-set between processes.
        /// </summary>
        private bool TryCreateExclusive(string name, string content, out string path, out bool alreadyExists)
        {
            path = null; alreadyExists = false;
            var dir = SwapDir();
            if (dir == null) return false;
            path = Path.Combine(dir, name);
            try
            {
                using var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var bytes = Encoding.UTF8.GetBytes(content ?? "");
                fs.Write(bytes, 0, bytes.Length);
                return true;
            }
            catch (Exception e)
            {
                // Tells a collision (file present and an IOException) apart from other failures
                // such as a missing folder or denied access.
                alreadyExists = File.Exists(path) && e is IOException && !(e is DirectoryNotFoundException);
                return false;
            }
        }

        // --- info marker: pid, generation, mode, start time, status and service name ---
        private void WriteInfoMarker(string statusText)
        {
            // Holds pid, generation, mode, start time, status text and own service name.
            // SuccessorAlive and ReconcileOlderGenerations check whether this file exists, and
            // RemoveGenerationService reads the service name from it.
            var o = new JObject { ["pid"] = Environment.ProcessId, ["gen"] = GenId(), ["mode"] = cmdline?.mode.ToString(), ["startedUtc"] = startupTime.ToString("o", CultureInfo.InvariantCulture), ["status"] = statusText, ["service"] = OwnServiceName() };
            WriteMarker(GenId(), "info", o.ToString(Formatting.None));
        }

        //  Publish the startup error so the launcher's handoff stops waiting.
        private void WriteFailMarker(string reason)
        {
            try
            {
                var o = new JObject { ["gen"] = GenId(), ["reason"] = reason ?? "", ["utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture) };
                WriteMarker(GenId(), "fail", o.ToString(Formatting.None));
            }
            catch { }
        }

        //  The service name of this instance; empty when not running as a service.
        private string OwnServiceName()
        {
            // On Windows the name comes from Module.GetServiceConfig for the current command line.
            // Elsewhere it is '<process>@<working folder>_<config name>', plus '_<generation>'
            // when one is given. Example: process 'mod', folder 'my site', config 'pump.json' and
            // generation 'g1' give 'mod@my_site_pump_g1'.
            try
            {
                if (cmdline == null)
                    return "";

                if (cmdline.mode == OperatingMode.Service)
                {
                    if (Common.IsWindows())
                    {
                        var cfg = Module.GetServiceConfig(cmdline, DEFAULT_ADDINNAME, "DX " + DEFAULT_ADDINNAME);
                        return cfg?.name ?? "";
                    }
                    // Unit name from the process name, working directory and config name.
                    var dir = SanitizeUnitPart(Path.GetFileName(Directory.GetCurrentDirectory()));
                    var configName = SanitizeUnitPart(Path.GetFileNameWithoutExtension(Path.GetFullPath(cmdline.config)));
                    var svcBase = Module.ProcessName + "@" + dir + "_" + configName;
                    return string.IsNullOrEmpty(cmdline.generation) ? svcBase : (svcBase + "_" + cmdline.generation);
                }

                // Non-service or foreground
                return "";
            }
            catch { return ""; }
        }
        /// <summary>
        /// Works on UTF-8 bytes, so a two-byte character becomes two underscores; 'é' gives '__'.
        /// </summary>
        private static string SanitizeUnitPart(string value)
        {
            // Keeps ASCII letters, digits, '_' and '-'; every other UTF-8 byte becomes '_'.
            if (string.IsNullOrEmpty(value)) return "";
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            var sb = new StringBuilder(bytes.Length);
            foreach (byte b in bytes)
            {
                char c = (char)b;
                bool unreserved = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-';
                sb.Append(unreserved ? c : '_');
            }
            return sb.ToString();
        }

        //  The service name recorded in a generation's info marker.
        private string ReadRecordedServiceName(string gen)
        {
            var raw = ReadMarker(gen, "info");
            if (string.IsNullOrEmpty(raw)) return null;
            try { var n = JObject.Parse(raw)["service"]?.ToString(); return string.IsNullOrWhiteSpace(n) ? null : n; }
            catch { return null; }
        }

        /// <summary>
        /// Returns the 'reason' field, or the raw text when the file is not JSON.
        /// </summary>
        private string ReadFailReason(string gen)
        {
            var raw = ReadMarker(gen, "fail");
            if (string.IsNullOrEmpty(raw)) return null;
            try { return JObject.Parse(raw)["reason"]?.ToString(); } catch { return raw; }
        }

        /// <summary>
        /// A 90-second deadline, after which another handoff attempt may reclaim the lock.
        /// </summary>
        private string HandoffLockContent()
        {
            var o = new JObject { ["pid"] = Environment.ProcessId, ["gen"] = GenId() };
            o["deadlineTicksUtc"] = DateTime.UtcNow.AddSeconds(90).Ticks;
            return o.ToString(Formatting.None);
        }

        //  Reclaim a handoff.lock only when its deadline has passed. Returns true
        //  when the lock was dead/expired, false when a live attempt holds it.
        private bool TryReclaimStaleHandoffLock(string lockPath)
        {
            // A missing, unparsable or deadline-less lock counts as dead and is removed. A valid
            // one is reclaimed only after its deadline.
            try
            {
                if (lockPath == null || !File.Exists(lockPath)) return true;
                var m = JObject.Parse(File.ReadAllText(lockPath, Encoding.UTF8));
                long deadline = m["deadlineTicksUtc"]?.ToObject<long>() ?? 0;
                if (DateTime.UtcNow.Ticks > deadline) { File.Delete(lockPath); return true; }
            }
            catch { try { File.Delete(lockPath); return true; } catch { } }
            return false;
        }

        private void DeleteRawMarker(string name)
        {
            var dir = SwapDir();
            if (dir == null) return;
            try { var p = Path.Combine(dir, name); if (File.Exists(p)) File.Delete(p); } catch { }
        }

        //  Clear stale stop/gone markers of this generation, then read the nonce and
        //  predecessor from the spawn marker.
        private (string nonce, string predecessor) ReadSpawnInfo()
        {
            // Stop and gone markers of this generation are removed first, so signals left by an
            // earlier run of the same generation do not carry over. Both values are returned only
            // when both are present; (null, null) means a normal start.
            if (SwapDir() == null) return (null, null);
            var gen = GenId();
            try
            {
                DeleteMarker(gen, "stop");
                DeleteMarker(gen, "gone");
                var m = SpawnMarker();
                if (m != null)
                {
                    var nonce = m["nonce"]?.ToString();
                    var pred = m["predecessor"]?.ToString();
                    if (!string.IsNullOrEmpty(nonce) && !string.IsNullOrEmpty(pred)) return (nonce, pred);
                }
            }
            catch (Exception e) { status?.LogDebug("ReadSpawnInfo failed: " + e.Message); }
            return (null, null);
        }

        //  Adopt the license window carried in the spawn marker, before the
        //  configuration and license are read.
        private void InheritLicenseDeadlineFromPredecessor()
        {
            // Accepts only an integer token from 1 to DateTime.MaxValue.Ticks; any other value
            // leaves the license state unchanged.
            try
            {
                var m = SpawnMarker();
                if (m == null) return;              //  not a spawned generation
                var tok = m["licenseExpireTicks"];
                if (tok == null || tok.Type != JTokenType.Integer) return;
                long expire = tok.ToObject<long?>() ?? 0;
                if (expire <= 0 || expire > DateTime.MaxValue.Ticks) return;
                Tag.InheritLicenseExpire(expire);
                status?.LogInformation("License end time carried over: " + new DateTime(expire).ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch (Exception e) { status?.LogWarning("Cannot carry over license end time. " + e.Message); }
        }

        /// <summary>
        /// Requires an exact ordinal match between the trimmed marker content and the nonce.
        /// </summary>
        private static bool StopNonceValid(string stopContent, string nonce)
        {
            // empty/missing nonce can never authorize a takeover
            return !string.IsNullOrEmpty(nonce) && !string.IsNullOrEmpty(stopContent) && string.Equals(stopContent.Trim(), nonce, StringComparison.Ordinal);
        }
        #endregion
    }
}
