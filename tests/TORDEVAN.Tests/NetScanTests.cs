using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using dxnetscan;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

public class NetScanTests
{
    private static string WriteConfig(string dir, int brokerPort, string csv, string extra = "")
    {
        var config = Path.Combine(dir, "dxnetscan.json");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{brokerPort}}", "project": "DEM0" } ],
              "id": "netscan", "meta": { "name": "dxnetscan" },{{extra}}
              "task": [ { "enable": true, "id": "grp1", "trigger": 500, "timeout": 500, "data": [ { "$csv": "dxnetscan.csv" } ] } ] }
            """);
        File.WriteAllText(Path.Combine(dir, "dxnetscan.csv"), csv);
        return config;
    }

    private static long? TagValue((string topic, string payload)? message, string tag)
    {
        return message == null ? null : (long)JObject.Parse(message.Value.payload)[tag][0][1];
    }

    [Fact]
    public void RoundTripPerRowIsPublishedAsTags()
    {
        using var broker = new Broker();
        var open = new TcpListener(IPAddress.Loopback, 0);
        open.Start();
        var openPort = ((IPEndPoint)open.LocalEndpoint).Port;
        var closedPort = Broker.FreePort();
        var dir = TempDir.Create();
        var config = WriteConfig(dir, broker.Port,
            $"disable,name,description,url\n,open,,127.0.0.1:{openPort}\n,closed,,127.0.0.1:{closedPort}\n,icmp,,127.0.0.1\n,empty,,\ntrue,skipped,,127.0.0.1\n");
        using var listener = new Listener(broker.Port, "xda.json://#");
        var run = DxService.Run("dxnetscan", "i", config);

        var openMsg = listener.WaitFor(m => m.topic == "xda.json://DEM0/DEM0/netscan.grp1.open");
        var closedMsg = listener.WaitFor(m => m.topic == "xda.json://DEM0/DEM0/netscan.grp1.closed");
        var icmpMsg = listener.WaitFor(m => m.topic == "xda.json://DEM0/DEM0/netscan.grp1.icmp");
        var taskStatus = listener.WaitFor(m => m.topic.StartsWith("xda.json://DEM0.dxnetscan.netscan$") && m.topic.EndsWith("/DEM0/onchange")
            && JObject.Parse(m.payload)["netscan.grp1"]?[0][1].Value<bool>() == false);
        open.Stop();
        var pid = DxService.Pid(run);
        File.Delete(config);
        DxService.Run("dxnetscan", "u", config, run);

        Assert.True(TagValue(openMsg, "netscan.grp1.open") > 0, DxService.Log(run));
        Assert.Equal(0, TagValue(closedMsg, "netscan.grp1.closed"));
        Assert.True(TagValue(icmpMsg, "netscan.grp1.icmp") > 0);
        Assert.NotNull(taskStatus);
        Assert.DoesNotContain(listener.Messages, m => m.topic.EndsWith("netscan.grp1.empty") || m.topic.EndsWith("netscan.grp1.skipped"));
        Assert.Contains("No license found.", DxService.Log(run));
        Assert.True(DxService.Ended(pid), "-s=u did not stop the module");
        Assert.False(File.Exists(config), "-s=u wrote the deleted config back");
    }

    [Fact]
    public void WatchdogCountsUpTheRestartsOfADeadTaskUnderUpdate()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var config = WriteConfig(dir, broker.Port, $"disable,name,description,url\n,closed,,127.0.0.1:{Broker.FreePort()}\n",
            """ "watchdog": 1000, "update": [ "500" ],""");
        using var module = new ModuleProcess("dxnetscan", $"-s=c -c={config}");

        // the status tags and the port's 0 a restart writes into the new store are no recovery of the dead task
        Assert.True(module.WaitForOutput("(attempt 2/3)", 40000), module.Output);
        Assert.DoesNotContain("Data flow recovered", module.Output);
    }

    [Fact]
    public void RedundantInstancesSplitTheTasksAndTheOtherTakesThemWhenOneStops()
    {
        using var broker = new Broker();
        var open = new TcpListener(IPAddress.Loopback, 0);
        open.Start();
        var dir = TempDir.Create();
        var config = Path.Combine(dir, "dxnetscan.json");
        var tasks = string.Join(",", Enumerable.Range(1, 4).Select(i => $$"""{ "enable": true, "id": "t{{i}}", "trigger": 500, "timeout": 500, "data": [ { "$csv": "dxnetscan.csv" } ] }"""));
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0", "priority": 1 } ],
              "id": "red", "update": [ "500" ], "meta": { "name": "dxnetscan" }, "task": [ {{tasks}} ] }
            """);
        File.WriteAllText(Path.Combine(dir, "dxnetscan.csv"), $"disable,name,description,url\n,h,,127.0.0.1:{((IPEndPoint)open.LocalEndpoint).Port}\n");
        using var listener = new Listener(broker.Port, "xda.json://+/DEM0/onchange");
        // the tasks an instance holds: the last "Task '<id>' -> <instance> (this instance: True|False)" line of each task
        static HashSet<string> Held(ModuleProcess m) => Regex.Matches(m.Output, @"Task '(red\.t\d)' -> \S+ \(this instance: (True|False)\)")
            .GroupBy(x => x.Groups[1].Value).Where(g => g.Last().Groups[2].Value == "True").Select(g => g.Key).ToHashSet();

        using var a = new ModuleProcess("dxnetscan", $"-s=c -v=2 -c={config}");
        Assert.True(a.WaitForOutput("Redundancy initialized"), a.Output);
        using var b = new ModuleProcess("dxnetscan", $"-s=c -v=2 -c={config}");
        Assert.True(a.WaitForOutput("Redundancy: Instance joined") && b.WaitForOutput("Redundancy: Instance joined"), a.Output + b.Output);
        Thread.Sleep(1000);
        var (heldA, heldB) = (Held(a), Held(b));
        b.Dispose();
        open.Stop(); // a value that only a scan after b's end can give: a closes what it took over with 0 (the newest sample of a batch, which lists the newest first)
        for (int i = 0; i < 100 && Held(a).Count < 4; i++) Thread.Sleep(100);

        Assert.Equal(4, heldA.Count + heldB.Count);
        Assert.Equal(4, heldA.Union(heldB).Count());
        Assert.True(a.WaitForOutput("Redundancy: Instance closed"), a.Output);
        Assert.Equal(4, Held(a).Count);
        Assert.True(heldB.All(t => listener.WaitFor(m => JObject.Parse(m.payload)[t + ".h"]?.MaxBy(e => e[0].Value<DateTime>())?[1].Value<long>() == 0) != null), a.Output);
    }

    [Fact]
    public void MissingConfigAndCsvAreWrittenFromDefaults()
    {
        var dir = TempDir.Create();
        var config = Path.Combine(dir, "dxnetscan.json");
        using (var module = new ModuleProcess("dxnetscan", $"-s=c -c={config}"))
            Assert.True(module.WaitForOutput("Default CSV configuration file"), module.Output);

        var json = JObject.Parse(File.ReadAllText(config));
        Assert.Equal("netscan", (string)json["id"]);
        Assert.Equal("dxnetscan.csv", (string)json["task"][0]["data"][0]["$csv"]);
        Assert.Equal("disable,name,description,url", File.ReadAllText(Path.Combine(dir, "dxnetscan.csv")).Trim());
    }

    [Fact]
    public void UnreadableConfigEndsTheModule()
    {
        var dir = TempDir.Create();
        var config = Path.Combine(dir, "dxnetscan.json");
        File.WriteAllText(config, "\"servers\": [ ]"); // the braces left out: no object to read
        File.WriteAllText(Path.Combine(dir, "dxnetscan.csv"), "disable,name,description,url\n");
        using var module = new ModuleProcess("dxnetscan", $"-s=c -c={config}");

        for (int i = 0; i < 150 && !module.HasExited; i++) Thread.Sleep(100);

        Assert.True(module.HasExited, module.Output);
        Assert.Contains("Failed to load module configuration.", module.Output);
        Assert.DoesNotContain("NullReferenceException", module.Output); // its stop has no task to tear down
    }

    [Fact]
    public void ConfigLoadComposesNamesDropsDisabledRowsAndParsesServers()
    {
        var dir = TempDir.Create();
        var path = WriteConfig(dir, 1884, "disable,name,description,url\n,a,,h1\ntrue,b,,h2\n,c,,h3:80\n");
        var msg = new List<StatusMessage>();

        var config = new NetscanConfig().Create(JsonFile.DeserializeObjectFromFile<NetscanConfigJson>(path), path, ref msg);

        var task = Assert.Single(config.task);
        Assert.Equal(new[] { "netscan.grp1.a", "netscan.grp1.c" }, task.dataList);
        Assert.Equal("h3:80", task.dataVal[1].url);
        Assert.Equal(Path.Combine(dir, "dxnetscan.csv"), Assert.Single(config.csvList));
        Assert.Equal(("127.0.0.1", 1884), (config.servers[0].url, config.servers[0].port));
        Assert.False(config.IsDefault);
        Assert.Equal(new HashSet<string> { "DEM0" }, config.projects);
        Assert.Equal(500, task.timeout);

        var json = JsonFile.DeserializeObjectFromFile<NetscanConfigJson>(path);
        json.servers = null;
        var fallback = new NetscanConfig().Create(json, path, ref msg);
        Assert.True(fallback.IsDefault);
        Assert.Empty(fallback.customServers);
    }
}

/// <summary>The shipped stand-in for the OS service tool (stubs/dxservice) on the PATH of a module's -s=i / -s=u.</summary>
internal static class DxService
{
    public static readonly string Tool = Path.GetFullPath(Path.Combine(ModuleProcess.BinDir, "..", "stubs", "dxservice"));

    /// <summary>Runs bin/module -s=verb -c=config from the run folder's parent, not the config's folder, as a user does; the services' pids and output go to run (beside the project folder when null).</summary>
    public static string Run(string module, string verb, string config, string run = null)
    {
        run ??= Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(config)), "run");
        var psi = new ProcessStartInfo(Path.Combine(ModuleProcess.BinDir, module), $"-s={verb} -c={config}")
            { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = Path.GetDirectoryName(run) };
        psi.Environment["PATH"] = Tool + ":" + psi.Environment["PATH"];
        psi.Environment["DX_BIN"] = ModuleProcess.BinDir;
        psi.Environment["DX_SERVICE_RUN"] = run;
        using var p = Process.Start(psi);
        p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return run;
    }

    public static string Log(string run) => string.Concat(Directory.GetFiles(run, "*.log").Select(File.ReadAllText));

    public static int Pid(string run) => int.Parse(File.ReadAllText(Directory.GetFiles(run, "*.pid").Single()).Trim());

    /// <summary>Whether the process has ended (or is a zombie) within 10 s.</summary>
    public static bool Ended(int pid)
    {
        var stat = $"/proc/{pid}/stat";
        for (int i = 0; i < 100 && File.Exists(stat) && !File.ReadAllText(stat).Contains(") Z "); i++) Thread.Sleep(100);
        return !File.Exists(stat) || File.ReadAllText(stat).Contains(") Z ");
    }
}
