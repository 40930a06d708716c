/*
 * Turns one task's JSON into its typed form. The base constructor fills the shared fields,
 * including dataVal, which this constructor reads afterwards to apply the trigger fallback; it
 * also copies the URL. type and roleList are not set here.
 */
using TORDEVAN;
using System.Collections.Generic;

namespace dxsecsgem
{
    /// <summary>
    /// 任务定义
    /// </summary>
    public class TORDEVANSecsConfigTask : DriverConfigTask<TORDEVANSecsConfigTask, TORDEVANSecsConfigData, TORDEVANSecsConfigDataCsv>
    {
        /// <summary>
        /// 类型
        /// </summary>
        public string type { get; set; } = null;

        /// <summary>
        /// 角色列表
        /// </summary>
        public HashSet<string> roleList { get; set; } = null;

        /// <summary>
        /// 构造函数
        /// </summary>
        public TORDEVANSecsConfigTask()
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public TORDEVANSecsConfigTask(TORDEVANSecsConfigTaskJson src, string srcPath, string moduleId, ref List<StatusMessage> msg) : base(src, srcPath, moduleId, ref msg)
        {
            if (src != null)
            {
                // Every task starts with an empty tag list.
                tagList = new List<TagDef>();

                url = src.url;

                // Rows without their own trigger inherit the task's trigger list. This happens
                // only when the task is enabled and has a trigger list, and rows with a trigger
                // from the CSV keep it. Example: in the default task, a row with an empty trigger
                // column gets "1000".
                dataVal.ForEach(x =>
                {
                    if (enable  && !x.triggerObj.configured && src.trigger != null) {
                        x.triggerObj.Register(src.trigger);
                    }
                });
            }
        }

        /// <summary>
        /// Passes the dynamic source on to the constructor above.
        /// </summary>
        public override TORDEVANSecsConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<StatusMessage> msg)
        {
            return new TORDEVANSecsConfigTask(src, srcPath, moduleId, ref msg);
        }
    }

}
