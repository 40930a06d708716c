/*
 * Builds task configurations from their JSON form. The base constructor copies task settings and
 * resolves every "$csv" reference to an absolute path. ParseData then reads each existing file
 * with CsvHelper, maps rows to the typed CSV class and applies JALBEDEX payload fields. It
 * converts the rows to data entries through a callback, drops disabled entries unless asked to
 * keep them, and caps the total against a license count kept in a static counter, so earlier tasks
 * of the same type shrink what later ones can register. Problems become StatusMessage entries in
 * the caller's list instead of exceptions, and the driver and historian subclasses add a URL and a
 * trigger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CsvHelper;
using System.IO;
using CsvHelper.Configuration;
using System.Globalization;

namespace TORDEVAN
{
    public abstract class BaseConfigTask<DXTask, DXData, DXCsv> : IConfigTask<DXTask>
        where DXTask : IConfigTask<DXTask>
        where DXData : IConfigData<DXData>, new()
        where DXCsv : BaseConfigDataCsv
    {
        public bool enable { get; set; }
        public string desc { get; set; }
        public string id { get; set; }
        public int watchdog { get; set; }
        public List<string> csv { get; set; }
        /// <summary>
        /// dataVal collects entries from all of the task's CSV files in order, and it is the list
        /// that license capping trims.
        /// </summary>
        public List<DXData> dataVal { get; set; }
        public List<string> dataList { get; set; }
        /// <summary>
        /// Both indexes are assigned by the owning config after Create returns; index counts
        /// created tasks and configIndex counts source entries including null ones.
        /// </summary>
        public int index { get; set; }
        public int configIndex { get; set; }

        public string uniqueTaskId { get; set; }

        /// <summary>
        /// Static fields in a generic class exist once per constructed type, so this running total
        /// is shared by every task built with the same type arguments; being private, it is changed
        /// only by the capping steps in ParseData.
        /// </summary>
        private static int tagsRegistered = 0;

        public abstract DXTask Create(object src, string srcPath, string moduleId, ref List<StatusMessage> msg);

        public BaseConfigTask() { }

        public BaseConfigTask(BaseConfigTaskJson src, string srcPath, string moduleId, ref List<StatusMessage> msg, bool preserveDisable = false)
        {
            enable = src.enable;
            watchdog = src.watchdog;
            id = src.id;
            desc = src.desc;
            csv = new List<string>();
            dataVal = new List<DXData>();

            if (src != null)
            {
                if (src.data != null && src.data.Any())
                {
                    src.data.ForEach(x =>
                    {
                        foreach (KeyValuePair<string, object> entry in x)
                        {
                            // The "$csv" key is matched case-insensitively, and a null value is
                            // skipped.
                            if (String.Compare(entry.Key, "$csv", true) == 0 && entry.Value != null)
                            {
                                if (entry.Value is string)
                                {
                                    string s = entry.Value.ToString();
                                    // A relative path is resolved against the folder of the config
                                    // file: with srcPath "/cfg/m.json", "tags.csv" becomes
                                    // "/cfg/tags.csv". Values that are neither a string nor a
                                    // JArray are ignored.
                                    string csv_name = Path.IsPathFullyQualified(s) ? s : Path.GetFullPath(s, Path.GetDirectoryName(srcPath));
                                    csv.Add(csv_name);
                                }
                                else if (entry.Value is JArray jarray)
                                {
                                    foreach (var filepath in jarray)
                                    {
                                        // Each array element is cast to string and resolved the
                                        // same way, so one data entry can list several CSV files.
                                        string s = (string)filepath;
                                        string csv_name = Path.IsPathFullyQualified(s) ? s : Path.GetFullPath(s, Path.GetDirectoryName(srcPath));
                                        csv.Add(csv_name);
                                    }
                                }
                            }
                        }
                    });
                }
                else if (id != "default")
                {
                    // A task without data entries is reported as failed unless its id is
                    // "default"; parsing still runs and simply has no files to read.
                    msg.Add(new StatusMessage
                    {
                        Type = StatusType.Failed,
                        Message = "No valid data configuration found for " + (String.IsNullOrWhiteSpace(id) ? "(no-id)" : id) + "."
                    });
                }

                // Each typed CSV row becomes a data entry through DXData.Create, which receives
                // the module id and the task id.
                ParseData(csvData => csvData.Select(r => new DXData().Create(r, moduleId, id)), ref msg, preserveDisable);

                // dataList is taken after disabled entries are removed and capping is done, so it
                // names only the entries kept.
                dataList = dataVal.Select(x => x.name).ToList();
            }
        }

        /// <summary>
        /// Each raw record is round-tripped through JSON into a JALBEDEXDriverPayload and matched
        /// with the typed row at the same position; ParseData builds both lists from the same
        /// records, so they line up.
        /// </summary>
        public virtual void ConvertJALBEDEXData(ref List<DXCsv> csvData, List<object> rawData)
        {
            List<JALBEDEXDriverPayload> jalbedexData = rawData.Select(x => JsonConvert.DeserializeObject<JALBEDEXDriverPayload>(JsonConvert.SerializeObject(x))).ToList();

            for (int i = 0; i < csvData.Count; i++)
            {
                ImportIGXtoDX(csvData[i], jalbedexData[i]);
            }
        }

        public virtual void ImportIGXtoDX(DXCsv dxData, JALBEDEXDriverPayload jalbedexData)
        {
            // The payload's enable value only fills a blank disable column: "Yes" (case-sensitive)
            // gives "false" and any other non-blank value gives "true", while a disable value
            // already in the CSV is kept.
            if (String.IsNullOrWhiteSpace(dxData.disable) && !String.IsNullOrWhiteSpace(jalbedexData.enable))
            {
                dxData.disable = jalbedexData.enable.Equals("Yes") ? "false" : "true";
            }
        }

        /// <summary>
        /// Processes the task's CSV files one at a time; each file's outcome is added to msg as a
        /// failure, or as a success or warning summary followed by any debug details.
        /// </summary>
        protected void ParseData(Func<IEnumerable<DXCsv>, IEnumerable<DXData>> callback, ref List<StatusMessage> msg, bool preserveDisable)
        {
            if (csv != null && csv.Any())
            {
                foreach (string _file in csv)
                {
                    // The license count is looked up for the folder that holds each CSV file, so
                    // files in different folders can have different quotas.
                    int licCount = License.GetIOCount(Path.GetDirectoryName(_file));

                    // A missing file is skipped without any message.
                    if (File.Exists(_file)) // Ensure that we do not try to read non-existing path.
                    {
                        try
                        {
                            //Create for capturing all the error lines while reading data.
                            HashSet<int> errorLines = new();
                            HashSet<string> missingParams = new();

                            // FileShare.ReadWrite lets the file be read while another process has
                            // it open for writing, and the encoding is detected from the file
                            // itself.
                            using (StreamReader reader = new(new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), JsonFile.DetectEncoding(_file)))
                            {
                                // Debug messages are gathered here and appended to msg only after
                                // the summary message for the file.
                                List<StatusMessage> errorMsg = new();

                                // Headers are lowercased, trimmed and have spaces replaced with
                                // underscores before matching, so "Input Expression " matches
                                // input_expression. Rows whose fields are all blank or NUL are
                                // skipped, and malformed fields produce a debug message.
                                CsvConfiguration csvConfig = new(CultureInfo.InvariantCulture)
                                {
                                    PrepareHeaderForMatch = args => args.Header?.ToLower().Trim().Replace(" ", "_"),
                                    ShouldSkipRecord = args => args.Row.Parser.Record.All(x => string.IsNullOrWhiteSpace(x) || x == "\0"),
                                    MissingFieldFound = args =>
                                    {
                                        //Ignore missing field found for the first column
                                        if (args.Index != 0)
                                        {
                                            // A short row is recorded by its parser row number
                                            // unless the missing field is the first column.
                                            errorLines.Add(args.Context.Parser.Row);
                                        }
                                    },
                                    HeaderValidated = args =>
                                    {
                                        if (args.InvalidHeaders.Any())
                                        {
                                            //Ignore missing record is for column: description, default, disable
                                            List<string> columnName = args.InvalidHeaders.Select(x => x.Names[0]).ToList();
                                            foreach (string columnHeader in columnName)
                                            {
                                                // Missing description, default and disable columns
                                                // are accepted silently; any other missing header is
                                                // listed so that a debug message can say it falls
                                                // back to a default value.
                                                if (!columnHeader.Equals("description") &&
                                                    !columnHeader.Equals("default") &&
                                                    !columnHeader.Equals("disable")
                                                    )
                                                {
                                                    missingParams.Add(columnHeader);
                                                }
                                            }

                                            return;
                                        }

                                        return;
                                    },
                                    TrimOptions = TrimOptions.Trim,
                                    BadDataFound = args => { errorMsg.Add(new StatusMessage { Type = StatusType.Debug, Message = $"[dbug]Data file {_file}: Bad data found for field {args.Field} from raw record {args.RawRecord}." }); }
                                };

                                // The false argument means the CsvReader disposes the underlying
                                // reader when it is disposed.
                                using (CsvReader csv = new(reader, csvConfig, false))
                                {
                                    try
                                    {
                                        // Records are read as dynamic objects and round-tripped
                                        // through JSON into DXCsv, which maps each normalized
                                        // header to the property of that name.
                                        List<dynamic> rawData = csv.GetRecords<dynamic>().ToList();
                                        List<DXCsv> csvData = rawData.Select(x => (DXCsv)JsonConvert.DeserializeObject<DXCsv>(JsonConvert.SerializeObject(x))).ToList();

                                        ConvertJALBEDEXData(ref csvData, rawData);

                                        // The callback's result passes through RemoveDisable,
                                        // which appends it to dataVal, so the capping below works
                                        // on everything collected so far for this task.
                                        RemoveDisable(callback?.Invoke(csvData)?.ToList() ?? default, preserveDisable);

                                        // regIOs is the quota still free: with a license count of
                                        // 100 and 90 entries already registered, it is 10.
                                        int regIOs = licCount - tagsRegistered;
                                        int droppedIOs = 0;

                                        // A negative remaining quota skips both capping steps, so
                                        // droppedIOs stays 0 and no license warning is raised.
                                        if (regIOs > -1) // Tags addition has not reached license limit, continue to limiter.
                                        {
                                            // With disabled entries already removed, the list is
                                            // simply cut: 15 entries and a regIOs of 10 keep the
                                            // first 10, drop 5 and add 10 to the counter. When
                                            // disabled entries are preserved, ReducedToIOCount
                                            // trims only enabled ones.
                                            if (!preserveDisable && (dataVal.Count > regIOs)) // Cap the tags exceeded the limit if the disable tags are removed.
                                            {
                                                droppedIOs = dataVal.Count - regIOs;

                                                dataVal = dataVal.Take(regIOs).ToList();
                                                tagsRegistered += dataVal.Count;
                                            }
                                            else // Cap the enabled tags exceeded the limit.
                                            {
                                                droppedIOs = ReducedToIOCount(regIOs);
                                            }
                                        }

                                        // The license warning appears only when at least one entry
                                        // was dropped.
                                        if (droppedIOs > 0)
                                        {
                                            msg.Add(new StatusMessage()
                                            {
                                                Type = StatusType.Warning,
                                                Message = $"The licensed quota is {licCount}, please increase license limit or reduce the configured entries in {id}.\n" +
                                                $"Number of entries ignored: {droppedIOs}"
                                            });
                                        }

                                        List<string> errorType = new();

                                        if (missingParams.Any())
                                        {
                                            errorType.Add($"Param(s) {string.Join(',', missingParams)} is not found. The missing param(s) will use default value(s).");
                                        }
                                        if (errorLines.Any())
                                        {
                                            errorType.Add($"There is less column in row(s) {string.Join(',', errorLines)}.");
                                        }
                                        if (errorType.Any())
                                        {
                                            errorMsg.Add(new StatusMessage { Type = StatusType.Debug, Message = $"[dbug]Data file {_file}:\n=> " + string.Join("\n=> ", errorType) });
                                        }
                                        // The count in the success message covers dataVal as a
                                        // whole, including entries kept from earlier files of the
                                        // same task.
                                        if (dataVal.Any())
                                        {
                                            msg.Add(new StatusMessage
                                            {
                                                Type = StatusType.Success,
                                                Message = $"Retrieved {dataVal.Count()} from data file {_file} for {id}."
                                            });
                                        }
                                        else
                                        {
                                            msg.Add(new StatusMessage
                                            {
                                                Type = StatusType.Warning,
                                                Message = "Data file " + _file + " does not contain any data."
                                            });
                                        }

                                        if (errorMsg.Any())
                                        {
                                            msg.AddRange(errorMsg);
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // Errors while reading or converting records are reported
                                        // for this file, and the loop moves on to the next file.
                                        msg.Add(new StatusMessage
                                        {
                                            Type = StatusType.Failed,
                                            Message = $"Data file {_file}: {ex.Message}",
                                        });
                                    }
                                }
                            }
                        }
                        catch (IOException) // singled thrown if another proces is accessing the file with exclusive access
                        {
                            // An IOException while opening or reading is reported as a possible
                            // lock by another application.
                            msg.Add(new StatusMessage
                            {
                                Type = StatusType.Failed,
                                Message = "Failed to read data file " + _file + ". Please ensure that no other application is locking the file."
                            });
                        }
                        catch (Exception e)
                        {
                            // Any other failure reports the full exception text.
                            msg.Add(new StatusMessage
                            {
                                Type = StatusType.Failed,
                                Message = $"Failed to read data file {_file}.\n{e}"
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps the first iocount enabled entries and removes the enabled ones after them, leaving
        /// disabled entries in place. For example, iocount 2 with enable flags [true, false, true,
        /// true] removes the last entry, returns 1 and adds 2 to tagsRegistered.
        /// </summary>
        private int ReducedToIOCount(int iocount)
        {
            int tagCount = 0;
            int exceedAmt = 0;

            for (int i = 0; i < dataVal.Count; i++)
            {
                if (dataVal[i].enable)
                {
                    if (++tagCount > iocount)
                    {
                        // Decrementing i after RemoveAt keeps the loop on the entry that shifted
                        // into this position.
                        dataVal.RemoveAt(i--);
                        exceedAmt++;
                    }
                }
            }

            tagsRegistered += (tagCount - exceedAmt);

            return exceedAmt;
        }

        // preserveDisable = true to preserve disabled tags
        private void RemoveDisable(List<DXData> dataVal, bool preserveDisable)
        {
            // The parameter shadows the field: disabled entries are removed from the incoming
            // list, which is then appended to this.dataVal.
            if (!preserveDisable)
            {
                for (int i = 0; i < dataVal.Count; i++)
                {
                    if (!dataVal[i].enable)
                    {
                        dataVal.RemoveAt(i--);
                    }
                }
            }

            this.dataVal.AddRange(dataVal);
        }
    }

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

        public DriverConfigTask() : base() { }

        public DriverConfigTask(DriverConfigTaskJson src, string srcPath, string moduleId, ref List<StatusMessage> msg) : base(src, srcPath, moduleId, ref msg)
        {
            url = src.url;
            readOnly = src.readOnly ?? false;

            triggerObj = new Trigger();

            // tagList is built after the base constructor has parsed and capped the data, so it
            // lists exactly the kept entries with their names and defaults.
            tagList = dataVal.Select(x => new TagDef { name = x.name, @default = x.@default }).ToList();
            @default = src.@default;
            role = src.role ?? "";

            // A missing role has already become an empty string here; an invalid role name is
            // reported as failed but is still kept in role.
            if (!Common.IsNoRole(role) && !Common.IsValidRoleName(role))
            {
                msg.Add(new StatusMessage
                {
                    Type = StatusType.Failed,
                    Message = $"Invalid role name '{role}' — a role must be a single plain name (no / \\ .. + # : * ? \" < > |)."
                });
            }

            try
            {
                // The minimum of 10 is passed to Register, and a registration failure is reported
                // rather than thrown.
                triggerObj.Register(src.trigger, minimum: 10);
            }
            catch (Exception e)
            {
                msg.Add(new StatusMessage { Type = StatusType.Failed, Message = $"Failed to register trigger(s).\n{e}." });
            }
        }

        public override void ImportIGXtoDX(DXCsv dxData, JALBEDEXDriverPayload jalbedexData)
        {
            base.ImportIGXtoDX(dxData, jalbedexData);

            if (!String.IsNullOrWhiteSpace(jalbedexData.input_expression))
            {
                // The input expression is copied into scale only when the row type is
                // DriverConfigDataCsv; other row types get just the base enable handling.
                if (dxData is DriverConfigDataCsv extendDxData)
                {
                    extendDxData.scale = jalbedexData.input_expression;
                }
            }
        }
    }

    public abstract class HistorianConfigTask<DXTask, DXCsvData, DXCsv> : BaseConfigTask<DXTask, DXCsvData, DXCsv>
        where DXTask : IConfigTask<DXTask>
        where DXCsvData : IConfigData<DXCsvData>, new()
        where DXCsv : BaseConfigDataCsv
    {
        public string url { get; set; }
        public Trigger triggerObj { get; set; }

        public HistorianConfigTask() : base() { }

        public HistorianConfigTask(HistorianConfigTaskJson src, string srcPath, string moduleId, ref List<StatusMessage> msg) : base(src, srcPath, moduleId, ref msg)
        {
            // The URL is resolved from the config path through Common.GetDataPathFromConfigPath,
            // with "data" as the default folder.
            url = Common.GetDataPathFromConfigPath(src.url, srcPath, defaultFolder: "data");
            triggerObj = new Trigger();

            SetTrigger(src.trigger, ref msg);
        }

        /// <summary>
        /// Because the constructor calls this method, an override runs before the constructor body
        /// of any further derived class, so it must not rely on fields that constructor sets.
        /// </summary>
        protected virtual void SetTrigger(object trigger, ref List<StatusMessage> msg)
        {
            try
            {
                triggerObj.Register(trigger, minimum: 10);
            }
            catch (Exception e)
            {
                msg.Add(new StatusMessage { Type = StatusType.Failed, Message = $"Failed to register trigger(s).\n{e}." });
            }
        }
    }
}
