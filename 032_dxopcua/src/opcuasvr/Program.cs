/*
 * Program entry point: starts the module host with OpcUaServer, the default JSON configuration and
 * the default service name.
 */
using dxopcuasvr;

using System.Threading.Tasks;

namespace Annotations
{
    internal class Launcher
    {
        private static void Main(string[] args)
        {
            // Blocks Main until the asynchronous host startup completes.
            StartAsync(args).GetAwaiter().GetResult();
        }

        public static async Task StartAsync(string[] args)
        {
            await TORDEVAN.Module.Start<OpcUaServer>(OpcUaConfigJson.Default(), dxopcuasvr.Properties.Resources.DefaultServiceName, args);
        }
    }
}
