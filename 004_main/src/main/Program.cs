using TORDEVAN;

namespace quaneno
{
    class Program
    {
        public static async Task Main(string[] args) =>
            await Module.Start<BacnetIP>(BacnetConfigJson.Default(), "performs read/write data from/to BACnet/IP devices for TORDEVAN project.", args);
    }
}
