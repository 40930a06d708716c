/*
 * Describes a forwarding driver's configuration as JSON classes and turns it into runtime config
 * objects. TORDEVANForwardConfig hands the JSON to its base, then adds one default task if the
 * JSON lists none. Each task copies its settings from its JSON task and gives the task's trigger
 * to each of its dataVal entries whose own trigger is not configured. Each CSV row becomes a data
 * object with a title, content and its own Trigger. The Create overrides use dynamic dispatch so
 * that a plain object reaches the constructor that matches its runtime type.
 */
using TORDEVAN;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace dxforward
{
  public class TORDEVANForwardConfigJson : DriverConfigJson<TORDEVANForwardConfigTaskJson>
  {
    /// <summary>
    /// Builds the config a new module starts from: one enabled task, forward01, with a "1000"
    /// trigger and its data read from the CSV file dxforward.csv.
    /// </summary>
    public static TORDEVANForwardConfigJson Default()
    {
      var defaultConfig = new TORDEVANForwardConfigJson();
      defaultConfig.id = "module01";
      defaultConfig.meta = new BaseConfigMeta() { name = "dxforward" };
      defaultConfig.task = new List<TORDEVANForwardConfigTaskJson>() {
          new TORDEVANForwardConfigTaskJson(){
            enable=true,
            id="forward01",
            type="",
            url="",
            trigger=new List<object>(){ "1000" },
            data=new List<Dictionary<string,object>>(){ new Dictionary<string, object>(){ { "$csv", "dxforward.csv" } } },
          },
        };
      return defaultConfig;
    }
  }

  public class TORDEVANForwardConfigTaskJson : DriverConfigTaskJson
  {
    //插件参数，自动添加。必须在构造函数中初始化默认值
    //相当于配置文件中的task
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string type { get; set; }
    public string user { get; set; }
    public string uid { get; set; }
    public string pwd { get; set; }
    public string reply { get; set; }
    public string format { get; set; }
    public string header { get; set; }
    public string footer { get; set; }
    public string security { get; set; }
    public List<string> attach { get; set; }

    public TORDEVANForwardConfigTaskJson()
    {
      // Newtonsoft runs this constructor before it sets the properties that are present, so any
      // field missing from the JSON stays "" instead of null.
      id = "forward01";
      type = "";
      user = "";
      uid = "";
      pwd = "";
      reply = "";
      format = "";
      header = "";
      footer = "";
      security = "";
      readOnly = default;
      // Gives each task its own empty list, so code that adds to attach does not hit null.
      attach = new List<string>();
    }
  }

  public class TORDEVANForwardConfigDataCsv : BaseConfigDataCsv
  {
    //相当于配置文件中的csv(需要和taskJson中的data对应)
    public string title { set; get; } //邮件主题
    public string content { set; get; } //邮件内容
    public string trigger { set; get; }
  }

  public class TORDEVANForwardConfigData : BaseConfigData<TORDEVANForwardConfigData>
  {
    public string title { set; get; }
    public string content { set; get; }
    public Trigger triggerObj { set; get; }
    public TORDEVANForwardConfigData() : base() { }
    /// <summary>
    /// A null src leaves title, content and triggerObj unset.
    /// </summary>
    public TORDEVANForwardConfigData(TORDEVANForwardConfigDataCsv src) : base(src)
    {
      if (src != null)
      {
        this.title = src.title;
        this.content = src.content;
        this.triggerObj = new Trigger();
        // A row with an empty trigger keeps an unregistered Trigger, which lets the task-level
        // trigger be applied to it later.
        if (!string.IsNullOrEmpty(src.trigger))
        {
          this.triggerObj.Register(src.trigger, 10);
        }
      }
    }
    public override TORDEVANForwardConfigData Create(object src, string moduleId, string taskId)
    {
      // The dynamic cast resolves the constructor at run time, so src must really be a
      // TORDEVANForwardConfigDataCsv (or null), or the runtime binder throws.
      return new TORDEVANForwardConfigData((dynamic)src);
    }
  }

  //此类一般不需要手动修改，系统生成
  public class TORDEVANForwardConfigTask : DriverConfigTask<TORDEVANForwardConfigTask, TORDEVANForwardConfigData, TORDEVANForwardConfigDataCsv>, IDriverTask<TORDEVANForwardConfigTask>
  {
    public string type { get; set; }
    public HashSet<string> roleList { get; set; }

    public string user { get; set; }
    public string uid { get; set; }
    public string pwd { get; set; }
    public string reply { get; set; }
    public string format { get; set; }
    public string header { get; set; }
    public string footer { get; set; }
    public string security { get; set; }
    public List<string> attach { get; set; }
    public TORDEVANForwardConfigTask() : base() { }

    public TORDEVANForwardConfigTask(TORDEVANForwardConfigTaskJson src, string srcPath, string moduleId, ref List<StatusMessage> msg) : base(src, srcPath, moduleId, ref msg)
    {
      if (src != null)
      {
        //实现Json复制类
        this.tagList = new List<TagDef>();
        // Forced to false whatever the JSON says.
        this.readOnly = false;
        this.url = src.url;
        this.type = src.type;
        this.user = src.user;
        this.uid = src.uid;
        this.pwd = src.pwd;
        this.reply = src.reply;
        this.format = src.format;
        this.header = src.header;
        this.footer = src.footer;
        this.security = src.security;
        // Assigns the same List instance, so a change through either object shows in both.
        this.attach = src.attach;
        // Only when the task is enabled, and only for entries whose Trigger is not yet configured,
        // does the task's trigger apply, so a trigger set on a row wins over the task's.
        this.dataVal.ForEach(x =>
        {
          if (this.enable && !x.triggerObj.configured && src.trigger != null)
          {
            x.triggerObj.Register(src.trigger, 10);
          }
        });
      }
    }
    public override TORDEVANForwardConfigTask Create(object src, string srcPath, string moduleId, ref List<StatusMessage> msg)
    {
      return new TORDEVANForwardConfigTask((dynamic)src, srcPath, moduleId, ref msg);
    }
  }

  //此类一般不需要手动修改，系统生成
  public class TORDEVANForwardConfig : DriverConfig<TORDEVANForwardConfig, TORDEVANForwardConfigTask, TORDEVANForwardConfigTaskJson>
  {
    public TORDEVANForwardConfig() : base() { }

    public TORDEVANForwardConfig(TORDEVANForwardConfigJson src, string srcPath, ref List<StatusMessage> msg) : base(src, srcPath, ref msg)
    {
      if (src != null)
      {
        // A missing or empty task list gets one task with the same values as Default(); the
        // remaining string fields come from the JSON task constructor as "".
        if (src.task == null || !src.task.Any())
        {
          this.task.Add(new TORDEVANForwardConfigTask(new TORDEVANForwardConfigTaskJson(){
            enable=true,
            id="forward01",
            url="",
            type="",
            trigger=new List<object>(){ "1000" },
            data=new List<Dictionary<string,object>>(){ new Dictionary<string, object>(){ { "$csv", "dxforward.csv" } } },
          }, srcPath, this.id, ref msg));
        }
      }
    }
    public override TORDEVANForwardConfig Create(object src, string srcPath, ref List<StatusMessage> msg)
    {
      // As with the other Create methods, this relies on dynamic binding and needs src to be a
      // TORDEVANForwardConfigJson.
      return new TORDEVANForwardConfig((dynamic)src, srcPath, ref msg);
    }
  }
}
