/*
 * Declares the dxrun configuration types: a JSON shape with built-in defaults, a task that carries
 * the watchdog value, and a data row with no extra fields. Each Create override lets the generic
 * base classes build the concrete type from a dynamic source by calling the matching constructor.
 * DxRunConfig fills gaps after its base constructor runs, so a source with no meta, servers or
 * tasks still yields a name, one local broker and one task.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using TORDEVAN;
using JsonPropertyNameAttribute = System.Text.Json.Serialization.JsonPropertyNameAttribute;

namespace dxrun;

public class DxRunConfigJson : BaseConfigJson<DxRunConfigTaskJson>
{
    public new static DxRunConfigJson Default()
    {
        return new DxRunConfigJson
        {
            id = "0",
            meta = new BaseConfigMeta { name = "dxrun" },
            servers = new List<BaseConfigServerJson>
            {
                new BaseConfigServerJson { url = "127.0.0.1:1883", project = "$engine" }
            },
            task = new List<DxRunConfigTaskJson>
            {
                new DxRunConfigTaskJson { id = "dxrun01", watchdog = 3000 }
            }
        };
    }
}

public class DxRunConfigTaskJson : BaseConfigTaskJson
{
    /// <summary>
    /// A task built with this constructor starts with id dxrun01 and a 3000 watchdog.
    /// </summary>
    public DxRunConfigTaskJson() { id = "dxrun01"; watchdog = 3000; }
}

public class DxRunConfigDataCsv : BaseConfigDataCsv { }
public class DxRunConfigData : BaseConfigData<DxRunConfigData>
{
    public DxRunConfigData() : base() { }
    public DxRunConfigData(DxRunConfigDataCsv src) : base(src) { }
    public override DxRunConfigData Create(dynamic src, string moduleId, string taskId)
    {
        // The moduleId and taskId arguments are unused; the dynamic source is bound at run time to
        // the CSV-row constructor.
        return new DxRunConfigData(src);
    }
}

public class DxRunConfigTask : BaseConfigTask<DxRunConfigTask, DxRunConfigData, DxRunConfigDataCsv>
{
    public DxRunConfigTask() { }
    public DxRunConfigTask(DxRunConfigTaskJson src, string configPath, string moduleId, ref List<StatusMessage> msg)
        : base(src, configPath, moduleId, ref msg)
    {
        if (src != null)
        {
            // With a null source, the watchdog keeps whatever value the base constructor set.
            watchdog = src.watchdog;
        }
    }
    public override DxRunConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<StatusMessage> msg)
    {
        return new DxRunConfigTask(src, srcPath, moduleId, ref msg);
    }
}

public class DxRunConfig : BaseConfig<DxRunConfig, DxRunConfigTask, DxRunConfigTaskJson>
{
    public DxRunConfig() : base() { }
    public DxRunConfig(DxRunConfigJson src, string srcPath, ref List<StatusMessage> msg) : base(src, srcPath, ref msg)
    {
        if (meta == null) meta = new BaseConfigMeta { name = "dxrun" };
        // every configured broker is bound to the engine project.
        if (servers == null || servers.Count == 0) servers = new List<BaseConfigServer>
            { new BaseConfigServer(new BaseConfigServerJson { url = "127.0.0.1:1883", project = "$engine" }, ref msg) };
        else foreach (var s in servers) s.project = "$engine";
        // The test reads the source's task list, not the built one, so a null source also gets the
        // default task, created with this config's id as its module id.
        if (src?.task == null || src.task.Count == 0) task.Add(new DxRunConfigTask(
            new DxRunConfigTaskJson { id = "dxrun01", watchdog = 3000 }, srcPath, id, ref msg));
    }
    public override DxRunConfig Create(dynamic src, string srcPath, ref List<StatusMessage> msg)
    {
        return new DxRunConfig(src, srcPath, ref msg);
    }
}
