// dxhislog (024) and dxhissim (017) end to end: MQTT onchange/onalm/onaudit into historian files, hour files replayed as onchange.
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

public class HistorianTests
{
    private static string WriteConfig(string dir, string name, int port, string tasks, string extra = "")
    {
        var config = Path.Combine(dir, name + ".json");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{port}}", "project": "DEM0" } ], "id": "his", "meta": { "name": "{{name}}" }, {{extra}}
              "task": [ {{tasks}} ] }
            """);
        return config;
    }

    private static JObject WaitForFile(string dir, string pattern, Func<JObject, bool> match)
    {
        for (int i = 0; i < 100; i++, Thread.Sleep(100))
        {
            foreach (var f in Directory.Exists(dir) ? Directory.GetFiles(dir, pattern) : [])
                try { if (JObject.Parse(File.ReadAllText(f)) is var o && match(o)) return o; } catch (Exception) { }
        }
        return null;
    }

    [Fact]
    public void LoggerWritesOnchangeHourFilesAlarmsAndAudits()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var data = Path.Combine(dir, "data");
        var task = $$"""{ "enable": true, "id": "ID", "mode": "MODE", "url": "{{data}}", "trigger": 1000, "data": [ { "$csv": "dxhislog.csv" } ] }""";
        var config = WriteConfig(dir, "dxhislog", broker.Port, task.Replace("ID", "log").Replace("MODE", "log") + "," + task.Replace("ID", "alm").Replace("MODE", "alarm"));
        using var listener = new Listener(broker.Port);
        using var module = new ModuleProcess("dxhislog", $"-s=c -c={config}");
        Assert.True(module.WaitForOutput("Loading Logger alm"), module.Output);
        Thread.Sleep(3500); // messages of the first 3 s after start are not logged

        var now = DateTime.UtcNow;
        long ms(DateTime t) => new DateTimeOffset(t).ToUnixTimeMilliseconds();
        var past = now.AddHours(-2);
        listener.Publish("xda.json://DEM0.dxsim.sim1/DEM0/onchange", $$"""{"sim1.t1":[["{{now:O}}",1.5]],"sim1.t2":[[{{ms(past)}},9.5]]}""").Wait();
        listener.Publish("xda.json://DEM0.dxalm.alm/DEM0/onalm", $$"""{"alm.hi":[[{{ms(now)}},["1","high",42]]]}""").Wait();
        listener.Publish("xda.json://DEM0.dxalm.alm/DEM0/onaudit", $$"""{"user1":[[{{ms(now)}},["7","ack"]]],"user2":[[{{ms(now) + 1}},["3","login"]]]}""").Wait();

        var hour = WaitForFile(data, $"-{now:yyyyMMdd-HH}.log", o => o["sim1.t1"] != null);
        Assert.True(hour != null, module.Output);
        Assert.Equal((ms(now), 1.5), ((long)hour["sim1.t1"][0][0], (double)hour["sim1.t1"][0][1]));
        Assert.Null(hour["sim1.t2"]);
        var pastHour = WaitForFile(data, $"-{past:yyyyMMdd-HH}.log", o => o["sim1.t2"] != null);
        Assert.Equal(9.5, (double)pastHour["sim1.t2"][0][1]);
        // a second write adds one point: the day counts grow by the points written, 3 in all
        listener.Publish("xda.json://DEM0.dxsim.sim1/DEM0/onchange", $$"""{"sim1.t1":[[{{ms(now) + 1000}},2.5]]}""").Wait();
        var count = WaitForFile(data, "datacount.log", o => o.Properties().Sum(p => (long)p.Value) >= 3);
        Assert.Equal(3, count.Properties().Sum(p => (long)p.Value));
        var alarm = WaitForFile(Path.Combine(data, "his.log.alarm"), $"-{now:yyyyMMdd}-?.log", o => o["alm.hi"] != null);
        Assert.Equal("high", (string)alarm["alm.hi"][0][1][1]);
        var audit = WaitForFile(Path.Combine(data, "his.log.audit"), $"{now:yyyyMMdd}.log", o => o["user2"] != null);
        Assert.Equal("ack", (string)audit["user1"][0][1][1]);
        var manifest = WaitForFile(Path.Combine(data, "his.log.audit"), "datacount.json", o => o["daily"] != null);
        Assert.Equal(1, (long)manifest["daily"][now.ToString("yyyyMMdd")]);
        // points of four roles (DEM0: none) just before the stop are written before the shutdown rows, which stay on top; after a restart one more point counts one more
        string[] roles = ["r1", "r2", "r3", "DEM0"];
        foreach (var role in roles)
            listener.Publish($"xda.json://DEM0.dxsim.sim1/{role}/onchange", $$"""{"sim1.t1":[[{{ms(DateTime.UtcNow)}},2.75]]}""").Wait();
        Thread.Sleep(300);
        module.Stop();
        foreach (var role in roles)
        {
            var stopped = JObject.Parse(File.ReadAllText(Path.Combine(data, role == "DEM0" ? "" : role, $"-{DateTime.UtcNow:yyyyMMdd-HH}.log")));
            Assert.True((string)stopped["sim1.t1"][0][2] == "shutdown" && stopped["sim1.t1"].Any(x => (double?)x[1] == 2.75), role + ": " + stopped);
        }
        Assert.Equal(4, JObject.Parse(File.ReadAllText(Path.Combine(data, "datacount.log"))).Properties().Sum(p => (long)p.Value));
        using var restarted = new ModuleProcess("dxhislog", $"-s=c -c={config}");
        Assert.True(restarted.WaitForOutput("Loading Logger alm"), restarted.Output);
        Thread.Sleep(3500);
        listener.Publish("xda.json://DEM0.dxsim.sim1/DEM0/onchange", $$"""{"sim1.t1":[[{{ms(DateTime.UtcNow)}},3.5]]}""").Wait();
        count = WaitForFile(data, "datacount.log", o => o.Properties().Sum(p => (long)p.Value) >= 5);
        Assert.True(count != null, File.ReadAllText(Path.Combine(data, "datacount.log")));
    }

    [Fact]
    public void SimulatorReplaysHourFileAsOnchangeKeepingTheSpacing()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var data = Path.Combine(dir, "data");
        Directory.CreateDirectory(data);
        // two adjacent hour files as dxhislog writes them (newest first, date stamp third), yesterday's promoted by dxhisagg beside its month
        // rollup, a role folder, and count and other files which are skipped
        File.WriteAllText(Path.Combine(data, "-20240301-00.log"), "{\"s.a\":[[\n1709251201000,5,\"0301\"]]}");
        foreach (var name in new[] { "20240229-23.log", "202402.log" })
            File.WriteAllText(Path.Combine(data, name), "{\"s.a\":[[\n1709251199000,3,\"0229\"],[\n1709251197000,1,\"0229\"]],\n\"s.b\":[[\n1709251198000,\"on\",\"0229\"]]}");
        File.WriteAllText(Path.Combine(data, "notes.log"), "not a trend file");
        File.WriteAllText(Path.Combine(data, "datacount.log"), "{ \"20240301\": 4 }");
        Directory.CreateDirectory(Path.Combine(data, "r1"));
        File.WriteAllText(Path.Combine(data, "r1", "-20240301-10.log"), "{\"r.x\":[[\n1709290798000,7,\"0301\"]]}");
        File.WriteAllText(Path.Combine(data, "r1", "datacount.log"), "{ \"20240301\": 1 }");
        var config = WriteConfig(dir, "dxhissim", broker.Port,
            $$"""{ "enable": true, "id": "log", "url": "{{data}}", "trigger": 500, "data": [ { "$csv": "dxhissim.csv" } ] }""", "\"update\": [ \"500\" ],");
        using var listener = new Listener(broker.Port, "xda.json://+/+/onchange");
        using var module = new ModuleProcess("dxhissim", $"-s=c -c={config}");

        var points = new List<(string tag, DateTime ts, JToken value)>();
        Assert.True(listener.WaitFor(m =>
        {
            points = listener.Messages.SelectMany(x => JObject.Parse(x.payload).Properties()
                .SelectMany(p => p.Value.Select(v => (p.Name, (DateTime)v[0], v[1])))).Where(x => x.Name.StartsWith("s.")).OrderBy(x => x.Item2).ToList();
            return points.Count >= 4;
        }) != null, module.Output);
        Assert.Equal(new[] { "s.a=1", "s.b=on", "s.a=3", "s.a=5" }, points.Take(4).Select(p => $"{p.tag}={p.value}"));
        Assert.Equal(1, (int)JObject.Parse(listener.Messages.First(m => m.payload.Contains("\"s.a\"")).payload)["s.a"][0][1]); // in time order
        Assert.Equal(new[] { 1000.0, 2000, 4000 }, points.Skip(1).Take(3).Select(p => (p.ts - points[0].ts).TotalMilliseconds));
        Assert.True(listener.Seen("r.x", "7", true), module.Output);
    }

    [Fact]
    public void SimulatorSkipsAnEmptyOrUnreadableFirstFile()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var data = Path.Combine(dir, "data");
        Directory.CreateDirectory(Path.Combine(data, "r1"));
        // the root role starts with an empty hour file, role r1 with an empty object: both go on to the next hour
        File.WriteAllText(Path.Combine(data, "-20240229-22.log"), "");
        File.WriteAllText(Path.Combine(data, "-20240229-23.log"), "{\"s.a\":[[1709251199000,3],[1709251197000,1]]}");
        File.WriteAllText(Path.Combine(data, "r1", "-20240229-22.log"), "{}");
        File.WriteAllText(Path.Combine(data, "r1", "-20240229-23.log"), "{\"r.x\":[[1709251198000,7]]}");
        var config = WriteConfig(dir, "dxhissim", broker.Port,
            $$"""{ "enable": true, "id": "log", "url": "{{data}}", "trigger": 500, "data": [ { "$csv": "dxhissim.csv" } ] }""", "\"update\": [ \"500\" ],");
        using var listener = new Listener(broker.Port, "xda.json://+/+/onchange");
        using var module = new ModuleProcess("dxhissim", $"-s=c -c={config}");
        Assert.True(listener.Seen("s.a", "3", true), module.Output);
        Assert.True(listener.Seen("r.x", "7", true), module.Output);
    }
}
