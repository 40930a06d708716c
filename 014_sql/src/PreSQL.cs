/*
 * Runs configured SQL statements against one database connection per task and publishes each
 * result set as a JSON tag value. StartTask opens the connection, which is a local SQLite file
 * through ODBC when the task has no url. It reads up to 1000 rows of one table into a system tag,
 * then starts ProcessAllEntriesAsync in the background. That method loads each entry's SQL, inline
 * or from a .sql file, and runs RunSQLAsync in batches of ten; each one hands ExecuteSqlQuery to
 * the entry's trigger monitor. Tag writes reach ProcessWriteTags, which queues them per task in
 * writeTag, and RunSQLBasedOnSystemTags turns system tag writes into INSERT, SELECT, DELETE or
 * UPDATE statements with their values bound as parameters. _writeTagLock guards that queue and
 * serializes query execution, and StopDevices closes the connections and disposes the semaphore.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Dapper;
using TORDEVAN;
using ConnectionState = System.Data.ConnectionState;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using MoreLinq.Extensions;
using Newtonsoft.Json;

namespace dxpresql
{
    /// <summary>
    /// PreSQL is a driver that provides /read SQL queries and store results to tags.
    /// System tags are read for real-time changes to storage table instead 
    /// </summary>
    public class PreSQL : DXDriver<PreSQLConfig, PreSQLConfigTask, PreSQLConfigJson, DriverConfigTaskJson>
    {
        // Constants instead of settings for built-in performance tuning parameters
        private const int MAX_CONCURRENT_OPERATIONS = 10;
        /// <summary>
        /// Row cap for the read at start; BuildLimitedSelectQuery puts it into the row-limit syntax
        /// of the connected server.
        /// </summary>
        private const int INIT_QUERY_ROW_LIMIT = 1000;

        /// <summary>
        /// Created with 10 slots in InitializeStartingObject; RunSQLAsync holds one slot for the
        /// length of each Monitor call, and StopDevices disposes it.
        /// </summary>
        private SemaphoreSlim _connectionSemaphore;

        protected override ModuleType DEFAULT_MODULETYPE => ModuleType.Database;
        protected override string DEFAULT_ADDINNAME => "Pre SQL";

        protected override string CSV_DEFAULT_CONTENT =>
            "name,sql,trigger,description\n" +
            "\"dxpresql\",\"$\",\"\",\"built-in dynamic access\"\n" +
            "\"sql01\",\"INSERT OR IGNORE INTO dxpresql (K, T, U, V) VALUES ('@K', '@T', @U, '@V')\",\"${my.pre.sql01?}\",\"sample: tag.set('my.pre.sql01', K=1&T=2&U=3&V=4)\"";

        /// <summary>
        /// The dictionary is concurrent but its List values are not, so every change to a queued
        /// list happens under this lock. ExecuteSqlQuery also runs its queries while holding it.
        /// </summary>
        private readonly object _writeTagLock = new object();
        /// <summary>
        /// Keyed by task id; holds tag writes that ExecuteSqlQuery consumes, removing each matching
        /// entry once its query has run.
        /// </summary>
        protected ConcurrentDictionary<string, List<TagData>> writeTag = new();

        /// <summary>
        /// One connection per task id; RunSQLBasedOnSystemTags reuses the stored one while it is
        /// open, and StopDevices closes and clears them all.
        /// </summary>
        private readonly ConcurrentDictionary<string, DbConnection> _taskConnections = new();

        public PreSQL(CommandLineOption _cmdline, ILogger<PreSQL> _logger, IHostApplicationLifetime _appLifetime) : base(
            _cmdline, _logger, _appLifetime)
        {
        }

        protected override void RegisterTags()
        {
            base.RegisterTags();
        }

        /// <summary>
        /// Writable tags are "&lt;config.id&gt;.&lt;task.id&gt;.&lt;name&gt;?" for every entry,
        /// plus "$.dxpresql.&lt;config.id&gt;.&lt;task.id&gt;.&lt;name&gt;?" for "$" entries; e.g.
        /// config "c", task "t", entry "sql01" gives "c.t.sql01?".
        /// </summary>
        protected override void RegisterWriteFilter(PreSQLConfigTask task)
        {
            List<string> taglist = new List<string>();
            task.dataVal.ForEach(t =>
            {
                string tag = config.id + "." + task.id + "." + t.name + "?";
                taglist.Add(tag);
                if (t.sql == "$")
                {
                    string tag2 = "$.dxpresql." + config.id + "." + task.id + "." + t.name + "?";
                    taglist.Add(tag2);
                }
            });
            store.Register(taglist, task.role);
            tags.Register(taglist, OnChangeEnum.OnChange);
        }

        /// <summary>
        /// Names ending in "?" are the parameter and system tags that ProcessWriteTags handles, so
        /// they are kept away from the triggers here.
        /// </summary>
        protected override void ProcessOnTriggerData(IEnumerable<TagData> data, string role)
        {
            config.task.Where(x => x.enable).ForEach(x =>
            {
                foreach (PreSQLConfigData t in x.dataVal)
                {
                    t.triggerObj?.OnData(data.Where(d => !d.Name.EndsWith("?")).ToList());
                }
            });
        }

        protected override bool StartTask(PreSQLConfigTask task, CancellationToken token)
        {
            string error = null;
            DbConnection sharedConnection = null;
            try
            {
                // Without a url the task uses the file "<config.id>_<task.id>.db", and a K,T,U,V
                // table is created for each entry before anything else runs.
                if (string.IsNullOrWhiteSpace(task.url))
                {
                    string databaseTableName = config.id + "_" + task.id + ".db";
                    string connectionString = "DRIVER=SQLite3 ODBC Driver;Database=" + databaseTableName;
                    sharedConnection = Database.CreateConnection(connectionString, out error);
                    EnsureDefaultTableExists(sharedConnection, task);
                }
                else
                {
                    sharedConnection = Database.CreateConnection(task.url, out error);
                    // With a url, a missing or unopened connection fails the start and logs the
                    // error text that CreateConnection returned.
                    if (sharedConnection == null || sharedConnection.State != ConnectionState.Open)
                    {
                        status.LogError($"Failed to create connection for task {task.id}: {error}");
                        return false;
                    }
                }

                // TryAdd keeps whichever connection was stored first under this task id.
                _taskConnections.TryAdd(task.id, sharedConnection);

                var systemTablesToRun = task.dataVal
                    .Where(x => x.sql == "$")
                    .Select(x => x.name)
                    .ToList();

                // The first "$" entry names the table that is read at start; with no such entry
                // the default "dxpresql" table is read.
                string tableName = systemTablesToRun.Any() ? systemTablesToRun.First() : "dxpresql";

                // The start read is best effort: any exception is swallowed and the task still
                // starts, and an empty result sets no tag.
                try
                {
                    string limitedQuery = BuildLimitedSelectQuery(sharedConnection, tableName, INIT_QUERY_ROW_LIMIT);
                    List<dynamic> initTableData = sharedConnection.Query(limitedQuery).ToList();
                    if (initTableData.Any())
                    {
                        string json = JsonConvert.SerializeObject(initTableData);
                        // E.g. config "c", task "t", table "dxpresql" gives
                        // "$.dxpresql.c.t.dxpresql?", holding the rows as a JSON array.
                        string systemTag = "$.dxpresql." + config.id + "." + task.id + "." + tableName + "?";
                        tags.Register(systemTag, OnChangeEnum.OnChange);
                        TagData data = new TagData(systemTag, DateTime.Now, json);
                        SetTag(data);
                    }
                }
                catch (Exception)
                {
                }
            }
            catch (Exception e)
            {
                // Reached by connection failures and by the exception that
                // EnsureDefaultTableExists rethrows.
                status.LogException(e);
                status.LogError("Please check the connection string provided.");
                return false;
            }

            // Entry processing runs in the background so StartTask can return at once; a cancelled
            // Task.Delay surfaces here as TaskCanceledException and is ignored.
            Task.Run(async () =>
            {
                try
                {
                    await ProcessAllEntriesAsync(task, sharedConnection, token);
                }
                catch (TaskCanceledException) { }
                catch (Exception e)
                {
                    status.LogException(e);
                }
            }, token);

            return true;
        }

        /// <summary>
        /// Creates a table for every entry name, including entries with ordinary SQL; blank names
        /// map to "dxpresql", and "dxpresql" is used when the task has no entries. IF NOT EXISTS
        /// makes repeated starts harmless. The rethrow makes StartTask fail.
        /// </summary>
        private void EnsureDefaultTableExists(DbConnection conn, PreSQLConfigTask task)
        {
            try
            {
                List<string> tableNames = task.dataVal.Select(x => string.IsNullOrWhiteSpace(x.name) ? "dxpresql" : x.name).ToList();
                if (!tableNames.Any())
                {
                    tableNames.Add("dxpresql");
                }
                foreach (string tableName in tableNames)
                {
                    // The (K, T) primary key is what lets the sample "INSERT OR IGNORE" skip rows
                    // whose key and time already exist.
                    string createTableSql = $@"CREATE TABLE IF NOT EXISTS {tableName} (K VARCHAR(100), T timestamp, U INTEGER UNSIGNED, V VARCHAR(100), PRIMARY KEY (K, T));";
                    conn.Query(createTableSql);
                    status.LogSuccess($"Default table '{tableName}' ensured to exist.");
                }
            }
            catch (Exception ex)
            {
                status.LogError($"Failed to create default table: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// First builds the list of (entry, SQL text, tag key) items, then runs them batch by
        /// batch.
        /// </summary>
        private async Task ProcessAllEntriesAsync(PreSQLConfigTask task, DbConnection conn, CancellationToken token)
        {
            List<(PreSQLConfigData entry, string sql, string tagkey)> entriesToProcess = new List<(PreSQLConfigData entry, string sql, string tagkey)>();

            // Null characters are removed, while tabs, vertical tabs and CRLF become spaces; e.g.
            // "SELECT *\r\nFROM t" becomes "SELECT * FROM t". A lone "\n" is left unchanged.
            string[] removeChart = new string[] { "\0", "\t", "\v", "\r\n" };

            foreach (PreSQLConfigData entry in task.dataVal)
            {
                if (token.IsCancellationRequested) break;

                string querySQL = null;
                try
                {
                    if (!string.IsNullOrWhiteSpace(entry.sql))
                    {
                        // Text not ending in ".sql", including "$", is used as the query itself.
                        // ".sql" paths starting with C:\ are read as they are, and any other path
                        // is read relative to the directory of the config file.
                        if (!entry.sql.EndsWith(".sql"))
                        {
                            querySQL = entry.sql;
                        }
                        else if (entry.sql.StartsWith(@"C:\") || entry.sql.StartsWith(@"c:\"))
                        {
                            querySQL = File.ReadAllText(entry.sql);
                        }
                        else
                        {
                            // Overwrites entry.sql with the combined path, so the configuration
                            // holds the full path from here on.
                            entry.sql = Path.Combine(new DirectoryInfo(Path.GetFullPath(cmdline.config)).Parent.FullName, entry.sql);
                            querySQL = File.ReadAllText(entry.sql);
                        }

                        foreach (var chart in removeChart)
                        {
                            if (chart == "\0")
                            {
                                querySQL = querySQL.Replace(chart, "");
                            }
                            else
                            {
                                querySQL = querySQL.Replace(chart, " ");
                            }
                        }

                        // Same form as the writable tag from RegisterWriteFilter, so
                        // ExecuteSqlQuery can match queued writes to this entry. "$" entries are
                        // queued too, but ExecuteSqlQuery runs nothing for them.
                        string tagkey = config.id + "." + task.id + "." + entry.name + "?";
                        entriesToProcess.Add((entry, querySQL, tagkey));
                    }
                    else
                    {
                        status.LogError($"{task.id} {entry.name}: sql column is empty. Please enter info required.");
                    }
                }
                catch (Exception ex)
                {
                    status.LogException(ex);
                }
            }

            // MoreLinq Batch gives groups of at most 10. A failing batch is logged and the loop
            // goes on, with a 10 ms pause between batches.
            foreach (var batch in entriesToProcess.Batch(MAX_CONCURRENT_OPERATIONS))
            {
                if (token.IsCancellationRequested) break;

                var tasks = batch.Select(entry =>
                    RunSQLAsync(token, conn, entry.sql, entry.tagkey, entry.entry, task.id)).ToList();

                try
                {
                    await Task.WhenAll(tasks);
                }
                catch (Exception ex)
                {
                    status.LogError("Batch execution error: " + ex.Message);
                }

                await Task.Delay(10, token);
            }
        }

        /// <summary>
        /// Resets the write queue and creates a fresh 10-slot semaphore for each start.
        /// </summary>
        protected override void InitializeStartingObject()
        {
            base.InitializeStartingObject();
            writeTag = new ConcurrentDictionary<string, List<TagData>>();
            _connectionSemaphore = new SemaphoreSlim(MAX_CONCURRENT_OPERATIONS, MAX_CONCURRENT_OPERATIONS);
        }

        /// <summary>
        /// Each task's filtered writes are queued and passed to its entries' triggers; system tag
        /// writes among them are then run as table statements.
        /// </summary>
        protected override void ProcessWriteTags(List<TagData> data, string role, string? topicSrc)
        {
            config.update.OnData(data);
            config.task.ForEach(x =>
            {
                List<TagData> taglist = store.Filter(data, x.readOnly, role, topicSrc);
                if (taglist.Any())
                {
                    // If two threads both pass the check, TryAdd keeps only the first list, so no
                    // queued data is lost.
                    if (!writeTag.ContainsKey(x.id))
                    {
                        writeTag.TryAdd(x.id, new List<TagData>());
                    }
                    lock (_writeTagLock)
                    {
                        writeTag[x.id].AddRange(taglist);
                    }
                    x.dataVal.ForEach(t => t.triggerObj?.OnData(taglist));
                }

                // For "$" entries the system tag is looked up in the task's filtered writes.
                // Without any "$" entry, the default dxpresql system tag is looked up in the full
                // data.
                List<PreSQLConfigData> queryTableList = x.dataVal.Where(v => v.sql == "$").ToList();
                if (queryTableList.Any())
                {
                    queryTableList.ForEach(s =>
                    {
                        string systemTag = "$.dxpresql." + config.id + "." + x.id + "." + s.name + "?";
                        List<TagData> tablaSQLValue = taglist.Where(d => d.Name == systemTag).ToList();
                        if (tablaSQLValue.Any())
                        {
                            foreach (TagData tagData in tablaSQLValue)
                            {
                                RunSQLBasedOnSystemTags(x, tagData, s.name);
                            }
                        }
                    });
                }
                else
                {
                    string systemTag = "$.dxpresql." + config.id + "." + x.id + "." + "dxpresql" + "?";
                    List<TagData> tablaSQLValue = data.Where(d => d.Name == systemTag).ToList();
                    if (tablaSQLValue.Any())
                    {
                        foreach (TagData tagData in tablaSQLValue)
                        {
                            RunSQLBasedOnSystemTags(x, tagData, "dxpresql");
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Reuses the task's open connection, or opens a new one from the same connection settings
        /// StartTask uses. The tag value then picks the statement: no "[" gives INSERT, "[" with
        /// "&gt;" gives SELECT, "[" with "()" gives DELETE, and any other value gives UPDATE.
        /// </summary>
        private void RunSQLBasedOnSystemTags(PreSQLConfigTask task, TagData tagData, string tableName)
        {
            DbConnection sharedConnection = null;
            string connectionString = null;
            string sql;
            bool returnData = false;

            if (_taskConnections.TryGetValue(task.id, out DbConnection existingConnection) &&
                existingConnection != null &&
                existingConnection.State == ConnectionState.Open)
            {
                sharedConnection = existingConnection;
            }
            else if (string.IsNullOrWhiteSpace(task.url))
            {
                string databaseTableName = config.id + "_" + task.id + ".db";
                string connStr = "DRIVER= SQLite3 ODBC Driver; Database = " + databaseTableName;
                connectionString = connStr;
                string dummyError = null;
                sharedConnection = Database.CreateConnection(connectionString, out dummyError);
            }
            else
            {
                connectionString = task.url;
                string dummyError = null;
                sharedConnection = Database.CreateConnection(connectionString, out dummyError);
            }

            DynamicParameters args = new DynamicParameters();
            // Only the text after each "=" is used, in order; e.g. "K='a'&U=3" gives "INSERT INTO
            // dxpresql VALUES(?p0?,?p1?)" with p0="a" and p1=3.
            if (!tagData.Value.ToString().Contains("["))
            {
                string[] splitAnds = tagData.Value.ToString().Split("&");
                List<string> inserts = new List<string>();
                splitAnds.ForEach(v =>
                {
                    string[] splits = v.Split("=");
                    inserts.Add(Parameter(args, splits[1]));
                });

                string values = string.Join(",", inserts);
                sql = "INSERT INTO " + tableName + " VALUES(" + values + ")";
            }
            else if (tagData.Value.ToString().Contains(">"))
            {
                // E.g. "[U>4]" gives "SELECT * FROM t WHERE U>?p0?;" with p0=4.
                string getQueryString = tagData.Value.ToString().Replace("[", "").Replace("]", "");

                sql = "SELECT * FROM " + tableName + " WHERE " + Conditions(args, getQueryString) + ";";
                returnData = true;
            }
            else if (tagData.Value.ToString().Contains("()"))
            {
                // E.g. "[K:'a']=()" becomes "K:'a'", then "K='a'", giving "DELETE FROM t WHERE
                // K=?p0?;". All spaces are removed, including those inside quoted values.
                string deleteQueryString = tagData.Value.ToString().Replace("[", "").Replace("]", "").Replace(" ", "")
                    .Replace("=()", "").Replace(":", "=");
                sql = "DELETE FROM " + tableName + " WHERE " + Conditions(args, deleteQueryString) + ";";
                returnData = true;
            }
            else
            {
                // E.g. "V[K:'a'+U:3]='x'" gives "UPDATE t SET V=?p0? WHERE K=?p1? AND U=?p2?;".
                // Here "+" becomes AND and "," becomes OR, and the SET parameter is numbered first
                // because it is built first.
                string[] splitUpdate = tagData.Value.ToString().Split("[");
                string keyVal = splitUpdate[0];
                string[] afterSplitUpdate = splitUpdate[1].Split("]=");
                string Val = afterSplitUpdate[1];
                string conds = afterSplitUpdate[0].Replace(":", "=").Replace("+", " AND ").Replace(",", " OR ");
                sql = "UPDATE " + tableName + " SET " + Condition(args, keyVal, "=", Val) + " WHERE " + Conditions(args, conds) + ";";
            }

            if (!string.IsNullOrWhiteSpace(sql))
            {
                // No connection, or one that is not open, drops the statement without logging.
                if (sharedConnection == null || sharedConnection.State != ConnectionState.Open)
                {
                    return;
                }

                // INSERT and UPDATE results are discarded.
                if (!returnData)
                {
                    sharedConnection.Query(sql, args);
                }
                else
                {
                    List<dynamic> list = sharedConnection.Query(sql, args).ToList();
                    string json = JsonConvert.SerializeObject(list);
                    // SELECT and DELETE results go to the system tag plus the raw value, e.g.
                    // "$.dxpresql.c.t.dxpresql?[U>4]", so each distinct request gets its own tag.
                    string systemTag = "$.dxpresql." + config.id + "." + task.id + "." + tableName + "?" +
                                       tagData.Value;
                    tags.Register(systemTag, OnChangeEnum.DoNothing);
                    TagData data = new TagData(systemTag, DateTime.Now, json);
                    SetTag(data);
                }
            }
        }

        // A value of a system tag ('text' or a number) as a parameter (Dapper's ?name? marks an ODBC parameter by position)
        private static string Parameter(DynamicParameters args, string value)
        {
            // Names run p0, p1, … from the current count, so each call adds the next name in
            // order. Quoted text loses its quotes and '' becomes '; e.g. "'it''s'" gives "it's".
            // Otherwise "3" is stored as long 3, "2.5" as double 2.5, and anything else as plain
            // text.
            string name = "p" + args.ParameterNames.Count();
            value = value.Trim();
            if (value.Length > 1 && value.StartsWith("'") && value.EndsWith("'"))
                args.Add(name, value.Substring(1, value.Length - 2).Replace("''", "'"));
            else if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long number))
                args.Add(name, number);
            else if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double real))
                args.Add(name, real);
            else
                args.Add(name, value);
            return "?" + name + "?";
        }

        // "column op value" with the column checked as a plain name and the value as a parameter
        private static string Condition(DynamicParameters args, string column, string op, string value)
        {
            // A column that is not all word characters throws, and the exception leaves
            // RunSQLBasedOnSystemTags, so no statement runs.
            if (!Regex.IsMatch(column.Trim(), @"^\w+$")) throw new ArgumentException("Invalid column name: " + column);
            return column.Trim() + op + Parameter(args, value);
        }

        // The conditions of a system tag ("K='a' AND U>4") with each value as a parameter
        private static string Conditions(DynamicParameters args, string conds)
        {
            // Each clause is a column, an operator and a value, followed by AND, OR or the end of
            // the text; the value is either quoted with '' escapes or an unquoted run without
            // spaces or quotes. Two-character operators are tried before one-character ones, so
            // "<=" is not read as "<". Repeated groups keep every capture, and index i lines up
            // each clause's column, operator, value and joining keyword.
            Match m = Regex.Match(conds, @"^(?:\s*(\w+)\s*(<=|>=|<>|!=|=|<|>)\s*('(?:[^']|'')*'|[^\s']+)\s*(AND|OR|$))+$", RegexOptions.IgnoreCase);
            if (!m.Success) throw new ArgumentException("Invalid condition: " + conds);
            return string.Join(" ", m.Groups[1].Captures.Select((c, i) =>
                Condition(args, c.Value, m.Groups[2].Captures[i].Value, m.Groups[3].Captures[i].Value) + " " + m.Groups[4].Captures[i].Value)).Trim();
        }

        private async Task RunSQLAsync(CancellationToken token, DbConnection conn, string query, string tagkey, PreSQLConfigData t, string id)
        {
            // Cancellation while waiting throws before a slot is taken, so the finally block never
            // releases a slot it does not hold.
            await _connectionSemaphore.WaitAsync(token);
            try
            {
                t.triggerObj.Monitor(token, trigger =>
                {
                    ExecuteSqlQuery(conn, query, tagkey, t, id);
                });
            }
            finally
            {
                _connectionSemaphore.Release();
            }
        }

        /// <summary>
        /// Queued writes for this entry are run first: each one is removed, its "k=v" pairs are
        /// applied, and the result goes to the tag key plus the raw value, e.g.
        /// "c.t.sql01?K=1&amp;T=2". With none queued, the current value of the tag key supplies the
        /// parameters and the result goes to the key without "?", e.g. "c.t.sql01". An exception is
        /// logged and ends this run.
        /// </summary>
        private void ExecuteSqlQuery(DbConnection conn, string query, string tagkey, PreSQLConfigData t, string id)
        {
            string param = null;
            string processQuery = null;

            lock (_writeTagLock)
            {
                try
                {
                    if (conn.State != ConnectionState.Open)
                    {
                        status.LogError($"Connection is not open for {id}. State: {conn.State}");
                        return;
                    }

                    if (writeTag.TryGetValue(id, out List<TagData> written) && written.Any(d => d.Name == tagkey) && t.sql != "$")
                    {
                        if (writeTag.TryGetValue(id, out List<TagData> tagDatas))
                        {
                            // Iterating a copy allows matching entries to be removed from the live
                            // list during the loop.
                            foreach (TagData data in tagDatas.ToList())
                            {
                                if (data.Name == tagkey)
                                {
                                    tagDatas.Remove(data);
                                    param = data.Value.ToString();
                                    processQuery = ProcessParams(query, param);
                                    var resultRows = conn.Query(processQuery);
                                    string json = JsonConvert.SerializeObject(resultRows.ToList());

                                    string writeTagkey = tagkey + param;
                                    tags.Register(writeTagkey, OnChangeEnum.DoNothing);
                                    TagData dataInstance = new TagData(writeTagkey, DateTime.Now, json);
                                    SetTag(dataInstance);
                                }
                            }
                        }
                    }
                    else if (t.sql != "$")
                    {
                        TagData queryParamter = tags.Get(tagkey, OnChangeEnum.PreserveOldValueIfTheSame);
                        if (queryParamter != null)
                        {
                            param = queryParamter.Value.ToString();
                            processQuery = ProcessParams(query, param);
                        }
                        else
                        {
                            // With no parameter tag the query runs without substitution.
                            param = "param";
                            processQuery = query;
                        }

                        var resultRows = conn.Query(processQuery);
                        string json = JsonConvert.SerializeObject(resultRows.ToList());

                        string writeTagkey = tagkey.Replace("?", "");
                        tags.Register(writeTagkey, OnChangeEnum.DoNothing);
                        TagData data = new TagData(writeTagkey, DateTime.Now, json);
                        SetTag(data);
                    }
                }
                catch (Exception e)
                {
                    status.LogError("SQL execution error for " + tagkey + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// E.g. limit 1000 on MSSQL gives "SELECT TOP 1000 * FROM dxpresql". Unknown connection
        /// info and any other server fall back to LIMIT, the form SQLite accepts.
        /// </summary>
        private string BuildLimitedSelectQuery(DbConnection conn, string tableName, int limit)
        {
            ConnectionInfo connectionInfo = Database.GetConnectionInfo(conn);
            if (connectionInfo != null)
            {
                switch (connectionInfo.server)
                {
                    case Server.MSSQL:
                    case Server.ASE:
                        return $"SELECT TOP {limit} * FROM {tableName}";
                    case Server.Informix:
                        return $"SELECT FIRST {limit} * FROM {tableName}";
                    case Server.DB2:
                    case Server.AS400:
                        return $"SELECT * FROM {tableName} FETCH FIRST {limit} ROWS ONLY";
                }
            }
            return $"SELECT * FROM {tableName} LIMIT {limit}";
        }

        public string ProcessParams(string query, string param)
        {
            if (string.IsNullOrWhiteSpace(param)) return query;

            string[] lists;
            Dictionary<string, string> keyValues = new Dictionary<string, string>();

            if (param.Contains("&"))
            {
                lists = param.Split("&");
            }
            else
            {
                lists = new List<string>() {param}.ToArray();
            }

            foreach (string list in lists)
            {
                if (list.Contains("="))
                {
                    // The value is the text between the first and second "="; anything after a
                    // second "=" is dropped.
                    string[] equalsplit = list.Split("=");
                    if (equalsplit.Length > 0 && !keyValues.ContainsKey(equalsplit[0]))
                    {
                        keyValues.Add(equalsplit[0], equalsplit[1]);
                    }
                }
            }

            if (keyValues.Any())
            {
                foreach (KeyValuePair<string, string> keyValue in keyValues)
                {
                    if (query.Contains("@" + keyValue.Key))
                    {
                        // Replace is plain text, so "@K" also matches the start of a longer name
                        // such as "@KEY".
                        query = query.Replace("@" + keyValue.Key, keyValue.Value.ToString());
                    }
                }
            }

            return query;
        }

        /// <summary>
        /// Each connection is closed if open and then disposed, and an error on one is logged
        /// without stopping the others. The ?. skips the semaphore when it was never created.
        /// </summary>
        protected override void StopDevices()
        {
            foreach (var kvp in _taskConnections)
            {
                try
                {
                    if (kvp.Value != null)
                    {
                        if (kvp.Value.State == ConnectionState.Open)
                        {
                            kvp.Value.Close();
                        }
                        kvp.Value.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    status.LogError($"Error disposing connection for task {kvp.Key}: {ex.Message}");
                }
            }
            _taskConnections.Clear();
            _connectionSemaphore?.Dispose();
        }

        protected override void IOBuilder(object client, PreSQLConfigTask task, CancellationToken token)
        {
            // Required but not used - kept for base class compatibility
        }
    }
}
