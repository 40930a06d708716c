/*
 * Defines the ADS driver's configuration in two layers: JSON shapes that are deserialized
 * (AdsConfigJson with its AdsConfigTaskJson entries) and runtime objects (AdsConfig,
 * AdsConfigTask, AdsConfigData) built from them by base-class constructors and the Create factory
 * overrides. The JSON task adds slot and timeout fields, which the runtime task copies from its
 * source. AdsConfig adds one fallback task when the source carries no task list, and Default()
 * returns a complete sample configuration.
 */
using System;
using System.Collections.Generic;
using TORDEVAN;

namespace obbeto
{
    /// <summary>
    /// JSON 配置檔結構 - 用於反序列化 TALLANEX.DRIVER.loader.json 中 driver="obbeto" 的部分
    /// 繼承 DriverConfigJson 以重用通用配置加載邏輯（$json、$csv、validation 等）
    /// </summary>
    public class AdsConfigJson : DriverConfigJson<AdsConfigTaskJson>
    {
        public static AdsConfigJson Default()
        {
            return new AdsConfigJson
            {
                id = "ads",
                update = new List<string> { "1000" },
                meta = new BaseConfigMeta
                {
                    name = "obbeto",
                },
                task = new List<AdsConfigTaskJson>
                {
                    new AdsConfigTaskJson
                    {
                        id = "plc1",
                        url = "127.0.0.1:851",
                        slot = "1",
                        trigger = 1000,
                        timeout = 3000,
                        data = new List<Dictionary<string, object>>
                        {
                            new Dictionary<string, object>
                            {
                                { "$csv", "obbeto.csv" }
                            }
                        },
                    }
                }
            };
        }
    }

    /// <summary>
    /// JSON 配置檔任務結構 - 用於反序列化 TALLANEX.DRIVER.loader.json 中 task 區段的每個任務
    /// 繼承 DriverConfigTaskJson 以支持通用字段（enable、url、trigger、data、csv、msg 等）
    /// 並擴展 ADS 專用的字段（slot、timeout）
    /// </summary>
    public class AdsConfigTaskJson : DriverConfigTaskJson
    {
        /// <summary>
        /// slot is kept as a string, and timeout is an object, so it holds whatever value type the
        /// source supplies.
        /// </summary>
        public string slot { get; set; }
        public object timeout { get; set; }

        /// <summary>
        /// These defaults stay in place when a deserialized source omits slot or timeout, as long
        /// as the deserializer builds the object through this constructor.
        /// </summary>
        public AdsConfigTaskJson()
        {
            slot = "1";
            timeout = 3000;
        }
    }

    /// <summary>
    /// 配置數據結構 - 用於訪問插件註冊或配置文件中的數據項
    /// 簡單實現 DriverConfigData，保持 $json 語法一致性
    /// </summary>
    public class AdsConfigData : DriverConfigData<AdsConfigData>
    {
        public AdsConfigData() : base() { }

        public AdsConfigData(DriverConfigDataCsv src, string moduleId, string taskid)
            : base(src, moduleId, taskid) { }

        /// <summary>
        /// The generic base calls this factory to get the concrete type. Because src is dynamic,
        /// the constructor is chosen at run time, and a src that cannot convert to
        /// DriverConfigDataCsv throws at binding.
        /// </summary>
        public override AdsConfigData Create(dynamic src, string moduleId, string taskid)
        {
            return new AdsConfigData(src, moduleId, taskid);
        }
    }

    /// <summary>
    /// 運行期任務 - 實現任務執行邏輯
    /// 繼承 DriverConfigTask 業務邏輯框架，並添加 ADS 協議特定的連接參數
    /// </summary>
    public class AdsConfigTask : DriverConfigTask<AdsConfigTask, AdsConfigData, DriverConfigDataCsv>
    {
        public string slot { get; set; }
        public object timeout { get; set; }

        // 斷路器狀態
        public int consecutiveFailures { get; set; } = 0;
        public bool circuitOpen { get; set; } = false;
        public DateTime circuitOpenedAt { get; set; } = DateTime.MinValue;

        public AdsConfigTask() : base() { }

        public AdsConfigTask(AdsConfigTaskJson src, string configPath, string moduleId, ref List<StatusMessage>? msg)
            : base(src, configPath, moduleId, ref msg)
        {
            // With a null src, slot and timeout stay null, because this constructor sets no
            // defaults of its own.
            if (src != null)
            {
                slot = src.slot;
                timeout = src.timeout;
            }
        }

        /// <summary>
        /// The dynamic src is bound at run time to the AdsConfigTaskJson constructor.
        /// </summary>
        public override AdsConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<StatusMessage>? msg)
        {
            return new AdsConfigTask(src, srcPath, moduleId, ref msg);
        }
    }

    /// <summary>
    /// 運行配置 - 複用框架級結構，添加 ADS 特定的配置
    /// 繼承 DriverConfig 以重用 CreateTask、task ↔ tasks 轉換等通用邏輯
    /// </summary>
    public class AdsConfig : DriverConfig<AdsConfig, AdsConfigTask, AdsConfigTaskJson>
    {
        public AdsConfig() : base() { }

        public AdsConfig(AdsConfigJson src, string srcPath, ref List<StatusMessage>? msg)
            : base(src, srcPath, ref msg)
        {
            // The fallback task "ads1" is added only when a source exists and its task list is
            // null. A null source or an empty list adds nothing. The base class's id is passed as
            // the module id.
            if (src != null && src.task == null)
            {
                task.Add(new AdsConfigTask(new AdsConfigTaskJson()
                {
                    enable = true,
                    id = "ads1",
                    url = "127.0.0.1:851",
                    slot = "1",
                    trigger = new object[] { 1000 },
                    timeout = 3000,
                    readOnly = false,
                    data = new List<Dictionary<string, object>>
                    {
                        new Dictionary<string, object>
                        {
                            { "$csv", "obbeto.csv" }
                        }
                    }
                }, srcPath, id, ref msg));
            }
        }

        /// <summary>
        /// The dynamic src is bound at run time to the AdsConfigJson constructor.
        /// </summary>
        public override AdsConfig Create(dynamic src, string srcPath, ref List<StatusMessage>? msg)
        {
            return new AdsConfig(src, srcPath, ref msg);
        }
    }
}
