/*
 * CSV row for driver tags, with every column kept as an unparsed string.
 */
namespace TORDEVAN;

public class DriverConfigDataCsv : BaseConfigDataCsv
{
    public string address { get; set; }

    public string type { get; set; }

    public string length { get; set; }

    public string scale { get; set; }
}
