/*
 * Builds the module config from its JSON form, letting the base class read the shared fields, and
 * adds a fallback task when the JSON has no task list.
 */
using System.Collections.Generic;

namespace dxopcuasvr
{
    public class OpcUaConfig : TORDEVAN.BaseConfig<OpcUaConfig, OpcUaConfigTask, OpcUaConfigTaskJson>
    {
        public OpcUaConfig()
        {
        }

        public OpcUaConfig(OpcUaConfigJson src, string srcPath, ref List<TORDEVAN.StatusMessage> msg) : base(src, srcPath, ref msg)
        {
            // Only a missing list triggers this, not an empty one. The fallback's port 0 makes the
            // task derive its port from the config path.
            if (src != null && src.task == null)
            {
                // コンフィグに task 未設定なら port=0 でタスクを追加
                // (OpcUaConfigTask 側で親ディレクトリのパスのみから衝突を避けたポートを自動算出する)
                task.Add(new OpcUaConfigTask(new OpcUaConfigTaskJson() { enable = true, id = Strings.m(), port = 0, username = Strings.n(), password = Strings.n(), watchdog = 5000, data = new List<Dictionary<string, object>>(){new Dictionary<string, object>(){ { Strings.O(), Strings.o()} } }}, srcPath, this.id, ref msg));
            }
        }

        public override OpcUaConfig Create(object src, string srcPath, ref List<TORDEVAN.StatusMessage> msg)
        {
            // The overload is chosen at run time from the source's actual type; a source that
            // matches no constructor fails when called.
            return new OpcUaConfig((dynamic)src, srcPath, ref msg);
        }
    }
}
