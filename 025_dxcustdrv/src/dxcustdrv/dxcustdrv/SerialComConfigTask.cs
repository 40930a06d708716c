/*
 * Holds the runtime serial settings of one task, copied from its JSON form alongside what the base
 * constructor takes. Baud rate and data bits stay nullable so InitializePort can substitute 9600
 * and 8 when they are absent. A null source leaves all four fields at their type defaults.
 */
using TORDEVAN;
using System.Collections.Generic;

namespace dxserial;

public class SerialComConfigTask : DriverConfigTask<SerialComConfigTask, SerialComConfigData, SerialComConfigDataCsv>
{
    public int? baudRate { get; set; }
    public int? dataBit { get; set; }
    public string? parity { get; set; }
    public double stopBit { get; set; }

    public SerialComConfigTask() : base()
    {
    }
    public SerialComConfigTask(SerialComConfigTaskJson? src, string? configPath, string? moduleId, ref List<StatusMessage> msg) : base(src, configPath, moduleId, ref msg)
    {
        if (src is not null)
        {
            this.baudRate = src.baudRate;
            this.dataBit = src.dataBit;
            this.parity = src.parity;
            this.stopBit = src.stopBit;
        }
    }
    public override SerialComConfigTask Create(dynamic src, string? srcPath, string? moduleId, ref List<StatusMessage> msg)
    {
        return new SerialComConfigTask(src, srcPath, moduleId, ref msg);
    }
}
