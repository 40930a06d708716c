/*
 * Turns the loaded JSON configuration and CSV point definitions into runtime objects for the
 * Modbus slave. Each CSV row becomes a ModbusSlaveConfigData, and each JSON task becomes a
 * ModbusSlaveConfigTask that copies the Modbus settings. ModbusSlaveConfig builds the tasks and
 * supplies a default task when the JSON has no task list. The Create overrides let the generic
 * base types produce these concrete types.
 */
using System;
using System.Collections.Generic;
using TORDEVAN;

namespace dxmodslave
{
    // CSV 정의 파일 로딩용 전용 클래스
    public class ModbusSlaveConfigDataCsv : DriverConfigDataCsv
    {
        public int stationID { get; set; }
        public string addressEx { get; set; }
        public ModbusSlaveConfigDataCsv() : base() { }
    }


    public class ModbusSlaveConfigData : DriverConfigData<ModbusSlaveConfigData>
    {
        public int address { get; set; }
        public int stationID { get; set; }
        public int addressEx { get; set; }
        public ModbusSlaveConfigData() { }

        public ModbusSlaveConfigData(ModbusSlaveConfigDataCsv src, string moduleId, string taskid) : base(src, moduleId, taskid) 
        {
            if(src != null)
            {
                stationID = src.stationID;
                // Unparsable text falls back rather than failing the row: an address of "40001"
                // gives 40001, while "" gives 1. An addressEx of "x" gives 0.
                address = int.TryParse(src.address, out int _val) ? _val : 1;
                addressEx = int.TryParse(src.addressEx, out int _val2) ? _val2 : 0;
            }
        }

        /// <summary>
        /// Because src is dynamic, the constructor is bound at runtime. src must convert to
        /// ModbusSlaveConfigDataCsv or be null, or the binder throws.
        /// </summary>
        public override ModbusSlaveConfigData Create(dynamic src, string moduleId, string taskid) 
            => new ModbusSlaveConfigData(src, moduleId, taskid);
    }

    public class ModbusSlaveConfigTask : BaseConfigTask<ModbusSlaveConfigTask, ModbusSlaveConfigData, ModbusSlaveConfigDataCsv>
    {
        public int stationID { get; set; }
        public dynamic url { get; set; }
        public int offset { get; set; }
        public string dataSort { get; set; }
        public bool simulation { get; set; }
        public ModbusSlaveConfigTask() : base() { }
        public ModbusSlaveConfigTask(ModbusSlaveConfigTaskJson src, string configPath, string moduleId, ref List<StatusMessage> msg)
            : base(src, configPath, moduleId, ref msg, false) 
        {
            if(src != null)
            {
                stationID = src.stationID;
                url = src.url;
                offset = src.offset;
                dataSort = src.dataSort;
                // Simulation is on only for "simulate" in any letter case. For example, "Simulate"
                // turns it on, while a null or blank type turns it off.
                simulation = !string.IsNullOrWhiteSpace(src.type) && src.type.ToLower().Equals("simulate");
            }
        }

        public override ModbusSlaveConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<StatusMessage> msg) 
            => new ModbusSlaveConfigTask(src, srcPath, moduleId, ref msg);
    }

    public class ModbusSlaveConfig : BaseConfig<ModbusSlaveConfig, ModbusSlaveConfigTask, ModbusSlaveConfigTaskJson>
    {
        public ModbusSlaveConfig() : base() { }
        public ModbusSlaveConfig(ModbusSlaveConfigJson src, string srcPath, ref List<StatusMessage> msg) 
            : base(src, srcPath, ref msg) 
        {
            // Runs only when the JSON omits the task list entirely. In that case one task matching
            // the defaults in ModbusSlaveConfigJson.Default() is added, so the module still has a
            // task, and its data comes from the default CSV file.
            if(src != null && src.task == null)
            {
                task.Add(new ModbusSlaveConfigTask(new ModbusSlaveConfigTaskJson()
                {
                    enable = true, id = "slav01", stationID = 1, url = 502, offset = 0, dataSort = "ABCD", 
                    data = new List<Dictionary<string, object>>() { new Dictionary<string, object>() { { "$csv", "dxmodslav.csv" } } }
                }, srcPath, id, ref msg));
            }
        }

        public override ModbusSlaveConfig Create(dynamic src, string srcPath, ref List<StatusMessage> msg)
            => new ModbusSlaveConfig(src, srcPath, ref msg);
    }
}
