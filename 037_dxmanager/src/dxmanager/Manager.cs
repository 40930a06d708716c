using TORDEVAN;
using MQTTnet;
using MQTTnet.AspNetCore;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.FileProviders;




namespace dxmanager
{
    /// <summary>
    /// Manager module. It launches the configured dx* modules as services or console processes,
    /// answers dx-config editor requests, and hosts the embedded broker in standalone mode.
    /// </summary>
    public class Manager : TORDEVAN.DXModule<ManagerConfig, ManagerConfigTask, ManagerConfigJson, ManagerConfigTaskJson>
    {
    // Config management topics. The editor uses its own tagid-unique source
    // identity (DX card / browser tab); we reply only wired to that source.
    static readonly string[] EditableExtensions = { ".json", ".jsonc", ".csv", ".js", ".txt" };

    // Retained data topics a deleted module leaves behind (cautious: ioWrite/log excluded).
    static readonly string[] ProjectClearTopics = { "onstatus", "oninit", "onchange", "onfail", "onuser", "onlevel" };
    /// <summary>
    /// TombstoneRoles clears these under each role as destination. The project list above is
    /// cleared under the project as destination.
    /// </summary>
    static readonly string[] RoleClearTopics = { "oninit", "onchange", "onuser" };

        /// <summary>
        /// ConfigDest is the destination matched in ProcessChange. QueryTopic forms the
        /// subscription, and ReplyTopic carries every answer.
        /// </summary>
        const string ConfigDest = "dx-config";
        const string QueryTopic = "oncfg/?";
        const string ReplyTopic = "oncfg";

        // Project create/start/list — served by this machine's manager to any
        // configurator (desktop DX Run / browser). The DX Run shell is launched
        // by the machine-wide project service (lanvilor-dxrun.exe), so a request is
        // forwarded over its named pipe and the reply comes back the same way.
        const string ProjectDest = "dx-project";
        const string ProjQueryTopic = "onproj/?";
        const string ProjReplyTopic = "onproj";

        private ConfigEditor _editor;
        /// <summary>
        /// 8 × 1024 × 1024 = 8,388,608 bytes, the size limit handed to ConfigEditor.
        /// </summary>
        const long MaxEditBytes = 8 * 1024 * 1024;

        const string SelfManagerModule = "dxmanager";
        const int StopGraceSeconds = 5;
        /// <summary>
        /// A generation token is a 'g' plus 23 hex digits. A family service name is the base name,
        /// "_" and the token.
        /// </summary>
        const int GenerationTokenLength = 24;

        
        // child bookkeeping: each spawned task with the process handle it was launched with.
        private readonly List<(MRunTask Task, Process Proc)> _children = new();
        private readonly object _childrenLock = new();
    override protected ModuleType DEFAULT_MODULETYPE => ModuleType.Manager;
        override protected string DEFAULT_ADDINNAME => "Manager";
        // A single manager mediates all dx* tasks; the OS refuses overlapping
        // service-control operations within this host, so serialize reconciles.
        protected override bool ExclusiveResourceRestart => true;
        /// <summary>
        /// Default dxmanager.csv: the header plus a single enabled dxweb row.
        /// </summary>
        override protected string CSV_DEFAULT_CONTENT => "disable,name,description\nfalse,dxweb,DX Web Server\n";

        // Config requests from editors, whatever source they come from.
        protected override HashSet<string>? CUSTOMIZE_TOPICS => new HashSet<string>
        {
            "xda.json://+/" + ConfigDest + "/" + QueryTopic
        };

        
        // =====================================================================
        //  Models
        // =====================================================================
        #region Model

        internal struct MRunTask
        {
            public bool start;
            public string moduleName;
            public string path;
            public string mode;
            public string verbose;
        }

		/// <summary>
		/// One line of the password file, "user:password", split at the first colon.
		/// </summary>
		public struct MQTTUser
        {
            public string username { get; set; }
            public string password { get; set; }
        }

        /// <summary>
        /// Registered as a singleton, so Startup.Configure reads the policy fixed at host build.
        /// </summary>
        public sealed class MqttAuthPolicy
        {
            public bool RequireAuth { get; init; }
        }
        #endregion


        //===========================
        // Construct
        //
        public Manager(CommandLineOption _cmdline, ILogger<Manager> _logger, IHostApplicationLifetime _appLifetime)
            : base(_cmdline, _logger, _appLifetime)
		{
		}

        //===========================
        // override
        //
        override protected async Task ConfigChange(CancellationToken token)
        {
            // NOTE: Config change does not mean ALL instance are changed, so
            // MUST NOT do stop and restart all, it should be done by configtask.

            while (!token.IsCancellationRequested)
            {
                // Polls once a second and only resets the flag; nothing is stopped or restarted
                // from here.
                if (changeDetected)
                {
                    changeDetected = false;
                }

                await Task.Delay(TimeSpan.FromSeconds(1));
            }
        }

        override protected void ModuleBuilder(CancellationToken token)
        {
            base.ModuleBuilder(token);
            // Service mode: the shared machine-wide broker already runs
            // (dxbroker -s). Running a second broker here would just fail the
            // port bind. Standalone (-s=u) keeps hosting the embedded broker so
            // dev/standalone on engineer machines stays self-contained.
            if (cmdline.mode == OperatingMode.standalone)
            {
                // Fire-and-forget: the host runs for the broker's whole lifetime, so ModuleBuilder
                // must not wait on it.
                Task.Run(async () => await StartMQTTServer(token), token);
            }
            else
            {
                status.LogInformation("Service mode: embedded broker not hosted; using the shared broker.");
            }
        }

        override protected bool StartTask(ManagerConfigTask x, CancellationToken token)
        {
            // The task is marked started before the children launch. StartTask returns true
            // whatever the individual launches report.
            SetTaskStatusCode(x, 1, "");
            SetTaskStatus(x, true);

            base.FlushStateOninit();

            var mtasks = GetTask(x);
            if (mtasks.Any())
            {
                LaunchTask(mtasks);
            }

            status.LogSuccess($"Successfully started DX Manager {x.id} (desc:{x.desc}).");
            return true;
        }
    //===========================
    // Functions
    //

        /// <summary>
        /// Verbose toggle → module argv. "on" → -v=2 (verbose), "off" → -v=0,
        /// default/unset → "" (leaves the module at its own configured level).
        /// </summary>
        internal static string VerboseArg(string verbose)
        {
            // The leading space lets the result be appended directly. For example, "-s=1
            // -c=a.json" + " -v=2".
            if (string.Equals(verbose?.Trim(), "on", StringComparison.OrdinalIgnoreCase)) return " -v=2";
            if (string.Equals(verbose?.Trim(), "off", StringComparison.OrdinalIgnoreCase)) return " -v=0";
            return "";
        }

        /// <summary>
        /// Resolve a task's display/execution mode. The per-module mode column
        /// (CSV "mode" or JSON ManagerConfigData.mode) takes precedence; when it
        /// is absent or unrecognized, fall back to the project-level default
        /// from the task-level "mode" column. Only "console" selects console;
        /// everything else (including empty) resolves to service.
        /// </summary>
        internal static string ResolveMode(string moduleMode, string projectMode)
        {
            // Only a blank module mode falls back. Examples: ("", "Console") gives "console";
            // ("x", "console") gives "service"; (null, null) gives "service".
            var m = string.IsNullOrWhiteSpace(moduleMode) ? projectMode : moduleMode;
            return string.Equals(m?.Trim(), "console", StringComparison.OrdinalIgnoreCase)
                ? "console"
                : "service";
        }

        internal static bool IsConsoleMode(string mode) =>
            string.Equals(mode?.Trim(), "console", StringComparison.OrdinalIgnoreCase);

        // Config file name sanitization shared with ServiceName(). Cannot contain
        // characters that change the meaning of the service portion of argv.
        internal static bool IsSafeConfigFileName(string fileName)
        {
            // At most 200 characters, ending in ".json", using only ASCII letters, digits, '_',
            // '.' and '-'. So "a b.json" is rejected, since the space would split the argument.
            if (string.IsNullOrEmpty(fileName) || fileName.Length > 200) return false;
            if (!fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) return false;
            foreach (var c in fileName)
            {
                if (!(char.IsAsciiLetterOrDigit(c) || c == '_' || c == '.' || c == '-')) return false;
            }
            return true;
        }

        internal static bool ShouldLaunchWindows(MRunTask task)
            => task.start;

        /// <summary>
        /// There are two sources. Explicit data rows each give one task. With no rows, every
        /// top-level *.json in the config folder is taken, always enabled, with no verbose flag,
        /// and dxmanager's own file is skipped.
        /// </summary>
        private List<MRunTask> GetTask(ManagerConfigTask task)
        {
            var mtasks = new List<MRunTask>();
            if (task.dataVal.Any())
            {
                foreach (var datum in task.dataVal)
                {
                    var name = datum.name;
                    // Any name containing ".json" is treated as a config file; anything else is a
                    // bare module name.
                    if (name.Contains(".json"))
                    {
                        //make full path as it can be relative
                        name = Path.Combine(Path.GetDirectoryName(cmdline.config), name);

                        //check it exist within the directory
                        if (!File.Exists(name))
                        {
                            status.LogError("File ({0}) does not exist in the current directory.", name);
                            continue;
                        }

                        //ignore the task if invalid
                        var dataobj = JsonFile.DeserializeObjectFromFile<TORDEVAN.ConfigEdit.DummyMeta>(name);
                        // The module to run comes from meta.name in the file, not from the file
                        // name.
                        if ((dataobj == null) || (dataobj.meta == null) || string.IsNullOrWhiteSpace(dataobj.meta.name))
                        {
                            status.LogError("File {0} ignored. Meta not found.", name);
                            continue;
                        }
                        // Module name flows into argv and a Windows service name.
                        if (!TORDEVAN.ConfigEdit.IsSafeModuleName(dataobj.meta.name!))
                        {
                            status.LogError("Module name '{0}' in {1} is not allowed (letters, digits, dot, dash, underscore only); skipped.", dataobj.meta.name!, name);
                            continue;
                        }
                        if (!IsSafeConfigFileName(Path.GetFileName(name)))
                        {
                            status.LogError("Config file name '{0}' is not allowed (letters, digits, dot, dash, underscore only); skipped.", Path.GetFileName(name));
                            continue;
                        }
                        // Disabled rows are kept with start=false, so CreateProcess can reconcile
                        // a leftover service off.
                        mtasks.Add(new MRunTask { start = datum.enable, moduleName = dataobj.meta.name!, path = name, mode = ResolveMode(datum.mode, task.mode), verbose = datum.verbose });
                    }
                    else
                    {
                        //it exact a module name only
                        if (!TORDEVAN.ConfigEdit.IsSafeModuleName(name))
                        {
                            status.LogError("Module name '{0}' is not allowed (letters, digits, dot, dash, underscore only); skipped.", name);
                            continue;
                        }
                        // With no path, the module is launched without -c= and in the default
                        // working folder.
                        mtasks.Add(new MRunTask { start = datum.enable, moduleName = name, mode = ResolveMode(datum.mode, task.mode), verbose = datum.verbose });
                    }
                }
            }
            else
            {
                //check all json files in the current directory and make the list
                var files = Directory.GetFiles(Path.GetDirectoryName(cmdline.config), "*.json");
                foreach (var filename in files)
                {
                    var dataobj = JsonFile.DeserializeObjectFromFile<TORDEVAN.ConfigEdit.DummyMeta>(filename);
                    if ((dataobj == null) || (dataobj.meta == null) || string.IsNullOrWhiteSpace(dataobj.meta.name))
                    {
                        continue;
                    }
                    if (dataobj.meta.name!.Equals(SelfManagerModule)) // Avoid recursive of this module.
                    {
                        continue;
                    }
                    if (!TORDEVAN.ConfigEdit.IsSafeModuleName(dataobj.meta.name!))
                    {
                        status.LogError("Module name '{0}' in {1} is not allowed (letters, digits, dot, dash, underscore only); skipped.", dataobj.meta.name!, filename);
                        continue;
                    }
                    if (!IsSafeConfigFileName(Path.GetFileName(filename)))
                    {
                        status.LogError("Config file name '{0}' is not allowed (letters, digits, dot, dash, underscore only); skipped.", Path.GetFileName(filename));
                        continue;
                    }
                    mtasks.Add(new MRunTask { start = true, moduleName = dataobj.meta.name!, path = filename, mode = ResolveMode(null, task.mode) });
                }
            }

            return mtasks;
        }

        private void LaunchTask(List<MRunTask> mtasks)
        {
            foreach (var mtask in mtasks)
            {
                // Results are ignored. On Windows each launch adds a one-second pause, so modules
                // start at least a second apart.
                CreateProcess(mtask);
            }
        }

		/// <summary>
		/// Returns false only for a missing program, a failed interactive launch or an exception. A
		/// disabled row counts as success, and the Linux branch always succeeds.
		/// </summary>
		private bool CreateProcess(MRunTask task)
		{
            bool success = true;
            //------------------------------------
            // Windows — each module runs as a service, or as a console process.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                if (!ShouldLaunchWindows(task))
                {
                    // Disabled: never start, but ensure any service from a previous enable is stopped.
                    if (!IsConsoleMode(task.mode) && TORDEVAN.ConfigEdit.IsSafeModuleName(task.moduleName))
                    {
                        var svcFile = Path.Combine(AppContext.BaseDirectory, task.moduleName + ".exe");
                        if (File.Exists(svcFile))
                        {
                            var svcCwdOff = string.IsNullOrWhiteSpace(task.path)
                                ? Path.GetDirectoryName(cmdline.config)
                                : Path.GetDirectoryName(task.path);
                            var svcCfgOff = string.IsNullOrWhiteSpace(task.path) ? "" : $"-c={Path.GetFileName(task.path)}";
                            // Trim drops the trailing space when there is no config, so the
                            // arguments are just "-s=u".
                            RunToCompletion(svcFile, ($"-s=u {svcCfgOff}").Trim(), workingDir: svcCwdOff); // stop+uninstall service
                            status.LogInformation(task.moduleName + " is disabled; service reconciled off.");
                            return true;
                        }
                    }
                    status.LogInformation(task.moduleName + " is disabled; not started.");
                    return true;
                }

                var exeFile = Path.Combine(AppContext.BaseDirectory, task.moduleName + ".exe");
                if (!File.Exists(exeFile))
                {
                    status.LogError($"Module '{task.moduleName}.exe' not found next to dxmanager ({exeFile}); task skipped.");
                    return false;
                }

                var psiW = new ProcessStartInfo
                {
                    FileName = exeFile,
                };

                // WorkingDirectory = the folder of the module's config file.
                if (!string.IsNullOrWhiteSpace(task.path))
                {
                    psiW.WorkingDirectory = Path.GetDirectoryName(task.path);
                }

                bool console = IsConsoleMode(task.mode);
                var cfgArg = string.IsNullOrWhiteSpace(task.path) ? "" : $"-c={Path.GetFileName(task.path)}";
                if (console)
                {
                    // Ensure no stale Windows service from a previous service-mode run conflicts.
                    var svcCwd = string.IsNullOrWhiteSpace(task.path) ? Path.GetDirectoryName(cmdline.config) : Path.GetDirectoryName(task.path);
                    // Runs to completion, up to 30 s, before the console launch, so the old
                    // service is gone first.
                    RunToCompletion(exeFile, ($"-s=u {cfgArg}").Trim(), workingDir: svcCwd); // stop+uninstall service, best-effort
                }
                // Examples with path "C:\p\a.json" and verbose "on": console gives "-c=a.json
                // -v=2", service gives "-s=1 -c=a.json -v=2". A service row with no path and no
                // verbose gives "-s=1".
                var argvW = ((console ? cfgArg : $"-s=1 {cfgArg}") + VerboseArg(task.verbose)).Trim(); // console: inline/no-prompt, no install

                psiW.Arguments = argvW;
                psiW.CreateNoWindow = !console;
                // Shell execute opens a visible console window. Service mode runs hidden, with no
                // window.
                psiW.UseShellExecute = console;
                psiW.WindowStyle = console ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden;
                try
                {
                    status.LogInformation($"Launching {task.moduleName} as {(console ? "console" : "service")} {argvW}".TrimEnd());
                    Process proc = null;
                    var wdW = string.IsNullOrWhiteSpace(psiW.WorkingDirectory) ? null : psiW.WorkingDirectory;
                    // Session 0 is the services' hidden desktop, so a console launch from there
                    // goes to the user's session. A failure is not retried with Process.Start.
                    if (console && Process.GetCurrentProcess().SessionId == 0)
                    {
                        if (TryStartInteractiveConsole(exeFile, argvW, wdW, out proc))
                        {
                            // launched visible on the interactive console desktop
                        }
                        else
                        {
                            status.LogError("Could not launch '" + task.moduleName + "' as a visible console on the interactive desktop — not started (no background fallback). Make sure a user is logged on at the console, or set this module to service mode.");
                            success = false;
                        }
                    }
                    else
                    {
                        proc = Process.Start(psiW);
                    }
                    // Only console launches are recorded; a service launch hands its process over
                    // to service control.
                    if (proc != null && console)
                    {
                        lock (_childrenLock)
                        {
                            _children.Add((task, proc));
                        }
                    }
                    // Skipped when the launch threw.
                    Thread.Sleep(1000);
                }
                catch (Exception exW)
                {
                    status.LogError($"Failed to launch " + task.moduleName + ": " + exW.Message);
                    success = false;
                }
            }
            //------------------------------------
            // Linux — service control through the module's own install/uninstall switches.
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                // A disabled row uninstalls instead of installing.
                var verb = task.start ? "-s=i" : "-s=u";
                status.LogInformation($"{(task.start ? "Starting" : "Stopping")} service: {task.moduleName} {Path.GetFileName(task.path)}".TrimEnd());
                // Not awaited: CreateProcess returns before the command finishes, and its outcome
                // does not change the result.
                LinuxProcess.RunCommand(LinuxModuleCommand(task, verb));
                if (task.start)
                {
                    // service owns the process; track the config handle only
                    lock (_childrenLock)
                    {
                        // A null Proc is the mark that LinuxModuleLives and MarkLinuxStart look
                        // for.
                        _children.Add((task, null));
                    }
                }
            }
            return success;
		}

        // Linux twin of the Windows launch: the module beside dxmanager, run in its config's folder, config by -c=.
        private string LinuxModuleCommand(MRunTask task, string verb)
        {
            var dir = Path.GetDirectoryName(string.IsNullOrWhiteSpace(task.path) ? cmdline.config : task.path);
            var cfgArg = string.IsNullOrWhiteSpace(task.path) ? "" : $" -c='{Path.GetFileName(task.path).Replace("'", "'\\''")}'";
            // Example: path "/p/a b.json", module "dxplc" and program folder "/opt/dx/" give: cd
            // "/p" && "/opt/dx/dxplc" -s=i -c='a b.json'. Single quotes in the file name become
            // '\'' for the shell.
            return $"cd \"{dir}\" && \"{Path.Combine(AppContext.BaseDirectory, task.moduleName)}\" {verb}{cfgArg}";
        }
		#region Base implementation
        override protected void StopTask()
        {
            // The index is cleared first, so editors stop offering this project's files while the
            // children shut down.
            TombstoneConfigIndex();
            var snapshot = new List<(MRunTask Task, Process Proc)>();
            // The list is copied and cleared under the lock, and the children are stopped outside
            // it. A slow Kill or uninstall never holds _childrenLock, and any pending kill
            // fallback finds nothing left.
            lock (_childrenLock)
            {
                snapshot.AddRange(_children);
                _children.Clear();
            }

            foreach (var (task, proc) in snapshot)
            {
                try
                {
                    if (proc != null)
                    {
                        if (!proc.HasExited)
                        {
                            // The whole tree is killed, so child processes the module started go
                            // with it.
                            proc.Kill(entireProcessTree: true);
                            status.LogInformation("Stopped " + task.moduleName + ".");
                        }
                        proc.Dispose();
                    }
                    else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        status.LogInformation($"Stopping service: {task.moduleName} {Path.GetFileName(task.path)}".TrimEnd());
                        // Linux service rows are uninstalled here. Windows service-mode launches
                        // were never recorded, so they keep running.
                        LinuxProcess.RunCommand(LinuxModuleCommand(task, "-s=u"));
                    }
                }
                catch (Exception ex)
                {
                    status.LogError("Failed to stop " + task.moduleName + ": " + ex.Message);
                }
            }

        // The base stop runs last, after every child has been handled.
        base.StopTask();
        }
        #endregion

        #region Config editing via dx-config

        // The draft and history roots of the config editor live under the app
        // data folder, in a subfolder named after this manager's project.
        string ProjectStateFolder()
        {
            // The folder is named after the project this manager uses (or the
            // config directory for a standalone runner).
            var project = config?.projects?.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(project))
            {
                // Trailing separators are trimmed so GetFileName returns the last folder name, not
                // "". Example: "C:\DX\plant1\dxmanager.json" with no project gives "plant1".
                var dir = Path.GetFileName(Path.GetDirectoryName(cmdline.config)?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) ?? "");
                project = string.IsNullOrWhiteSpace(dir) ? "default" : dir;
            }
            return TORDEVAN.Paths.Sanitize(project);
        }

        /// <summary>
        /// Built on first use, so the draft and history folders are fixed then; a later change to
        /// the project list does not move them.
        /// </summary>
        private ConfigEditor Editor => _editor ??= new ConfigEditor(
            Path.GetDirectoryName(cmdline.config),
            TORDEVAN.Common.GetAppDataPath(Path.Combine("draft", ProjectStateFolder())),
            TORDEVAN.Common.GetAppDataPath(Path.Combine("history", ProjectStateFolder())),
                        Path.Combine(AppContext.BaseDirectory, "schema"),
            EditableExtensions,
            MaxEditBytes);

        protected override void ProcessChange(List<TagData> data, string topicSrc, string topicDst)
        {
            switch (topicDst)
            {
                // The when guard sends a ConfigDest message with null data to the base handler.
                // Each TagData in a batch is a separate request with its own reply.
                case ConfigDest when data != null:
                    foreach (var d in data) HandleConfigRequest(d?.Value?.ToString(), topicSrc);
                    break;
                default:
                    base.ProcessChange(data, topicSrc, topicDst);
                    break;
            }
        }

        private void HandleConfigRequest(string payload, string editorSrc)
        {
            // Always reply, even on malformed input, so the editor's request
            // doesn't just time out.
            object reply;
            // tagid-unique editor identity — the reply is wired to it alone.

            var dxEditRequest = TORDEVAN.ConfigEdit.ParseEditRequest(payload);
            if (dxEditRequest == null)
            {
                // Written by hand because no request id could be read.
                ReplyConfig(editorSrc, "{\"ok\":false,\"error\":\"bad request\"}");
                return;
            }

            // Project fence: every file op must target THIS project; a request
            // for another project is someone else's. (With no project named, allow.)
            var thisProject = config?.projects?.FirstOrDefault();
            // Skipped only when both sides name a project and the names differ (ordinal,
            // case-sensitive). Such a request gets no reply from this manager.
            if (!string.IsNullOrWhiteSpace(dxEditRequest.project) && !string.IsNullOrWhiteSpace(thisProject) && !string.Equals(dxEditRequest.project, thisProject, StringComparison.Ordinal))
            {
                return;
            }

            var configRoot = Path.GetDirectoryName(cmdline.config); // this manager’s config folder

            try
            {
                switch (dxEditRequest.op)
                {
                    case "index":
                        // The catalog itself arrives on the retained index topic; this reply only
                        // acknowledges the request.
                        PublishConfigIndex();
                        reply = new { req_id = dxEditRequest.reqId, ok = true };
                        break;

                    case "get":
                        if (!Editor.IsReadableConfigFile(dxEditRequest.path))
                        {
                            reply = new { req_id = dxEditRequest.reqId, ok = false, error = Editor.ReadNotAllowedReason(dxEditRequest.path) };
                            break;
                        }
                        var (rc, hash) = Editor.ReadLive(dxEditRequest.path);
                        // With pageSize > 0 only one page of the csv text is returned, plus the
                        // line count. Otherwise the whole file is returned.
                        if (dxEditRequest.pageSize > 0)
                        {
                            var page = TORDEVAN.ConfigEdit.SliceCsvPage(rc, dxEditRequest.pageSize, dxEditRequest.pageIdx);
                            reply = new { req_id = dxEditRequest.reqId, ok = true, baseHash = hash, content = page.slice, lines = page.lines };
                        }
                        else
                        {
                            reply = new { req_id = dxEditRequest.reqId, ok = true, baseHash = hash, content = rc };
                        }
                        break;

                    case "schema":
                        // Config-tab completion/lint source.
                        var aActualFile = Editor.ResolveSchemaPath(dxEditRequest.path, dxEditRequest.content, dxEditRequest.owner);
                        // A missing schema is not an error: the reply is ok with schema null.
                        string? aSchema = aActualFile != null && File.Exists(aActualFile)
                            ? File.ReadAllText(aActualFile) : null;
                        reply = new { req_id = dxEditRequest.reqId, ok = true, schema = aSchema };
                        break;

                    case "types":
                        // Installed engine modules the Config tab offers in New… —
                        // the module programs with a templates/<type>.json in the program folder.
                        var types = Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "templates"), "*.json")
                            .Select(f => Path.GetFileNameWithoutExtension(f))
                            .Where(n => TORDEVAN.ConfigEdit.IsSafeModuleName(n)
                                && !string.Equals(n, SelfManagerModule, StringComparison.OrdinalIgnoreCase)
                                && !string.Equals(n, "dxrun", StringComparison.OrdinalIgnoreCase))
                            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
                            .ToList();
                        reply = new { req_id = dxEditRequest.reqId, ok = true, types };
                        break;

                    case "defaults":
                        // New… instantiation: the shipped shape for the module type,
                        // from templates/ next to the binary.
                        var dfl = HandleDefaults(dxEditRequest.content);
                        reply = new { req_id = dxEditRequest.reqId, ok = dfl.Item1, content = dfl.Item2, error = dfl.Item3 };
                        break;

                    case "save":
                        // Draft only — runtime never sees it.
                        var ws = Editor.SaveDraftValidated(
                            dxEditRequest.path, dxEditRequest.content, dxEditRequest.owner);
                        reply = new
                        {
                            req_id = dxEditRequest.reqId,
                            ok = ws.ok,
                            hash = ws.hash,
                            // Structured diagnostics ride the reply so the
                            // editor prints them to THIS editor’s Status bar
                            // by source routing — only the editor that saved.
                            errors = ws.errors,
                            error = ws.error
                        };
                        break;

                    case "apply":
                        // Validation runs before the live file is read or written, so a rejected
                        // apply leaves the disk, the index and the retained topics untouched.
                        if (!Editor.ValidateOnly(dxEditRequest.path, dxEditRequest.content, out var aErr))
                        {
                            reply = new { req_id = dxEditRequest.reqId, ok = false, error = aErr };
                            break;
                        }
                        // Captured before the commit on purpose. TombstoneRemovedRoles compares
                        // the pre-apply content with the new one, and once ApplyCommitValidated
                        // succeeds the live file already holds the new content.
                        var aLiveContent = ReadLiveContent(dxEditRequest.path);
                        var aw = Editor.ApplyCommitValidated(
                            RestartModule,
                            dxEditRequest.path, dxEditRequest.content,
                            dxEditRequest.baseHash, dxEditRequest.owner);
                        // The index and the role tombstones follow only a successful commit.
                        if (aw.ok)
                        {
                            PublishConfigIndex();
                            TombstoneRemovedRoles(configRoot, dxEditRequest.path, aLiveContent, dxEditRequest.content);
                        }
                        reply = new
                        {
                            req_id = dxEditRequest.reqId,
                            ok = aw.ok,
                            hash = aw.hash,
                            errors = aw.errors,
                            error = aw.error
                        };
                        break;

                    case "delete":
                        var delResult = HandleDelete(configRoot, dxEditRequest.path, dxEditRequest.baseHash);
                        if (delResult.ok) PublishConfigIndex();
                        reply = new { req_id = dxEditRequest.reqId, ok = delResult.ok, error = delResult.error };
                        break;

                    case "rename":
                        var renResult = HandleRename(configRoot, dxEditRequest.path, dxEditRequest.newPath, dxEditRequest.baseHash);
                        if (renResult.ok) PublishConfigIndex();
                        reply = new { req_id = dxEditRequest.reqId, ok = renResult.ok, error = renResult.error };
                        break;

                    case "start":
                        var runR = HandleStart(configRoot, dxEditRequest.path);
                        reply = new { req_id = dxEditRequest.reqId, ok = runR.ok, error = runR.error };
                        break;

                    case "stop":
                        var stopR = HandleStop(configRoot, dxEditRequest.path);
                        reply = new { req_id = dxEditRequest.reqId, ok = stopR.ok, error = stopR.error };
                        break;

                    case "restart":
                        // Stop the process, wait for actual exit, then start fresh — mirrors a user
                        // manually killing the process and re-running, without the single-instance socket race.
                        var rstR = HandleRestart(configRoot, dxEditRequest.path);
                        reply = new { req_id = dxEditRequest.reqId, ok = rstR.ok, error = rstR.error };
                        break;

                    case "svcstate":
                        // HandleSvcState builds the whole reply, req_id included.
                        reply = HandleSvcState(configRoot, dxEditRequest.path, dxEditRequest.reqId);
                        break;

                    default:
                        reply = new { req_id = dxEditRequest.reqId, ok = false, error = "unknown op" };
                        break;
                }
            }
            catch (Exception ex)
            {
                // Reply regardless: an escaped throw just lets the editor's request time out. Always answer.
                reply = new { req_id = dxEditRequest.reqId, ok = false, error = ex.Message };
                status.LogException(ex, $"dx-config {dxEditRequest.op} {dxEditRequest.path}");
            }

            ReplyConfig(editorSrc, JsonConvert.SerializeObject(reply));
        }

        private void ReplyConfig(string editorSrc, string json)
        {
            // Wired back to the requesting editor alone.
            tags?.Set(new TagData(ReplyTopic, DateTime.Now, json), new SetOption
            {
                rawValueAsPayload = true,
                useMultipubTopic = true,
                pubToTargetedReceriver = editorSrc,
                retain = false
            });
        }

        // ===== Project management (served machine-wide by THIS manager) ======
        // A configurator publishes a create/start/stop/list request; no project
        // has to exist locally, so create-from-nothing works. The actual shell
        // launch is handed to the DX Run engine over its pipe, and its reply is
        // relayed back to the requester.
        private void HandleProjectRequest(string payload, string editorSrc)
        {
            string reqId = null;
            try
            {
                var b = JToken.Parse(payload);
                reqId = (string)b["reqId"];
                var op = ((string)b["op"] ?? "").Trim().ToLowerInvariant();
                var name = (string)b["name"];
                var port = (string)b["port"];
                // list doesn’t take a name; guard the others against traversal.
                if (op != "list" && !TORDEVAN.ConfigEdit.IsSafeModuleName(name))
                {
                    ReplyProject(editorSrc, reqId, false, null, "invalid project name (letters, digits, dot, dash, underscore only).");
                    return;
                }
                switch (op)
                {
                    case "create":
                    {
                        var projRoot = ProjectsRoot();
                        try { Directory.CreateDirectory(projRoot); } catch { }
                        if (Directory.Exists(Path.Combine(projRoot, name)))
                        {
                            ReplyProject(editorSrc, reqId, false, null, $"a project '{name}' already exists.");
                            break;
                        }
                        // The engine installs and starts the project's own service,
                        // returning immediately so the editor isn’t blocked.
                        var finalPort = string.IsNullOrWhiteSpace(port) ? PickWebPort() : port!;
                        var r = SendToEngine("run", name, projRoot, finalPort);
                        var ok = r != null && r.Contains("started as a service");
                        ReplyProject(editorSrc, reqId, ok,
                            ok ? $"Project '{name}' created and started (web port {finalPort})." : null,
                            ok ? null : r ?? "no response from the project service.");
                        break;
                    }
                    case "start":
                    {
                        // Start an EXISTING project.
                        var root = ProjectsRoot();
                        if (!Directory.Exists(Path.Combine(root, name)))
                        {
                            ReplyProject(editorSrc, reqId, false, null, $"no project '{name}' to start.");
                            break;
                        }
                        var r = SendToEngine("run", name, root, port);
                        var ok = r != null && r.Contains("started");
                        ReplyProject(editorSrc, reqId, ok,
                            ok ? $"Project '{name}' started." : null,
                            ok ? null : r ?? "no response from the project service.");
                        break;
                    }
                    case "stop":
                    {
                        // Stop the project's DX Run service through the engine.
                        var r = SendToEngine("stop", name, ProjectsRoot(), null);
                        var ok = r != null && r.Contains("stopped");
                        ReplyProject(editorSrc, reqId, ok,
                            ok ? $"Project '{name}' stopped." : null,
                            ok ? null : r ?? "no response from the project service.");
                        break;
                    }
                    case "list":
                    {
                        // Projects on THIS machine = the subdirs of the projects
                        // root containing a dxmanager.json.
                        var found = new List<string>();
                        try
                        {
                            var projRoot = ProjectsRoot();
                            if (Directory.Exists(projRoot))
                                foreach (var d in Directory.GetDirectories(projRoot))
                                    if (File.Exists(Path.Combine(d, "dxmanager.json")))
                                        found.Add(Path.GetFileName(d));
                        }
                        catch { }
                        ReplyProjectList(editorSrc, reqId, found);
                        break;
                    }
                    default:
                        ReplyProject(editorSrc, reqId, false, null, $"unknown project op '{op}'.");
                        break;
                }
            }
            catch (Exception ex)
            {
                ReplyProject(editorSrc, reqId, false, null, ex.Message);
            }
        }

        private void ReplyProjectList(string editorSrc, string reqId, List<string> projects)
        {
            tags?.Set(new TagData(ProjReplyTopic, DateTime.Now,
                JsonConvert.SerializeObject(new { reqId, ok = true, projects })),
                new SetOption { rawValueAsPayload = true, useMultipubTopic = true, pubToTargetedReceriver = editorSrc, retain = false });
        }

        private void ReplyProject(string editorSrc, string reqId, bool ok, string message, string error)
        {
            tags?.Set(new TagData(ProjReplyTopic, DateTime.Now,
                JsonConvert.SerializeObject(new { reqId, ok, message, error })),
                new SetOption { rawValueAsPayload = true, useMultipubTopic = true, pubToTargetedReceriver = editorSrc, retain = false });
        }

        // The machine-wide projects root, where new projects land:
        //   1. DX_PROJECTS_ROOT env, if set;
        //   2. the console (interactive) user's Documents;
        //   3. the first user profile (not Public/Default/All Users) that has a
        //      Documents folder;
        //   4. this account's own Documents.
        // The projects subfolder itself is not created here; the create path does that.
        private static string ProjectsRoot()
        {
            var env = Environment.GetEnvironmentVariable("DX_PROJECTS_ROOT");
            if (!string.IsNullOrWhiteSpace(env)) return env!;

            try
            {
                var user = InteractiveConsoleUser();
                if (!string.IsNullOrWhiteSpace(user))
                {
                    var uDocs = Path.Combine(@"C:\Users", user, "Documents");
                    if (Directory.Exists(uDocs)) return Path.Combine(uDocs, "DX Projects");
                }
            }
            catch { /* no console user (headless bring-up) -> user-profile chain */ }
            // headless bring-up fallback: a user profile's Documents.
            try
            {
                foreach (var u in Directory.EnumerateDirectories(@"C:\Users"))
                {
                    var nm = Path.GetFileName(u);
                    if (nm.Equals("Public", StringComparison.OrdinalIgnoreCase)
                        || nm.Equals("Default", StringComparison.OrdinalIgnoreCase)
                        || nm.StartsWith("default", StringComparison.OrdinalIgnoreCase)
                        || nm.Equals("All Users", StringComparison.OrdinalIgnoreCase)) continue;
                    var cand = Path.Combine(u, "Documents");
                    if (Directory.Exists(cand)) return Path.Combine(cand, "DX Projects");
                }
            }
            catch { /* fall through */ }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DX Projects");
        }

        // The console session's user name, queried via WTS. Used to derive a
        // Documents-based projects root when this runs as a service.
        private const int WTSUserNameInfoClass = 5;

        private static string InteractiveConsoleUser()
        {
            uint sid = WTSGetActiveConsoleSessionId();
            if (sid == 0xFFFFFFFF) return null;
            IntPtr p; uint n;
            if (WTSQuerySessionInformationW(IntPtr.Zero, sid, WTSUserNameInfoClass, out p, out n))
            {
                try { return Marshal.PtrToStringUni(p); }
                finally { WTSFreeMemory(p); }
            }
            return null;
        }

        [DllImport("kernel32.dll")] private static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WTSQuerySessionInformationW(IntPtr hServer, uint sessionId, int wtsInfoClass, out IntPtr ppBuffer, out uint pBytesReturned);
        [DllImport("wtsapi32.dll")] private static extern void WTSFreeMemory(IntPtr pMemory);

        // ----- Windows console-session launch -------------------------------
        // Windows services run in Session 0 — a hidden desktop the user cannot
        // see. A console-mode module started from here must therefore be
        // launched into the user's own session.

        // wtsapi32 + advapi32 + userenv — launch a child INTO the interactive
        // console session. Session 0 has a hidden desktop, so a plain
        // Process.Start from the service cannot show a console window.
        // Windows-only.
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr hExistingToken, uint dwDesiredAccess,
            IntPtr lpTokenAttributes, int impersonationLevel, int tokenType, out IntPtr phNewToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName,
            string lpCommandLine, IntPtr lpProcessAttributes, IntPtr lpThreadAttributes,
            bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment,
            string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr lpEnvironment, IntPtr hToken, bool bInherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr lpEnvironment);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        // Security/access flags this launch combines into dwDesiredAccess when
        // duplicating the user token for CreateProcessAsUser.
        const uint MAXIMUM_ALLOWED = 0x02000000;     // token query + duplicate + assign-primary

        // CreateProcessAsUser flags this launch combines into dwCreationFlags:
        // a real console window, and a Unicode environment block.
        const uint CREATE_NEW_CONSOLE = 0x00000010;
        const uint CREATE_UNICODE_ENVIRONMENT = 0x00000400;

        /// <summary>
        /// Field order and types must match the native STARTUPINFO layout; cb carries its
        /// marshalled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars;
            public int dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        // Launch `exe args` visible in the interactive console session, with the
        // console user's token duplicated into the new process and its own
        // console (CREATE_NEW_CONSOLE). Works when this process runs as SYSTEM
        // (which holds SeTcbPrivilege for WTSQueryUserToken + CreateProcessAsUser).
        // Returns false when no interactive session exists or a token can't be
        // obtained — the caller then reports the module as not started.
        private bool TryStartInteractiveConsole(string exe, string args, string workingDir, out Process proc)
        {
            proc = null;
            IntPtr hToken = IntPtr.Zero, hDup = IntPtr.Zero, envBlock = IntPtr.Zero;
            try
            {
                uint sessionId = WTSGetActiveConsoleSessionId();   // physical console session
                if (sessionId == 0xFFFFFFFF) return false;          // no interactive console

                if (!WTSQueryUserToken(sessionId, out hToken)) return false;   // needs SeTcbPrivilege (SYSTEM service)

                // TokenPrimary = 1
                if (!DuplicateTokenEx(hToken, MAXIMUM_ALLOWED, IntPtr.Zero, 2 /*SecurityImpersonation*/, 1 /*TokenPrimary*/, out hDup))
                    return false;

                // Without a block envBlock stays zero, and the child then inherits this process's
                // environment.
                bool haveEnv = CreateEnvironmentBlock(out envBlock, hDup, false);

                var si = new STARTUPINFO();
                si.cb = Marshal.SizeOf<STARTUPINFO>();
                // The interactive window station and desktop, where a user can see the console.
                si.lpDesktop = "winsta0\\default";

                // The exe is quoted so a path with spaces stays a single argument.
                string cmd = "\"" + exe + "\"" + (string.IsNullOrEmpty(args) ? "" : " " + args);
                // The Unicode flag is set only when a block was built, because
                // CreateEnvironmentBlock produces a Unicode block.
                uint creation = CREATE_NEW_CONSOLE | (haveEnv ? CREATE_UNICODE_ENVIRONMENT : 0);

                bool ok = CreateProcessAsUser(hDup, exe, cmd, IntPtr.Zero, IntPtr.Zero, false, creation, envBlock, workingDir, ref si, out var pi);
                if (!ok) return false;

                // If the process is already gone, proc stays null and the launch still counts as
                // started, just untracked.
                try { proc = Process.GetProcessById(pi.dwProcessId); } catch { proc = null; }
                // The raw handles are closed here; a Process object, if obtained, holds its own.
                if (pi.hThread != IntPtr.Zero) CloseHandle(pi.hThread);
                if (pi.hProcess != IntPtr.Zero) CloseHandle(pi.hProcess);
                return true;
            }
            catch (Exception ex)
            {
                status.LogWarning($"Interactive console launch failed for {Path.GetFileName(exe)}: {ex.Message}.");
                return false;
            }
            finally
            {
                // Runs on every exit path, early returns included, so no token or environment
                // block leaks.
                if (envBlock != IntPtr.Zero) DestroyEnvironmentBlock(envBlock);
                if (hDup != IntPtr.Zero) CloseHandle(hDup);
                if (hToken != IntPtr.Zero) CloseHandle(hToken);
            }
        }

        // Next free web port from `start` (8080, 8081, …) that isn't already
        // bound — so each new project claims its own web port.
        private static string PickWebPort(int start = 8080)
        {
            for (var p = start; p < start + 300; p++)
            {
                try
                {
                    var l = new TcpListener(IPAddress.Loopback, p);
                    l.Start(); l.Stop();
                    return p.ToString();
                }
                catch { /* in use */ }
            }
            return start.ToString();
        }

        // The broker clears the retained config index when this manager drops off.
        protected override bool ConnectionSetup(CancellationToken token)
        {
            var option = BuildConnectorOption(null);
            // The will uses the same topic as PublishConfigIndex, with an empty payload, so a lost
            // connection empties the catalog.
            option.willTopic = ConfigIndexTopic();
            option.willMsg = "";
            return tags.Connect(option, status, OnData, token);
        }

        protected override void OnMqttConnect()
        {
            base.OnMqttConnect();
            // Republished on every connect, which restores the catalog after a will emptied it.
            PublishConfigIndex();
        }

        // The editor's catalog of config files, retained so a late editor gets it on subscribe.
        private void PublishConfigIndex()
        {
            if (tags == null) return;
            var root = Path.GetDirectoryName(cmdline.config);
            var index = TORDEVAN.ConfigEdit.BuildConfigIndex(root,
                (module, csv, reason) => status?.LogWarning($"Excluded $csv '{csv}' ({module}): {reason}"),
                (cfgFile, moduleName) =>
                {
                    var mode = ResolveModeForConfig(Path.Combine(root, cfgFile));
                    // Console-mode files have no service name. The others get the base name, not
                    // an installed generation form.
                    var service = IsConsoleMode(mode) ? null : ServiceName(moduleName, ProjectForConfig(cfgFile), cfgFile);
                    return (mode, service);
                });
            // A raw, retained topic, so an editor that subscribes later still gets the catalog.
            tags.Set(new TagData(ConfigIndexTopic(), DateTime.Now, index),
                new SetOption { useRawTopic = true, rawValueAsPayload = true, retain = true });
        }

        private void TombstoneConfigIndex()
        {
            if (tags == null) return;
            try
            {
                // An empty retained payload removes the catalog from the broker.
                tags.Set(new TagData(ConfigIndexTopic(), DateTime.Now, ""),
                    new SetOption { useRawTopic = true, rawValueAsPayload = true, retain = true });
                status?.LogInformation("Cleared config index (project stopping).");
            }
            catch { /* shutting down */ }
        }

        private string ConfigIndexTopic() =>
            $"xda.json://{config?.projects?.FirstOrDefault()}.{SelfManagerModule}.{GetUniqueId()}/{ConfigDest}";

        private void PublishCommand(string moduleName, string uniqueId, Command command)
        {
            if (string.IsNullOrWhiteSpace(moduleName) || tags == null) return;
            var tag = TORDEVAN.Common.CommandTag(ModuleType.Manager, moduleName);
            // With a unique id, one instance is addressed; without one, only the module tag is
            // used.
            if (!string.IsNullOrWhiteSpace(uniqueId)) tag = tag + "." + uniqueId;
            // Not retained, so a module that starts later does not act on an old Exit or Restart.
            // The payload is the command's numeric value.
            tags.Set(new TagData(tag, DateTime.Now, (long)command), new SetOption { useMultipubTopic = false, retain = false });
        }

        //  The id a module listens and publishes under (DXModule.GetUniqueId): the config's id qualified with its container folder.
        private static string ModuleUniqueId(string configRoot, string relPath, string id)
        {
            // The container is the parent of the folder that holds the config, two levels above
            // the file. Example: root "C:\DX\plant1" and "a.json" take it from "C:\DX". The result
            // is "<id>$<container>", or the bare id when the container is empty.
            var container = NormalizeContainerName(Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(Path.Combine(configRoot, relPath)))));
            var uniqueId = TORDEVAN.ConfigEdit.UniqueIdFrom(relPath, id);
            return string.IsNullOrEmpty(container) ? uniqueId : uniqueId + "$" + container;
        }

        private void RestartModule(string moduleName, string uniqueId)
        {
            if (string.IsNullOrWhiteSpace(moduleName) || tags == null) return;
            // The manager's own config is never restarted from here; the commit stands, and only a
            // log line reports it.
            if (string.Equals(moduleName, SelfManagerModule, StringComparison.OrdinalIgnoreCase))
            {
                status.LogInformation(moduleName + " config applied — restart DX Run for it to take effect (host auto-restart skipped).");
                return;
            }
            PublishCommand(moduleName, uniqueId, Command.Restart);
            status.LogInformation("Requested restart of " + moduleName + ".");
        }

        // Delete a module's config: stop the module (console: Exit command;
        // service: uninstall), delete the file, then clear its retained topics.
        private TORDEVAN.WriteResult HandleDelete(string configRoot, string relPath, string baseHash)
        {
            string module = null;
            string uniqueId = null;
            string project = null;
            var roles = new List<string>();
            try
            {
                // Module name, unique id, project and roles are read before the delete, because
                // afterwards the file is gone and its retained topics could no longer be
                // addressed. A parse failure leaves module null: the file is still deleted, but
                // nothing is stopped or tombstoned.
                var content = Editor.ReadLive(relPath).content;
                module = TORDEVAN.ConfigEdit.ResolveModuleName(relPath, content, configRoot);
                var json = JToken.Parse(content);
                uniqueId = ModuleUniqueId(configRoot, relPath, (string)json["id"]);
                project = (string)json["servers"]?.FirstOrDefault()?["project"];
                roles = CollectRoles(configRoot, content);
            }
            catch { /* unreadable file — delete it anyway */ }

            bool isSelf = string.Equals(module, SelfManagerModule, StringComparison.OrdinalIgnoreCase);
            bool confined = TORDEVAN.ConfigWriter.TryConfine(configRoot, relPath, out var full, out _);
            // A path that cannot be confined counts as console, so only the Exit command goes out
            // and nothing is uninstalled.
            bool console = !confined || IsConsoleMode(ResolveModeForConfig(full));
            if (!string.IsNullOrWhiteSpace(module) && !isSelf)
            {
                if (console)
                {
                    PublishCommand(module, uniqueId, Command.Exit);
                }
                else if (TORDEVAN.ConfigEdit.IsSafeModuleName(module))
                {
                    // Waited on so the service is uninstalled before its config file disappears.
                    // On Windows the config is passed as a quoted full path, since this runs in
                    // the program folder rather than the config's folder.
                    if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) LinuxProcess.RunCommand(LinuxModuleCommand(new MRunTask { moduleName = module, path = full }, "-s=u")).Wait();
                    else RunToCompletion(Path.Combine(AppContext.BaseDirectory, module + ".exe"), "-s=u -c=\"" + full + "\"");
                }
            }

            var result = TORDEVAN.ConfigEdit.DeleteConfigValidated(Editor.Writer, configRoot, relPath, baseHash, new[] { SelfManagerModule });
            if (result.ok && !string.IsNullOrWhiteSpace(module) && !isSelf)
            {
                // A console process may still be publishing, so its topics are cleared only after
                // it exits. An uninstalled service is cleared at once.
                if (console) StopThenTombstone(configRoot, relPath, module, uniqueId, roles, project);
                else TombstoneModule(module, uniqueId, roles, project);
            }
            return result;
        }

        // Rename a module's config: stop the old instance, move the files, and
        // start the new one if the old one was running.
        private TORDEVAN.WriteResult HandleRename(string configRoot, string oldRel, string newRel, string baseHash)
        {
            var result = new TORDEVAN.WriteResult();
            var plan = TORDEVAN.ConfigEdit.PlanRename(configRoot, oldRel, newRel, new[] { SelfManagerModule });
            if (!plan.ok) { result.error = plan.error; return result; }

            bool console = IsConsoleMode(ResolveModeForConfig(plan.oldFull));
            bool wasRunning;
            if (console)
            {
                // Decided before the old instance is stopped, because afterwards everything reads
                // as stopped. A row with a handle counts while its process lives. A handle-less
                // Linux row counts while it is marked started and a matching process is found.
                lock (_childrenLock) { wasRunning = _children.Any(c => (c.Proc == null ? c.Task.start && LinuxModuleLives(c.Task) : !SafeHasExited(c.Proc)) && string.Equals(c.Task.path, plan.oldFull, StringComparison.OrdinalIgnoreCase)); }
            }
            else
            {
                // On Linux only the tracked rows are consulted. On Windows the installed service,
                // whether under the base name or a generation-hash sibling, must report Running.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) lock (_childrenLock) { wasRunning = _children.Any(c => c.Proc == null && c.Task.start && LinuxModuleLives(c.Task) && string.Equals(c.Task.path, plan.oldFull, StringComparison.OrdinalIgnoreCase)); }
                else wasRunning = QueryServiceState(ResolveInstalledServiceName(ServiceName(plan.module, ProjectForConfig(oldRel), Path.GetFileName(plan.oldFull)))) == "Running";
            }

            if (console)
            {
                // The Exit command is addressed with the old id, because the old instance still
                // listens under it.
                PublishCommand(plan.module, ModuleUniqueId(configRoot, oldRel, plan.oldUniqueId), Command.Exit);
            }
            else if (TORDEVAN.ConfigEdit.IsSafeModuleName(plan.module))
            {
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) LinuxProcess.RunCommand(LinuxModuleCommand(new MRunTask { moduleName = plan.module, path = plan.oldFull }, "-s=u")).Wait();
                else RunToCompletion(Path.Combine(AppContext.BaseDirectory, plan.module + ".exe"), "-s=u -c=\"" + plan.oldFull + "\"");
            }

            var moved = TORDEVAN.ConfigEdit.ApplyRenameFiles(Editor.Writer, configRoot, oldRel, newRel, plan.content, baseHash, "dxmanager.csv");
            if (!moved.ok) { result.error = moved.error; return result; }
            PublishConfigIndex();

            var started = new TORDEVAN.WriteResult { ok = true };
            // The new config is started only when the old one was running. From here on, the
            // rename's result is the start's result: the files stay moved even when the start
            // fails.
            if (wasRunning) started = HandleStart(configRoot, newRel);

            if (console)
            {
                // With tombstoneOldSource the old topics are cleared once the old process has
                // exited. Otherwise the old console process only gets the kill fallback.
                if (plan.tombstoneOldSource) StopThenTombstone(configRoot, oldRel, plan.module, ModuleUniqueId(configRoot, oldRel, plan.oldUniqueId), plan.roles, plan.project);
                else ScheduleKillFallback(plan.oldFull);
            }
            else if (plan.tombstoneOldSource)
            {
                TombstoneModule(plan.module, ModuleUniqueId(configRoot, oldRel, plan.oldUniqueId), plan.roles, plan.project);
            }

            result.ok = started.ok;
            result.error = started.error;
            return result;
        }

        // ---- Project-service forwarding ------------------------------------
        // The machine-wide DX Run engine listens on a named pipe and owns
        // project create/start/stop.

        // One request→reply exchange with the engine over its named pipe.
        internal static string SendToEngine(string verb, string name, string cwd, string? port,
            int connectTimeoutMs = 2500)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", "lanvilor-dxrun", PipeDirection.InOut);
                // Waits up to connectTimeoutMs (2.5 s) for the pipe. A timeout becomes the "engine
                // unavailable" text, so every outcome reaches the caller as a string.
                pipe.Connect(connectTimeoutMs);
                var utf8 = new UTF8Encoding(false);
                // StreamWriter flush-and-leave: we still read the reply from
                // the same pipe afterwards, so closing it isn’t an option.
                using (var w = new StreamWriter(pipe, utf8, 1024, leaveOpen: true)
                    { AutoFlush = true })
                    w.WriteLine(JsonConvert.SerializeObject(
                        new { verb, name, cwd, port }));
                using var rdr = new StreamReader(pipe, Encoding.UTF8);
                // Reads until the engine closes its end; the reply is everything it wrote,
                // trimmed.
                return rdr.ReadToEnd()?.Trim();
            }
            catch (TimeoutException)
            {
                return "engine unavailable: the DX project service (lanvilor-dxrun) is not running.";
            }
            catch (Exception ex) { return "engine error: " + ex.Message; }
        }

        // ---- Stop / restart (service-aware) ---------------------------------
        // A module in service mode is stopped/restarted through sc on its
        // installed service; everything else is a plain process and takes the
        // soft stop (Exit command, then kill fallback).

        // Ask a service to stop, without waiting or escalating — the status poll reports actual
        // termination. sc exit 1062 = already stopped (harmless).
        private void ServiceStop(string module, string project, string cfgFileName)
        {
            // Fire-and-forget, so the caller replies before sc finishes.
            _ = Task.Run(() =>
            {
                // Resolved on the background task, because resolving may run sc more than once.
                var _svcName = ResolveInstalledServiceName(ServiceName(module, project, cfgFileName));
                RunToCompletion("sc", "stop \"" + _svcName + "\"");
            });
        }

        // Restart via sc control: stop the service, then start it again, retrying
        // while it is still stopping.
        private void ServiceRestart(string module, string project, string cfgFileName)
        {
            _ = Task.Run(async () =>
            {
                var svcName = ResolveInstalledServiceName(ServiceName(module, project, cfgFileName));
                RunToCompletion("sc", "stop \"" + svcName + "\"");
                // After sc stop returns, sc start is retried every 400 ms for up to 10 s. 0 and
                // 1056 end the loop, 1061 is retried, and any other code, including -1 from a
                // timeout, is logged and ends the attempt.
                var deadline = DateTime.UtcNow.AddSeconds(10);
                while (DateTime.UtcNow < deadline)
                {
                    var code = RunToCompletion("sc", "start \"" + svcName + "\"");
                    if (code == 0 || code == 1056) return; // started, or already running
                    if (code != 1061) { status.LogWarning($"sc start {svcName} -> {code}."); return; }
                    try { await Task.Delay(400); } catch { }
                }
                status.LogWarning($"{svcName} did not restart within the grace period.");
            });
        }
        // ---------------------------------------------------------------------
        // Per-task lifecycle handlers. Each resolves the LIVE module name from the
        // CURRENT ON-DISK file (never a tag: the module may be stopped, possibly
        // because of a broken config) and acts on it.
        private TORDEVAN.WriteResult HandleStart(string configRoot, string relPath)
        {
            var result = new TORDEVAN.WriteResult();
            if (!TORDEVAN.ConfigWriter.TryConfine(configRoot, relPath, out var full, out var err)) { result.error = err; return result; }
            if (!File.Exists(full)) { result.error = $"'{Path.GetFileName(relPath)}' does not exist."; return result; }
            var module = ResolveLiveModule(configRoot, relPath);
            if (string.IsNullOrWhiteSpace(module)) { result.error = $"no module name in '{Path.GetFileName(relPath)}'."; return result; }
            if (string.Equals(module, SelfManagerModule, StringComparison.OrdinalIgnoreCase)) { result.error = $"{SelfManagerModule} runs the project and cannot be started from the editor."; return result; }

            if (!TORDEVAN.ConfigEdit.IsSafeModuleName(module)) { result.error = $"module name '{module}' is not allowed."; return result; }
            // The module program must sit in the program folder: "<module>.exe" on Windows, the
            // bare name on Linux.
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory, module + (RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? ".exe" : "")))) { result.error = $"module '{module}' is not installed."; return result; }

            // Already running (console mode)? Don't start a second instance.
            var modeStart = ResolveModeForConfig(full);
            if (IsConsoleMode(modeStart))
            {
                // Only console launches with a live handle count as running. A repeated start of a
                // service-mode module goes to CreateProcess again.
                lock (_childrenLock) { if (_children.Any(c => c.Proc != null && !SafeHasExited(c.Proc) && string.Equals(c.Task.path, full, StringComparison.OrdinalIgnoreCase))) { result.error = $"'{module}' is already running."; return result; } }
            }
            // start is forced true, so a start from the editor does not depend on the task's
            // enable flag.
            result.ok = CreateProcess(new MRunTask { start = true, moduleName = module, path = full, mode = modeStart });
            if (!result.ok) { result.error = $"failed to {(IsConsoleMode(modeStart) ? "launch" : "start the service for")} '{module}'."; return result; }

            // SERVICE mode: verify the service actually reached RUNNING instead of
            // reporting 'started' on launch. Poll briefly; only flip ok=false when
            // it is definitively not Running.
            if (!IsConsoleMode(modeStart) && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var _svcText = ServiceName(module, ProjectForConfig(relPath), Path.GetFileName(full));
                string st = null;
                // Up to 12 polls, 500 ms apart, about 6 s in all. QueryServiceState also finds a
                // generation-hash sibling, so the base name is enough here.
                for (int i = 0; i < 12; i++) { st = QueryServiceState(_svcText); if (st == "Running") break; System.Threading.Thread.Sleep(500); }
                // The state reported here can be Stopped, NotInstalled, Unknown or a pending
                // state.
                if (st != "Running") { result.ok = false; result.error = $"service '{_svcText}' installed but did not reach Running (state: {st})."; }
            }
            return result;
        }

        /// <summary>Live module name from the on-disk file, or null when unreadable.</summary>
        private string ResolveLiveModule(string configRoot, string relPath)
        {
            try
            {
                var c = Editor.ReadLive(relPath).content;
                return TORDEVAN.ConfigEdit.ResolveModuleName(relPath, c, configRoot);
            }
            catch { return null; }
        }

        private static bool SafeHasExited(Process p)
        {
            try { return p.HasExited; }
            catch { return true; }
        }

        // A module the Linux start ran (no process handle) lives while a process of it runs on the row's config (-c=, from its folder), its successor's after a handover too.
        private static bool LinuxModuleLives(MRunTask t) => Process.GetProcessesByName(t.moduleName).Any(p => { try { var c = File.ReadAllText($"/proc/{p.Id}/cmdline").Split('\0').FirstOrDefault(a => a.StartsWith("-c=")); return c != null && string.Equals(Path.GetFullPath(c[3..], new DirectoryInfo($"/proc/{p.Id}/cwd").LinkTarget ?? "/"), t.path, StringComparison.OrdinalIgnoreCase); } catch { return false; } });

        /// <summary>Live module name + unique id for stop/restart (from disk, never a tag).</summary>
        private (string module, string uniqueId) ResolveLiveIdentity(string configRoot, string relPath)
        {
            try
            {
                var c = Editor.ReadLive(relPath).content;
                return (TORDEVAN.ConfigEdit.ResolveModuleName(relPath, c, configRoot), ModuleUniqueId(configRoot, relPath, (string)JToken.Parse(c)["id"]));
            }
            catch { return (null, null); }
        }

        private TORDEVAN.WriteResult HandleStop(string configRoot, string relPath)
        {
            var result = new TORDEVAN.WriteResult();
            var (module, uniqueId) = ResolveLiveIdentity(configRoot, relPath);
            if (string.IsNullOrWhiteSpace(module)) { result.error = $"no module name in '{Path.GetFileName(relPath)}'."; return result; }
            if (string.Equals(module, SelfManagerModule, StringComparison.OrdinalIgnoreCase)) { result.error = $"{SelfManagerModule} runs the project and cannot be stopped from the editor."; return result; }
            // Service modes: go straight to a service stop; the service ignores
            // the Exit command.
            bool liveStop = TORDEVAN.ConfigWriter.TryConfine(configRoot, relPath, out var fullStop, out _);
            // Service mode skips the Exit command, which the service ignores, and stops it through
            // service control instead.
            if (liveStop && !IsConsoleMode(ResolveModeForConfig(fullStop)))
            {
                // The Linux uninstall is not awaited, and ServiceStop runs on a background task.
                // So ok=true below means the stop was requested, not that it finished.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) LinuxProcess.RunCommand(LinuxModuleCommand(new MRunTask { moduleName = module, path = fullStop }, "-s=u"));
                else ServiceStop(module, ProjectForConfig(relPath), Path.GetFileName(fullStop));
            }
            else
            {
                PublishCommand(module, uniqueId, Command.Exit);
                // The kill fallback finds the process handle by full path, so it is scheduled only
                // when the path was confined.
                if (liveStop) ScheduleKillFallback(fullStop);
            }
            // Clears the Linux start record, so later running checks ignore this row even if a
            // matching process lingers.
            if (liveStop) MarkLinuxStart(fullStop, false);
            result.ok = true;
            return result;
        }

        private TORDEVAN.WriteResult HandleRestart(string configRoot, string relPath)
        {
            var result = new TORDEVAN.WriteResult();
            var (module, uniqueId) = ResolveLiveIdentity(configRoot, relPath);
            if (string.IsNullOrWhiteSpace(module)) { result.error = $"no module name in '{Path.GetFileName(relPath)}'."; return result; }
            if (string.Equals(module, SelfManagerModule, StringComparison.OrdinalIgnoreCase)) { result.error = $"{SelfManagerModule} cannot be restarted from the editor."; return result; }

            // Service modes: sc-control restart (installed service only), by
            // service name alone.
            bool live = TORDEVAN.ConfigWriter.TryConfine(configRoot, relPath, out var full, out _);
            if (live && !IsConsoleMode(ResolveModeForConfig(full)))
            {
                // The commands are joined with ";" so the install runs even when the uninstall
                // fails. The row is then marked as started.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux)) { LinuxProcess.RunCommand(LinuxModuleCommand(new MRunTask { moduleName = module, path = full }, "-s=u") + "; " + LinuxModuleCommand(new MRunTask { moduleName = module, path = full }, "-s=i")); MarkLinuxStart(full, true); }
                else ServiceRestart(module, ProjectForConfig(relPath), Path.GetFileName(full));
            }
            else
            {
                bool running = false;
                // An unconfined path skips the lookup and counts as not running. That leads to
                // HandleStart, which reports its own confinement error.
                if (live) lock (_childrenLock) { running = _children.Any(c => (c.Proc == null ? c.Task.start && LinuxModuleLives(c.Task) : !SafeHasExited(c.Proc)) && string.Equals(c.Task.path, full, StringComparison.OrdinalIgnoreCase)); } // the Linux start records no process handle
                // A running console module restarts itself on this command; nothing is killed
                // here.
                if (running) PublishCommand(module, uniqueId, Command.Restart);
                else return HandleStart(configRoot, relPath); // a stopped module is started by a restart
            }
            result.ok = true;
            return result;
        }

        // The Linux start's record of a module (no process handle) says whether it runs: a stop clears it, a restart sets it.
        private void MarkLinuxStart(string full, bool start)
        {
            // MRunTask is a struct held in the list, so the whole row is replaced with a copy made
            // by `with`; setting a field on a read copy would not change the list. Only
            // handle-less rows for this path are touched.
            lock (_childrenLock) for (int i = 0; i < _children.Count; i++) if (_children[i].Proc == null && string.Equals(_children[i].Task.path, full, StringComparison.OrdinalIgnoreCase)) _children[i] = (_children[i].Task with { start = start }, null);
        }

        /// <summary>After Exit, if the module hasn't terminated, kill its process so the UI is accurate.</summary>
        private async Task StopFallbackAsync(string fullConfigPath)
        {
            // Waits up to StopGraceSeconds (5 s), polling every 150 ms, for every handle-tracked
            // process on this config to exit. Whatever is still running afterwards is killed.
            var deadline = DateTime.UtcNow.AddSeconds(StopGraceSeconds);
            while (DateTime.UtcNow < deadline)
            {
                bool running;
                lock (_childrenLock) { running = _children.Any(c => c.Proc != null && !SafeHasExited(c.Proc) && string.Equals(c.Task.path, fullConfigPath, StringComparison.OrdinalIgnoreCase)); }
                if (!running) break;                        // it terminated on the Exit command
                try { await Task.Delay(150); } catch { /* shutdown — fall through */ }
            }
            var toKill = new List<(MRunTask Task, Process Proc)>();
            // Collected again after the wait, so rows whose process already exited are dropped
            // from _children as well, not only the killed ones.
            lock (_childrenLock) { toKill.AddRange(_children.Where(c => c.Proc != null && string.Equals(c.Task.path, fullConfigPath, StringComparison.OrdinalIgnoreCase))); }
            foreach (var (kt, proc) in toKill)
            {
                try { if (!SafeHasExited(proc)) { proc.Kill(entireProcessTree: true); status.LogWarning(kt.moduleName + " did not stop gracefully; killed."); } }
                catch { /* already gone */ }
                // Removed by handle identity, so each row leaves the list even when Kill threw.
                lock (_childrenLock) { _children.RemoveAll(c => ReferenceEquals(c.Proc, proc)); }
            }
        }

        private void ScheduleKillFallback(string fullConfigPath) => _ = StopFallbackAsync(fullConfigPath);

        // A module PROCESS keeps publishing its own topics while it runs. Tombstone the
        // source only AFTER the module has actually exited (else a live publish resurrects the card).
        private void StopThenTombstone(string configRoot, string relPath, string module, string uniqueId, List<string> roles, string project)
        {
            if (!TORDEVAN.ConfigWriter.TryConfine(configRoot, relPath, out var full, out _)) { TombstoneModule(module, uniqueId, roles, project); return; }
            _ = Task.Run(async () =>
            {
                // Returns at once when no handle-tracked process runs this config, for example for
                // a Linux start.
                await StopFallbackAsync(full);                                  // waits for exit, kills only on escalation
                // Gives the module's last publishes 750 ms to reach the broker. An empty retained
                // payload sent before them would be overwritten by them.
                try { await Task.Delay(TimeSpan.FromMilliseconds(750)); } catch { /* shutdown */ }   // let final publishes land before clearing
                TombstoneModule(module, uniqueId, roles, project);
            });
        }

        // ---- Retained-topic tombstones --------------------------------------
        // A module's retained topics outlive its process: the broker replays
        // them to ANY fresh subscriber. Without clearing, a deleted/renamed
        // module keeps answering its OLD name. Empty retained payloads clear
        // the EXACT topics. ioWrite is left alone.
        #region retained tombstones

        private void TombstoneModule(string name, string uniqueId, List<string> roles, string project)
        {
            if (tags == null || string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(uniqueId)) return;
            // Falls back to the manager's project; with no project at all nothing is cleared.
            if (string.IsNullOrWhiteSpace(project)) project = config?.projects?.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(project)) return;

            var src = $"{project}.{name}.{uniqueId}";
            void Clear(string dest, string topic) =>
                tags.Set(new TagData($"xda.json://{src}/{dest}/{topic}", DateTime.Now, ""),
                    new SetOption { useRawTopic = true, rawValueAsPayload = true, retain = true });

            foreach (var topic in ProjectClearTopics)
            {
                Clear(project, topic);
            }
            TombstoneRoles(name, uniqueId, roles, project);
            status.LogInformation("Cleared retained topics of deleted " + name + ".");
        }

        private void TombstoneRoles(string name, string uniqueId, List<string> roles, string project)
        {
            if (tags == null || string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(uniqueId)) return;
            if (string.IsNullOrWhiteSpace(project)) project = config?.projects?.FirstOrDefault();
            if (string.IsNullOrWhiteSpace(project)) return;

            var src = $"{project}.{name}.{uniqueId}";
            foreach (var role in roles ?? Enumerable.Empty<string>())
            {
                foreach (var topic in RoleClearTopics)
                {
                    tags.Set(new TagData($"xda.json://{src}/{role}/{topic}", DateTime.Now, ""),
                        new SetOption { useRawTopic = true, rawValueAsPayload = true, retain = true });
                }
            }
        }

        private string ReadLiveContent(string relPath)
        {
            try { return Editor.ReadLive(relPath).content; }
            catch { return null; }
        }

        internal static List<string> RemovedRoles(string configRoot, string oldJson, string newJson) =>
            TORDEVAN.ConfigEdit.RemovedRoles(configRoot, oldJson, newJson);

        /// <summary>
        /// After an apply, clear the retained role topics of roles the change removed.
        /// A module file: its own removed roles. A csv: the removed role-column values,
        /// on every module in the folder that references the csv and no longer declares them.
        /// </summary>
        private void TombstoneRemovedRoles(string configRoot, string relPath, string oldContent, string newContent)
        {
            try
            {
                // Without the old content there is nothing to compare. A null new content counts
                // as an empty csv.
                if (string.IsNullOrWhiteSpace(oldContent) || string.IsNullOrWhiteSpace(relPath)) return;

                if (relPath.EndsWith(".csv", StringComparison.OrdinalIgnoreCase))
                {
                    // The default role is never tombstoned, even when its rows disappear.
                    var beforeRoles = CsvColumnValues(oldContent, "role")
                        .Where(r => !r.Equals("default", StringComparison.OrdinalIgnoreCase))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();
                    var afterRoles = new HashSet<string>(CsvColumnValues(newContent ?? "", "role"), StringComparer.OrdinalIgnoreCase);
                    var removed = beforeRoles.Where(r => !afterRoles.Contains(r)).ToList();
                    if (!removed.Any()) return;
                    if (!TORDEVAN.ConfigWriter.TryConfine(configRoot, relPath, out var csvFull, out _)) return;

                    var csvName = Path.GetFileName(csvFull);
                    // Only module files in the csv's own folder are checked, not its subfolders.
                    foreach (var jsonFile in Directory.GetFiles(Path.GetDirectoryName(csvFull), "*.json"))
                    {
                        string json;
                        try { json = File.ReadAllText(jsonFile); } catch { continue; }
                        var doc = JToken.Parse(json);
                        // A module references the csv when any task data row's $csv has the same
                        // file name; the folder part is ignored.
                        bool references = doc["task"] is JArray tasks && tasks.Any(t =>
                            t["data"] is JArray datas && datas.Any(x =>
                                string.Equals(Path.GetFileName((string)x["$csv"] ?? ""), csvName, StringComparison.OrdinalIgnoreCase)));
                        if (!references) continue;

                        // A role still declared through another task or another csv keeps its
                        // topics.
                        var stillDeclared = new HashSet<string>(CollectRoles(configRoot, json), StringComparer.OrdinalIgnoreCase);
                        var gone = removed.Where(r => !stillDeclared.Contains(r)).ToList();
                        if (!gone.Any()) continue;

                        // Forward slashes, so the relative path takes the same form the editor
                        // sends.
                        var rel = Path.GetRelativePath(configRoot, jsonFile).Replace('\\', '/');
                        TombstoneRoles(
                            TORDEVAN.ConfigEdit.ResolveModuleName(rel, json, configRoot),
                            ModuleUniqueId(configRoot, rel, (string)doc["id"]),
                            gone,
                            (string)doc["servers"]?.FirstOrDefault()?["project"]);
                        status.LogInformation($"Cleared retained role topics of {Path.GetFileName(jsonFile)} for removed role(s) {string.Join(", ", gone)}.");
                    }
                    return;
                }

                var removedRoles = RemovedRoles(configRoot, oldContent, newContent);
                if (!removedRoles.Any()) return;
                var old = JToken.Parse(oldContent);
                // Identity is taken from the old content, because the removed roles were published
                // under it.
                var module = TORDEVAN.ConfigEdit.ResolveModuleName(relPath, oldContent, configRoot);
                TombstoneRoles(
                    module,
                    ModuleUniqueId(configRoot, relPath, (string)old["id"]),
                    removedRoles,
                    (string)old["servers"]?.FirstOrDefault()?["project"]);
                status.LogInformation($"Cleared retained role topics of {module} for removed role(s) {string.Join(", ", removedRoles)}.");
            }
            catch (Exception ex)
            {
                status.LogDebug("Role tombstone skipped for " + relPath + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Roles a module declares, from its LIVE content: each task's "role" cell
        /// merged with the "role" column of every csv its data rows reference via
        /// "$csv". The default role is never listed.
        /// </summary>
        internal static List<string> CollectRoles(string configRoot, string jsonContent)
        {
            var roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Split a raw roles cell (comma/semicolon) into roles, dropping the default marker.
            void AddRoles(string raw)
            {
                // Example: "a; b,default" adds "a" and "b". Duplicates merge case-insensitively.
                foreach (var part in (raw ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    var r = part.Trim(); if (r.Length == 0 || r.Equals("default", StringComparison.OrdinalIgnoreCase)) continue;
                    roles.Add(r);
                }
            }

            try
            {
                var meta = JToken.Parse(jsonContent);
                if (meta?["task"] is JArray tasks)
                    foreach (var ta in tasks)
                    {
                        AddRoles((string)ta["role"]);
                        if (ta["data"] is JArray datas)
                            foreach (var da in datas)
                            {
                                var csv = (string)da["$csv"];
                                if (string.IsNullOrWhiteSpace(csv)) continue;
                                try
                                {
                                    // A $csv path is resolved against the config root, not the
                                    // module file's folder.
                                    if (TORDEVAN.ConfigWriter.TryConfine(configRoot, csv, out var cf2, out _) && File.Exists(cf2))
                                        foreach (var rv in CsvColumnValues(File.ReadAllText(cf2), "role")) AddRoles(rv);
                                }
                                catch { /* unreadable csv — skip it */ }
                            }
                    }
            }
            catch { /* unparsable body — the editor lints why */ }
            return roles.ToList();
        }

        /// <summary>
        /// Values of the named column in a csv — quote/escape aware (comma-heavy
        /// message templates are quoted and carry "" escapes), LF/CRLF normalized,
        /// blank lines skipped.
        /// </summary>
        internal static List<string> CsvColumnValues(string csvContent, string column)
        {
            var values = new List<string>();
            // CR characters are dropped everywhere, so CRLF and LF files read the same.
            var lines = (csvContent ?? "").Replace("\r", "").Split('\n');
            if (lines.Length == 0) return values;
            var header = SplitCsvLine(lines[0]);
            int idx = Array.FindIndex(header, h => string.Equals(h?.Trim(), column, StringComparison.OrdinalIgnoreCase));
            if (idx < 0) return values;
            for (int i = 1; i < lines.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i])) continue;
                var cols = SplitCsvLine(lines[i]);
                // Rows too short for the column are skipped rather than counted as blank.
                if (idx < cols.Length) values.Add(cols[idx]);
            }
            return values;
        }

        /// <summary>Quote/escape-aware CSV line split, keeping embedded commas in quoted fields.</summary>
        internal static string[] SplitCsvLine(string line)
        {
            var fields = new List<string>();
            var field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < (line?.Length ?? 0); i++)
            {
                char ch = line[i];
                if (quoted)
                {
                    if (ch == '"')
                    {
                        // Inside quotes, a doubled quote is one literal quote. Example:
                        // a,"b,""c""",d gives a | b,"c" | d.
                        if (i + 1 < line.Length && line[i + 1] == '"') { field.Append('"'); i++; }
                        else quoted = false;
                    }
                    else
                    {
                        field.Append(ch);
                    }
                }
                else if (ch == '"')
                {
                    // A quote anywhere in an unquoted field opens quoting; the quote itself is
                    // dropped.
                    quoted = true;
                }
                else if (ch == ',')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else
                {
                    field.Append(ch);
                }
            }
            // The last field is always added: "" gives one empty field, and "a," gives "a" and "".
            fields.Add(field.ToString());
            return fields.ToArray();
        }

        #endregion

    /// <summary>The project of the module file's first server, else the manager's own.</summary>
    private string ProjectForConfig(string relPath)
        {
            try
            {
                var c = Editor.ReadLive(relPath).content;
                var p = (string)JToken.Parse(c)["servers"]?.FirstOrDefault()?["project"];
                if (!string.IsNullOrWhiteSpace(p)) return p!;
            }
            catch { /* unreadable → fall back */ }
            // Fall back to this manager’s project.
            return config?.projects?.FirstOrDefault();
        }

        /// <summary>Service name from one resolved module + optional project and config file: dxplc_plant1@line1, …</summary>
        internal static string ServiceName(string module, string project, string cfgFileName)
        {
            var n = module?.Trim() ?? "";
            if (!string.IsNullOrEmpty(project)) n = n + "_" + project;
            if (!string.IsNullOrWhiteSpace(cfgFileName)) n = n + "@" + Path.GetFileNameWithoutExtension(cfgFileName).Replace(' ', '_').Replace('.', '_');
            return n;
        }

        /// <summary>dx-config svcState — live service state for a module file in module/service mode.</summary>
        private object HandleSvcState(string configRoot, string relPath, string reqId)
        {
            if (!TORDEVAN.ConfigWriter.TryConfine(configRoot, relPath, out var full, out var confineErr)) return new { req_id = reqId, ok = false, error = confineErr };
            var module = ResolveLiveModule(configRoot, relPath);
            if (string.IsNullOrWhiteSpace(module)) return new { req_id = reqId, ok = false, error = "no module name." };
            var mode = ResolveModeForConfig(full);
            // Console files report state "console" without querying sc.
            if (IsConsoleMode(mode)) return new { req_id = reqId, ok = true, mode, service = (string)null, state = "console" };
            var svc = ServiceName(module, ProjectForConfig(relPath), Path.GetFileName(full));
            return new { req_id = reqId, ok = true, mode, service = svc, state = QueryServiceState(svc) };
        }

		/// <summary>
        /// Service state is queried by calling sc rather than through the
        /// service-control API.
        /// Note: This function does not work on Linux
        /// </summary>
		private static string QueryServiceState(string serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName)) return "NotInstalled";
            // Consult the BASE name first; only when it is not installed look for
            // a generation-hash sibling of the same family.
            var exact = QueryServiceStateExact(serviceName);
            // The base name wins even when a family sibling is installed too.
            if (exact != "NotInstalled") return exact;
            var fam = FindFamilyServiceName(serviceName);
            return fam != null ? QueryServiceStateExact(fam) : "NotInstalled";
        }

        private static string QueryServiceStateExact(string serviceName)
        {
            if (string.IsNullOrWhiteSpace(serviceName)) return "NotInstalled";
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "sc.exe",
                    Arguments = $"query \"{serviceName}\"",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };
                using var p = System.Diagnostics.Process.Start(psi);
                var out1 = p.StandardOutput.ReadToEnd();
                var err1 = p.StandardError.ReadToEnd();
                // Both streams are read to the end before the wait, which is capped at 8 s.
                p.WaitForExit(8000);

                var combined = out1 + err1;
                // sc prints "does not exist" for an unknown service, in either stream; that text
                // is what maps to NotInstalled.
                if (combined.IndexOf("does not exist", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "NotInstalled";
                }

                // Parses lines such as "STATE : 4 RUNNING". RUNNING and STOPPED map to fixed
                // words, and other states are title-cased, for example STOP_PENDING gives
                // "Stop_pending".
                var m = System.Text.RegularExpressions.Regex.Match(out1, @"STATE\s*:\s*\d+\s+(\w+)");
                if (m.Success)
                {
                    var raw = m.Groups[1].Value;
                    if (raw.Equals("RUNNING", StringComparison.OrdinalIgnoreCase)) return "Running";
                    if (raw.Equals("STOPPED", StringComparison.OrdinalIgnoreCase)) return "Stopped";
                    return char.ToUpperInvariant(raw[0]) + raw.Substring(1).ToLowerInvariant();
                }
            }
            catch { /* sc.exe may not be available in all environments — unknown */ }
            // Unknown when sc could not run or printed no STATE line.
            return "Unknown";
        }

		/// <summary>
        /// Resolve the service name a family is ACTUALLY registered under: the base
        /// name when installed, else its generation-hash form. Every sc query/start/stop
        /// must target the installed name, not the optimistic base — otherwise a healthy
        /// generation service reads as "NotInstalled" and sc start gets 1060.
        /// </summary>
        internal static string ResolveInstalledServiceName(string baseName)
        {
            if (string.IsNullOrWhiteSpace(baseName)) return baseName;
            if (QueryServiceStateExact(baseName) != "NotInstalled") return baseName;
            return FindFamilyServiceName(baseName) ?? baseName;
        }

        /// <summary>
        /// An installed service in the same family as <paramref name="baseName"/>:
        /// its generation-hash form {base}_g&lt;hex&gt;.
        /// </summary>
        private static string FindFamilyServiceName(string baseName)
        {
            if (string.IsNullOrWhiteSpace(baseName)) return null;
            try
            {
                foreach (var svc in EnumerateServiceNames())
                {
                    // When several family members exist, the first in sc's listing wins.
                    if (svc.Equals(baseName, StringComparison.OrdinalIgnoreCase)) continue; // exact goes elsewhere
                    if (IsSameServiceFamily(svc, baseName)) return svc;
                }
            }
            catch { }
            return null;
        }

        private static List<string> EnumerateServiceNames()
        {
            var names = new List<string>();
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "sc",
                    Arguments = "query type= service state= all",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                };
                using var p = System.Diagnostics.Process.Start(psi);
                var outText = p.StandardOutput.ReadToEnd();
                p.WaitForExit(8000);
                foreach (var raw in outText.Split('\n'))
                {
                    var line = raw.Trim();
                    // sc lists each service as "SERVICE_NAME: <name>"; all other lines are
                    // ignored.
                    if (line.StartsWith("SERVICE_NAME:", StringComparison.OrdinalIgnoreCase))
                        names.Add(line.Substring("SERVICE_NAME:".Length).Trim());
                }
            }
            catch { /* sc unavailable — unknown */ }
            return names;
        }

        internal static bool IsSameServiceFamily(string candidate, string baseName)
        {
            if (string.IsNullOrEmpty(candidate) || string.IsNullOrEmpty(baseName)) return false;
            if (candidate.Equals(baseName, StringComparison.OrdinalIgnoreCase)) return true; // legacy unhashed install
            // Example: the base "dxplc_plant1@line1" has 18 characters, so a family member has 18
            // + 1 + 24 = 43: the base, "_", then the token.
            if (candidate.Length != baseName.Length + 1 + GenerationTokenLength) return false;
            if (!candidate.StartsWith(baseName + "_", StringComparison.OrdinalIgnoreCase)) return false;
            return IsGenerationToken(candidate.Substring(baseName.Length + 1));
        }

        internal static bool IsGenerationToken(string token)
        {
            if (string.IsNullOrEmpty(token) || token.Length != GenerationTokenLength) return false;
            // The token is "g" or "G" followed by 23 hex digits, in either case.
            if (token[0] != 'g' && token[0] != 'G') return false;
            for (int i = 1; i < token.Length; i++)
            {
                var c = char.ToLowerInvariant(token[i]);
                if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f')) return false;
            }
            return true;
        }

        // ---------------------------------------------------------------------
        // Mode resolution for a config path. The manager's CSV row wins, else
        // the per-module data entry, else the task-level default.
        private string ResolveModeForConfig(string fullConfigPath)
        {
            var task = config?.task?.FirstOrDefault();
            var cfgFile = Path.GetFileName(fullConfigPath);
            // The CSV is the source of truth for the manager: a blank mode cell means 'use the
            // project default', so a definitive CSV answer must NOT fall through to a stale
            // ManagerConfigData entry (which can still say 'console' after the cell is cleared).
            var csvMode = ReadManagerCsvMode(Path.GetDirectoryName(fullConfigPath), cfgFile);
            if (csvMode != null) return ResolveMode(csvMode, task?.mode);
            // Data entries match with or without ".json", so the name "a" matches "a.json".
            var datum = task?.dataVal?.FirstOrDefault(d => string.Equals(d.name, cfgFile, StringComparison.OrdinalIgnoreCase) || string.Equals(d.name + ".json", cfgFile, StringComparison.OrdinalIgnoreCase));
            return ResolveMode(datum?.mode, task?.mode);
        }

        internal static string ReadManagerCsvMode(string projectDir, string cfgFile)
        {
            try
            {
                // The csv is looked up in the config file's own folder.
                var csv = Path.Combine(projectDir ?? "", "dxmanager.csv");
                if (!File.Exists(csv)) return null;
                var lines = File.ReadAllLines(csv);
                if (lines.Length < 2) return null;
                var header = SplitCsvLine(lines[0]);
                int nameIdx = Array.FindIndex(header, h => string.Equals(h.Trim(), "name", StringComparison.OrdinalIgnoreCase));
                int modeIdx = Array.FindIndex(header, h => string.Equals(h.Trim(), "mode", StringComparison.OrdinalIgnoreCase));
                // Without a name or mode column there is no answer, and the data entries decide.
                if (nameIdx < 0 || modeIdx < 0) return null;
                for (int i = 1; i < lines.Length; i++)
                {
                    if (string.IsNullOrWhiteSpace(lines[i])) continue;
                    var cols = SplitCsvLine(lines[i]);
                    // The first matching row wins. A row too short for the mode cell yields "",
                    // which still stops the fallback.
                    if (nameIdx < cols.Length && SameConfigName(cols[nameIdx], cfgFile))
                        return modeIdx < cols.Length ? cols[modeIdx].Trim() : "";
                }
            }
            catch { /* unreadable/absent config — no answer */ }
            return null; // no CSV/row — caller may legitimately consult the fallback source
        }

        /// <summary>CSV/tag names may omit a ".json" suffix; compare them extension-blind.</summary>
        internal static bool SameConfigName(string a, string b)
        {
            // Example: " a.JSON " and "A" compare equal; only one trailing ".json" is stripped.
            string strip(string x) { x = (x ?? "").Trim(); return x.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? x.Substring(0, x.Length - 5) : x; }
            return string.Equals(strip(a), strip(b), StringComparison.OrdinalIgnoreCase);
        }

        // ---------------------------------------------------------------------

        private (bool ok, string content, string error) HandleDefaults(string moduleType)
        {
            // The shipped template for the module type, from templates/ next to the binary.
            var type = (moduleType ?? "").Trim();
            if (type.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) type = type.Substring(0, type.Length - 5);
            if (!TORDEVAN.ConfigEdit.IsSafeModuleName(type)) return (false, null, "invalid module type");

            var templateFile = Path.Combine(AppContext.BaseDirectory, "templates", type + ".json");
            if (!File.Exists(templateFile)) return (false, null, $"no default template for '{type}'");

            string text;
            try { text = File.ReadAllText(templateFile); }
            catch (Exception ex) { return (false, null, ex.Message); }

            // A BOM and leading whitespace are removed. Only the first remaining character is
            // checked; the body is not parsed here.
            var body = (text ?? "").TrimStart('\uFEFF', ' ', '\r', '\n', '\t');
            if (!body.StartsWith("{")) return (false, null, $"template '{type}.json' is not a JSON object");
            return (true, body, null);
        }

        private int RunToCompletion(string fileName, string arguments, int timeoutMs = 30000, string workingDir = null)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = string.IsNullOrWhiteSpace(workingDir) ? AppContext.BaseDirectory : workingDir,
                };
                using var proc = Process.Start(psi);
                if (proc == null) return -1;
                // stderr is drained asynchronously while stdout is read, so a child filling either
                // pipe cannot stall.
                var errTask = proc.StandardError.ReadToEndAsync();
                proc.StandardOutput.ReadToEnd();
                var stdErr = errTask.GetAwaiter().GetResult();
                // On timeout (30 s by default) the tree is killed and -1 is returned, the same
                // value as a start failure. sc callers see it as an ordinary non-zero code.
                if (!proc.WaitForExit(timeoutMs))
                {
                    try { proc.Kill(entireProcessTree: true); } catch { /* ignore */ }
                    return -1;
                }
                // A failed command's stderr is the only record of why — surface it.
                if (proc.ExitCode != 0 && !string.IsNullOrWhiteSpace(stdErr))
                {
                    status.LogWarning($"{Path.GetFileName(fileName)} {arguments} -> {proc.ExitCode}: {stdErr.Trim()}");
                }
                return proc.ExitCode;
            }
            catch (Exception ex)
            {
                status.LogError($"{Path.GetFileName(fileName)} {arguments}: {ex.Message}");
                return -1;
            }
        }

        private (int code, string stdout) RunCapture(string fileName, string arguments, int timeoutMs = 15000)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    WorkingDirectory = AppContext.BaseDirectory,
                };
                using var proc = Process.Start(psi);
                if (proc == null) return (-1, "");
                var stdOut = proc.StandardOutput.ReadToEnd();
                var stdErr = proc.StandardError.ReadToEnd();
                if (!proc.WaitForExit(timeoutMs))
                {
                    try { proc.Kill(entireProcessTree: true); } catch { /* ignore */ }
                    return (-1, "");
                }
                // A FAILED command's stderr is the only record of WHY (wrong flag,
                // missing elevation, no session) — surface it, don’t swallow it.
                if (proc.ExitCode != 0 && !string.IsNullOrWhiteSpace(stdErr))
                {
                    status.LogWarning($"{Path.GetFileName(fileName)} {arguments} -> {proc.ExitCode}: {stdErr.Trim()}");
                }
                return (proc.ExitCode, stdOut);
            }
            catch (Exception ex)
            {
                status.LogError($"{Path.GetFileName(fileName)} {arguments}: {ex.Message}");
                return (-1, "");
            }
        }

        // ---------------------------------------------------------------------

        #region Embedded broker

        private async Task StartMQTTServer(CancellationToken token)
        {
            string[] args = System.Array.Empty<string>();
            try
            {
                var projectDir = Path.GetDirectoryName(cmdline.config);
                var webHost = CreateHostBuilder(args, config, status, projectDir!).Build();
                // Run blocks for the host's whole lifetime and returns only on shutdown.
                webHost.Run();
            }
            catch (Exception ex)
            {
                status.LogError($"Embedded broker failed to start (port {config.task?.FirstOrDefault()?.tcpip}/{config.task?.FirstOrDefault()?.websocket} already in use?): {ex.Message}");
            }

            // keep the task alive
            await Task.Delay(1000, token);
        }

        private static IHostBuilder CreateHostBuilder(string[] args, ManagerConfig config, Status status, string path) =>
            Host.CreateDefaultBuilder(args)
           .ConfigureLogging((context, logging) =>
           {
               // Silence the Host's own console logger; this module logs
               // through its own Status instead.
               logging.ClearProviders();
           })
               .ConfigureWebHostDefaults(webBuilder =>
               {
                   try
                   {
                       #region Configu
                       var t = config.task.FirstOrDefault();
                       int TcpIp = 3881;
                       // Ports outside 1..65535, including an unset 0, fall back to 3881; the
                       // websocket port likewise falls back to 4881.
                       if ((t.tcpip >= 1) && (t.tcpip <= 65535))
                       {
                           TcpIp = t.tcpip;
                       }

                       int WebSocket = 4881;
                       if ((t.websocket >= 1) && (t.websocket <= 65535))
                       {
                           WebSocket = t.websocket;
                       }

                       List<MQTTUser> userlist = new();
                       // file may have only a filename
                       var pwd = t.pwdFile;
                       pwd = File.Exists(pwd) ? pwd : Path.Combine(path, pwd);
                       if (File.Exists(pwd))
                       {
                           var lines = File.ReadLines(pwd);
                           foreach (var line in lines)
                           {
                               // Split at the first colon: "bob:pa:ss" gives user "bob" and
                               // password "pa:ss". Lines without a colon are skipped.
                               string[] parts = line.Split(':', 2);
                               if (parts.Length == 2)
                               {
                                   userlist.Add(new MQTTUser
                                   {
                                       username = parts[0],
                                       password = parts[1]
                                   });
                               }
                           }
                       }

                       // Fail CLOSED: if a password file is configured but no users
                       // loaded, connections are refused rather than falling open to anonymous.
                       bool requireAuth = !string.IsNullOrWhiteSpace(t.pwdFile);
                       if (requireAuth && userlist.Count == 0)
                              status.LogError("Password file '{0}' is configured but no valid users were loaded; the broker will reject all connections (fail closed).", t.pwdFile);

                       var cert = t.cert;
                       bool useTls = !string.IsNullOrWhiteSpace(cert);
                       X509Certificate2 certificate = new();
                       if (!string.IsNullOrWhiteSpace(cert))
                       {
                           // A leading "./" or ".\" is removed, and the separators are converted
                           // for this OS.
                           if (cert.StartsWith("./") || cert.StartsWith(@".\"))
                           {
                               cert = cert.Substring(2);
                               cert = cert.Replace('/', Path.DirectorySeparatorChar);
                           }
                           // The current folder is tried first, then the program folder; unlike
                           // the password file, the project folder is not tried.
                           var fullpath = File.Exists(cert) ? Path.GetFullPath(cert) : Path.Combine(AppContext.BaseDirectory, cert);
                           if (File.Exists(fullpath))
                           {
                               certificate = new X509Certificate2(fullpath, "", X509KeyStorageFlags.Exportable);
                           }
                       }
                       #endregion

                       #region Kestrel
                       webBuilder.UseKestrel(o => //KestrelServerOptions
                       {
                           // TLS: the TCP port is served encrypted by MQTTnet's own endpoint (below).
                           if (!useTls)
                           {
                               // Without TLS, Kestrel serves MQTT on the TCP port. With TLS, that
                               // port is left to MQTTnet's encrypted endpoint, so the two never
                               // bind it twice.
                               o.ListenAnyIP(TcpIp, l =>
                               {
                                   l.UseMqtt();
                               });
                           }
                           status.LogSuccess($"Opening ipv4 listen socket on port {TcpIp}.");

                           if (useTls)
                           {
                               // The websocket port carries HTTP(S); MQTT reaches it through the
                               // connection handler mapped in Startup.
                               o.ListenAnyIP(WebSocket, l => l.UseHttps(certificate));
                           }
                           else
                           {
                               o.ListenAnyIP(WebSocket);
                           }

                           status.LogSuccess($"Opening websockets listen socket on port {WebSocket}.");
                       });

                       webBuilder.ConfigureServices((hostContext, services) =>
                       {
                           if (useTls)
                           {
                               services
                                    .AddHostedMqttServer(mqttServer => mqttServer.WithConnectionBacklog(100)
                                                            .WithRemoteCertificateValidationCallback((obj, cert, chain, ssl) =>
                                                                ssl == SslPolicyErrors.None || ssl == SslPolicyErrors.RemoteCertificateNotAvailable)
                                                            .WithoutDefaultEndpoint()
                                                            .WithEncryptedEndpoint()
                                                            .WithEncryptedEndpointPort(TcpIp)
                                                            .WithEncryptionCertificate(certificate)
                                                            .WithEncryptionSslProtocol(SslProtocols.Tls12)
                                    )
                                    .AddMqttTcpServerAdapter()
                                    .AddMqttConnectionHandler();
                           }
                           else
                           {
                               services
                                    .AddHostedMqttServer(
                                        mqttServer => mqttServer
                                        .WithConnectionBacklog(100)
                                        .WithoutDefaultEndpoint()
                                    )
                                    .AddMqttConnectionHandler();
                           }

                           services.AddSingleton(status);
                           // Users live in a singleton the MQTT auth callback
                           // reads on every connect.
                           services.AddSingleton(userlist);
                           services.AddSingleton(new MqttAuthPolicy { RequireAuth = requireAuth });
                       })
                        .UseStartup<Startup>();
                       #endregion
                   }
                   catch (Exception ex)
                   {
                       status.LogException(ex, "Failed to start mqtt broker");
                   }
               });

        

        /// <summary>
        /// Decide whether an MQTT client may connect. A plain function with the
        /// users passed as a parameter, so the list a client is judged against
        /// is explicit. requireAuth true + an empty user list = reject all.
        /// </summary>
		internal static bool IsAuthorizedClient(bool requireAuth, List<MQTTUser> users, string username, string password)
        {
            // Username and password are compared exactly (ordinal). A listed pair always admits,
            // even with requireAuth false; anyone else is admitted only when requireAuth is false.
            if (users != null)
            {
                foreach (var user in users)
                    if (username == user.username && password == user.password)
                        return true;
            }
            return !requireAuth;
        }

        public class Startup
        {
            private Status status;
            private List<MQTTUser> MQTTUser { get; set; }
            private bool RequireAuth { get; set; }
            // This method gets called by the runtime. Use this method to add services to the container.
			public void ConfigureServices(IServiceCollection services)
            {
                services.AddConnections();
            }

            public void Configure(IApplicationBuilder app, IWebHostEnvironment env, Status status,
                                  List<MQTTUser> userlist, MqttAuthPolicy authPolicy)
            {
                this.status = status;
                this.MQTTUser = userlist;
                this.RequireAuth = authPolicy.RequireAuth;

                app.UseRouting();

                app.UseEndpoints(endpoints =>
                {
                    endpoints.MapConnectionHandler<MqttConnectionHandler>(
                        "",
                        httpConnectionDispatcherOptions => httpConnectionDispatcherOptions.WebSockets.SubProtocolSelector =
                            protocolList => protocolList.FirstOrDefault() ?? string.Empty);
                });

                app.UseMqttServer(mqttServer =>
                {
                    // Users are read from the injected singleton. A configured
                    // RequireAuth policy with no loaded users refuses every connection.
                    mqttServer.ValidatingConnectionAsync += e =>
                    {
                        if (!IsAuthorizedClient(RequireAuth, MQTTUser, e.UserName, e.Password))
                            e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
                        return Task.CompletedTask;
                    };
                    mqttServer.ClientConnectedAsync += e =>
                    {
                        OnConnected(e);
                        return Task.CompletedTask;
                    };
                    mqttServer.ClientDisconnectedAsync += e =>
                    {
                        OnDisconnected(e);
                        return Task.CompletedTask;
                    };
                });
            }

            private void OnConnected(ClientConnectedEventArgs e)
            {
                // on windows only
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                    System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    status.LogTrace("Client[{0}] is connected.", e.ClientId);
                }
            }

            private void OnDisconnected(ClientDisconnectedEventArgs e)
            {
                // on windows only
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                    System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    status.LogTrace("Client[{0}] is disconnected.", e.ClientId);
                }
            }
        }
        #endregion
        #endregion
    }
}
