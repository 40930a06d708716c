/*
 * Defines a web module's configuration in two layers: JSON-shaped classes that are read or written
 * with Newtonsoft.Json, and runtime classes built from them through their base-class constructors.
 * A WebConfigJson goes into the WebConfig constructor, each WebConfigTask copies the web-specific
 * fields from its WebConfigTaskJson, and WebConfigData copies url and role from a CSV row object.
 * The Create overrides build the concrete types from a dynamic source.
 */
using TORDEVAN;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace dxweb
{
	// WebConfigJson
  // ----------------------------------
  public class WebConfigJson : BaseConfigJson<WebConfigTaskJson>
  {
    // ----------------------------------
    // default
    // ----------------------------------
    public static new WebConfigJson Default()
    {
      // The single default task built here matches the one WebConfig's constructor adds when the
      // JSON has no task list, so keep the two in step.
      WebConfigJson def = new WebConfigJson {
        id = "module01",
        meta = new() { name = "dxweb" },
        task = new() {
          new WebConfigTaskJson
          {
            // https is not set here, so it keeps the false value from the task constructor, which
            // runs before this initializer.
            id = "web01",
            ExtraOptions = "",
            port = "",
            watchdog = 3000,
            url = ".",
            data = new() {
              new() { { "$csv","dxweb.csv" } }
            }
          }
        }
      };
      return def;
    }
  }

  /// <summary>
  /// WebConfigTaskJson
  /// </summary>
  // ----------------------------------
  public class WebConfigTaskJson : BaseConfigTaskJson
  {
    /// <summary>
    /// Newtonsoft.Json reads and writes this property under the short key "ex" instead of its
    /// property name.
    /// </summary>
    [JsonProperty("ex")]
    public string ExtraOptions { get; set; }
    public string port { get; set; }
    public string url { get; set; }
    public bool https { get; set; }

    // コンストラクタ
    // ----------------------------------
    public WebConfigTaskJson() : base()
    {
      
      // These are the defaults for fields missing from the JSON, for example watchdog 3000 and
      // empty strings.
      id = "";
      ExtraOptions = "";
      port = "";
      watchdog = 3000;
      url = "";
      https = false;
    }
  }

  /// <summary>
  /// WebConfigDataCsv
  /// </summary>
  // ----------------------------------
  public class WebConfigDataCsv : BaseConfigDataCsv
  {
    public string url { get; set; }
    public string role { get; set; }
  }

  /// <summary>
  /// WebConfigData
  /// </summary>
  // ----------------------------------
  public class WebConfigData : BaseConfigData<WebConfigData>
  {
    public string url { get; set; }
    public string role { get; set; }

    // コンストラクタ
    // ----------------------------------
    public WebConfigData() : base() { }

    public WebConfigData(WebConfigDataCsv src) : base(src)
    {
      // A null source is still handed to the base constructor, and url and role stay null.
      if (src is not null) {
        url = src.url;
        role = src.role;
      }
    }

    // virtual Create
		//--------------------------------
    public override WebConfigData Create(dynamic src, string moduleId, string taskId)
    {
      // Because src is dynamic, the constructor is bound at run time, so src must convert to
      // WebConfigDataCsv or binding throws.
      return new WebConfigData( src);
    }
  }

  /// <summary>
  /// WebConfigTask
  /// </summary>
  // ----------------------------------
  public class WebConfigTask : BaseConfigTask<WebConfigTask, WebConfigData, WebConfigDataCsv>
  {
    public string ExtraOptions { get; set; }
    public string port { get; set; }
    public string url { get; set; }
    public bool https { get; set; }

    // コンストラクタ
    // ----------------------------------
    public WebConfigTask() : base() { }

    public WebConfigTask(WebConfigTaskJson src, string configPath, string moduleId, ref List<StatusMessage> msg) :
      base(src, configPath, moduleId, ref msg)
    {
      if (src is not null) {
        ExtraOptions = src.ExtraOptions;
        port = src.port;
        watchdog = src.watchdog;
        url  = src.url;
        https = src.https;
      }
    }

    // Create
		//--------------------------------
		public override WebConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<StatusMessage> msg)
		{
			// The dynamic src is bound at run time to the WebConfigTaskJson constructor.
			return new WebConfigTask(src, srcPath, moduleId, ref msg);
		}
  }

  /// <summary>
  /// WebConfig
  /// </summary>
  // ----------------------------------
  public class WebConfig : BaseConfig<WebConfig, WebConfigTask, WebConfigTaskJson>
  {
    // コンストラクタ
    // ----------------------------------
    public WebConfig() : base() { }
    
    public WebConfig(WebConfigJson src, string srcPath, ref List<StatusMessage> msg) : 
      base(src, srcPath, ref msg)
    {

      // taskがない場合は一つ追加する
      if (src is not null && src.task is null) {
        // This runs only when task is null, not when it is an empty list, and it passes this
        // config's id as the module id.
        task.Add(new WebConfigTask(new WebConfigTaskJson
          {
            id = "web01",
            ExtraOptions = "",
            port = "",
            watchdog = 3000,
            url = ".",
            data = new() {
              new() { { "$csv","dxweb.csv" } }
            }
          },
          srcPath, id, ref msg
          ));
      }
    }

    // virtual Create
		//--------------------------------
    public override WebConfig Create(dynamic src, string srcPath, ref List<StatusMessage> msg)
		{
			// The cast keeps the call dynamic, so the WebConfigJson constructor is chosen at run
			// time.
			return new WebConfig((dynamic)src, srcPath, ref msg);
		}
  }
}
