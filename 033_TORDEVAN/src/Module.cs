using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace TORDEVAN
{
    /// <summary>
    /// Entry point of every DX module program: parses the switches, writes the default
    /// configuration when it is missing, installs/uninstalls the service, else runs the host.
    /// </summary>
    public static class Module
    {
        public static string ProductName =>
            Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? ProcessName;

        public static string ProductVersion =>
            Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "";

        public static string ProcessPath => Environment.ProcessPath;

        public static string ProcessName => Path.GetFileNameWithoutExtension(ProcessPath);

        //  Icon of the program for the config editor (ConfigTag's $cfg.meta): these builds embed none.
        public static string ProcessIconBase64 => null;

        public static async Task Start<T>(object defaultJson, string description, string[] args) where T : class, IHostedService
        {
            var host = Common.CreateHostBuilder<T>(args).Build();
            var cmdline = host.Services.GetRequiredService<CommandLineOption>();

            Console.WriteLine($"DX {ProcessName} version {ProductVersion} {description}");
            DisplayCommandLineInfo(cmdline);

            if (cmdline.mode != OperatingMode.UninstallService && (!File.Exists(cmdline.config) || string.IsNullOrWhiteSpace(Common.ReadFile(cmdline.config, System.Text.Encoding.UTF8))))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cmdline.config));
                JsonFile.SerializeObjectToFile(defaultJson, cmdline.config);
                Console.WriteLine("  Default configuration file " + cmdline.config + " created.");
                Console.WriteLine();
            }

            switch (cmdline.mode)
            {
                case OperatingMode.InstallService:
                case OperatingMode.InstallStartService:
                case OperatingMode.UninstallService:
                    var install = cmdline.mode != OperatingMode.UninstallService;
                    if (Common.IsWindows())
                    {
                        var ssInfo = GetServiceConfig(cmdline, ProcessName, "DX " + ProcessName);
                        ssInfo.desc = description;
                        if (install)
                            new ServiceInstaller(ssInfo).Install(cmdline.mode == OperatingMode.InstallStartService);
                        else
                            new ServiceInstaller(ssInfo).Uninstall();
                    }
                    else
                    {
                        var info = new ProcessStartInfo { FileName = "dxservice", UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(cmdline.config)) };
                        foreach (var arg in new[] { install ? "start" : "stop", ProcessName, Path.GetFileName(cmdline.config), cmdline.generation })
                            if (!string.IsNullOrEmpty(arg)) info.ArgumentList.Add(arg);
                        try { Process.Start(info)?.WaitForExit(); }
                        catch (Exception e) { Console.WriteLine("Failed to run dxservice: " + e.Message); }
                    }
                    return;
            }
            await host.RunAsync();
        }

        public static string ModuleName(ModuleType module, string addin)
        {
            return string.IsNullOrWhiteSpace(addin) ? module.ToString() : addin;
        }

        public static ServiceInstallerConfig GetServiceConfig(CommandLineOption cmdline, string addin, string displayName)
        {
            if (cmdline == null || string.IsNullOrWhiteSpace(cmdline.config))
                return null;
            return new ServiceInstallerConfig
            {
                verbose = cmdline.verbose,
                generation = cmdline.generation,
                cfgpath = Path.GetFullPath(cmdline.config),
                binpath = ProcessPath,
                autoStart = cmdline.autostart,
                dispname = displayName,
                desc = addin,
                credential = new ServiceInstallerCredential(ServiceCredential.LocalSystem)
            };
        }

        public static bool IsServiceRunning(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;
            try
            {
                var psi = Common.IsWindows()
                    ? new ProcessStartInfo("sc", $"query \"{name.Replace("\"", "")}\"")
                    : new ProcessStartInfo("systemctl", $"is-active \"{name.Replace("\"", "")}\"");
                psi.UseShellExecute = false;
                psi.RedirectStandardOutput = true;
                using var p = Process.Start(psi);
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return Common.IsWindows() ? output.Contains("RUNNING") : output.Trim() == "active";
            }
            catch
            {
                return false;
            }
        }

        public static void DisplayCommandLineInfo(CommandLineOption cmdline)
        {
            Console.WriteLine($"  config  : {cmdline?.config}");
            Console.WriteLine($"  verbose : {cmdline?.verbose}");
            Console.WriteLine($"  mode    : {cmdline?.mode}");
            if (!string.IsNullOrEmpty(cmdline?.generation))
                Console.WriteLine($"  id      : {cmdline.generation}");
            Console.WriteLine();
        }

        public static void WriteOptionDescriptions(string title, Mono.Options.OptionSet options, List<string> hidden)
        {
            Console.WriteLine(title + ".");
            Console.WriteLine();
            Console.WriteLine("Options:");
            var visible = new Mono.Options.OptionSet();
            foreach (var option in options.Where(o => hidden == null || !o.GetNames().Any(hidden.Contains)))
                visible.Add(option);
            visible.WriteOptionDescriptions(Console.Out);
        }

        /// <summary>
        /// Routes received tags: licence tags to the status log (a licence stop becomes a stop
        /// command), config tags to the setting handler, command tags to the command handler,
        /// everything else to the change handler.
        /// </summary>
        public static void ProcessData(ModuleType module, string addin, List<TagData> data, Status status,
            Action<List<TagData>> cmd, Action<List<TagData>> setting, Action<List<TagData>> change, string metaName = null)
        {
            if (data == null || !data.Any())
                return;

            var licenseTags = Common.LicenseTags();
            var license = data.Where(x => licenseTags.Contains(x.Name)).ToList();
            foreach (var x in license)
            {
                if (x.Name == "$sys.license.stop")
                    cmd?.Invoke(new List<TagData> { new TagData(Common.CommandTag(module, addin), x.Timestamp, 0L) });
                else
                    status?.LogLicense(x.Name, x.Value?.ToString());
            }

            var configTag = Common.ConfigTag(module, addin);
            var commandTags = new List<string> { Common.CommandTag(module, addin) };
            if (!string.IsNullOrWhiteSpace(metaName))
                commandTags.Add(Common.CommandTag(ModuleType.Addin, metaName));
            bool IsCommand(TagData x) => commandTags.Any(c => x.Name == c || x.Name.StartsWith(c + "."));

            var settings = data.Where(x => x.Name == configTag).ToList();
            var commands = data.Where(x => IsCommand(x)).ToList();
            var changes = data.Where(x => !license.Contains(x) && !settings.Contains(x) && !commands.Contains(x) && !x.Name.Contains('|')).ToList();

            if (settings.Any())
                setting?.Invoke(settings);
            if (commands.Any())
                cmd?.Invoke(commands);
            if (changes.Any())
                change?.Invoke(changes);
        }
    }
}
