using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace TORDEVAN
{
    /// <summary>
    /// Shared helpers of the framework: platform, roles, server urls, tag names, paths, files,
    /// crash dumps, config validation and the generic host every module runs in.
    /// </summary>
    public static class Common
    {
        public static class Constant
        {
            public const string DEFAULTCSV_FILENAME = "default.csv";
        }

        public class ConfigValidationError
        {
            public string Path { get; set; }
            public string Message { get; set; }
            public bool Blocking { get; set; }
        }

        private static readonly char[] InvalidRoleChars = { '/', '\\', '+', '#', ':', '*', '?', '"', '<', '>', '|' };
        private static readonly char[] InvalidTagChars = { '/', '\\', '+', '#', '*', '?', '"', ',', '|', '$' };

        public static bool IsWindows()
        {
            return RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
        }

        #region roles
        //  Data without a role: none given, or the "NoRole" partition.
        public static bool IsNoRole(string role)
        {
            return string.IsNullOrWhiteSpace(role) || role == "NoRole";
        }

        //  A role is a single plain name: it becomes a topic level and a folder name.
        public static bool IsValidRoleName(string role)
        {
            return !string.IsNullOrWhiteSpace(role) && !role.Contains("..") && role.IndexOfAny(InvalidRoleChars) < 0;
        }
        #endregion

        #region servers and tags
        //  "host", "host:port" or "scheme://host[:port][/path]"; the port defaults to defaultPort.
        public static bool ReadServerSetting(string url, out string host, out int port, int defaultPort)
        {
            host = "";
            port = defaultPort;
            if (string.IsNullOrWhiteSpace(url)) return false;

            var s = url.Trim();
            var scheme = s.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) s = s.Substring(scheme + 3);
            var slash = s.IndexOf('/');
            if (slash > 0) s = s.Substring(0, slash);

            var colon = s.LastIndexOf(':');
            if (colon < 0)
            {
                host = s;
                return true;
            }
            host = s.Substring(0, colon);
            return int.TryParse(s.Substring(colon + 1), out port);
        }

        //  Local broker (mosquitto) and local manager: the servers of a config that names none.
        public static List<BaseConfigServerJson> GetServers()
        {
            return new List<BaseConfigServerJson>
            {
                new BaseConfigServerJson { url = "127.0.0.1:1883" },
                new BaseConfigServerJson { url = "127.0.0.1:3881" }
            };
        }

        //  System tags "$tordevan.<kind>[.<addin>]"; without addin the tag is addressed to every module.
        public static string CommandTag(ModuleType module, string addin = "")
        {
            return SysTag("command", addin);
        }

        public static string ConfigTag(ModuleType module, string addin = "")
        {
            return SysTag("config", addin);
        }

        public static string StatusTag(ModuleType module, string addin)
        {
            return SysTag("status", addin);
        }

        public static string PropTag(ModuleType module, string addin)
        {
            return SysTag("prop", addin);
        }

        private static string SysTag(string kind, string addin)
        {
            return string.IsNullOrWhiteSpace(addin) ? "$tordevan." + kind : "$tordevan." + kind + "." + addin;
        }

        //  Published tag name "<moduleId>.<taskId>.<name>".
        public static string ComposeTagName(string moduleId, string taskId, string name)
        {
            return string.Join(".", new[] { moduleId, taskId, name }.Where(x => !string.IsNullOrEmpty(x)));
        }

        //  Replaces characters a tag name cannot hold (topic wildcards/levels, csv delimiters, role mark).
        public static void GetValidTagName(ref string name)
        {
            if (string.IsNullOrEmpty(name)) return;
            var chars = name.Trim().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (char.IsWhiteSpace(chars[i]) || char.IsControl(chars[i]) || InvalidTagChars.Contains(chars[i]))
                    chars[i] = '_';
            }
            name = new string(chars);
        }

        //  Licence tags emitted by Tag to its data callback.
        public static List<string> LicenseTags()
        {
            var tags = new List<string> { "$sys.license", "$sys.license.stop" };
            tags.AddRange(new[] { "success", "failed", "info", "warning", "debug", "detailed", "alarm", "exception", "migration" }
                .Select(x => "$sys.license.state." + x));
            return tags;
        }
        #endregion

        //  Delay (ms) to the next period boundary counted from lastTick; a boundary closer than min is skipped.
        public static int GetConsistentDelay(long lastTick, long nowTick, int period, int min)
        {
            var elapsed = (nowTick - lastTick) / TimeSpan.TicksPerMillisecond;
            var delay = period - (int)(elapsed % period);
            return delay < min ? delay + period : delay;
        }

        #region paths and files
        //  Machine-wide product folder (ProgramData\Lanvilor\DX, /var/lib/lanvilor/dx) plus sub.
        public static string GetAppDataPath(string sub)
        {
            var root = IsWindows()
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanvilor", "DX")
                : "/var/lib/lanvilor/dx";
            return Path.Combine(root, sub ?? "");
        }

        //  Data folder of a task: the url, relative to the config folder, or <config folder>/<defaultFolder>.
        public static string GetDataPathFromConfigPath(string url, string srcPath, string defaultFolder)
        {
            var dir = Path.GetDirectoryName(Path.GetFullPath(srcPath));
            if (string.IsNullOrWhiteSpace(url)) return Path.Combine(dir, defaultFolder);
            return Path.IsPathFullyQualified(url) ? url : Path.GetFullPath(url, dir);
        }

        //  Reads a file another process may hold open for writing.
        public static string ReadFile(string path, Encoding encoding)
        {
            using var reader = ReadFileStream(path, encoding);
            return reader.ReadToEnd();
        }

        public static TextReader ReadFileStream(string path, Encoding encoding)
        {
            return new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), encoding);
        }

        //  Appends an exception report to the module's daily crash dump (gzip members) under the app data path.
        public static void WriteDmpz(string moduleName, Exception ex, string text)
        {
            try
            {
                var name = string.Concat((moduleName ?? "dx").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
                var dir = GetAppDataPath("dump");
                Directory.CreateDirectory(dir);
                var file = Path.Combine(dir, $"{name}-{DateTime.Now:yyyyMMdd}.dmpz");
                using var gz = new GZipStream(new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read), CompressionLevel.Optimal);
                using var writer = new StreamWriter(gz, new UTF8Encoding(false));
                writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {Module.ProcessName} {Module.ProductVersion} pid {Environment.ProcessId}");
                if (!string.IsNullOrWhiteSpace(text)) writer.WriteLine(text);
                writer.WriteLine(ex);
                writer.WriteLine();
            }
            catch
            {
            }
        }
        #endregion

        //  Runs a command line without window and waits for its end.
        public static void CreateProcess(string file, string args)
        {
            using var process = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, CreateNoWindow = true });
            process?.WaitForExit();
        }

        #region config validation
        //  Checks a json config against a JSON schema (type, enum, required, properties, items).
        public static List<ConfigValidationError> ValidateJsonConfig(string content, string schemaContent)
        {
            var errors = new List<ConfigValidationError>();
            JToken doc;
            try
            {
                doc = JToken.Parse(JsonFile.DeserializeJsonES6(content ?? ""));
            }
            catch (Exception ex)
            {
                errors.Add(new ConfigValidationError { Path = "$", Message = "Invalid JSON: " + ex.Message, Blocking = true });
                return errors;
            }
            CheckJson(doc, ParseSchema(schemaContent), "$", errors);
            return errors;
        }

        private static void CheckJson(JToken value, JToken schema, string path, List<ConfigValidationError> errors)
        {
            if (schema is not JObject s) return;

            var types = s["type"] is JArray ta ? ta.Select(t => (string)t).ToList()
                : s["type"] != null ? new List<string> { (string)s["type"] } : null;
            if (types != null && !types.Any(t => IsJsonType(value, t)))
            {
                errors.Add(new ConfigValidationError { Path = path, Message = $"{path} must be {string.Join(" or ", types)}.", Blocking = true });
                return;
            }
            if (s["enum"] is JArray values && !values.Any(x => JToken.DeepEquals(x, value)))
                errors.Add(new ConfigValidationError { Path = path, Message = $"{path} must be one of {values.ToString(Newtonsoft.Json.Formatting.None)}.", Blocking = true });

            if (value is JObject obj)
            {
                if (s["required"] is JArray required)
                {
                    foreach (var name in required.Select(x => (string)x).Where(x => obj[x] == null))
                        errors.Add(new ConfigValidationError { Path = path + "." + name, Message = $"{path}.{name} is required.", Blocking = true });
                }
                if (s["properties"] is JObject props)
                {
                    foreach (var p in props.Properties().Where(p => obj[p.Name] != null))
                        CheckJson(obj[p.Name], p.Value, path + "." + p.Name, errors);
                }
            }
            else if (value is JArray array && s["items"] is JObject items)
            {
                for (int i = 0; i < array.Count; i++)
                    CheckJson(array[i], items, $"{path}[{i}]", errors);
            }
        }

        private static bool IsJsonType(JToken value, string type)
        {
            return type switch
            {
                "object" => value.Type == JTokenType.Object,
                "array" => value.Type == JTokenType.Array,
                "string" => value.Type == JTokenType.String,
                "integer" => value.Type == JTokenType.Integer,
                "number" => value.Type == JTokenType.Integer || value.Type == JTokenType.Float,
                "boolean" => value.Type == JTokenType.Boolean,
                "null" => value.Type == JTokenType.Null,
                _ => true
            };
        }

        //  Checks a csv config against its schema's properties.columns (field, type, required).
        public static List<ConfigValidationError> ValidateCsvConfig(string content, string schemaContent)
        {
            var errors = new List<ConfigValidationError>();
            if (ParseSchema(schemaContent)?["properties"]?["columns"] is not JArray columns) return errors;

            static string Key(string header) => (header ?? "").ToLower().Trim().Replace(" ", "_");
            try
            {
                using var parser = new CsvParser(new StringReader(content ?? ""), new CsvConfiguration(CultureInfo.InvariantCulture));
                var header = parser.Read() ? parser.Record.Select(Key).ToList() : new List<string>();
                var checks = columns.OfType<JObject>()
                    .Select(c => (field: (string)c["field"], type: (string)c["type"], required: (bool?)c["required"] == true))
                    .Where(c => !string.IsNullOrWhiteSpace(c.field)).ToList();

                foreach (var c in checks.Where(c => c.required && !header.Contains(Key(c.field))))
                    errors.Add(new ConfigValidationError { Path = c.field, Message = $"Column '{c.field}' is missing.", Blocking = true });

                while (parser.Read())
                {
                    var record = parser.Record;
                    if (record.All(string.IsNullOrWhiteSpace)) continue;
                    foreach (var c in checks)
                    {
                        var idx = header.IndexOf(Key(c.field));
                        if (idx < 0) continue;
                        var val = idx < record.Length ? record[idx].Trim() : "";
                        var where = $"row {parser.Row}, {c.field}";
                        if (val.Length == 0)
                        {
                            if (c.required)
                                errors.Add(new ConfigValidationError { Path = where, Message = $"{where}: a value is required.", Blocking = true });
                        }
                        else if ((c.type == "number" && !double.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                            || (c.type == "boolean" && !bool.TryParse(val, out _)))
                        {
                            errors.Add(new ConfigValidationError { Path = where, Message = $"{where}: '{val}' is not a {c.type}.", Blocking = true });
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add(new ConfigValidationError { Path = "", Message = "Invalid CSV: " + ex.Message, Blocking = true });
            }
            return errors;
        }

        private static JToken ParseSchema(string schemaContent)
        {
            try
            {
                return JToken.Parse(schemaContent ?? "");
            }
            catch
            {
                return null;
            }
        }
        #endregion

        #region host
        //  The generic host of a module: command line option, DX loggers and the module as hosted service.
        //  The DX switches are not handed to the host: its command line provider rejects "-x=" switches.
        public static IHostBuilder CreateHostBuilder<T>(string[] args) where T : class, IHostedService
        {
            var cmdline = ParseCommandLine(args);
            var logFolder = Path.Combine(Path.GetDirectoryName(cmdline.config), "log");
            var logDebug = cmdline.verbose >= 2;

            var builder = Host.CreateDefaultBuilder()
                .ConfigureLogging(logging =>
                {
                    logging.ClearProviders();
                    logging.SetMinimumLevel(LogLevel.Trace);
                    logging.AddFilter("Microsoft", LogLevel.Warning);
                    logging.AddProvider(new DxConsoleLoggerProvider(LogLevel.Trace, logDebug));
                    logging.AddProvider(new DxFileLoggerProvider(LogLevel.Trace, logFolder, Module.ProcessName));
                    logging.AddProvider(new DxStatusHistoryLoggerProvider(LogLevel.Trace, logDebug));
                })
                .ConfigureServices(services =>
                {
                    services.AddSingleton(cmdline);
                    services.AddHostedService<T>();
                });
            //  -s=s: the Windows service manager runs the host; it needs the service lifetime.
            return cmdline.mode == OperatingMode.Service && IsWindows() ? builder.UseWindowsService() : builder;
        }

        //  -c=<config> (or a bare path), -v=<verbose>, -s=<c|s|i|1|u>, -g=<generation>, -a=<1|0>.
        //  The config defaults to <process name>.json in the working folder.
        private static CommandLineOption ParseCommandLine(string[] args)
        {
            var option = new CommandLineOption();
            string config = null;
            foreach (var arg in args ?? Array.Empty<string>())
            {
                if (!arg.StartsWith("-"))
                {
                    config = arg;
                    continue;
                }
                var eq = arg.IndexOf('=');
                if (eq < 0) continue;
                var key = arg.Substring(0, eq).TrimStart('-');
                var val = arg.Substring(eq + 1).Trim('"');
                switch (key)
                {
                    case "c": config = val; break;
                    case "v": if (int.TryParse(val, out var v)) option.verbose = v; break;
                    case "g": option.generation = val; break;
                    case "a": option.autostart = val != "0" && !val.Equals("false", StringComparison.OrdinalIgnoreCase); break;
                    case "s":
                        option.mode = val switch
                        {
                            "s" => OperatingMode.Service,
                            "i" or "1" => OperatingMode.InstallStartService,
                            "u" => OperatingMode.UninstallService,
                            _ => OperatingMode.Console
                        };
                        break;
                }
            }
            option.config = Path.GetFullPath(string.IsNullOrWhiteSpace(config) ? Module.ProcessName + ".json" : config);
            return option;
        }
        #endregion
    }
}
