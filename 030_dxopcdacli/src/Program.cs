/*
 * Starts the OPC DA client module with its default JSON configuration, a description and the
 * command-line arguments.
 */
using TORDEVAN;

namespace dxopcdacli
{
    class Program
    {
        public static async Task Main(string[] args)
        {
            await Module.Start<OpcDaCli>(OpcDaCliConfigJson.Default(),
            "performs read/write data from/to the OPC DA Server(s).",
            args);
        }
    }//Program
}
