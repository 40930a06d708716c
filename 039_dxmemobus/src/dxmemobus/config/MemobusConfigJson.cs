/*
 * Defines the JSON-facing models for the driver. A root config has a Default factory that builds a
 * ready-made sample with one task. The task settings add a timeout, two CPU bytes, a byte-order
 * name, a charset name and an optional string-reverse flag. Data points are built from CSV rows
 * through a runtime-dispatched Create factory.
 */
using TORDEVAN;

namespace dxmemobus
{
    /// <summary>
    /// Model of the JSON file that stores the plc configuration
    /// </summary>
    public class MemobusConfigJson : DriverConfigJson<MemobusConfigTaskJson>
    {
        /// <summary>
        /// Method to get an instance with default values
        /// </summary>
        /// <returns></returns>
        public static MemobusConfigJson Default()
        {
            return new MemobusConfigJson()
            {
                id = "memobus",
                update = new() { "1000" },
                meta = new()
                {
                    name = "dxmemobus",
                },
                task = new()
                {
                    new()
                    {
                        id = "plc1",
                        url = "127.0.0.1:9999",
                        trigger = 1000,
                        timeout = 3000,
                        dataFormat = "ABCD",
                        charset = "UTF8",
                        data = new()
                        {
                            { new(){
                                { "$csv", "dxmemobus.csv" }
                                }
                            }
                        }
                    }
                }
            };
        }
    }

    public class MemobusConfigTaskJson : DriverConfigTaskJson
    {
        public int timeout { get; set; }
        public byte cpufrom { get; set; }
        public byte cputo { get; set; }
        public string dataFormat { get; set; }
        public string charset { get; set; }
        public bool? stringReverse { get; set; }
        /// <summary>
        /// An instance whose timeout is never assigned keeps 3000 rather than 0.
        /// </summary>
        public MemobusConfigTaskJson() { timeout = 3000; }
    }

    public class MemobusConfigData : DriverConfigData<MemobusConfigData>
    {
        public MemobusConfigData()
        {
        }

        public MemobusConfigData(DriverConfigDataCsv src, string moduleId, string taskid)
            : base(src, moduleId, taskid)
        {
            // Runs after the base constructor and stores the address uppercased, so "mw100" in a
            // CSV row becomes "MW100".
            this.address = src.address.ToUpper();
        }

        public override MemobusConfigData Create(dynamic src, string moduleId, string taskid)
        {
            // Because src is dynamic, the constructor overload is chosen from its runtime type; an
            // argument that isn't a DriverConfigDataCsv fails at run time rather than compile
            // time.
            return new MemobusConfigData(src, moduleId, taskid);
        }
    }
}
