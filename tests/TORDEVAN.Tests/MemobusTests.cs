using Xunit;

namespace TORDEVAN.Tests;

// dxmemobus (039) against the MEMOBUS stand-in: random register read and coil read -> tags, a tag write -> register.
public class MemobusTests
{
    [Fact]
    public void PlcValuesBecomeTagsAndATagWriteReachesThePlc()
    {
        using var run = new PlcDriverRun("memobus", """{"MW.100":"0004","MW.200":"2A00","MW.202":"A0860100","MW.204":"0000C03F","MW.210":"42414443"}""",
            "dxmemobus", "memobus", ",b1,,MB00100A,bool,1,,1\n,i1,,MW200,int16,1,,1\n,d1,,MW202,int32,1,,1\n,f1,,MW204,float,1,,1\n,s1,,MW210,string,4,,1\n");
        run.AssertRead(("memobus.plc1.b1", "True"), ("memobus.plc1.i1", "42"), ("memobus.plc1.d1", "100000"),
            ("memobus.plc1.f1", "1.5"), ("memobus.plc1.s1", "ABCD"));
        run.WriteTag("memobus.plc1.i1", "777");
        Assert.True(run.Plc.WaitForOutput("WRITE MW.200=0903"), run.Plc.Output + run.Module.Output);
    }
}
