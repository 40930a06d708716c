using TORDEVAN;

namespace dxmodslave
{
  class Program
  {
    public static async Task Main(string[] args)
    {
      await Module.Start<ModbusSlave>(ModbusSlaveConfigJson.Default(), "serves tag values as Modbus registers to Modbus masters for TORDEVAN project.", args);
    }
  }
}
