using System.Globalization;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

// dxiec61850 (011) against the stand-in IED (stubs/IEC61850Ied) through the IEC61850 stand-in client (stubs/IEC61850).
public class Iec61850Tests
{
    private const string Model = """
        { "LD0/GGIO1.AnIn1.mag.f[MX]": 21.5, "LD0/GGIO1.Ind1.stVal[ST]": true, "LD0/GGIO1.SPCSO1.ctlVal[CO]": false, "LD0/LLN0.urcb01[RP]": true }
        """;

    [Fact]
    public void BrowseWritesAllCsvReportsBecomeTagsAndTagWritesReachTheIed()
    {
        using var broker = new Broker();
        using var listener = new Listener(broker.Port, "xda.json://#");
        var dir = TempDir.Create();
        var port = Broker.FreePort();
        var model = Path.Combine(dir, "model.json");
        File.WriteAllText(model, Model);
        using var ied = new ModuleProcess("iec61850ied", $"{port} {model}");
        Assert.True(ied.WaitForOutput("listening"), ied.Output);
        // a second IED with the same logical device name and only a buffered report control block
        var port2 = Broker.FreePort();
        File.WriteAllText(Path.Combine(dir, "model2.json"), Model.Replace("21.5", "42.5").Replace("true", "false").Replace("urcb01[RP]", "brcb01[BR]"));
        using var ied2 = new ModuleProcess("iec61850ied", $"{port2} {dir}/model2.json");
        Assert.True(ied2.WaitForOutput("listening"), ied2.Output);
        File.WriteAllText(Path.Combine(dir, "dxiec61850.json"), $$"""
            { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ], "id": "ied", "update": [ "1000" ],
              "task": [ { "enable": true, "id": "ied1", "url": "127.0.0.1:{{port}}", "subcription": true, "trigger": 500, "maxPdu": 1200, "watchdog": 3000,
                "data": [ { "$csv": "dxiec61850.csv" } ] },
                { "enable": true, "id": "ied2", "url": "127.0.0.1:{{port2}}", "subcription": true, "trigger": 500, "maxPdu": 1200, "watchdog": 3000,
                "data": [ { "$csv": "dxiec61850.csv" } ] } ] }
            """);
        File.WriteAllText(Path.Combine(dir, "dxiec61850.csv"), "disable,name,description,address,fc,type,length,default,scale\n"
            + ",f,,LD0/GGIO1.AnIn1.mag.f,MX,real32,,,\n,ind,,LD0/GGIO1.Ind1.stVal,ST,bool,,,\n,ctl,,LD0/GGIO1.SPCSO1.ctlVal,CO,bool,,,\n");
        using var master = new ModuleProcess("dxiec61850", $"-s=c -c={dir}/dxiec61850.json");

        // general interrogation report of the data set made from the CSV rows, then a data change report
        Assert.True(listener.Seen("ied.ied1.f", "21.5", true), master.Output);
        Assert.True(listener.Seen("ied.ied1.ind", "True", true), master.Output);
        Assert.True(listener.Seen("ied.ied2.f", "42.5", true), master.Output);
        Assert.True(listener.Seen("ied.ied2.ind", "False", true), master.Output);
        File.WriteAllText(model, Model.Replace("21.5", "33.25"));
        Assert.True(listener.Seen("ied.ied1.f", "33.25", true), master.Output);

        var all = File.ReadAllText(Path.Combine(dir, "dxiec61850_LD0.all.csv"));
        Assert.Contains("false,LD0.GGIO1.AnIn1.mag.f[MX],,LD0/GGIO1.AnIn1.mag.f,MX,real32,-1,,", all);
        Assert.Contains("LD0/GGIO1.Ind1.stVal,ST,bool", all);

        listener.Publish("xda.json://DEM0/DEM0/ied.ied1.ctl", $"{{\"ied.ied1.ctl\":[[{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()},true]]}}").Wait();
        Assert.True(ied.WaitForOutput("WRITE LD0/GGIO1.SPCSO1.ctlVal[CO]=true"), ied.Output + master.Output);
    }
}
