using System.Globalization;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

// evnoto (031) against the FINS PLC stand-in (bin/plcstandin fins), over FINS/TCP and FINS/UDP, with a private broker.
public class FinsTests
{
    private const string Csv = "disable,name,description,address,batch,type,length,scale\n"
        + ",i1,,D100,-1,int16,1,1\n,f1,,D102,-1,float,2,1\n,b1,,D100.1,-1,bool,1,1\n,w1,,W10,-1,int16,1,1\n";

    [Fact]
    public void BatchedReadsBecomeTagsAndTagWritesReachThePlcOverTcpAndUdp()
    {
        using var broker = new Broker();
        using var listener = new Listener(broker.Port, "xda.json://#");
        var dir = TempDir.Create();
        var plcPort = Broker.FreePort();
        // D100 = 1234 (bit 1 set), D102/D103 = 1.5f low word first (CDAB)
        File.WriteAllText(Path.Combine(dir, "plc.json"), "{ \"D.100\": \"04D2\", \"D.102\": \"00003FC0\", \"W.10\": \"0007\" }");
        using var plc = new ModuleProcess("plcstandin", $"fins {plcPort} {dir}/plc.json");
        Assert.True(plc.WaitForOutput("LISTENING"), plc.Output);
        string Task(string id, string extra) =>
            $"{{ \"id\": \"{id}\", \"url\": \"127.0.0.1:{plcPort}\", \"trigger\": 300, \"dataFormat\": \"CDAB\"{extra}, \"data\": [ {{ \"$csv\": \"evnoto.csv\" }} ] }}";
        File.WriteAllText(Path.Combine(dir, "evnoto.json"), $"{{ \"servers\": [ {{ \"url\": \"127.0.0.1:{broker.Port}\", \"project\": \"DEM0\" }} ], "
            + $"\"id\": \"fins\", \"update\": [ \"1000\" ], \"task\": [ {Task("tcp", "")}, {Task("udp", ", \"udp\": true")} ] }}");
        File.WriteAllText(Path.Combine(dir, "evnoto.csv"), Csv);
        using var module = new ModuleProcess("evnoto", $"-s=c -c={dir}/evnoto.json");

        foreach (var t in new[] { "tcp", "udp" })
            foreach (var (tag, value) in new[] { ("i1", "1234"), ("f1", "1.5"), ("b1", "True"), ("w1", "7") })
                Assert.True(listener.Seen($"fins.{t}.{tag}", value), $"fins.{t}.{tag} != {value}\n{module.Output}");

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 5000; // ahead of the next poll, which would make an older write stale
        listener.Publish("xda.json://DEM0/DEM0/fins.tcp.w1", $"{{\"fins.tcp.w1\":[[{now},789]]}}").Wait();
        listener.Publish("xda.json://DEM0/DEM0/fins.udp.f1", $"{{\"fins.udp.f1\":[[{now},2.25]]}}").Wait();
        Assert.True(plc.WaitForOutput("WRITE W.10=0315"), plc.Output + module.Output);
        Assert.True(plc.WaitForOutput("WRITE D.102=00004010"), plc.Output + module.Output);
    }
}
