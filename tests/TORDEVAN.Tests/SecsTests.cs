using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

// dxsecsgem (022) against the SECS/HSMS equipment stand-in (bin/plcstandin secs), with a private broker: per trigger it
// sends S1F3 from an XML template filled from a tag, and the equipment's S1F4 reply becomes a tag. The trigger is a tag, ${go}.
public class SecsTests
{
    [Fact]
    public void TemplateFilledFromTagIsSentAndReplyBecomesTag()
    {
        using var broker = new Broker();
        using var listener = new Listener(broker.Port, "xda.json://#");
        var dir = TempDir.Create();
        var port = Broker.FreePort();
        // S1F4 reply: <L <U4 1234> <A "OK">>
        File.WriteAllText(Path.Combine(dir, "eq.json"), "{ \"S1F4.0\": \"0102B104000004D241024F4B\" }");
        using var eq = new ModuleProcess("plcstandin", $"secs {port} {dir}/eq.json");
        Assert.True(eq.WaitForOutput("LISTENING"), eq.Output);
        File.WriteAllText(Path.Combine(dir, "s1f3.xml"), "<List><ASCII>${lot}</ASCII><U4>7</U4></List>");
        File.WriteAllText(Path.Combine(dir, "dxsecsgem.csv"), "disable,name,address,data,description\n,r1,S1F3W,s1f3.xml,\n");
        File.WriteAllText(Path.Combine(dir, "dxsecsgem.json"), $"{{ \"servers\": [ {{ \"url\": \"127.0.0.1:{broker.Port}\", \"project\": \"DEM0\" }} ], \"id\": \"gem\", "
            + $"\"task\": [ {{ \"id\": \"eq1\", \"url\": \"127.0.0.1:{port}\", \"trigger\": \"${{go}}\", \"data\": [ {{ \"$csv\": \"dxsecsgem.csv\" }} ] }} ] }}");
        listener.Publish("xda.json://DEM0/DEM0/lot", $"{{\"lot\":[[{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},\"LOT42\"]]}}", retain: true).Wait();
        using var module = new ModuleProcess("dxsecsgem", $"-s=c -c={dir}/dxsecsgem.json", dir);

        Assert.True(module.WaitForOutput("Successfully loaded SECS GEM"), module.Output);
        Thread.Sleep(1500);
        Assert.DoesNotContain("WRITE", eq.Output); // nothing is sent before go
        // <L <A "LOT42"> <U4 7>>
        for (int i = 0; i < 5 && !eq.WaitForOutput("WRITE S1F3.0=010241054C4F543432B10400000007", 2000); i++)
            listener.Publish("xda.json://DEM0/DEM0/go", $"{{\"go\":[[{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},1]]}}").Wait();
        Assert.True(eq.WaitForOutput("WRITE S1F3.0=010241054C4F543432B10400000007"), eq.Output + module.Output);
        Assert.NotNull(listener.WaitFor(m =>
        {
            try { return JObject.Parse(m.payload)["r1"]?.Any(e => (string)e[1] == "<List Length=\"2\"><U4 Length=\"1\">1234</U4><ASCII Length=\"2\">OK</ASCII></List>") == true; }
            catch { return false; }
        }));
    }
}
