using System.Net;
using System.Net.Sockets;
using dxnetscan;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

public class NetScanTests
{
    private static string WriteConfig(string dir, int brokerPort, string csv)
    {
        var config = Path.Combine(dir, "dxnetscan.json");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{brokerPort}}", "project": "DEM0" } ],
              "id": "netscan", "meta": { "name": "dxnetscan" },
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
        using var module = new ModuleProcess("dxnetscan", $"-s=c -c={config}");

        var openMsg = listener.WaitFor(m => m.topic == "xda.json://DEM0/DEM0/netscan.grp1.open");
        var closedMsg = listener.WaitFor(m => m.topic == "xda.json://DEM0/DEM0/netscan.grp1.closed");
        var icmpMsg = listener.WaitFor(m => m.topic == "xda.json://DEM0/DEM0/netscan.grp1.icmp");
        var taskStatus = listener.WaitFor(m => m.topic.StartsWith("xda.json://DEM0.dxnetscan.netscan$") && m.topic.EndsWith("/DEM0/onchange")
            && JObject.Parse(m.payload)["netscan.grp1"]?[0][1].Value<bool>() == false);
        open.Stop();

        Assert.True(TagValue(openMsg, "netscan.grp1.open") > 0, module.Output);
        Assert.Equal(0, TagValue(closedMsg, "netscan.grp1.closed"));
        Assert.True(TagValue(icmpMsg, "netscan.grp1.icmp") > 0);
        Assert.NotNull(taskStatus);
        Assert.DoesNotContain(listener.Messages, m => m.topic.EndsWith("netscan.grp1.empty") || m.topic.EndsWith("netscan.grp1.skipped"));
        Assert.Contains("No license found.", module.Output);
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
