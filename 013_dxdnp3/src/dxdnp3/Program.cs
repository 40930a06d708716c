using System.Threading.Tasks;
using TORDEVAN;

namespace dxdnp3
{
    class Program
    {
        public static async Task Main(string[] args) =>
            await Module.Start<DNP3>(DNP3ConfigJson.Default(), "performs read/write data from/to DNP3 outstation(s).", args);
    }
}
