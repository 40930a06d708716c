// dxrun end to end: a project launched from the command line, the --service host's socket verbs,
// its dx-project / dx-config requests over MQTT and its failover takeover.
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

public class DxRunTests
{
    const string Socket = "/run/lanvilor-dx/dxrun.sock";

    /// <summary>A temp folder with a stand-in for the Linux service tool (dxservice) that records its calls.</summary>
    sealed class Sandbox
    {
        public readonly string Dir = TempDir.Create(), Root;
        public Sandbox()
        {
            Root = Directory.CreateDirectory(Path.Combine(Dir, "root")).FullName;
            File.WriteAllText(Path.Combine(Dir, "dxservice"), $"#!/bin/sh\necho \"$*\" >> {Dir}/dxservice.calls\n");
            File.SetUnixFileMode(Path.Combine(Dir, "dxservice"), (UnixFileMode)0x1ed);
        }

        public string Calls => File.Exists(Path.Combine(Dir, "dxservice.calls")) ? File.ReadAllText(Path.Combine(Dir, "dxservice.calls")) : "";

        public void Project(string dir, string name)
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "project.dx"), "disable,name,description,mode,verbose,autostart\nfalse,ns.json,dxnetscan,,,true\n");
            File.WriteAllText(Path.Combine(dir, "ns.json"), $$"""{ "servers": [ { "url": "127.0.0.1:1", "project": "{{name}}" } ], "id": "ns", "meta": { "name": "dxnetscan" }, "task": [] }""");
        }

        public Process Start(string args, string cwd = null)
        {
            var psi = new ProcessStartInfo(Path.Combine(ModuleProcess.BinDir, "dxrun"), args)
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = cwd ?? Dir };
            psi.Environment["DX_PROJECTS_ROOT"] = Root;
            psi.Environment["PATH"] = Dir + ":" + psi.Environment["PATH"];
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

        public Service(string failover = "")
        {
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
            Broker.Dispose();
        }
    }

    static bool Eventually(Func<bool> ok)
    {
        for (int i = 0; i < 100 && !ok(); i++) Thread.Sleep(100);
        return ok();
    }

    [Fact]
    public void CommandLineRunLaunchesTheProjectModules()
    {
        var box = new Sandbox();
        box.Project(Path.Combine(box.Dir, "P1"), "P1");
        var output = box.Run("P1 --port=18079");
        Assert.Contains("Project 'P1' started.", output);
        Assert.Equal("start dxnetscan ns.json\n", box.Calls);
        Assert.Contains("'P2' has no enabled modules", box.Run("P2"));
        Assert.True(Directory.Exists(Path.Combine(box.Dir, "P2")));
    }

    [Fact]
    public void ServiceSocketVerbsStartAndStopProjects()
    {
        using var svc = new Service();
        var box = svc.Box;
        box.Project(Path.Combine(box.Root, "PA"), "PA");
        Assert.Contains("dxrun: project 'PA' started as a service.", box.Run("start PA"));
        Assert.Equal("start dxmanager dxmanager.json\nstart dxnetscan ns.json\n", box.Calls);
        Assert.Contains("dxrun: project 'PA' stopped.", box.Run("stop PA"));
        Assert.EndsWith("stop dxnetscan ns.json\nstop dxmanager dxmanager.json\n", box.Calls);
        var list = box.Run("list");
        Assert.Contains("projects:\n  PA\nmodules:", list);
        Assert.Contains("  dxnetscan", list);
        Assert.Contains("dxrun: no project 'PX'.", box.Run("stop PX"));
    }

    [Fact]
    public void ProjectAndConfigRequestsOverMqttNeedAToken()
    {
        using var svc = new Service();
        using var ed = new Listener(svc.Broker.Port, "xda.json://ed1/dx-project/onproj", "xda.json://+/ed1/oncfg", "xda.json://+/dx-project/onsvc");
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
        var created = Ask("dx-project", "onproj", new { reqId = "2", op = "create", name = "PB", port = "18080", token });
        Assert.True((bool)created["ok"], created.ToString());
        Assert.True(File.Exists(Path.Combine(svc.Box.Root, "PB", "project.dx")));
        var list = Ask("dx-project", "onproj", new { reqId = "3", op = "list", token });
        Assert.Equal(new[] { "PB" }, list["projects"].ToObject<string[]>());
        var index = Ask("dx-config", "oncfg", new { reqId = "4", op = "index", project = "PB", token });
        Assert.Contains("dxmanager.json", (string)index["projects"]);
        Assert.Equal("no project 'PZ'.", (string)Ask("dx-config", "oncfg", new { reqId = "5", op = "index", project = "PZ", token })["reason"]);
        Assert.NotNull(ed.WaitFor(x => x.topic.EndsWith("/dx-project/onsvc") && x.payload.Contains("\"name\":\"PB\"")));
    }

    [Fact]
    public void PartnerFailureIsTakenOver()
    {
        using var svc = new Service(""", "failover": { "mode": "on", "partner": "hostB", "heartbeatSec": 1, "timeoutSec": 3 }""");
        svc.Box.Project(Path.Combine(svc.Box.Root, "PA"), "PA");
        using var partner = new Listener(svc.Broker.Port, "xda.json://+/dx-failover/state");
        partner.Publish("xda.json://dxrun.hostB/dx-failover/state", """{ "host": "hostB", "up": true, "modules": [ { "project": "PA", "json": "ns.json", "name": "dxnetscan" } ] }""").Wait();
        Assert.True(Eventually(() => svc.Output.Contains("partner 'hostB' is up")), svc.Output);
        Assert.Equal("", svc.Box.Calls);
        partner.Publish("xda.json://dxrun.hostB/dx-failover/state", """{ "host": "hostB", "up": false }""").Wait();
        Assert.True(Eventually(() => svc.Box.Calls == "start dxnetscan ns.json\n"), svc.Output);
        Assert.NotNull(partner.WaitFor(x => x.payload.Contains("\"owns\":[[\"PA\",\"ns.json\"]]")));
        Assert.True(File.Exists(Path.Combine(svc.Box.Root, "PA", ".dxlock", "ns.json.lock")));
    }
}
