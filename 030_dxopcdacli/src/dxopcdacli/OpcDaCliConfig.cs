/*
 * Defines the configuration for an OPC DA client driver module: a JSON shape with a built-in
 * default, plus data, task and module classes that plug into generic base classes. Each class
 * overrides Create so the base can build the concrete type from dynamic input. The module
 * constructor hands the parsed JSON to the base, then adds one default task when the JSON has no
 * task list.
 */
using System.Collections.Generic;
using TORDEVAN;

namespace dxopcdacli;

public class OpcDaCliConfigJson : DriverConfigJson<DriverConfigTaskJson>
{    
    /// <summary>
    /// Builds a starter config with one module and one enabled task whose single data row names a
    /// CSV file through the "$csv" key.
    /// </summary>
    public static OpcDaCliConfigJson Default()
    {
        OpcDaCliConfigJson json = new()
        {
            id = "module01",
            update = new List<string>(){"1000"},
            meta = new BaseConfigMeta(){name="dxopcdacli"},
            task = new()
            {
                new DriverConfigTaskJson
                {
                    enable = true,
                    id = "opcdacli01",
                    url = "",
                    trigger = new List<string>(){"1000"},
                    readOnly = false,
                    data = new ()
                    {
                        new()
                        {
                            {"$csv","dxopcdacli.csv"}
                        }
                    },
                }
            }
        };

        return json;
    }
}

public class OpcDaCliConfigData : DriverConfigData<OpcDaCliConfigData>
{
    public OpcDaCliConfigData() : base() { }

    public OpcDaCliConfigData(DriverConfigDataCsv src, string moduleId = null, string taskid = null) : base(src, moduleId, taskid) { }

    /// <summary>
    /// Because src is dynamic, the matching constructor is chosen at run time, and input that fits
    /// no overload throws at run time.
    /// </summary>
    public override OpcDaCliConfigData Create(dynamic src, string moduleId, string taskId) =>
            new(src, moduleId, taskId);

}

public class OpcDaCliConfigTask : DriverConfigTask<OpcDaCliConfigTask, OpcDaCliConfigData, DriverConfigDataCsv>
{
    public OpcDaCliConfigTask() : base() { }

    public OpcDaCliConfigTask(DriverConfigTaskJson src, string configPath, string moduleId, ref List<TORDEVAN.StatusMessage> msg) : base(src, configPath, moduleId, ref msg) { }
    public override OpcDaCliConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<TORDEVAN.StatusMessage> msg) =>
            new(src, srcPath, moduleId, ref msg);

}

public class OpcDaCliConfig : DriverConfig<OpcDaCliConfig, OpcDaCliConfigTask, DriverConfigTaskJson>
{
    public OpcDaCliConfig() : base() { }

    public OpcDaCliConfig(OpcDaCliConfigJson src, string srcPath, ref List<TORDEVAN.StatusMessage> msg) : base(src, srcPath, ref msg)
    {
        // A null source skips the default task entirely.
        if (src != null)
        {

            // This task is built with the same values as the one in Default(), so both paths give
            // the same starting task.
            if (src.task == null)
            {

                this.task.Add(new OpcDaCliConfigTask(new()
                {
                    enable = true,
                    id = "opcdacli01",
                    url = "",
                    trigger = new List<string>() { "1000" },
                    readOnly = false,
                    data = new()
                        {
                            new()
                            {
                                {"$csv","dxopcdacli.csv"}
                            }
                        },
                }, srcPath, this.id, ref msg));
            }
        }
    }
    /// <summary>
    /// Lets the generic base create this concrete module type from dynamic JSON.
    /// </summary>
    public override OpcDaCliConfig Create(dynamic src, string srcPath, ref List<TORDEVAN.StatusMessage> msg) =>
        new(src, srcPath, ref msg);

}
