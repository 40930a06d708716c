using TORDEVAN;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.IO;

namespace dxhislog
{
    /// <summary>
    /// Root configuration object of driver module. There is only one root exists in one app. It consists of multiple task objects.
    /// </summary>
    public class LoggerConfig : DriverConfig<LoggerConfig, LoggerConfigTask, LoggerConfigTaskJson>
    {
        public LoggerConfig() : base() { }

        public LoggerConfig(LoggerConfigJson src, string srcPath, ref List<StatusMessage> msg) : base(src, srcPath, ref msg)
        {
            // A default task is added only when the task list is absent (null), not when it is
            // empty. It writes under a "data" folder beside the config file, uses trigger "0"
            // (buffer mode) and reads its tags from dxhislog.csv. base.id is already set because
            // the base constructor runs first.
            if (src != null && src.task == null)
            {
                this.task.Add(
                    new LoggerConfigTask(new LoggerConfigTaskJson
                    {
                        enable = true,
                        id = "default",
                        url = Path.Combine(Path.GetDirectoryName(srcPath), "data"),
                        trigger = new List<string> { "0" },
                        data = new List<Dictionary<string, object>>
                        {
                            new Dictionary<string, object>
                            {
                                { "$csv", "dxhislog.csv" }
                            }
                        }
                    }, srcPath, base.id, ref msg));
            }
        }

        /// <summary>
        /// Create a new instance of LoggerConfig.
        /// </summary>
        /// <param name="src">Source object. Use an instance of LoggerConfigJson loaded from a config file.</param>
        /// <param name="srcPath">The source path where the configuration file is located (used for CSV file in {}).</param>
        /// <param name="msg">Status messages list.</param>
        /// <returns>A new instance of LoggerConfig.</returns>
        public override LoggerConfig Create(dynamic src, string srcPath, ref List<StatusMessage> msg) => new LoggerConfig(src, srcPath, ref msg);

    }
}
