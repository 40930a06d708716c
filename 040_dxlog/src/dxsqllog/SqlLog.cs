// SqlLog: the dxsqllog module (missing from the first commit; written from dxsqllog.cs and its sibling dxhislog's HistorianLog).
// Buffers onchange (mode "log") or onalm/onaudit (mode "alarm") payloads and writes them on each trigger as rows
// (K tag, T time, U epoch ms, V value or V1..V4 alarm fields) into the task's SQL table through 034's Database (ODBC).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TORDEVAN;

namespace dxsqllog
{
    public class SqlLog : DXModule<SqlLogConfig, SqlLogConfigTask, SqlLogConfigJson, SqlLogConfigTaskJson>
    {
        protected override ModuleType DEFAULT_MODULETYPE => ModuleType.Logger;
        protected override string DEFAULT_ADDINNAME => "SQL Logger";
        protected override string CSV_DEFAULT_CONTENT => "disable,name,description\n";
        protected override HashSet<string> CUSTOMIZE_TOPICS => new HashSet<string> {
            "xda.json://+/+/onalm",
            "xda.json://+/+/+/onalm",
            "xda.json://+/+/onaudit",
            "xda.json://+/+/+/onaudit"
        };

        private static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
        private readonly ConcurrentDictionary<string, Dictionary<string, List<List<JToken>>>> retry = new ConcurrentDictionary<string, Dictionary<string, List<List<JToken>>>>();

        public SqlLog(CommandLineOption _cmdline, ILogger<SqlLog> _logger, IHostApplicationLifetime _appLifetime) : base(_cmdline, _logger, _appLifetime)
        {
        }

        protected override void ProcessChange(List<TagData> data, string topicSrc, string topicDst)
        {
            string project = topicSrc.Split('.').First();
            if (data == null || !data.Any() || !config.projects.Contains(project) || config.projects.Contains(topicSrc))
            {
                return;
            }
            string role = topicDst == project || config.projects.Contains(topicDst) || Common.IsNoRole(topicDst) ? "" : topicDst;
            foreach (var task in config.task.Where(t => string.IsNullOrWhiteSpace(t.role) || t.role.Equals(role)))
            {
                foreach (var d in data.Where(d => d.Timestamp.ToUtc() > startupTime.AddSeconds(3).ToUtc()))
                {
                    try
                    {
                        string name = task.alarmMode ? (d.Name == "onalm" || d.Name == "onaudit" ? d.Name : null) : (d.Name == "onchange" ? d.Name : null);
                        if (name == null || d.Value == null)
                        {
                            continue;
                        }
                        var points = Parse(d.Value.ToString());
                        if (name == "onaudit")
                        {
                            Insert(task, task.tableName + "_audit", points, true);
                            continue;
                        }
                        var tdl = points.Where(p => name != "onchange" || !task.dataList.Any() || task.dataList.Contains(p.Key))
                            .SelectMany(p => p.Value.Select(gx => new TagData(p.Key, DateTimeOffset.FromUnixTimeMilliseconds(Ms(gx[0])).UtcDateTime, gx[1]))).ToList();
                        if (!tdl.Any())
                        {
                            continue;
                        }
                        (task.alarmMode ? task.alarmStore : task.store).Write(tdl, role, "");
                        task.checkPublish[role] = true;
                    }
                    catch (Exception ex)
                    {
                        status.LogException(ex, "Unable to process data changes from topic " + topicSrc + ".");
                    }
                }
            }
        }

        protected override bool StartTask(SqlLogConfigTask task, CancellationToken token)
        {
            string error;
            try
            {
                task.conn = Database.CreateConnection(task.connectionString, out error);
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            if (task.conn == null)
            {
                status.LogError($"Task {task.id}: failed to connect to the database: {error}");
                return false;
            }
            task.dbType = task.conn.GetConnectionInfo()?.server ?? DatabaseType.Unknown;
            if (!string.IsNullOrWhiteSpace(task.role))
            {
                task.checkPublish.TryAdd(task.role, false);
            }
            status.LogSuccess($"Task {task.id}: connected to the {task.dbType} database, logging {(task.alarmMode ? "alarms" : "data")} to table {task.tableName}.");
            Task.Run(() => task.triggerObj.Monitor(token, _ => Flush(task)), token);
            return true;
        }

        protected override void StopTask()
        {
            foreach (var task in config.task.Where(t => t.conn != null))
            {
                Flush(task);
                task.conn.Close();
            }
        }

        private void Flush(SqlLogConfigTask task)
        {
            foreach (var role in task.checkPublish.Keys.ToList().Where(r => task.checkPublish.TryUpdate(r, false, true)))
            {
                Dictionary<string, List<List<JToken>>> points = null;
                try
                {
                    // rows of the last failed flush are tried once more, apart, so a row that always fails cannot hold back the rest
                    if (retry.TryRemove(task.id + "|" + role, out var again))
                    {
                        try { Insert(task, task.tableName, again, task.alarmMode); }
                        catch (Exception ex) { status.LogException(ex, $"Task {task.id}: failed again to log to the database, rows dropped."); }
                    }
                    points = Parse((task.alarmMode ? task.alarmStore : task.store).ReadAndClear(role));
                    Insert(task, task.tableName, points, task.alarmMode);
                }
                catch (Exception ex)
                {
                    if (points != null)
                    {
                        retry[task.id + "|" + role] = points;
                        task.checkPublish[role] = true;
                    }
                    status.LogException(ex, $"Task {task.id}: failed to log to the database.");
                }
            }
        }

        private static Dictionary<string, List<List<JToken>>> Parse(string payload) =>
            string.IsNullOrWhiteSpace(payload) ? new Dictionary<string, List<List<JToken>>>() : JsonConvert.DeserializeObject<Dictionary<string, List<List<JToken>>>>(payload, jsonSettings);

        // One multi-row INSERT per 500 rows; (K, T) is the key, a repeated point is skipped where the server allows it.
        private void Insert(SqlLogConfigTask task, string table, Dictionary<string, List<List<JToken>>> points, bool alarm)
        {
            var rows = points.SelectMany(p => p.Value.Where(gx => gx.Count > 1).Select(gx =>
            {
                long ms = Ms(gx[0]) + (alarm && gx[1] is JArray o && o.Count > 4 ? (long?)o[4] ?? 0 : 0);
                var values = alarm ? Enumerable.Range(0, 4).Select(i => gx[1] is JArray a && a.Count > i ? Sql(a[i]) : "null") : new[] { Sql(gx[1]) };
                return $"({Sql(p.Key)}, '{DateTimeOffset.FromUnixTimeMilliseconds(ms).LocalDateTime:yyyy-MM-dd HH:mm:ss.fff}', {ms}, {string.Join(", ", values)})";
            })).ToList();
            if (!rows.Any()) return;
            string columns = alarm ? "V1, V2, V3, V4" : "V";
            lock (task)
            {
                if (!task.createdTables.Contains(table) && !task.conn.IsTableExist(table))
                {
                    string types = alarm ? "V1 VARCHAR(255), V2 VARCHAR(255), V3 VARCHAR(255), V4 VARCHAR(255)" : "V VARCHAR(255)";
                    task.conn.ExecuteNonQuery($"CREATE TABLE {table} (K VARCHAR(255), T TIMESTAMP, U BIGINT, {types}, PRIMARY KEY (K, T))");
                    status.LogSuccess($"Table {table} created.");
                }
                task.createdTables.Add(table);
                string insert = task.dbType == DatabaseType.SQLite ? "INSERT OR IGNORE INTO" : "INSERT INTO";
                string conflict = task.dbType == DatabaseType.Postgre ? " ON CONFLICT DO NOTHING" : "";
                foreach (var chunk in rows.Chunk(500))
                {
                    task.conn.ExecuteNonQuery($"{insert} {table} (K, T, U, {columns}) VALUES {string.Join(", ", chunk)}{conflict}");
                }
                status.LogDebug($"{rows.Count} row(s) logged to {table}.");
            }
        }

        // a point's time: epoch ms, or the ISO text modules publish their onchange with
        private static long Ms(JToken t) => ((JValue)t).Value.TryToTimestamp(out var d) ? ParseAPI.ToEpochMilliseconds(d) : t.Value<long>();

        private static string Sql(JToken v)
        {
            if (v == null || v.Type == JTokenType.Null) return "null";
            string s = v is JValue jv ? (jv.Value is bool b ? (b ? "1" : "0") : Convert.ToString(jv.Value, CultureInfo.InvariantCulture)) : v.ToString(Formatting.None);
            return "'" + s.Replace("'", "''") + "'";
        }
    }
}
