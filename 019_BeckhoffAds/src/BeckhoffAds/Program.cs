using TORDEVAN;

namespace obbeto
{
    class Program
    {
        public static async Task Main(string[] args)
        {
            await Module.Start<BeckhoffAds>(AdsConfigJson.Default(), "performs read/write data from/to Beckhoff ADS device(s) for TORDEVAN project.", args);
        }
    }
}
