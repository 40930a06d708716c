global using TORDEVAN;
using System.Collections.Generic;

namespace dxethercat
{
    #region JSON声明定义 EtherCAT

    public class EtherCATConfigJson : DriverConfigJson<EtherCATConfigTaskJson>
    {
        public static new EtherCATConfigJson @Default()
        {
            return new EtherCATConfigJson()
            {
                id = "module01",
                meta = new BaseConfigMeta()
                {
                    name = "dxethercat",
                },
                update = new List<string>() { "1000" },
                task = new List<EtherCATConfigTaskJson>()
                {
                    new EtherCATConfigTaskJson()
                    {
                        enable = true,
                        id = "device01",
                        url = "eth0",
                        root = "",
                        trigger = 1000,
                        readOnly = false,
                        data = new List<Dictionary<string, object>>()
                        {
                            new Dictionary<string, object>()
                            {
                                { "$csv", "dxethercat.csv" },
                            }
                        }
                    }
                }
            };
        }
    }

    public class EtherCATConfigTaskJson : DriverConfigTaskJson
    {
        /// <summary>
        /// 表示设备As200_CEC_Root
        /// </summary>
        public string root { get; set; }

        public EtherCATConfigTaskJson()
        {
            root = "";
        }
    }

    #endregion
    #region 设备建模 EtherCAT

    /// <summary>EtherCAT CSV数据结构定义</summary>
    public class EtherCATConfigDataCsv : DriverConfigDataCsv
    {
        public string address { get; set; }
        public byte subIndex { get; set; }
    }

    public class EtherCATConfigData : DriverConfigData<EtherCATConfigData>
    {
        public string address { get; set; }
        public byte subIndex { get; set; }

        public EtherCATConfigData()
        { }

        public EtherCATConfigData(EtherCATConfigDataCsv? src, string moduleId, string taskid)
               : base(src, moduleId, taskid)
        {
            if (src != null)
            {
                address = src.address;
                subIndex = src.subIndex;
            }
        }

        public override EtherCATConfigData Create(dynamic src, string moduleId, string taskid)
        {
            return new EtherCATConfigData(src, moduleId, taskid);
        }
    }

    /// <summary>
    /// EtherCAT device属性 带出JSON信息
    /// </summary>
    public class EtherCATConfigTask : DriverConfigTask<EtherCATConfigTask, EtherCATConfigData, EtherCATConfigDataCsv>
    {

        public string root { get; set; }
        public int rootIndex { get; set; }

        public EtherCATConfigTask() { }

        public EtherCATConfigTask(EtherCATConfigTaskJson? src, string configPath, string moduleId, ref List<StatusMessage> msg) : base(src, configPath, moduleId, ref msg)
        {
            if (src != null)
            {
                this.root = src.root;
            }
        }

        public override EtherCATConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<StatusMessage> msg)
        {
            return new EtherCATConfigTask(src, srcPath, moduleId, ref msg);
        }


    }

    /// <summary>
    /// JSON定义设备数据DAQ(控制采集卡)
    /// </summary>
    public class EtherCATConfig : DriverConfig<EtherCATConfig, EtherCATConfigTask, EtherCATConfigTaskJson>
    {
        public EtherCATConfig() { }

        public EtherCATConfig(EtherCATConfigJson? src, string srcPath, ref List<StatusMessage> msg) : base(src, srcPath, ref msg)
        {

            if (src != null && src.task == null)
            {// 注意:当没有设定时建立缺省例子
                this.task.Add(new EtherCATConfigTask(new EtherCATConfigTaskJson()
                {
                    enable = true,
                    id = "device01",
                    url = "127.0.0.1",
                    root = "",
                    readOnly = false,
                    trigger = 1000,
                    data = new List<Dictionary<string, object>>()
                    {
                        new Dictionary<string, object>
                        {
                            { "$csv", "dxEtherCAT.csv" },
                        }
                    }
                }, srcPath, this.id, ref msg));
            }
        }

        public override EtherCATConfig Create(dynamic? src, string srcPath, ref List<StatusMessage> msg)
        {
            return new EtherCATConfig(src, srcPath, ref msg);
        }
    }

    #endregion
}
