using System.Globalization;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

// A PLC driver run from bin/ against a private broker and a plcstandin (PLC stand-in) holding `table`.
internal sealed class PlcDriverRun : IDisposable
{
    public readonly Broker Broker = new();
    public readonly ModuleProcess Plc, Module;
    public readonly Listener Listener;

    public PlcDriverRun(string protocol, string table, string module, string id, string csv)
    {
        var dir = TempDir.Create();
        var plcPort = Broker.FreePort();
        File.WriteAllText(Path.Combine(dir, "table.json"), table);
        Plc = new ModuleProcess("plcstandin", $"{protocol} {plcPort} {dir}/table.json");
        Assert.True(Plc.WaitForOutput("LISTENING"), Plc.Output);
        Listener = new Listener(Broker.Port, "xda.json://#");
        File.WriteAllText(Path.Combine(dir, module + ".json"), $$"""
            { "servers": [ { "url": "127.0.0.1:{{Broker.Port}}", "project": "DEM0" } ], "id": "{{id}}",
              "task": [ { "id": "plc1", "url": "127.0.0.1:{{plcPort}}", "trigger": 300, "timeout": 2000, "data": [ { "$csv": "{{module}}.csv" } ] } ] }
            """);
        File.WriteAllText(Path.Combine(dir, module + ".csv"), "disable,name,description,address,type,length,default,scale\n" + csv);
        Module = new ModuleProcess(module, $"-s=c -c={dir}/{module}.json");
    }

    public void AssertRead(params (string tag, string value)[] expected)
    {
        foreach (var (tag, value) in expected)
            Assert.True(Listener.Seen(tag, value), $"{tag} != {value}\n{Module.Output}");
    }

    // Sets a tag of the driver as another module would; the driver writes it to the PLC (stamped ahead of the next poll, which would make an older write stale).
    public void WriteTag(string tag, string json) =>
        Listener.Publish($"xda.json://DEM0/DEM0/{tag}", $"{{\"{tag}\":[[{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 1000},{json}]]}}").Wait();

    public void Dispose()
    {
        Module.Dispose();
        Plc.Dispose();
        Listener.Dispose();
        Broker.Dispose();
    }
}

// dxprofinet (010) against the S7 stand-in: batch reads (int16, two floats in one range), per-tag reads (bool, string), a tag write.
public class S7Tests
{
    [Fact]
    public void PlcValuesBecomeTagsAndATagWriteReachesThePlc()
    {
        using var run = new PlcDriverRun("s7", """{"M.0":"02","M.10":"002A","M.12":"0007","DB1.4":"3FC00000","DB1.8":"40200000","DB1.20":"48656C6C6F"}""",
            "dxprofinet", "profinet", ",b1,,M0.1,bool,1,,1\n,i1,,M10,int16,1,,1\n,i2,,M12,int16,1,,1\n,f1,,DB1.DBD4,float,1,,1\n,f2,,DB1.DBD8,float,1,,1\n,s1,,DB1.20,string,5,,1\n");
        run.AssertRead(("profinet.plc1.b1", "True"), ("profinet.plc1.i1", "42"), ("profinet.plc1.i2", "7"),
            ("profinet.plc1.f1", "1.5"), ("profinet.plc1.f2", "2.5"), ("profinet.plc1.s1", "Hello"));
        run.WriteTag("profinet.plc1.f2", "3.0");
        Assert.True(run.Plc.WaitForOutput("WRITE DB1.8=40400000"), run.Plc.Output + run.Module.Output);
    }
}
