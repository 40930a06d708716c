using TORDEVAN;

namespace dxhislog
{
    public class LoggerConfigData : BaseConfigData<LoggerConfigData>
    {
        /// <summary>
        /// Optional layout file path. The task adds every tag named in that file to its data list,
        /// resolving a relative path against the config file's directory.
        /// </summary>
        public string address { set; get; } = null;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public LoggerConfigData() { }

        /// <summary>
        /// Create an instance of LoggerConfigData from an instance of LoggerConfigDataCsv.
        /// </summary>
        /// <param name="src">LoggerConfigDataCsv instance.</param>
        public LoggerConfigData(LoggerConfigDataCsv src, string moduleId, string taskId) : base(src)
        {
            // The stored name combines module id, task id and the CSV name, not the CSV name
            // alone.
            this.name = Common.ComposeTagName(moduleId, taskId, src.name);
            this.address = src.address;
        }

        /// <summary>
        /// Create a new instance of LoggerConfigData.
        /// </summary>
        /// <param name="src">Source object. Use an instance of LoggerConfigDataCsv loaded from the CSV file.</param>
        /// <returns>A new instance of LoggerConfigData.</returns>
        public override LoggerConfigData Create(dynamic src, string moduleId, string taskId) => new LoggerConfigData(src, moduleId, taskId);
    }
}
