using System.Diagnostics;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

/// <summary>The SQL family (dxpresql, dxhis2sql, dxsqllog) against SQLite through the "SQLite3 ODBC Driver" (libsqliteodbc).</summary>
public class SqlTests
{
    private static string Sqlite(string db, string sql)
    {
        var p = Process.Start(new ProcessStartInfo("sqlite3", $"\"{db}\" \"{sql}\"") { RedirectStandardOutput = true, RedirectStandardError = true });
        string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit();
        return output.Trim();
    }

    private static Task Write(Listener client, string tag, string value) =>
        client.Publish($"xda.json://DEM0/DEM0/{tag}", new JObject { [tag] = new JArray { new JArray(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), value) } }.ToString());

    private static string PreSqlConfig(string dir, int port, string csv)
    {
        if (csv != null) File.WriteAllText(Path.Combine(dir, "dxpresql.csv"), "name,sql,trigger,description\n\"dxpresql\",\"$\",\"\",\"\"\n" + csv);
        var config = Path.Combine(dir, "dxpresql.json");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{port}}", "project": "DEM0" } ], "id": "my", "update": [ "100" ],
              "task": [ { "id": "pre", "url": "", "trigger": [ "100" ], "data": [ { "$csv": "dxpresql.csv" } ] } ] }
            """);
        return config;
    }

    private static string Rows(string db, string sql, string expected)
    {
        string rows = Sqlite(db, sql);
        for (int i = 0; i < 50 && rows != expected; i++, rows = Sqlite(db, sql)) Thread.Sleep(100);
        return rows;
    }

    private static string RowTag((string topic, string payload)? message, string tag) =>
        message?.topic.EndsWith("/onchange") == true ? (string)JObject.Parse(message.Value.payload)[tag]?[0]?[1] : null;

    [Fact]
    public void PreSqlRunsTagParamsIntoItsSqlAndPublishesRowsPerTrigger()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var config = PreSqlConfig(dir, broker.Port,
            "\"sql01\",\"INSERT OR IGNORE INTO dxpresql (K, T, U, V) VALUES ('@K', '@T', @U, '@V')\",\"${my.pre.sql01?}\",\"\"\n" +
            "\"rows\",\"SELECT K, V FROM dxpresql ORDER BY K\",\"500\",\"\"\n");
        using var client = new Listener(broker.Port, "xda.json://#");
        using var module = new ModuleProcess("dxpresql", $"-s=c -c={config}", dir);
        Assert.True(module.WaitForOutput("Default table 'rows' ensured"), module.Output);
        Thread.Sleep(1000);

        Write(client, "my.pre.sql01?", "K=k1&T=2024-05-01 10:00:00&U=3&V=v1").Wait();

        var rows = client.WaitFor(m => RowTag(m, "my.pre.rows")?.Contains("k1") == true);
        Assert.True(rows != null, module.Output);
        Assert.Equal("[{\"K\":\"k1\",\"V\":\"v1\"}]", RowTag(rows, "my.pre.rows"));
        Assert.Equal("k1|2024-05-01 10:00:00|3|v1", Sqlite(Path.Combine(dir, "my_pre.db"), "SELECT * FROM dxpresql"));
    }

    [Fact]
    public void PreSqlSystemTagPublishesTheTableAndInsertsUpdatesSelectsAndDeletes()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var config = PreSqlConfig(dir, broker.Port, null); // the default CSV: its "$" row is the built-in access to table dxpresql
        // U as INTEGER: the SQLite ODBC driver reports BIGINT columns with a C type (-25) that .NET's ODBC reader rejects.
        var db = Path.Combine(dir, "my_pre.db");
        Sqlite(db, "CREATE TABLE dxpresql (K VARCHAR(100), T timestamp, U INTEGER, V VARCHAR(100), PRIMARY KEY (K, T)); INSERT INTO dxpresql VALUES ('z', '2024-01-01 00:00:00', 0, 's')");
        using var client = new Listener(broker.Port, "xda.json://#");
        using var module = new ModuleProcess("dxpresql", $"-s=c -c={config}", dir);

        const string tag = "$.dxpresql.my.pre.dxpresql?";
        var table = client.WaitFor(m => RowTag(m, tag) != null);
        Assert.True(table != null, module.Output);
        Assert.Equal("[{\"K\":\"z\",\"T\":\"2024-01-01T00:00:00\",\"U\":0,\"V\":\"s\"}]", RowTag(table, tag));
        Thread.Sleep(500);
        Write(client, tag, "K='a'&T='2024-01-01 00:00:00'&U=5&V='x'").Wait();
        Write(client, tag, "K='b'&T='2024-01-01 00:00:00'&U=1&V='y'").Wait();
        Write(client, tag, "V[K:'a']='x2'").Wait();
        Write(client, tag, "[U>4]").Wait();
        var selected = client.WaitFor(m => RowTag(m, tag + "[U>4]") != null);
        Write(client, tag, "[K:'b'=()]").Wait();
        Assert.NotNull(client.WaitFor(m => RowTag(m, tag + "[K:'b'=()]") != null));

        Assert.Equal("[{\"K\":\"a\",\"T\":\"2024-01-01T00:00:00\",\"U\":5,\"V\":\"x2\"}]", RowTag(selected, tag + "[U>4]"));
        const string rows = "a|2024-01-01 00:00:00|5|x2\nz|2024-01-01 00:00:00|0|s";
        Assert.Equal(rows, Rows(db, "SELECT * FROM dxpresql ORDER BY K", rows));
    }

    [Fact]
    public void His2SqlCopiesHistorianLogsAndAlarmsIntoTables()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var db = Path.Combine(dir, "his.db");
        var config = Path.Combine(dir, "dxhis2sql.json");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ], "id": "my",
              "task": [ { "id": "log", "url": "Driver=SQLite3 ODBC Driver;Database={{db}}", "role": [ "plant", "his.log.alarm" ], "trigger": [ "500" ], "data": [ { "$csv": "dxhis2sql.csv" } ] } ] }
            """);
        Directory.CreateDirectory(Path.Combine(dir, "data", "plant"));
        Directory.CreateDirectory(Path.Combine(dir, "data", "his.log.alarm", "plant"));
        File.WriteAllText(Path.Combine(dir, "data", "plant", "-20240501-10.log"), "{\"p.temp\":[[1714557600000,21.5],[1714557601000,true]],\"p.name\":[[1714557600000,\"it's\"]]}");
        File.WriteAllText(Path.Combine(dir, "data", "his.log.alarm", "plant", "-20240501-1.log"), "{\"p.alarm\":[[1714557600000,[\"1\",\"high\",42,null,500]]]}\n");
        using var module = new ModuleProcess("dxhis2sql", $"-s=c -c={config}", dir);

        Assert.True(module.WaitForOutput("Processed file '-20240501-1.log'"), module.Output);
        Assert.True(module.WaitForOutput("Processed file '-20240501-10.log'"), module.Output);
        const string plant = "p.name|1714557600000|it's\np.temp|1714557600000|21.5\np.temp|1714557601000|1";
        Assert.Equal(plant, Rows(db, "SELECT K, U, V FROM plant ORDER BY K, U", plant));
        Assert.Equal("p.alarm|1714557600500|1|high|42|null", Rows(db, "SELECT K, U, V1, V2, V3, V4 FROM his_log_alarm", "p.alarm|1714557600500|1|high|42|null"));
        Assert.Equal("-20240501-10.log", File.ReadAllText(Path.Combine(dir, "data", "plant", "processed.txt")).Trim());
    }

    [Fact]
    public void His2SqlCsvModeMergesWhitelistedTagsIntoDayFiles()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var config = Path.Combine(dir, "dxhis2sql.json");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ], "id": "my",
              "task": [ { "id": "csv", "type": "csv", "role": "cells", "data": [ { "$csv": "dxhis2sql.csv" } ] } ] }
            """);
        File.WriteAllText(Path.Combine(dir, "dxhis2sql.csv"), "name\nwhite.txt\n");
        File.WriteAllText(Path.Combine(dir, "white.txt"), "cell.a\ncell.b\n");
        using var module = new ModuleProcess("dxhis2sql", $"-s=c -c={config}", dir);
        Assert.True(module.WaitForOutput("Successfully set up file monitoring"), module.Output);

        var cells = Path.Combine(dir, "data", "cells");
        var t0 = new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();
        File.WriteAllText(Path.Combine(cells, "white.txt-20240501-100000.log"), $"{{\"cell.a\":[{t0},1.5],\"cell.x\":[{t0},9]}}\n");
        Thread.Sleep(1000);
        File.AppendAllText(Path.Combine(cells, "white.txt-20240501-100000.log"), $"{{\"cell.b\":[{t0 + 1000},\"on\"]}}\n");
        var day = Path.Combine(cells, DateTimeOffset.FromUnixTimeMilliseconds(t0).LocalDateTime.ToString("yyyyMMdd") + ".csv");
        for (int i = 0; i < 50 && !(File.Exists(day) && File.ReadAllText(day).Contains("on")); i++) Thread.Sleep(100);

        var at = DateTimeOffset.FromUnixTimeMilliseconds(t0).LocalDateTime;
        Assert.Equal($"timestamp,cell.a,cell.b\n{at:yyyy-MM-dd HH:mm:ss.fff},1.5,\n{at.AddSeconds(1):yyyy-MM-dd HH:mm:ss.fff},,on", File.ReadAllText(day).Replace("\r", "").Trim());
        Assert.True(File.Exists(Path.Combine(cells, $"{at:yyyyMM}.csv")));
    }

    [Fact]
    public void SqlLogWritesOnchangeDataAndAlarmsToTables()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var db = Path.Combine(dir, "log.db");
        var config = Path.Combine(dir, "dxsqllog.json");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ], "id": "sqllog",
              "task": [ { "id": "log", "url": "Driver=SQLite3 ODBC Driver;Database={{db}}", "table": "trend", "trigger": [ "500" ], "data": [ { "$csv": "dxsqllog.csv" } ] },
                        { "id": "alm", "url": "Driver=SQLite3 ODBC Driver;Database={{db}}", "mode": "alarm", "table": "alarms", "trigger": [ "500" ], "data": [ { "$csv": "dxsqllog.csv" } ] } ] }
            """);
        using var client = new Listener(broker.Port, "xda.json://#");
        using var module = new ModuleProcess("dxsqllog", $"-s=c -c={config}", dir);
        Assert.True(module.WaitForOutput("Task alm: connected to the SQLite database"), module.Output);
        Thread.Sleep(3500); // changes within 3 s of the start are taken as retained and skipped

        var t = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        client.Publish("xda.json://DEM0.dxmod.a1/DEM0/onchange", $"{{\"p.temp\":[[{t},21.5]],\"p.run\":[[{t},true]]}}").Wait();
        client.Publish("xda.json://DEM0.dxmod.a1/DEM0/onchange", $"{{\"p.temp\":[[{t + 500},22.5]]}}").Wait();
        client.Publish("xda.json://DEM0.alm.a1/DEM0/onalm", $"{{\"p.alarm\":[[{t},[\"1\",\"high\",42]]]}}").Wait();
        client.Publish("xda.json://DEM0.alm.a1/DEM0/onaudit", $"{{\"p.audit\":[[{t},[\"7\",\"ack\",\"op\",\"\"]]]}}").Wait();
        string trend = $"p.run|{t}|1\np.temp|{t}|21.5\np.temp|{t + 500}|22.5", alarm = $"p.alarm|{t}|1|high|42|", audit = $"p.audit|{t}|7|ack|op|";
        Assert.True(module.WaitForOutput("Table alarms created"), module.Output);

        Assert.Equal(trend, Rows(db, "SELECT K, U, V FROM trend ORDER BY K, U", trend));
        Assert.Equal(alarm, Rows(db, "SELECT K, U, V1, V2, V3, V4 FROM alarms", alarm));
        Assert.Equal(audit, Rows(db, "SELECT K, U, V1, V2, V3, V4 FROM alarms_audit", audit));
    }
}
