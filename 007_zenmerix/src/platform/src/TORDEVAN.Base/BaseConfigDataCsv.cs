/*
 * One raw CSV row, with every column kept as an unparsed string.
 */
using CsvHelper.Configuration.Attributes;

namespace TORDEVAN;

public class BaseConfigDataCsv
{
    public string disable { get; set; }

    public string name { get; set; }

    public string description { get; set; }

    public string @default { get; set; }
}
