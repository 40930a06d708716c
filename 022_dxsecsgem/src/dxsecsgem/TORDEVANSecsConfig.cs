/*
 * Builds the typed driver configuration from its JSON form, and the base constructor handles the
 * shared fields. When a JSON source is given but lists no tasks, one enabled default task "secs01"
 * is added. It has an empty URL, trigger "1000" and data rows from dxsecsgem.csv, matching
 * TORDEVANSecsConfigJson.Default. A null source adds no task. Create passes a dynamic source on to
 * that constructor.
 */
using TORDEVAN;
using System.Collections.Generic;
using System.Linq;

namespace dxsecsgem
{
    public class TORDEVANSecsConfig : TORDEVAN.DriverConfig<TORDEVANSecsConfig, TORDEVANSecsConfigTask, TORDEVANSecsConfigTaskJson>
    {

        /// <summary>
        /// 构造函数
        /// </summary>
        public TORDEVANSecsConfig()
        {
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public TORDEVANSecsConfig(TORDEVANSecsConfigJson src, string srcPath, ref List<StatusMessage> msg) : base(src, srcPath, ref msg)
        {
            if (src != null)
            {
                if (src.task == null || !src.task.Any())
                {
                    // The default task goes through the same task constructor as configured tasks,
                    // so its rows also inherit the task-level trigger.
                    this.task.Add(new TORDEVANSecsConfigTask(new TORDEVANSecsConfigTaskJson()
                    {
                        enable = true,
                        id = "secs01",
                        url = @"",
                        trigger = new List<dynamic>()
                        {
                            "1000",
                        },
                        data = new List<Dictionary<string, dynamic>>()
                        {
                            new Dictionary<string, dynamic>()
                            {
                                {"$csv", "dxsecsgem.csv"},
                            }
                        }
                    }, srcPath, this.id, ref msg
                    ));
                }
            }
        }

        public override TORDEVANSecsConfig Create(dynamic src, string srcPath, ref List<StatusMessage> msg)
        {
            return new TORDEVANSecsConfig(src, srcPath, ref msg);
        }
    }
}
