using System.Globalization;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

// dxdnp3 (013) against the stand-in outstation (plcstandin dnp3) through the dnp3 stand-in master (stubs/dnp3).
public class Dnp3Tests
{
    [Fact]
    public void ClassPollPointsBecomeTagsAndTagWritesOperateOutputsOrWriteTheAttribute()
    {
        using var broker = new Broker();
        using var listener = new Listener(broker.Port, "xda.json://#");
        var dir = TempDir.Create();
        var port = Broker.FreePort();
        string Hex(double v) => Convert.ToHexString(BitConverter.GetBytes(v));
        File.WriteAllText(Path.Combine(dir, "table.json"),
            $$"""{ "AI.0": "{{Hex(21.5)}}", "AI.2": "{{Hex(-3.25)}}", "BI.1": "0100000000000000", "DBBI.0": "0200000000000000", "BO.3": "0100000000000000" }""");
        using var outstation = new ModuleProcess("plcstandin", $"dnp3 {port} {dir}/table.json");
        Assert.True(outstation.WaitForOutput("LISTENING"), outstation.Output);
        File.WriteAllText(Path.Combine(dir, "dxdnp3.json"), $$"""
            { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ], "id": "dnp", "update": [ "1000" ],
              "task": [ { "enable": true, "id": "os1", "url": "127.0.0.1:{{port}}", "trigger": 300, "data": [ { "$csv": "dxdnp3.csv" } ] } ] }
            """);
        File.WriteAllText(Path.Combine(dir, "dxdnp3.csv"), "disable,name,description,address\n,ai0,,AI0\n,ai2,,ai2\n,bi1,,BI1\n,dbbi0,,DBBI0\n,bo3,,BO3\n");
        using var master = new ModuleProcess("dxdnp3", $"-s=c -c={dir}/dxdnp3.json");

        foreach (var (tag, value) in new[] { ("ai0", "21.5"), ("ai2", "-3.25"), ("bi1", "True"), ("dbbi0", "2"), ("bo3", "True") })
            Assert.True(listener.Seen($"dnp.os1.{tag}", value, true), $"{tag} != {value}\n{master.Output}");

        listener.Publish("xda.json://DEM0/DEM0/dnp.os1.ai0", $"{{\"dnp.os1.ai0\":[[{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},123]]}}").Wait();
        Assert.True(outstation.WaitForOutput("WRITE G0.245=313233"), outstation.Output + master.Output);

        // a write of an output point's tag operates that point (BO.3 01 -> 00), and the next poll reads it back
        listener.Publish("xda.json://DEM0/DEM0/dnp.os1.bo3", $"{{\"dnp.os1.bo3\":[[{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},0]]}}").Wait();
        Assert.True(outstation.WaitForOutput("WRITE BO.3=0000000000000000"), outstation.Output + master.Output);
        Assert.True(listener.Seen("dnp.os1.bo3", "False", true), $"bo3 != False\n{master.Output}");

        // a write while the outstation is down is a write error, not the end of the master
        outstation.Dispose();
        listener.Publish("xda.json://DEM0/DEM0/dnp.os1.ai0", $"{{\"dnp.os1.ai0\":[[{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},124]]}}").Wait();
        Assert.True(master.WaitForOutput("Failed to load DNP3 write tag(s)"), master.Output);
        Assert.False(master.HasExited, master.Output);
    }
}
