/*
 * Historian variant of the base task that resolves its url against the config file's path and
 * registers its trigger through an overridable step.
 */
namespace TORDEVAN;

public abstract class HistorianConfigTask<DXTask, DXCsvData, DXCsv> : BaseConfigTask<DXTask, DXCsvData, DXCsv>
    where DXTask : IConfigTask<DXTask>
    where DXCsvData : IConfigData<DXCsvData>, new()
    where DXCsv : BaseConfigDataCsv
{
  public string url { get; set; }
  public Trigger triggerObj { get; set; }

  public HistorianConfigTask() { }

  public HistorianConfigTask(HistorianConfigTaskJson src, String srcPath, String moduleId, ref List<StatusMessage> msg) : base(src, srcPath, moduleId, ref msg)
  {
    this.url = Common.GetDataPathFromConfigPath(src.url, srcPath, "data");
    this.triggerObj = new();
    // SetTrigger is virtual and called from the constructor, so a subclass override runs before
    // that subclass's own constructor body.
    this.SetTrigger(src.trigger, ref msg);
  }

  protected virtual void SetTrigger(object trigger, ref List<StatusMessage> msg)
  {
    try
    {
      this.triggerObj.Register(trigger, 10);
    }
    catch (Exception ex)
    {
      msg.Add(new() { Type = StatusType.Failed, Message = $"Failed to register trigger(s).\n{ex}." });
    }
  }
}
