// dxhisque (026) end to end: onlog and onaudit requests answered from historian files as dxhislog writes them.
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

public class HistorianQueryTests
{
    [Fact]
    public void OnlogAndOnauditRequestsAreAnsweredFromTheFiles()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var data = Path.Combine(dir, "data");
        // Older than the 1-day buffer, so only a request publishes it.
        var day = DateTime.UtcNow.AddDays(-10).ToString("yyyyMMdd");
        Directory.CreateDirectory(Path.Combine(data, "his.log.audit"));
        File.WriteAllText(Path.Combine(data, $"-{day}-10.log"), "{\"t1\":[[\n1,1.5,\"0101\"]]}");
        File.WriteAllText(Path.Combine(data, "datacount.log"), $"{{\"{day}\": 1}}");
        File.WriteAllText(Path.Combine(data, "his.log.audit", day + ".log"), "{\"e1\":[[1,[\"7\",\"u1\"]]]}\n{\"e2\":[[2,[\"7\",\"u2\"]]]}\n");
        var config = Path.Combine(dir, "dxhisque.json");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ], "id": "query1", "meta": { "name": "dxhisque" },
              "task": [ { "enable": true, "id": "query", "url": "{{data}}", "trigger": ["500"], "buffer": 1, "data": [ { "$csv": "dxhisque.csv" } ] } ] }
            """);
        File.WriteAllText(Path.Combine(dir, "dxhisque.csv"), "disable,name,description\n");
        using var listener = new Listener(broker.Port, "xda.json://#");
        using var module = new ModuleProcess("dxhisque", $"-s=c -c={config}");
        Assert.NotNull(listener.WaitFor(m => m.topic.StartsWith("xda.json://DEM0.dxhisque.") && m.topic.EndsWith("/DEM0/onchange")));

        listener.Publish("xda.json://DEM0.web.1/DEM0/onlog/?", $"{{\"{day}\":0}}").Wait();
        listener.Publish("xda.json://DEM0.web.1/DEM0/onaudit/?", $"{{\"year\":[[0,{day[..4]}]],\"month\":[[0,{day[4..6]}]],\"day\":[[0,{day[6..]}]]}}").Wait();
        var onlog = listener.WaitFor(m => m.topic.EndsWith($"/DEM0/onlog/{day}-10") && m.payload != "");
        var audit = listener.WaitFor(m => m.topic.EndsWith($"/DEM0/onaudit/log/{day[..4]}/{day[4..6]}/{day[6..]}") && m.payload != "");

        Assert.Contains("1.5", onlog?.payload ?? module.Output);
        Assert.Equal("[{\"e2\":[[2,[\"7\",\"u2\"]]]},{\"e1\":[[1,[\"7\",\"u1\"]]]}]", audit?.payload);
    }

    [Fact]
    public void OpenAlarmTextWithBackslashesIsLoadedAsValidJson()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var data = Path.Combine(dir, "data");
        Directory.CreateDirectory(Path.Combine(data, "his.log.alarm"));
        File.WriteAllText(Path.Combine(data, "his.log.alarm", $"-{DateTime.Now:yyyyMMdd}-1.log"),
            $$"""{"alm.path":[[{{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}},["1","C:\\new\\table",42]]]}""");
        var config = Path.Combine(dir, "dxhisque.json");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ], "id": "query1", "meta": { "name": "dxhisque" },
              "task": [ { "enable": true, "id": "query", "url": "{{data}}", "trigger": ["500"], "buffer": 1, "data": [ { "$csv": "dxhisque.csv" } ] } ] }
            """);
        File.WriteAllText(Path.Combine(dir, "dxhisque.csv"), "disable,name,description\n");
        using var listener = new Listener(broker.Port, "xda.json://#");
        using var module = new ModuleProcess("dxhisque", $"-s=c -c={config}");

        var load = listener.WaitFor(m => m.topic.EndsWith("/DEM0/onalm/load"));

        Assert.NotNull(load);
        Assert.Equal(@"C:\new\table", (string)JObject.Parse(load.Value.payload)["alm.path"][0][1][1]);
    }
}
