/*
 * Holds one data row's SECS address, data file name and trigger, copied from a parsed CSV row.
 */
using TORDEVAN;

namespace dxsecsgem
{
    /// <summary>
    /// 子系统数据定义
    /// </summary>
    public class TORDEVANSecsConfigData : BaseConfigData<TORDEVANSecsConfigData>
    {
        /// <summary>
        /// addr
        /// </summary>
        public string address { get; set; } = null;

        /// <summary>
        /// data
        /// </summary>
        public string data { get; set; } = null;

        /// <summary>
        /// trigger
        /// </summary>
        public Trigger triggerObj { get; set; } = null;

        /// <summary>
        /// 构造函数
        /// </summary>
        public TORDEVANSecsConfigData()
        { 
        }

        public TORDEVANSecsConfigData(TORDEVANSecsConfigDataCsv src) : base(src)
        {
            if (src != null)
            {
                address = src.address;
                data = src.data;
                // triggerObj is created even when the row's trigger text is empty. It then stays
                // unconfigured, so the task constructor can register the task-level trigger on it.
                triggerObj = new Trigger();
                if (!string.IsNullOrEmpty(src.trigger)) {
                    triggerObj.Register(src.trigger);
                }
            }
        }


        /// <summary>
        /// moduleId and taskId are ignored; the dynamic source goes to the CSV-row constructor.
        /// </summary>
        public override TORDEVANSecsConfigData Create(dynamic src, string moduleId, string taskId)
        {
            return new TORDEVANSecsConfigData(src);
        }
    }
}
