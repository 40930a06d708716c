/*
 * Runs the IEC104Master driver through Module.Start, passing the default IEC104ConfigJson
 * configuration, a description text and the command-line arguments.
 */
using System;
using System.Threading.Tasks;
using TORDEVAN;

using dxiec104;

namespace dxopcuacli {

    internal class Program
    {
        public static async Task Main(string[] args)
        {
            await Module.Start<IEC104Master>(IEC104ConfigJson.Default(), @"read/write data from/to IEC 60870-5-104 device(s) for TORDEVAN project.", args);
        }
    }
}
