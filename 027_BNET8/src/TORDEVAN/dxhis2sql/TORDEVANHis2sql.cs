/*
 * Watches per-role data folders for .log files of timestamped tag samples and either loads them
 * into a database table in batches or merges them into year, month and day CSV files next to the
 * logs. StartTask picks the path from the task type: CSV tasks only get watchers, while other
 * tasks open a connection, ensure the tables, hand a trigger callback to RunSQL that loads one
 * backlog file per role per firing, and then add watchers that route file events to ChangedFile.
 * Both paths share the debounce map, the per-task connection map and the watcher list that
 * StopDevices tears down. Loaded database files are tracked by name in a per-role processed.txt
 * and, except for the alarm and audit roles, renamed with an "_sql" suffix, which the backlog scan
 * filters out.
 */
using System;
using System.IO;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Data.Sqlite;
using System.Data.SQLite;
using TORDEVAN;
using ConnectionState = System.Data.ConnectionState;

using Newtonsoft.Json;

using Newtonsoft.Json.Linq;
using Dapper;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;

namespace dxhis2sql
{
    /// <summary>
    /// Driver whose work is started from StartTask and then carried on by FileSystemWatcher
    /// callbacks and the task trigger, all on pool threads, so every field below is reached from
    /// several threads at once.
    /// </summary>
    public class TORDEVANHis2sql : DXDriver<TORDEVANHis2sqlConfig, TORDEVANHis2sqlConfigTask,
      TORDEVANHis2sqlConfigJson, TORDEVANHis2sqlConfigTaskJson>
    {
        /// <summary>
        /// Connections are opened per task in StartTask, kept in the connections map and disposed
        /// in StopDevices.
        /// </summary>
        protected override bool TrackConnectionState => false; // Disable connection state tracking since we have own db connection
        protected override ModuleType DEFAULT_MODULETYPE => ModuleType.TORDEVAN; // Default ModuleType
        protected override string DEFAULT_ADDINNAME => "TORDEVAN His2sql"; // Default Name for the addin
        protected override string CSV_DEFAULT_CONTENT => "name"; // Default Content for the csv
        /// <summary>
        /// Last handled time per event key: the full path for CSV tasks, and "id|role|path" for
        /// database tasks.
        /// </summary>
        private ConcurrentDictionary<string, DateTime> _debounce = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Keyed by task id. ChangedFile looks the connection up here, and both ChangedFile and
        /// RunSQL lock on the connection object itself, so their batch inserts on the same
        /// connection run one at a time.
        /// </summary>
        private ConcurrentDictionary<string, DbConnection> connections = new ConcurrentDictionary<string, DbConnection>();
        /// <summary>
        /// A second event for the same key inside this window is dropped: Created at 0 ms then
        /// Changed at 120 ms runs the handler once, and a Changed at 350 ms runs it again.
        /// </summary>
        private TimeSpan DebounceTime = TimeSpan.FromMilliseconds(300);
        /// <summary>
        /// One lock for every CSV file, so the read, merge and rewrite in MergeIntoCsv never
        /// interleave, even when two partitions are written at once.
        /// </summary>
        private readonly object _csvExportLock = new object();
        private List<FileSystemWatcher> fileSystemWatchers = new List<FileSystemWatcher>();
        /// <summary>
        /// A key with 120 samples is sent as three statements of 50, 50 and 20 rows (i = 0, 50,
        /// 100), and an error log names the batch as i / 50.
        /// </summary>
        private const int SQL_BATCH_SIZE = 50; // Number of records per SQL insert batch

        public TORDEVANHis2sql(CommandLineOption _cmdline, ILogger<TORDEVANHis2sql> _logger, IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime)
        {

        }

        /// <summary>
        /// Watchers are switched off before disposal so no new callbacks start. Each failure is
        /// swallowed, so one bad watcher or connection does not keep the rest from being released.
        /// Both collections are emptied afterwards.
        /// </summary>
        protected override void StopDevices()
        {

            foreach (var f in fileSystemWatchers)
            {
                try
                {
                    f.EnableRaisingEvents = false;
                    f.Dispose();
                }
                catch { }
            }
            fileSystemWatchers.Clear();
            foreach (var kvp in connections)
            {
                try { kvp.Value?.Dispose(); } catch { }
            }
            connections.Clear();
        }
        protected override void IOBuilder(object client, TORDEVANHis2sqlConfigTask task, CancellationToken token)
        {

        }
        /// <summary>
        /// Heuristic check used by convertContentToSqlInsert to choose SQLite syntax (INSERT OR
        /// IGNORE) over the ON CONFLICT form. The order matters: SQLite ODBC and DRIVER matches
        /// accept first, then server or other-vendor markers reject, and only then are the
        /// key/value pairs parsed. For example "Data Source=history.db" passes the early checks, is
        /// marked as a data source with a .db value, and is accepted once a SQLite builder returns
        /// a non-blank DataSource, whereas "Host=x;Port=5432" is rejected at the host= check.
        /// </summary>
        public static bool IsValidSqliteConnectionString(string connectionString)
        {


            // Null, empty or blank input is never taken as SQLite.
            if (string.IsNullOrWhiteSpace(connectionString))
                return false;

            // Everything after this point compares against the lowercased copy, so all substring
            // tests ignore case.
            var lowerCased = connectionString.ToLowerInvariant();

            // Check for ODBC SQLite drivers specifically (not just any ODBC)
            // MSDASQL requires "SQLite3 ODBC Driver" specifically, not "MariaDB ODBC Driver"
            if (lowerCased.Contains("provider=msdasql") ||
                lowerCased.Contains("provider=sqliteodbc"))
            {
                // Check if it's specifically a SQLite ODBC driver
                if (lowerCased.Contains("sqlite3 odbc driver") ||
                    lowerCased.Contains("sqlite odbc driver") ||
                    lowerCased.Contains("sqliteodbc") ||
                    (lowerCased.Contains("database=") && (lowerCased.Contains(".db") || lowerCased.Contains(".sqlite"))))
                {
                    return true;
                }
                // Don't immediately reject - let it go through normal validation
            }

            // Check for SQLite file extensions in the connection string (DRIVER format)
            if (lowerCased.Contains("driver=") && (lowerCased.Contains("sqlite") || lowerCased.Contains(".db")))
                return true;

            // Check for explicit database server indicators that would go to the next method
            if (lowerCased.Contains("host=") || (lowerCased.Contains("server=") && lowerCased.Contains("port=")) ||
                lowerCased.Contains("npgsql") || lowerCased.Contains("postgres"))
            {
                // This contains database server indicators, so it's not a valid SQLite connection string
                return false;
            }

            // Check for other database types Windows-style without server indicators
            if (lowerCased.Contains("integrated security") || lowerCased.Contains("trusted_connection") ||
                lowerCased.Contains("sqlserver") || lowerCased.Contains("mssql"))
            {
                return false;
            }

            // These are plain substring tests over the whole string, so a file path such as "Data
            // Source=mysql_copy.db" is rejected here before any parsing takes place.
            if (lowerCased.Contains("mysql") || lowerCased.Contains("mariadb"))
            {
                return false;
            }

            if (lowerCased.Contains("oracle") || lowerCased.Contains("ora:"))
            {
                return false;
            }

            // Try to check if it's a file path for SQLite by parsing the connection string
            try
            {
                // Parse the connection string into key-value pairs
                var parsed = new System.Data.Common.DbConnectionStringBuilder();
                // DbConnectionStringBuilder throws on malformed syntax, and the outer catch turns
                // that into a false result.
                parsed.ConnectionString = connectionString;

                bool hasSqliteIndicator = false;
                bool hasDataSource = false;

                // Look for SQLite-specific keywords
                foreach (string key in parsed.Keys)
                {
                    string lowerKey = key.ToLowerInvariant();
                    string? valueObject = parsed[key]?.ToString();
                    // A key with a null value is treated as an empty string, and an empty Data
                    // Source counts as a SQLite indicator below.
                    string value = valueObject?.ToLowerInvariant() ?? "";

                    if (lowerKey.Contains("sqlite") || value.Contains("sqlite"))
                    {
                        hasSqliteIndicator = true;
                        break; // Once we find SQLite indicator, we can break
                    }

                    // Special case: Data Source with .db or .sqlite extension
                    if (lowerKey == "data source" || lowerKey == "datasource")
                    {
                        // Any Data Source key sends the string to the builder check below, even
                        // when its value does not look like a file.
                        hasDataSource = true;
                        // Check if the value looks like a SQLite file
                        if (value.Contains(".db") || value.Contains(".sqlite") || value.Contains(".db3") ||
                            value.Contains(":memory:") || value == "" || value.EndsWith(".s3db"))
                        {
                            hasSqliteIndicator = true;
                            break;
                        }
                    }

                    // Special case: SQLite connection options
                    if (lowerKey == "version" || lowerKey == "pooling" || lowerKey == "journal mode" ||
                        lowerKey == "foreign keys" || lowerKey == "cache" || lowerKey == "mode")
                    {
                        // These option keywords set the flag without breaking, so later keys are
                        // still inspected.
                        hasSqliteIndicator = true;
                    }
                }

                // If we found a SQLite indicator or a Data Source,
                // verify that a SQLite builder accepts it
                if (hasSqliteIndicator || hasDataSource)
                {
                    // Last real verification attempt with database construct
                    try
                    {
                        // Microsoft.Data.Sqlite builder first. If it throws or yields a blank
                        // DataSource, the System.Data.SQLite builder gets a second try, and if
                        // both fail the method returns false.
                        var sqliteConnectionString = new SqliteConnectionStringBuilder(connectionString);
                        if (!string.IsNullOrWhiteSpace(sqliteConnectionString.DataSource))
                            return true;
                    }
                    catch { }
                    try
                    {
                        var sqliteConnectionString = new SQLiteConnectionStringBuilder(connectionString);
                        if (!string.IsNullOrWhiteSpace(sqliteConnectionString.DataSource))
                            return true;
                    }
                    catch { }
                }
            }
            catch
            {
                // If parsing fails, the connection string is malformed
                // In this case, we can't reliably determine if it's SQLite
            }

            return false;
        }
        /// <summary>
        /// Returns true at once. All work runs in a Task.Run that nobody awaits, so setup failures
        /// appear only through status logging and never through the return value.
        /// </summary>
        protected override bool StartTask(TORDEVANHis2sqlConfigTask task, CancellationToken token)
        {
            // The comparison ignores case, so "CSV" and "csv" both choose the CSV export path. Any
            // other type, including a misspelled one, takes the database path.
            if (task.type.ToLower() == "csv")
                Task.Run(async () =>
                {
                    try
                    {
                        // Role may be a JSON array of names or a single string. Any other value
                        // leaves the list empty, and on this path that means no watcher is
                        // created.
                        List<string> roleList = new List<string>();
                        if (task.role is JArray)
                            roleList = ((JArray)task.role).ToObject<List<string>>();
                        else if (task.role is string)
                            roleList.Add(task.role.ToString());

                        // One recursive watcher per role folder. CSV tasks never open a database
                        // connection.
                        roleList.ForEach((role) =>
                        {
                            setupFileMonitoringCsv(role, task);
                        });
                        this.status.LogSuccess($"Successfully set up file monitoring for task {task.id}.");
                    }
                    catch (TaskCanceledException) { }
                    catch (Exception ex)
                    {
                        this.status.LogError(ex.Message);
                    }

                }, token);
            else
                Task.Run(async () =>
                {
                    DbConnection conn = null;
                    try
                    {
                        // Database.CreateConnection is used only if it returns a connection that
                        // is already open. Otherwise its error text is logged and the task does
                        // nothing further.
                        conn = Database.CreateConnection(task.url, out string? error);
                        if (conn != null && conn.State == ConnectionState.Open)
                        {
                            this.status.LogSuccess($"Successfully connected to database for task {task.id}.");
                            // Stored under the task id so that ChangedFile can find it later and
                            // StopDevices can dispose it.
                            connections[task.id] = conn;
                            // Ensure tables exist for all roles specified in the task
                            List<string> roleList = new List<string>();
                            if (task.role is JArray)
                                roleList = ((JArray)task.role).ToObject<List<string>>();
                            else if (task.role is string)
                                roleList.Add(task.role.ToString());

                            // Ensure we have at least one role (if role is missing, try to infer from file monitoring)
                            if (roleList.Count == 0)
                                roleList.Add("");

                            // Throws again on failure, which lands in the catch below, so no
                            // backlog run or watchers are set up for a task whose tables could not
                            // be created.
                            EnsureTablesExist(conn, roleList, task.legacy);

                            // Display information about already processed files
                            DisplayProcessedFiles(roleList);

                            // The backlog loader is registered first, and the watchers for new
                            // files are added once RunSQL returns.
                            await RunSQL(token, conn, task);
                            roleList.ForEach((role) =>
                            {
                                // Legacy selects the column layout that ChangedFile's inserts will
                                // target, so it must match what EnsureTablesExist created.
                                setupFileMonitoring(role, task.id, task.legacy);
                            });
                            this.status.LogSuccess($"Successfully set up file monitoring for task {task.id}.");
                        }
                        else
                            this.status.LogError(error);

                    }
                    catch (TaskCanceledException) { }
                    catch (Exception ex)
                    {
                        this.status.LogError(ex.Message);
                    }

                }, token);
            return true;
        }

        /// <summary>
        /// Issues one CREATE TABLE IF NOT EXISTS per role, so it can be repeated on every start. A
        /// blank role maps to "dxhis2sql". The alarm and audit roles get dots replaced with
        /// underscores and four value columns. The primary keys, (LoggedAt, TagName) for legacy and
        /// (K, T) otherwise, must match the ON CONFLICT targets in convertContentToSqlInsert. For
        /// example, "his.log.audit" without legacy becomes his_log_audit with K, T, U and V1 to V4
        /// and key (K, T).
        /// </summary>
        private void EnsureTablesExist(DbConnection conn, List<string> roleList, bool legacy)
        {
            try
            {

                foreach (var role in roleList)
                {
                    // Roles other than alarm and audit are used verbatim as the table name, dots
                    // included.
                    string? roleName = string.IsNullOrWhiteSpace(role) ? "dxhis2sql" : role;

                    // Build the CREATE statement using the roleName/table name
                    var createStatementBuilder = new StringBuilder();

                    if (role != "his.log.alarm" && role != "his.log.audit")
                    {
                        createStatementBuilder.Append($"CREATE TABLE IF NOT EXISTS {roleName} (");
                        if (legacy)
                        {
                            createStatementBuilder.Append("LoggedAt timestamp, ");
                            createStatementBuilder.Append("TagName VARCHAR(100), ");
                            createStatementBuilder.Append("DataValue VARCHAR(100), ");
                            createStatementBuilder.Append("PRIMARY KEY (LoggedAt, TagName));");
                        }
                        else
                        {
                            createStatementBuilder.Append("K VARCHAR(100), ");
                            createStatementBuilder.Append("T timestamp, ");
                            createStatementBuilder.Append("U BIGINT, ");
                            createStatementBuilder.Append("V VARCHAR(100), ");
                            createStatementBuilder.Append("PRIMARY KEY (K, T));");
                        }
                    }
                    else if (role == "his.log.alarm" || role == "his.log.audit")
                    {
                        string roleName1 = roleName.Replace(".", "_");
                        createStatementBuilder.Append($"CREATE TABLE IF NOT EXISTS {roleName1} (");
                        if (legacy)
                        {
                            createStatementBuilder.Append("LoggedAt timestamp, ");
                            createStatementBuilder.Append("TagName VARCHAR(100), ");
                            createStatementBuilder.Append("State VARCHAR(100), ");
                            createStatementBuilder.Append("Value1 VARCHAR(100), ");
                            createStatementBuilder.Append("Value2 VARCHAR(100), ");
                            createStatementBuilder.Append("Value3 VARCHAR(100), ");
                            createStatementBuilder.Append("PRIMARY KEY (LoggedAt, TagName));");
                        }
                        else
                        {
                            createStatementBuilder.Append("K VARCHAR(100), ");
                            createStatementBuilder.Append("T timestamp, ");
                            createStatementBuilder.Append("U BIGINT, ");
                            createStatementBuilder.Append("V1 VARCHAR(100), ");
                            createStatementBuilder.Append("V2 VARCHAR(100), ");
                            createStatementBuilder.Append("V3 VARCHAR(100), ");
                            createStatementBuilder.Append("V4 VARCHAR(100), ");
                            createStatementBuilder.Append("PRIMARY KEY (K, T));");
                        }
                    }

                    var fullCreateStatement = createStatementBuilder.ToString();
                    // Dapper's Query is used to execute the DDL, and its result is not read.
                    conn.Query(fullCreateStatement);
                    // For alarm and audit this logs the dotted role name rather than the
                    // underscored table that was created.
                    this.status.LogSuccess($"Table '{roleName}' ensured to exist.");
                }

            }
            catch (Exception ex)
            {
                this.status.LogError($"Failed to create tables: {ex.Message}");
                throw; // Re-throw the exception to handle it at a higher level
            }
        }
        /// <summary>
        /// Writes debug lines only and swallows its own errors. It creates each role folder as a
        /// side effect. With 8 tracked names it lists the first 5 and then "... and 3 more". When
        /// processed.txt is absent, nothing is logged for that role.
        /// </summary>
        private void DisplayProcessedFiles(List<string> roleList)
        {
            try
            {
                foreach (var role in roleList)
                {
                    // Every per-role path in this class is built the same way: a "data" folder
                    // next to the config file, then the role as a subfolder.
                    string dataPath = Path.Combine(Path.GetDirectoryName(base.cmdline.config), "data");

                    if (!string.IsNullOrEmpty(role))
                    {
                        dataPath = Path.Combine(dataPath, role);
                    }

                    Directory.CreateDirectory(dataPath);
                    string trackerFile = Path.Combine(dataPath, "processed.txt");

                    if (System.IO.File.Exists(trackerFile))
                    {
                        var processedFiles = System.IO.File.ReadAllLines(trackerFile);

                        if (processedFiles.Length > 0)
                        {
                            string displayRole = TORDEVAN.Common.IsNoRole(role) ? "NoRole" : role;
                            this.status.LogDebug($"Role '{displayRole}': {processedFiles.Length} files already processed");

                            // Show first 5 processed files as example
                            int displayCount = Math.Min(5, processedFiles.Length);
                            for (int i = 0; i < displayCount; i++)
                            {
                                this.status.LogDebug($"  - {processedFiles[i]}");
                            }

                            if (processedFiles.Length > displayCount)
                            {
                                this.status.LogDebug($"  ... and {processedFiles.Length - displayCount} more");
                            }
                        }
                        else
                        {
                            string displayRole = TORDEVAN.Common.IsNoRole(role) ? "NoRole" : role;
                            this.status.LogDebug($"Role '{displayRole}': No files processed yet");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.status.LogError($"Error displaying processed files: {ex.Message}");
            }
        }
        /// <summary>
        /// Watches *.log files in the role folder. The FileName and Size filters make creations,
        /// renames and growing files raise events, and both Created and Changed pass the captured
        /// role, task id and legacy flag to ChangedFile.
        /// </summary>
        private void setupFileMonitoring(string role, string id, bool legacy = false)
        {
            string dataPath = Path.Combine(Path.GetDirectoryName(base.cmdline.config), "data");

            if (!string.IsNullOrWhiteSpace(role))
            {
                dataPath = Path.Combine(dataPath, role);
            }

            Directory.CreateDirectory(dataPath);
            var fileSystemWatcher = new FileSystemWatcher(dataPath, "*.log");
            fileSystemWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size;
            fileSystemWatcher.Changed += (s, e) => { ChangedFile(s, e, role, id, legacy); };
            fileSystemWatcher.Created += (s, e) => { ChangedFile(s, e, role, id, legacy); };
            // A blank role watches only files directly in data/, not the role folders beneath it.
            // Named roles also pick up files in their subfolders.
            fileSystemWatcher.IncludeSubdirectories = !string.IsNullOrWhiteSpace(role);
            fileSystemWatcher.EnableRaisingEvents = true;
            fileSystemWatchers.Add(fileSystemWatcher);
        }
        /// <summary>
        /// Same folder layout as setupFileMonitoring, but every event goes to ChangedCsv with the
        /// whole task, and subfolders are always watched.
        /// </summary>
        private void setupFileMonitoringCsv(string role, TORDEVANHis2sqlConfigTask task)
        {
            string dataPath = Path.Combine(Path.GetDirectoryName(base.cmdline.config), "data");

            if (!string.IsNullOrWhiteSpace(role))
            {
                dataPath = Path.Combine(dataPath, role);
            }
            Directory.CreateDirectory(dataPath);

            var fileSystemWatcher = new FileSystemWatcher(dataPath, "*.log");

            fileSystemWatcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size;
            fileSystemWatcher.Changed += (s, e) => { ChangedCsv(s, e, task); };
            fileSystemWatcher.Created += (s, e) => { ChangedCsv(s, e, task); };
            fileSystemWatcher.IncludeSubdirectories = true;
            fileSystemWatcher.EnableRaisingEvents = true;
            fileSystemWatchers.Add(fileSystemWatcher);
        }

        /// <summary>
        /// Acts only on files whose name starts with some dataVal entry's name and ends in "-" + 8
        /// digits + "-" + 6 digits + ".log". count tallies the entries that do not match, so the
        /// file is ignored only when every entry fails. For example, with one entry named "lineA",
        /// "lineA-12345678-123456.log" is processed and "lineA.log" is ignored.
        /// </summary>
        private void ChangedCsv(object sender, FileSystemEventArgs e, TORDEVANHis2sqlConfigTask task)
        {
            try
            {
                // Skip internal-only logs that would otherwise create featureless CSV output.
                if (Path.GetFileName(e.FullPath).Equals("datacount.log", StringComparison.OrdinalIgnoreCase))
                    return;

                var count = 0;
                task.dataVal.ForEach(data =>
                {
                    if (!Path.GetFileName(e.FullPath).StartsWith(data.name, StringComparison.OrdinalIgnoreCase) ||
                        !Regex.IsMatch(Path.GetFileName(e.FullPath), @"-\d{8}-\d{6}\.log$", RegexOptions.IgnoreCase))
                        count++;
                });
                if (count == task.dataVal.Count)
                    return;// No relevant fileName has been changed, return

                // Debounce file changed event
                var now = DateTime.Now;
                // Debounced on the full path alone, unlike ChangedFile, which adds the task and
                // role to the key.
                if (_debounce.TryGetValue(e.FullPath, out var last) && (now - last) < DebounceTime)
                    return;
                _debounce[e.FullPath] = now;

                // Read once, and the same text is handed to every matching entry.
                string content = ReadTextShared(e.FullPath);
                if (!string.IsNullOrWhiteSpace(content))
                {
                    task.dataVal.ForEach(data =>
                    {
                        // Only the name prefix is checked here. The filter above has already
                        // confirmed that at least one entry matches both the prefix and the
                        // pattern.
                        if (Path.GetFileName(e.FullPath).StartsWith(data.name, StringComparison.OrdinalIgnoreCase))
                            ExportLogToCsv(e.FullPath, content, data);
                    });
                }
            }
            catch (Exception ex)
            {
                this.status.LogError(ex.Message);
            }
        }

        /// <summary>
        /// data.name plays two roles: it is the log-file prefix and also the whitelist file,
        /// resolved against the config folder when relative, that lists the allowed keys one per
        /// line. Each log line is a JSON object whose whitelisted properties hold a flat
        /// [timestampMs, value] pair. Every sample is added to three partitions in the log's own
        /// folder, named by the sample's local time as yyyy.csv, yyyyMM.csv and yyyyMMdd.csv, and
        /// each partition is then merged on disk.
        /// </summary>
        private void ExportLogToCsv(string logFilePath, string content, TORDEVANHis2sqlConfigData data)
        {
            // Resolve whitelist file path
            var whitelistPath = data.name;
            if (!Path.IsPathRooted(whitelistPath))
                whitelistPath = Path.Combine(Path.GetDirectoryName(base.cmdline.config), data.name);
            if (!File.Exists(whitelistPath))
            {
                this.status.LogDebug($"Whitelist file not found, skipping CSV export: {whitelistPath}");
                return;
            }
            var whitelistContent = ReadTextShared(whitelistPath);
            string? csvDir = Path.GetDirectoryName(logFilePath);

            // ---- Phase 1: Parse and aggregate all data from the log file ----
            // Day-level accumulator: datePartition → (timestamp → (column → value)) each CSV file corresponds to its partion
            var dayCsvMap = new Dictionary<string, SortedDictionary<string, Dictionary<string, string>>>(StringComparer.OrdinalIgnoreCase);


            using (var reader = new StringReader(content))
            {
                string? line;
                // Blank lines and lines that are not a JSON object are skipped one at a time, so
                // one bad line does not stop the rest of the file.
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0)
                        continue;

                    JObject parsed;
                    try
                    {
                        parsed = JObject.Parse(line);
                    }
                    catch
                    {
                        continue;
                    }

                    foreach (var prop in parsed.Properties())
                    {
                        string key = prop.Name;
                        // The whitelist text is split again for every property. Trim also strips
                        // the '\r' left by Windows line endings, and matching ignores case.
                        if (!whitelistContent.Split('\n').Any(l => l.Trim().Equals(key, StringComparison.OrdinalIgnoreCase)))
                            continue;

                        // Only the first two elements are used. If the first cannot be read as a
                        // long, the property is skipped below.
                        if (prop.Value is not JArray arr || arr.Count < 2)
                            continue;

                        long ts;
                        try
                        {
                            ts = arr[0].Value<long>();
                        }
                        catch
                        {
                            continue;
                        }

                        string val = arr[1]?.ToString() ?? "";
                        var tsTime = DateTimeOffset.FromUnixTimeMilliseconds(ts).LocalDateTime;
                        // This fixed-width, millisecond-precision string is the row key, so the
                        // ordinal SortedDictionary keeps rows in time order.
                        string tsStr = tsTime.ToString("yyyy-MM-dd HH:mm:ss.fff");

                        string[] tagPartitions = new string[] {
                            Path.Combine(csvDir, $"{tsTime.ToString("yyyy")}.csv"),
                            Path.Combine(csvDir, $"{tsTime.ToString("yyyyMM")}.csv"),
                            Path.Combine(csvDir, $"{tsTime.ToString("yyyyMMdd")}.csv"),
                        };
                        foreach (var datePartition in tagPartitions)
                        {
                            // Rows are keyed by partition file, then timestamp, then column. A
                            // later line with the same key and timestamp overwrites the earlier
                            // value in memory.
                            if (!dayCsvMap.TryGetValue(datePartition, out var rowMap))
                                dayCsvMap[datePartition] = rowMap = new SortedDictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);
                            if (!rowMap.TryGetValue(tsStr, out var colMap))
                                rowMap[tsStr] = colMap = new Dictionary<string, string>();

                            colMap[key] = val;
                        }
                    }
                }
            }
            // ---- Phase 2: safe load/merge CSV file with shared read/write lock ----
            foreach (var dayCsv in dayCsvMap)
            {
                // Each partition file is rewritten separately, so partitions that fail part-way
                // are not rolled back together.
                MergeIntoCsv(dayCsv.Key, dayCsv.Value);
            }
            return;
        }
        /// <summary>
        /// Reads existing CSV, merges new rows (union of columns, dedup by timestamp),
        /// and writes back under a lock.
        /// </summary>
        private void MergeIntoCsv(string csvPath, SortedDictionary<string, Dictionary<string, string>> newRows)
        {
            // The existing file is read, merged and rewritten entirely inside the lock, so
            // concurrent exports for the same file cannot lose each other's rows.
            lock (_csvExportLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(csvPath));

                var existingColumns = new List<string>();
                var existingRows = new SortedDictionary<string, Dictionary<string, string>>(StringComparer.Ordinal);

                // Read existing CSV if present
                if (File.Exists(csvPath))
                {
                    // ReadWrite sharing lets the read succeed while another handle still has the
                    // file open.
                    using (var fs = new FileStream(csvPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var sr = new StreamReader(fs))
                    {
                        string? headerLine = sr.ReadLine();
                        if (headerLine != null)
                        {
                            // The header defines the column order. Cells are matched to columns by
                            // position, and the first header cell is skipped as the timestamp.
                            var headerCols = ParseCsvLine(headerLine);
                            // Column 0 is "timestamp", rest are data columns
                            for (int i = 1; i < headerCols.Count; i++)
                                existingColumns.Add(headerCols[i]);

                            string? line;
                            while ((line = sr.ReadLine()) != null)
                            {
                                if (string.IsNullOrEmpty(line)) continue;
                                var cols = ParseCsvLine(line);
                                if (cols.Count == 0) continue;

                                var ts = cols[0];
                                var valDict = new Dictionary<string, string>();
                                // Cells beyond the header's width are dropped, and empty cells are
                                // not stored, so they are written back empty.
                                for (int i = 1; i < cols.Count && (i - 1) < existingColumns.Count; i++)
                                {
                                    if (!string.IsNullOrEmpty(cols[i]))
                                        valDict[existingColumns[i - 1]] = cols[i];
                                }
                                // If the file holds two rows with the same timestamp, the later
                                // one replaces the earlier in memory, and only one is written
                                // back.
                                existingRows[ts] = valDict;
                            }
                        }
                    }
                }

                // Merge new rows
                foreach (var newRow in newRows)
                {
                    if (!existingRows.TryGetValue(newRow.Key, out var existingVal))
                        existingRows[newRow.Key] = existingVal = new Dictionary<string, string>();
                    foreach (var col in newRow.Value)
                    {
                        // New columns are appended in first-seen order, and older rows get empty
                        // cells for them.
                        if (!existingColumns.Contains(col.Key))
                            existingColumns.Add(col.Key);
                        // An existing value wins. If a row already has T1=5 and the new data has
                        // T1=6, the file keeps 5, while a new T2 for the same timestamp is filled
                        // in.
                        if (!existingVal.ContainsKey(col.Key))
                            existingVal[col.Key] = col.Value;
                    }
                }

                // Write back
                var sb = new System.Text.StringBuilder();
                sb.Append("timestamp");
                foreach (var col in existingColumns)
                    sb.Append(',').Append(EscapeCsv(col));
                sb.AppendLine();

                foreach (var row in existingRows)
                {
                    sb.Append(EscapeCsv(row.Key));
                    foreach (var col in existingColumns)
                    {
                        sb.Append(',');
                        if (row.Value.TryGetValue(col, out var v))
                            sb.Append(EscapeCsv(v));
                    }
                    sb.AppendLine();
                }

                // The whole file is rewritten from the merged map rather than appended to.
                File.WriteAllText(csvPath, sb.ToString());
            }
        }

        /// <summary>Simple CSV line parser that handles quoted values with embedded commas.</summary>
        private static List<string> ParseCsvLine(string line)
        {
            // Quote-aware split. A quote opens a quoted run even mid-field, and a doubled quote
            // inside quotes gives one literal quote. For example a,"b,c","""" gives a, b,c and a
            // single ". A blank line yields one empty field, and "a," yields "a" and "".
            var result = new List<string>();
            var current = new System.Text.StringBuilder();
            bool inQuotes = false;

            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (inQuotes)
                {
                    if (c == '"')
                    {
                        if (i + 1 < line.Length && line[i + 1] == '"')
                        {
                            current.Append('"');
                            i++; // skip escaped quote
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        current.Append(c);
                    }
                }
                else
                {
                    if (c == '"')
                        inQuotes = true;
                    else if (c == ',')
                    {
                        result.Add(current.ToString());
                        current.Clear();
                    }
                    else
                        current.Append(c);
                }
            }
            result.Add(current.ToString());
            return result;
        }

        private static string EscapeCsv(string value)
        {
            // Null and empty values become empty cells. Only values containing a comma, quote, CR
            // or LF are wrapped, with inner quotes doubled, so 5" becomes "5""", which
            // ParseCsvLine reads back as 5".
            if (string.IsNullOrEmpty(value)) return "";
            if (value.IndexOfAny(new[] { ',', '"', '\n', '\r' }) >= 0)
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }
        /// <summary>
        /// Handler for new or grown files in a database task's role folder. It debounces, parses
        /// the whole file, inserts each key's samples in batches over the task's shared connection
        /// and renames the file. Unlike RunSQL, it does not append to processed.txt; the "_sql"
        /// suffix is what makes the backlog scan skip the file later. Alarm and audit files are
        /// neither renamed nor recorded here.
        /// </summary>
        private void ChangedFile(object sender, FileSystemEventArgs e, string role, string id, bool legacy = false)
        {
            try
            {
                // Ignore internal tracking files used to avoid duplicate ingestion.
                if (Path.GetFileName(e.FullPath).Equals("datacount.log", StringComparison.OrdinalIgnoreCase) ||
                    Path.GetFileName(e.FullPath).Equals("processed.txt", StringComparison.OrdinalIgnoreCase))
                    return;

                // Debounce file changed event
                var now = DateTime.Now;
                // The key includes the task id and role, so two tasks or roles seeing the same
                // file each get their own window.
                if (_debounce.TryGetValue(id + "|" + role + "|" + e.FullPath, out var last) && (now - last) < DebounceTime)
                    return;
                _debounce[id + "|" + role + "|" + e.FullPath] = now;

                // The text is used only to check that the file is not blank.
                // fileContentToJSONWithRetry reads the file again itself.
                var content = ReadTextShared(e.FullPath);
                if (!string.IsNullOrWhiteSpace(content))
                {
                    // Parse the file content to JSON
                    var jsonContents = fileContentToJSONWithRetry(e.FullPath, content, role);
                    if (jsonContents != null)
                    {
                        int totalRecords = 0;
                        foreach (var jsonContent in jsonContents)
                        {
                            if (jsonContent.Value.Count == 0) continue;

                            // Process in batches
                            for (int i = 0; i < jsonContent.Value.Count; i += SQL_BATCH_SIZE)
                            {
                                try
                                {
                                    var batch = jsonContent.Value.Skip(i).Take(SQL_BATCH_SIZE).ToList();

                                    var batchKVP = new KeyValuePair<string, List<List<object>>>(jsonContent.Key, batch);

                                    // Convert batch to SQL and execute
                                    string batchInsertSQL = convertContentToSqlInsert(batchKVP, role, connections[id].ConnectionString, legacy);
                                    // Same lock object as RunSQL uses for this task, so the two
                                    // never run statements on one connection at the same time.
                                    lock (connections[id]) connections[id].Query(batchInsertSQL);

                                    // Counts rows sent in successful statements. Rows skipped
                                    // during SQL building or ignored on conflict are still
                                    // included.
                                    totalRecords += batch.Count;
                                }
                                catch (Exception batchEx)
                                {
                                    this.status.LogError($"SQL error for key '{jsonContent.Key}' batch {i / SQL_BATCH_SIZE}: {batchEx.Message}");
                                    // Continue with next batch even if one fails
                                }
                            }
                        }

                        string fileName = Path.GetFileName(e.FullPath);
                        string roleDisplay = TORDEVAN.Common.IsNoRole(role) ? "NoRole" : role;
                        this.status.LogSuccess($"Processed file '{fileName}' for role '{roleDisplay}' with {totalRecords} records");

                        // Rename file for non-alarm/audit files
                        if (role != "his.log.alarm" && role != "his.log.audit")
                        {
                            renameFile(e.FullPath);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.status.LogError(ex.Message);
            }
        }
        /// <summary>
        /// Open fails if the file is missing. ReadWrite sharing lets the read proceed while the
        /// producer still has the file open.
        /// </summary>
        private string ReadTextShared(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
                return sr.ReadToEnd();
        }
        /// <summary>
        /// Reads a file containing JSON objects (one per line) and returns a dictionary of key to list of JSON arrays.
        /// Format: {"tag_key": [[timestamp, value], [timestamp, value], ...]}
        /// </summary>
        private Dictionary<string, List<List<object>>> ReadTextSharedAlarmAudit(string path)
        {
            var result = new Dictionary<string, List<List<object>>>();
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
            {
                string? line;
                while ((line = sr.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (string.IsNullOrEmpty(line))
                        continue;

                    // Parse the line as a JSON object: {"key": [[timestamp, value], ...]}
                    var lineDict = JsonConvert.DeserializeObject<Dictionary<string, List<List<object>>>>(line);
                    foreach (var kvp in lineDict)
                    {
                        if (!result.ContainsKey(kvp.Key))
                        {
                            result[kvp.Key] = new List<List<object>>(kvp.Value);
                        }
                        else
                        {
                            result[kvp.Key].AddRange(kvp.Value);
                        }
                    }
                }
                return result;
            }
        }
        /// <summary>
        /// Allows up to three attempts with 100 ms between them when Json.NET reports a read or
        /// serialization error. After the third failure it throws JsonReaderException. Other
        /// exceptions, such as I/O errors, pass through at once. Alarm and audit roles parse line
        /// by line. Other roles parse the whole file as one object and return null for paths
        /// containing an alarm or audit name.
        /// </summary>
        public Dictionary<string, List<List<object>>> fileContentToJSONWithRetry(string filePath, string contentOri, string role)
        {
            int attempts = 0;
            int maxAttempts = 3;
            // The filters always hold inside the loop, so attempts counts 0, 1 and 2, and after
            // the third failure the loop ends and the throw below runs.
            while (attempts < maxAttempts)
            {
                try
                {
                    if (role != "his.log.alarm" && role != "his.log.audit")
                    {
                        if (filePath.Contains("his.log.alarm") || filePath.Contains("his.log.audit"))
                            return null;
                        // The file is read again on every attempt, so a retry sees whatever the
                        // writer has added since the previous try.
                        return JsonConvert.DeserializeObject<Dictionary<string, List<List<object>>>>(ReadTextShared(filePath));
                    }
                    else if (role == "his.log.alarm" || role == "his.log.audit")
                    {
                        return ReadTextSharedAlarmAudit(filePath);
                    }

                }
                catch (JsonReaderException) when (attempts < maxAttempts)
                {
                    attempts++;
                    Thread.Sleep(100); // Wait for 100ms before retrying
                }
                catch (JsonSerializationException) when (attempts < maxAttempts)
                {
                    attempts++;
                    Thread.Sleep(100); // Wait for 100ms before retrying
                }
            }
            throw new JsonReaderException($"Failed to deserialize after {maxAttempts} attempts for {filePath}");
        }

        /// <summary>
        /// Registers a callback with the task's trigger object. On each firing it loads at most one
        /// unprocessed file per role, so a backlog drains one file per trigger. content and
        /// filePath are reused across roles, and fullSQL holds the last statement built so that it
        /// can be logged.
        /// </summary>
        private async Task RunSQL(CancellationToken token, DbConnection conn, TORDEVANHis2sqlConfigTask task)
        {
            task.triggerObj.Monitor(token, (trigger) =>
            {
                string content, filePath;
                string fullSQL = null;
                try
                {

                    content = null;
                    filePath = null;
                    var roleList = new List<string>();
                    if (task.role is JArray)
                        roleList = ((JArray)task.role).ToObject<List<string>>();
                    else if (task.role is string)
                        roleList.Add(task.role.ToString());

                    // Ensure we have at least one role (if role is missing, try to infer from file monitoring)
                    if (roleList.Count == 0)
                        roleList.Add("");

                    roleList.ForEach((role) =>
                    {
                        // Both elements are null when no file is waiting, and the blank check
                        // below then skips the role.
                        string[] firstFile = getContentFromFirstFile(role);
                        content = firstFile[0];
                        filePath = firstFile[1];

                        if (!string.IsNullOrWhiteSpace(content))
                        {
                            Dictionary<string, List<List<object>>> jsonContents = null;
                            try
                            {
                                jsonContents = fileContentToJSONWithRetry(filePath, content, role);
                            }
                            catch (JsonReaderException parseEx)
                            {
                                // An unparseable file is still recorded as processed, so later
                                // triggers do not pick it up again.
                                this.status.LogError($"Skipping unreadable file '{Path.GetFileName(filePath)}': {parseEx.Message}");
                                recordProcessedFile(role, filePath);
                            }
                            if (jsonContents != null)
                            {
                                foreach (var jsonContent in jsonContents)
                                {
                                    if (jsonContent.Value.Count == 0) continue;

                                    // Process in batches to avoid memory issues with large files
                                    for (int i = 0; i < jsonContent.Value.Count; i += SQL_BATCH_SIZE)
                                    {
                                        try
                                        {
                                            var batch = jsonContent.Value.Skip(i).Take(SQL_BATCH_SIZE).ToList();

                                            var batchKVP = new KeyValuePair<string, List<List<object>>>(jsonContent.Key, batch);

                                            fullSQL = this.convertContentToSqlInsert(batchKVP, role, conn.ConnectionString, task.legacy);

                                            lock (conn) conn.Query(fullSQL);
                                        }
                                        catch (Exception batchEx)
                                        {
                                            this.status.LogError($"SQL error for key '{jsonContent.Key}' batch {i / SQL_BATCH_SIZE}: {batchEx.Message}");
                                            this.status.LogDebug($"SQL: {fullSQL}");
                                            // Continue with next batch even if one fails
                                        }
                                    }

                                }

                                // Mark this file as processed (per role) - record filename only
                                recordProcessedFile(role, filePath);

                                // Rename file to indicate HIS data has been processed (skip alarm and audit files)
                                if (role != "his.log.alarm" && role != "his.log.audit")
                                {
                                    renameFile(filePath);
                                }
                            }
                        }

                    });


                }
                catch (Exception ex)
                {
                    this.status.LogError(ex.Message);
                    this.status.LogDebug($"SQL: {fullSQL}");
                }
            });
        }
        /// <summary>
        /// Adds "_sql" before the extension, e.g. data-001.log becomes data-001_sql.log. Files
        /// already suffixed, names starting with '-', '+' or '!', and names of 6 characters or
        /// fewer are left alone. The length rule matches the filter in getContentFromFirstFile.
        /// Only IOException is caught here, so other errors reach the caller's catch.
        /// </summary>
        private void renameFile(string filePath)
        {
            string? directory = Path.GetDirectoryName(filePath);          // Get the directory path    
            string filenameWithoutExt = Path.GetFileNameWithoutExtension(filePath); // Get the filename without extension
            string extension = Path.GetExtension(filePath);           // Get the extension

            if (!filenameWithoutExt.EndsWith("_sql") &&
                !filenameWithoutExt.StartsWith("-") &&
                !filenameWithoutExt.StartsWith("+") &&
                filenameWithoutExt.Length > 6 &&
                !filenameWithoutExt.StartsWith("!"))
            {
                var newFilePath = Path.Combine(directory, filenameWithoutExt + "_sql" + extension);

                try
                {
                    // Rename the file
                    File.Move(filePath, newFilePath);
                }
                catch (IOException ex)
                {
                    this.status.LogError("An error occurred when renaming file: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// This process will convert the log data to an sql insert statement.
        /// Expected format for each entry in the log file:
        /// {tagkey, [[timestampMs, tagValue],...[timestampMs, tagValue]]}
        /// Examples:
        /// 1. Table: dxhis2sql
        ///    row: {his4.Objects.TagDouble, [[1750726277266, 274.20001220703125]]}
        ///    Translates to sql statement: INSERT INTO dxhis2sql (K, T, U, V) VALUES (XXXXXX);
        /// 2. Table: his.log.audit
        ///    row: {Objects.Area.Device.Event1.EventId, [[1752269160251, [v1, v2, v3, v4, offsetMs]]]}
        ///    Translates to sql statement: INSERT INTO his_log_audit (K, T, U, V1, V2, V3, V4) VALUES (XXXXXXXXX);
        /// </summary>
        /// <param name="kvp"></param>
        /// <param name="role"></param>
        /// <param name="cs"></param>
        /// <param name="legacy"></param>
        /// <returns></returns>
        private string convertContentToSqlInsert(KeyValuePair<string, List<List<object>>> kvp,
            string role, string cs, bool legacy = false)
        {
            string roleName = role;
            if (string.IsNullOrWhiteSpace(roleName))
                roleName = "dxhis2sql";
            var kvpValue = kvp.Value;
            StringBuilder resultQuery = new StringBuilder();
            // Table naming matches EnsureTablesExist: a blank role becomes dxhis2sql, and alarm
            // and audit get underscores.
            if (role != "his.log.alarm" && role != "his.log.audit")
            {
                if (legacy)
                {
                    // Start building the SQL query using the roleName
                    if (!IsValidSqliteConnectionString(cs))
                        resultQuery.Append($"INSERT INTO {roleName} (LoggedAt, TagName, DataValue) VALUES ");
                    else
                        resultQuery.Append($"INSERT OR IGNORE INTO {roleName} (LoggedAt, TagName, DataValue) VALUES ");
                }
                else
                {
                    if (!IsValidSqliteConnectionString(cs))
                        resultQuery.Append($"INSERT INTO {roleName} (K, T, U, V) VALUES ");
                    else
                        resultQuery.Append($"INSERT OR IGNORE INTO {roleName} (K, T, U, V) VALUES ");
                }


                // Iterate over the data and construct the insert statement
                for (int i = 0; i < kvpValue.Count; i++)
                {
                    var line = kvpValue[i];
                    if (line != null && line.Count >= 2) // Ensure at least 2 items
                    {
                        var valuesList = new List<object>();

                        // Handle different timestamp types
                        if (line[0] is long || line[0] is int || line[0] is double)
                        {
                            var numericTimestamp = Convert.ToInt64(line[0]);
                            var dateTimestamp = DateTimeOffset.FromUnixTimeMilliseconds(numericTimestamp);
                            var chkDateVal = dateTimestamp.LocalDateTime; // store as local time
                            // Legacy rows put time before tag name. Other rows put the tag name
                            // first and also keep the raw milliseconds in U.
                            if (legacy)
                            {
                                valuesList.Add($"'{chkDateVal.ToString("yyyy-MM-dd HH:mm:ss.fff")}'");
                                valuesList.Add($"'{kvp.Key.ToString().Replace("'", "''")}'"); // if legacy, then key is taken from file content
                            }
                            else
                            {
                                valuesList.Add($"'{kvp.Key.ToString().Replace("'", "''")}'");
                                valuesList.Add($"'{chkDateVal.ToString("yyyy-MM-dd HH:mm:ss.fff")}'");
                                valuesList.Add(numericTimestamp);
                            }
                            // Handle data value
                            if (line[1] is string)
                                valuesList.Add($"'{line[1].ToString().Replace("'", "''")}'");
                            else if (line[1] == null)
                                valuesList.Add($"'null'");
                            else if (line[1] is bool bDataValue)
                                valuesList.Add(bDataValue ? "1" : "0");
                            else
                                valuesList.Add($"'{line[1].ToString().Replace("'", "''")}'");
                        }
                        else
                        {
                            this.status.LogError($"Skipping row with unexpected format.");
                            continue;
                        }


                        int expectedColumns = legacy ? 3 : 4;
                        if (valuesList.Count != expectedColumns)
                        {
                            this.status.LogDebug($"Skipping row: expected {expectedColumns} values but got {valuesList.Count}");
                            continue; // Skip this row if it doesn't have the right number of values
                        }

                        // Add comma separator between value sets
                        if (i > 0 && resultQuery.ToString().EndsWith(")"))
                        {
                            resultQuery.Append(", ");
                        }

                        // Add the values
                        resultQuery.Append($"({string.Join(", ", valuesList)})");
                    }
                }
            }
            else if (role == "his.log.alarm" || role == "his.log.audit")
            {
                // Each entry is [timeMs, [v1, v2, v3, v4, offsetMs]]. The row time is timeMs plus
                // offsetMs, so 1000 and 250 give 1250 ms from the epoch, converted to local time.
                string roleName1 = roleName.Replace(".", "_");
                if (legacy)
                {
                    // Start building the SQL query using the roleName
                    if (!IsValidSqliteConnectionString(cs))
                        resultQuery.Append($"INSERT INTO {roleName1} (LoggedAt, TagName, State, Value1, Value2, Value3) VALUES ");
                    else
                        resultQuery.Append($"INSERT OR IGNORE INTO {roleName1} (LoggedAt, TagName, State, Value1, Value2, Value3) VALUES ");
                }
                else
                {
                    // Start building the SQL query using the roleName
                    if (!IsValidSqliteConnectionString(cs))
                        resultQuery.Append($"INSERT INTO {roleName1} (K, T, U, V1, V2, V3, V4) VALUES ");
                    else
                        resultQuery.Append($"INSERT OR IGNORE INTO {roleName1} (K, T, U, V1, V2, V3, V4) VALUES ");
                }
                // Iterate over the data and construct the insert statement
                bool first = true;
                for (int i = 0; i < kvpValue.Count; i++)
                {
                    // Any row that fails, for example because the inner list has fewer than five
                    // items or a number cannot be converted, is logged and skipped. The first flag
                    // keeps commas only between tuples that were actually written.
                    try
                    {
                        var line = kvpValue[i];
                        var valuesList = new List<object>();
                        var lineVal1 = ((System.Collections.IEnumerable)line[1]).Cast<object>().ToList();
                        long beginTimeMs = Convert.ToInt64(line[0]);
                        long beginTimeUtcMsEpoch2038 = Convert.ToInt64(lineVal1[4]);

                        var utcTimeLocal = DateTimeOffset.FromUnixTimeMilliseconds(beginTimeMs + beginTimeUtcMsEpoch2038);
                        DateTime utcTimeLocal1 = utcTimeLocal.LocalDateTime;
                        if (legacy)
                        {
                            valuesList.Add($"'{utcTimeLocal1.ToString("yyyy-MM-dd HH:mm:ss.fff")}'");
                            valuesList.Add($"'{kvp.Key.ToString().Replace("'", "''")}'"); // if legacy, then key is taken from file content
                        }
                        else
                        {
                            valuesList.Add($"'{kvp.Key.ToString().Replace("'", "''")}'");
                            valuesList.Add($"'{utcTimeLocal1.ToString("yyyy-MM-dd HH:mm:ss.fff")}'");
                            // U is recomputed from the local DateTime back to Unix milliseconds.
                            var utcTimeMs= (new DateTimeOffset(utcTimeLocal1.ToUniversalTime())).ToUnixTimeMilliseconds();
                            valuesList.Add(utcTimeMs);
                        }
                        // Each value is handled as follows: strings are quoted, null or the text
                        // "null" becomes 'null', booleans become 1 or 0, and anything else is
                        // tried as a JSON object, where an empty object becomes 'null' and any
                        // other text is quoted. Text that does not parse as an object is quoted
                        // too, or becomes 'null' when blank.
                        for (int a = 0; a < 4; a++)
                        {
                            if (lineVal1[a] is string)
                                valuesList.Add($"'{lineVal1[a].ToString().Replace("'", "''")}'");
                            else if (lineVal1[a] == null || lineVal1[a].ToString() == "null")
                                valuesList.Add($"'null'");
                            else if (lineVal1[a] is bool bVal)
                                valuesList.Add(bVal ? "1" : "0");
                            else
                            {

                                try // See if value is a valid json
                                {
                                    JObject jsonEval = JObject.Parse(lineVal1[a].ToString());
                                    if (jsonEval.Count == 0)
                                        valuesList.Add($"'null'");
                                    else
                                        valuesList.Add($"'{lineVal1[a].ToString().Replace("'", "''")}'"); // Escape quotes inside json values
                                    
                                }
                                catch (JsonReaderException) // if not convert to string
                                {
                                    if (String.IsNullOrWhiteSpace(lineVal1[a].ToString()))
                                        valuesList.Add($"'null'");
                                    else
                                        valuesList.Add($"'{lineVal1[a].ToString().Replace("'", "''")}'");
                                }
                            }
                        }

                        // Add comma separator between value sets
                        if ( !first )
                        {
                            resultQuery.Append(", ");
                        }

                        // Add the values
                        resultQuery.Append($"({string.Join(", ", valuesList)})");
                        first = false;
                    }
                    catch (Exception ex)
                    {
                        this.status.LogError($"Skipping alarm/audit row {i} for key '{kvp.Key}': {ex.Message}");
                        // Continue with next row
                    }
                }
            }

            // Close the insert statement
            if (!IsValidSqliteConnectionString(cs))
            {
                if(legacy)
                    resultQuery.Append($"ON CONFLICT (LoggedAt, TagName) DO NOTHING;");
                else
                    resultQuery.Append($"ON CONFLICT (K, T) DO NOTHING;");
            }
            else
            {
                resultQuery.Append($";");
            }

            return resultQuery.ToString();
        }
        /// <summary>
        /// Returns {content, path} for one waiting file, or two nulls when none remain. Files are
        /// excluded if already listed in processed.txt, if they have the "_sql" suffix, if their
        /// name contains "datacount" or "processed", or if the name is 6 characters or fewer.
        /// Unlike the watchers, any extension is accepted.
        /// </summary>
        private string[] getContentFromFirstFile(string role)
        {
            string dataPath = Path.Combine(Path.GetDirectoryName(base.cmdline.config), "data");
            string suffix = "_sql";
            string content = null;

            if (!string.IsNullOrEmpty(role))
            {
                dataPath = Path.Combine(dataPath, role);
            }


            Directory.CreateDirectory(dataPath);
            string trackerFile = Path.Combine(dataPath, "processed.txt");
            // Creating the tracker up front lets the ReadAllLines call below run without an
            // existence check.
            if (!File.Exists(trackerFile)) File.WriteAllText(trackerFile, ""); // Create an empty tracker file if it does not exist

            var processed = new HashSet<string>(File.ReadAllLines(trackerFile));


            // Alarm and audit roles search their subfolders as well, while other roles look only
            // at the top of their folder. Matching against processed.txt is by file name only.
            SearchOption searchType = (role != "his.log.alarm" && role != "his.log.audit") ?
                SearchOption.TopDirectoryOnly : SearchOption.AllDirectories;
            var filePaths = Directory.GetFiles(dataPath, "*", searchType)
                .Where(f =>
                    !processed.Contains(Path.GetFileName(f)) &&
                    !Path.GetFileNameWithoutExtension(f).EndsWith(suffix) &&
                    !Path.GetFileNameWithoutExtension(f).Contains("datacount") &&
                    !Path.GetFileNameWithoutExtension(f).Contains("processed") &&
                    Path.GetFileNameWithoutExtension(f).Length > 6
                ).ToList();
            string filePath = null;
            if (filePaths.Count > 0)
            {
                // Directory.GetFiles does not guarantee any order, so whichever file it lists
                // first is the one loaded next.
                filePath = filePaths[0];
            }

            if (filePath != null)
            {
                content = ReadTextShared(filePath);
            }

            return new string[] { content, filePath }; // Content and file path
        }

        /// <summary>
        /// Records a processed file by storing only the filename in processed.txt
        /// </summary>
        private void recordProcessedFile(string role, string filePath)
        {
            string dataPath = Path.Combine(Path.GetDirectoryName(base.cmdline.config), "data");

            if (!string.IsNullOrEmpty(role))
            {
                dataPath = Path.Combine(dataPath, role);
            }

            string trackerFile = Path.Combine(dataPath, "processed.txt");
            string fileName = Path.GetFileName(filePath);

            // Append the filename to the tracker file
            File.AppendAllLines(trackerFile, new[] { fileName });

            string roleDisplay = TORDEVAN.Common.IsNoRole(role) ? "NoRole" : role;
            this.status.LogSuccess($"Processed file '{fileName}' for role '{roleDisplay}' and recorded in processed.txt");
        }
    }
}
