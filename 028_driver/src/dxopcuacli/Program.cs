using TORDEVAN;

namespace dxopcuacli
{
    class Program
    {
        public static async Task Main(string[] args)
        {
            await Module.Start<OpcUaClient>(OpcUaConfigJson.Default(), "performs read/write data from/to OPC UA server(s) for TORDEVAN project.", args);
        }
    }
}
