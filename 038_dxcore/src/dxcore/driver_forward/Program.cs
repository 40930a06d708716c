/*
 * Starts the forward driver through Module.Start with its default JSON config, a description and
 * the command-line arguments.
 */
using TORDEVAN;
using System.Threading.Tasks;

namespace dxforward
{
    class Program
    {
        public static async Task Main(string[] args)
        {
            await Module.Start<TORDEVANForward>(TORDEVANForwardConfigJson.Default(), "redirect the data from any other DX modules.", args);
        }
    }
}
