/*
 * Plain string holders for one CSV row, read as text and converted to typed values by the
 * config-data constructors. The driver row adds address, type, length and scale to the base
 * columns.
 */
using System.Collections.Concurrent;

namespace TORDEVAN {
    public class BaseConfigDataCsv {
        public string disable { get; set; }
        public string name { get; set; }
        public string description { get; set; }
        public string @default { get; set; }
    }

    public class DriverConfigDataCsv : BaseConfigDataCsv {
        public string address { get; set; }
        public string type { get; set; }
        public string length { get; set; }
        public string scale { get; set; }
    }

    public class JALBEDEXDriverPayload {
        public string enable { get; set; }
        public string input_expression { get; set; }
        public string attribute { get; set; }
    }
}
