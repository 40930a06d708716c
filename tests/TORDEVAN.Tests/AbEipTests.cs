using System.Globalization;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TORDEVAN.Tests;

// pelmeno (035) against the Allen-Bradley EtherNet/IP stand-in (bin/plcstandin cip): Logix tags (1756/1769) with a CIP-path
// attribute read over explicit messaging and a scaled row, SLC data files (PCCC), Micro800 tags and implicit I/O (Forward_Open,
// UDP T->O and O->T), and against its DF1 side on a socat pty pair (bin/plcstandin df1), with a private broker.
public class AbEipTests
{
    [Fact]
    public void TagsFilesAndAttributesBecomeTagsAndTagWritesReachThePlc()
    {
        using var broker = new Broker();
        using var listener = new Listener(broker.Port, "xda.json://#");
        var dir = TempDir.Create();
        var plcPort = Broker.FreePort();
        // Tags/attributes: CIP type code + little-endian data (DINT 1234, REAL 1.5, STRING "hello", UINT 42); N7:0 = 1234, B3:0 bit 5
        File.WriteAllText(Path.Combine(dir, "plc.json"), "{ \"MyDint.0\": \"C400D2040000\", \"MyReal.0\": \"CA000000C03F\", \"Str.LEN.0\": \"C40005000000\","
            + " \"Str.DATA.0\": \"C20068656C6C6F\", \"@4.100.3.0\": \"C7002A00\", \"N7.0\": \"D204\", \"B3.0\": \"2000\", \"MicroInt.0\": \"C3002A00\","
            + " \"MyHalf.0\": \"C4001E000000\", \"@4.101.3.0\": \"D1002A0B0C0D\", \"@4.150.3.0\": \"D100FFFF\" }");
        using var plc = new ModuleProcess("plcstandin", $"cip {plcPort} {dir}/plc.json");
        Assert.True(plc.WaitForOutput("LISTENING"), plc.Output);
        // DF1: the stand-in on one end of a pty pair, pelmeno's serial url the other (N7:0 = 1234)
        string ptyPlc = Path.Combine(dir, "plcport"), ptyPel = Path.Combine(dir, "pelport");
        using var socat = new ModuleProcess("/usr/bin/socat", $"pty,raw,echo=0,link={ptyPlc} pty,raw,echo=0,link={ptyPel}");
        for (int i = 0; i < 50 && !File.Exists(ptyPel); i++) Thread.Sleep(100);
        File.WriteAllText(Path.Combine(dir, "df1.json"), "{ \"N7.0\": \"D204\" }");
        using var df1 = new ModuleProcess("plcstandin", $"df1 {ptyPlc} {dir}/df1.json");
        Assert.True(df1.WaitForOutput("LISTENING"), df1.Output);
        string Task(string id, string type, string url = null, string more = "") =>
            $"{{ \"id\": \"{id}\", \"url\": \"{url ?? "127.0.0.1:" + plcPort}\", \"deviceType\": \"{type}\", {more}\"trigger\": 300, \"data\": [ {{ \"$csv\": \"{id}.csv\" }} ] }}";
        File.WriteAllText(Path.Combine(dir, "pelmeno.json"), $"{{ \"servers\": [ {{ \"url\": \"127.0.0.1:{broker.Port}\", \"project\": \"DEM0\" }} ], "
            + $"\"id\": \"ab\", \"update\": [ \"1000\" ], \"task\": [ {Task("cip", "1756/1769")}, {Task("slc", "1747")}, {Task("m8", "micro800")}, "
            + $"{Task("df1", "df1serial", ptyPel)}, {Task("io", "implicit", more: "\"O_T_InstanceID\": 150, \"T_O_InstanceID\": 101, ")} ] }}");
        const string head = "disable,name,description,address,type,length,scale\n";
        File.WriteAllText(Path.Combine(dir, "cip.csv"), head + ",d1,,MyDint,int32,1,1\n,r1,,MyReal,float,1,1\n,s1,,Str,string,1,1\n,a1,,20 04 24 64 30 03,uint16,1,1\n,h1,,MyHalf,int32,1,0.5\n");
        File.WriteAllText(Path.Combine(dir, "df1.csv"), head + ",n1,,N7:0,int16,1,1\n");
        File.WriteAllText(Path.Combine(dir, "io.csv"), head);
        File.WriteAllText(Path.Combine(dir, "slc.csv"), head + ",n1,,N7:0,int16,1,1\n,b1,,B3:0/5,bool,1,1\n");
        File.WriteAllText(Path.Combine(dir, "m8.csv"), head + ",i1,,MicroInt,int16,1,1\n");
        using var module = new ModuleProcess("pelmeno", $"-s=c -c={dir}/pelmeno.json");

        foreach (var (tag, value) in new[] { ("cip.d1", "1234"), ("cip.r1", "1.5"), ("cip.s1", "hello"), ("cip.a1", "42"), ("cip.h1", "15"), ("slc.n1", "1234"),
            ("slc.b1", "True"), ("m8.i1", "42"), ("df1.n1", "1234"), ("cip", "True"), ("df1", "True"), ("io", "True") })
            Assert.True(listener.Seen("ab." + tag, value), $"ab.{tag} != {value}\n{module.Output}");
        // implicit I/O: the T->O assembly as pelmeno logs it, its O->T data (zeros) written into the O->T assembly
        Assert.True(module.WaitForOutput("[0]: 42") && module.WaitForOutput("[1]: 11"), module.Output);
        Assert.True(plc.WaitForOutput("WRITE @4.150.3.2=0000"), plc.Output);

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 1000;
        foreach (var (tag, value) in new[] { ("cip.d1", "789"), ("cip.s1", "\"abc\""), ("slc.b1", "false"), ("m8.i1", "7"), ("cip.h1", "10.5"), ("df1.n1", "7") })
            listener.Publish($"xda.json://DEM0/DEM0/ab.{tag}", $"{{\"ab.{tag}\":[[{now},{value}]]}}").Wait();
        foreach (var line in new[] { "WRITE MyDint.0=C40015030000", "WRITE Str.LEN.0=C40003000000", "WRITE Str.DATA.0=C200616263", "WRITE B3.0=0000", "WRITE MicroInt.0=C3000700",
            "WRITE MyHalf.0=C40015000000" })
            Assert.True(plc.WaitForOutput(line), line + "\n" + plc.Output + module.Output);
        Assert.True(df1.WaitForOutput("WRITE N7.0=0700"), df1.Output + module.Output);
        Assert.True(listener.Seen("ab.cip.h1", "10.5", true), module.Output);
    }
}
