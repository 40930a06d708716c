using System.Globalization;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

// dxiec104 (005) against the stand-in outstation (stubs/IEC104Outstation): both run from bin/ with a private broker.
public class Iec104Tests
{
    private const string Csv = "disable,name,description,address,length,default,scale,ca\n"
        + ",sp,,M_SP_NA.100,,,1,\n,sptb,,M_SP_TB.101,,,1,\n,nva,,M_ME_NA.130,,,100,\n,flt,,M_ME_NC.150,,,1,\n,flt2,,M_ME_NC.150,,,1,2\n"
        + ",cmd,,C_SC_NA.5.SelectExecuteValue,,,1,\n,setf,,C_SE_NC.7,,,1,\n,bad,,C_XX_NA.8,,,1,\n";
    private const string Table = "M_SP_NA_1,1,100,1\nM_SP_TB_1,1,101,0\nM_ME_NA_1,1,130,0.25\nM_ME_NC_1,1,150,21.5\nM_ME_NC_1,2,150,7\n";

    private static (ModuleProcess outstation, ModuleProcess master, string table) Start(Broker broker)
    {
        var dir = TempDir.Create();
        var port = Broker.FreePort();
        var table = Path.Combine(dir, "table.csv");
        File.WriteAllText(table, Table);
        var outstation = new ModuleProcess("iec104outstation", $"{port} {table}");
        Assert.True(outstation.WaitForOutput("listening"), outstation.Output);
        File.WriteAllText(Path.Combine(dir, "dxiec104.json"), $$"""
            { "servers": [ { "url": "127.0.0.1:{{broker.Port}}", "project": "DEM0" } ], "id": "iec", "update": [ "1000" ],
              "task": [ { "enable": true, "id": "rtu1", "url": "127.0.0.1:{{port}}", "timeout": 1000, "commonAddress": 1, "sizeOfCOT": 2,
                "t0": 10, "t1": 15, "t2": 10, "t3": 20, "k": 12, "w": 8, "data": [ { "$csv": "dxiec104.csv" } ] } ] }
            """);
        File.WriteAllText(Path.Combine(dir, "dxiec104.csv"), Csv);
        return (outstation, new ModuleProcess("dxiec104", $"-s=c -c={dir}/dxiec104.json"), table);
    }

    [Fact]
    public void InterrogationAndSpontaneousAsdusBecomeTags()
    {
        using var broker = new Broker();
        using var listener = new Listener(broker.Port, "xda.json://#");
        var (outstation, master, table) = Start(broker);
        using (outstation) using (master)
        {
            // general interrogation per CA; the untimed reply also fills the time-tagged address; scale applies
            foreach (var (tag, value) in new[] { ("sp", "True"), ("sptb", "False"), ("nva", "25"), ("flt", "21.5"), ("flt2", "7") })
                Assert.True(listener.Seen($"iec.rtu1.{tag}", value), $"{tag} != {value}\n{master.Output}");

            File.WriteAllText(table, Table.Replace("M_SP_TB_1,1,101,0", "M_SP_TB_1,1,101,1").Replace("21.5", "33.25"));
            Assert.True(listener.Seen("iec.rtu1.sptb", "True"), master.Output);
            Assert.True(listener.Seen("iec.rtu1.flt", "33.25"), master.Output);
        }
    }

    [Fact]
    public void TagWriteSendsCommandsWithSelectBeforeExecute()
    {
        using var broker = new Broker();
        using var listener = new Listener(broker.Port, "xda.json://#");
        var (outstation, master, _) = Start(broker);
        using (outstation) using (master)
        {
            Assert.True(listener.Seen("iec.rtu1.sp", "True"), master.Output);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            foreach (var (tag, value) in new[] { ("cmd", "true"), ("setf", "12.5"), ("bad", "1") })
                listener.Publish($"xda.json://DEM0/DEM0/iec.rtu1.{tag}", $"{{\"iec.rtu1.{tag}\":[[{now},{value}]]}}").Wait();

            Assert.True(outstation.WaitForOutput("COMMAND C_SC_NA_1 ca=1 ioa=5 execute value=1"), outstation.Output);
            Assert.True(outstation.WaitForOutput("COMMAND C_SE_NC_1 ca=1 ioa=7 execute value=12.5"), outstation.Output);
            var select = outstation.Output.IndexOf("COMMAND C_SC_NA_1 ca=1 ioa=5 select value=1");
            Assert.InRange(select, 0, outstation.Output.IndexOf("COMMAND C_SC_NA_1 ca=1 ioa=5 execute"));
            Assert.True(master.WaitForOutput("Unrecognized command address C_XX_NA.8"), master.Output);
            Assert.DoesNotContain("ioa=8", outstation.Output);
        }
    }
}
