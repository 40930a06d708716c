/*
 * Runs one module instance as a hosted background service, from reading its JSON configuration to
 * stopping or restarting on command. ExecuteAsync repeats a cycle of InitializeStartingObject,
 * TryAdoptAndRun, a DoWork polling loop and EndWork, and runs it again whenever a setting change
 * sets cmd to Restart. Each start reads the config (merged with a shared dx.json), connects to the
 * tag manager, takes a per-config named semaphore and starts the tasks. When the command line
 * carries a generation, the start also coordinates with an earlier instance through small
 * "<generation>.<suffix>" files in a per-config swap directory. Status values build up in a shared
 * store that is pushed out as onchange deltas and as full oninit snapshots.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Threading;
using CsvHelper;
using CsvHelper.Configuration;
using Licensing;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace TORDEVAN
{
    /// <summary>
    /// Abstract base for all DX modules.
    /// </summary>
    public abstract partial class DXModule<DXConfig, DXTask, DXJson, DXTaskJson> : BackgroundService
        where DXConfig : IConfig<DXConfig, DXTask>, new()
        where DXTask : IConfigTask<DXTask>, new()
        where DXJson : BaseConfigJson<DXTaskJson>, new()
        where DXTaskJson : BaseConfigTaskJson
    {
        /// <summary>
        /// Parsed command line. Its config path feeds the semaphore name, the swap directory id,
        /// the unique id, the file watchers and the fingerprint. Its generation value selects the
        /// hand-over token. Most members dereference it without a null check.
        /// </summary>
        protected readonly CommandLineOption cmdline;
        protected readonly ILogger logger;
        protected readonly IHostApplicationLifetime appLifetime;
        /// <summary>
        /// Written by ProcessCommand and ProcessSetting from tag callbacks and read by ExecuteAsync
        /// after each DoWork. Stop ends the service, and Restart makes the outer do-while run a
        /// fresh start after EndWork.
        /// </summary>
        protected Command cmd;
        /// <summary>
        /// Recreated on every start. ExecuteAsync takes its token as the loop token, so the EndWork
        /// call to Cancel is what ends the polling loop and any pending delay.
        /// </summary>
        protected CancellationTokenSource cts;
        protected DXConfig config;
        protected Status status;
        protected Tags tags;
        protected DateTime startupTime;
        /// <summary>
        /// bShutdown makes EndWork call StopApplication. stopping stops SetStatusTag from
        /// publishing deltas and stops PublishStatusTick from publishing, and EndWork sets it
        /// before teardown.
        /// </summary>
        protected bool bShutdown, stopping;
        /// <summary>
        /// Checked together with stopping in SetStatusTag, where either one suppresses onchange
        /// deltas. Cleared on each start.
        /// </summary>
        protected bool _tearingDown;
        protected bool hasEndWork = false;
        /// <summary>
        /// Guarded with Interlocked.Exchange so that only the first EndWork call of a run does the
        /// teardown. InitializeStartingObject resets it to 0 so the next run can tear down again.
        /// </summary>
        private int _endWorkRunning = 0;
        protected bool initializeTag = false;
        /// <summary>
        /// Cumulative status store that every SetStatusTag call writes into. It is not recreated
        /// per start, so its contents survive restarts and are re-sent in full by FlushStateOninit
        /// and at teardown.
        /// </summary>
        private Store store = new Store(false, false, false);
        /// <summary>
        /// History with 1000 passed to its constructor. The constructor shares it with
        /// DxStatusHistoryLoggerProvider, and each new Status object receives it.
        /// </summary>
        protected StatusHistory statusHistory = new StatusHistory(1000);
        /// <summary>
        /// Set on the first successful start only, so the onstatus/onlevel clearing or the status
        /// seeding in TryAdoptAndRun happens once per object and not again on restarts.
        /// </summary>
        private bool registeredCoreTags = false;
        /// <summary>
        /// Initial instances are placeholders. StartConfigurationFileWatch disposes them and
        /// replaces them with watchers on the config directory.
        /// </summary>
        private FileSystemWatcher configWatcher = new FileSystemWatcher(), dataCsvWatcher = new FileSystemWatcher();
        /// <summary>
        /// Volatile because FileSystemWatcher callbacks and tag command callbacks set it from other
        /// threads. A command value of 1 also sets it.
        /// </summary>
        protected volatile bool changeDetected;
        protected RedundancyManager redundancyManager;
        protected bool isRedundancyEnabled;

        /// <summary>
        /// Named semaphore with a count of one, used as a cross-process lock for one configuration.
        /// It stays held while the instance runs and is released by ReleaseOwnMutex in EndWork.
        /// </summary>
        private Semaphore instanceMutex;
        /// <summary>
        /// Set when the lock could not be taken. ExecuteAsync then stops the application without
        /// running EndWork or retrying.
        /// </summary>
        private bool duplicateInstance;
        /// <summary>
        /// BeginSpawnWindow writes these three fields: it increments the sequence, stores the
        /// generation as the clock id, and sets the pulse time DirInstanceTtlSeconds into the
        /// future.
        /// </summary>
        private DateTime binaryWatchLastPulseAt = DateTime.MinValue;
        private string binaryWatchClockId;
        private int binaryWatchPulseSeq;
        /// <summary>
        /// Volatile flag. The hand-over code closes it while the predecessor still owns the output
        /// and opens it once this instance may publish.
        /// </summary>
        protected volatile bool _publishGateOpen = true;
        protected volatile bool _forwardNoConnLogged;
        /// <summary>
        /// Result of GetSwapDirectory, cached after the first call together with its initialized
        /// flag. A cached null means hand-over features are disabled for the rest of this object's
        /// life.
        /// </summary>
        private string binaryDirPath;
        private bool binaryDirInitialized;
        /// <summary>
        /// Parsed spawn record of the predecessor, read once per start by ReadSpawnInfo. Both
        /// fields are reset in InitializeStartingObject so a restart reads the record again.
        /// </summary>
        private JObject predecessorSidecar;
        private bool sidecarRead;
        /// <summary>
        /// Set by SpawnSuccessorAsync for either the process mode or the Windows service mode.
        /// IsSuccessorAlive and DiscardSuccessor use it, and spawnStartedAt anchors the
        /// SpawnGraceSec window.
        /// </summary>
        private System.Diagnostics.Process successorProcess;
        private string successorService;
        private DateTime spawnStartedAt;
        /// <summary>
        /// When true, EndWork skips deactivating tasks and the final state push, and ends by
        /// publishing this generation's "gone" file. TryAdoptAndRun sets it after a failed
        /// hand-over start.
        /// </summary>
        protected bool _handoffTeardown;
        /// <summary>
        /// True when the lock was taken under the generation-specific semaphore name instead of the
        /// base name. ReleaseOrphanLock later tries to move to the base name.
        /// </summary>
        private bool bIsAlreadyOpen;
        /// <summary>
        /// Set once ReleasePortFromPredecessor has asked the predecessor to stop. A failed start
        /// then leaves _handoffTeardown false, so teardown runs normally.
        /// </summary>
        private bool portHandoverDone;
        /// <summary>
        /// Token used when no generation is given. It has the same 24-character shape as
        /// GenerateGenerationToken output ("g", 19 digits, 4 hex), so ordinal comparison in
        /// ReconcileAsync places it before any generated token whose tick part is nonzero.
        /// </summary>
        private static readonly string NoGenerationToken = "g" + new string('0', 23);
        /// <summary>
        /// SpawnGraceSec is how long after a spawn a successor counts as alive.
        /// DirInstanceTtlSeconds is the offset used by BeginSpawnWindow. TakeOverDisappearWaitSec
        /// caps the wait for the predecessor's "gone" file.
        /// </summary>
        private const int SpawnGraceSec = 60;
        private const int DirInstanceTtlSeconds = 60;
        private const int TakeOverDisappearWaitSec = 30;
        /// <summary>
        /// Set in ConnectToServers only when some server has a priority above zero. Both values go
        /// into the connector option and into RedundancyManager.
        /// </summary>
        protected string _configHash;
        protected string _redundancyUniqueGuid;

        /// <summary>
        /// Subclass hooks. The module type and add-in name feed tag names, log text and service
        /// names. The CSV content seeds missing data files. StartTask runs once per task on the
        /// thread pool.
        /// </summary>
        protected abstract ModuleType DEFAULT_MODULETYPE { get; }
        protected abstract string DEFAULT_ADDINNAME { get; }
        protected abstract string CSV_DEFAULT_CONTENT { get; }
        protected abstract bool StartTask(DXTask task, CancellationToken token);

        /// <summary>
        /// Returns a new set on each read. ConnectToServers copies it into the tag manager's extra
        /// subscription list.
        /// </summary>
        protected virtual HashSet<string> CUSTOMIZE_TOPICS => new();

        /// <summary>
        /// When true, a successor asks its predecessor to release the port before building tasks,
        /// and a hand-over teardown waits in WaitForExclusiveResourceRelease before publishing
        /// "gone".
        /// </summary>
        protected virtual bool ExclusiveResourceRestart => false;

        /// <summary>
        /// Default wait is a fixed 1.5 second sleep on the calling thread. Override it to wait for
        /// the real release of the resource.
        /// </summary>
        protected virtual void WaitForExclusiveResourceRelease()
        {
            Thread.Sleep(1500);
        }

        /// <summary>
        /// Points the static DxStatusHistoryLoggerProvider.ActiveHistory at this instance's
        /// history, so entries logged through that provider land in the same buffer that Status
        /// objects use.
        /// </summary>
        public DXModule(CommandLineOption _cmdline, ILogger<DXModule<DXConfig, DXTask, DXJson, DXTaskJson>> _logger, IHostApplicationLifetime _appLifetime)
        {
            cmdline = _cmdline;
            logger = _logger;
            appLifetime = _appLifetime;
            DxStatusHistoryLoggerProvider.ActiveHistory = statusHistory;
        }

        /// <summary>
        /// Resets per-run state before each pass of the ExecuteAsync loop and creates a fresh
        /// Status, Tags and CancellationTokenSource. Verbosity defaults to 2 without a command
        /// line. The store, registeredCoreTags and the cached swap directory are deliberately left
        /// as they are.
        /// </summary>
        protected virtual void InitializeStartingObject()
        {
            stopping = false;
            _tearingDown = false;
            hasEndWork = false;
            _endWorkRunning = 0;
            bShutdown = false;
            _handoffTeardown = false;
            sidecarRead = false;
            predecessorSidecar = null;
            status = new Status(logger, cmdline == null ? 2 : cmdline.verbose, DEFAULT_MODULETYPE, DEFAULT_ADDINNAME, statusHistory);
            tags = new Tags();
            // Runs on every tag manager connection, including reconnects, so subscribers receive
            // the CSV data and full state again.
            tags.processOnConnect = () => OnMqttConnect();
            initializeTag = true;
            cts = new CancellationTokenSource();
            cmd = Command.Idle;
            startupTime = DateTime.UtcNow;
        }

        /// <summary>
        /// Re-sends everything a new subscriber needs: the CSV matrices, a republish mark on
        /// status, the full store as oninit, and a reset uptime base for later status publications.
        /// </summary>
        protected virtual void OnMqttConnect()
        {
            PublishCsvData();
            status?.MarkForRepublish();
            FlushStateOninit();
            startupTime = System.DateTime.UtcNow;
        }

        /// <summary>
        /// Outer loop: each pass initializes, tries to start, polls DoWork until Stop, Restart or
        /// cancellation, then tears down. A duplicate instance breaks out at once. A failed start
        /// sets bShutdown, so EndWork stops the host and the loop ends unless cmd is Restart.
        /// </summary>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            do
            {
                InitializeStartingObject();
                // Replaces the host token with this run's token, so EndWork's cancel is what ends
                // the inner loop and the delay.
                stoppingToken = cts.Token;
                if (TryAdoptAndRun(stoppingToken))
                {
                    // The loop's start time and the current time go to Common.GetConsistentDelay,
                    // with 1000 and 200, to work out each pause.
                    long startTicks = DateTime.Now.Ticks;
                    while (!stoppingToken.IsCancellationRequested)
                    {
                        DoWork(stoppingToken);
                        // Resetting cmd to Idle before the break makes the do-while condition
                        // false, so the service ends after EndWork stops the application.
                        if (cmd == Command.Stop)
                        {
                            cmd = Command.Idle;
                            bShutdown = true;
                            break;
                        }
                        // cmd stays Restart on purpose, so the do-while condition starts another
                        // pass after EndWork.
                        if (cmd == Command.Restart)
                        {
                            break;
                        }
                        await Task.Delay(Common.GetConsistentDelay(startTicks, DateTime.Now.Ticks, 1000, 200), stoppingToken);
                    }
                }
                else if (duplicateInstance)
                {
                    // A duplicate holds no semaphore, since Mutex returned false with
                    // instanceMutex null, so it disconnects and stops the host directly. The break
                    // skips EndWork.
                    try
                    {
                        await Task.Delay(100);
                        status?.Disconnect();
                        tags?.Disconnect();
                    }
                    catch { }
                    status = null;
                    tags = null;
                    bShutdown = true;
                    appLifetime?.StopApplication();
                    break;
                }
                else
                {
                    // A start that failed for any other reason still goes through EndWork, which
                    // then stops the host because bShutdown is set.
                    bShutdown = true;
                }

                await EndWork();
            } while (cmd == Command.Restart);

            cmd = Command.Idle;
        }

        /// <summary>
        /// Builds the semaphore name from an MD5 of the lowercased full config path with '/' turned
        /// into '\', so different spellings of the same path share one lock. Windows adds the
        /// "Global\" prefix for cross-session visibility. A generation gives a second name,
        /// "DXModule_&lt;hash&gt;_&lt;gen&gt;".
        /// </summary>
        private string GetSemaphoreName(string generation)
        {
            string canonical = Path.GetFullPath(cmdline.config).ToLowerInvariant().Replace('/', '\\');
            string hash = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(
                System.Text.Encoding.UTF8.GetBytes(canonical)));
            string name = (Common.IsWindows() ? "Global\\" : "") + "DXModule_" + hash;
            if (!string.IsNullOrEmpty(generation))
            {
                name = name + "_" + generation;
            }
            return name;
        }

        /// <summary>
        /// "g" plus UTC ticks zero-padded to 19 digits plus 4 random hex characters. The fixed
        /// width makes ordinal string order follow creation time, and the random tail separates
        /// tokens created in the same tick.
        /// </summary>
        private static string GenerateGenerationToken()
        {
            return "g" + DateTime.UtcNow.Ticks.ToString("D19", CultureInfo.InvariantCulture) + RandomHex(2);
        }

        private static string GenerateSecretHex()
        {
            return RandomHex(16);
        }

        /// <summary>
        /// Fills the given number of bytes from the cryptographic generator and returns them as
        /// lowercase hex, two characters per byte, so 2 bytes give 4 characters.
        /// </summary>
        private static string RandomHex(int bytes)
        {
            byte[] buffer = new byte[bytes];
            System.Security.Cryptography.RandomNumberGenerator.Fill(buffer);
            return Convert.ToHexString(buffer).ToLowerInvariant();
        }

        /// <summary>
        /// Same canonical-path MD5 as GetSemaphoreName, used as the last folder of the swap path,
        /// so every process started for one config meets in the same directory.
        /// </summary>
        private string ComputeBinaryInstanceId()
        {
            string canonical = Path.GetFullPath(cmdline.config).ToLowerInvariant().Replace('/', '\\');
            return Convert.ToHexString(System.Security.Cryptography.MD5.HashData(
                System.Text.Encoding.UTF8.GetBytes(canonical)));
        }

        /// <summary>
        /// Picks the base directory and the relative folders. A Windows service uses
        /// CommonApplicationData, falling back to C:\ProgramData when that is blank or contains a
        /// space. Interactive Windows uses LocalApplicationData, then the temp path. A Linux
        /// service uses /var/lib/tordevan/swap. Otherwise XDG_STATE_HOME or ~/.local/state is used.
        /// </summary>
        private void ComputeSwapBase(out string rootBase, out string[] relative)
        {
            bool wantService = cmdline != null && cmdline.mode == OperatingMode.Service;
            string instanceId = ComputeBinaryInstanceId();

            if (Common.IsWindows())
            {
                rootBase = wantService
                    ? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                    : Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (wantService
                    && (string.IsNullOrWhiteSpace(rootBase) || rootBase.IndexOf(' ') >= 0))
                {
                    rootBase = "C:\\ProgramData";
                }
                if (string.IsNullOrWhiteSpace(rootBase))
                {
                    rootBase = Path.GetTempPath();
                }
                relative = new[] { "Lanvilor", "TORDEVAN", "swap", instanceId };
                return;
            }

            if (wantService)
            {
                rootBase = "/var/lib";
                relative = new[] { "tordevan", "swap", instanceId };
                return;
            }

            string xdgState = Environment.GetEnvironmentVariable("XDG_STATE_HOME");
            if (string.IsNullOrWhiteSpace(xdgState))
            {
                string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                if (string.IsNullOrWhiteSpace(home))
                {
                    // Falls back to HOME and then to /tmp when the user profile folder cannot be
                    // resolved, before appending .local/state.
                    home = Environment.GetEnvironmentVariable("HOME") ?? "/tmp";
                }
                xdgState = Path.Combine(home, ".local", "state");
            }
            rootBase = xdgState;
            relative = new[] { "lanvilor-dx", "swap", instanceId };
        }

        /// <summary>
        /// Memoized, including a null result. Walks each component below the base: existing ones
        /// must not be reparse points, and for a Windows service the final one must be owned by
        /// SYSTEM or Administrators. Missing ones are created with a protected ACL (Windows
        /// service) or chmod 700 (elsewhere). A probe write then confirms the directory is
        /// writable.
        /// </summary>
        private string GetSwapDirectory()
        {
            if (binaryDirInitialized)
            {
                return binaryDirPath;
            }
            // Set before the work so any failure is cached too. Later callers get the same null
            // without repeated warnings.
            binaryDirInitialized = true;

            try
            {
                bool wantService = cmdline != null && cmdline.mode == OperatingMode.Service;
                ComputeSwapBase(out var baseRoot, out var relative);
                string full = baseRoot;
                for (int i = 0; i < relative.Length; i++)
                {
                    full = Path.Combine(full, relative[i]);
                    if (Directory.Exists(full))
                    {
                        var dirInfo = new DirectoryInfo(full);
                        // The base directory itself is not inspected. The check starts at the
                        // first relative component and runs for every existing one down to the
                        // instance folder.
                        if ((dirInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                        {
                            status?.LogWarning(
                                "Swap directory '" + full + "' is a symlink, seamless restart disabled.");
                            binaryDirPath = null;
                            return null;
                        }
                        bool isFinal = i == relative.Length - 1;
                        // Ownership is checked only on the final existing folder. The cleanup
                        // variant accepts an owner match without requiring protected access rules.
                        if (isFinal && wantService
                            && Common.IsWindows() && !OwnedBySystemOrAdminsForCleanup(full))
                        {
                            status?.LogWarning(
                                "Swap directory '" + full + "' is not owned by SYSTEM/Administrators, " +
                                "seamless restart disabled.");
                            binaryDirPath = null;
                            return null;
                        }
                        continue;
                    }

                    if (wantService && Common.IsWindows())
                    {
                        // Each missing component is created already secured, instead of being
                        // created first and locked down afterwards.
                        if (!EnsureSecureDirectoryWindows(full))
                        {
                            status?.LogWarning(
                                "Cannot secure swap directory '" + full + "', seamless restart disabled.");
                            binaryDirPath = null;
                            return null;
                        }
                        continue;
                    }

                    // Non-service or non-Windows path: create normally, then restrict to the owner
                    // with chmod 700.
                    Directory.CreateDirectory(full);
                    HardenDirectoryPosix(full, wantService);
                }

                // The write-and-delete probe makes an unwritable directory fail here, where the
                // catch turns it into a null result.
                string probe = Path.Combine(full, ".probe");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                binaryDirPath = full;
                return binaryDirPath;
            }
            catch (Exception ex)
            {
                status?.LogWarning("Cannot prepare swap directory, seamless restart disabled. " + ex.Message);
                binaryDirPath = null;
                return null;
            }
        }

        /// <summary>
        /// On non-Windows platforms runs chmod 700 on the path, waiting for it to finish. Any
        /// failure is ignored, so the directory stays with whatever mode it was created with.
        /// </summary>
        private void HardenDirectoryPosix(string path, bool wantService)
        {
            try
            {
                if (!Common.IsWindows())
                {
                    RunToolSync("chmod", "700 \"" + path + "\"");
                }
            }
            catch { }
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private static bool EnsureSecureDirectoryWindows(string dir)
        {
            try
            {
                var adminSid = new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null);
                var systemSid = new System.Security.Principal.SecurityIdentifier(
                    System.Security.Principal.WellKnownSidType.LocalSystemSid, null);
                var acl = new System.Security.AccessControl.DirectorySecurity();
                acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                foreach (var sid in new[] { systemSid, adminSid })
                {
                    acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                        sid,
                        System.Security.AccessControl.FileSystemRights.FullControl,
                        System.Security.AccessControl.InheritanceFlags.ContainerInherit
                            | System.Security.AccessControl.InheritanceFlags.ObjectInherit,
                        System.Security.AccessControl.PropagationFlags.None,
                        System.Security.AccessControl.AccessControlType.Allow));
                }
                acl.SetOwner(adminSid);

                new DirectoryInfo(dir).Create(acl);
                return OwnedBySystemOrAdmins(dir);
            }
            catch
            {
                return false;
            }
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private static bool OwnedBySystemOrAdmins(string dir)
        {
            try
            {
                var acl = new DirectoryInfo(dir).GetAccessControl();
                if (!acl.AreAccessRulesProtected)
                {
                    return false;
                }
                var owner = acl.GetOwner(typeof(System.Security.Principal.SecurityIdentifier))
                    as System.Security.Principal.SecurityIdentifier;
                return owner != null
                    && (owner.IsWellKnown(System.Security.Principal.WellKnownSidType.LocalSystemSid)
                        || owner.IsWellKnown(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid));
            }
            catch
            {
                return false;
            }
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private static bool OwnedBySystemOrAdminsForCleanup(string dir)
        {
            try
            {
                var owner = new DirectoryInfo(dir).GetAccessControl()
                    .GetOwner(typeof(System.Security.Principal.SecurityIdentifier))
                    as System.Security.Principal.SecurityIdentifier;
                if (owner == null) return false;
                return owner.IsWellKnown(System.Security.Principal.WellKnownSidType.LocalSystemSid)
                    || owner.IsWellKnown(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Starts the tool without waiting for it. Each non-empty argument goes through
        /// ArgumentList, so values need no quoting, and empty ones such as a blank generation are
        /// left out. Start failures are ignored.
        /// </summary>
        private static void RunTool(string exe, params string[] args)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exe,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };
                foreach (var a in args)
                {
                    if (!string.IsNullOrEmpty(a))
                    {
                        psi.ArgumentList.Add(a);
                    }
                }
                System.Diagnostics.Process.Start(psi);
            }
            catch { }
        }

        /// <summary>
        /// Runs the tool with one argument string, drains stdout and then stderr, and kills it if
        /// it has not exited 10 seconds after that. All errors are ignored.
        /// </summary>
        private static void RunToolSync(string exe, string arguments)
        {
            try
            {
                using var p = new System.Diagnostics.Process();
                p.StartInfo.FileName = exe;
                p.StartInfo.Arguments = arguments;
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                p.Start();
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                if (!p.WaitForExit(10000))
                {
                    try { p.Kill(); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns "&lt;swap dir&gt;/&lt;generation&gt;.&lt;suffix&gt;", for example
        /// "&lt;dir&gt;/g0638...ab12.info", or null when the swap directory is unavailable. Every
        /// notify helper returns early on that null.
        /// </summary>
        private string GetNotifyPath(string generation, string suffix)
        {
            string dir = GetSwapDirectory();
            if (dir == null)
            {
                return null;
            }
            return Path.Combine(dir, generation + "." + suffix);
        }

        private bool NotifyExists(string generation, string suffix)
        {
            string path = GetNotifyPath(generation, suffix);
            return path != null && File.Exists(path);
        }

        /// <summary>
        /// Writes to "&lt;path&gt;.tmp", deletes any existing target, then moves the temp file into
        /// place. A reader never sees a half-written file, though the target is briefly absent
        /// between delete and move. Null content is written as empty, and all errors are ignored.
        /// </summary>
        private void WriteNotifyReplaceExisting(string generation, string suffix, string content)
        {
            string path = GetNotifyPath(generation, suffix);
            if (path == null)
            {
                return;
            }
            try
            {
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, content ?? "", System.Text.Encoding.UTF8);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                File.Move(tmp, path);
            }
            catch { }
        }

        /// <summary>
        /// Returns null when the swap directory is unavailable, the file is missing, or the read
        /// fails, so callers only need a null check.
        /// </summary>
        private string ReadNotify(string generation, string suffix)
        {
            string path = GetNotifyPath(generation, suffix);
            if (path == null || !File.Exists(path))
            {
                return null;
            }
            try
            {
                return File.ReadAllText(path, System.Text.Encoding.UTF8);
            }
            catch
            {
                return null;
            }
        }

        private void DeleteNotify(string generation, string suffix)
        {
            string path = GetNotifyPath(generation, suffix);
            if (path == null)
            {
                return;
            }
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch { }
        }

        /// <summary>
        /// FileMode.CreateNew with FileShare.None makes creation an exclusive claim: only one
        /// process can create the file. On failure, transient is true when the file exists and the
        /// error was an IOException other than DirectoryNotFoundException.
        /// </summary>
        private bool TryMarkActiveInstance(string fileName, string content, out string writtenPath, out bool transient)
        {
            writtenPath = null;
            transient = false;
            string dir = GetSwapDirectory();
            if (dir == null)
            {
                return false;
            }
            writtenPath = Path.Combine(dir, fileName);
            try
            {
                using (var fs = new FileStream(writtenPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] bytes = System.Text.Encoding.UTF8.GetBytes(content ?? "");
                    fs.Write(bytes, 0, bytes.Length);
                    return true;
                }
            }
            catch (Exception ex)
            {
                transient = File.Exists(writtenPath)
                    && ex is IOException && !(ex is DirectoryNotFoundException);
                return false;
            }
        }

        /// <summary>
        /// Writes this generation's ".info" record with pid, token, mode, start time in round-trip
        /// format, the given state and the expected service name. IsSuccessorAlive and
        /// ReconcileAsync use the file's existence, and ReadPublishedService reads the service
        /// field back.
        /// </summary>
        private void PublishSpawnRecord(string state)
        {
            var info = new JObject
            {
                ["pid"] = Environment.ProcessId,
                ["gen"] = GetInstanceToken(),
            };
            info["mode"] = cmdline?.mode.ToString();
            info["startedUtc"] = startupTime.ToString("o", CultureInfo.InvariantCulture);
            info["status"] = state;
            info["service"] = ComputeExpectedService();
            string json = info.ToString(Newtonsoft.Json.Formatting.None);
            WriteNotifyReplaceExisting(GetInstanceToken(), "info", json);
        }

        /// <summary>
        /// Records a failed start in "&lt;token&gt;.fail" as JSON with the reason and UTC time.
        /// Errors are swallowed so reporting a failure cannot throw.
        /// </summary>
        private void MarkFailed(string reason)
        {
            try
            {
                var fail = new JObject
                {
                    ["gen"] = GetInstanceToken(),
                    ["reason"] = reason ?? "",
                    ["utc"] = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
                };
                WriteNotifyReplaceExisting(GetInstanceToken(), "fail", fail.ToString(Newtonsoft.Json.Formatting.None));
            }
            catch { }
        }

        /// <summary>
        /// Returns an empty string outside service mode. Windows asks Module.GetServiceConfig for
        /// the name. Elsewhere it builds "&lt;ProcessName&gt;@&lt;cwd name&gt;_&lt;config
        /// stem&gt;[_&lt;generation&gt;]", for example "proc@site1_plant_g0638...". Any error also
        /// yields an empty string.
        /// </summary>
        private string ComputeExpectedService()
        {
            try
            {
                if (cmdline == null || cmdline.mode != OperatingMode.Service)
                {
                    return "";
                }
                if (Common.IsWindows())
                {
                    var cfg = Module.GetServiceConfig(cmdline, DEFAULT_ADDINNAME, "DX " + DEFAULT_ADDINNAME);
                    return cfg?.name ?? "";
                }
                var di = new DirectoryInfo(Directory.GetCurrentDirectory());
                string safeDir = SafeNamePart(System.IO.Path.GetFileName(di.FullName));
                string safeCfg = SafeNamePart(
                    Path.GetFileNameWithoutExtension(Path.GetFullPath(cmdline.config)));
                string name = $"{Module.ProcessName}@{safeDir}_{safeCfg}";
                if (!string.IsNullOrEmpty(cmdline.generation))
                {
                    name += "_" + cmdline.generation;
                }
                return name;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Works byte by byte on the UTF-8 form: ASCII letters, digits, '_' and '-' are kept and
        /// every other byte becomes '_'. "my cfg" becomes "my_cfg", and a two-byte character such
        /// as "é" becomes "__".
        /// </summary>
        private static string SafeNamePart(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(text);
            var sb = new System.Text.StringBuilder(utf8.Length);
            foreach (byte value in utf8)
            {
                char c = (char)value;
                bool safe = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z')
                    || (c >= '0' && c <= '9') || c == '_' || c == '-';
                sb.Append(safe ? c : '_');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the service name that an instance published in its ".info" file. Missing,
        /// unparsable or blank values all return null, so callers fall back to computing the name.
        /// </summary>
        private string ReadPublishedService(string gen)
        {
            string info = ReadNotify(gen, "info");
            if (string.IsNullOrEmpty(info))
            {
                return null;
            }
            try
            {
                string s = (JObject.Parse(info)["service"])?.ToString();
                return string.IsNullOrWhiteSpace(s) ? null : s;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the "reason" field of the ".fail" record. If the content is not valid JSON, the
        /// raw text is returned as the reason.
        /// </summary>
        private string ReadFailReason(string gen)
        {
            string fail = ReadNotify(gen, "fail");
            if (string.IsNullOrEmpty(fail))
            {
                return null;
            }
            try
            {
                return (JObject.Parse(fail)["reason"])?.ToString();
            }
            catch
            {
                return fail;
            }
        }

        /// <summary>
        /// Starts the next generation in one of three ways. Outside service mode it relaunches this
        /// executable with verbosity, "-s=c", the full config path and the generation, in the
        /// config's folder. A Windows service is installed under a generation-specific name.
        /// Elsewhere the external service tool is launched and success is assumed.
        /// </summary>
        private async Task<bool> SpawnSuccessorAsync(string generation)
        {
            spawnStartedAt = DateTime.UtcNow;
            successorProcess = null;
            successorService = null;
            string configPath = cmdline.config;
            bool asService = cmdline.mode == OperatingMode.Service;
            try
            {
                if (!asService)
                {
                    string fullConfig = Path.GetFullPath(configPath);
                    var psi = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = Module.ProcessPath,
                        UseShellExecute = Common.IsWindows(),
                        CreateNoWindow = false,
                        WorkingDirectory = Path.GetDirectoryName(fullConfig) ?? "",
                    };
                    psi.ArgumentList.Add($"-v={cmdline.verbose}");
                    psi.ArgumentList.Add("-s=c");
                    psi.ArgumentList.Add("-c=" + fullConfig);
                    psi.ArgumentList.Add("-g=" + generation);
                    successorProcess = System.Diagnostics.Process.Start(psi);
                    // A non-null Process only means the launch succeeded. IsSuccessorAlive later
                    // checks HasExited on it.
                    return successorProcess != null;
                }

                if (Common.IsWindows())
                {
                    var serviceConfig = Module.GetServiceConfig(new CommandLineOption
                    {
                        config = configPath,
                        verbose = cmdline.verbose,
                        mode = OperatingMode.Service,
                        generation = generation,
                    }, DEFAULT_ADDINNAME, "DX " + DEFAULT_ADDINNAME);
                    if (serviceConfig == null)
                    {
                        return false;
                    }
                    successorService = serviceConfig.name;
                    return new ServiceInstaller(serviceConfig).Install(true);
                }

                RunTool("dxservice", "start", Module.ProcessName, Path.GetFileName(configPath), generation);
                await Task.CompletedTask;
                return true;
            }
            catch (Exception ex)
            {
                status.LogError("Cannot spawn successor. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Within SpawnGraceSec (60 s) of the spawn, the successor always counts as alive. After
        /// that, process mode uses HasExited when a handle exists, a Windows service uses
        /// IsServiceRunning, and other modes rely on the existence of the successor's ".info" file.
        /// </summary>
        private bool IsSuccessorAlive(string generation)
        {
            bool asService = cmdline.mode == OperatingMode.Service;
            bool recent = DateTime.UtcNow - spawnStartedAt < TimeSpan.FromSeconds(SpawnGraceSec);
            if (!asService)
            {
                if (successorProcess != null)
                {
                    try
                    {
                        return !successorProcess.HasExited;
                    }
                    catch { }
                }
                return recent || NotifyExists(generation, "info");
            }
            if (Common.IsWindows())
            {
                return recent || Module.IsServiceRunning(successorService);
            }
            return recent || NotifyExists(generation, "info");
        }

        /// <summary>
        /// Deletes all six notify files of the generation first, then removes the successor. A
        /// process tree is killed; a Windows service is uninstalled, with its name recomputed from
        /// config plus generation if none was recorded; elsewhere the external tool is asked to
        /// stop it.
        /// </summary>
        private void DiscardSuccessor(string generation)
        {
            foreach (string suffix in new[] { "spawn", "info", "stop", "gone", "ready", "fail" })
            {
                DeleteNotify(generation, suffix);
            }
            bool asService = cmdline.mode == OperatingMode.Service;
            try
            {
                if (!asService)
                {
                    if (successorProcess != null)
                    {
                        try
                        {
                            if (!successorProcess.HasExited)
                            {
                                successorProcess.Kill(true);
                            }
                        }
                        catch { }
                    }
                }
                else if (Common.IsWindows())
                {
                    string serviceName = successorService;
                    if (string.IsNullOrEmpty(serviceName))
                    {
                        var option = new CommandLineOption
                        {
                            config = cmdline.config,
                            verbose = cmdline.verbose,
                            mode = OperatingMode.Service,
                            generation = generation,
                        };
                        serviceName = Module.GetServiceConfig(option, DEFAULT_ADDINNAME, "DX " + DEFAULT_ADDINNAME)?.name;
                    }
                    if (!string.IsNullOrEmpty(serviceName))
                    {
                        ServiceInstaller.UninstallByName(serviceName);
                    }
                }
                else
                {
                    RunTool("dxservice", "stop", Module.ProcessName, Path.GetFileName(cmdline.config), generation);
                }
            }
            catch { }
        }

        /// <summary>
        /// Builds a change stamp: the config's UTC write ticks, then "|ticks" for each CSV in
        /// case-insensitive sorted order, with '?' for an unreadable one, for example
        /// "638400000000000000|638400000000000001|?". Sorting keeps the stamp stable regardless of
        /// set order, and any outer error gives "".
        /// </summary>
        private string ComputeFileStamp()
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(File.GetLastWriteTimeUtc(Path.GetFullPath(cmdline.config)).Ticks);
                HashSet<string> csvFiles = config?.csvList;
                if (csvFiles != null)
                {
                    foreach (string csvPath in csvFiles.OrderBy(p => p, StringComparer.OrdinalIgnoreCase))
                    {
                        sb.Append('|');
                        try
                        {
                            sb.Append(File.GetLastWriteTimeUtc(csvPath).Ticks);
                        }
                        catch
                        {
                            sb.Append('?');
                        }
                    }
                }
                return sb.ToString();
            }
            catch
            {
                return "";
            }
        }

        private void BeginSpawnWindow(string generation)
        {
            binaryWatchPulseSeq++;
            binaryWatchClockId = generation;
            binaryWatchLastPulseAt = DateTime.UtcNow.AddSeconds(DirInstanceTtlSeconds);
        }

        /// <summary>
        /// Both values must be non-empty. Only the actual value is trimmed, so "abc\n" read from a
        /// file matches "abc", while an expected value with spaces around it never matches.
        /// </summary>
        private static bool NonceMatches(string actual, string expected)
        {
            return !string.IsNullOrEmpty(expected) && !string.IsNullOrEmpty(actual)
                && string.Equals(actual.Trim(), expected, StringComparison.Ordinal);
        }

        /// <summary>
        /// Compact JSON with pid, token and a deadline 90 seconds from now in UTC ticks. Readers
        /// treat a record past its deadline as expired.
        /// </summary>
        private string BuildSpawnRecord()
        {
            var record = new JObject
            {
                ["pid"] = Environment.ProcessId,
                ["gen"] = GetInstanceToken(),
            };
            record["deadlineTicksUtc"] = DateTime.UtcNow.AddSeconds(90).Ticks;
            return record.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Returns true when the record is gone afterwards: missing, past its deadline, or
        /// unreadable and then deleted. A missing deadline reads as 0 and so counts as expired.
        /// Returns false only while the deadline is in the future or when deletion fails.
        /// </summary>
        private bool TryClearExpiredRecord(string path)
        {
            try
            {
                if (path == null || !File.Exists(path))
                {
                    return true;
                }
                long deadline = JObject.Parse(File.ReadAllText(path, System.Text.Encoding.UTF8))["deadlineTicksUtc"]?.ToObject<long>() ?? 0L;
                if (DateTime.UtcNow.Ticks > deadline)
                {
                    File.Delete(path);
                    return true;
                }
            }
            catch
            {
                try
                {
                    File.Delete(path);
                    return true;
                }
                catch { }
            }
            return false;
        }

        /// <summary>
        /// Removes a named file from the swap directory if it exists. A missing directory or a
        /// failed delete is ignored.
        /// </summary>
        private void DeleteSwapFile(string fileName)
        {
            string dir = GetSwapDirectory();
            if (dir == null)
            {
                return;
            }
            try
            {
                string path = Path.Combine(dir, fileName);
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes any leftover "stop" and "gone" files for this token so signals from an earlier
        /// run are not misread. It then returns the nonce and predecessor from a valid spawn
        /// record, or (null, null), which callers treat as a normal start.
        /// </summary>
        private (string, string) InitiateHandshake()
        {
            if (GetSwapDirectory() == null)
            {
                return (null, null);
            }
            string gen = GetInstanceToken();
            try
            {
                DeleteNotify(gen, "stop");
                DeleteNotify(gen, "gone");
                JObject info = ReadSpawnInfo();
                if (info != null)
                {
                    string nonce = info["nonce"]?.ToString();
                    string predecessor = info["predecessor"]?.ToString();
                    if (!string.IsNullOrEmpty(nonce) && !string.IsNullOrEmpty(predecessor))
                    {
                        return (nonce, predecessor);
                    }
                }
            }
            catch (Exception ex)
            {
                status?.LogDebug("ReadSpawnInfo failed: " + ex.Message);
            }
            return (null, null);
        }

        /// <summary>
        /// Copies "licenseExpireTicks" from the spawn record to Tag.InheritLicenseExpire only when
        /// it is a JSON integer between 1 and DateTime.MaxValue.Ticks. Anything else is skipped or
        /// logged. It runs before the config is read in TryAdoptAndRun.
        /// </summary>
        private void CarryOverLicenseExpiry()
        {
            try
            {
                JObject info = ReadSpawnInfo();
                if (info == null)
                {
                    return;
                }
                JToken expire = info["licenseExpireTicks"];
                if (expire == null || expire.Type != JTokenType.Integer)
                {
                    return;
                }
                long ticks = expire.ToObject<long?>().GetValueOrDefault();
                if (ticks <= 0 || ticks > DateTime.MaxValue.Ticks)
                {
                    return;
                }
                Tag.InheritLicenseExpire(ticks);
                status?.LogInformation($"License end time carried over: {new DateTime(ticks):yyyy-MM-dd HH:mm:ss}");
            }
            catch (Exception ex)
            {
                status?.LogWarning("Cannot carry over license end time. " + ex.Message);
            }
        }

        /// <summary>
        /// Closes the publish gate, marks this instance "connecting", and writes the nonce into the
        /// predecessor's "stop" file. It then polls every 200 ms for up to 30 s (about 150 checks)
        /// for the predecessor's "gone" file. It proceeds to bind whether or not that file
        /// appeared.
        /// </summary>
        private void ReleasePortFromPredecessor(string nonce, string predecessor, CancellationToken token)
        {
            try
            {
                _publishGateOpen = false;
                PublishSpawnRecord("connecting");
                status.LogInformation("Waiting for previous instance to release the port.");
                WriteNotifyReplaceExisting(predecessor, "stop", nonce);
                DateTime deadline = DateTime.UtcNow.AddSeconds(TakeOverDisappearWaitSec);
                while (DateTime.UtcNow < deadline && !token.IsCancellationRequested && !NotifyExists(predecessor, "gone"))
                {
                    Thread.Sleep(200);
                }
                // Set before checking the outcome, so a later failed start is treated as past the
                // point where the predecessor was already told to stop.
                portHandoverDone = true;
                if (NotifyExists(predecessor, "gone"))
                {
                    status.LogInformation("Port released, binding now.");
                }
                else
                {
                    status.LogWarning("Port release not confirmed, binding anyway.");
                }
            }
            catch (Exception ex)
            {
                status?.LogDebug("Port-handover release failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Publishes "ready", then branches. If the port was already taken over, it moves the lock
        /// to the base name, opens the gate, re-sends state and monitors the hand-off. Otherwise it
        /// keeps the gate closed, sends "stop" with the nonce and continues in ExitDelayAsync.
        /// Without a predecessor it opens the gate and cleans up older generations.
        /// </summary>
        private void FinalizeHandshake(string nonce, string predecessor, CancellationToken token)
        {
            if (GetSwapDirectory() == null)
            {
                return;
            }
            try
            {
                PublishSpawnRecord("ready");
                if (predecessor != null)
                {
                    if (ExclusiveResourceRestart)
                    {
                        ReleaseOrphanLock();
                        _publishGateOpen = true;
                        try
                        {
                            FlushStateOninit();
                        }
                        catch { }
                        MonitorHandoffAsync(token);
                    }
                    else
                    {
                        _publishGateOpen = false;
                        WriteNotifyReplaceExisting(predecessor, "stop", nonce);
                        ExitDelayAsync(predecessor, token);
                    }
                    return;
                }
                _publishGateOpen = true;
                ReconcileAsync(token);
            }
            catch (Exception ex)
            {
                status?.LogDebug("Successor handshake setup failed: " + ex.Message);
                // On any error the gate is opened so the instance does not stay silent.
                _publishGateOpen = true;
            }
        }

        /// <summary>
        /// Contains no await before its end, so an unawaited call still runs the whole scan
        /// synchronously. Every ".info" whose generation sorts before the current token is retired
        /// and its six files deleted. For example, "g0637..." is removed when this instance is
        /// "g0638...".
        /// </summary>
        private async Task ReconcileAsync(CancellationToken token)
        {
            string dir = GetSwapDirectory();
            if (dir == null)
            {
                return;
            }
            string current = GetInstanceToken();
            try
            {
                foreach (string infoFile in Directory.GetFiles(dir, "*.info"))
                {
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                    string gen = Path.GetFileNameWithoutExtension(infoFile);
                    if (!string.IsNullOrEmpty(gen) && string.CompareOrdinal(gen, current) < 0)
                    {
                        RetireOldInstance(gen);
                        foreach (string suffix in new[] { "info", "spawn", "stop", "gone", "ready", "fail" })
                        {
                            try
                            {
                                File.Delete(Path.Combine(dir, gen + "." + suffix));
                            }
                            catch { }
                        }
                        status.LogInformation("Removed old instance ID " + gen);
                    }
                }
            }
            catch (Exception ex)
            {
                status?.LogDebug("Reconcile failed: " + ex.Message);
            }
            await Task.CompletedTask;
        }

        /// <summary>
        /// Acts only in service mode. NoGenerationToken maps to an empty generation so the base
        /// service name is computed. A published service name is preferred. Windows uninstalls by
        /// name; elsewhere the external tool is asked to stop the named or computed instance.
        /// </summary>
        private void RetireOldInstance(string generation)
        {
            try
            {
                if (cmdline.mode != OperatingMode.Service)
                {
                    return;
                }
                string generationArg = generation == NoGenerationToken ? "" : generation;
                string publishedService = ReadPublishedService(generation);
                if (Common.IsWindows())
                {
                    string serviceName = publishedService;
                    if (string.IsNullOrEmpty(serviceName))
                    {
                        var option = new CommandLineOption
                        {
                            config = cmdline.config,
                            verbose = cmdline.verbose,
                            mode = OperatingMode.Service,
                            generation = generationArg,
                        };
                        serviceName = Module.GetServiceConfig(option, DEFAULT_ADDINNAME, "DX " + DEFAULT_ADDINNAME)?.name;
                    }
                    if (!string.IsNullOrEmpty(serviceName))
                    {
                        ServiceInstaller.UninstallByName(serviceName);
                    }
                }
                else if (!string.IsNullOrEmpty(publishedService))
                {
                    RunTool("dxservice", "stop", publishedService);
                }
                else
                {
                    RunTool("dxservice", "stop", Module.ProcessName, Path.GetFileName(cmdline.config), generationArg);
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the current UTC time into this token's "gone" file. This is the signal a
        /// successor polls for in ReleasePortFromPredecessor.
        /// </summary>
        private void PublishGone()
        {
            try
            {
                WriteNotifyReplaceExisting(GetInstanceToken(), "gone", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            }
            catch { }
        }

        /// <summary>
        /// Tries the base semaphore first. If another process holds it, an instance started with a
        /// generation and a valid spawn record takes the generation-specific name instead and marks
        /// bIsAlreadyOpen. Otherwise it returns false and the caller treats this instance as a
        /// duplicate.
        /// </summary>
        private bool Mutex()
        {
            try
            {
                instanceMutex = CreateInstanceSemaphore(GetSemaphoreName(null));
                if (instanceMutex != null)
                {
                    bIsAlreadyOpen = false;
                    return true;
                }
                if (!string.IsNullOrEmpty(cmdline.generation) && HasSpawnRecord())
                {
                    instanceMutex = CreateInstanceSemaphore(GetSemaphoreName(cmdline.generation));
                    if (instanceMutex != null)
                    {
                        bIsAlreadyOpen = true;
                        return true;
                    }
                }
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Opens or creates the named semaphore with one slot and tries to take it without waiting.
        /// If another holder has it, the handle is disposed and null returned, so a non-null result
        /// always means the slot is held.
        /// </summary>
        private static Semaphore CreateInstanceSemaphore(string instanceId)
        {
            var sema = new Semaphore(1, 1, instanceId);
            if (sema.WaitOne(0))
            {
                return sema;
            }
            sema.Dispose();
            return null;
        }

        /// <summary>
        /// Cached once per start. With no generation there is no record. The record is
        /// "&lt;token&gt;.spawn" in the swap directory, and one with a missing, non-positive or
        /// past deadline is deleted and ignored. Parse errors also give null, so the instance
        /// starts normally.
        /// </summary>
        private JObject ReadSpawnInfo()
        {
            if (sidecarRead)
            {
                return predecessorSidecar;
            }
            sidecarRead = true;
            if (string.IsNullOrEmpty(cmdline?.generation))
            {
                return predecessorSidecar = null;
            }
            try
            {
                string spawnJson = ReadNotify(GetInstanceToken(), "spawn");
                if (string.IsNullOrEmpty(spawnJson))
                {
                    return predecessorSidecar = null;
                }
                var info = JObject.Parse(spawnJson);
                long deadline = info["deadlineTicksUtc"]?.ToObject<long?>() ?? 0;
                if (deadline <= 0 || DateTime.UtcNow.Ticks > deadline)
                {
                    DeleteNotify(GetInstanceToken(), "spawn");
                    status?.LogInformation("Expired hand-over record discarded, starting normally.");
                    return predecessorSidecar = null;
                }
                return predecessorSidecar = info;
            }
            catch (Exception ex)
            {
                status?.LogWarning("Cannot read hand-over record, starting normally. " + ex.Message);
                return predecessorSidecar = null;
            }
        }

        private bool HasSpawnRecord()
        {
            return ReadSpawnInfo() != null;
        }

        /// <summary>
        /// Only applies while holding the generation-specific lock. If the base lock can now be
        /// taken, it swaps to it and releases and disposes the old one. Otherwise it logs a warning
        /// and keeps the generation lock.
        /// </summary>
        private void ReleaseOrphanLock()
        {
            if (!bIsAlreadyOpen)
            {
                return;
            }

            try
            {
                Semaphore fresh = CreateInstanceSemaphore(GetSemaphoreName(null));
                if (fresh == null)
                {
                    status?.LogWarning("Another instance still holds the single-instance lock for this configuration.");
                    return;
                }
                Semaphore oldSema = instanceMutex;
                instanceMutex = fresh;
                bIsAlreadyOpen = false;
                try { oldSema?.Release(); } catch { }
                try { oldSema?.Dispose(); } catch { }
            }
            catch { }
        }

        /// <summary>
        /// Releases and disposes the held semaphore, ignoring errors from either call, and clears
        /// both lock fields so a later start begins unlocked.
        /// </summary>
        private void ReleaseOwnMutex()
        {
            if (instanceMutex != null)
            {
                try { instanceMutex.Release(); } catch { }
                try { instanceMutex.Dispose(); } catch { }
                instanceMutex = null;
            }
            bIsAlreadyOpen = false;
        }

        /// <summary>
        /// Start sequence. The license carry-over needs only the spawn record, and configuration
        /// comes before connecting because the connection uses config.servers. The lock is taken
        /// after connecting. A port release happens before ModuleBuilder so tasks bind afterwards.
        /// Redundancy, tags, status publishing, watchers and the hand-over finish follow in order.
        /// </summary>
        private bool TryAdoptAndRun(CancellationToken token)
        {
            bool started = false;
            string productStopError = null;
            try
            {
                CarryOverLicenseExpiry();
                if (!ReadSetting())
                {
                    productStopError = "the configuration could not be read (it is missing, empty, or has a syntax error).";
                }
                else if (!ConnectToServers(token))
                {
                    productStopError = "could not connect to the server/broker.";
                }
                else
                {
                    Thread.Sleep(500);

                    if (!Mutex())
                    {
                        status.LogWarning("Another instance of " + DEFAULT_ADDINNAME + " with the same configuration is already running. This instance will be stopped.");
                        duplicateInstance = true;
                        return false;
                    }

                    (string peerNonce, string peerService) = InitiateHandshake();

                    if (peerService != null && ExclusiveResourceRestart)
                    {
                        ReleasePortFromPredecessor(peerNonce, peerService, token);
                    }

                    ModuleBuilder(token);

                    InitializeRedundancy(token);

                    // Runs once per object. A hand-over successor seeds status, while a fresh
                    // start clears the onstatus and onlevel topics with empty raw payloads.
                    bool wasCoreTagsRegistered = registeredCoreTags;
                    if (!wasCoreTagsRegistered)
                    {
                        registeredCoreTags = true;
                        if (peerService != null)
                        {
                            status?.Seed();
                        }
                        else
                        {
                            tags?.Set(new TagData("onstatus", DateTime.Now, ""),
                                new SetOption { rawValueAsPayload = true, useMultipubTopic = true });
                            tags?.Set(new TagData("onlevel", DateTime.Now, ""),
                                new SetOption { rawValueAsPayload = true, useMultipubTopic = true });
                        }
                    }

                    SeedDataStore();
                    PublishStatus(token);

                    FlushStateOninit();

                    StartConfigurationFileWatch();

                    ConfigChange(token);

                    FinalizeHandshake(peerNonce, peerService, token);

                    // Set only after the full sequence, so any exception above leaves the result
                    // false.
                    started = true;
                }
            }
            catch (Exception ex)
            {
                productStopError = ex.Message;
                status.LogDebug($"Failed to start {DEFAULT_ADDINNAME}.\n{ex.ToString()}");
            }

            // A failed start launched from a hand-over writes its reason to "<token>.fail". If the
            // predecessor was not yet told to stop, teardown becomes a hand-over teardown, which
            // skips the zeroed status and publishes "gone".
            if (productStopError != null && ReadSpawnInfo() != null)
            {
                MarkFailed(productStopError);
                _handoffTeardown = !portHandoverDone;
                started = false;
            }

            hasEndWork = false;
            return started;
        }

        /// <summary>
        /// Called on each pass of the ExecuteAsync loop between pauses. Subclasses override it for
        /// periodic work.
        /// </summary>
        protected virtual void DoWork(CancellationToken token)
        {
            Task.Delay(100, token);
        }

        /// <summary>
        /// Redundancy turns on when any server has a priority above zero. Task ids come from
        /// uniqueTaskIdList, or from the tasks' uniqueTaskId values. Any setup exception is logged
        /// and turns redundancy off, so every task then runs locally.
        /// </summary>
        protected virtual void InitializeRedundancy(CancellationToken token)
        {
            isRedundancyEnabled = config.servers.Any(s => s.priority > 0);
            if (!isRedundancyEnabled)
            {
                return;
            }

            try
            {
                var taskIds = config.uniqueTaskIdList ?? new HashSet<string>(config.task.Select(t => t.uniqueTaskId));
                redundancyManager = new RedundancyManager(GetJsonFileHashCode(), GetUniqueId(), config.projects,
                    System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name,
                    _redundancyUniqueGuid);
                redundancyManager.Initialize(tags, status, token, taskIds);
                redundancyManager.OnActiveNodesChanged += OnActiveNodesChanged;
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
        /// Without an active redundancy manager, every task belongs to this instance.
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
        /// Marks stopping and cancels before the Interlocked guard, so even a repeated call stops
        /// the loop. The first call releases the lock, stops tasks, watchers and redundancy, and,
        /// outside a hand-over, zeroes task status and pushes full state. It then unregisters,
        /// flushes status, disconnects, and stops the host when bShutdown is set.
        /// </summary>
        protected virtual async Task EndWork()
        {
            stopping = true;
            cts?.Cancel();

            if (Interlocked.Exchange(ref _endWorkRunning, 1) != 0)
            {
                return;
            }

            hasEndWork = true;

            ReleaseOwnMutex();

            StopTask();
            StopConfigurationFileWatch();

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

            // In a hand-over teardown, deactivation and the final state push are skipped so no
            // zeroed task status is published while the successor is taking over.
            if (!_handoffTeardown)
            {
                if (config?.task != null)
                {
                    config.task.ForEach(DeactivateTask);
                }

                var jsonStatus = store.Read("", "", "", false, null);
                if (!string.IsNullOrWhiteSpace(jsonStatus) && tags != null)
                {
                    tags.Set(new TagData("onchange", DateTime.Now, jsonStatus),
                        new SetOption { rawValueAsPayload = true, useMultipubTopic = true });
                }
                FlushStateOninit();
            }

            status?.LogInformation($"Disconnecting and closing DX {DEFAULT_ADDINNAME}...");

            if (tags != null)
            {
                try
                {
                    tags.UnregisterAll();
                    status?.LogSuccess($"Disconnected from server.");
                }
                catch (Exception)
                {
                    status?.LogDebug($"Failed to disconnect from server.");
                }
            }

            status?.LogInformation($"DX {DEFAULT_ADDINNAME} stopped.");

            if (config != null)
            {
                // Publishes the final status with a 1500 value passed to Flush before the
                // connections are closed below.
                status?.Flush(config.id, startupTime, 1500);
            }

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

            // "gone" is written only after disconnecting and, for exclusive resources, after the
            // release wait. A successor polling for it therefore binds after this process has let
            // go.
            if (_handoffTeardown)
            {
                if (ExclusiveResourceRestart)
                {
                    WaitForExclusiveResourceRelease();
                }
                PublishGone();
            }

            if (bShutdown && appLifetime != null)
            {
                appLifetime.StopApplication();
            }
        }

        /// <summary>
        /// Starts the tasks. An exception while launching them is logged with an instruction to
        /// restart and does not stop the start sequence.
        /// </summary>
        protected virtual void ModuleBuilder(CancellationToken token)
        {
            try
            {
                RunTaskAsync(token);
            }
            catch (Exception ex)
            {
                status.LogError($"Failed to run task(s). Please restart again.\n{ex.ToString()}");
            }
        }

        /// <summary>
        /// Default task-loading banner function. It is assumed that subclasses of DXModule
        /// have config file with each config containing its own ConfigTask.
        /// If subclasses operate in the context of multiple configurations, they need
        /// to override this function to perform banner message assignment.
        /// </summary>
        /// <param name="task"></param>
        /// <returns>
        /// Banner over in following format:
        /// "Loading bla bla bla (desc:bla bla bla..."
        ///                              ^ no ending dot
        /// </returns>
        protected virtual string LOAD_TASK_MSG(DXTask task)
        {
            return $"Loading {DEFAULT_ADDINNAME} {task.id} (desc:{task.desc}...";
        }

        /// <summary>
        /// For each CSV of each task, reads a header row plus data rows. Headers are lowercased,
        /// trimmed and have spaces turned into '_' for matching, blank rows are skipped, and bad
        /// data is logged as debug. A "task_id" header is appended. Rows are joined with commas, an
        /// empty row is appended, and the matrix is published as "publish.matrix" with role "test".
        /// </summary>
        protected virtual void PublishCsvData()
        {
            foreach (var task in this.config.task)
            {
                task.csv.ForEach(file =>
                {
                    var messages = new List<StatusMessage>();
                    var headers = new List<string>();
                    var rows = new List<string>();
                    using (var reader = new StreamReader(file))
                    using (var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture)
                    {
                        PrepareHeaderForMatch = (args) => args.Header?.ToLower().Trim().Replace(" ", "_"),
                        ShouldSkipRecord = (args) => args.Row.Parser.Record.All(field => string.IsNullOrWhiteSpace(field) || field == "\0"),
                        MissingFieldFound = (args) => { },
                        HeaderValidated = (args) => args.InvalidHeaders.Any(),
                        BadDataFound = (args) => messages.Add(new StatusMessage
                        {
                            Type = StatusType.Debug,
                            Message = $"[dbug]Data file {file}: Bad data found for field {args.Field} from raw record {args.RawRecord}."
                        }),
                    }))
                    {
                        // CsvHelper needs Read before ReadHeader so that the first row is taken as
                        // the header.
                        csv.Read();
                        csv.ReadHeader();
                        if (csv.HeaderRecord != null)
                        {
                            headers.AddRange(csv.HeaderRecord);
                            headers.Add("task_id");
                        }
                        while (csv.Read())
                        {
                            rows.Add(string.Join(",", from h in csv.HeaderRecord select csv.GetField(h)));
                        }
                    }
                    if (messages.Any())
                    {
                        status.Log(messages);
                    }
                    if (rows.Count == 0)
                    {
                        return;
                    }
                    var tag = file.StartsWith("$") ?
                        $"dx.reply.{(file.StartsWith("$.") ? file[1..] : file).ToLower()}" :
                        $"dx.{DEFAULT_ADDINNAME.ToLower()}.{GetUniqueId()}.{file}";
                    Matrix matrix = new()
                    {
                        tag = tag,
                        header = headers.ToArray(),
                        rows = rows,
                    };
                    matrix.rows.Add("");
                    SetTag(new TagData("publish.matrix", DateTime.Now, Newtonsoft.Json.JsonConvert.SerializeObject(matrix)), role: "test");
                });
            }
        }

        /// <summary>
        /// The async lambda passed to ForEach makes each task fire-and-forget. Each waits 10 ×
        /// (index + 1) ms first, so indexes 0, 1, 2 start after about 10, 20 and 30 ms, then runs
        /// StartTask on the thread pool. Cancellation is swallowed and other errors logged.
        /// </summary>
        protected void RunTaskAsync(CancellationToken token)
        {
            if (config.task.Any())
            {
                config.task.ForEach(async (task) =>
                {
                    try
                    {
                        LOAD_TASK_MSG(task);
                        await Task.Delay(10 * (task.index + 1));
                        await Task.Run(() => StartTask(task, token), token);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception ex)
                    {
                        status?.LogError($"Failed to run task(s). Please restart again.\n{ex.ToString()}");
                    }
                });
            }
            else
            {
                status.LogWarning("No configuration(s) set up for module " + DEFAULT_ADDINNAME + ".");
            }
        }
        /// <summary>
        /// Teardown hook called by EndWork before the watchers and redundancy are stopped. The
        /// default does nothing.
        /// </summary>
        protected virtual void StopTask()
        {
        }

        /// <summary>
        /// Disposes any previous watchers, then watches the config file's directory for ".json" and
        /// ".csv" writes or creations. Only Changed events are handled, and the handlers only raise
        /// changeDetected.
        /// </summary>
        private void StartConfigurationFileWatch()
        {
            StopConfigurationFileWatch();
            configWatcher = new FileSystemWatcher(Path.GetDirectoryName(cmdline.config), "*.json");
            configWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime;
            configWatcher.Changed += OnConfigurationFileChange;
            configWatcher.EnableRaisingEvents = true;

            dataCsvWatcher = new FileSystemWatcher(Path.GetDirectoryName(cmdline.config), "*.csv");
            dataCsvWatcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.CreationTime;
            dataCsvWatcher.Changed += OnDataCsvFileChange;
            dataCsvWatcher.EnableRaisingEvents = true;
        }

        private void StopConfigurationFileWatch()
        {
            try { configWatcher?.Dispose(); } catch { }
            try { dataCsvWatcher?.Dispose(); } catch { }
        }

        /// <summary>
        /// Falls back to NoGenerationToken so notify file names and the redundancy GUID are never
        /// built from an empty generation.
        /// </summary>
        private string GetInstanceToken()
        {
            return string.IsNullOrEmpty(cmdline?.generation) ? NoGenerationToken : cmdline.generation;
        }

        /// <summary>
        /// The shared file's servers replace the file's servers when the file's list is null,
        /// empty, or identical to Common.GetServers(). Its id replaces the file's id only when the
        /// file's id is blank or "0" and the shared id is set and not "0".
        /// </summary>
        protected virtual void MergeSharedConfig(DXJson sharedcfgs, DXJson filecfgs)
        {
            if (filecfgs.servers == null || !filecfgs.servers.Any()
                || filecfgs.servers.SequenceEqual(Common.GetServers()))
            {
                filecfgs.servers = sharedcfgs.servers;
            }
            if (string.IsNullOrWhiteSpace(filecfgs.id) || filecfgs.id == "0")
            {
                if (!string.IsNullOrWhiteSpace(sharedcfgs.id) && sharedcfgs.id != "0")
                {
                    filecfgs.id = sharedcfgs.id;
                }
            }
        }

        /// <summary>
        /// Deserializes the config. It ensures a CSV exists for every "$csv" data entry, or
        /// "&lt;config stem&gt;.csv" when there are none and NoDataCsv is false. It merges a
        /// "dx.json" from the same folder, defaults the servers, and builds DXConfig. On success it
        /// logs a summary and registers tags.
        /// </summary>
        protected bool ReadSetting()
        {
            bool result = false;
            var messages = new List<StatusMessage>();
            if (cmdline != null)
            {
                try
                {
                    DXJson json = JsonFile.DeserializeObjectFromFile<DXJson>(cmdline.config);
                    if (json != null)
                    {
                        string dir = Path.GetDirectoryName(cmdline.config);
                        string name = Path.GetFileNameWithoutExtension(cmdline.config);
                        bool hasTaskCsv = false;
                        if (json.task != null)
                        {
                            foreach (DXTaskJson taskJson in json.task)
                            {
                                if (taskJson?.data != null)
                                {
                                    foreach (var entry in taskJson.data)
                                    {
                                        if (entry != null && entry.TryGetValue("$csv", out object csvValue))
                                        {
                                            string csvName = csvValue?.ToString();
                                            if (!string.IsNullOrWhiteSpace(csvName))
                                            {
                                                hasTaskCsv = true;
                                                EnsureCsvConfig(Path.Combine(dir, csvName), JsonDefaultContent);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        if (!hasTaskCsv && !NoDataCsv)
                        {
                            EnsureCsvConfig(Path.Combine(dir, name + ".csv"), CsvDefaultContent);
                        }

                        bool usedShared = false;
                        string sharedPath = Path.Combine(Path.GetDirectoryName(cmdline.config), "dx.json");
                        if (File.Exists(sharedPath))
                        {
                            status.LogInformation("Found shared config file, using shared configuration settings");
                            DXJson shared = JsonFile.DeserializeObjectFromFile<DXJson>(sharedPath);
                            if (shared != null)
                            {
                                MergeSharedConfig(shared, json);
                                usedShared = true;
                            }
                        }
                        if (json.servers == null || !json.servers.Any())
                        {
                            json.servers = Common.GetServers();
                        }
                        // When the shared file was merged, its path is passed to Create instead of
                        // the module's own config path.
                        config = new DXConfig().Create(json, usedShared ? sharedPath : cmdline.config, ref messages);
                    }
                }
                catch (Exception)
                {
                    status.LogWarning("Failed to load setting from configuration file " + cmdline.config + ". Please make sure the configuration file is valid.");
                }
            }

            if (messages.Any())
            {
                status.Log(messages);
            }

            if (config == null)
            {
                status.LogWarning("Failed to load module configuration.");
            }
            else
            {
                // Summary lines after the first are indented with 10 spaces to line up with the
                // "Server  : " and "Setting : " labels.
                var summary = new StringBuilder();
                int entryCount = 1;
                summary.AppendLine("Module configuration:").Append("Server  : ");
                config.servers.ForEach(server =>
                {
                    if (entryCount > 1)
                    {
                        summary.Append("          ");
                    }
                    summary.Append($"{server.url}:{server.port} project {server.project}");
                    if (!string.IsNullOrWhiteSpace(server.username))
                    {
                        summary.Append($" as {server.username}");
                    }
                    summary.AppendLine();
                    entryCount++;
                });
                if (config.task != null && config.task.Any())
                {
                    entryCount = 1;
                    summary.Append("Setting : ");
                    config.task.ForEach(task =>
                    {
                        if (entryCount > 1)
                        {
                            summary.Append("          ");
                        }
                        summary.AppendLine($"{task.dataList.Count} valid tag(s) from {DEFAULT_ADDINNAME} with id ({task.id}).");
                        entryCount++;
                    });
                }
                else
                {
                    summary.Append($"No {DEFAULT_ADDINNAME} setting defined.");
                }
                status.LogDebug(summary.ToString().Trim());
                result = true;
                RegisterTags();
            }
            return result;
        }

        /// <summary>
        /// Resolves a blank path to "&lt;process dir&gt;/&lt;process name&gt;.csv" and fills a
        /// missing folder or file name from the process path. It creates the folder, and writes the
        /// default content only when the file is missing or blank, so existing data is never
        /// overwritten. Returns the resolved path.
        /// </summary>
        public string EnsureCsvConfig(string config, Func<string> defaultContent)
        {
            string processPath = Module.ProcessPath;
            if (string.IsNullOrWhiteSpace(config))
            {
                string processDir = Path.GetDirectoryName(processPath);
                string processName = Path.GetFileNameWithoutExtension(processPath);
                config = Path.Combine(processDir, processName + ".csv");
            }
            string dir = Path.GetDirectoryName(config);
            string fileName = Path.GetFileName(config);
            if (string.IsNullOrWhiteSpace(dir))
            {
                dir = Path.GetDirectoryName(processPath);
            }
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = Path.GetFileNameWithoutExtension(processPath) + ".csv";
            }
            config = Path.Combine(dir, fileName);
            Directory.CreateDirectory(dir);

            bool create = false;
            if (!File.Exists(config))
            {
                create = true;
            }
            else if (string.IsNullOrWhiteSpace(Common.ReadFile(config, System.Text.Encoding.UTF8)))
            {
                create = true;
            }
            if (create)
            {
                string content = defaultContent();
                StreamWriter writer = File.CreateText(config);
                writer.Write(content);
                writer.Close();
                Console.WriteLine("  Default CSV configuration file " + config + " created.");
                Console.WriteLine("  Please configure the default configuration using DX web editor.");
                Console.WriteLine();
            }
            return config;
        }

        /// <summary>
        /// Uses the config file name when the id is "0", then adds "$" and the container name. For
        /// example "/data/site1/cfg/plant.json" with id "0" gives "plant$site1".
        /// </summary>
        protected string GetUniqueId()
        {
            string id = config.id.Equals("0") ? Path.GetFileNameWithoutExtension(cmdline.config) : config.id;
            string container = ContainerDiscriminator();
            if (!string.IsNullOrEmpty(container))
            {
                return id + "$" + container;
            }
            return id;
        }

        /// <summary>
        /// Takes the last path segment after trailing separators are trimmed, turns spaces and dots
        /// into '_', and lowercases only on Windows. For example "C:\Sites\Plant A.v2\" gives
        /// "plant_a_v2".
        /// </summary>
        protected static string NormalizeContainerName(string path)
        {
            string name = Path.GetFileName((path ?? "").TrimEnd('\\', '/'));
            if (string.IsNullOrEmpty(name))
            {
                return "";
            }
            name = name.Replace(' ', '_').Replace('.', '_');
            if (!Common.IsWindows())
            {
                return name;
            }
            return name.ToLowerInvariant();
        }

        /// <summary>
        /// Names the folder two levels above the config file; for "/data/site1/cfg/plant.json" that
        /// is "site1". Errors give "", which leaves ids without a container part.
        /// </summary>
        protected string ContainerDiscriminator()
        {
            try
            {
                return NormalizeContainerName(Path.GetDirectoryName(Path.GetDirectoryName(cmdline.config)));
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Always includes "&lt;entry assembly&gt;.&lt;config stem&gt;", and adds "&lt;entry
        /// assembly&gt;.&lt;config id&gt;" when the id is not "0".
        /// </summary>
        protected List<string> GetInstanceIds()
        {
            string application = System.Reflection.Assembly.GetEntryAssembly().GetName().Name;
            string configName = Path.GetFileNameWithoutExtension(cmdline.config);
            var ids = new List<string> { application + "." + configName };
            if (!config.id.Equals("0"))
            {
                ids.Add(application + "." + config.id);
            }
            return ids;
        }

        protected virtual string ConnectionFallbackAccount => null;

        protected virtual bool LicenseFree => false;

        protected virtual bool NoDataCsv => false;

        /// <summary>
        /// Collects everything the tag manager connection needs, including the redundancy hash and
        /// GUID computed in ConnectToServers. A will message is set only when one is given and not
        /// blank.
        /// </summary>
        protected ConnectorOptionEx BuildConnectorOption(string willMsg = null)
        {
            var option = new ConnectorOptionEx
            {
                servers = config.servers,
                application = System.Reflection.Assembly.GetEntryAssembly().GetName().Name,
                configFile = cmdline.config,
                allowDataBounceBack = false,
                uniqueId = GetUniqueId(),
                configHash = _configHash,
                redundancyGuid = _redundancyUniqueGuid,
                fallbackAccount = ConnectionFallbackAccount,
                licenseFree = LicenseFree,
            };
            if (!string.IsNullOrWhiteSpace(willMsg))
            {
                option.willMsg = willMsg;
            }
            return option;
        }

        /// <summary>
        /// Connects with OnData as the change callback. Subclasses override it to connect
        /// differently.
        /// </summary>
        protected virtual bool ConnectionSetup(CancellationToken token)
        {
            return tags.Connect(BuildConnectorOption(null), status, new OnChange(OnData), token);
        }

        /// <summary>
        /// The hash and GUID are computed before connecting because BuildConnectorOption includes
        /// them. In the hash, '/' and '+' are swapped for '_' and '-'. The GUID hashes "&lt;config
        /// path&gt;|&lt;token&gt;", so each generation gets its own. A failed connection sets tags
        /// to null.
        /// </summary>
        private bool ConnectToServers(CancellationToken token)
        {
            bool connected = false;
            try
            {
                status.LogTrace("Connecting to servers...");
                tags.DefaultAdded = config.IsDefault;
                tags.PromptConnection = config.customServers;
                var customTopics = new HashSet<string>(CUSTOMIZE_TOPICS);
                if (config.servers.Any(s => s.priority > 0))
                {
                    byte[] hash = GetJsonFileHashCode();
                    _configHash = Convert.ToBase64String(hash).Replace("/", "_").Replace("+", "-");
                    _redundancyUniqueGuid = Convert.ToHexString(System.Security.Cryptography.MD5.HashData(
                        System.Text.Encoding.UTF8.GetBytes(cmdline.config + "|" + GetInstanceToken()))).ToLower();
                    status.LogDebug("Redundancy enabled - Config hash: " + _configHash + ", Instance GUID: " + _redundancyUniqueGuid);
                }
                tags.customTopicsToSubscribe = customTopics;
                connected = ConnectionSetup(token);
                if (!connected)
                {
                    status.LogError("Failed to connect to tag manager.");
                    tags = null;
                }
            }
            catch (Exception ex)
            {
                status.LogException(ex, "Failed to connect to tag manager:\n" + ex.Message);
            }
            return connected;
        }

        /// <summary>
        /// Adds the add-in command tag for the meta name, plus the same tag with ".&lt;unique
        /// id&gt;", each only if not already listed. Without a meta name nothing is added.
        /// </summary>
        protected void AddMetaNameCommand(List<string> names)
        {
            string metaName = config?.meta?.name;
            if (string.IsNullOrWhiteSpace(metaName))
            {
                return;
            }
            string commandTag = Common.CommandTag(ModuleType.Addin, metaName);
            if (!names.Contains(commandTag))
            {
                names.Add(commandTag);
            }
            string uniqueCommandTag = commandTag + "." + GetUniqueId();
            if (!names.Contains(uniqueCommandTag))
            {
                names.Add(uniqueCommandTag);
            }
        }

        /// <summary>
        /// Subscribes to this module's config tag, its command tag, the command tag with
        /// ".&lt;unique id&gt;", any meta-name command tags, and the "oninit/?" and "onchange/?"
        /// topics.
        /// </summary>
        protected virtual void RegisterTags()
        {
            if (tags == null)
            {
                status.LogError("Cannot set up tag monitoring — not connected to the tag manager.");
                return;
            }
            var names = new List<string>
            {
                Common.ConfigTag(DEFAULT_MODULETYPE, DEFAULT_ADDINNAME),
                Common.CommandTag(DEFAULT_MODULETYPE, DEFAULT_ADDINNAME),
            };
            names.Add(Common.CommandTag(DEFAULT_MODULETYPE, DEFAULT_ADDINNAME) + "." + GetUniqueId());
            AddMetaNameCommand(names);
            names.Add("oninit/?");
            names.Add("onchange/?");
            tags.Register(names, OnChangeEnum.All);
            status.LogSuccess("Successfully setup tag monitoring.");
        }

        /// <summary>
        /// Registers a Trigger with 1000 and 10 and monitors it until the token is cancelled,
        /// calling PublishStatusTick.
        /// </summary>
        protected void PublishStatus(CancellationToken token)
        {
            var trigger = new Trigger();
            trigger.Register(1000, 10);
            trigger.Monitor(token, PublishStatusTick);
        }

        /// <summary>
        /// Every value goes into the cumulative store. Unless stopping, a one-entry store built
        /// from the same value is published as "onchange", so subscribers get only the change.
        /// Triggers are notified in every case.
        /// </summary>
        protected virtual void SetStatusTag(TagData data)
        {
            store.Write(data, "", "");
            if (!_tearingDown && !stopping)
            {
                var delta = new Store(false, false, false);
                delta.Write(data, "", "");
                string json = delta.Read("", "", "", false, null);
                if (tags != null)
                {
                    tags.Set(new TagData("onchange", DateTime.Now, json),
                        new SetOption { rawValueAsPayload = true, useMultipubTopic = true });
                }
            }
            NotifyStatusToTriggers(data);
        }

        protected virtual void NotifyStatusToTriggers(TagData data)
        {
        }

        /// <summary>
        /// Publishes the whole cumulative store as "oninit". It does nothing when the store is
        /// empty or there is no tag connection.
        /// </summary>
        protected void FlushStateOninit()
        {
            string json = store.Read("", "", "", false, null);
            if (!string.IsNullOrWhiteSpace(json) && tags != null)
            {
                tags.Set(new TagData("oninit", DateTime.Now, json),
                    new SetOption { rawValueAsPayload = true, useMultipubTopic = true });
            }
        }

        protected virtual void SeedDataStore()
        {
        }

        /// <summary>
        /// Writes the boolean under the task's status id, and again under its array id only when
        /// the two ids differ, so no value is published twice.
        /// </summary>
        public virtual void SetTaskStatus(DXTask task, bool state)
        {
            DateTime now = DateTime.Now;
            string statusId = GetStatusID(task);
            string arrayId = GetStatusArrayID(task);
            SetStatusTag(new TagData(statusId, now, state));
            if (!statusId.Equals(arrayId))
            {
                SetStatusTag(new TagData(arrayId, now, state));
            }
        }

        /// <summary>
        /// Writes "&lt;id&gt;.status.tag" (the tag count), "&lt;id&gt;.status.code" and, with a
        /// message, "&lt;id&gt;.status.text". For example, id "line.t1" gives
        /// "line.t1.status.code". The set is repeated under the array id when it differs.
        /// </summary>
        public void SetTaskStatusCode(DXTask task, byte state, string msg = "")
        {
            DateTime now = DateTime.Now;
            string statusId = GetStatusID(task);
            string arrayId = GetStatusArrayID(task);
            SetStatusTag(new TagData(string.Join('.', statusId, "status.tag"), now, task.dataList.Count));
            SetStatusTag(new TagData(string.Join('.', statusId, "status.code"), now, state));
            if (!string.IsNullOrWhiteSpace(msg))
            {
                SetStatusTag(new TagData(string.Join('.', statusId, "status.text"), now, msg));
            }
            if (!statusId.Equals(arrayId))
            {
                SetStatusTag(new TagData(string.Join('.', arrayId, "status.tag"), now, task.dataList.Count));
                SetStatusTag(new TagData(string.Join('.', arrayId, "status.code"), now, state));
                if (!string.IsNullOrWhiteSpace(msg))
                {
                    SetStatusTag(new TagData(string.Join('.', arrayId, "status.text"), now, msg));
                }
            }
        }

        /// <summary>
        /// Same as the byte overload but without the tag count. The code and message come from the
        /// StatusCode value.
        /// </summary>
        public void SetTaskStatusCode(DXTask task, StatusCode sc)
        {
            DateTime now = DateTime.Now;
            string statusId = GetStatusID(task);
            string arrayId = GetStatusArrayID(task);
            SetStatusTag(new TagData(string.Join('.', statusId, "status.code"), now, sc.Code));
            if (!string.IsNullOrWhiteSpace(sc.Msg))
            {
                SetStatusTag(new TagData(string.Join('.', statusId, "status.text"), now, sc.Msg));
            }
            if (!statusId.Equals(arrayId))
            {
                SetStatusTag(new TagData(string.Join('.', arrayId, "status.code"), now, sc.Code));
                if (!string.IsNullOrWhiteSpace(sc.Msg))
                {
                    SetStatusTag(new TagData(string.Join('.', arrayId, "status.text"), now, sc.Msg));
                }
            }
        }

        /// <summary>
        /// With config id "line" and task "t1" it gives "line.t1". With config id "0", a blank meta
        /// id and "plant.json", task "t1" gives "plant.t1", and task id "0" at index 2 gives
        /// "plant[2]".
        /// </summary>
        public string GetStatusID(DXTask task)
        {
            if (config.id.Equals("0"))
            {
                string baseId = config.meta != null && !string.IsNullOrWhiteSpace(config.meta.id)
                    ? config.meta.id
                    : Path.GetFileNameWithoutExtension(cmdline.config);
                if (task.id.Equals("0"))
                {
                    return $"{baseId}[{task.index}]";
                }
                return string.Join('.', baseId, task.id);
            }
            return string.Join('.', config.id, task.id);
        }

        /// <summary>
        /// Always bracketed by configIndex under the meta id or the config file name, whatever
        /// config.id is. It matches GetStatusID only when both ids are "0" and index equals
        /// configIndex.
        /// </summary>
        public string GetStatusArrayID(DXTask task)
        {
            string baseId = config.meta != null && !string.IsNullOrWhiteSpace(config.meta.id)
                ? config.meta.id
                : Path.GetFileNameWithoutExtension(cmdline.config);
            return $"{baseId}[{task.configIndex}]";
        }

        /// <summary>
        /// With redundancy active, "onidle" items are handed to the manager and removed from the
        /// caller's list. "onfail" items go to the manager and are replayed as changes. All
        /// redundancy tags are then filtered out before Module.ProcessData sends the remaining data
        /// to the command, setting and change handlers.
        /// </summary>
        protected virtual void OnData(List<TagData> data, string topicSrc, string topicDst)
        {
            if (redundancyManager != null && isRedundancyEnabled)
            {
                foreach (TagData item in data.ToList())
                {
                    if (item.Name == "onidle")
                    {
                        redundancyManager.ProcessOnidleMessage(item.Value?.ToString(), topicDst);
                        data.Remove(item);
                    }
                    else if (item.Name == "onfail")
                    {
                        redundancyManager.ProcessOnfailMessage(item, topicSrc);
                        ProcessOnfailAsOnchange(item, topicSrc, topicDst);
                    }
                }
                data = data.Where(d => !RedundancyManager.IsRedundancyTag(d.Name)).ToList();
            }

            Module.ProcessData(DEFAULT_MODULETYPE, DEFAULT_ADDINNAME, data, status,
                d => ProcessCommand(d),
                d => ProcessSetting(d),
                d => ProcessChange(d, topicSrc, topicDst),
                config?.meta?.name);
        }

        /// <summary>
        /// Default replay target is only the original destination. Overrides can add more, and the
        /// caller removes duplicates.
        /// </summary>
        protected virtual IEnumerable<string> OnfailReplayDestinations(string topicDst)
        {
            return new[] { topicDst };
        }

        /// <summary>
        /// Renames the given onfail item to "onchange" in place and strips top-level "$."
        /// properties from its payload. Fresh copies then go to ProcessChange once per distinct
        /// destination. A null or blank payload is ignored, and errors are logged as debug.
        /// </summary>
        protected virtual void ProcessOnfailAsOnchange(TagData onfailData, string topicSrc, string topicDst)
        {
            if (onfailData?.Value == null)
            {
                return;
            }
            try
            {
                string payload = onfailData.Value.ToString();
                if (string.IsNullOrWhiteSpace(payload))
                {
                    return;
                }
                var replay = new List<TagData>();
                onfailData.Name = "onchange";
                onfailData.Value = RemoveMetaProperties(payload);
                replay.Add(onfailData);
                if (replay.Any())
                {
                    foreach (string destination in OnfailReplayDestinations(topicDst).Distinct().ToList())
                    {
                        ProcessChange(replay.Select(d => new TagData(d.Name, d.Timestamp, d.Value)).ToList(), topicSrc, destination);
                    }
                }
            }
            catch (Exception ex)
            {
                status?.LogDebug($"Failed to process onfail as onchange: {ex}");
            }
        }

        /// <summary>
        /// A value of 1 in any item takes precedence and only sets changeDetected. Otherwise a 0 in
        /// any item requests Stop, which ExecuteAsync acts on after the current DoWork.
        /// </summary>
        public void ProcessCommand(List<TagData> data)
        {
            if (data == null || !data.Any())
            {
                return;
            }
            if (data.Any(d => (long)d.Value == 1L))
            {
                changeDetected = true;
                return;
            }
            if (data.Any(d => (long)d.Value == 0L))
            {
                cmd = Command.Stop;
            }
        }

        /// <summary>
        /// Any setting data requests a Restart. ExecuteAsync picks it up after the current DoWork
        /// and runs a full EndWork and start cycle.
        /// </summary>
        public void ProcessSetting(List<TagData> data)
        {
            if (data == null || !data.Any())
            {
                return;
            }
            cmd = Command.Restart;
        }

        /// <summary>
        /// Handler for change data from Module.ProcessData and onfail replays. Subclasses override
        /// it.
        /// </summary>
        protected virtual void ProcessChange(List<TagData> data, string topicSrc, string topicDst)
        {
            if (data != null && data.Any())
            {
                config.projects.Contains(topicSrc.Split('.').First());
            }
        }

        /// <summary>
        /// Publishes a tag with an optional role. Errors are logged and not rethrown, so a failed
        /// publish does not stop the caller.
        /// </summary>
        protected virtual void SetTag(TagData data, string role = null, string taskId = null)
        {
            try
            {
                tags.Set(data, new SetOption { role = role });
            }
            catch (Exception ex)
            {
                status.LogError($"Failed to set value for tag.\n{ex}");
            }
        }

        /// <summary>
        /// Clears a topic by publishing an empty raw payload with the multi-publish topic option.
        /// </summary>
        protected virtual void ClearTopic(string topic, string role = null)
        {
            tags.Set(new TagData(topic, DateTime.Now, ""),
                new SetOption { rawValueAsPayload = true, useMultipubTopic = true, role = role });
        }

        /// <summary>
        /// Decodes the received Base64 hash and compares it byte for byte with this instance's
        /// fingerprint. Input that is not valid Base64 makes Convert.FromBase64String throw a
        /// FormatException.
        /// </summary>
        protected bool CheckForRedundant(string detectedFileHash)
        {
            byte[] detected = Convert.FromBase64String(detectedFileHash);
            return GetJsonFileHashCode().AsSpan().SequenceEqual(detected);
        }

        /// <summary>
        /// Reads the raw config file, not the merged one, and removes "priority" from each server.
        /// Keys are sorted recursively, so nodes that differ only in priority or key order hash
        /// alike. The container name is appended and FingerprintBuilder combines the text with the
        /// config folder and CSV list.
        /// </summary>
        protected byte[] GetJsonFileHashCode()
        {
            JObject root = JObject.Parse(File.ReadAllText(cmdline.config));
            if (root["servers"] is JArray servers)
            {
                foreach (JObject server in servers.OfType<JObject>())
                {
                    server.Remove("priority");
                }
            }
            string canonical = SortJsonKeys(root).ToString(Newtonsoft.Json.Formatting.None);
            string container = ContainerDiscriminator();
            return FingerprintBuilder.ComputeFingerprint(
                string.IsNullOrEmpty(container) ? canonical : canonical + "\n$container:" + container,
                Path.GetDirectoryName(cmdline.config), config?.csvList);
        }

        /// <summary>
        /// Publishes status code 0 and a false state for one task during teardown.
        /// </summary>
        private void DeactivateTask(DXTask t)
        {
            SetTaskStatusCode(t, (byte)0);
            SetTaskStatus(t, false);
        }

        /// <summary>
        /// Reacts only to the shared "dx.json" or this module's own config file name. The
        /// comparison is case-sensitive.
        /// </summary>
        private void OnConfigurationFileChange(object sender, FileSystemEventArgs e)
        {
            if (e.Name.Equals("dx.json") || e.Name.Equals(Path.GetFileName(cmdline.config)))
            {
                changeDetected = true;
            }
        }

        /// <summary>
        /// Flags a change only when the event's full path is in the config's CSV list.
        /// </summary>
        private void OnDataCsvFileChange(object sender, FileSystemEventArgs e)
        {
            if (config.csvList.Contains(e.FullPath))
            {
                changeDetected = true;
            }
        }

        /// <summary>
        /// Both default-content providers return CSV_DEFAULT_CONTENT. One is passed for "$csv" task
        /// files, the other for the "&lt;config stem&gt;.csv" fallback.
        /// </summary>
        private string JsonDefaultContent()
        {
            return CSV_DEFAULT_CONTENT;
        }

        private string CsvDefaultContent()
        {
            return CSV_DEFAULT_CONTENT;
        }

        private void OnActiveNodesChanged(List<string> activeNodes)
        {
            status.LogDebug("Active redundancy nodes: " + string.Join(", ", activeNodes));
        }

        /// <summary>
        /// Skips publishing once teardown has begun, so no status tick runs while connections
        /// close.
        /// </summary>
        private void PublishStatusTick(object state)
        {
            if (stopping)
            {
                return;
            }
            status?.Publish(config.id, startupTime);
        }

        /// <summary>
        /// Removes only top-level properties whose names start with "$.". For example
        /// {"$.src":"a","v":1} becomes {"v":1}, in indented form. Invalid JSON is returned
        /// unchanged.
        /// </summary>
        internal static string RemoveMetaProperties(string json)
        {
            try
            {
                var obj = JObject.Parse(json);
                foreach (var key in obj.Properties().Where(p => p.Name.StartsWith("$.")).Select(p => p.Name).ToList())
                {
                    obj.Remove(key);
                }
                return obj.ToString();
            }
            catch
            {
                return json;
            }
        }

        /// <summary>
        /// Rebuilds the object with properties in sorted order at every depth. Arrays keep their
        /// element order, but objects inside them are sorted too. For example
        /// {"b":1,"a":{"d":2,"c":3}} becomes {"a":{"c":3,"d":2},"b":1}.
        /// </summary>
        internal static JObject SortJsonKeys(JObject obj)
        {
            var ordered = new JObject();
            foreach (var prop in obj.Properties().OrderBy(p => p.Name))
            {
                if (prop.Value is JObject childObj)
                {
                    ordered.Add(prop.Name, SortJsonKeys(childObj));
                }
                else if (prop.Value is JArray childArray)
                {
                    var orderedArray = new JArray();
                    foreach (var item in childArray)
                    {
                        if (item is JObject itemObj)
                        {
                            orderedArray.Add(SortJsonKeys(itemObj));
                        }
                        else
                        {
                            orderedArray.Add(item);
                        }
                    }
                    ordered.Add(prop.Name, orderedArray);
                }
                else
                {
                    ordered.Add(prop.Name, prop.Value);
                }
            }
            return ordered;
        }

        private enum HandoverOutcome
        {
            Idle = 0,
            Running = 1,
            Succeeded = 2,
            Failed = 3,
        }
    }
}
