// dxhisagg (036) end to end: promotion of a past day's trend files (purged by value, percent and interval), closing of alarms, filtered audit counts, report rollups.
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

public class HistorianAggregatorTests
{
    [Fact]
    public void PromotesPastDayClosesAlarmAndCountsFilteredAudit()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var data = Path.Combine(dir, "data");
        var alarms = Path.Combine(data, "his.log.alarm");
        var audit = Path.Combine(data, "his.log.audit");
        Directory.CreateDirectory(alarms);
        Directory.CreateDirectory(audit);
        var t = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(-1).AddHours(10)).ToUnixTimeMilliseconds();
        var day = DateTime.UtcNow.AddDays(-1).ToString("yyyyMMdd");
        // purge +-1 drops 10.5, +-10% drops 16.2 (1.2 from 15), +-2s drops 15 (1 s after 12): 10, 12, 20 stay
        File.WriteAllText(Path.Combine(data, $"-{day}-10.log"), $"{{\"t1\":[[{t},10.0],[{t + 1000},10.5],[{t + 4000},12.0],[{t + 5000},15.0],[{t + 8000},16.2],[{t + 10000},20.0]]}}");
        File.WriteAllText(Path.Combine(data, "datacount.log"), $"{{\"{day}\": 6}}");
        // this hour's samples for the report: every trigger appends the hour so far, the day rolls up one line per hour
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 60000;
        File.WriteAllText(Path.Combine(data, $"-{DateTime.UtcNow:yyyyMMdd-HH}.log"), $"{{\"t1\":[[{now + 1000},2.0],[{now},1.0]]}}");
        // a role with no trend file for this hour yet: only its other hour's samples 1, 2, 3 are reported
        Directory.CreateDirectory(Path.Combine(data, "r1"));
        File.WriteAllText(Path.Combine(data, "r1", $"-{DateTime.UtcNow.AddHours(DateTime.UtcNow.Hour == 0 ? 1 : -1):yyyyMMdd-HH}.log"), $"{{\"t1\":[[{now + 2000},3.0],[{now + 1000},2.0],[{now},1.0]]}}");
        File.WriteAllText(Path.Combine(dir, "report.html"), "<td data-rpt=\"${t1@log.avg}\"></td>");
        File.WriteAllText(Path.Combine(alarms, $"-{DateTime.UtcNow:yyyyMMdd}-1.log"), $"{{\"a1\":[[{t},[\"7\",\"x\"]]],\"a2\":[[{t},[\"1\",\"y\"]]]}}");
        File.WriteAllText(Path.Combine(audit, day + ".log"), $"{{\"e1\":[[{t},[\"7\",\"u1\"]]]}}\n{{\"e2\":[[{t + 1},[\"7\",\"u2\"]]]}}\n");
        var config = Path.Combine(dir, "dxhisagg.json");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ], "id": "agg1", "meta": { "name": "dxhisagg" },
              "task": [ { "enable": true, "id": "dev1", "url": "{{data}}", "trigger": ["1000"], "purge": ["365d", "+-1", "+-10%", "+-2s"], "timeout": "0", "data": [ { "$csv": "dxhisagg.csv" } ] } ] }
            """);
        File.WriteAllText(Path.Combine(dir, "dxhisagg.csv"), "disable,name,url,description,purge\n,rpt,report.html,,\n");
        using var listener = new Listener(broker.Port, "xda.json://#");
        using var module = new ModuleProcess("dxhisagg", $"-s=c -c={config}");
        Assert.NotNull(listener.WaitFor(m => m.topic.StartsWith("xda.json://DEM0.dxhisagg.") && m.topic.EndsWith("/DEM0/onchange")));

        listener.Publish("xda.json://DEM0.dxhislog.log1/DEM0/onalm/closed", "[\"a1\"]").Wait();
        listener.Publish("xda.json://DEM0.web.1/DEM0/onaudit/count/p/h1", "{\"filter\":{\"cols\":{\"v1\":[\"u2\"]}}}").Wait();
        var year = Path.Combine(data, day[..4] + ".log");
        var filtered = Path.Combine(audit, "datacount_p_h1.json");
        var promoted = Path.Combine(data, $"{day}-10.log");
        for (int i = 0; i < 150 && !(File.Exists(year) && File.Exists(promoted) && File.Exists(filtered) && Directory.GetFiles(alarms, "!*.log").Any()); i++) Thread.Sleep(100);

        Assert.True(File.Exists(promoted) && !File.Exists(Path.Combine(data, $"-{day}-10.log")), module.Output);
        Assert.Equal(new[] { 10.0, 12.0, 20.0 }, JObject.Parse(File.ReadAllText(promoted))["t1"].Select(p => (double)p[1]).Order());
        var points = JObject.Parse(File.ReadAllText(year))["t1"].Select(p => (double)p[1]).ToList();
        Assert.Equal(new[] { 20.0, 10.0 }, points);
        Assert.Equal(2, (long)JObject.Parse(File.ReadAllText(Path.Combine(data, "datacount.log")))[day[..4]]);
        Assert.Contains("\"a1\"", File.ReadAllText(Directory.GetFiles(alarms, "!*.log").Single()));
        Assert.DoesNotContain("\"a1\"", File.ReadAllText(Directory.GetFiles(alarms, "-*.log").Single()));
        Assert.Equal(1, (long)JObject.Parse(File.ReadAllText(filtered))["total"]);

        var report = Path.Combine(data, "his.log.report", "agg1", "dev1", "rpt", $"report.html-{DateTime.UtcNow:yyyyMMdd}");
        for (int i = 0; i < 100 && !(File.Exists(report + ".log") && Directory.GetFiles(Path.GetDirectoryName(report), Path.GetFileName(report) + "-*.log").Sum(f => File.ReadAllLines(f).Length) >= 3); i++) Thread.Sleep(100);
        JObject daily = null; // each trigger rewrites the file: read it whole
        for (int i = 0; i < 50 && daily == null; i++) try { daily = JObject.Parse(File.ReadAllText(report + ".log")); } catch (Newtonsoft.Json.JsonReaderException) { Thread.Sleep(100); }
        Assert.Equal((1.5, 2L), ((double)daily["t1@log.avg"][1], (long)daily["t1@log.avg._count"][1]));
        Assert.Equal(3, (long)JObject.Parse(File.ReadAllText(Path.Combine(data, "his.log.report", "r1", "agg1", "dev1", "rpt", $"report.html-{DateTime.UtcNow:yyyyMMdd}.log")))["t1@log.avg._count"][1]);
    }

    [Fact]
    public void MergesRepromotedHourCountsRoleRollupsKeepsOpenAlarmsAndReconcilesAudit()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var data = Path.Combine(dir, "data");
        var alarms = Path.Combine(data, "his.log.alarm");
        var audit = Path.Combine(data, "his.log.audit");
        Directory.CreateDirectory(alarms);
        Directory.CreateDirectory(audit);
        Directory.CreateDirectory(Path.Combine(data, "r2"));
        var t = new DateTimeOffset(DateTime.UtcNow.Date.AddDays(-1).AddHours(10)).ToUnixTimeMilliseconds();
        var day = DateTime.UtcNow.AddDays(-1).ToString("yyyyMMdd");
        // an hour written again after it was promoted: promoting it again keeps the points of both
        File.WriteAllText(Path.Combine(data, $"-{day}-10.log"), $"{{\"t1\":[[{t},10.0]]}}");
        File.WriteAllText(Path.Combine(data, $"{day}-10.log"), $"{{\"t1\":[[{t + 20000},30.0]]}}");
        // a role with a year rollup and no datacount.log (its path holds '-', as every test path does): its count is rebuilt
        File.WriteAllText(Path.Combine(data, "r2", day[..4] + ".log"), $"{{\"t1\":[[{t},1.0],[{t + 1000},2.0]]}}");
        // a + alarm file without the closed alarm: its open alarm goes to the - file
        File.WriteAllText(Path.Combine(alarms, $"+{day}-2.log"), $"{{\"a3\":[[{t},[\"1\",\"z\"]]]}}");
        // audit: a row of the day before moves despite a garbage epoch in the file; a _sql line whose first event is known keeps its other event
        File.WriteAllText(Path.Combine(audit, day + ".log"), $"{{\"e1\":[[{t},[\"7\",\"u1\"]]]}}\n{{\"e3\":[[{t - 86400000},[\"7\",\"u3\"]]]}}\n{{\"e4\":[[99999999999999999,[\"7\",\"x\"]]]}}\n");
        File.WriteAllText(Path.Combine(audit, day + "_sql.log"), $"{{\"e1\":[[{t},[\"7\",\"u1\"]]],\"e5\":[[{t + 5},[\"7\",\"u5\"]]]}}\n");
        var config = Path.Combine(dir, "dxhisagg.json");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ], "id": "agg1", "meta": { "name": "dxhisagg" },
              "task": [ { "enable": true, "id": "dev1", "url": "{{data}}", "trigger": ["1000"], "timeout": "0", "data": [ { "$csv": "dxhisagg.csv" } ] } ] }
            """);
        File.WriteAllText(Path.Combine(dir, "dxhisagg.csv"), "disable,name,url,description,purge\n");
        using var listener = new Listener(broker.Port, "xda.json://#");
        using var module = new ModuleProcess("dxhisagg", $"-s=c -c={config}");
        Assert.NotNull(listener.WaitFor(m => m.topic.StartsWith("xda.json://DEM0.dxhisagg.") && m.topic.EndsWith("/DEM0/onchange")));

        listener.Publish("xda.json://DEM0.dxhislog.log1/DEM0/onalm/closed", "[\"a1\"]").Wait();
        var promoted = Path.Combine(data, $"{day}-10.log");
        var count = Path.Combine(data, "r2", "datacount.log");
        var open = Path.Combine(alarms, $"-{day}-2.log");
        var before = Path.Combine(audit, DateTime.UtcNow.AddDays(-2).ToString("yyyyMMdd") + ".log");
        for (int i = 0; i < 150 && !(!File.Exists(Path.Combine(data, $"-{day}-10.log")) && File.Exists(count) && File.Exists(open) && File.Exists(before)); i++) Thread.Sleep(100);

        Assert.Equal(new[] { 10.0, 30.0 }, JObject.Parse(File.ReadAllText(promoted))["t1"].Select(p => (double)p[1]).Order());
        Assert.True(File.Exists(count), "no r2/datacount.log\n" + module.Output);
        Assert.Equal(2, (long)JObject.Parse(File.ReadAllText(count))[day[..4]]);
        Assert.True(File.Exists(open) && File.ReadAllText(open).Contains("\"a3\"") && !Directory.GetFiles(alarms, "+*.log").Any(), string.Join(" ", Directory.GetFiles(alarms).Select(Path.GetFileName)));
        Assert.True(File.Exists(before) && File.ReadAllText(before).Contains("\"e3\""), File.ReadAllText(Path.Combine(audit, day + ".log")));
        Assert.Contains("\"e5\"", File.ReadAllText(Path.Combine(audit, day + ".log")));
    }
}
