using TORDEVAN;

namespace draratix;

class Program
{
    public static async Task Main(string[] args)
    {
        await Module.Start<Mewtocol>(MewtocolConfigJson.Default(), "performs read/write data from/to Panasonic Mewtocol device(s) for TORDEVAN project.", args);
    }
}
