/*
 * Starts the module host with the SECS driver, its default JSON config, a description and the
 * command-line arguments.
 */
using TORDEVAN;
using System;
using System.Threading.Tasks;

namespace dxsecsgem
{
    class Program
    {
        static public async Task Main(string[] args)
        {
            await Module.Start<TORDEVANSecs>(TORDEVANSecsConfigJson.Default(), "get data using SECS GEM protocol.", args);
        }
    }
}
