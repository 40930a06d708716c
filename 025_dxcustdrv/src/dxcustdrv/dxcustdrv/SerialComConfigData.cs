/*
 * Extends both the CSV row type and the data record with four text fields: Bgn, packet, End and
 * EOL. SerialCom.Read uses these as the line prefix and suffix, the regex pattern and the line
 * terminator. The data record copies them from a CSV row when one is given, and leaves them null
 * otherwise.
 */
using TORDEVAN;

namespace dxserial;

public class SerialComConfigDataCsv : DriverConfigDataCsv
{
    public string? Bgn { get; set; }
    public string? packet { get; set; }
    public string? End { get; set; }
    public string? EOL { get; set; }
}

public class SerialComConfigData : DriverConfigData<SerialComConfigData>
{
    public string? Bgn { get; set; }
    public string? packet { get; set; }
    public string? End { get; set; }
    public string? EOL { get; set; }
    public SerialComConfigData()
    {
    }
    public SerialComConfigData(SerialComConfigDataCsv? src, string? moduleId, string? taskid) : base(src, moduleId, taskid)
    {
        if (src is not null)
        {
            Bgn = src.Bgn;
            packet = src.packet;
            End = src.End;
            EOL = src.EOL;
        }
    }
    public override SerialComConfigData Create(dynamic src, string? moduleId, string? taskId)
    {
        return new SerialComConfigData(src, moduleId, taskId);
    }
}
