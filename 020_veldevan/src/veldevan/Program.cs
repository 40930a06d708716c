using TORDEVAN;

namespace veldevan
{
    class Program
    {
        public static async Task Main(string[] args)
        {
            await Module.Start<ModbusMaster>(ModbusConfigJson.Default(), "performs read/write data from/to Modbus device(s) for TORDEVAN project.", args);
        }
    }
}
