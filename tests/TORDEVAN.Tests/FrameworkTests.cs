using System.Collections.Concurrent;
using dxnetscan;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

namespace TORDEVAN.Tests;

/// <summary>A driver whose write path records what reaches it; its config is dxnetscan's.</summary>
public class WriteProbe : DXDriver<NetscanConfig, NetscanConfigTask, NetscanConfigJson, NetscanConfigTaskJson>
{
    public static readonly ConcurrentQueue<Dictionary<string, object>> Written = new();
    protected override ModuleType DEFAULT_MODULETYPE => ModuleType.DIAL;
    protected override string DEFAULT_ADDINNAME => "probe";
    protected override string CSV_DEFAULT_CONTENT => "disable,name,description,url\n";

    public WriteProbe(CommandLineOption cmdline, ILogger<WriteProbe> logger, IHostApplicationLifetime appLifetime) : base(cmdline, logger, appLifetime) { }

    protected override bool StartTask(NetscanConfigTask task, CancellationToken token)
    {
        IOBuilder(null, task, token);
        return true;
    }

    protected override void IOBuilder(object client, NetscanConfigTask task, CancellationToken token) => WriteProcess(task, token, Written.Enqueue);
    protected override void StopDevices() { }
}

public class FrameworkTests
{
    [Fact]
    public void TagWrittenOverMqttReachesTheDriverAndStopCommandEndsIt()
    {
        using var broker = new Broker();
        var dir = TempDir.Create();
        var config = Path.Combine(dir, "probe.json");
        File.WriteAllText(config, $$"""
            { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ], "id": "io", "update": [ "1000" ],
              "task": [ { "id": "t1", "data": [ { "$csv": "probe.csv" } ] } ] }
            """);
        File.WriteAllText(Path.Combine(dir, "probe.csv"), "disable,name,description,url\n,valve,,x\n");
        using var client = new Listener(broker.Port, "#");

        var run = Module.Start<WriteProbe>(new NetscanConfigJson(), "probe", new[] { "-s=c", "-c=" + config });
        Assert.NotNull(client.WaitFor(m => m.payload.Contains("\"io.t1\":[[") && m.payload.Contains("true")));
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        client.Publish("xda.json://DEM0/DEM0/io.t1.valve", $"{{\"io.t1.valve\":[[{now},42]]}}").Wait();
        for (int i = 0; i < 100 && WriteProbe.Written.IsEmpty; i++) Thread.Sleep(100);
        client.Publish("xda.json://DEM0/DEM0/$tordevan.command.probe", $"{{\"$tordevan.command.probe\":[[{now},0]]}}").Wait();

        var written = Assert.Single(WriteProbe.Written);
        Assert.Equal(42L, written["io.t1.valve"]);
        Assert.True(run.Wait(15000), "the stop command did not end the module");
    }

    [Fact]
    public void WithoutLicenceFileTheModuleRunsItsTwoHourTrial()
    {
        var dir = TempDir.Create();
        var config = Path.Combine(dir, "dxnetscan.json");
        File.WriteAllText(config, "{}");

        var info = License.FromFile(config, "DEM0");

        Assert.Equal(LicenseType.UNREGISTERED, info.type);
        Assert.Equal("No license found.", info.reason);
        Assert.InRange(info.expireTime.Value, DateTime.Now.AddMinutes(119), DateTime.Now.AddMinutes(121));
        Assert.Equal(-1, License.GetIOCount(dir));
    }

    [Fact]
    public void ProcessDataRoutesLicenceConfigCommandAndChangeTags()
    {
        List<TagData> cmd = null, setting = null, change = null;
        var data = new List<TagData>
        {
            new("$sys.license.stop", DateTime.Now, Command.Stop),
            new("$tordevan.config.probe", DateTime.Now, "x"),
            new("$tordevan.command.probe.io", DateTime.Now, 1L),
            new("io.t1.valve", DateTime.Now, 42L),
            new("a|b", DateTime.Now, 1L)
        };

        Module.ProcessData(ModuleType.DIAL, "probe", data, null, c => cmd = (cmd ?? new()).Concat(c).ToList(), s => setting = s, c => change = c);

        Assert.Equal(new object[] { 0L, 1L }, cmd.Select(x => x.Value));
        Assert.Equal("$tordevan.config.probe", Assert.Single(setting).Name);
        Assert.Equal("io.t1.valve", Assert.Single(change).Name);
    }
}
