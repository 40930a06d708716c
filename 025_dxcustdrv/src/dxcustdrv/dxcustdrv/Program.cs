/*
 * Starts the module host for the SerialCom driver, passing the default JSON configuration, a
 * one-line description and the command-line arguments.
 */
using TORDEVAN;

namespace dxserial;

internal class Program
{
    public static async Task Main(string[] args)
    {
        await Module.Start<SerialCom>(SerialComConfigJson.Default(), "performs read/write data from/to the Serial Ports.", args);
    }
}
