/*
 * Starts the driver host with IEC61850Master, default JSON configuration, description and
 * command-line arguments.
 */
using TORDEVAN;

namespace dxiec61850
{
    class Program
    {
        public static async Task Main(string[] args)
        {
            await Module.Start<IEC61850Master>(IEC61850ConfigJson.Default(), "performs read  performs read/write data from/to IEC 61850 MMS for TORDEVAN project.", args);
        }
    }
}
