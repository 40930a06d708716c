/*
 * Defines the scanner's JSON configuration and converts it into runtime task and host objects. A
 * JSON task becomes a NetscanConfigTask, which copies and clamps its timeout. Each CSV host row
 * becomes a NetscanConfigData carrying its url. NetscanConfig supplies a default task when the
 * JSON omits the task list entirely.
 */
namespace dxnetscan {
  using System.Collections.Generic;

  /// <summary>
  /// DXNETSCAN configuration.
  /// </summary>
  public class NetscanConfigJson : TORDEVAN.DriverConfigJson<NetscanConfigTaskJson> {
    /// <summary>Default configuration with one periodic scan task.</summary>
    public static NetscanConfigJson Default() {
      // Fallback configuration: one enabled task named grp1 whose single data entry points at
      // dxnetscan.csv, so hosts come from that file rather than from inline JSON.
      var c = new NetscanConfigJson {
        id = "netscan",
        update = new List<string> { "1000" },
        meta = new TORDEVAN.BaseConfigMeta { name = "dxnetscan" },
        task = new List<NetscanConfigTaskJson> {
          new() {
            enable = true, id = "grp1", trigger = (object)1000, timeout = 1000,
            data = new List<Dictionary<string, object>> { new() { { "$csv", "dxnetscan.csv" } } }
          }
        }
      };
      return c;
    }
  }

  public class NetscanConfigTaskJson : TORDEVAN.DriverConfigTaskJson {
    /// <summary>
    /// Applies when the JSON task omits timeout; the value is in milliseconds and is passed to both
    /// ping and TCP probes.
    /// </summary>
    public int timeout { get; set; } = 1000;
  }

  public class NetscanConfigDataCsv : TORDEVAN.DriverConfigDataCsv {
    public string url { get; set; }
  }

  public class NetscanConfigData : TORDEVAN.DriverConfigData<NetscanConfigData> {
    public string url { get; set; }
    public NetscanConfigData() : base() { }
    public NetscanConfigData(NetscanConfigDataCsv src, string moduleId, string taskid)
      : base(src, moduleId, taskid) {
      // Without a CSV row, url stays null, and ScanAllHosts skips hosts with a blank url.
      if (src != null)
        url = src.url;
    }
    public override NetscanConfigData Create(object src, string moduleId, string taskid) {
      // The dynamic cast picks the typed constructor at run time, so src must be a
      // NetscanConfigDataCsv (or null) or the runtime binder throws.
      return new NetscanConfigData((dynamic)src, moduleId, taskid);
    }
  }

  public class NetscanConfigTask : TORDEVAN.DriverConfigTask<NetscanConfigTask, NetscanConfigData, NetscanConfigDataCsv> {
    public int timeout { get; set; }

    public NetscanConfigTask() : base() { }

    public NetscanConfigTask(NetscanConfigTaskJson src, string configPath, string moduleId, ref List<TORDEVAN.StatusMessage> msg)
      : base(src, configPath, moduleId, ref msg) {
      if (src != null) {
        this.timeout = src.timeout;
        // Enforces a 100 ms floor, so a configured timeout of 50 becomes 100, while 1000 passes
        // through unchanged.
        if (this.timeout < 100)
          this.timeout = 100;
      }
    }

    public override NetscanConfigTask Create(object src, string srcPath, string moduleId, ref List<TORDEVAN.StatusMessage> msg) {
      return new NetscanConfigTask((dynamic)src, srcPath, moduleId, ref msg);
    }
  }

  public class NetscanConfig : TORDEVAN.DriverConfig<NetscanConfig, NetscanConfigTask, NetscanConfigTaskJson> {
    public NetscanConfig() : base() { }

    public NetscanConfig(NetscanConfigJson src, string srcPath, ref List<TORDEVAN.StatusMessage> msg)
      : base(src, srcPath, ref msg) {
      // Only a missing task list (null) triggers the default task; an explicitly empty list leaves
      // the configuration with no tasks.
      if (src is not null && src.task is null) {
        this.task.Add(new NetscanConfigTask(new NetscanConfigTaskJson {
          enable = true, id = "grp1", trigger = (object)1000, timeout = 1000,
          data = new List<Dictionary<string, object>> { new() { { "$csv", "dxnetscan.csv" } } }
        }, srcPath, this.id, ref msg));
      }
    }

    public override NetscanConfig Create(object src, string srcPath, ref List<TORDEVAN.StatusMessage> msg) {
      return new NetscanConfig((dynamic)src, srcPath, ref msg);
    }
  }
}
