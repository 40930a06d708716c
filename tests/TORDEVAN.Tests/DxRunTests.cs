// dxrun end to end: a project launched from the command line, the --service host's socket verbs,
// its dx-project / dx-config requests over MQTT, its file watch and its failover takeover. Modules start
// through the shipped stand-in of the Linux service tool, stubs/dxservice.
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

public class DxRunTests
{
    const string Socket = "/run/lanvilor-dx/dxrun.sock";

    /// <summary>A temp folder whose dxrun finds the shipped dxservice stand-in on its PATH (pids under ServiceRun).</summary>
    sealed class Sandbox : IDisposable
    {
        public readonly string Dir = TempDir.Create(), Root, ServiceRun;
        public Sandbox()
        {
            Root = Directory.CreateDirectory(Path.Combine(Dir, "root")).FullName;
            ServiceRun = Path.Combine(Dir, "dxservice");
        }

        string[] PidFiles => Directory.Exists(ServiceRun) ? Directory.GetFiles(ServiceRun, "*.pid") : [];

        /// <summary>The units the stand-in runs, as "module config" lines in name order.</summary>
        public string Units => string.Join("\n", PidFiles.Select(Path.GetFileNameWithoutExtension)
            .Select(u => u[..u.IndexOf('@')] + " " + u[(u.LastIndexOf('-') + 1)..]).Order(StringComparer.Ordinal));

        public bool Running(string units) => Eventually(() => Units == units);

        /// <summary>What the stand-in's units of a module printed.</summary>
        public string Log(string module) => string.Concat((Directory.Exists(ServiceRun) ? Directory.GetFiles(ServiceRun, module + "@*.log") : [])
            .Select(f => { using var r = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)); return r.ReadToEnd(); }));

        /// <summary>Ends every process the stand-in started.</summary>
        public void Dispose()
        {
            foreach (var f in PidFiles)
                try { using var p = Process.GetProcessById(int.Parse(File.ReadAllText(f).Trim())); p.Kill(true); p.WaitForExit(3000); } catch { }
                finally { File.Delete(f); }
        }

        public void Project(string dir, string name)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "project.dx"), "disable,name,description,mode,verbose,autostart\nfalse,ns.json,dxnetscan,,,true\n");
            File.WriteAllText(Path.Combine(dir, "dxmanager.csv"), "disable,name,description\n");
            File.WriteAllText(Path.Combine(dir, "ns.json"), $$"""{ "servers": [ { "url": "127.0.0.1:1", "project": "{{name}}" } ], "id": "ns", "meta": { "name": "dxnetscan" }, "task": [] }""");
        }

        public Process Start(string args, string cwd = null)
        {
            var psi = new ProcessStartInfo(Path.Combine(ModuleProcess.BinDir, "dxrun"), args)
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = cwd ?? Dir };
            psi.Environment["DX_PROJECTS_ROOT"] = Root;
            psi.Environment["PATH"] = Path.GetFullPath(Path.Combine(ModuleProcess.BinDir, "..", "stubs", "dxservice")) + ":" + psi.Environment["PATH"];
            psi.Environment["DX_BIN"] = ModuleProcess.BinDir;
            psi.Environment["DX_SERVICE_RUN"] = ServiceRun;
            return Process.Start(psi);
        }

        public string Run(string args, string cwd = null)
        {
            using var p = Start(args, cwd);
            var err = p.StandardError.ReadToEndAsync();
            string o = p.StandardOutput.ReadToEnd();
            p.WaitForExit(60000);
            return o + err.Result;
        }
    }

    /// <summary>bin/dxrun --service on a sandbox whose dxrun.json points the engine at a private broker.</summary>
    sealed class Service : IDisposable
    {
        public readonly Broker Broker = new();
        public readonly Sandbox Box = new();
        readonly Process process;
        readonly StringBuilder output = new();

        public Service(string failover = "", string project = null)
        {
            if (project != null) Box.Project(Path.Combine(Box.Root, project), project);
            File.WriteAllText(Path.Combine(Box.Root, "dxrun.json"), $$"""{ "servers": [ { "url": "127.0.0.1:{{Broker.Port}}" } ]{{failover}} }""");
            process = Box.Start("--service");
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            for (int i = 0; i < 150 && !(Output.Contains("listening on " + Socket) && Output.Contains("Connected to server")); i++) Thread.Sleep(100);
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public string Mint()
        {
            using var s = new System.Net.Sockets.Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
            s.Connect(new UnixDomainSocketEndPoint(Socket));
            using var stream = new NetworkStream(s);
            stream.Write(Encoding.UTF8.GetBytes("{\"verb\":\"mint\"}\n"));
            return (string)JObject.Parse(new StreamReader(stream).ReadLine())["token"];
        }

        public void Dispose()
        {
            try { process.Kill(true); process.WaitForExit(3000); } catch { }
            Box.Dispose();
            Broker.Dispose();
        }
    }

    static bool Eventually(Func<bool> ok)
    {
        for (int i = 0; i < 300 && !ok(); i++) Thread.Sleep(100);
        return ok();
    }

    [Fact]
    public void CommandLineRunCreatesAProjectAndRunsItAgain()
    {
        using var box = new Sandbox();
        string port = Broker.FreePort().ToString();
        Assert.Contains("Project 'P1' started.", box.Run("P1 --port=" + port));
        var p1 = Path.Combine(box.Dir, "P1");
        Assert.Contains("\"project\": \"P1\"", File.ReadAllText(Path.Combine(p1, "dxnetscan.json")));
        Assert.Contains($"\"port\": \"{port}\"", File.ReadAllText(Path.Combine(p1, "dxweb.json")));
        // dxrun starts the project's dxmanager, dxmanager its modules
        const string units = "dxmanager dxmanager.json\ndxnetscan dxnetscan.json\ndxweb dxweb.json";
        Assert.True(box.Running(units), box.Units);
        box.Dispose();
        var again = box.Run("P1 --port=" + port);
        Assert.Contains("Project 'P1' started.", again);
        Assert.True(box.Running(units), again);
    }

    [Fact]
    public void ServiceSocketVerbsStartAndStopProjects()
    {
        using var svc = new Service(project: "PA");
        var box = svc.Box;
        File.AppendAllText(Path.Combine(box.Root, "PA", "project.dx"), "false,alarm.json,solvalor,,,true\n");
        Assert.Contains("dxrun: project 'PA' started as a service.", box.Run("start PA"));
        Assert.True(box.Running("dxmanager dxmanager.json\ndxnetscan ns.json\nsolvalor alarm.json"), box.Units);
        Assert.True(Eventually(() => box.Log("dxmanager").Contains("Successfully started DX Manager")), box.Log("dxmanager"));
        Assert.Contains("  solvalor@", box.Run("status")); // the units of every module type, not only dx*
        Assert.Contains("Successfully started DX Manager", box.Run("logs PA")); // a unit's own output
        Assert.Contains("dxrun: project 'PA' stopped.", box.Run("stop PA"));
        Assert.True(box.Running(""), box.Units);
        var list = box.Run("list");
        Assert.Contains("projects:\n  PA\nmodules:", list);
        Assert.Contains("  dxnetscan\n", list);
        Assert.Contains("  solvalor\n", list);
        Assert.DoesNotContain("plcstandin", list);
        Assert.Contains("dxrun: no project 'PX'.", box.Run("stop PX"));
    }

    [Fact]
    public void ProjectAndConfigRequestsOverMqttNeedAToken()
    {
        using var svc = new Service(project: "PA");
        using var ed = new Listener(svc.Broker.Port, "xda.json://ed1/dx-project/onproj", "xda.json://+/ed1/oncfg", "xda.json://+/dx-project/onsvc", "xda.json://+/dx-project/onfile");
        var token = svc.Mint();
        JObject Ask(string dest, string reply, object body)
        {
            var b = JObject.FromObject(body);
            ed.Publish($"xda.json://ed1/{dest}/{reply}/?", b.ToString()).Wait();
            var m = ed.WaitFor(x => x.topic.EndsWith("/" + reply) && (string)JObject.Parse(x.payload)["reqId"] == (string)b["reqId"]);
            Assert.True(m != null, b + "\n" + svc.Output);
            return JObject.Parse(m.Value.payload);
        }

        Assert.StartsWith("unauthorized", (string)Ask("dx-project", "onproj", new { reqId = "1", op = "list", token = "nope" })["error"]);
        var created = Ask("dx-project", "onproj", new { reqId = "2", op = "create", name = "PB", port = Broker.FreePort().ToString(), token });
        Assert.True((bool)created["ok"], created.ToString());
        Assert.True(File.Exists(Path.Combine(svc.Box.Root, "PB", "project.dx")));
        Assert.True(svc.Box.Running("dxmanager dxmanager.json\ndxnetscan dxnetscan.json\ndxweb dxweb.json"), svc.Box.Units);
        Assert.DoesNotContain("is not installed", svc.Box.Run("start PB")); // the blank template's dxmanager row: the manager dxrun starts itself
        var list = Ask("dx-project", "onproj", new { reqId = "3", op = "list", token });
        Assert.Equal(new[] { "PA", "PB" }, list["projects"].ToObject<string[]>().Order());
        var index = Ask("dx-config", "oncfg", new { reqId = "4", op = "index", project = "PB", token });
        Assert.Contains("dxmanager.json", (string)index["projects"]);
        Assert.Equal("no project 'PZ'.", (string)Ask("dx-config", "oncfg", new { reqId = "5", op = "index", project = "PZ", token })["reason"]);
        Assert.NotNull(ed.WaitFor(x => x.topic.EndsWith("/dx-project/onsvc") && x.payload.Contains("\"name\":\"PB\"")));
        // every module program is a type with its default config as template; the new project's files have schemas
        Assert.Equal(new[] { "calrinex", "draratix", "dxcustdrv", "dxdnp3", "dxethercat", "dxforward", "dxhis2sql", "dxhisagg", "dxhislog",
            "dxhisque", "dxhissim", "dxiec104", "dxiec61850", "dxmemobus", "dxmodslav", "dxnetscan", "dxopcdacli", "dxopcuacli", "dxopcuasvr",
            "dxpresql", "dxprofinet", "dxrestapicli", "dxscript", "dxsecsgem", "dxsnmp", "dxsqllog", "dxweb", "evnoto", "obbeto", "pelmeno",
            "quaneno", "sellevel", "solvalor", "veldevan" }, Ask("dx-config", "oncfg", new { reqId = "6", op = "types", project = "PB", token })["types"].ToObject<string[]>());
        foreach (var type in new[] { "dxnetscan", "solvalor" })
            Assert.Contains($"\"name\": \"{type}\"", (string)Ask("dx-config", "oncfg", new { reqId = "7" + type, op = "defaults", content = type, project = "PB", token })["template"]);
        Assert.Contains("\"timeout\"", (string)Ask("dx-config", "oncfg", new { reqId = "8", op = "schema", path = "dxnetscan.json",
            content = File.ReadAllText(Path.Combine(svc.Box.Root, "PB", "dxnetscan.json")), project = "PB", token })["schema"]);
        // an edit in a project under the projects root (a /tmp folder here) is published
        File.WriteAllText(Path.Combine(svc.Box.Root, "PA", "ns.csv"), "disable,name,description,url\n");
        Assert.NotNull(ed.WaitFor(x => x.topic.EndsWith("/dx-project/onfile") && x.payload.Contains("\"project\":\"PA\"")));
    }

    [Fact]
    public void PartnerFailureIsTakenOver()
    {
        using var svc = new Service(""", "failover": { "mode": "on", "partner": "hostB", "heartbeatSec": 1, "timeoutSec": 3 }""");
        svc.Box.Project(Path.Combine(svc.Box.Root, "PA"), "PA");
        using var partner = new Listener(svc.Broker.Port, "xda.json://+/dx-failover/state");
        partner.Publish("xda.json://dxrun.hostB/dx-failover/state", """{ "host": "hostB", "up": true, "modules": [ { "project": "PA", "json": "ns.json", "name": "dxnetscan" } ] }""").Wait();
        Assert.True(Eventually(() => svc.Output.Contains("partner 'hostB' is up")), svc.Output);
        Assert.Equal("", svc.Box.Units);
        partner.Publish("xda.json://dxrun.hostB/dx-failover/state", """{ "host": "hostB", "up": false }""").Wait();
        Assert.True(svc.Box.Running("dxnetscan ns.json"), svc.Output);
        Assert.NotNull(partner.WaitFor(x => x.payload.Contains("\"owns\":[[\"PA\",\"ns.json\"]]")));
        Assert.True(File.Exists(Path.Combine(svc.Box.Root, "PA", ".dxlock", "ns.json.lock")));
    }

    [Fact]
    public void ConsoleRowStoppedAndStartedAgainKeepsItsNewModule()
    {
        using var svc = new Service(project: "PA");
        File.WriteAllText(Path.Combine(svc.Box.Root, "PA", "project.dx"), "disable,name,description,mode,verbose,autostart\nfalse,ns.json,dxnetscan,console,,true\n");
        using var ed = new Listener(svc.Broker.Port, "xda.json://+/ed1/oncfg");
        var token = svc.Mint();
        bool Ask(string reqId, string op)
        {
            ed.Publish("xda.json://ed1/dx-config/oncfg/?", JObject.FromObject(new { reqId, op, path = "ns.json", project = "PA", token }).ToString()).Wait();
            var m = ed.WaitFor(x => (string)JObject.Parse(x.payload)["reqId"] == reqId);
            return m != null && (bool)JObject.Parse(m.Value.payload)["ok"];
        }
        // the project's dxnetscan processes: ns.json run in the project folder
        int[] Alive() => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit)).Where(n =>
        {
            try { return File.ReadAllText($"/proc/{n}/cmdline").Contains("ns.json") && new DirectoryInfo($"/proc/{n}/cwd").ResolveLinkTarget(true).FullName.StartsWith(svc.Box.Root); }
            catch { return false; }
        }).Select(int.Parse).ToArray();

        Assert.True(Ask("1", "start") && Eventually(() => Alive().Length == 1), svc.Output);
        Assert.True(Ask("2", "stop") && Ask("3", "start"), svc.Output);
        Thread.Sleep(7000); // past the stop's 5 s grace, whose kill must not reach the module started after it
        var alive = Alive();
        foreach (var pid in alive) try { Process.GetProcessById(pid).Kill(true); } catch { }
        Assert.NotEmpty(alive);
    }
}
