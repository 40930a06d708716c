using Xunit;

namespace TORDEVAN.Tests;

// obbeto (019) against the Beckhoff ADS stand-in: reads -> tags, a tag write -> PLC memory.
public class AdsTests
{
    [Fact]
    public void PlcValuesBecomeTagsAndATagWriteReachesThePlc()
    {
        using var run = new PlcDriverRun("ads", """{"M.0":"01","M.4":"2A000000","M.8":"0000C03F","M.16":"4869"}""",
            "obbeto", "ads", ",b1,,M0,bool,1,,1\n,i1,,M4,int32,1,,1\n,f1,,M8,float,1,,1\n,s1,,M16,string,2,,1\n");
        run.AssertRead(("ads.plc1.b1", "True"), ("ads.plc1.i1", "42"), ("ads.plc1.f1", "1.5"), ("ads.plc1.s1", "Hi"));
        run.WriteTag("ads.plc1.i1", "-7");
        Assert.True(run.Plc.WaitForOutput("WRITE M.4=F9FFFFFF"), run.Plc.Output + run.Module.Output);
    }
}
