// dxsnmp (006) against Debian's snmpd on a free loopback port: OIDs polled -> tags, a tag write -> SNMP set, the startup walk -> dxsnmp_<task>.all.csv, each task's walk in its own file.
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

public class SnmpTests
{
    // snmpd with its config and persistent files in dir; sysContact is left out of the config so that it stays writable.
    private sealed class Agent : IDisposable
    {
        public int Port { get; }
        private readonly Process process;

        public Agent(string dir)
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                Port = ((IPEndPoint)udp.Client.LocalEndPoint).Port;
            var conf = Path.Combine(dir, "agent.conf");
            File.WriteAllText(conf, "view sys included .1.3.6.1.2.1.1\nrocommunity public 127.0.0.1 -V sys\nrwcommunity private 127.0.0.1 -V sys\nsysLocation lab7\n");
            var psi = new ProcessStartInfo("snmpd", $"-f -Lo -C -c {conf} -M /dev/null -m \"\" udp:127.0.0.1:{Port}") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.Environment["SNMP_PERSISTENT_DIR"] = dir;
            process = Process.Start(psi);
            Task.Run(() => { while (process.StandardOutput.ReadLine() is string l && !l.StartsWith("NET-SNMP version")) { } }).Wait(5000);
        }

        public string Tool(string name, string args, string oid)
        {
            var p = Process.Start(new ProcessStartInfo(name, $"{args} -c public -m \"\" 127.0.0.1:{Port} {oid}") { RedirectStandardOutput = true, RedirectStandardError = true });
            var output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        public void Dispose()
        {
            try { process.Kill(); process.WaitForExit(2000); } catch { }
        }
    }

    private static ModuleProcess Start(string dir, int agentPort, int brokerPort)
    {
        var config = Path.Combine(dir, "dxsnmp.json");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{brokerPort}}", "project": "DEM0" } ], "id": "snmp", "meta": { "name": "dxsnmp" },
              "task": [ { "enable": true, "id": "a1", "url": "127.0.0.1:{{agentPort}}", "community": "public", "trigger": 300, "timeout": 1000,
                          "data": [ { "$csv": "dxsnmp.csv" } ] },
                        { "enable": true, "id": "a2", "url": "127.0.0.1:{{agentPort}}", "community": "public", "trigger": 300, "timeout": 1000,
                          "data": [ { "$csv": "dxsnmp.csv" } ] } ] }
            """);
        File.WriteAllText(Path.Combine(dir, "dxsnmp.csv"),
            "disable,name,description,address,type,length,default,scale\n,uptime,,1.3.6.1.2.1.1.3.0,,,,\n,contact,,1.3.6.1.2.1.1.4.0,,,,\n,location,,.1.3.6.1.2.1.1.6.0,,,,\n");
        return new ModuleProcess("dxsnmp", $"-s=c -c={config}");
    }

    private static string Value(Listener listener, string tag) =>
        (string)JObject.Parse(listener.WaitFor(m => m.topic.EndsWith("/" + tag))?.payload ?? "{}")[tag]?[0][1];

    [Fact]
    public void PolledOidsArePublishedAsTags()
    {
        var dir = TempDir.Create();
        using var agent = new Agent(dir);
        using var broker = new Broker();
        using var listener = new Listener(broker.Port, "xda.json://#");
        using var module = Start(dir, agent.Port, broker.Port);

        Assert.Equal("lab7", Value(listener, "snmp.a1.location"));
        Assert.True(long.Parse(Value(listener, "snmp.a1.uptime") ?? "0") > 0, module.Output);
    }

    [Fact]
    public void TagWriteIsSentAsSnmpSet()
    {
        var dir = TempDir.Create();
        using var agent = new Agent(dir);
        using var broker = new Broker();
        using var listener = new Listener(broker.Port, "xda.json://#");
        using var module = Start(dir, agent.Port, broker.Port);
        Assert.NotNull(Value(listener, "snmp.a1.contact"));

        listener.Publish("xda.json://DEM0/DEM0/snmp.a1.contact", $"{{\"snmp.a1.contact\":[[{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},\"ops@lab7\"]]}}").Wait();

        string contact = null;
        for (int i = 0; i < 50 && contact != "\"ops@lab7\""; i++, Thread.Sleep(100))
            contact = agent.Tool("snmpget", "-v2c -Oqv", "1.3.6.1.2.1.1.4.0").Trim();
        Assert.Equal("\"ops@lab7\"", contact);
    }

    [Fact]
    public void StartupWalkListsTheAgentObjectsInAllCsv()
    {
        var dir = TempDir.Create();
        using var agent = new Agent(dir);
        using var broker = new Broker();
        var walked = agent.Tool("snmpwalk", "-v1 -On -Oq", "1.3.6.1").Split('\n').Count(l => l.StartsWith('.'));
        var path = Path.Combine(dir, "dxsnmp_a1.all.csv");
        using var module = Start(dir, agent.Port, broker.Port);

        string[] rows = [], rows2 = [];
        for (int i = 0; i < 100 && (rows.Length != walked + 1 || rows2.Length != walked + 1); i++, Thread.Sleep(100))
            try { rows = File.ReadAllLines(path); rows2 = File.ReadAllLines(Path.Combine(dir, "dxsnmp_a2.all.csv")); } catch (IOException) { }  // missing, or still locked by the writer

        Assert.Equal(walked + 1, rows2.Length);  // the second task's walk of the same agent, kept to itself
        Assert.Equal(walked + 1, rows.Length);
        Assert.Equal("address,type,length,scale,disable,name,description,default", rows[0]);
        Assert.Contains("1.3.6.1.2.1.1.6.0,OctetString,,,false,tag6,,", rows);
        Assert.Contains("1.3.6.1.2.1.1.3.0,TimeTicks,,,false,tag3,,", rows);
    }
}
