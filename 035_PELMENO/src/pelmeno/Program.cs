using TORDEVAN;

namespace pelmeno
{
    class Program
    {
        public static async Task Main(string[] args)
        {
            await Module.Start<ABEIP>(ABEIPConfigJson.Default(), "performs read/write data from/to Allen-Bradley EtherNet/IP device(s) for TORDEVAN project.", args);
        }
    }
}
