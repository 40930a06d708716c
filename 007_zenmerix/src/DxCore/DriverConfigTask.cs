/*
 * Extends the base task with driver settings. After the base constructor has filled dataVal, it
 * derives one TagDef per data entry, validates the role and registers the trigger, recording
 * failures as StatusMessage entries.
 */
namespace TORDEVAN;

public abstract class DriverConfigTask<DXTask, DXCsvData, DXCsv> : BaseConfigTask<DXTask, DXCsvData, DXCsv>, IDriverTask<DXTask>
  where DXTask : IDriverTask<DXTask>
  where DXCsvData : IConfigData<DXCsvData>, new()
  where DXCsv : BaseConfigDataCsv
{
  public string url { get; set; }
  public Trigger triggerObj { get; set; }
  public bool readOnly { get; set; }
  public List<TagDef> tagList { get; set; }
  public string @default { get; set; }

  public string role { get; set; }

  public Action<Dictionary<string, object>> writeBehaviour { get; set; }

  public DriverConfigTask()
  {
  }

  public DriverConfigTask(DriverConfigTaskJson src, String srcPath, String moduleId, ref List<StatusMessage> msg) : base(src, srcPath, moduleId, ref msg)
  {
    this.url = src.url;
    // A missing readOnly setting means false.
    this.readOnly = src.readOnly ?? false;
    this.triggerObj = new();
    this.tagList = this.dataVal.Select(d => new TagDef { name = d.name, @default = d.@default }).ToList();
    this.@default = src.@default;
    this.role = src.role == null ? "" : src.role;

    // A role is checked only when Common.IsNoRole does not treat it as no role.
    if (!Common.IsNoRole(this.role) && !Common.IsValidRoleName(this.role))
      msg.Add(new() { Type = StatusType.Failed, Message = $"Invalid role name '{this.role}' — a role must be a single plain name (no / \\ .. + # : * ? \" < > |)." });

    try
    {
      // Registration failures are reported, not thrown, so the task is still built.
      this.triggerObj.Register(src.trigger, 10);
    }
    catch (Exception ex)
    {
      msg.Add(new() { Type = StatusType.Failed, Message = $"Failed to register trigger(s).\n{ex}." });
    }
  }

  public override void ImportIGXtoDX(DXCsv dxData, JALBEDEXDriverPayload jalbedexData)
  {
    base.ImportIGXtoDX(dxData, jalbedexData);
    // Besides the base disable mapping, a non-blank input_expression becomes the scale of driver
    // CSV rows.
    if (!string.IsNullOrWhiteSpace(jalbedexData.input_expression) && dxData is DriverConfigDataCsv dxCast)
    {
      dxCast.scale = jalbedexData.input_expression;
    }
  }

}
