using System.Collections.Generic;
using TORDEVAN;

namespace dxdnp3
{
    public class DNP3Config : DriverConfig<DNP3Config, DNP3ConfigTask, DNP3ConfigTaskJson>
    {
        public DNP3Config()
        {
        }

        public DNP3Config(DNP3ConfigJson? src, string srcPath, ref List<StatusMessage> msg) : base(src, srcPath, ref msg)
        {
            if (src != null && src.task == null)
            {
                task.Add(new DNP3ConfigTask(new DNP3ConfigTaskJson()
                    {
                        enable = true,
                        id = "device01",
                        url = "127.0.0.1",
                        readOnly = false,
                        trigger = 1000,
                        data = new List<Dictionary<string, object>>()
                            { new Dictionary<string, object>() { ["$csv"] = "dxdnp3.csv" } }
                    },
                    srcPath, id, ref msg));
            }
        }

        /// <summary>
        /// Factory override that forwards to the parsing constructor.
        /// </summary>
        public override DNP3Config Create(dynamic src, string srcPath, ref List<StatusMessage> msg) =>
            new DNP3Config(src, srcPath, ref msg);
    }
}
