/*
 * Holds the driver's module configuration as built from its JSON form. When JSON is given but has
 * no task list, one default task is added for COM1 at 9600 baud, 8 data bits, no parity and 1 stop
 * bit. Its data rows are read from dxcustdrv.csv.
 */
using TORDEVAN;
using System.Collections.Generic;

namespace dxserial;

public class SerialComConfig : DriverConfig<SerialComConfig, SerialComConfigTask, SerialComConfigTaskJson>
{
    public SerialComConfig() : base()
    {

    }
    public SerialComConfig(SerialComConfigJson? src, string? srcPath, ref List<StatusMessage> msg) : base(src, srcPath, ref msg)
    {
        // The default applies only when src exists; a null src adds no task.
        if (src is not null && src.task is null)
        {
            this.task.Add(new SerialComConfigTask(new()
            {
                id = "custdrv01",
                url = "COM1",
                baudRate = 9600,
                dataBit = 8,
                parity = "n",
                stopBit = 1,
                trigger = new List<string>() { "1000" },
                data = new()
                {
                    new()
                    {
                        {"$csv", "dxcustdrv.csv"}
                    }
                }
            }, srcPath, this.id, ref msg));
        }
    }
    public override SerialComConfig Create(dynamic src, string? srcPath, ref List<StatusMessage> msg)
    {
        return new SerialComConfig(src, srcPath, ref msg);
    }
}
