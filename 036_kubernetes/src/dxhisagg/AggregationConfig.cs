/*
 * Defines the JSON-shaped configuration for an aggregation module and converts it into runtime
 * task objects. AggregationConfigTask's constructor interprets the raw task fields: batch mode,
 * timeout, purge rules, topics, a daily reconcile cron and HTML report layouts taken from the
 * inherited dataVal list. AggregationConfig adds a default task when the JSON carries no task
 * list. A cron registration failure is appended to the shared msg list rather than thrown, but a
 * malformed number in a "+-" purge entry throws from int.Parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using MoreLinq;
using TORDEVAN;

namespace dxhisagg
{
    public class AggregationConfigJson : BaseConfigJson<AggregationConfigTaskJson>
    {
        /// <summary>
        /// Builds a sample configuration with one task "device1" that reads a CSV source. Its
        /// purge, trigger and timeout values are strings that AggregationConfigTask parses later,
        /// so "60000" becomes a timeout of 60000.
        /// </summary>
        public static AggregationConfigJson Default()
        {
            return new AggregationConfigJson() {
                id = "log1",
                meta = new BaseConfigMeta()
                {
                    name = "dxhisagg"
                },
                task = new List<AggregationConfigTaskJson>()
                {
                    new AggregationConfigTaskJson()
                    {
                        data = new List<Dictionary<string, object>>()
                        {
                            new Dictionary<string, object>()
                            {
                                {"$csv", "dxhisagg.csv" }
                            }
                        },
                        url = "",
                        purge = new List<string>()
                        {
                            "365d"
                        },
                        trigger = new List<string>()
                        {
                            "600000"
                        },
                        timeout = "60000",
                        id = "device1"
                    }
                }
            };
        }
    }

    public class AggregationConfigTaskJson : HistorianConfigTaskJson
    {
        /// <summary>
        /// Free text; only "batch", in any letter case, changes behaviour, by setting isBatch on
        /// the runtime task.
        /// </summary>
        public string type { get; set; }
        public List<string> purge { get; set; }
        public object topic { get; set; }
        public string timeout { get; set; }
        public int crossDateReconcileGraceMinutes { get; set; }
        public int manifestSanityWindowYears { get; set; }

        /// <summary>
        /// These defaults hold unless later assignments replace them. "promote" yields a non-batch
        /// task, and the grace minute of 1 schedules reconcile at 00:01.
        /// </summary>
        public AggregationConfigTaskJson()
        {
            purge = new List<string>();
            topic = new List<string>();
            type = "promote";
            crossDateReconcileGraceMinutes = 1;
            manifestSanityWindowYears = 10;
        }
    }

    public class AggregationConfigDataCsv : BaseConfigDataCsv
    {
        public string url { get; set; }
    }

    public class AggregationConfigData : BaseConfigData<AggregationConfigData>
    {
        public string url { get; set; }

        public AggregationConfigData()
        {
        }

        /// <summary>
        /// base(src) is called even when src is null; only url is guarded.
        /// </summary>
        public AggregationConfigData(AggregationConfigDataCsv src) : base(src)
        {
            if(src != null)
            {
                url = src.url;
            }
        }

        /// <summary>
        /// Because src is dynamic, the constructor overload is chosen at runtime from src's actual
        /// type. moduleId and taskId are not used.
        /// </summary>
        public override AggregationConfigData Create(dynamic src, string moduleId, string taskId)
        {
            return new AggregationConfigData(src);
        }
    }

    public class AggregationConfigTask : HistorianConfigTask<AggregationConfigTask, AggregationConfigData, AggregationConfigDataCsv>
    {
        public Dictionary<string, HashSet<string>> fileToExtract { get; set; }
        public Dictionary<string, HashSet<string>> fileToBatch { get; set; }
        public Dictionary<string, bool> directories { get; set; }
        public int purgeByDay { get; set; }
        public List<int> purgeByVal { get; set; }
        public List<int> purgeByPercentage { get; set; }
        public List<int> purgeByInterval { get; set; }
        public bool isBatch { get; set; }
        public HashSet<string> topic { get; set; }
        public long timeout { get; set; }
        /// <summary>
        /// Keyed by (trimmed data name or "", file name of the layout url), and filled by the loop
        /// over dataVal in the task constructor.
        /// </summary>
        public Dictionary<(string ServerName, string SourceFilename), List<ReportLayoutItem>> reportLayouts { get; set; }
        // Reconcile trigger, fires daily at the configured grace minutes past midnight.
        public Trigger reconcileTriggerObj { get; set; }
        public int crossDateReconcileGraceMinutes { get; set; }
        public int manifestSanityWindowYears { get; set; }

        internal FilteredCountCache filteredCountCache { get; set; }

        internal TORDEVAN.DXHist.AlarmIdMessageStore alarmIdMessageStore { get; set; }

        internal List<FileSystemWatcher> auditManifestWatchers { get; set; }
        internal List<FileSystemWatcher> alarmManifestWatchers { get; set; }

        public AggregationConfigTask()
        {
        }

        public AggregationConfigTask(AggregationConfigTaskJson src, string srcPath, string moduleId, ref List<StatusMessage> msg) : base(src, srcPath, moduleId, ref msg)
        {
            fileToExtract = new Dictionary<string, HashSet<string>>();
            fileToBatch = new Dictionary<string, HashSet<string>>();
            // Comparison ignores case, so "Batch" also counts. Every other value, including
            // "promote", gives false. A null type throws here.
            if(src.type.ToLower().Equals("batch"))
            {
                isBatch = true;
            }
            else
            {
                isBatch = false;
            }
            topic = new HashSet<string>();
            reportLayouts = new Dictionary<(string, string), List<ReportLayoutItem>>();
            purgeByVal = new List<int>();
            purgeByPercentage = new List<int>();
            purgeByInterval = new List<int>();
            // A missing or non-numeric timeout becomes 0, and "60000" becomes 60000.
            timeout = src.timeout != null && long.TryParse(src.timeout, out long parsedTimeout) ? parsedTimeout : 0L;
            // Clamped to 0..59 so it fits the cron minute field, for example 75 becomes 59 and -5
            // becomes 0.
            crossDateReconcileGraceMinutes = Math.Max(0, Math.Min(59, src.crossDateReconcileGraceMinutes));
            // Negative values become 0; there is no upper bound.
            manifestSanityWindowYears = Math.Max(0, src.manifestSanityWindowYears);
            reconcileTriggerObj = new Trigger();
            try
            {
                // Six-field cron: seconds, minutes, hours, day of month, month, day of week. With
                // a grace of 1 it reads "0 1 0 * * ?", which fires daily at 00:01:00.
                string cron = $"0 {crossDateReconcileGraceMinutes} 0 * * ?";
                reconcileTriggerObj.Register(cron, 10);
            }
            catch (Exception ex)
            {
                msg.Add(new StatusMessage()
                {
                    Type = StatusType.Error,
                    Message = $"Failed to register audit reconcile cron. {ex.Message}.\n{ex.StackTrace}"
                });
            }

            // "365d" sets purgeByDay to 365, and a later "d" entry overwrites an earlier one. A
            // "d" entry with a bad number is skipped because it uses TryParse. "+-5%" adds 5 to
            // purgeByPercentage, "+-30s" adds 30 to purgeByInterval and "+-7" adds 7 to
            // purgeByVal. Entries matching none of these forms are ignored.
            foreach (var i in src.purge)
            {
                if(i.EndsWith('d') && int.TryParse(i.Remove(i.Length - 1), out int val))
                {
                    purgeByDay = val;
                }
                else if(i.StartsWith("+-"))
                {
                    if (i.EndsWith('%'))
                    {
                        // All leading '+' and then all leading '-' are trimmed, so "+-5%" leaves
                        // "5". A leftover non-digit makes int.Parse throw, which aborts the
                        // constructor.
                        var valStr = i.TrimStart('+').TrimStart('-').TrimEnd('%');
                        var valI = int.Parse(valStr);
                        purgeByPercentage.Add(valI);
                    }
                    else if(i.EndsWith('s'))
                    {
                        var valStr = i.TrimStart('+').TrimStart('-').TrimEnd('s');
                        var valI = int.Parse(valStr);
                        purgeByInterval.Add(valI);
                    }
                    else
                    {
                        var valStr = i.TrimStart('+').TrimStart('-');
                        var valI = int.Parse(valStr);
                        purgeByVal.Add(valI);
                    }
                }
            }

            // topic may be a single value or a list. A list is flattened with MoreLinq and each
            // element is turned into a string; the HashSet drops duplicates.
            if (src.topic != null)
            {
                if (ParseAPI.IsList(src.topic))
                {
                    topic.UnionWith((((System.Collections.IEnumerable)src.topic).Flatten()).Select(x => x.ToString()));
                }
                else
                {
                    topic.Add(src.topic.ToString());
                }
            }

            // Only data entries with a non-blank url are used. A relative url is resolved against
            // the config file's folder, so a config at /cfg/a.json with url "l/r.html" reads
            // /cfg/l/r.html.
            foreach (var item in dataVal.Where(d => !string.IsNullOrWhiteSpace(d.url)))
            {
                var resolvedPath = System.IO.Path.IsPathFullyQualified(item.url) ? item.url : System.IO.Path.GetFullPath(item.url, Path.GetDirectoryName(srcPath));
                var items = HtmlLayoutParser.ExtractLogItems(resolvedPath);
                // A layout that yields no items leaves reportLayouts untouched, so an earlier
                // entry with the same key survives.
                if (items.Any())
                {
                    // Only the url's file name is part of the key. Two layouts in different
                    // folders with the same file name and data name collide, and the later one
                    // wins.
                    var key = (item.name?.Trim() ?? "", Path.GetFileName(item.url));
                    reportLayouts[key] = items;
                }
            }
        }

        /// <summary>
        /// Forwards to the constructor, with msg passed by reference so status messages reach the
        /// caller's list.
        /// </summary>
        public override AggregationConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<StatusMessage> msg)
        {
            return new AggregationConfigTask(src, srcPath, moduleId, ref msg);
        }
    }

    public class AggregationConfig : BaseConfig<AggregationConfig, AggregationConfigTask, AggregationConfigTaskJson>
    {
        public AggregationConfig()
        {
        }

        /// <summary>
        /// When the JSON has no task list, this adds one default task. That task reads
        /// "dxhisagg.csv" from a "data" folder beside the config file and uses trigger "600000".
        /// The module id is the inherited id. Its type stays "promote", so it is not batch, and its
        /// null timeout parses to 0.
        /// </summary>
        public AggregationConfig(AggregationConfigJson src, string srcPath, ref List<StatusMessage> msg) : base(src, srcPath, ref msg)
        {
            if (src != null)
            {
                if (src.task == null)
                {
                    // For example, srcPath /cfg/dxhisagg.json gives /cfg/data.
                    string dataDir = Path.Combine(Path.GetDirectoryName(srcPath), "data");
                    task.Add(new AggregationConfigTask(new AggregationConfigTaskJson()
                    {
                        id = "default",
                        url = dataDir,
                        data = new List<Dictionary<string, object>>()
                        {
                            new Dictionary<string, dynamic>()
                            {
                                { "$csv", "dxhisagg.csv" }
                            }
                        },
                        trigger = new List<string>()
                        {
                            "600000"
                        }
                    }, srcPath, id, ref msg));
                }
            }
        }

        /// <summary>
        /// Forwards to the constructor. As with the task's Create, the dynamic src selects the
        /// overload at runtime.
        /// </summary>
        public override AggregationConfig Create(dynamic src, string srcPath, ref List<StatusMessage> msg)
        {
            return new AggregationConfig(src, srcPath, ref msg);
        }
    }
}
