/*
 * Keeps a module's JSON configuration file, and any CSV tables it names, in step with a tag
 * connection. After the connection comes up, Init reads the file into a flat list of path/value
 * entries, publishes their values and metadata, registers for get/set names and starts file
 * watchers. OnData answers get requests, including paged CSV reads, and passes set requests
 * through Set to WriteJson. WriteJson edits the JSON file or rewrites the CSV files through
 * temporary copies, and the cached rows are patched in place. File watchers call Init again when a
 * tracked file changes or is renamed, and Disconnect compacts the CSV files before announcing the
 * module as no longer alive.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using CsvHelper.Configuration;
using CsvHelper;
using System.Globalization;
using System.Text;

namespace TORDEVAN
{
  /// <summary>
  /// One instance serves one configuration file. Every entry path starts with that file's name,
  /// such as "app.json/a.b", and every published name is built as a kind prefix plus
  /// "projectName/processName" plus that path.
  /// </summary>
  public class ConfigTag
  {
    /// <summary>
    /// Tag connection handed in by the caller. It receives forwarded "$tordevan.command" values and
    /// JSON-change notices, and its status object carries all log output from this class.
    /// </summary>
    private Tag statusManager;
    private static string MODULE { get { return Module.ProcessName; } }

    /// <summary>
    /// Path of the config file. Init does nothing while it is empty, and FileRenamed repoints it
    /// when the file is renamed on disk.
    /// </summary>
    private string filename = "";
    private string projectName = "";
    /// <summary>
    /// Cache of every entry read by Tag(): one whole-file entry, one per JSON leaf, and one per CSV
    /// row. Get requests are answered from it, and WriteJson patches CSV rows in it directly.
    /// </summary>
    private List<ConfigTagValue> configTags = new List<ConfigTagValue>();
    /// <summary>
    /// Links each "$csv" entry's JSON path to the resolved CSV file it names. When several entries
    /// name the same file, a CSV update made through one of them is mirrored to the others.
    /// </summary>
    private List<MapPath> mapPaths = new List<MapPath>();
    private class MapPath
    {
      public string PhysicalPath { get; set; }
      public string JsonPath { get; set; }
    }
    /// <summary>
    /// A second connection opened under the project name "$editor". Every value, metadata, reply
    /// and subscription of this class goes through it.
    /// </summary>
    private Tag editorManager;

    private List<FileSystemWatcher> watcher = new List<FileSystemWatcher>();
    /// <summary>
    /// Last write time in UTC of each watched file, keyed by full path. FileChanged uses it to drop
    /// change events that do not move the write time forward.
    /// </summary>
    private Dictionary<string, DateTime> watchFiles = new Dictionary<string, DateTime>();
    /// <summary>
    /// Serialises the watcher callbacks, which can arrive on different threads and both run Init.
    /// </summary>
    private readonly object watchLock = new object();

    /// <summary>
    /// The project name is taken from the caller's connection options before Connect replaces it
    /// with "$editor" on a copy. The task returned by Connect is not awaited, so loading happens
    /// later in OnConnect.
    /// </summary>
    public ConfigTag(string filename, Tag tagManager)
    {
      this.filename = filename;
      statusManager = tagManager;
      projectName = tagManager.connector.option.projectName;
      Connect(tagManager.connector.option);
    }
    internal Task<bool> Connect(ConnectorOption option)
    {
      // The options are copied so that the caller's connection keeps its own project name.
      ConnectorOption opt = new ConnectorOption(option);
      opt.projectName = "$editor";
      editorManager = new Tag();
      return editorManager.Connect(opt, OnData, OnConnect);
    }

    public void Disconnect()
    {
      // Compacts the CSV files first, while filename and configTags still point at them.
      WriteCsv();
      // Publishes a metadata record whose Alive is false under the module path. Init published the
      // matching record with Alive true.
      if(editorManager != null) editorManager.Set(new TagData("$cfg.meta/" + projectName + "/" + Module.ProcessName, DateTime.UtcNow, new ConfigMeta() { Alive = false }));
      if(editorManager != null) editorManager.Disconnect();
      editorManager = null;
      filename = "";
      projectName = "";
    }

    /// <summary>
    /// Only the file name is kept, for example "C:\cfg\app.json" gives "app.json". It becomes the
    /// first segment of every entry path.
    /// </summary>
    private static string RootObj(string filename)
    {
      return Path.GetFileName(filename);
    }

    /// <summary>
    /// A name that is not fully qualified is resolved against the folder of the reference file. For
    /// example, "data/t.csv" with the reference "/opt/cfg/app.json" gives "/opt/cfg/data/t.csv".
    /// </summary>
    private static string GetFullPath(string name, string reference)
    {
      return Path.GetFullPath( Path.IsPathFullyQualified(name) ? name : Path.Combine(Path.GetDirectoryName(reference), name) );
    }

    /// <summary>
    /// Every transition to Connected, including a reconnect, reloads the file and republishes
    /// everything. Other states are ignored.
    /// </summary>
    private void OnConnect(ConnectionState state,string server)
    {
      if(state == ConnectionState.Connected)
      {
        Init();
      }
    }

    /// <summary>
    /// Handles values that arrive for the registered names. It forwards commands, applies sets,
    /// answers paged CSV reads and plain gets, and sends all answers in one batch addressed to the
    /// requester.
    /// </summary>
    public void OnData(List<TagData> data,string topicSrc,string topicDst)
    {
      // Joins Topic back into Name so that the prefix tests below see whole names.
      FullNames(data);
      if(data != null && data.Any() && configTags != null && configTags.Any())
      {
        // With project "proj" and process "proc", module is "proj/proc" and prefix is
        // "proj/proc/app.json".
        string module = projectName + "/" + MODULE;
        string prefix = module + "/" + Path.GetFileName(filename);

        List<TagData> tagVals = new List<TagData>();

        // The command is taken out of data so that it is not also treated as a config set.
        List<TagData> cmds = data.Where(x => x.Name == "$cfg.set/" + module + "/$tordevan.command").ToList();
        if(cmds != null && cmds.Any())
        {
          // Hands commands on to the status connection, under the bare name "$tordevan.command".
          statusManager?.OnData(cmds.Select(x => new TagData("$tordevan.command",x.Timestamp,x.Value)).ToList(), topicSrc, topicDst);
          cmds.ForEach(x => data.Remove(x));
        }

        List<ConfigTagValue> updatedTags = null;
        // Strips "$cfg.set/proj/proc/" so that what remains, such as "app.json/a.b", matches entry
        // paths in configTags.
        List<TagData> vals = data.Where(x => x.Name.StartsWith("$cfg.set/" + prefix)).Select(x => new TagData(x.Name.Substring( ("$cfg.set/" + module + "/").Length ),x.Timestamp,x.Value)).ToList();
        if(vals != null && vals.Any())
        {
          updatedTags = Set(vals,topicSrc);
        }

        // Paged CSV read. A name like "$cfg.get/proj/proc/app.json/t.$csv/10@2" asks for page 2
        // with 10 rows per page.
        data.Where(x => x.Name.StartsWith("$cfg.get/" + prefix + "/")).Where(x => Regex.IsMatch(x.Name,@"\.\$csv/\d+@\d+$")).Select(x => x.Name.Substring( ("$cfg.get/" + module + "/").Length )).ToList().ForEach(x =>
        {
          int delimIdx = x.LastIndexOf('/');
          int atIdx = x.LastIndexOf('@');
          // The page size lies between the last '/' and the last '@', and the page number follows
          // the '@'. In the example above they are 10 and 2.
          int pageSize = Convert.ToInt32( x.Substring(delimIdx + 1, atIdx - delimIdx - 1) );
          int pageIdx = Convert.ToInt32( x.Substring(atIdx + 1) );
          // Pages are numbered from 1. A page size or page number of zero produces no reply.
          if(pageSize > 0 && pageIdx > 0)
          {
            // Keeps the trailing '/', such as "app.json/t.$csv/", so that only the row entries of
            // that table match.
            string requestTag = x.Substring(0, delimIdx + 1);
            // Re-reads the file from disk rather than using configTags. Page 2 of size 10 selects
            // Index 11 through 20. Index 0 is the header row, so it falls in no page.
            List<object> objVals = Tag(filename)
              .Where(t => t.Path.StartsWith(requestTag))
              .Where(t => t.Index >= (pageSize * (pageIdx - 1)) + 1)
              .Where(t => t.Index <= (pageSize * pageIdx))
              .OrderBy(t=> t.Index)
              .Select(t => t.Value)
              .ToList();
            if(objVals != null && objVals.Any())
            {
              // The reply name repeats the request, including the "10@2" suffix, and the value
              // holds the rows joined by newlines.
              string vpath = "$cfg.val/" + module + "/" + x;
              string vval = string.Join('\n',objVals);
              tagVals.Add(new TagData(vpath,DateTime.UtcNow,vval));
            }
          }
        });

        // Every other get under the file is answered from the cache, by exact path match. A path
        // with no entry gets no reply.
        List<string> getRequest = data.Where(x => x.Name.StartsWith("$cfg.get/" + prefix + "/")).Where(x => !Regex.IsMatch(x.Name,@"\.\$csv/\d+@\d+$")).Select(x => x.Name.Substring( ("$cfg.get/" + module + "/").Length )).ToList();
        if(getRequest != null && getRequest.Any())
        {
          List<TagData> v = configTags.Where(x => getRequest.Contains(x.Path)).Select(x => new TagData("$cfg.val/" + module + "/" + x.Path,DateTime.UtcNow,x.Value)).ToList();
          if(v != null && v.Any())
          {
            tagVals.AddRange(v);
          }
        }

        // Replies are sent unretained and addressed to topicSrc, the sender of the request.
        if(tagVals.Any()) editorManager?.Set(tagVals, new SetOption{retain=false,pubToTargetedReceriver=topicSrc,rawValueAsPayload=false});
        if(updatedTags != null)
        {
          // A changed JSON value or whole file is reported to the status connection, with the file
          // prefix as the value.
          if(updatedTags.Any(x => x.Source == ConfigSource.JsonFile || x.Source == ConfigSource.Json))
          {
            statusManager?.OnData(new List<TagData>{ new TagData(Common.ConfigTag(ModuleType._BuiltInFirst, "json"), DateTime.UtcNow, prefix) }, topicSrc, topicDst);
          }
        }
      }
    }

    /// <summary>
    /// Reloads everything from disk. It republishes values and metadata, re-registers names and
    /// rebuilds the watchers, and it runs on connect and from the file watchers.
    /// </summary>
    private void Init()
    {
      if(string.IsNullOrEmpty(filename)) return;
      string module = projectName + "/" + MODULE;

      // Replaces the cache wholesale, which drops any CSV rows that WriteJson patched in.
      configTags = Tag(filename);

      if(configTags != null && configTags.Any())
      {
        // ReadJson produces one JsonFile entry, so only the whole document text is published here,
        // under "$cfg.val/proj/proc/app.json".
        var nv = configTags.Where(x => x.Source == ConfigSource.JsonFile)
          .Select(x => new TagData("$cfg.val/" + module + "/" + x.Path, x.Time, Convert.ToString(x.Value) ));
        if(editorManager != null) editorManager.Set(nv.ToList());
        List<string> plist = new List<string>();
        // Registers the command name, the file path itself, and "/#" names below it for sets and
        // gets. Element paths and CSV page requests fall under the "/#" names.
        plist.AddRange( configTags.Where(x => x.Source == ConfigSource.JsonFile).Select(x => "$cfg.set/" + module + "/" + "$tordevan.command") );
        plist.AddRange( configTags.Where(x => x.Source == ConfigSource.JsonFile).Select(x => "$cfg.set/" + module + "/" + x.Path) );
        plist.AddRange( configTags.Where(x => x.Source == ConfigSource.JsonFile).Select(x => "$cfg.set/" + module + "/" + x.Path + "/#") );
        plist.AddRange( configTags.Where(x => x.Source == ConfigSource.JsonFile).Select(x => "$cfg.get/" + module + "/" + x.Path + "/#") );
        if(editorManager != null) editorManager.Register(plist,OnChangeEnum.Any);
        // Watchers are started only when the file produced entries.
        Watch();
      }

      // Metadata is published for the module, the JSON file and each CSV table.
      List<ConfigMeta> meta = Meta(configTags, projectName, filename);
      if(meta != null && meta.Any())
      {
        var nm = meta.Select(x => new TagData("$cfg.meta/" + x.Path, x.Time??DateTime.UtcNow, JsonConvert.SerializeObject(x)));
        if(editorManager != null) editorManager.Set(nm.ToList());
      }
    }

    /// <summary>
    /// Builds one schema record for the module, one for the JSON file and one for each CSV table,
    /// all from templates embedded as resources. A missing template leaves out its records.
    /// </summary>
    private static List<ConfigSchema> Schema(List<ConfigTagValue> tags, string projectName)
    {
      List<ConfigSchema> schemas = new List<ConfigSchema>();
      if(tags != null && tags.Any())
      {
        string module = projectName + "/" + MODULE;

        // The same "json" template serves both the module record and the file record. Only its
        // "{mode}" placeholder differs.
        string moduleSchema = Schema("json", new Dictionary<string, string>{ { "{mode}", "module" } });
        if(!string.IsNullOrEmpty(moduleSchema))
        {
          List<ConfigSchema> mSchemas = tags.Where(x => x.Source == ConfigSource.JsonFile).Select(x =>
          new ConfigSchema{ Type = ConfigSource.JsonFile, Path = module, Schema = moduleSchema }).ToList();
          if(mSchemas != null && mSchemas.Any())
          {
            schemas.AddRange( mSchemas );
          }
        }
        string jsonSchema = Schema("json", new Dictionary<string, string>{ { "{mode}", "json" } });
        if(!string.IsNullOrEmpty(jsonSchema))
        {
          List<ConfigSchema> jSchemas = tags.Where(x => x.Source == ConfigSource.JsonFile).Select(x =>
          new ConfigSchema{ Type = ConfigSource.JsonFile, Path = module + "/" + x.Path, Schema = jsonSchema }).ToList();
          if(jSchemas != null && jSchemas.Any())
          {
            schemas.AddRange( jSchemas );
          }
        }
        string csvSchema = Schema("csv", null);
        if(!string.IsNullOrEmpty(csvSchema))
        {
          var schema = JsonFile.DeserializeObject<ConfigSchemaCsv>(csvSchema,true);
          if(schema != null && schema.properties != null && schema.properties.columns != null)
          {
            // $state is inserted at index 0 first and $row at index 0 after it, so the columns run
            // "$row, $state, …". This matches the header prefix that ReadCsv adds.
            schema.properties.columns.Insert(0,new ConfigSchemaCsvColumn
            {
              field = "$state",
              label = "$state",
              type = "string",
              width = "50px",
              required = false,
              invisible = true,
            });
            schema.properties.columns.Insert(0,new ConfigSchemaCsvColumn
            {
              field = "$row",
              label = "$row",
              type = "number",
              width = "50px",
              required = false,
              invisible = true,
            });
            csvSchema = JsonFile.SerializeObject(schema, Formatting.Indented);
          }
          // Each CSV table, which is an entry marked CsvFileName, gets the extended CSV schema
          // under its own path.
          List<ConfigSchema> csvSchemas = tags.Where(x => x.Source == ConfigSource.CsvFileName).Select(x =>
          new ConfigSchema{ Type = ConfigSource.CsvFileName, Path = module + "/" + x.Path, Schema = csvSchema }).ToList();
          if(csvSchemas != null && csvSchemas.Any())
          {
            schemas.AddRange( csvSchemas );
          }
        }
      }
      return schemas;
    }

    /// <summary>
    /// Loads the resource "&lt;entry assembly name&gt;.res.&lt;type&gt;-schema.json" as UTF-8. It
    /// returns null when no such resource exists.
    /// </summary>
    private static string Schema(string type, Dictionary<string,string> replacement)
    {
      Assembly assembly = Assembly.GetEntryAssembly ();
      string assemblyName = assembly.GetName().Name;
      string name = assemblyName + ".res." + type + "-schema.json";
      using (Stream stream = assembly.GetManifestResourceStream (name))
      {
        // A missing resource returns null, and callers treat that as having no schema.
        if(stream == null) return null;
        byte[] buffer = new byte[stream.Length];
        stream.Read (buffer, 0, buffer.Length);
        string s = System.Text.Encoding.UTF8.GetString (buffer,0,buffer.Length);
        // Each key is replaced literally, everywhere it occurs, in dictionary order.
        if(replacement != null && replacement.Any())
        {
          foreach(var x in replacement)
          {
            s = s.Replace(x.Key,x.Value);
          }
        }
        return s;
      }
    }

    /// <summary>
    /// Builds the metadata list in a fixed order: the module record first, then the JSON file, then
    /// the CSV tables. Each record takes its schema by exact path from Schema.
    /// </summary>
    private static List<ConfigMeta> Meta(List<ConfigTagValue> tags, string projectName, string filename, string obsoletePath = null)
    {
      List<ConfigMeta> meta = new List<ConfigMeta>();
      if(tags != null && tags.Any())
      {
        var module = projectName + "/" + MODULE;
        var schemas = Schema(tags, projectName);
        var title = Module.ProductName;
        var icon = Module.ProcessIconBase64;
        var time = File.GetLastWriteTimeUtc(Module.ProcessPath);
        // One record per CSV table. Its parent is the JSON file, and its time is the CSV file's
        // write time, or null if the file is missing.
        var child =  tags.Where(x => x.Source == ConfigSource.CsvFileName).Select(x => {
          string csvPath = (string)x.Value;
          // A relative CSV name that does not exist as given is looked up next to the config file.
          if(!File.Exists(csvPath) && !Path.IsPathRooted(csvPath))
          {
            csvPath = Path.Combine(Path.GetDirectoryName(filename), csvPath);
          }
          // Row, a few lines below, becomes the highest row index among the cached rows of that
          // table, which counts the data rows including any blank ones.
          var schema = schemas.Where(s => s.Path == module + "/" + x.Path).ToList()[0];
          return new ConfigMeta{
            Project = projectName,
            Parent = module + "/" + Path.GetFileName(filename),
            Name = Path.GetFileName(csvPath),
            Path = module + "/" + x.Path,
            Time = File.Exists(csvPath) ? File.GetLastWriteTimeUtc(csvPath) : (DateTime?)null,
            Row = tags.Where(csv => csv.Source == ConfigSource.Csv)
              .Where(csv => csv.Path.StartsWith(x.Path + "/"))
              .Max(csv => csv.Index),
            Type = "csv",
            Icon = null,
            Children = null,
            Schema = schema
          };
        }).ToList();
        // The JSON file record lists the CSV table paths as its children.
        var json =  tags.Where(x => x.Source == ConfigSource.JsonFile).Select(x => {
          var schema = schemas.Where(s => s.Path == module + "/" + x.Path).ToList()[0];
          return new ConfigMeta{
            Project = projectName,
            Parent = module,
            Name = Path.GetFileName(filename),
            Path = module + "/" + x.Path,
            Time = File.Exists(filename) ? File.GetLastWriteTimeUtc(filename) : (DateTime?)null,
            Row = null,
            Type = "json",
            Icon = null,
            Children = child?.Select(c => c.Path).ToList(),
            Schema = schema
          };
        }).ToList();
        // The module record uses the product name, the process icon and the executable's write
        // time. It is the only record sent with Alive true.
        var schemaModule = schemas.Where(s => s.Path == module).ToList()[0];
        meta.Add(new ConfigMeta {
          Project = projectName,
          Parent = null,
          Name = title,
          Path = module,
          Time = time,
          Row = null,
          Type = "module",
          Icon = icon,
          Children = null,
          Alive = true,
          Schema = schemaModule
        });
        if(json != null && json.Any()) meta.AddRange(json);
        if(child != null && child.Any()) meta.AddRange(child);
      }
      return meta;
    }

    /// <summary>
    /// Reads the JSON entries, then pulls in the rows of every CSV table named by a non-empty
    /// string leaf whose path ends in ".$csv", such as "app.json/t.$csv".
    /// </summary>
    private List<ConfigTagValue> Tag(string filename)
    {
      string rootObj = RootObj(filename);
      List<ConfigTagValue> vals = ReadJson(filename, rootObj);
      if(vals != null && vals.Any())
      {
        List<ConfigTagValue> csvTags = new List<ConfigTagValue>();
        // Only string values are treated as file names. An empty string leaves the entry as
        // ordinary JSON.
        vals.Where(x => x.Path.EndsWith(".$csv")).Where(x => x.Type == typeof(string)).Where(x => !string.IsNullOrEmpty((string)x.Value)).ToList().ForEach( x =>
        {
          // The entry is changed in place, so it stays in vals but is now handled as a table
          // reference.
          x.Source = ConfigSource.CsvFileName;

          string refFile = filename;
          string csvFilename = GetFullPath((string)x.Value, refFile);

          List<ConfigTagValue> ts = ReadCsv(csvFilename, x.Path);
          if(ts != null && ts.Any())
          {
            csvTags.AddRange(ts);
            // Any earlier mapping for this JSON path is dropped first, so that a reload does not
            // leave duplicates.
            mapPaths.RemoveAll(m => m.JsonPath == x.Path);
            mapPaths.Add(new MapPath{ JsonPath = x.Path, PhysicalPath = csvFilename});
          }
        });
        // The CSV rows are appended after every JSON entry.
        if(csvTags.Any()) vals.AddRange(csvTags);
      }
      return vals;
    }

    /// <summary>
    /// Returns null when the file is missing, and an empty list when it has no content.
    /// </summary>
    private static List<ConfigTagValue> ReadJson(string filename, string rootObj)
    {
      List<ConfigTagValue> vals = null;
      if(File.Exists(filename))
      {
        vals = new List<ConfigTagValue>();

        var s = Common.ReadFile(filename,Encoding.UTF8);
        if(!string.IsNullOrEmpty(s))
        {
          // The text passes through JsonFile.DeserializeJsonES6 before it is parsed.
          var j = JObject.Parse( JsonFile.DeserializeJsonES6(s) );

          var jstr = j.ToString();
          // The first entry holds the whole document under the bare file name. WriteJson writes
          // such a value back as the entire file.
          vals.Add(new ConfigTagValue{ Path = rootObj, Value = jstr, Source = ConfigSource.JsonFile, Time = File.GetLastWriteTimeUtc(filename) });
          // Each token without children becomes one entry, so empty objects and arrays count as
          // well. For example, {"a":{"b":1}} yields "app.json/a.b" with the value 1.
          vals.AddRange( j.SelectTokens("$..*").Where(x => !x.HasValues).Select(x => new ConfigTagValue{ Path = rootObj + "/" + x.Path, Value = x.ToObject<object>(), Source = ConfigSource.Json, Time = File.GetLastWriteTimeUtc(filename) }).ToList() );
        }
      }
      return vals;
    }

    /// <summary>
    /// Loads a CSV table as one entry per record, with the path "&lt;root&gt;/&lt;index&gt;" and
    /// Index set to the record number. Row 0 is the header.
    /// </summary>
    private static List<ConfigTagValue> ReadCsv(string filename, string rootObj)
    {
      List<ConfigTagValue> vals = null;

      // A missing file is first created from the CSV schema template.
      CreateCsv(filename);

      if(File.Exists(filename))
      {
        using(TextReader textreader = Common.ReadFileStream(filename,Encoding.UTF8))
        using(CsvParser parser = new CsvParser(textreader, new CsvConfiguration(CultureInfo.InvariantCulture){ IgnoreBlankLines = false}, false))
        {
          // The delimiter comes from the invariant-culture configuration and is reused when fields
          // are joined again.
          string delim = parser.Configuration.Delimiter;
          int rowIndex = 0;
          string[] row;
          while(parser.Read())
          {
            row = parser.Record;
            if(row == null) break;
            string val = "";
            // The header gets the two extra column names, so its columns line up with the data
            // rows below.
            if(rowIndex ==0)
            {
              val = "$row" + delim + "$state" + delim + CsvRecordToLine(row, delim);
            }
            else if(row.Length > 0)
            {
              // Data rows get their index and an empty state in front. Row 3 holding "a,b" becomes
              // "3,,a,b".
              val = $"{rowIndex}{delim}{delim}{CsvRecordToLine(row, delim)}";
            }

            if(vals == null) vals = new List<ConfigTagValue>();
            // Because IgnoreBlankLines is false, blank lines are still counted, so row indexes
            // match line positions.
            vals.Add(new ConfigTagValue{ Path = $"{rootObj}/{rowIndex}", Value = val, Source = ConfigSource.Csv, Index = rowIndex, Time = File.GetLastWriteTimeUtc(filename) });

            rowIndex++;
          }
        }
      }

      return vals;
    }

    /// <summary>
    /// Rebuilds a line from parsed fields. A field holding CR, LF or the delimiter is wrapped in
    /// double quotes.
    /// </summary>
    private static string CsvRecordToLine(string[] row, string delim)
    {
      return string.Join(delim,row.Select( r => r.Contains('\r') || r.Contains('\n') || r.Contains(delim) ? "\"" + r + "\"" : r ));
    }

    /// <summary>
    /// Starts one FileSystemWatcher per folder that holds the config file or one of its CSV files,
    /// and records each file's current write time.
    /// </summary>
    private void Watch()
    {
      // Earlier watchers and timestamps are cleared first, so a reload starts from the current
      // file set.
      Unwatch();

      // Keyed by the stored path, while FileChanged looks up e.FullPath. The two must be spelled
      // the same for events to match.
      watchFiles[filename] = File.GetLastWriteTimeUtc(filename);

      configTags.Where(x => x.Source == ConfigSource.CsvFileName).Select(x => GetFullPath((string)x.Value, filename)).ToList().ForEach(x =>
      {
        watchFiles[x] = File.GetLastWriteTimeUtc(x);
      });

      List<string> failed = new List<string>();
      // Files in the same folder share one watcher. The "*.*" filter reports every file there, and
      // the handlers filter by watchFiles.
      watchFiles.Select(x => new { filename = x.Key, lastWriteTimeUTC = x.Value }).GroupBy(x => Path.GetDirectoryName(x.filename)).ToList().ForEach(x =>
      {
        try{
          var w = new FileSystemWatcher(x.Key);
          w.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
          w.Changed += FileChanged;
          w.Renamed += FileRenamed;
          w.Error +=FileError;
          w.Filter = "*.*";
          w.EnableRaisingEvents = true;
          watcher.Add(w);
        }catch(Exception ex){
          // A failing folder is recorded with its files and the exception, and the remaining
          // folders are still watched.
          failed.Add($"{String.Join("\n",x.ToList())}\n{ex}");
        }
      });
      // All failures are reported together in one error log entry.
      if(failed.Any()) statusManager?.status.LogError("Failed to add file change monitoring for:\n" + string.Join("\n",failed));
    }

    /// <summary>
    /// Detaches the handlers before disposing each watcher, so that a disposed watcher does not
    /// call back into this object.
    /// </summary>
    private void Unwatch()
    {
      watcher?.ForEach(x =>
      {
        x.Changed -= FileChanged;
        x.Renamed -= FileRenamed;
        x.Error -= FileError;
        x.Dispose();
      });
      watcher.Clear();
      watchFiles.Clear();
    }

    private void FileChanged(object sender, FileSystemEventArgs e)
    {
      lock (watchLock)
      {
        var changedFilename = e.FullPath;
        // Only content changes to tracked files count. Events for other files in the same folder
        // are ignored.
        if(e.ChangeType == WatcherChangeTypes.Changed && watchFiles.ContainsKey(changedFilename))
        {
          // https://stackoverflow.com/questions/1764809/filesystemwatcher-changed-event-is-raised-twice
          var t = File.GetLastWriteTimeUtc(changedFilename);
          // A repeat event with an unchanged write time is dropped. Only a newer time reloads.
          if(t > watchFiles[changedFilename])
          {
            statusManager?.status?.LogInformation($"Config file {e.FullPath} changed.");
            watchFiles[changedFilename] = t;

            // Init runs while the lock is held and calls Watch, which replaces the watcher that
            // raised this event.
            Init();
          }
        }
      }
    }

    /// <summary>
    /// Handles a rename of a tracked file. If the main config file was renamed, filename follows
    /// the new path before Init reloads.
    /// </summary>
    private void FileRenamed(object sender, RenamedEventArgs e)
    {
      lock (watchLock)
      {
        var oldFilename = e.OldFullPath;
        // Lower-cased only for the ".tmp" test below. The new path stored in filename keeps its
        // original case.
        var newFilename = e.FullPath.ToLower();
        // Renames to names ending in ".tmp", in any case, are ignored, as are renames of untracked
        // files.
        if(!newFilename.EndsWith(".tmp") && watchFiles.ContainsKey(oldFilename))
        {
          statusManager?.status?.LogInformation($"Config file renamed from {e.OldFullPath} to {e.FullPath}.");
          // The comparison ignores case.
          if(string.Compare(filename,e.OldFullPath,true) == 0)
          {
            filename = e.FullPath;
          }

          Init();
        }
      }
    }

    /// <summary>
    /// Watcher errors are only logged. Watching is not restarted here.
    /// </summary>
    private void FileError(object sender, ErrorEventArgs e)
    {
      statusManager?.status.LogException(e.GetException(), "Error while monitoring file change.");
    }

    // TagData splits a name at its last '/' (Topic/Name); the config paths here are whole names.
    private static void FullNames(List<TagData> data)
    {
      // Changes the items in place. Topic "$cfg.set/proj/proc" with Name "x" becomes Name
      // "$cfg.set/proj/proc/x" with an empty Topic. An item whose Topic is already empty is left
      // alone, so a second call changes nothing.
      data?.Where(x => !string.IsNullOrEmpty(x.Topic)).ToList().ForEach(x => { x.Name = x.Topic + "/" + x.Name; x.Topic = ""; });
    }

    private List<ConfigTagValue> Set(TagData val, string topicSrc)
    {
      return Set(new List<TagData> { val }, topicSrc);
    }

    /// <summary>
    /// Turns incoming values into update records and writes them. It returns those records, or null
    /// when no file is set, no values arrived or nothing is cached.
    /// </summary>
    private List<ConfigTagValue> Set(List<TagData> vals, string topicSrc)
    {
      if(string.IsNullOrEmpty(filename)) return null;
      if(vals == null || !vals.Any()) return null;
      if(configTags == null) return null;
      FullNames(vals);

      // Matches values to cached entries by exact path. CSV row entries are left out, so single
      // rows can only change through an update list. The records copy the incoming value and time,
      // and keep the entry's source and index.
      List<ConfigTagValue> updatedTags = new List<ConfigTagValue>();
      (from a in (from tag in configTags join val in vals on tag.Path equals val.Name select new { tag, val }).Where(a => a.tag.Source == ConfigSource.Unknown || a.tag.Source == ConfigSource.Json || a.tag.Source == ConfigSource.JsonFile || a.tag.Source == ConfigSource.CsvFileName) select new { tag = a.tag, val = a.val}).ToList().ForEach(a => {
        updatedTags.Add(new ConfigTagValue{ Path = a.tag.Path, Value = a.val.Value, Source = a.tag.Source, Index = a.tag.Index, Time = a.val.Timestamp });
      });
      // A name ending in ".$csv/update" carries a JSON list of row changes. It becomes a Csv
      // record with Index -1 even though no cached entry matches it.
      vals.Where(x => Regex.IsMatch(x.Name, @".\.\$csv\/update$")).ToList().ForEach(x => updatedTags.Add(new ConfigTagValue{ Path = x.Name, Value = x.Value, Source = ConfigSource.Csv, Index = -1, Time = x.Timestamp}));

      // JSON changes are not copied into configTags here.
      List<string> fileUpdated = WriteJson(filename, topicSrc, updatedTags);
      if(fileUpdated != null && fileUpdated.Any())
      {
        // Metadata is rebuilt after the CSV rows were patched, so Row reflects added rows. It is
        // republished only for the reported paths.
        var meta = Meta(configTags, projectName, filename);
        if(meta != null && meta.Any())
        {
          var nm = meta.Where(x => fileUpdated.Contains(x.Path)).Select(x => new TagData("$cfg.meta/" + x.Path, x.Time??DateTime.UtcNow, JsonConvert.SerializeObject(x)));
          if(editorManager != null) editorManager.Set(nm.ToList());
        }
      }
      return updatedTags;
    }

    /// <summary>
    /// Applies update records and sends a "$cfg.ret" reply for each one. It returns the
    /// module-qualified paths of CSV tables whose files were rewritten.
    /// </summary>
    private List<string> WriteJson(string filename, string topicSrc, List<ConfigTagValue> vals)
    {
      if(vals == null || !vals.Any()) return null;

      List<string> filePathUpdated = new List<string>();

      List<string> updatedSuccess = new List<string>();
      List<string> updatedFailed = new List<string>();
      string module = projectName + "/" + MODULE;

      String jVal = null;
      String jErr = null;
      // Whole-file values are written as the complete new file content.
      vals.Where(x => x.Source == ConfigSource.JsonFile).ToList().ForEach(x =>
      {
        jVal = x.Value.ToString();
        if(WriteJson(filename, jVal, out jErr))
        {
          updatedSuccess.Add(x.Path);
        }
        else
        {
          updatedFailed.Add(x.Path);
        }
      });

      // The file is re-read after any whole-file write, so element edits apply on top of it.
      string rootObj = RootObj(filename);
      var content = Common.ReadFile(filename,Encoding.UTF8);
      var serObj = JsonFile.DeserializeJsonES6(content);
      var jObj = JObject.Parse(serObj);
      List<string> updatedPath = new List<string>();
      vals.Where(x => x.Source == ConfigSource.Unknown || x.Source == ConfigSource.Json || x.Source == ConfigSource.CsvFileName).ToList().ForEach(x =>
      {
        // Drops the "app.json/" prefix to get the JSON path, for example "a.b".
        string path = x.Path.Substring(rootObj.Length + 1);
        JToken jt = x.Value==null ? JValue.CreateNull() : JToken.FromObject(x.Value);
        // A path that no longer exists in the file is skipped, and no reply is sent for it.
        JToken token = jObj.SelectToken(path);
        if(token != null)
        {
          token.Replace(jt);
          updatedPath.Add(x.Path);
        }
      });
      // All element edits are saved in one write, so they succeed or fail together.
      if(updatedPath.Any())
      {
        jVal = jObj.ToString();
        if(WriteJson(filename, jVal, out jErr))
        {
          updatedSuccess.AddRange(updatedPath);
        }
        else
        {
          updatedFailed.AddRange(updatedPath);
        }
      }

      // Success replies are stamped with the file's new write time.
      if(updatedSuccess.Any()) editorManager?.Set(updatedSuccess.Select(x => new TagData("$cfg.ret/" + module + "/" + x, File.GetLastWriteTimeUtc(filename), ConfigResponse.Success().ToString())).ToList(),new SetOption{retain=false,pubToTargetedReceriver=topicSrc});
      // Failure replies carry jErr, which holds the message of the last failed write.
      if(updatedFailed.Any()) editorManager?.Set(updatedFailed.Select(x => new TagData("$cfg.ret/" + module + "/" + x, DateTime.UtcNow, ConfigResponse.Failed(jErr).ToString())).ToList(),new SetOption{retain=false,pubToTargetedReceriver=topicSrc});

      /* Csv */

      List<TagData> CsvChanges = new List<TagData>();

      // Each CSV update list is applied to the file named by its "$csv" entry.
      vals.Where(x => x.Source == ConfigSource.Csv).ToList().ForEach(x =>
      {
        string path = x.Path.Substring(rootObj.Length + 1);
        // Cuts "t.$csv/update" back to "t.$csv", the JSON path that holds the CSV file name.
        int idxLastRow = path.LastIndexOf(".$csv");
        if(idxLastRow > 0)
        {
          path = path.Substring(0, idxLastRow + ".$csv".Length);
        }
        // The file name is read from the current JSON content, not from the cache.
        var fileObj = jObj.SelectToken(path);
        string refFile = filename;
        string csvFilename = GetFullPath(fileObj.ToString(), refFile);
        // The value is a JSON list of row changes, each with a row, a state and content.
        var uvals = JsonConvert.DeserializeObject<List<ConfigCsvUpdate>>((string)x.Value);
        if(uvals != null && uvals.Any())
        {
          List<ConfigCsvUpdate> resps = new List<ConfigCsvUpdate>();
          bool written = WriteCsv(csvFilename, x.Path, uvals, ref resps);
          DateTime timeUpdated = File.GetLastWriteTimeUtc(csvFilename);

          // "app.json/t.$csv/update" gives "app.json/t.$csv". The paths of every entry that maps
          // to the same CSV file get the same row changes.
          int lastPath = x.Path.LastIndexOf("/update");
          string itemPath = x.Path.Substring(0, lastPath);
          List<string> itemPaths = new List<string>();
          var matchMapPath = mapPaths.Where(p => p.JsonPath == itemPath);
          if(matchMapPath.Any())
          {
            itemPaths = mapPaths.Where(p => p.PhysicalPath == (matchMapPath.First().PhysicalPath)).Select(p => p.JsonPath).ToList();
          }
          // Tables count as updated only when the file was actually replaced.
          if(written)
          {
            filePathUpdated.AddRange(itemPaths.Select(p => module + "/" + p));
          }

          // Responses marked "!" report a failed save, and the cache is left as it was.
          resps.Where(r => r.state != "!").ToList().ForEach(r =>
          {
            // A deleted row is cached as "<row>,#,". For row 5 that is "5,#,", so the $state
            // column shows "#".
            if(r.state == "-")
            {
              configTags
                .Where(c => itemPaths.Select(p => $"{p}/{r.row}").Contains(c.Path))
                .ToList().ForEach(c =>
              {
                c.Value = $"{r.row},{"#"},";
                c.Time =  timeUpdated;
                CsvChanges.Add(new TagData($"$cfg.val/" + module + "/" + c.Path,c.Time,Convert.ToString(c.Value)));
              });
            }
            else if(r.state == "*")
            {
              configTags
                .Where(c => itemPaths.Select(p => $"{p}/{r.row}").Contains(c.Path))
                .ToList().ForEach(c =>
              {
                // A replaced row is cached with an empty state followed by the new content.
                c.Value = $"{r.row},,{r.content}";
                c.Time =  timeUpdated;
                CsvChanges.Add(new TagData($"$cfg.val/" + module + "/" + c.Path,c.Time,Convert.ToString(c.Value)));
              });
            }
            else if(long.TryParse(r.state, out long newRowIndex))
            {
              // For an inserted row, the state holds the row index that WriteCsv assigned, and a
              // new cached entry is added under each mapped path.
              itemPaths.ForEach(p =>
              {
                var c = new ConfigTagValue{ Path = $"{p}/{newRowIndex}", Value = $"{newRowIndex},,{r.content}", Source = ConfigSource.Csv, Index = newRowIndex, Time = timeUpdated };
                configTags.Add(c);
                CsvChanges.Add(new TagData($"$cfg.val/" + module + "/" + c.Path,c.Time,Convert.ToString(c.Value)));
              });
            }
          });
          // The responses for the whole list go back to the requester under the update name.
          editorManager?.Set(new TagData(
            "$cfg.ret/" + module + "/" + x.Path,
            x.Time,
            JsonConvert.SerializeObject(resps)
            ),new SetOption{retain=false,pubToTargetedReceriver=topicSrc});
        }
      });
      // Row changes are published in one batch to all subscribers, with no requester target.
      if(CsvChanges.Any()) editorManager?.Set(CsvChanges);

      return filePathUpdated;
    }

    /// <summary>
    /// Writes content through JsonFile.SerializeJsonES6. It returns false and the exception message
    /// if reading the attributes, clearing ReadOnly or writing fails.
    /// </summary>
    private bool WriteJson(string filename, string content, out string failReason)
    {
      bool r = true;
      failReason = "";
      try
      {
        var writeBack = JsonFile.SerializeJsonES6(content);

        // The ReadOnly flag is cleared before writing.
        FileAttributes attrs = File.GetAttributes(filename) & ~FileAttributes.ReadOnly; // make sure target file is writable

        File.SetAttributes(filename, attrs);
        File.WriteAllText(filename, writeBack, Encoding.UTF8);
      }
      catch(Exception ex)
      {
        r = false;
        failReason = ex.Message;
      }
      return r;
    }

    private bool WriteCsv(string filename, string path, List<ConfigCsvUpdate> vals, ref List<ConfigCsvUpdate> respVals)
    {
      if(vals == null || !vals.Any()) return false;

      // A missing file is created from the schema first, so the update has a header to work on.
      CreateCsv(filename);

      // https://stackoverflow.com/questions/23151596/csvreader-close-file-after-use-and-save-changes

      // Cannot write to csv directly, when the file is read from memory, then write the file
      // https://stackoverflow.com/questions/43474963/remove-lines-from-a-csv-file
      string tempFilename = filename + ".tmp";
      List<ConfigCsvUpdate> updatedVals = new List<ConfigCsvUpdate>();
      using (StreamWriter writer = new StreamWriter(tempFilename, false, Encoding.UTF8))
      {
        using(TextReader textreader = Common.ReadFileStream(filename,Encoding.UTF8))
        using(CsvParser parser = new CsvParser(textreader, new CsvConfiguration(CultureInfo.InvariantCulture){ IgnoreBlankLines = false}, false))
        {
          // rowIndex counts every record read, including the header at 0. The indexes from ReadCsv
          // are meant to line up with it.
          string delim = parser.Configuration.Delimiter;
          int rowIndex = 0;
          // Only rows above 0 can be replaced ("*") or deleted ("-"), so the header is never
          // touched.
          var rowUpdates = vals.Where(x => x.row > 0 && (x.state == "*" || x.state == "-")).OrderBy(x=>x.row).ToList();
          string[] row;
          ConfigCsvUpdate update;
          string val;
          while(parser.Read())
          {
            row = parser.Record;
            if(row == null) break;
            // The first change listed for a row wins if the same row appears more than once.
            update = rowUpdates.FirstOrDefault(x => x.row == rowIndex);
            val = "";
            if(update != null)
            {
              if( update.state == "*")
              {
                val = update.content;
              }
              else if(update.state == "-")
              {
                // A deleted row is written as an empty line rather than removed, so later rows
                // keep their indexes until the next compaction.
                val = "";
              }
              updatedVals.Add(new ConfigCsvUpdate { row = update.row, state = update.state, content = val });
            }
            else if(row != null)
            {
              // Unchanged rows are written again from their parsed fields.
              val = CsvRecordToLine(row, delim);
            }
            writer.WriteLine(val);
            rowIndex++;
          }

          // Inserts carry negative rows and are appended from -1 downwards. With a header and 4
          // rows, rowIndex is 5, so -1 and -2 are written as rows 5 and 6 and their state becomes
          // "5" and "6".
          var insertVals = vals.Where(x => x.row < 0 && x.state == "+").OrderByDescending(x=>x.row).ToList();
          if(insertVals != null && insertVals.Any())
          {
            foreach(var insertVal in insertVals)
            {
              writer.WriteLine(insertVal.content);
              updatedVals.Add(new ConfigCsvUpdate { row = insertVal.row, state = rowIndex.ToString(), content = insertVal.content});
              rowIndex++;
            }
          }
        }
      }

      // If nothing matched, the original file is left in place and false is returned.
      if(!updatedVals.Any())
      {
        return false;
      }

      bool r = false;
      string err = "";

      // The original is deleted and the temporary file is renamed over it. The rename is a
      // tracked-file rename whose old name ends in ".tmp", so FileRenamed does not react to it.
      try{
        FileAttributes attrs = File.GetAttributes(filename) & ~FileAttributes.ReadOnly; // make sure target file is writable
        File.SetAttributes(filename, attrs);
        File.Delete(filename);
        File.Move(tempFilename, filename);
        r = true;
      }catch(Exception ex){
        err = "Failed to save " + filename + ". " + ex.Message;
        statusManager?.status?.LogError(err);
      }finally{
        if(File.Exists(tempFilename)) File.Delete(tempFilename);
      }
      // On failure every applied change is reported with the state "!" and the error text as
      // content.
      if(!r)
      {
        updatedVals.ForEach(x => {
          x.state = "!";
          x.content = err;
        });
      }
      respVals.AddRange(updatedVals);

      return r;
    }

    /// <summary>
    /// Compacts every CSV file that the cached JSON names. It is used on disconnect.
    /// </summary>
    private void WriteCsv()
    {
      configTags.Where(x => x.Source == ConfigSource.CsvFileName).Select(x => GetFullPath((string)x.Value, filename)).ToList().ForEach(x =>
      {
        WriteCsv(x);
      });
    }

    /// <summary>
    /// Rewrites a CSV file without its blank lines, and replaces the original only if this changes
    /// its content.
    /// </summary>
    private void WriteCsv(string filename)
    {
      CreateCsv(filename);

      // https://stackoverflow.com/questions/23151596/csvreader-close-file-after-use-and-save-changes

      // Cannot write to csv directly, when the file is read from memory, then write the file
      // https://stackoverflow.com/questions/43474963/remove-lines-from-a-csv-file
      string tempFilename = filename + ".tmp";
      // Records are kept with their line breaks removed, for comparison with the original lines.
      List<string> currRows = new List<string>();
      using (StreamWriter writer = new StreamWriter(tempFilename, false, Encoding.UTF8))
      {
        using(TextReader textreader = Common.ReadFileStream(filename,Encoding.UTF8))
        using(CsvParser parser = new CsvParser(textreader, new CsvConfiguration(CultureInfo.InvariantCulture){ IgnoreBlankLines = true}, false))
        {
          string delim = parser.Configuration.Delimiter;
          // Blank lines are skipped, and each kept record is copied raw to the temporary file.
          while(parser.Read())
          {
            var line = parser.RawRecord; // parser.RawRecord includes \n as parsed for quote fields
            currRows.Add( Regex.Replace(line, @"\r\n?|\n", "") );
            writer.Write(line);
          }
        }
      }
      var savedRows = new List<string>(File.ReadAllLines(filename));
      // Equal sequences mean there were no blank lines to drop, so the file is left untouched.
      bool r = currRows.SequenceEqual(savedRows);

      string err = "";
      try
      {
        if(!r)
        {
          FileAttributes attrs = File.GetAttributes(filename) & ~FileAttributes.ReadOnly; // make sure target file is writable
          File.SetAttributes(filename, attrs);
          File.Delete(filename);
          File.Move(tempFilename, filename);
        }
      }catch(Exception ex){
        err = "Failed to save " + filename + ". " + ex.Message;
        statusManager?.status?.LogError(err);
      }finally{
        if(File.Exists(tempFilename)) File.Delete(tempFilename);
      }
    }

    /// <summary>
    /// Creates a missing CSV file from the embedded CSV schema. Without a schema or columns, no
    /// file is created.
    /// </summary>
    private static void CreateCsv(string filename)
    {
      if(File.Exists(filename)) return;

      string csvSchema = Schema("csv", null);
      if(string.IsNullOrEmpty(csvSchema)) return;
      var schema = JsonFile.DeserializeObject<ConfigSchemaCsv>(csvSchema,true);
      if(schema == null || schema.properties == null || schema.properties.columns == null) return;
      // The header is the column fields joined by commas. It does not include the $row and $state
      // columns, which are added only when the file is read.
      string header = string.Join(",",schema.properties.columns.Select(x => x.field));
      // Writes one empty data row with as many fields as there are columns. Three columns give the
      // row ",,".
      int count = schema.properties.columns.Count;
      string row = "";
      for(int i=0; i<count; i++)
      {
        row += ",";
      }
      if(row.EndsWith(","))
      {
        row = row.Remove(row.Length-1);
      }

      using (StreamWriter writer = File.CreateText(filename))
      {
        writer.WriteLine(header);
        writer.Write(row);
        writer.Close();
      }
    }

  }
}
