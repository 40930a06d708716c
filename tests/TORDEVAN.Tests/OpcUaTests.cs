using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

public class OpcUaTests
{
    private static (string svr, string cli) WriteConfigs(string dir, int brokerPort, int uaPort, string user, bool subscription, int trigger)
    {
        var svr = Path.Combine(dir, "svr", "dxopcuasvr.json");
        var cli = Path.Combine(dir, "cli", "dxopcuacli.json");
        Directory.CreateDirectory(Path.GetDirectoryName(svr));
        Directory.CreateDirectory(Path.GetDirectoryName(cli));
        File.WriteAllText(svr, $$"""
            { "servers": [ { "url": "127.0.0.1:{{brokerPort}}", "project": "DEM0" } ], "id": "opcuasvr",
              "task": [ { "enable": true, "id": "ua1", "port": {{uaPort}}, "username": "{{user}}", "password": "{{user}}", "data": [ { "$csv": "dxopcuasvr.csv" } ] } ] }
            """);
        File.WriteAllText(Path.Combine(dir, "svr", "dxopcuasvr.csv"), "disable,name,description,address,type\n,Temp,,ns=2;s=Temp,real64\n,Count,,ns=2;s=Count,int32\n");
        File.WriteAllText(cli, $$"""
            { "servers": [ { "url": "127.0.0.1:{{brokerPort}}", "project": "DEM0" } ], "id": "opcuacli", "meta": { "name": "dxopcuacli" }, "update": [ "500" ],
              "task": [ { "enable": true, "id": "c1", "url": "opc.tcp://127.0.0.1:{{uaPort}}", "username": "{{user}}", "password": "{{user}}",
                          "subscription": {{(subscription ? "true" : "false")}}, "trigger": [ "{{trigger}}" ], "data": [ { "$csv": "dxopcuacli.csv" } ] } ] }
            """);
        File.WriteAllText(Path.Combine(dir, "cli", "dxopcuacli.csv"), "disable,name,description,address,type,default,scale\n,Temp,,ns=2;s=Temp,real64,,\n,Count,,ns=2;s=Count,int32,,\n");
        return (svr, cli);
    }

    private static bool HasValue((string topic, string payload) m, string topicStart, string topicEnd, string tag, double value) =>
        m.topic.StartsWith(topicStart) && m.topic.EndsWith(topicEnd) && JObject.Parse(m.payload)[tag]?[0][1] is JValue v
            && v.Type is JTokenType.Float or JTokenType.Integer && (double)v == value;

    private static void MirrorTemp(Listener listener, double value) =>
        listener.Publish("xda.json://DEM0.other.x1/DEM0/onchange", $"{{\"opcuasvr.ua1.Temp\":[[{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},{value}]]}}").Wait();

    [Fact]
    public void MirroredTagReachesTheClientBySubscriptionAndBrowseListsTheNodes()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var (svrConfig, cliConfig) = WriteConfigs(dir, broker.Port, Broker.FreePort(), "", true, 600000);
        using var listener = new Listener(broker.Port, "xda.json://#");
        using var server = new ModuleProcess("dxopcuasvr", $"-s=c -c={svrConfig}");
        Assert.True(server.WaitForOutput(": Good"), server.Output);
        using var client = new ModuleProcess("dxopcuacli", $"-s=c -c={cliConfig}");
        Assert.True(client.WaitForOutput("Create Monitored Items succeeded."), client.Output);
        Assert.True(client.WaitForOutput("Successfully created OPC UA server taglist file"), client.Output);

        MirrorTemp(listener, 21.5);

        Assert.NotNull(listener.WaitFor(m => HasValue(m, "xda.json://DEM0.dxopcuacli.", "/onchange", "opcuacli.c1.Temp", 21.5)));
        Assert.Equal("disable,name,description,address,type,default,scale\nfalse,opcuasvr.ua1.Temp,,ns=2;s=Temp,real64,,\nfalse,opcuasvr.ua1.Count,,ns=2;s=Count,int32,,\n",
            File.ReadAllText(Path.Combine(dir, "cli", "opcuacli.c1.all.csv")).Replace("\r", ""));
    }

    [Fact]
    public void ClientTagWriteSetsTheServerTagAndPollingReadsNodes()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var uaPort = Broker.FreePort();
        var (svrConfig, cliConfig) = WriteConfigs(dir, broker.Port, uaPort, "op", false, 500);
        using var listener = new Listener(broker.Port, "xda.json://#");
        using var server = new ModuleProcess("dxopcuasvr", $"-s=c -c={svrConfig}");
        Assert.True(server.WaitForOutput(": Good"), server.Output);
        using var client = new ModuleProcess("dxopcuacli", $"-s=c -c={cliConfig}");

        // a second client with a wrong password, its connections counted on their way to the server
        var relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        int connections = 0;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var c = await relay.AcceptTcpClientAsync();
                Interlocked.Increment(ref connections);
                var s = new TcpClient();
                await s.ConnectAsync(IPAddress.Loopback, uaPort);
                _ = c.GetStream().CopyToAsync(s.GetStream());
                _ = s.GetStream().CopyToAsync(c.GetStream());
            }
        });
        var badConfig = Path.Combine(dir, "bad", "dxopcuacli.json");
        Directory.CreateDirectory(Path.GetDirectoryName(badConfig));
        File.WriteAllText(badConfig, File.ReadAllText(cliConfig).Replace("\"password\": \"op\"", "\"password\": \"wrong\"")
            .Replace("\"id\": \"opcuacli\"", "\"id\": \"badcli\"").Replace($":{uaPort}\"", $":{((IPEndPoint)relay.LocalEndpoint).Port}\""));
        using var badClient = new ModuleProcess("dxopcuacli", $"-s=c -c={badConfig}");
        Assert.True(client.WaitForOutput("Successfully created OPC UA server taglist file"), client.Output);

        listener.Publish("xda.json://DEM0/DEM0/opcuacli.c1.Count", $"{{\"opcuacli.c1.Count\":[[{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},42]]}}").Wait();
        MirrorTemp(listener, 7.25);

        Assert.True(listener.WaitFor(m => HasValue(m, "xda.json://DEM0/DEM0/opcuasvr.ua1.Count", "Count", "opcuasvr.ua1.Count", 42)) != null, server.Output + client.Output);
        Assert.NotNull(listener.WaitFor(m => HasValue(m, "xda.json://DEM0.dxopcuacli.", "/onchange", "opcuacli.c1.Temp", 7.25)));

        // the rejected client retries in its own loop (every 5 s) only: one connection per attempt
        for (int i = 0; i < 200 && badClient.Output.Split("failed. Error").Length <= 3; i++) Thread.Sleep(100);
        Assert.True(badClient.Output.Split("failed. Error").Length > 3, badClient.Output);
        Assert.Equal(3, connections);
        relay.Stop();
    }
}
