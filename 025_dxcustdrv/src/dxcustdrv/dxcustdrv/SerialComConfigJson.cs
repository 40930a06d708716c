/*
 * Default builds a complete module configuration named dxcustdrv, with update list "1000" and one
 * task. The task reads data rows from dxcustdrv.csv, uses trigger "1000", and is set to COM1 at
 * 9600 baud, 8 data bits, parity "n" and stop bit 1. The task JSON constructor sets these same
 * serial values, so a new instance starts with them.
 */
using TORDEVAN;

namespace dxserial;

public class SerialComConfigJson : DriverConfigJson<SerialComConfigTaskJson>
{
    public static SerialComConfigJson Default()
    {
        return new SerialComConfigJson()
        {
            id = "module01",
            update = new List<string>() { "1000" },
            meta = new BaseConfigMeta { name = "dxcustdrv" },
            task = new()
            {
                new ()
                {
                    id = "custdrv01",
                    url = "COM1",
                    baudRate = 9600,
                    dataBit = 8,
                    parity = "n",
                    stopBit = 1,
                    trigger = new List<string> { "1000" },
                    data = new(){ new() {
                        { "$csv" , "dxcustdrv.csv" }
                    } }
                }
            }
        };
    }
}

public class SerialComConfigTaskJson : DriverConfigTaskJson
{
    public int? baudRate { get; set; }
    public int? dataBit { get; set; }
    public string? parity { get; set; }
    /// <summary>
    /// Unlike baudRate and dataBit, stopBit is not nullable, so it always carries a number.
    /// InitializePort maps unrecognised values to one stop bit.
    /// </summary>
    public double stopBit { get; set; }

    public SerialComConfigTaskJson()
    {
        id = "custdrv01";
        url = "COM1";
        baudRate = 9600;
        dataBit = 8;
        parity = "n";
        stopBit = 1;
    }
}
