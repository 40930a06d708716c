/*
 * Replays recorded historian log files as if they were live data, publishing their values for each
 * role in simulated time. The configuration classes build per-task state, including one set of
 * role-keyed dictionaries per task. StartTask makes the empty role "" plus each plain subdirectory
 * of the task URL a role. A trigger callback queues each role's log files whenever that role's
 * queue is empty. An update callback loads the file at the head of a role's queue, advances a
 * simulated clock by the update interval, and writes every row older than that clock into the
 * store. It then publishes the store's changed values under the role.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MoreLinq;

namespace dxhissim
{

    /* ****************************
     * 設定檔(Json) 定義
     * **************************** */
    public class SimulatorConfigJson : TORDEVAN.DriverConfigJson<TORDEVAN.HistorianConfigTaskJson>
    {
        // static default constructor
        public new static SimulatorConfigJson Default()
        {
            // Default configuration: a 1000 ms update tick drives the replay, and a task with id
            // "log" rescans for files on a 60000 ms trigger.
            return new SimulatorConfigJson
            {
                id = "his",
                meta = new TORDEVAN.BaseConfigMeta { name = "dxhissim" },
                update = new List<string> { "1000" }, //for read data from files and onchange 
                task = new List<TORDEVAN.HistorianConfigTaskJson>
                {
                    new TORDEVAN.HistorianConfigTaskJson{
                        enable      = true,
                        id          = "log",
                        url         = "",
                        trigger     = 60000,
                        watchdog    = 5000,
                        data        = new List<Dictionary<string, dynamic>> {
                            new Dictionary<string, dynamic>{
                                {"$csv", "dxhissim.csv" },
                            }
                        }
                    },
                },
            };
        }
    }


    /* ****************************
     * 設定檔(Csv) 定義
     * **************************** */
    // dxhisdata: tags
    public class SimulatorConfigData : TORDEVAN.BaseConfigData<SimulatorConfigData>
    {
        public SimulatorConfigData() { }
        public SimulatorConfigData(TORDEVAN.BaseConfigDataCsv src) : base(src) { }
        // Create
        public override SimulatorConfigData Create(dynamic src, string moduleId, string taskId)
        {
            // The module and task ids are not used here; the row is built only from the dynamic
            // CSV source.
            return new SimulatorConfigData(src);
        }
    }


    /* ****************************
     * 模組執行個體設定檔(runtime) 定義
     * **************************** */
    public class SimulatorConfigTask : TORDEVAN.HistorianConfigTask<SimulatorConfigTask, SimulatorConfigData, TORDEVAN.BaseConfigDataCsv>
    {
        /// <summary>
        /// Every dictionary below is keyed by role. For each role, loglist holds the queued log
        /// file paths, and its head is the file being replayed. When refresh is true, the head file
        /// still has to be loaded.
        /// </summary>
        public Dictionary<string, Queue<string>> loglist { get; set; }
        public Dictionary<string, bool> refresh { get; set; }
        /// <summary>
        /// Maps a role to each tag's rows, held in a stack so that the smallest timestamp sits on
        /// top. Each row has the timestamp at index 0 and the value at index 1.
        /// </summary>
        public Dictionary<string, ConcurrentDictionary<string, Stack<List<object>>>> logData { get; set; }
        /// <summary>
        /// timeCheck is the simulated clock in the logs' own time units. initialTime is its
        /// starting value. newTime asks for a new time base. startTime is the wall-clock time that
        /// initialTime is mapped onto.
        /// </summary>
        public Dictionary<string, long> timeCheck { get; set; }
        public Dictionary<string, long> initialTime { get; set; }
        public Dictionary<string, bool> newTime { get; set; }
        public Dictionary<string, DateTime> startTime { get; set; }

        //Constructor
        public SimulatorConfigTask()
        {

        }
        // Constructor
        public SimulatorConfigTask(TORDEVAN.HistorianConfigTaskJson src, string srcPath, string moduleId, ref List<TORDEVAN.StatusMessage> msg) :
            base(src, srcPath, moduleId, ref msg)
        {
            // StartTask fills these with one entry per role, except startTime, which is set only
            // when a new time base begins.
            loglist = new Dictionary<string, Queue<string>>();
            refresh = new Dictionary<string, bool>();
            logData = new Dictionary<string, ConcurrentDictionary<string, Stack<List<object>>>>();
            timeCheck = new Dictionary<string, long>();
            initialTime = new Dictionary<string, long>();
            newTime = new Dictionary<string, bool>();
            startTime = new Dictionary<string, DateTime>();
        }
        //Create
        public override SimulatorConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<TORDEVAN.StatusMessage> msg)
        {
            return new SimulatorConfigTask(src, srcPath, moduleId, ref msg);
        }
    }


    /* ****************************
     * 模組執行個體設定檔 定義
     * **************************** */

    public class SimulatorConfig : TORDEVAN.DriverConfig<SimulatorConfig, SimulatorConfigTask, TORDEVAN.HistorianConfigTaskJson>
    {
        // Constructor
        public SimulatorConfig()
        {

        }
        public SimulatorConfig(SimulatorConfigJson src, string srcPath, ref List<TORDEVAN.StatusMessage> msg) :
            base((TORDEVAN.DriverConfigJson<TORDEVAN.HistorianConfigTaskJson>)src, srcPath, ref msg)
        {
            // The default task is added only when the JSON has no task list at all. It reads from
            // a "data" folder next to the configuration file and uses trigger "0".
            if (src != null && src.task == null)
                base.task.Add(
                    new SimulatorConfigTask(new TORDEVAN.HistorianConfigTaskJson
                    {
                        enable = true,
                        id = "default",
                        url = System.IO.Path.Combine(Path.GetDirectoryName(srcPath), "data"),
                        trigger = new List<string> { "0" },
                        data = new List<Dictionary<string, dynamic>> {
                                new Dictionary<string, dynamic>{
                                    {"$csv", "dxhissim.csv" },
                                }
                        }
                    }, srcPath, base.id, ref msg)
                );
        }
        public override SimulatorConfig Create(dynamic src, string srcPath, ref List<TORDEVAN.StatusMessage> msg)
        {
            return new SimulatorConfig(src, srcPath, ref msg);
        }
    }

    /* ****************************
     * 模組實作
     * **************************** */
    public class HistorianSimulator : TORDEVAN.DXModule<SimulatorConfig, SimulatorConfigTask, SimulatorConfigJson, TORDEVAN.HistorianConfigTaskJson>
    {

        /// <summary>
        /// Collects the values written during one tick for each role. It is read and then cleared
        /// at the end of every tick.
        /// </summary>
        private readonly TORDEVAN.Store store;
        protected override TORDEVAN.ModuleType DEFAULT_MODULETYPE { get { return TORDEVAN.ModuleType.HISTORIAN; } }
        protected override string DEFAULT_ADDINNAME { get { return "MQTT HistorianSimulator"; } }
        protected override string CSV_DEFAULT_CONTENT { get { return "disable,name,description"; } }
        public HistorianSimulator(TORDEVAN.CommandLineOption _cmdline, ILogger<HistorianSimulator> _logger, IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime)
        {
            store = new TORDEVAN.Store(false, true, false); //記錄 onchange/period
        }

        protected override bool StartTask(SimulatorConfigTask task, CancellationToken token)
        {
            // The empty role makes task.url itself a log folder, alongside the subfolders added
            // next.
            List<string> roleList = new List<string> { "" }; // "" for default
            // Subdirectory names that contain a '.' are skipped. Each remaining name becomes a
            // role whose files live in task.url/role.
            roleList.AddRange(Directory.GetDirectories(task.url).Select(x => Path.GetFileName(x)).Where(x => !x.Contains('.')));
            foreach (string role in roleList)
            {
                // Dictionary.Add throws on a duplicate key, so this expects the task's
                // dictionaries to be empty when it starts.
                task.loglist.Add(role, new Queue<string>());
                task.refresh.Add(role, true);
                task.logData.Add(role, new ConcurrentDictionary<string, Stack<List<object>>>());
                task.timeCheck.Add(role,0);
                task.initialTime.Add(role,0);
                task.newTime.Add(role,false);
            }
            // A role's folder is rescanned only after its queue has been fully consumed, so a scan
            // never mixes with files that are still pending.
            task.triggerObj.Monitor(token, (trigger) =>
            {
                foreach (string role in roleList)
                {
                    if (!task.loglist[role].Any()){
                        // Only names of eight digits, a dash and two digits ending in ".log" are
                        // kept, with an optional leading '-'.
                        List<string> list=Directory.GetFiles(Path.Combine(task.url, role), "*.log",SearchOption.TopDirectoryOnly).Where(x=>System.Text.RegularExpressions.Regex.IsMatch(Path.GetFileName(x), @"^-?\d{8}-\d{2}\.log$")).ToList<string>();
                        list.Remove(Path.Combine(task.url, role, "datacount.log"));
                        // The sort uses the name without its leading '-', ordinally. A
                        // '-'-prefixed file therefore sorts among the others by its digits.
                        task.loglist[role]=new Queue<string>(list.OrderBy(x=>Path.GetFileName(x).TrimStart('-'),StringComparer.Ordinal));
                        status.LogDebug("Searching for log files at " + task.url);
                        // The next file loaded after a rescan resets the simulated clock. Later
                        // files from the same scan continue that clock.
                        task.newTime[role]=true;
                    }
                }
            });


            //Main program
            config.update.Monitor(token, (trigger) =>
            {
                // The update trigger value is the tick length in milliseconds. If it cannot be
                // parsed, it falls back to 1000.
                long interval = long.TryParse(trigger.ToString(), out long interval_input) ? interval_input : 1000;
                foreach (string role in roleList)
                {
                    try
                    {
                        // A new file is loaded only after the previous one has been fully drained
                        // (refresh) and another is waiting.
                        if (task.refresh[role]&&task.loglist[role].Any())
                        {
                        // The wall-clock anchor is captured before parsing, so that the first rows
                        // map close to the current time.
                        if(task.newTime[role]) task.startTime[role]=DateTime.Now;
                        status.LogDebug("Start reading data from file " + task.loglist[role].Peek());
                        
                        Dictionary<string,List<List<object>>> logRawData=null;
                        // The file must be a JSON object that maps each tag name to a list of
                        // [timestamp, value] rows.
                        try { logRawData=TORDEVAN.JsonFile.DeserializeObjectFromFile<Dictionary<string,List<List<object>>>>(path: Path.Combine(task.loglist[role].Peek())); }
                        catch (Exception readEx) { status.LogException(readEx); }
                        // An unreadable file is dropped from the queue. The `continue` skips the
                        // clock, the replay and publishing for this role until the next tick.
                        if (logRawData==null) { task.loglist[role].Dequeue(); continue; }
                        
                        task.logData[role]=new ConcurrentDictionary<string,Stack<List<object>>>();
                        foreach (var item in logRawData){
                            Stack<List<object>> sorted=new Stack<List<object>>();
                            // Pushing the rows in descending order leaves the earliest row on top,
                            // so the Pops below come out in ascending time.
                            item.Value.OrderByDescending(x=>x[0]).ForEach(x=>sorted.Push(x));
                            task.logData[role].TryAdd(item.Key,sorted);
                        }

                        task.refresh[role]=false;

                        // The clock starts at the smallest first timestamp across all tags, or
                        // long.MaxValue if none can be taken.
                        if(task.newTime[role]&&task.logData[role].Any()){
                        //initialize time of data simulator
                        task.timeCheck[role]=task.logData[role].Select(x=>(long)x.Value.Peek()[0]).DefaultIfEmpty(long.MaxValue).Min();
                        // Large values, such as epoch milliseconds, are rounded down to whole
                        // thousands. For example, 1700000000500 becomes 1700000000000.
                        if(task.timeCheck[role]>10000000000){
                            task.timeCheck[role]=task.timeCheck[role]/1000*1000;
                        }
                        task.initialTime[role]=task.timeCheck[role];
                        task.newTime[role]=false;
                        }
                        status.LogDebug("Successfully load data from file " + task.loglist[role].Peek());
                        }
                        Queue<string> removeList=new Queue<string>();

                        // The clock advances on every tick, even while no file is loaded. A rescan
                        // re-anchors it before the next replay.
                        task.timeCheck[role]+=interval;
                        task.logData[role].ForEach((item)=>{

                            // Every row strictly older than the clock is emitted this tick. For
                            // example, with the clock at 1700000001000, a row at 1700000000500 is
                            // popped, but a row at 1700000001000 waits for the next tick.
                            while(item.Value.TryPeek(out List<object> dataRow)&&dataRow!=null&&task.timeCheck[role]>(long)dataRow[0]){
                                item.Value.Pop();
                                // This is the offset from the time base. In the example above it
                                // is 500, so the value is stamped startTime + 500 ms.
                                long passTime=(long)dataRow[0]-task.initialTime[role];
                                if(passTime>10000000000){
                                    passTime=interval-(passTime+1000-passTime%1000);
                                }
                                store.Write(new TORDEVAN.TagData(item.Key,task.startTime[role].AddMilliseconds(passTime),dataRow[1]),role);
                            }

                            // Removal is deferred to after the enumeration, so the dictionary is
                            // not changed while ForEach walks it.
                            if(!item.Value.Any()){
                                removeList.Enqueue(item.Key);
                            }
                        });

                        foreach (string key in removeList){
                            task.logData[role].TryRemove(key,out Stack<List<object>> removeValue);
                        }
                        // Once every tag of the loaded file is drained, that file leaves the
                        // queue. Setting refresh makes the next tick load the following file.
                        if(!task.logData[role].Any()&&!task.refresh[role]){
                            task.loglist[role].Dequeue();
                            task.refresh[role]=true;
                        }
                        // 讀取寫入在 store 裡的資料，經過 store 的條件檢查這些新採集的資料是否有異動
                        // role:  filter for onchange data (all storage uses onchanged data)
                        string onchange_data = store.Read("", role: role);
                        if (!string.IsNullOrWhiteSpace(onchange_data))
                        {
                            // The changed values are published as a single raw payload, tagged
                            // with the role, on the multi-publish topic.
                            var tagData = new TORDEVAN.TagData("onchange", DateTime.Now, onchange_data);
                            tags.Set(tagData, new TORDEVAN.SetOption { rawValueAsPayload = true, useMultipubTopic = true, role = role });
                        }

                        // 讀資料後，要清除 store 裡的資料
                        store.ClearTags(role);
                    }
                    catch (Exception ex)
                    {
                        // A failure affects only the current role for this tick; the loop
                        // continues with the remaining roles. Any state already changed before the
                        // exception is kept.
                        status.LogException(ex);
                    }
                }
            });
            // The task is reported as started once both monitors are registered. Any later
            // failures surface only through the logged exceptions.
            return true;
        }
    }

    /* ****************************
    * 程式起始點
    * **************************** */
    class Program
    {
        /// <summary>
        /// Starts the module host with the built-in default configuration and the command-line
        /// arguments.
        /// </summary>
        static async Task Main(string[] args)
        {
            await TORDEVAN.Module.Start<HistorianSimulator>(SimulatorConfigJson.Default(), "performs data logging for TORDEVAN project.", args);
        }
    }
}
