using System.Collections.Generic;
namespace TORDEVAN
{
    /// <summary>
    /// Config for generic driver
    /// </summary>
    public abstract class DriverConfig<DXConfig, DXTask, DXJsonTask>: BaseConfig<DXConfig, DXTask, DXJsonTask>, IDriverConfig<DXConfig, DXTask>
        where DXConfig : IConfig<DXConfig, DXTask>
        where DXTask : IConfigTask<DXTask>, new()
        where DXJsonTask : BaseConfigTaskJson
    {
        private Trigger updateTrigger;
        /// <summary>
        /// update interval
        /// </summary>
        public Trigger update { get => updateTrigger; set => updateTrigger = value; }
        private int watchdogTimeout;
        /// <summary>
        /// watchdog timeout
        /// </summary>
        public int watchdog { get => watchdogTimeout; set => watchdogTimeout = value; }
        
        /// <summary>
        /// default constructor
        /// </summary>
        public DriverConfig()
        {
        }

        /// <summary>
        /// constructor which takes json config object and creates a slightly different config object.
        /// This conversion is used by after the config has been read from a file and is being converted into it's internal object
        /// </summary>
        /// <param name="src">config to convert</param>
        /// <param name="srcPath">path to the source</param>
        /// <param name="msg">a list of messages to allow the manager to keep track of warning, errors and exceptions</param>
        public DriverConfig(DriverConfigJson<DXJsonTask> src, string srcPath, ref List<StatusMessage> msg) : base(src, srcPath, ref msg)
        {
            // Created before the null check, so update is never null after this constructor, even
            // when src is null.
            update = new Trigger();
            // With a null src, watchdog keeps its default of 0.
            if (src != null)
            {
                // Register only runs when src.update passes CheckValid; otherwise the trigger
                // stays unregistered and the config still loads.
                if (ParseAPI.CheckValid(src.update))
                    update.Register(src.update, 500);
                // Copied as given, with no range check.
                watchdog = src.watchdog;
            }
        }
        }
}
