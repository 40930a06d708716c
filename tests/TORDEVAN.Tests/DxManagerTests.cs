// dxmanager end to end: its embedded broker, the modules it launches, its dx-config requests.
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using MQTTnet;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

public class DxManagerTests
{
    const string Project = "DXMTEST";

    /// <summary>bin/dxmanager -s=c (console = standalone: hosts the broker) on a project folder, stopped by SIGTERM.</summary>
    sealed class ManagerRun : IDisposable
    {
        public readonly int Tcp = Broker.FreePort(), Ws = Broker.FreePort();
        public readonly string Dir = TempDir.Create();
        public string Run => Path.Combine(Path.GetDirectoryName(Dir), "run");
        Process process;
        readonly System.Text.StringBuilder output = new();

        public ManagerRun(string pwdFile = "", string cert = "", string user = null, string pass = null)
        {
            var server = $$"""{ "url": "127.0.0.1:{{Tcp}}", "project": "{{Project}}", "tls": {{(cert != "" ? "true" : "false")}}{{(user == null ? "" : $", \"username\": \"{user}\", \"password\": \"{pass}\"")}} }""";
            File.WriteAllText(Path.Combine(Dir, "dxmanager.json"), $$"""
                { "servers": [ {{server}} ], "id": "module01", "meta": { "name": "dxmanager" },
                  "task": [ { "enable": true, "id": "manager01", "tcpip": {{Tcp}}, "websocket": {{Ws}},
                              "pwdFile": "{{pwdFile}}", "cert": "{{cert}}", "data": [ { "$csv": "dxmanager.csv" } ] } ] }
                """);
            File.WriteAllText(Path.Combine(Dir, "dxmanager.csv"), "disable,name,description\n");
        }

        public string ModuleConfig(string name, string user = null, string pass = null)
        {
            File.WriteAllText(Path.Combine(Dir, name + ".json"), $$"""
                { "servers": [ { "url": "127.0.0.1:{{Tcp}}", "project": "{{Project}}"{{(user == null ? "" : $", \"username\": \"{user}\", \"password\": \"{pass}\"")}} } ],
                  "id": "{{name}}", "meta": { "name": "dxnetscan" },
                  "task": [ { "enable": true, "id": "grp1", "trigger": 500, "timeout": 500, "data": [ { "$csv": "{{name}}.csv" } ] } ] }
                """);
            File.WriteAllText(Path.Combine(Dir, name + ".csv"), $"disable,name,description,url\n,self,,127.0.0.1:{Tcp}\n");
            return Path.Combine(Dir, name + ".json");
        }

        public ManagerRun Start(string path = null)
        {
            var psi = new ProcessStartInfo(Path.Combine(ModuleProcess.BinDir, "dxmanager"), $"-s=c -c={Dir}/dxmanager.json")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, WorkingDirectory = Dir };
            psi.Environment["DX_BIN"] = ModuleProcess.BinDir;
            if (path != null) psi.Environment["PATH"] = path + ":" + psi.Environment["PATH"];
            psi.Environment["DX_SERVICE_RUN"] = Run;
            process = Process.Start(psi);
            process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            for (int i = 0; i < 150 && !Output.Contains("Connected to server 127.0.0.1:" + Tcp); i++) Thread.Sleep(100);
            return this;
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public void Stop()
        {
            Process.Start("kill", $"-TERM {process.Id}").WaitForExit();
            process.WaitForExit(15000);
        }

        public void Dispose()
        {
            try { if (!process.HasExited) { process.Kill(true); process.WaitForExit(3000); } } catch { }
        }
    }

    /// <summary>An MQTT client over TCP/TLS or WebSocket that keeps what it receives.</summary>
    static IMqttClient Connect(MqttClientOptionsBuilder b, List<(string topic, string payload)> into, params string[] topics)
    {
        var c = new MqttClientFactory().CreateMqttClient();
        c.ApplicationMessageReceivedAsync += e =>
        {
            lock (into) into.Add((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString()));
            return Task.CompletedTask;
        };
        c.ConnectAsync(b.WithClientId("t" + Guid.NewGuid().ToString("N")[..8]).WithTimeout(TimeSpan.FromSeconds(5)).Build()).Wait();
        foreach (var t in topics) c.SubscribeAsync(t).Wait();
        return c;
    }

    static (string topic, string payload)? WaitFor(List<(string topic, string payload)> got, Func<(string topic, string payload), bool> match, int ms = 15000)
    {
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < ms)
        {
            lock (got) foreach (var m in got) if (match(m)) return m;
            Thread.Sleep(100);
        }
        return null;
    }

    static readonly string TagTopic = $"xda.json://{Project}/{Project}/ns.grp1.self";

    static int requests;

    /// <summary>A dx-config request of editor ed1 to dxmanager and its answer (got holds xda.json://+/ed1/oncfg).</summary>
    static JObject Ask(ManagerRun mgr, IMqttClient c, List<(string topic, string payload)> got, string op, object args = null)
    {
        var body = JObject.FromObject(args ?? new { });
        var id = Interlocked.Increment(ref requests).ToString();
        body["reqId"] = id;
        body["op"] = op;
        c.PublishStringAsync("xda.json://ed1/dx-config/oncfg/?", body.ToString()).Wait();
        var m = WaitFor(got, x => x.topic.StartsWith($"xda.json://{Project}.dxmanager.") && (string)JObject.Parse(x.payload)["req_id"] == id);
        Assert.True(m != null, op + " not answered\n" + mgr.Output);
        return JObject.Parse(m.Value.payload);
    }

    [Fact]
    public void BrokerCarriesModuleTagsOverTcpAndWebSocket()
    {
        using var mgr = new ManagerRun("users.txt", user: "dx", pass: "pw1");
        File.WriteAllText(Path.Combine(mgr.Dir, "users.txt"), "dx:pw1\nop:pw2\n");
        mgr.Start();
        using var module = new ModuleProcess("dxnetscan", $"-s=c -c={mgr.ModuleConfig("ns", "dx", "pw1")}");
        var tcp = new List<(string, string)>();
        var ws = new List<(string, string)>();
        using var c1 = Connect(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", mgr.Tcp).WithCredentials("op", "pw2"), tcp, TagTopic);
        using var c2 = Connect(new MqttClientOptionsBuilder().WithWebSocketServer(o => o.WithUri($"ws://127.0.0.1:{mgr.Ws}/")).WithCredentials("dx", "pw1"), ws, TagTopic);

        Assert.NotNull(WaitFor(tcp, m => m.topic == TagTopic && (long)JObject.Parse(m.payload)["ns.grp1.self"][0][1] > 0));
        Assert.NotNull(WaitFor(ws, m => m.topic == TagTopic));
        Assert.Contains("Connected to server 127.0.0.1:" + mgr.Tcp, module.Output);
    }

    [Fact]
    public void BrokerRefusesWrongPassword()
    {
        using var mgr = new ManagerRun("users.txt", user: "dx", pass: "pw1");
        File.WriteAllText(Path.Combine(mgr.Dir, "users.txt"), "dx:pw1\n");
        mgr.Start();
        var got = new List<(string, string)>();
        foreach (var b in new[] { new MqttClientOptionsBuilder().WithCredentials("dx", "bad"), new MqttClientOptionsBuilder() })
        {
            using var client = new MqttClientFactory().CreateMqttClient();
            var result = client.ConnectAsync(b.WithTcpServer("127.0.0.1", mgr.Tcp).Build()).Result;
            Assert.Equal(MqttClientConnectResultCode.BadUserNameOrPassword, result.ResultCode);
        }
        using var module = new ModuleProcess("dxnetscan", $"-s=c -c={mgr.ModuleConfig("ns", "dx", "bad")}");
        Assert.True(module.WaitForOutput("Failed to connect to server 127.0.0.1:" + mgr.Tcp), module.Output);
        using var c = Connect(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", mgr.Tcp).WithCredentials("dx", "pw1"), got);
        Assert.True(c.IsConnected);
    }

    [Fact]
    public void BrokerUsesTlsWhenCertIsSet()
    {
        var dir = TempDir.Create();
        using var rsa = RSA.Create(2048);
        var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var pfx = Path.Combine(dir, "server.pfx");
        File.WriteAllBytes(pfx, req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)).Export(X509ContentType.Pfx, ""));
        using var mgr = new ManagerRun(cert: pfx).Start();
        Thread.Sleep(1000); // the index is kept (retained) before the editors subscribe: a subscribe at the same moment as its publish can miss it
        var topic = "xda.json://+/dx-config";
        var tls = new List<(string, string)>();
        var wss = new List<(string, string)>();
        void Tls(MqttClientTlsOptionsBuilder t) => t.UseTls().WithCertificateValidationHandler(_ => true);
        using var c1 = Connect(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", mgr.Tcp).WithTlsOptions(Tls), tls, topic);
        using var c2 = Connect(new MqttClientOptionsBuilder().WithWebSocketServer(o => o.WithUri($"wss://127.0.0.1:{mgr.Ws}/")).WithTlsOptions(Tls), wss, topic);

        Assert.True(WaitFor(tls, m => m.payload.Contains("dxmanager.json")) != null, mgr.Output);
        Assert.True(WaitFor(wss, m => m.payload.Contains("dxmanager.json")) != null, mgr.Output);
        Assert.ThrowsAny<Exception>(() => Connect(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", mgr.Tcp), tls));
    }

    [Fact]
    public void ModulesFromRowsAreStartedAndStoppedOnStop()
    {
        using var mgr = new ManagerRun();
        mgr.ModuleConfig("ns");
        mgr.ModuleConfig("ns2");
        File.WriteAllText(Path.Combine(mgr.Dir, "dxmanager.csv"), "disable,name,description,mode\nfalse,ns.json,scan,\nfalse,ns2.json,scan,console\n");
        mgr.Start(DxService.Tool);
        var got = new List<(string topic, string payload)>();
        var ns2Topic = $"xda.json://{Project}/{Project}/ns2.grp1.self";
        using var c = Connect(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", mgr.Tcp), got, TagTopic, ns2Topic, "xda.json://+/ed1/oncfg");
        Assert.True(WaitFor(got, m => m.topic == TagTopic) != null && WaitFor(got, m => m.topic == ns2Topic) != null, mgr.Output);
        int Pid(string name, int old = 0)
        {
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
                foreach (var f in Directory.GetFiles(mgr.Run, $"dxnetscan@*-{name}.json.pid"))
                    if (int.TryParse(File.ReadAllText(f).Trim(), out var p) && p != old && Directory.Exists("/proc/" + p)) return p;
            return old;
        }
        var (pid, pid2) = (Pid("ns"), Pid("ns2"));

        // a service-mode row is stopped, started and restarted through its own -s=u/-s=i (dxservice)
        var old = pid;
        var svcStopped = (bool)Ask(mgr, c, got, "stop", new { path = "ns.json" })["ok"] && DxService.Ended(old);
        var svcStarted = (bool)Ask(mgr, c, got, "start", new { path = "ns.json" })["ok"] && (pid = Pid("ns", old)) != old;
        var svcRestarted = (bool)Ask(mgr, c, got, "restart", new { path = "ns.json" })["ok"] && DxService.Ended(old = pid) && (pid = Pid("ns", old)) != old;
        string Hash(string f) => (string)Ask(mgr, c, got, "get", new { path = f })["baseHash"];
        var renamed = (bool)Ask(mgr, c, got, "rename", new { path = "ns.json", newPath = "ns3.json", baseHash = Hash("ns.json") })["ok"] && DxService.Ended(old = pid) && (pid = Pid("ns3", old)) != old;

        // a console module is stopped by dxmanager's Exit command; the stop (-s=u) of a deleted config does not write it back
        var stopped = (bool)Ask(mgr, c, got, "stop", new { path = "ns2.json" })["ok"] && DxService.Ended(pid2);
        var deleted = (bool)Ask(mgr, c, got, "delete", new { path = "ns3.json", baseHash = Hash("ns3.json") })["ok"] && DxService.Ended(pid);
        // a restart of the stopped console row starts it, of the running one hands the module over to a successor
        for (int i = 0; i < 100 && Directory.Exists("/proc/" + pid2); i++) Thread.Sleep(100); // the stand-in counts an unreaped process as running
        lock (got) got.Clear();
        var conStarted = (bool)Ask(mgr, c, got, "restart", new { path = "ns2.json" })["ok"] && (pid2 = Pid("ns2", old = pid2)) != old && WaitFor(got, m => m.topic == ns2Topic) != null;
        var conRestarted = (bool)Ask(mgr, c, got, "restart", new { path = "ns2.json" })["ok"];
        for (int i = 0; i < 150 && !DxService.Log(mgr.Run).Contains("Handover complete"); i++) Thread.Sleep(100);
        var conRenamed = (bool)Ask(mgr, c, got, "rename", new { path = "ns2.json", newPath = "ns4.json", baseHash = Hash("ns2.json") })["ok"] && Pid("ns4") != 0;
        // a console module that has ended by itself (SIGTERM, as its trial ends) is started again by a restart
        var p4 = Pid("ns4");
        Process.Start("kill", $"-TERM {p4}").WaitForExit();
        for (int i = 0; i < 100 && Directory.Exists("/proc/" + p4); i++) Thread.Sleep(100);
        var endedRestarted = (bool)Ask(mgr, c, got, "restart", new { path = "ns4.json" })["ok"] && Pid("ns4", p4) != p4;
        mgr.Stop();

        Assert.True((svcStopped, svcStarted, svcRestarted, renamed) == (true, true, true, true), $"service-mode ns: stopped {svcStopped}, started {svcStarted}, restarted {svcRestarted}, renamed {renamed}\n" + mgr.Output);
        Assert.True(conStarted && conRestarted && DxService.Log(mgr.Run).Contains("Handover complete"), "the restart of console row ns2 did not reach it\n" + mgr.Output);
        Assert.True(conRenamed, "the renamed running console row ns4 was not started\n" + mgr.Output);
        Assert.True(endedRestarted, "the restart of console row ns4, ended by itself, started nothing\n" + mgr.Output);
        Assert.True(stopped, "the Exit command did not end ns2\n" + mgr.Output);
        Assert.True(deleted && DxService.Ended(pid) && DxService.Ended(pid2), "module still running");
        Assert.False(File.Exists(Path.Combine(mgr.Dir, "ns3.json")), "the stop wrote the deleted config back");
        Assert.Empty(Directory.GetFiles(mgr.Run, "*.pid"));
    }

    [Fact]
    public void ConfigRequestsAreAnsweredOnTheReplyTopic()
    {
        using var mgr = new ManagerRun();
        mgr.ModuleConfig("ns");
        File.WriteAllText(Path.Combine(mgr.Dir, "ghost.json"), """{ "id": "ghost", "meta": { "name": "dxnosuch" }, "task": [] }""");
        mgr.Start();
        var got = new List<(string, string)>();
        using var c = Connect(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", mgr.Tcp), got, "xda.json://+/ed1/oncfg");
        JObject Ask(string op, object args = null) => DxManagerTests.Ask(mgr, c, got, op, args);
        string Hash(string f) => (string)Ask("get", new { path = f })["baseHash"];

        Assert.True((bool)Ask("index")["ok"]);
        var page = Ask("get", new { path = "ns.csv", page = new { size = 1, idx = 1 } });
        Assert.Equal((1, $"disable,name,description,url\n,self,,127.0.0.1:{mgr.Tcp}"), ((int)page["lines"], (string)page["content"]));
        Assert.True((bool)Ask("schema", new { path = "ns.json" })["ok"]);
        Assert.True((bool)Ask("types")["ok"]);
        Assert.Equal("no default template for 'dxnosuch'", (string)Ask("defaults", new { content = "dxnosuch" })["error"]);
        Assert.True((bool)Ask("save", new { path = "ns.csv", content = "disable,name,description,url\n,a,,h\n" })["ok"]);
        Assert.True((bool)Ask("apply", new { path = "ns.csv", content = "disable,name,description,url\n,b,,h\n" })["ok"]);
        Assert.Equal("disable,name,description,url\n,b,,h\n", File.ReadAllText(Path.Combine(mgr.Dir, "ns.csv")));
        var arrayTrigger = File.ReadAllText(Path.Combine(mgr.Dir, "ns.json")).Replace("\"trigger\": 500", "\"trigger\": [\"2000\"]");
        Assert.True((bool)Ask("apply", new { path = "ns.json", content = arrayTrigger })["ok"], "the shipped schema refused an array trigger");
        Assert.True((bool)Ask("rename", new { path = "ns.json", newPath = "ns2.json", baseHash = Hash("ns.json") })["ok"]);
        Assert.True(File.Exists(Path.Combine(mgr.Dir, "ns2.json")) && !File.Exists(Path.Combine(mgr.Dir, "ns.json")));
        Assert.True((bool)Ask("delete", new { path = "ns2.json", baseHash = Hash("ns2.json") })["ok"]);
        Assert.False(File.Exists(Path.Combine(mgr.Dir, "ns2.json")));
        foreach (var op in new[] { "stop", "restart", "svcstate" })
            Assert.NotNull(Ask(op, new { path = "ghost.json" })["ok"]);
        var bad = Ask("start", new { path = "ghost.json" });
        Assert.Equal((false, "module 'dxnosuch' is not installed."), ((bool)bad["ok"], (string)bad["error"]));
    }

    [Fact]
    public void ServiceStartOfAConfigNameWithASpaceRunsThatConfig()
    {
        using var mgr = new ManagerRun();
        mgr.ModuleConfig("ns 1");
        File.WriteAllText(Path.Combine(mgr.Dir, "dxmanager.csv"), "disable,name,description,mode\nfalse,ns 1.json,scan,\n");
        mgr.Start(DxService.Tool);
        var got = new List<(string topic, string payload)>();
        var topic = $"xda.json://{Project}/{Project}/ns 1.grp1.self";
        using var c = Connect(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", mgr.Tcp), got, topic, "xda.json://+/ed1/oncfg");
        // the row's name is refused at load; an editor's start runs it through its own -s=i in the config's folder
        var started = (bool)Ask(mgr, c, got, "start", new { path = "ns 1.json" })["ok"] && WaitFor(got, m => m.topic == topic, 10000) != null;
        var pids = Directory.GetFiles(mgr.Run, "dxnetscan@*.pid").Select(Path.GetFileName).ToArray();
        Ask(mgr, c, got, "stop", new { path = "ns 1.json" });
        mgr.Stop();

        Assert.True(started && pids.Length == 1 && pids[0].EndsWith("-ns 1.json.pid"), $"started {started}, services [{string.Join(", ", pids)}]\n{mgr.Output}{DxService.Log(mgr.Run)}");
        Assert.Empty(Directory.GetFiles(mgr.Run, "*.pid"));
    }
}
