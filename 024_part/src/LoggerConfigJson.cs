/*
 * Defines the JSON shapes of the logger configuration: the root with a sample default, the
 * per-task settings that add role, mode, format and filter to the inherited historian task fields,
 * and the CSV row type carrying an address column. Default builds one enabled task whose single
 * data entry names a CSV file under the "$csv" key. format and filter are left out of written JSON
 * while null.
 */
using System.Collections.Generic;
using TORDEVAN;
using Newtonsoft.Json;

namespace dxhislog
{
    public class LoggerConfigJson : DriverConfigJson<LoggerConfigTaskJson>
    {
        /// <summary>
        /// Create a default (sample) logger driver configuration to appear when a new configuration (json) file is created.
        /// </summary>
        /// <returns>Return logger driver configuration instance.</returns>
        public static LoggerConfigJson Default()
        {
            LoggerConfigJson config = new LoggerConfigJson
            {
                id = "his",
                meta = new BaseConfigMeta { name = "dxhislog" },
                update = new List<string>(),
                task = new List<LoggerConfigTaskJson>
                {
                    new LoggerConfigTaskJson
                    {
                        enable = true,
                        id = "log",
                        url = string.Empty,
                        trigger = 60000,
                        watchdog = 5000,
                        data = new List<Dictionary<string, object>>
                        {
                            new Dictionary<string, object>
                            {
                                { "$csv", "dxhislog.csv" }
                            }
                        }

                    }
                }
            };
            return config;
        }
    }

    public class LoggerConfigTaskJson : HistorianConfigTaskJson
    {
        /// <summary>
        /// LoggerConfigTask turns a null role into an empty string.
        /// </summary>
        public string role { set; get; } = string.Empty;

        /// <summary>
        /// Any value other than "alarm", in any letter case, leaves the task in log mode.
        /// </summary>
        public string mode { set; get; } = "log";

        /// <summary>
        /// LoggerConfigTask writes epoch timestamps unless this equals "iso", ignoring case.
        /// </summary>
        [JsonProperty("format", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string format { set; get; } = null;

        /// <summary>
        /// Only the tokens bgn, end, min and max survive parsing; any other entry is dropped
        /// without a message.
        /// </summary>
        [JsonProperty("filter", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public List<string> filter { set; get; } = null;
    }

    public class LoggerConfigDataCsv : BaseConfigDataCsv
    {
        /// <summary>
        /// A relative address is resolved against the config file's directory, and tag names are
        /// then read from that file.
        /// </summary>
        public string address { set; get; }
    }
}
