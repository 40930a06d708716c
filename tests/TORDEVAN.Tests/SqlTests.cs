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
            "\"sql01\",\"INSERT INTO dxpresql (K, T, U, V) VALUES ('@K', '@T', @U, '@V')\",\"${my.pre.sql01?}\",\"\"\n" +
            "\"rows\",\"rows.sql\",\"500\",\"\"\n");
        File.WriteAllText(Path.Combine(dir, "rows.sql"), "SELECT K, U, V\r\nFROM dxpresql ORDER BY K");
        using var client = new Listener(broker.Port, "xda.json://#");
        using var module = new ModuleProcess("dxpresql", $"-s=c -c={config}", dir);
        Assert.True(module.WaitForOutput("Default table 'rows' ensured"), module.Output);
        Thread.Sleep(1000);

        // each write runs once: a replayed write would break the plain INSERT on the table's key
        for (int i = 1; i <= 3; i++) { Write(client, "my.pre.sql01?", $"K=k{i}&T=2024-05-01 10:00:0{i}&U=171455760000{i}&V=v{i}").Wait(); Thread.Sleep(300); }

        var rows = client.WaitFor(m => RowTag(m, "my.pre.rows")?.Contains("k3") == true);
        Assert.True(rows != null, module.Output);
        Assert.Equal("[{\"K\":\"k1\",\"U\":1714557600001,\"V\":\"v1\"},{\"K\":\"k2\",\"U\":1714557600002,\"V\":\"v2\"},{\"K\":\"k3\",\"U\":1714557600003,\"V\":\"v3\"}]", RowTag(rows, "my.pre.rows"));
        Assert.Equal("k1|2024-05-01 10:00:01|1714557600001|v1\nk2|2024-05-01 10:00:02|1714557600002|v2\nk3|2024-05-01 10:00:03|1714557600003|v3", Sqlite(Path.Combine(dir, "my_pre.db"), "SELECT * FROM dxpresql ORDER BY K"));
        Assert.DoesNotContain("SQL execution error", module.Output);
    }

    [Fact]
    public void PreSqlSystemTagPublishesTheTableAndInsertsUpdatesSelectsAndDeletes()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var config = PreSqlConfig(dir, broker.Port, null); // the default CSV: its "$" row is the built-in access to table dxpresql, which the module makes
        var db = Path.Combine(dir, "my_pre.db");
        using var client = new Listener(broker.Port, "xda.json://#");
        using var module = new ModuleProcess("dxpresql", $"-s=c -c={config}", dir);
        Assert.True(module.WaitForOutput("Default table 'dxpresql' ensured"), module.Output);
        Thread.Sleep(1000);

        const string tag = "$.dxpresql.my.pre.dxpresql?";
        Write(client, tag, "K='a'&T='2024-01-01 00:00:00'&U=5&V='x'").Wait();
        Write(client, tag, "K='b'&T='2024-01-01 00:00:00'&U=1&V='y'").Wait();
        Write(client, tag, "V[K:'a']='x2'").Wait();
        Write(client, tag, "[U>4]").Wait();
        var selected = client.WaitFor(m => RowTag(m, tag + "[U>4]") != null);
        Write(client, tag, "[K:'b'=()]").Wait();
        Assert.NotNull(client.WaitFor(m => RowTag(m, tag + "[K:'b'=()]") != null));
        Write(client, tag, "K='c'&T='2024-01-01 00:00:00'&U=2&V='it's'").Wait(); // a text with an apostrophe is stored as it is

        Assert.Equal("[{\"K\":\"a\",\"T\":\"2024-01-01T00:00:00\",\"U\":5,\"V\":\"x2\"}]", RowTag(selected, tag + "[U>4]"));
        const string rows = "a|2024-01-01 00:00:00|5|x2\nc|2024-01-01 00:00:00|2|it's";
        Assert.Equal(rows, Rows(db, "SELECT * FROM dxpresql ORDER BY K", rows));

        module.Dispose(); // a new start publishes the table it finds
        using var again = new ModuleProcess("dxpresql", $"-s=c -c={config}", dir);
        var table = client.WaitFor(m => RowTag(m, tag)?.StartsWith("[") == true);
        Assert.True(table != null, again.Output);
        Assert.Equal("[{\"K\":\"a\",\"T\":\"2024-01-01T00:00:00\",\"U\":5,\"V\":\"x2\"},{\"K\":\"c\",\"T\":\"2024-01-01T00:00:00\",\"U\":2,\"V\":\"it's\"}]", RowTag(table, tag));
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
              "task": [ { "id": "log", "url": "Driver=SQLite3 ODBC Driver;Database={{db}}", "role": [ "", "plant", "his.log.alarm" ], "trigger": [ "500" ], "data": [ { "$csv": "dxhis2sql.csv" } ] } ] }
            """);
        Directory.CreateDirectory(Path.Combine(dir, "data", "plant"));
        Directory.CreateDirectory(Path.Combine(dir, "data", "his.log.alarm", "plant"));
        File.WriteAllText(Path.Combine(dir, "data", "plant", "-20240501-10.log"), "{\"p.temp\":[[1714557600000,21.5],[1714557601000,true]],\"p.name\":[[1714557600000,\"it's\"]]}");
        File.WriteAllText(Path.Combine(dir, "data", "his.log.alarm", "plant", "-20240501-1.log"), "{\"p.alarm\":[[1714557600000,[\"1\",\"high\",42,null,500]]]}\n");
        File.WriteAllText(Path.Combine(dir, "data", "-20240501-10.log"), "{\"top.temp\":[[1714557600000,1]]}");
        using var module = new ModuleProcess("dxhis2sql", $"-s=c -c={config}", dir);

        Assert.True(module.WaitForOutput("Processed file '-20240501-1.log'"), module.Output);
        Assert.True(module.WaitForOutput("Processed file '-20240501-10.log' for role 'plant'"), module.Output);
        // a file arriving in a role's folder goes to that role's table only, not to the role-less table of data/
        for (int i = 2; i <= 5; i++) File.WriteAllText(Path.Combine(dir, "data", "plant", $"-20240501-1{i}.log"), $"{{\"p.temp\":[[171455760{i}000,{i}]]}}");
        const string plant = "p.name|1714557600000|it's\np.temp|1714557600000|21.5\np.temp|1714557601000|1\np.temp|1714557602000|2\np.temp|1714557603000|3\np.temp|1714557604000|4\np.temp|1714557605000|5";
        Assert.Equal(plant, Rows(db, "SELECT K, U, V FROM plant ORDER BY K, U", plant));
        Assert.Equal("top.temp|1714557600000|1", Rows(db, "SELECT K, U, V FROM dxhis2sql", "top.temp|1714557600000|1"));
        Assert.Equal("p.alarm|1714557600500|1|high|42|null", Rows(db, "SELECT K, U, V1, V2, V3, V4 FROM his_log_alarm", "p.alarm|1714557600500|1|high|42|null"));
        Assert.StartsWith("-20240501-10.log", File.ReadAllText(Path.Combine(dir, "data", "plant", "processed.txt")));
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
        File.WriteAllText(Path.Combine(cells, "white.txt-20240501-100000.log"), $"{{\"cell.a\":[{t0},1.5],\"cell\":[{t0},9]}}\n");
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
        // task log names a user DSN (unixODBC reads it from $ODBCINI); task alm has no url: its default is a Provider=MSDASQL string
        File.WriteAllText(Path.Combine(dir, "odbc.ini"), $"[dxlog]\nDriver=SQLite3 ODBC Driver\nDatabase={db}\n");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ], "id": "sqllog",
              "task": [ { "id": "log", "url": "DSN=dxlog", "table": "trend", "trigger": [ "500" ], "data": [ { "$csv": "dxsqllog.csv" } ] },
                        { "id": "alm", "url": "", "mode": "alarm", "table": "alarms", "trigger": [ "500" ], "data": [ { "$csv": "dxsqllog.csv" } ] } ] }
            """);
        using var client = new Listener(broker.Port, "xda.json://#");
        Environment.SetEnvironmentVariable("ODBCINI", Path.Combine(dir, "odbc.ini"));
        using var module = new ModuleProcess("dxsqllog", $"-s=c -c={config}", dir);
        Environment.SetEnvironmentVariable("ODBCINI", null);
        Assert.True(module.WaitForOutput("Task alm: connected"), module.Output);
        Assert.True(module.WaitForOutput("Task log: connected"), module.Output);
        Thread.Sleep(3500); // changes within 3 s of the start are taken as retained and skipped

        var t = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        client.Publish("xda.json://DEM0.dxmod.a1/DEM0/onchange", $"{{\"p.temp\":[[{t},21.5]],\"p.run\":[[{t},true]]}}").Wait();
        // modules stamp their onchange in ISO text
        client.Publish("xda.json://DEM0.dxmod.a1/DEM0/onchange", $"{{\"p.temp\":[[\"{DateTimeOffset.FromUnixTimeMilliseconds(t + 500):yyyy-MM-ddTHH:mm:ss.fffzzz}\",22.5]]}}").Wait();
        client.Publish("xda.json://DEM0.alm.a1/DEM0/onalm", $"{{\"p.alarm\":[[{t},[\"1\",\"high\",42,null,500]]]}}").Wait();
        client.Publish("xda.json://DEM0.alm.a1/DEM0/onaudit", $"{{\"p.audit\":[[{t},[\"7\",\"ack\",\"op\",\"\"]]]}}").Wait();
        string trend = $"p.run|{t}|1\np.temp|{t}|21.5\np.temp|{t + 500}|22.5", alarm = $"p.alarm|{t + 500}|1|high|42|", audit = $"p.audit|{t}|7|ack|op|";
        Assert.True(module.WaitForOutput("Table alarms created"), module.Output);

        Assert.Equal(trend, Rows(db, "SELECT K, U, V FROM trend ORDER BY K, U", trend));
        var alarmDb = Path.Combine(dir, "sqllog.alm.db");
        Assert.Equal(alarm, Rows(alarmDb, "SELECT K, U, V1, V2, V3, V4 FROM alarms", alarm));
        Assert.Equal(audit, Rows(alarmDb, "SELECT K, U, V1, V2, V3, V4 FROM alarms_audit", audit));
        // a batch repeating a logged point beside a new one: both connections are typed SQLite, the repeat is skipped, the new point logged
        client.Publish("xda.json://DEM0.dxmod.a1/DEM0/onchange", $"{{\"p.temp\":[[{t},21.5],[{t + 1000},23.5]]}}").Wait();
        client.Publish("xda.json://DEM0.alm.a1/DEM0/onalm", $"{{\"p.alarm\":[[{t},[\"1\",\"high\",42,null,500]],[{t + 1000},[\"2\",\"high\",40,null,500]]]}}").Wait();
        Assert.Equal(("23.5", "2"), (Rows(db, $"SELECT V FROM trend WHERE U = {t + 1000}", "23.5"), Rows(alarmDb, $"SELECT V1 FROM alarms WHERE U = {t + 1500}", "2")));
    }

    [Fact]
    public void His2SqlSkipsAnUnreadableFileAndImportsTheOthers()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var db = Path.Combine(dir, "his.db");
        var config = Path.Combine(dir, "dxhis2sql.json");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ], "id": "my",
              "task": [ { "id": "log", "url": "Driver=SQLite3 ODBC Driver;Database={{db}}", "role": [ "plant" ], "trigger": [ "500" ], "data": [ { "$csv": "dxhis2sql.csv" } ] } ] }
            """);
        Directory.CreateDirectory(Path.Combine(dir, "data", "plant"));
        File.WriteAllText(Path.Combine(dir, "data", "plant", "-20240501-09.log"), "{\"p.temp\":[[1714557600000,");
        File.WriteAllText(Path.Combine(dir, "data", "plant", "-20240501-10.log"), "{\"p.temp\":[[1714557600000,21.5]]}");
        using var module = new ModuleProcess("dxhis2sql", $"-s=c -c={config}", dir);

        // the truncated file is recorded as done (whichever file is picked first), so the next trigger imports the other one
        Assert.Equal("p.temp|1714557600000|21.5", Rows(db, "SELECT K, U, V FROM plant", "p.temp|1714557600000|21.5"));
        var processed = Path.Combine(dir, "data", "plant", "processed.txt");
        for (int i = 0; i < 50 && !(File.Exists(processed) && File.ReadAllText(processed).Contains("-20240501-09.log")); i++) Thread.Sleep(100);
        Assert.Contains("-20240501-09.log", File.ReadAllText(processed));
    }
}
