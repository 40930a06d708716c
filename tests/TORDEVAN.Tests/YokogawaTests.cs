using Xunit;

namespace TORDEVAN.Tests;

// sellevel (016) against the Yokogawa Link PLC stand-in (bin/plcstandin yokogawa), with a private broker.
public class YokogawaTests
{
    [Fact]
    public void BatchedReadsBecomeTagsAndTagWritesReachThePlc()
    {
        using var broker = new Broker();
        using var listener = new Listener(broker.Port, "xda.json://#");
        var dir = TempDir.Create();
        var plcPort = Broker.FreePort();
        // words high byte first: D100 = 1234, D102/D103 = 1.5f low word first, D10 = bit 2 set, relays M100, M103 and M116 on, D200 = 14 (scale 0.5: 7)
        File.WriteAllText(Path.Combine(dir, "plc.json"), "{ \"D.100\": \"04D2\", \"D.102\": \"00003FC0\", \"D.10\": \"0004\", \"M.100\": \"0001\", \"M.103\": \"0001\", \"M.116\": \"0001\", \"D.200\": \"000E\" }");
        using var plc = new ModuleProcess("plcstandin", $"yokogawa {plcPort} {dir}/plc.json");
        Assert.True(plc.WaitForOutput("LISTENING"), plc.Output);
        File.WriteAllText(Path.Combine(dir, "sellevel.json"), $"{{ \"servers\": [ {{ \"url\": \"127.0.0.1:{broker.Port}\", \"project\": \"DEM0\" }} ], \"id\": \"ylt\", "
            + $"\"update\": [ \"1000\" ], \"task\": [ {{ \"id\": \"p1\", \"url\": \"127.0.0.1:{plcPort}\", \"trigger\": 300, \"CpuNumber\": 1, \"timeout\": 3000, \"data\": [ {{ \"$csv\": \"sellevel.csv\" }} ] }} ] }}");
        File.WriteAllText(Path.Combine(dir, "sellevel.csv"), "disable,name,description,address,type,length,default,scale\n"
            + ",i1,,D100,int16,1,,1\n,f1,,D102,float,2,,1\n,b1,,D10.2,bool,1,,1\n,m1,,M100.3,bool,1,,1\n,m0,,M100,boolean,-1,,\n,w1,,D200,int16,1,,0.5\n,m2,,M101,bool,1,,1\n");
        using var module = new ModuleProcess("sellevel", $"-s=c -c={dir}/sellevel.json");

        foreach (var (tag, value) in new[] { ("i1", "1234"), ("f1", "1.5"), ("b1", "True"), ("m1", "True"), ("m0", "True"), ("w1", "7"), ("m2", "False") })
            Assert.True(listener.Seen($"ylt.p1.{tag}", value), $"ylt.p1.{tag} != {value}\n{module.Output}");

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 5000; // ahead of the next poll, which would make an older write stale
        listener.Publish("xda.json://DEM0/DEM0/ylt.p1.w1", $"{{\"ylt.p1.w1\":[[{now},789.5]]}}").Wait();
        listener.Publish("xda.json://DEM0/DEM0/ylt.p1.m1", $"{{\"ylt.p1.m1\":[[{now},false]]}}").Wait();
        Assert.True(plc.WaitForOutput("WRITE D.200=062B"), plc.Output + module.Output); // 789.5 / 0.5 = 1579
        Assert.True(listener.Seen("ylt.p1.w1", "789", fromModule: true), module.Output);
        Assert.True(plc.WaitForOutput("WRITE M.103=0000"), plc.Output + module.Output);
    }
}
