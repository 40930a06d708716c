using TORDEVAN;
using System.Collections.Generic;

namespace dxmemobus
{
    /// <summary>
    /// Model of the JSON file that stores the plc configuration
    /// </summary>
    public class MemobusConfig : DriverConfig<MemobusConfig, MemobusConfigTask, MemobusConfigTaskJson>
    {
        /// <summary>
        /// Lets the type be built without a source document.
        /// </summary>
        public MemobusConfig()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MemobusConfig"/> class
        /// </summary>
        /// <param name="src">The source instance of <see cref="MemobusConfigJson"/></param>
        /// <param name="srcPath">The path to directory where this configuration file is loaded</param>
        /// <param name="msg">The status messages that the caller should process</param>
        public MemobusConfig(MemobusConfigJson src, string srcPath, ref List<StatusMessage> msg)
            : base(src, srcPath, ref msg)
        {
            if (src != null)
            {
                // Only a missing task list gets this default task: an empty list stays empty, and
                // a null src adds nothing. This config's own id is passed as the module id.
                if (src.task == null)
                {
                    this.task.Add(new MemobusConfigTask(new MemobusConfigTaskJson()
                    {
                        enable = true,
                        id = "memobus1",
                        url = "127.0.0.1:9999",
                        trigger = new object[] { 1000 },
                        timeout = 3000,
                        readOnly = false,
                        dataFormat = "ABCD",
                        charset = "UTF8",
                        data = new()
                        {
                            {
                                new()
                                {
                                    { "$csv", "dxmemobus.csv" }
                                }
                            }
                        }
                    }, srcPath, id, ref msg));
                }
            }
        }

        public override MemobusConfig Create(dynamic src, string srcPath, ref List<StatusMessage> msg)
        {
            // src is dynamic, so the constructor is chosen at run time; a value that is not a
            // MemobusConfigJson fails there, not at compile time.
            return new MemobusConfig(src, srcPath, ref msg);
        }
    }
}
