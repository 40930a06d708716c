/*
 * Starts the Snmp driver module with its default JSON configuration, a description and the
 * command-line arguments.
 */
using TORDEVAN;

namespace dxsnmp
{
    class Program
    {
        public static async Task Main(string[] args) {
            await Module.Start<Snmp>(SnmpConfigJson.Default(), "performs read/write data from/to SNMP server for TORDEVAN project.", args);
        }
    }

}
