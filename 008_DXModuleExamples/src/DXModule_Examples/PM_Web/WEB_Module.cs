/*
 * Runs an ASP.NET Core web server as a module that serves static files. ModuleBuilder copies the
 * config, status and absolute config path into static fields, and StartTask then builds and runs
 * the host. The host creates Startup itself, so Startup and the Kestrel options reach module state
 * only through those statics. Kestrel listens on the host's IPv4 addresses plus localhost. Files
 * come from a folder resolved against the config file's directory, and the web root is also
 * mounted under /demo. Startup.Configure stores the application lifetime, which StopTask and
 * WaitForExclusiveResourceRelease use to stop the host and wait for it.
 */
using System;
using System.Collections.Generic;

using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using TORDEVAN;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Xml;

using Newtonsoft.Json.Linq;
using System.Net.Sockets;
using System.Net;
using System.Net.NetworkInformation;

using Microsoft.Extensions.Options;
using System.Diagnostics;
using System.Text.Json.Nodes;


namespace dxweb
{
    public class WEB_Module : DXModule<WebConfig, WebConfigTask, WebConfigJson, WebConfigTaskJson>
    {
        /// <summary>
        /// Static copies assigned in ModuleBuilder; CreateHostBuilder, the Kestrel options lambda
        /// and Startup all read them, so ModuleBuilder must run before the host is built.
        /// </summary>
        static WebConfig webconfig;
        static Status webstatus;
        /// <summary>
        /// Assigned only in Startup.Configure, so it stays null until the host has built its
        /// pipeline; callers therefore use the null-conditional operator.
        /// </summary>
        static IHostApplicationLifetime WebHostApplicationLifetime;

        /// <summary>
        /// Absolute path of the config file; its directory is the base for wwwroot and for relative
        /// static-file folders.
        /// </summary>
        static string configPath;

        static string menuJson;

        protected override ModuleType DEFAULT_MODULETYPE { get { return ModuleType.web; } }

        protected override string DEFAULT_ADDINNAME { get { return "Web Module"; } }

        protected override bool ExclusiveResourceRestart => true;

        protected override string CSV_DEFAULT_CONTENT
        {
            get
            {
                // Header row for new CSV data; the name, url, role and description columns are the
                // fields FormMenuJson reads from WebConfigData.
                return "disable,name,url,role,description\n";
            }
        }

        public WEB_Module(CommandLineOption _cmdline, ILogger<WEB_Module> _logger, IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime)
        {
        }

        protected override void ModuleBuilder(CancellationToken token)
        {
            // The statics are assigned before base.ModuleBuilder is called, so they are set before
            // the base module proceeds.
            webconfig = this.config;
            webstatus = this.status;
            configPath = this.cmdline.config;

            // If configpath is its just name, add absolute path to it
            string[] args = Environment.GetCommandLineArgs();
            // A relative config path is resolved against the directory of args[0], the executable
            // path; e.g. "web.json" with args[0] "/opt/app/dxweb" becomes "/opt/app/web.json".
            if (!Path.IsPathRooted(this.cmdline.config))
            {
                configPath = Path.Combine(Path.GetDirectoryName(args[0].ToString()), configPath);
            }
            base.ModuleBuilder(token);
        }

        protected override void StopTask()
        {
            // Asks the host to shut down; this ends the blocking Run call in RunWebServer.
            WebHostApplicationLifetime?.StopApplication();
        }

        protected override void WaitForExclusiveResourceRelease()
        {
            try
            {
                // Waits at most 10 seconds for the host to report it has stopped; any exception is
                // swallowed so the base release still runs.
                WebHostApplicationLifetime?.ApplicationStopped.WaitHandle.WaitOne(TimeSpan.FromSeconds(10));
            }
            catch
            {
            }
            base.WaitForExclusiveResourceRelease();
        }

        // Getting the menu for ap or service.
        void FormMenuJson()
        {
            // Selected menu
            List<WebConfigData> MenuDataList = config.task.FirstOrDefault().dataVal;

            // Menu items come from the first task's data rows and the title from the first
            // server's project.
            JObject menu = new JObject();
            menu["title"] = config.servers.FirstOrDefault().project;
            menu["logo"] = "system/images/igrx.png";
            menu["header"] = "<b>JALBEDEX</b> Systems";

            // Create all items
            // Items not chid items:
            // {"role", "note", "url"}
            foreach (WebConfigData data in MenuDataList.Where(x => !string.IsNullOrEmpty(x.name)))
            {
                // Leaf object for one row; its name is split on "/" and wrapped in one nested
                // object per path segment.
                JObject folderNameID = new JObject();
                folderNameID["role"] = data.role;
                folderNameID["note"] = data.description;
                string[] nameSplit = data.name.Split("/");

                // Segments are wrapped from the innermost outward; e.g. name "Tools/Logs", url
                // "logs.html" gives {"Tools":{"Logs":{role,note,url}}}, with url set on the
                // segment equal to the last one.
                foreach (var child in nameSplit.AsEnumerable().Reverse())
                {
                    if (child == nameSplit.Last())
                    {
                        folderNameID["url"] = data.url;
                    }
                    JObject ob = new JObject();
                    ob[child] = folderNameID;
                    folderNameID = ob;
                }
                // Merge combines nested objects under the same key, so rows "Tools/Logs" and
                // "Tools/Stats" end up under one "Tools" object.
                menu.Merge(folderNameID);
            }

            // About is assigned after all rows, so it replaces any row whose first segment is
            // "About".
            JObject aboutJson = new JObject();
            aboutJson["file"] = "res?res/igres.dll/sys_about.html";
            menu["About"] = aboutJson;

            // The indented JSON text is kept in the static menuJson field.
            menuJson = JsonFile.SerializeObject(menu, Newtonsoft.Json.Formatting.Indented);
        }

        protected override bool StartTask(WebConfigTask task, CancellationToken token)
        {
            // RunWebServer runs synchronously up to its first await, and Run blocks until the host
            // stops, so this call returns only after the server has stopped or failed to start.
            RunWebServer(token);
            return true;
        }

        #region Web Server
        /// <summary>
        /// Builds and runs the host, logs a port-specific message if that fails, then waits one
        /// second, which the token can cancel.
        /// </summary>
        private async Task RunWebServer(CancellationToken token)
        {
            string[] args = new string[] { };

            try
            {
                CreateHostBuilder(args).Build().Run();
            }
            catch (Exception ex)
            {
                // The port is recomputed here the way the Kestrel options compute it: empty means
                // 443 for HTTPS or 80, and unparsable means 0. E.g. port "abc" makes int.Parse
                // throw in the options lambda, and the error is reported here with port 0.
                bool useHttps = webconfig.task.Count > 0 ? webconfig.task.FirstOrDefault().https : false;
                string portStr = webconfig.task.Count == 0 ? "" : webconfig.task.FirstOrDefault().port;
                int listenPort;
                if (string.IsNullOrEmpty(portStr))
                    listenPort = useHttps ? 443 : 80;
                else if (!int.TryParse(portStr, out listenPort))
                    listenPort = 0;
                // On non-Windows systems a port from 1 to 1023 gets the privileged-port hint; e.g.
                // an empty port without HTTPS gives 80 and that message on Linux.
                if (listenPort > 0 && listenPort < 1024 && !RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    webstatus.LogError($"Failed to bind port {listenPort}. On Linux/Unix, ports below 1024 require root or CAP_NET_BIND_SERVICE — run as root, grant \"setcap 'cap_net_bind_service=+ep' <dxweb binary>\", or set a higher \"port\" in the config (e.g. 8080). Details: {ex.Message}");
                else
                    webstatus.LogError($"Web server failed to start on port {listenPort}: {ex.Message}");
            }

            // Reached after Run returns or the error is logged.
            await Task.Delay(1000, token);
        }

        /// <summary>
        /// Reads webconfig and configPath, so it can only be called after ModuleBuilder has set
        /// them.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    // The host constructs Startup and injects its constructor and Configure
                    // parameters.
                    webBuilder.UseStartup<WEB_Module.Startup>();

                    // Adding TLS for https protocol
                    webBuilder.UseKestrel(opts =>
                    {
                        // Read ports from config; fall back to 80/443 when not specified.
                        // Linux/Unix kernels reject ports < 1024 without root or CAP_NET_BIND_SERVICE.
                        bool useHttps = webconfig.task.Count > 0 ? webconfig.task.FirstOrDefault().https : false;
                        string portStr = webconfig.task.Count == 0 ? "" : webconfig.task.FirstOrDefault().port;

                        int listenPort = 0;
                        bool listenLocal = true;

                        if (useHttps)
                        {
                            // int.Parse throws on a non-numeric port, and a DNS failure is not
                            // caught in this branch; either one propagates to the catch in
                            // RunWebServer.
                            listenPort = string.IsNullOrEmpty(portStr) ? 443 : int.Parse(portStr);
                            foreach (IPAddress ipAddr in Dns.GetHostAddresses(Dns.GetHostName())
                                .Where(ip => ip.AddressFamily == AddressFamily.InterNetwork))
                            {
                                // UseHttps without arguments relies on Kestrel's default
                                // certificate.
                                opts.Listen(ipAddr, listenPort, options => options.UseHttps());
                                if (ipAddr.ToString().Equals("127.0.0.1"))
                                    listenLocal = false;
                            }
                            if (listenLocal)
                                opts.ListenLocalhost(listenPort, options => options.UseHttps());
                        }
                        else
                        {
                            listenPort = string.IsNullOrEmpty(portStr) ? 80 : int.Parse(portStr);
                            // Starts empty, so if DNS fails and no interface yields an address,
                            // only the localhost binding below is made.
                            IPAddress[] ipAddrList = Array.Empty<IPAddress>();
                            try
                            {
                                ipAddrList = Dns.GetHostAddresses(Dns.GetHostName());
                            }
                            catch (Exception ex)
                            {
                                webstatus.LogDebug("DNS-GetHostAddresses: " + ex.Message);
                                // Check for all network interfaces of the computer
                                List<IPAddress> listIPAddress = new List<IPAddress>();
                                // Fallback when host-name resolution fails: collect IPv4 unicast
                                // addresses of interfaces that are up.
                                foreach (NetworkInterface netInt in NetworkInterface.GetAllNetworkInterfaces())
                                {
                                    if (netInt.OperationalStatus == OperationalStatus.Up)
                                        foreach (var addr in netInt.GetIPProperties().UnicastAddresses)
                                        {
                                            if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                                            {
                                                string ipAddr = addr.Address.ToString();
                                                listIPAddress.Add(IPAddress.Parse(ipAddr));
                                                webstatus.LogDebug("RunWebServer - IP: " + ipAddr);
                                            }
                                        }
                                }
                                // The DNS result, empty after the failure, is replaced only if at
                                // least one interface address was found.
                                if (listIPAddress.Any())
                                    ipAddrList = listIPAddress.ToArray();
                            }
                            // Only IPv4 addresses are bound on a specific address; IPv6 access
                            // comes only through the localhost binding.
                            foreach (IPAddress ipAddr in ipAddrList.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork))
                            {
                                opts.Listen(ipAddr, listenPort);
                                webstatus.LogDebug($"ipAddr: {ipAddr.ToString()}:{listenPort}");
                                if (ipAddr.ToString().Equals("127.0.0.1"))
                                    listenLocal = false;
                            }
                            if (listenLocal)
                            {
                                webstatus.LogDebug("UseKestrel - Listen Local Host");
                                opts.ListenLocalhost(listenPort);
                            }
                        }
                    });

                    // The content root is the current working directory, which can differ from the
                    // executable's directory.
                    webBuilder.UseContentRoot(System.IO.Directory.GetCurrentDirectory());

                    // get basepath from local config json file 
                    // for default
                    string basedir = Path.GetDirectoryName(configPath);
                    // A wwwroot beside the config file takes precedence over the one in the
                    // application base directory. This web root is served at "/" first and again
                    // under /demo.
                    if (Directory.Exists(Path.Combine(basedir, "wwwroot")))
                    {
                        webBuilder.UseWebRoot(Path.Combine(basedir, "wwwroot"));
                    }
                    else
                    {
                        webBuilder.UseWebRoot(Path.Combine(AppContext.BaseDirectory, "wwwroot"));
                    }
                });


        /// <summary>
        /// Pipeline configuration for the host; it works only through the module's static fields
        /// because the host, not the module, creates it.
        /// </summary>
        public class Startup
        {
            readonly private IConfiguration Configuration;
            private readonly IWebHostEnvironment _env;

            public Startup(IConfiguration configuration, IWebHostEnvironment env)
            {
                Configuration = configuration;
                _env = env;
            }

            /// <summary>
            /// No services are registered here.
            /// </summary>
            public void ConfigureServices(IServiceCollection services)
            {
            }

            public void Configure(IApplicationBuilder app, IWebHostEnvironment env, ILogger<Startup> logger
                , IHostApplicationLifetime applicationLifetime)
            {
                // Stored so StopTask and WaitForExclusiveResourceRelease can control this host.
                WEB_Module.WebHostApplicationLifetime = applicationLifetime;

                // The environment name comes from the host's environment variables; Development
                // shows detailed exception pages.
                if (env.IsDevelopment())
                {
                    app.UseDeveloperExceptionPage();
                }
                // Only when run extracted from a single-file bundle (<extract dir>/<app>/<bundle id>/), never beside an installed exe
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && Path.GetDirectoryName(Environment.ProcessPath) != Path.GetDirectoryName(AppContext.BaseDirectory)
                    && Directory.GetParent(Path.GetDirectoryName(AppContext.BaseDirectory)).Name == Path.GetFileNameWithoutExtension(Environment.ProcessPath))
                {
                    // Clean up temp files once web server has started up 
                    string curFolder = (new DirectoryInfo(System.IO.Path.GetDirectoryName(AppContext.BaseDirectory))).Name;
                    // AppContext.BaseDirectory ends with a separator, so GetDirectoryName yields
                    // the extraction folder itself. E.g. base "/tmp/x/dxweb/abc/" gives curFolder
                    // "abc" and tempDir "/tmp/x/dxweb", and every sibling folder there other than
                    // "abc" is deleted recursively.
                    webstatus.LogInformation("Temp folder: " + curFolder + " ");
                    string tempDir = Directory.GetParent(System.IO.Path.GetDirectoryName(AppContext.BaseDirectory)).ToString();
                    webstatus.LogInformation("Temp Dir: " + tempDir + " ");
                    string[] tempFolders = Directory.GetDirectories(tempDir).Select(Path.GetFileName).ToArray();
                    foreach (string folder in tempFolders)
                    {
                        if (!folder.Equals(curFolder))
                            Directory.Delete(Path.Combine(tempDir, folder), true);
                    }
                }

                // no-cache makes browsers revalidate each file on every use, so edited files show
                // up without stale copies.
                Action<StaticFileResponseContext> addHeaderForResources = ctx =>
                {
                    ctx.Context.Response.Headers["Cache-Control"] = "no-cache";
                };

                // Serve static files. Index.html is the default web page.
                app.UseStaticFiles(new StaticFileOptions { OnPrepareResponse = addHeaderForResources });

                // Setting file sources in config json
                string basepath = Path.GetDirectoryName(configPath);
                webstatus.LogInformation("JSON file directory: " + basepath + " ");
                // The static-file folder setting is the first task's url, trimmed; it is empty
                // when there is no task.
                string files_url = webconfig.task.Count == 0 ? "" : webconfig.task.FirstOrDefault().url.Trim();

                // An empty url or one meaning the current folder selects the config directory and
                // enables a recursive default-page search.
                bool searchSubfolders = string.IsNullOrEmpty(files_url)
                    || string.Equals(files_url, ".")
                    || string.Equals(files_url, "./")
                    || string.Equals(files_url, "\\.");

                if (searchSubfolders)
                {
                    files_url = basepath;
                }
                else if (files_url.StartsWith("."))
                {
                    // "./" is stripped and "../" kept, then slashes become the platform separator;
                    // e.g. "./web/app" becomes basepath/web/app on Windows as "web\app".
                    string val = files_url.StartsWith("..") ? files_url : files_url.Substring(2);
                    val = val.Replace("/", Path.DirectorySeparatorChar.ToString());
                    files_url = Path.Combine(basepath, val);
                }

                // Directory.Exists resolves relative paths against the working directory. If that
                // fails, the path is retried under the config directory, and then the config
                // directory itself is used. The error is logged in both fallback cases, naming the
                // folder finally chosen.
                if (!Directory.Exists(files_url))
                {
                    // Try relative to the JSON file directory
                    string retryPath = Path.Combine(basepath, files_url);
                    if (Directory.Exists(retryPath))
                    {
                        files_url = retryPath;
                    }
                    else
                    {
                        files_url = basepath;
                    }
                    webstatus.LogError("Directory not found for static files: " + files_url
                        + " \n Current JSON file directory will be used.");
                }
                else if (!Path.IsPathRooted(files_url))
                {
                    // A relative folder that exists under the working directory is still rebased
                    // onto the config directory; e.g. "site" becomes basepath/site.
                    files_url = files_url.Replace("/", Path.DirectorySeparatorChar.ToString());
                    files_url = Path.Combine(basepath, files_url);
                }

                // files_url is final from here; the file provider, the browser launch and the "/"
                // redirect all use it.
                webstatus.LogInformation("Static File URL: " + files_url + " ");

                // Map file extensions to MIME types.
                var mimeProvider = new FileExtensionContentTypeProvider();
                // The default provider knows common extensions, and the static-file middleware
                // does not serve extensions it cannot map, so archive types are added. Both
                // middlewares below use these mappings. The earlier UseStaticFiles serves the web
                // root at "/" first, so a wwwroot file shadows a same-named file in files_url.
                mimeProvider.Mappings[".7z"] = "application/x-7z-compressed";
                mimeProvider.Mappings[".zip"] = "application/zip";
                mimeProvider.Mappings[".rar"] = "application/vnd.rar";

                // Serve requested file folder
                var fileServer = app.UseStaticFiles(new StaticFileOptions
                {
                    FileProvider = new PhysicalFileProvider(files_url),
                    RequestPath = "",
                    ContentTypeProvider = mimeProvider,
                    OnPrepareResponse = addHeaderForResources
                });

                // Serve the demo folder —  For fall back
                fileServer.UseStaticFiles(new StaticFileOptions
                {
                    FileProvider = new PhysicalFileProvider(Path.Combine(new[] { env.WebRootPath })),
                    RequestPath = "/demo",
                    ContentTypeProvider = mimeProvider,
                    OnPrepareResponse = addHeaderForResources
                });

                // Launch browser
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // The browser is only launched on Windows, and only from within pipeline
                    // configuration.
                    LaunchBrowser(files_url, searchSubfolders);
                }

                // Routing
                app.UseRouting();

                // The endpoint runs only when no static file matched the request path.
                app.UseEndpoints(endpoints =>
                {
                    // Redirect the bare root URL "/" to the actual default page ("/"
                    // returns 404 because StaticFiles doesn't apply the default index).
                    endpoints.MapGet("/", context =>
                    {
                        // Resolved on every request, so pages added later are found. E.g.
                        // "Index.html" and "about.htm" at the top level redirect to "/Index.html",
                        // and no page at all returns 404.
                        string defaultPage = ResolveDefaultPage(files_url, searchSubfolders);
                        if (defaultPage != null)
                        {
                            context.Response.Redirect("/" + defaultPage);
                        }
                        else
                        {
                            context.Response.StatusCode = 404;
                        }
                        return Task.CompletedTask;
                    });
                });
            }

            /// <summary>
            /// Terminal middleware that answers every request reaching it with fixed text.
            /// </summary>
            private static void GetMenuJson(IApplicationBuilder app)
            {
                RequestDelegate handlePath = async context =>
                {
                    await context.Response.WriteAsync("Map Test 1");
                };

                app.Run(handlePath);
            }

            /// <summary>
            /// Tries DNS first, then interfaces that are up, and returns the first non-loopback
            /// IPv4 address, or "localhost" if none is found.
            /// </summary>
            private static string GetFirstNonLoopbackIPv4()
            {
                try
                {
                    IPAddress[] ipList = Dns.GetHostAddresses(Dns.GetHostName());
                    IPAddress addr = ipList.FirstOrDefault(ip =>
                        ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip));
                    if (addr != null) return addr.ToString();
                }
                catch (Exception ex) { webstatus.LogDebug("LaunchBrowser DNS-GetHostAddresses: " + ex.Message); }

                // Fallback: enumerate NICs directly
                foreach (NetworkInterface netInt in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (netInt.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (var addr in netInt.GetIPProperties().UnicastAddresses)
                    {
                        if (addr.Address.AddressFamily == AddressFamily.InterNetwork
                            && !IPAddress.IsLoopback(addr.Address))
                            return addr.Address.ToString();
                    }
                }

                return "localhost";
            }

            // Searches dir for a default page: first an "index.*" file, else the first
            // ".htm*" file. Top level first, then (when recurse) subfolders depth-first.
            // Returns a path relative to baseDir using the URL forward-slash convention.
            private static string ResolveDefaultPage(string rootDir, bool searchSubfolders)
            {
                // Any I/O error, such as a missing or unreadable root, turns into null, which
                // means 404 for "/" and no browser launch.
                try
                {
                    return FindPageInDir(rootDir, rootDir, searchSubfolders);
                }
                catch (Exception ex)
                {
                    webstatus?.LogDebug("ResolveDefaultPage: " + ex.Message);
                    return null;
                }
            }

            /// <summary>
            /// "index*.htm*" also matches names like "index2.htm" or "indexer.html". The ordinal
            /// ignore-case sort puts "index.html" before "index2.htm" because '.' sorts before '2'.
            /// </summary>
            private static string FindPageInDir(string baseDir, string dir, bool recurse)
            {
                // 1) index.* at this level
                string[] indexFiles = Directory.GetFiles(dir, "index*.htm*", SearchOption.TopDirectoryOnly);
                if (indexFiles.Length > 0)
                {
                    Array.Sort(indexFiles, StringComparer.OrdinalIgnoreCase);
                    return ToUrlRelative(baseDir, indexFiles[0]);
                }

                // 2) Any .htm* at this level
                string[] htmlFiles = Directory.GetFiles(dir, "*.htm*", SearchOption.TopDirectoryOnly);
                if (htmlFiles.Length > 0)
                {
                    Array.Sort(htmlFiles, StringComparer.OrdinalIgnoreCase);
                    return ToUrlRelative(baseDir, htmlFiles[0]);
                }

                // 3) Subfolders (recursive mode only)
                if (recurse)
                {
                    // Subfolders are searched alphabetically, depth-first. The first page found
                    // wins, and a failing subfolder is logged and skipped.
                    string[] subDirs = Directory.GetDirectories(dir);
                    Array.Sort(subDirs, StringComparer.OrdinalIgnoreCase);
                    foreach (string subDir in subDirs)
                    {
                        try
                        {
                            string result = FindPageInDir(baseDir, subDir, true);
                            if (result != null) return result;
                        }
                        catch (Exception ex)
                        {
                            webstatus?.LogDebug($"FindPageInDir({subDir}): " + ex.Message);
                        }
                    }
                }

                return null;
            }

            private static string ToUrlRelative(string baseDir, string fullPath)
            {
                // E.g. baseDir "C:\site" and file "C:\site\docs\index.html" give
                // "docs/index.html", which is ready to append to a URL.
                string relative = Path.GetRelativePath(baseDir, fullPath);
                return relative.Replace('\\', '/');
            }

            /// <summary>
            /// Opens the default browser at the server URL plus the resolved default page; a
            /// failure is only logged.
            /// </summary>
            private static void LaunchBrowser(string files_url, bool searchSubfolders)
            {
                // Desktop/system services run in session 0 with no interactive desktop.
                // Skip the browser launch there — there is no GUI session to attach to.
                if (!Environment.UserInteractive)
                {
                    // Non-interactive sessions, such as services, have no desktop to open a
                    // browser on.
                    webstatus.LogDebug("Headless session (no interactive desktop) — skipping browser auto-launch.");
                    return;
                }

                // Adding https in launch url
                bool startUrl = true;
                bool isHttps = webconfig.task.Count > 0 ? webconfig.task.FirstOrDefault().https : false;
                string port = webconfig.task.Count == 0 ? "" : webconfig.task.FirstOrDefault().port;
                string bIP = GetFirstNonLoopbackIPv4();

                string url = "";
                if (isHttps)
                    url = "https://" + bIP + ":" + (string.IsNullOrEmpty(port) ? "443" : port);
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                    url = "http://" + bIP + ":" + (string.IsNullOrEmpty(port) ? "80" : port);
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                    url = "http://" + bIP + ":" + (string.IsNullOrEmpty(port) ? "80" : port);

                // Append the resolved default page (index.* or first .html page)
                string defaultPage = ResolveDefaultPage(files_url, searchSubfolders);
                if (defaultPage != null)
                {
                    url = url + "/" + defaultPage;
                }
                else
                {
                    // Without a default page the launch is skipped, because the bare root would
                    // only get a redirect or 404.
                    startUrl = false;
                    webstatus.LogDebug("No web page found to launch.");
                }

                if (startUrl)
                {
                    try
                    {
                        // On Windows, shell execution hands the URL to the default browser; on
                        // Linux and macOS, xdg-open or open receives it as a single argument
                        // through ArgumentList.
                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
                        }
                        else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                        {
                            Process.Start(new ProcessStartInfo("xdg-open") { ArgumentList = { url } });
                        }
                        else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                        {
                            Process.Start(new ProcessStartInfo("open") { ArgumentList = { url } });
                        }
                        else
                        {
                            // Reached on platforms other than Windows, Linux and macOS.
                            webstatus.LogError("Failed to open browser with the url: " + url + " ");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Non-fatal: the web server is running regardless.
                        webstatus.LogWarning($"Could not open browser at {url}: {ex.Message}");
                    }
                }
            }
        }

        #endregion
    }
}
