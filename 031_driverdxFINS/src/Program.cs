using TORDEVAN;

namespace evnoto;

class Program
{
    public static async Task Main(string[] args)
    {
        await Module.Start<FinsMaster>(FinsConfigJson.Default(), "performs read/write data from/to Omron FINS device(s) for TORDEVAN project.", args);
    }
}
