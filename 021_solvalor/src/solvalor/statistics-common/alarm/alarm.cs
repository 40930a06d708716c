/*
 * Builds and holds the configuration and run-time state for alarm checking. Raw payload objects
 * are mapped onto CSV rows, each row becomes a typed AlarmConfigData, and an AlarmConfigTask turns
 * every data entry into an AlarmProcess made of two chained comparisons. Operands written as
 * "$tag" are registered as shared ValueMonitor entries in ValueRecord, keyed by tag name without
 * the "$". Per-alarm flags and counters live in dictionaries keyed by the composed alarm name.
 * DeadBandCheck then decides, per deadband type, whether a condition may be reported again.
 */
using TORDEVAN;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace solvalor
{
    /// <summary>
    /// Every field is a string, because ConvertJALBEDEXData fills it by serializing each raw item
    /// to JSON and deserializing it back into this shape.
    /// </summary>
    public class JALBEDEXAlarmPayload
    {
        public string enable_state { get; set; }
        public string tag_name { get; set; }
        public string triggered_by { get; set; }
        /// <summary>
        /// Only the comparison characters &lt; &gt; ≤ ≥ ≠ = and the substrings "L2" and "OR" are
        /// read from this. A null value makes the row count as an error.
        /// </summary>
        public string condition { get; set; }
        public string limit_1 { get; set; }
        public string limit_2 { get; set; }
        public string deadband_type { get; set; }
        public string deadband { get; set; }
        public string message { get; set; }
    }
    // Configuration
    public class AlarmConfigJson : DriverConfigJson<AlarmConfigTaskJson>
    {
        /// <summary>
        /// Fallback configuration: one task "device1" whose rows are read from solvalor.csv, with
        /// update set to "1000".
        /// </summary>
        public static AlarmConfigJson Default()
        {
            return new AlarmConfigJson
            {
                id = "log1",
                meta = new BaseConfigMeta { name = "solvalor" },
                update = new List<string> { "1000" },
                task = new List<AlarmConfigTaskJson>
                {
                    new AlarmConfigTaskJson
                    {
                        data = new List<Dictionary<string,object>>
                        {
                            new Dictionary<string, object>{ { "$csv", "solvalor.csv" } }
                        },
                        id = "device1",
                    }
                }
            };
        }
    }

    public class AlarmConfigTaskJson : DriverConfigTaskJson
    {
        [JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public bool? readOnly { get; set; }
        [JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public object trigger { get; set; }
        [JsonProperty(NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore)]
        public string url { get; set; }
        public string srcFilter { get; set; }
        public string mode { get; set; }

        /// <summary>
        /// mode defaults to "Alarm". Any mode other than "audit", compared case-insensitively,
        /// leaves AuditMode false in AlarmConfigTask.
        /// </summary>
        public AlarmConfigTaskJson() : base()
        {
            readOnly = null;
            trigger = null;
            mode = "Alarm";
            role = "";
        }
    }

    /// <summary>
    /// Raw CSV row. All fields default to "" so that a missing column still gives a string. Numbers
    /// stay text until AlarmConfigData converts them.
    /// </summary>
    public class AlarmConfigDataCsv : BaseConfigDataCsv
    {
        public string msg { get; set; } = "";
        public string v1 { get; set; } = "";
        public string v2 { get; set; } = "";
        public string v3 { get; set; } = "";
        public string cond1 { get; set; } = "";
        public string cond2 { get; set; } = "";
        public string deadbandVal { get; set; } = "";
        public string deadbandType { get; set; } = "";
        public string role { get; set; } = "";
        public string ORcondition {get; set;} = "";
        public AlarmConfigDataCsv() : base() { }
    }

    public class AlarmConfigData : BaseConfigData<AlarmConfigData>
    {
        public string msg { get; set; }
        public object v1 { get; set; }
        public object v2 { get; set; }
        public object v3 { get; set; }
        public string cond1 { get; set; }
        public string cond2 { get; set; }
        public string dbVal { get; set; }
        public string dbtype { get; set; }
        public string role { get; set; }
        public bool ORCondition {get; set;}

        public AlarmConfigData() : base()
        {
            
        }

        /// <summary>
        /// Operands that parse as numbers become double and all others stay strings, so "5" gives
        /// 5.0 while "$T1" remains text for Register to detect later. ORcondition is turned into a
        /// bool through ParseAPI.ToBool.
        /// </summary>
        public AlarmConfigData(AlarmConfigDataCsv src, string moduleId, string taskId) : base(src)
        {
            if (src is not null)
            {
                name = Common.ComposeTagName(moduleId, taskId, src.name);
                msg = src.msg;
                v1 = ParseAPI.IsNumeric(src.v1) ? ParseAPI.ChangeType<double>(src.v1) : src.v1;
                v2 = ParseAPI.IsNumeric(src.v2) ? ParseAPI.ChangeType<double>(src.v2) : src.v2;
                v3 = ParseAPI.IsNumeric(src.v3) ? ParseAPI.ChangeType<double>(src.v3) : src.v3;
                cond1 = src.cond1;
                cond2 = src.cond2;
                dbVal = src.deadbandVal;
                dbtype = src.deadbandType;
                role = src.role;
                ORCondition = ParseAPI.ToBool(src.ORcondition);
            }
        }
        
        /// <summary>
        /// src is dynamic, so the call binds at run time to the CSV-row constructor.
        /// </summary>
        public override AlarmConfigData Create(dynamic src, string moduleId, string taskId)
        {
            return new AlarmConfigData(src, moduleId, taskId);
        }


    }

    public class AlarmConfigTask : DriverConfigTask<AlarmConfigTask, AlarmConfigData, AlarmConfigDataCsv>
    {
        /// <summary>
        /// Holds one ValueMonitor per referenced tag name (the "$" is stripped). Alarms that use
        /// the same tag share one monitor because of TryAdd.
        /// </summary>
        public ConcurrentDictionary<string, ValueMonitor> ValueRecord { get; set; }
        public List<AlarmProcess> alarmProcesses { get; set; }
        public ConcurrentDictionary<string, int> alarmState { get; set; }
        public ConcurrentDictionary<string, bool> alarmActive { get; set; }
        public ConcurrentDictionary<string, long> alarmLastGoodTime { get; set; }
        public ConcurrentDictionary<string, bool> alarmReceive { get; set; }
        public ConcurrentDictionary<string, ConcurrentQueue<string>> oninitCheck { get; set; }
        public bool loadReceived { get; set; }
        public bool AuditMode { get; set; }
        public string srcFilter { get; set; }

        public AlarmConfigTask() : base()
        {

        }
        public AlarmConfigTask(AlarmConfigTaskJson src, string srcPath, string moduleId, ref List<StatusMessage> msg) : base(src, srcPath, moduleId, ref msg)
        {
            ValueRecord = new ConcurrentDictionary<string, ValueMonitor>();
            alarmProcesses = new List<AlarmProcess>();
            alarmState = new ConcurrentDictionary<string, int>();
            alarmActive = new ConcurrentDictionary<string, bool>();
            alarmLastGoodTime = new ConcurrentDictionary<string, long>();
            alarmReceive = new ConcurrentDictionary<string, bool>();
            oninitCheck = new ConcurrentDictionary<string, ConcurrentQueue<string>>();
            loadReceived = false;

            // AuditMode is true only when mode equals "audit", in any letter case.
            AuditMode = src.mode.ToLower().Equals("audit");
            srcFilter = src.srcFilter;
            // dataVal is inherited and is read here after the base constructor has run. TryAdd
            // keeps the first state entry when a name repeats.
            dataVal.ForEach(x =>
            {
                alarmState.TryAdd(x.name, 0);
                alarmActive.TryAdd(x.name, false);
                alarmLastGoodTime.TryAdd(x.name, 0L);
                alarmReceive.TryAdd(x.name, false);
                RegisterAlarm(x);
            });

        }
        /// <summary>
        /// Wires the three operands into two expressions: v1 is Exp1's left side, v2 is both Exp1's
        /// right side and Exp2's left side, and v3 is Exp2's right side. For example, v1 "$T",
        /// cond1 "&gt;", v2 10, cond2 "&lt;", v3 "$L" gives T &gt; 10 and 10 &lt; L.
        /// </summary>
        private void RegisterAlarm(AlarmConfigData x)
        {
            AlarmProcess alarm = new AlarmProcess
            {
                ORCondition = x.ORCondition,
                id = x.name,
            };

            // check val1
            if (Register(x.v1, ref alarm))
            {
                // taglist.Last holds the tag that Register has just appended.
                alarm.Exp1.tag1 = alarm.taglist.Last.Value;
            }
            else
            {
                // Literal operand; GetValue maps the text "null" to a real null.
                alarm.Exp1.val1 = GetValue(x.v1);
            }
            // check condition 1
            if (!string.IsNullOrWhiteSpace(x.cond1))
            {
                alarm.Exp1.condition = x.cond1;
                alarm.Exp1.valid = true;
            }  

            // check val2
            if (Register(x.v2, ref alarm))
            {
                alarm.Exp1.tag2 = alarm.taglist.Last.Value;
                alarm.Exp2.tag1 = alarm.taglist.Last.Value;
            }
            else
            {
                alarm.Exp1.val2 = GetValue(x.v2);
                alarm.Exp2.val1 = GetValue(x.v2);
            }
            // check condition 2
            if (!string.IsNullOrWhiteSpace(x.cond2))
            {
                alarm.Exp2.condition = x.cond2;
                alarm.Exp2.valid = true;
            }
            
            // check val3
            if (Register(x.v3, ref alarm))
            {
                alarm.Exp2.tag2 = alarm.taglist.Last.Value;
            }
            else
            {
                alarm.Exp2.val2 = GetValue(x.v3);
            }
            // ---------> OnChange Type

            bool f = false;
            // When both sides of an expression are the same tag and the condition is "!=", the
            // comparison can never be true. That expression is switched off and the alarm is
            // marked as an on-change alarm. The mark is set only if neither expression stays
            // valid, which is the shape that the "On Change" mapping in ConvertJALBEDEXData
            // produces.
            if (alarm.Exp1.tag1 is not null && alarm.Exp1.tag1.Equals(alarm.Exp1.tag2))
            {
                if (alarm.Exp1.condition.Equals("!="))
                {
                    alarm.Exp1.valid = false;
                    f = true;
                }
            }
            if (alarm.Exp2.tag1 is not null && alarm.Exp2.tag1.Equals(alarm.Exp2.tag2))
            {
                if (alarm.Exp2.condition.Equals("!="))
                {
                    alarm.Exp2.valid = false;
                    f = true;
                }
            }
            if (f)
            {
                if (!alarm.Exp1.valid && !alarm.Exp2.valid)
                {
                    alarm.CheckOnchangeVal = true;
                }
            }
            alarm.dbVal = x.dbVal;
            alarm.dbType = SetDeadband(x);
            // The sign of the deadband follows the direction of the comparison. With dbVal "2", a
            // "<=" condition gets -2 and a ">" condition gets 2. A dbVal that cannot be parsed
            // leaves both deadband values unchanged.
            if (alarm.dbType == DeadbandType.FixedVal)
            {
                double v;
                if (double.TryParse(alarm.dbVal, out v))
                {                
                    alarm.Exp1.deadbandVal = (alarm.Exp1.condition?.Contains('<') == true ? -v: v);
                    alarm.Exp2.deadbandVal = (alarm.Exp2.condition?.Contains('<') == true ? -v: v);
                }
            }
            else if (alarm.dbType == DeadbandType.Percentage)
            {
                double v;
                if (double.TryParse(alarm.dbVal, out v))
                {
                    alarm.Exp1.deadbandVal = (alarm.Exp1.condition?.Contains('<') == true ? -v: v);
                    alarm.Exp2.deadbandVal = (alarm.Exp2.condition?.Contains('<') == true ? -v: v);
                }
            }
            alarmProcesses.Add(alarm);
        }
        /// <summary>
        /// Blank dbVal gives None, "s" gives Time, "%" gives Percentage, a blank type with a value
        /// gives FixedVal, and any other type text gives None.
        /// </summary>
        private DeadbandType SetDeadband(AlarmConfigData src)
        {
            if (string.IsNullOrWhiteSpace(src.dbVal))
            {
                return DeadbandType.None;
            }
            switch(src.dbtype.ToLower())
            {
                case "s":
                    return DeadbandType.Time;
                case "%":
                    return DeadbandType.Percentage;
                default:
                    if (string.IsNullOrWhiteSpace(src.dbtype))
                        return DeadbandType.FixedVal;
                    break;

            }
            return DeadbandType.None;
        }

        /// <summary>
        /// A string containing '$' is treated as a tag reference. Its first character is dropped,
        /// so "$T1" registers "T1". Numeric operands, which are already doubles, never register.
        /// </summary>
        private bool Register(dynamic v, ref AlarmProcess alarm)
        {
            if (v is string)
            {
                string vs = v.ToString();
                if (!string.IsNullOrWhiteSpace(vs) && vs.Contains('$'))
                {
                    string value = vs.Substring(1);
                    alarm.taglist.AddLast(value);
                    ValueRecord.TryAdd(value, new ValueMonitor());
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only the string "null", in any letter case, becomes null. Every other value, including
        /// numbers, is returned as is.
        /// </summary>
        private dynamic GetValue(dynamic val)
        {
            if (val is string && val.ToString().ToLower().Equals("null"))
            {
                return null;
            }
            return val;
        }
        /// <summary>
        /// Payload items are paired with CSV rows by index. Any exception inside one row is caught,
        /// and that row keeps whatever fields were written before the failure. Rows whose condition
        /// is null are collected in errordata and handled by the removal loop at the end.
        /// </summary>
        public override void ConvertJALBEDEXData(ref List<AlarmConfigDataCsv> csvData, List<dynamic> rawData)
        {
            HashSet<char> targetChars = new HashSet<char> { '<', '>', '≤', '≥', '≠', '=' };
            var alarmPayload = rawData.Select(x => (JALBEDEXAlarmPayload)JsonConvert.DeserializeObject<JALBEDEXAlarmPayload>(JsonConvert.SerializeObject(x)))
                            .ToList();
            List<int> errordata = new List<int>();
            for (int i = 0; i < csvData.Count; i++)
            {
                try
                {
                    if (alarmPayload[i].condition == null)
                    {
                        errordata.Add(i);
                        continue; // Skip test with no conditions
                    }
                    // message
                    if (!string.IsNullOrWhiteSpace(alarmPayload[i].message))
                    {
                        csvData[i].msg = alarmPayload[i].message;
                    }
                    // Set enable_state
                    switch (alarmPayload[i].enable_state)
                    {
                        case "1":
                            csvData[i].disable = "false";
                            break;
                        case "0":
                        default:
                            csvData[i].disable = "true";
                            break;
                    }
                    // Store cond1, cond2 on ALARM
                    List<char> cond = alarmPayload[i].condition
                        .Where(c => targetChars.Contains(c)).ToList();
                    
                    // Actual values 
                    csvData[i].v1 = "$" + alarmPayload[i].tag_name;
                    // A triggered_by containing "Tag" makes limit_1 a tag reference by adding "$".
                    // Otherwise limit_1 stays a literal.
                    csvData[i].v2 = alarmPayload[i].triggered_by.Contains("Tag") ? "$" + alarmPayload[i].limit_1 : alarmPayload[i].limit_1;
                    // An "On Change" trigger with no comparator becomes "tag != same tag", which
                    // RegisterAlarm recognizes as an on-change alarm.
                    if (!cond.Any() && alarmPayload[i].triggered_by.Equals("On Change"))
                    {
                        cond.Add('≠');
                        csvData[i].v2 = csvData[i].v1;
                    }
                    // Actual condition
                    csvData[i].cond1 = GetCondition(cond.FirstOrDefault());
                    // "L2" means a second limit is present. Without "OR", the second expression
                    // compares limit_1 with limit_2 through cond2. With "OR", v1 and v2 are
                    // swapped and cond1 is mirrored. For example, tag T, limit 10 and "<" become
                    // 10 > T, and T then chains as the left side of Exp2.
                    if (alarmPayload[i].condition.Contains("L2"))
                    {
                        if (alarmPayload[i].condition.Contains("OR"))
                        {
                            csvData[i].cond1 = ReverseCondition(csvData[i].cond1);
                            string t = csvData[i].v1;
                            csvData[i].v1 = csvData[i].v2;
                            csvData[i].v2 = t;
                            csvData[i].ORcondition = "true";
                        }
                        // cond[1] throws when the condition has fewer than two comparison
                        // characters; the catch below then leaves the row partly filled.
                        csvData[i].cond2 = GetCondition(cond[1]);
                        // A non-numeric limit_2 is taken as a tag name and gets the "$" prefix.
                        csvData[i].v3 = ParseAPI.IsNumeric(alarmPayload[i].limit_2) ? alarmPayload[i].limit_2 : "$" + alarmPayload[i].limit_2;
                    }
                }
                catch (Exception)
                {

                }
            }

            // Mirrors a comparison so its operands can be swapped without changing the meaning: a
            // < b is the same as b > a. "!=", "=" and "" come back unchanged.
            string ReverseCondition(string condition)
            {
                switch(condition)
                {
                    case "<":
                        return ">";
                    case ">":
                        return "<";
                    case "<=":
                        return ">=";
                    case ">=":
                        return "<=";
                    default:
                        break;

                }
                return condition;
            }

            // Any character outside the table gives "". This includes the '\0' that FirstOrDefault
            // returns for an empty list.
            string GetCondition(char condition)
            {
                switch (condition)
                {
                    case '<': return "<";
                    case '>': return ">";
                    case '≤': return "<=";
                    case '≥': return ">=";
                    case '≠': return "!=";
                    case '=': return "=";
                    default: return "";
                }
            }

            // errordata is in ascending order, and each earlier removal shifts later rows down by
            // one, hence the subtraction of i. For example, errors at 2 and 5 remove index 2 and
            // then index 4 when both are removed. Only rows whose disable is still null are
            // removed.
            for (int i = 0; i < errordata.Count; i++)
            {
                if (csvData[errordata[i] - i].disable == null)
                {
                    csvData.RemoveAt(errordata[i] - i);
                }
            }
        }

        public override AlarmConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<StatusMessage> msg)
        {
            return new AlarmConfigTask(src, srcPath, moduleId, ref msg);
        }        
    }

    public class AlarmConfig : DriverConfig<AlarmConfig, AlarmConfigTask, AlarmConfigTaskJson>
    {
        public AlarmConfig() : base()
        {

        }
        /// <summary>
        /// When the JSON has no task list, one task "default" is added. It reads solvalor.csv, and
        /// its url points to a "data" folder beside the config file. This object's id is passed as
        /// the module id.
        /// </summary>
        public AlarmConfig(AlarmConfigJson src, string srcPath, ref List<StatusMessage> msg) : base(src, srcPath, ref msg)
        {
            if (src is not null)
            {
                if (src.task is null)
                {
                    this.task.Add(new AlarmConfigTask(new AlarmConfigTaskJson
                    {
                        id = "default",
                        url = Path.Combine(Path.GetDirectoryName(srcPath), "data"),
                        trigger = null,
                        data = new List<Dictionary<string, dynamic>>
                        {
                            new Dictionary<string, dynamic>{
                                { "$csv", "solvalor.csv" }
                            }
                        },
                    }, srcPath, id, ref msg));
                }

            }
        }

        public override AlarmConfig Create(dynamic src, string srcPath, ref List<StatusMessage> msg)
        {
            return new AlarmConfig(src, srcPath, ref msg);
        }
    }

    /// <summary>
    /// Null assignments and values equal to the current one are ignored. An accepted value sets
    /// valid and then raises OnValueChange, so handlers already see the new Value. Timestamp is not
    /// touched by the setter.
    /// </summary>
    public class ValueMonitor
    {
        private dynamic _val;

        public DateTime Timestamp { get; set; }
        public bool valid { get; private set; }
        public event Action OnValueChange;
        public dynamic Value
        {
            get{ return _val; }
            set
            {
                if (value is not null)
                {
                    if (!value.Equals(_val))
                    {
                        valid = true;
                        _val = value;
                        OnValueChange?.Invoke();
                    }
                }             
            }
        }
    }

    public class AlarmProcess
    {
        public string id { get; set; }
        public bool CheckOnchangeVal { get; set; }
        public LinkedList<string> taglist { get; set; }
        public CustomExpression Exp1 { get; set; }
        public CustomExpression Exp2 { get; set; }
        public string dbVal { get; set; }
        public DeadbandType dbType { get; set; }
        /// <summary>
        /// Reference point for the Time deadband. It starts at DateTime.MinValue, so the first time
        /// check passes.
        /// </summary>
        public DateTime lastOcurrence { get; set; }
        public HashSet<DateTime> checkDuplicate { get; set; }

        
        public bool ORCondition {get; set;}

        public AlarmProcess()
        {
            taglist = new LinkedList<string>();
            Exp1 = new CustomExpression();
            Exp2 = new CustomExpression();
            checkDuplicate = new HashSet<DateTime>();
        }

        /// <summary>
        /// Returns true when the deadband does not hold the alarm back. For Time with dbVal "30"
        /// and the last occurrence at 10:00:00, a check at 10:00:31 returns true and one at
        /// 10:00:20 returns false. A dbVal that is not an integer, such as "1.5", also returns
        /// true. For Percentage and FixedVal, false comes back only when both expressions report
        /// true. None or any other type returns true.
        /// </summary>
        public bool DeadBandCheck(ConcurrentDictionary<string, ValueMonitor> dict)
        {
            bool ProcessTime()
            {
                // DateTime.Now is local time, so lastOcurrence must be set in local time for the
                // comparison to match.
                DateTime d = DateTime.Now;
                int time;
                if (!int.TryParse(dbVal, out time))
                {
                    return true;
                }
                if (d > lastOcurrence.AddSeconds(time))
                {
                    return true;
                }
                return false;

            }
            bool ProcessPercentage()
            {
                return !(Exp1.PercentageResult(dict) && Exp2.PercentageResult(dict));
            }
            bool ProcessFixedValue()
            {
                return !(Exp1.FixedValResult(dict) && Exp2.FixedValResult(dict));
            }
            switch (dbType)
            {
                case DeadbandType.Time:
                    return ProcessTime();                   
                case DeadbandType.Percentage:
                    return ProcessPercentage();
                case DeadbandType.FixedVal:
                    return ProcessFixedValue();
                default:                   
                case DeadbandType.None:
                    break;
            }
            return true;
        }
    }
}
