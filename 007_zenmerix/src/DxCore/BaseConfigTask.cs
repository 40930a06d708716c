/*
 * Builds a configuration task from its JSON form. The constructor copies the task settings and
 * resolves each data source to a CSV path. ParseData then reads each file with CsvHelper into
 * DXCsv rows, and a converter turns those rows into DXData entries, which AddData filters into
 * dataVal. Problems are appended to the shared msg list as StatusMessage entries rather than
 * thrown.
 */
using CsvHelper;
using CsvHelper.Configuration;
using Newtonsoft.Json;

namespace TORDEVAN;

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
  public List<DXData> dataVal { get; set; }
  public List<string> dataList { get; set; }
  public int index { get; set; }

  /// <summary>
  /// Static, so it is shared by every instance of the same constructed generic type; only
  /// RemoveOverflow raises it.
  /// </summary>
  private static int dataIndex;
  public int configIndex { get; set; }

  public string uniqueTaskId { get; set; }

  public BaseConfigTask()
  {
  }

  public BaseConfigTask(BaseConfigTaskJson src, String srcPath, String moduleId, ref List<StatusMessage> msg, bool preserveDisable = false)
  {
    this.enable = src.enable;
    this.watchdog = src.watchdog;
    this.id = src.id;
    this.desc = src.desc;
    this.csv = new();
    this.dataVal = new();

    if (src is not null)
    {
      {
        if (src.data is not null && src.data.Any())
        {
          // Each source is resolved relative to the config file's directory.
          src.data.ForEach(a => csv.Add(Common.GetDataFilePath(a["source"], srcPath, "data", Path.GetDirectoryName(srcPath))));
        }
        else
        {
          // A task with id "default" may have no data, so no failure is reported for it.
          if (this.id != "default")
            msg.Add(new() { Type = StatusType.Failed, Message = $"No valid data configuration found for {(string.IsNullOrWhiteSpace(this.id) ? "(no-id)" : this.id)}." });
        }

        this.ParseData(x => x.Select(d =>
          {
            // An entry is enabled when its disable column is blank or "false" in any case, so
            // "FALSE" enables it and "no" disables it.
            return new DXData()
            {
              name = d.name,
              idx = d.idx,
              enable = string.IsNullOrWhiteSpace(d.disable) || d.disable.ToLower().Equals("false"),
              moduleId = moduleId,
              taskId = this.id,
              taskUniqueId = this.uniqueTaskId

            };
          }), ref msg, preserveDisable);

        this.dataList = this.dataVal.Select(d => d.name).ToList();
      }
    }
  }

  /// <summary>
  /// Keeps the first size enabled entries and removes later enabled ones. With size 2 and flags
  /// T,F,T,T, the last entry is removed, dataIndex grows by 2 and 1 is returned.
  /// </summary>
  private int RemoveOverflow(int size)
  {
    var enabledCount = 0;
    var overflow = 0;
    for (int i = 0; i < this.dataVal.Count; i++)
    {
      if (this.dataVal[i].enable)
      {
        if (++enabledCount > size)
        {
          this.dataVal.RemoveAt(i--);
          overflow++;
        }
      }
    }
    dataIndex += (enabledCount - overflow);

    return overflow;
  }

  private void AddData(List<DXData> data, bool preserveDisable)
  {
    // Unless disabled rows are to be kept, they are removed from the caller's list itself before
    // it is appended.
    if (!preserveDisable)
    {
      for (int i = 0; i < data.Count; i++)
      {
        if (!data[i].enable)
          data.RemoveAt(i--);
      }
    }
    this.dataVal.AddRange(data);
  }

  private void ParseData(Func<IEnumerable<DXCsv>, IEnumerable<DXData>> convert, ref List<StatusMessage> msg, bool preserveDisable)
  {
    // A ref parameter cannot be captured by the CsvHelper callbacks below, so a local copy of the
    // same list reference is used.
    var messages = msg;
    foreach (var path in this.csv)
    {
      using (var reader = new StreamReader(path))
      {
        String file = new FileInfo(path).Name;

        HashSet<int> badIdx = new();
        HashSet<string> blankFields = new();
        // Headers are matched lowercased, trimmed and with spaces turned into underscores, so "
        // Tag Name" matches tag_name. Rows whose fields are all blank or "\0" are skipped.
        CsvConfiguration config = new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
        {
          TrimOptions = TrimOptions.Trim,
          BadDataFound = o => messages.Add(new() { Type = StatusType.Debug, Message = $"[dbug]Data file {file}: Bad data found for field {o.Field} from raw record {o.RawRecord}." }),
          MissingFieldFound = c =>
          {
            if (c.Index != 0)
              badIdx.Add(c.Context.Parser.Row);
          },
          HeaderValidated = h =>
          {
            if (h.InvalidHeaders.Any())
            {
              foreach (var header in h.InvalidHeaders.Select(h => h.Names[0]))
              {
                if (!header.Equals("description") && !header.Equals("default") && !header.Equals("disable"))
                {
                  blankFields.Add(header);
                }
              }
            }
          },
          PrepareHeaderForMatch = h => h.Header?.ToLower().Trim().Replace(" ", "_"),
          ShouldSkipRecord = e => e.Row.Parser.Record.All(x => string.IsNullOrWhiteSpace(x) || x == "\0"),

        };

        CsvReader csvReader = new(reader, config);
        var records = csvReader.GetRecords<DXCsv>();

        // GetRecords is lazy, so rows and the header callbacks are only read here, while the
        // reader is open and before blankFields is checked.
        this.AddData(convert(records).ToList(), preserveDisable);

        if (blankFields.Any())
        {
          messages.Add(new() { Type = StatusType.Warning, Message = $"Data file {file}: The following data header(s) do not exist or missing from the data file. Any reference using the missing header(s) will be empty/default/unavailable.\n{String.Join(", ", blankFields)}" });
        }

        messages.Add(new() { Type = StatusType.Debug, Message = $"[dbug]Data file {file}: {dataIndex} data registered." });

      }
    }
  }

  public virtual void ConvertJALBEDEXData(ref List<DXCsv> csvData, List<object> rawData)
  {
    // Raw objects are round-tripped through JSON into typed payloads and paired with rows by
    // index, so rawData needs at least as many items as csvData.
    List<JALBEDEXDriverPayload> jalbedexData = rawData.Select(x => (JALBEDEXDriverPayload)JsonConvert.DeserializeObject<JALBEDEXDriverPayload>(JsonConvert.SerializeObject(x))).ToList();
    for (int i = 0; i < csvData.Count; i++)
    {
      this.ImportIGXtoDX(csvData[i], jalbedexData[i]);
    }
  }

  public virtual void ImportIGXtoDX(DXCsv dxData, JALBEDEXDriverPayload jalbedexData)
  {
    // Only fills a blank disable: a payload enable of "Yes" (case-sensitive) gives "false", and
    // any other non-blank value gives "true".
    if (string.IsNullOrWhiteSpace(dxData.disable) && !string.IsNullOrWhiteSpace(jalbedexData.enable))
      dxData.disable = jalbedexData.enable.Equals("Yes") ? "false" : "true";
  }

  public abstract DXTask Create(object src, String srcPath, String moduleId, ref List<StatusMessage> msg);
}
