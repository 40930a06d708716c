/*
 * Defines the JSON shape of the Modbus slave module's configuration and its default content.
 * Default() gives one enabled task whose data list points at a CSV file through a "$csv" entry,
 * and each new task object starts with the same Modbus values.
 */
using System.Collections.Generic;
using TORDEVAN;

namespace dxmodslave
{
    public class ModbusSlaveConfigJson : BaseConfigJson<ModbusSlaveConfigTaskJson>
    {
        /// <summary>
        /// Builds a ready-made configuration with one task, which can serve as a starting file when
        /// none exists.
        /// </summary>
        public static ModbusSlaveConfigJson Default() => new ModbusSlaveConfigJson()
        {
            id = "module01",
            meta = new() { name = "dxmodslav" },
            task = new List<ModbusSlaveConfigTaskJson>() { new ModbusSlaveConfigTaskJson() { enable = true, id ="slav01", stationID = 1, url = 502, offset = 0, dataSort = "ABCD", data = new List<Dictionary<string, object>>() { new Dictionary<string, object>() { { "$csv", "dxmodslav.csv" } } } } }
        };
    }

    public class ModbusSlaveConfigTaskJson : BaseConfigTaskJson
    {
        public int stationID { get; set; }
        /// <summary>
        /// Declared dynamic, so the JSON can hold a port number such as 502 or any other value type
        /// without failing to deserialize.
        /// </summary>
        public dynamic url { get; set; }
        public int offset { get; set; }

        public string dataSort { get; set; }
        public string type { get; set; }

        /// <summary>
        /// Presets the values Default() also uses, so fields left out of the JSON keep these
        /// values.
        /// </summary>
        public ModbusSlaveConfigTaskJson()
        {
            id = "slav01";
            stationID = 1;
            url = 502;
            offset = 0;
            dataSort = "ABCD";
        }
    }
}
