using TORDEVAN;

namespace dxprofinet
{
    class Program
    {
        public static async Task Main(string[] args)
        {
            await Module.Start<Profinet>(ProfinetConfigJson.Default(), "performs read/write data from/to Siemens S7 device(s) for TORDEVAN project.", args);
        }
    }
}
