using Xunit;

namespace TORDEVAN.Tests;

// draratix (018) against the Mewtocol PLC stand-in (bin/plcstandin mewtocol), with a private broker.
public class MewtocolTests
{
    [Fact]
    public void BatchedReadsBecomeTagsAndTagWritesReachThePlc()
    {
        using var broker = new Broker();
        using var listener = new Listener(broker.Port, "xda.json://#");
        var dir = TempDir.Create();
        var plcPort = Broker.FreePort();
        // words low byte first: D100 = 1234, D102/D103 = 1.5f, R10 = bit 3 set, D10 = bit 0 set, D200 = 14 (scale 0.5: 7)
        File.WriteAllText(Path.Combine(dir, "plc.json"), "{ \"D.100\": \"D204\", \"D.102\": \"0000C03F\", \"R.10\": \"0800\", \"D.10\": \"0100\", \"D.200\": \"0E00\" }");
        using var plc = new ModuleProcess("plcstandin", $"mewtocol {plcPort} {dir}/plc.json");
        Assert.True(plc.WaitForOutput("LISTENING"), plc.Output);
        File.WriteAllText(Path.Combine(dir, "draratix.json"), $"{{ \"servers\": [ {{ \"url\": \"127.0.0.1:{broker.Port}\", \"project\": \"DEM0\" }} ], \"id\": \"mew\", "
            + $"\"update\": [ \"1000\" ], \"task\": [ {{ \"id\": \"p1\", \"url\": \"127.0.0.1:{plcPort}\", \"trigger\": 300, \"station\": 1, \"data\": [ {{ \"$csv\": \"draratix.csv\" }} ] }} ] }}");
        File.WriteAllText(Path.Combine(dir, "draratix.csv"), "disable,name,description,address,type,length,default,scale,addressEx\n"
            + ",i1,,D100,int16,1,,1,0\n,f1,,D102,float,2,,1,0\n,b1,,R10.3,bool,1,,1,0\n,b0,,D10,bool,1,,1,0\n,w1,,D200,int16,1,,0.5,0\n");
        using var module = new ModuleProcess("draratix", $"-s=c -c={dir}/draratix.json");

        foreach (var (tag, value) in new[] { ("i1", "1234"), ("f1", "1.5"), ("b1", "True"), ("b0", "True"), ("w1", "7") })
            Assert.True(listener.Seen($"mew.p1.{tag}", value), $"mew.p1.{tag} != {value}\n{module.Output}");

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 5000; // ahead of the next poll, which would make an older write stale
        listener.Publish("xda.json://DEM0/DEM0/mew.p1.w1", $"{{\"mew.p1.w1\":[[{now},789.5]]}}").Wait();
        listener.Publish("xda.json://DEM0/DEM0/mew.p1.b1", $"{{\"mew.p1.b1\":[[{now},false]]}}").Wait();
        Assert.True(plc.WaitForOutput("WRITE D.200=2B06"), plc.Output + module.Output); // 789.5 / 0.5 = 1579
        Assert.True(listener.Seen("mew.p1.w1", "789", fromModule: true), module.Output);
        Assert.True(plc.WaitForOutput("WRITE R.10=0000"), plc.Output + module.Output);
    }

    [Fact]
    public void EachTaskReadsItsOwnPlcAndRowsAtOneAddressAllGetItsValue()
    {
        using var broker = new Broker();
        using var listener = new Listener(broker.Port, "xda.json://#");
        var dir = TempDir.Create();
        var (portA, portB) = (Broker.FreePort(), Broker.FreePort());
        File.WriteAllText(Path.Combine(dir, "a.json"), "{ \"D.100\": \"0100\", \"D.200\": \"41424344\" }");
        File.WriteAllText(Path.Combine(dir, "b.json"), "{ \"D.100\": \"0200\" }");
        using var plcA = new ModuleProcess("plcstandin", $"mewtocol {portA} {dir}/a.json");
        using var plcB = new ModuleProcess("plcstandin", $"mewtocol {portB} {dir}/b.json");
        Assert.True(plcA.WaitForOutput("LISTENING") && plcB.WaitForOutput("LISTENING"), plcA.Output + plcB.Output);
        string Task(string id, int port) => $"{{ \"id\": \"{id}\", \"url\": \"127.0.0.1:{port}\", \"trigger\": 300, \"station\": 1, \"data\": [ {{ \"$csv\": \"{id}.csv\" }} ] }}";
        File.WriteAllText(Path.Combine(dir, "draratix.json"), $"{{ \"servers\": [ {{ \"url\": \"127.0.0.1:{broker.Port}\", \"project\": \"DEM0\" }} ], \"id\": \"mew\", "
            + $"\"update\": [ \"1000\" ], \"task\": [ {Task("p1", portA)}, {Task("p2", portB)} ] }}");
        // p1 has a string row (read row by row) and two rows at D100; p2 has D100 of the other PLC
        File.WriteAllText(Path.Combine(dir, "p1.csv"), "disable,name,description,address,type,length,default,scale,addressEx\n"
            + ",s1,,D200,string,2,,1,0\n,i1,,D100,int16,1,,1,0\n,i2,,D100,int16,1,,10,0\n");
        File.WriteAllText(Path.Combine(dir, "p2.csv"), "disable,name,description,address,type,length,default,scale,addressEx\n,i1,,D100,int16,1,,1,0\n");
        using var module = new ModuleProcess("draratix", $"-s=c -c={dir}/draratix.json");

        foreach (var (tag, value) in new[] { ("p1.i1", "1"), ("p1.i2", "10"), ("p2.i1", "2") })
            Assert.True(listener.Seen($"mew.{tag}", value), $"mew.{tag} != {value}\n{module.Output}");
        Thread.Sleep(2000); // a few more polls of both tasks: p2 must never publish PLC A's D100
        Assert.False(listener.Messages.Any(m => m.payload.Contains("\"mew.p2.i1\"") && Newtonsoft.Json.Linq.JObject.Parse(m.payload)["mew.p2.i1"].Any(e => Convert.ToString(e[1]) == "1")),
            "mew.p2.i1 took the value of p1's PLC\n" + module.Output);
    }
}
