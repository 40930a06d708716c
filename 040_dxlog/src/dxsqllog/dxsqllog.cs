/*
 * Holds the entry point and configuration model for a module that writes data to a SQL database
 * through ODBC. Main passes the SqlLog type, a built-in default configuration and the command-line
 * arguments to Module.Start. JSON-shaped classes (SqlLogConfigJson, SqlLogConfigTaskJson) become
 * runtime objects (SqlLogConfig, SqlLogConfigTask, SqlLogConfigData) through typed constructors
 * and Create overrides that take a dynamic source. The task constructor resolves the connection
 * string, mode and table name, and allocates the stores and tracking collections the task carries.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Threading.Tasks;
using TORDEVAN;

namespace dxsqllog
{
    class Program
    {
        public static async Task Main(string[] args)
        {
            await Module.Start<SqlLog>(SqlLogConfigJson.Default(), "logs MQTT data to SQL database via ODBC.", args);
        }
    }

    public class SqlLogConfigJson : DriverConfigJson<SqlLogConfigTaskJson>
    {
        public static SqlLogConfigJson Default()
        {
            // The default task has an empty url, so the task constructor falls back to a local
            // SQLite ODBC connection string.
            var cfg = new SqlLogConfigJson()
            {
                id = "sqllog",
                meta = new BaseConfigMeta { name = "dxsqllog" },
                update = new List<string> { "10000" },
                task = new List<SqlLogConfigTaskJson>
                {
                    new SqlLogConfigTaskJson
                    {
                        enable = true,
                        id = "log",
                        url = "", // e.g., Provider=MSDASQL.1;...
                        trigger = 60000,
                        watchdog = 5000,
                        data = new List<Dictionary<string, object>>
                        {
                            new Dictionary<string, object> { { "$csv", "dxsqllog.csv" } }
                        }
                    }
                }
            };

            return cfg;
        }
    }

    public class SqlLogConfigTaskJson : HistorianConfigTaskJson
    {
        public string role { get; set; }
        public string mode { get; set; }
        public string table { get; set; }

        public SqlLogConfigTaskJson()
        {
            role = "";
            // The task constructor treats only "alarm", in any letter case, as alarm mode; every
            // other value, null included, means log mode.
            mode = "log"; // log | alarm
            table = "dxsqllog";
        }
    }

    public class SqlLogConfigDataCsv : BaseConfigDataCsv
    {
    }

    public class SqlLogConfigData : BaseConfigData<SqlLogConfigData>
    {
        public SqlLogConfigData()
        {
        }

        public SqlLogConfigData(SqlLogConfigDataCsv src, string moduleId, string taskId) : base(src)
        {
            // The tag name combines the module id, the task id and the CSV row's own name.
            name = Common.ComposeTagName(moduleId, taskId, src.name);
        }

        public override SqlLogConfigData Create(dynamic src, string moduleId, string taskId)
        {
            return new SqlLogConfigData(src, moduleId, taskId);
        }
    }

    public class SqlLogConfigTask : HistorianConfigTask<SqlLogConfigTask, SqlLogConfigData, SqlLogConfigDataCsv>
    {
        public string role { get; set; }
        public bool alarmMode { get; set; }
        public string tableName { get; set; }

        public Store store { get; set; }
        public Store alarmStore { get; set; }

        public ConcurrentDictionary<string, bool> checkPublish { get; set; }

        public bool tagReceived { get; set; }
        public bool alarmReceived { get; set; }

        public System.Data.Common.DbConnection conn { get; set; }
        public string connectionString { get; set; }

        internal DatabaseType dbType { get; set; }
        internal HashSet<string> createdTables { get; set; }

        public SqlLogConfigTask()
        {
        }

        public SqlLogConfigTask(SqlLogConfigTaskJson src, string srcPath, string moduleId, ref List<StatusMessage> msg) : base(src, srcPath, moduleId, ref msg)
        {
            if (src != null)
            {
                url = src.url;
                // Without a url, the database file is named after module and task. For example,
                // moduleId "sqllog" and task id "log" give "sqllog.log.db". If either is blank,
                // srcPath "cfg/main.json" gives "main.db".
                connectionString = src.url;
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    string srcName = !string.IsNullOrWhiteSpace(moduleId) && !string.IsNullOrWhiteSpace(src.id)
                        ? $"{moduleId}.{src.id}.db"
                        : $"{Path.GetFileNameWithoutExtension(srcPath)}.db";

                    // Doubled braces inside the interpolated string produce literal braces around
                    // the driver name.
                    connectionString = $"Provider=MSDASQL.1;Persist Security Info=False;Extended Properties='driver={{SQLite3 ODBC Driver}};database=./{srcName}'";
                }

                alarmMode = src.mode?.ToLower() == "alarm";
                role = src.role ?? "";
                // A null or blank table falls back to the same name the JSON default uses.
                tableName = string.IsNullOrWhiteSpace(src.table) ? "dxsqllog" : src.table;

                store = new Store(true, true, false);
                alarmStore = new Store(true, true, false);
                checkPublish = new ConcurrentDictionary<string, bool>();
                createdTables = new HashSet<string>();

                // An enabled, otherwise empty data entry is placed at index 0, ahead of any
                // entries dataVal already holds.
                dataVal.Insert(0, new SqlLogConfigData { enable = true });
            }
        }

        /// <summary>
        /// src is dynamic, so the constructor is chosen at runtime. If src cannot bind to
        /// SqlLogConfigTaskJson, the call throws a runtime binder error.
        /// </summary>
        public override SqlLogConfigTask Create(dynamic src, string srcPath, string moduleId, ref List<StatusMessage> msg)
        {
            return new SqlLogConfigTask(src, srcPath, moduleId, ref msg);
        }
    }

    public class SqlLogConfig : DriverConfig<SqlLogConfig, SqlLogConfigTask, SqlLogConfigTaskJson>
    {
        public SqlLogConfig()
        {
        }

        public SqlLogConfig(SqlLogConfigJson src, string srcPath, ref List<StatusMessage> msg) : base(src, srcPath, ref msg)
        {
            // Only a task list that is null, not an empty one, triggers the single fallback task
            // with id "default". That task is built with the module's id and the same CSV source.
            if (src != null && src.task == null)
            {
                task.Add(new SqlLogConfigTask(new SqlLogConfigTaskJson { enable = true, id = "default", url = "", trigger = new List<string> { "60000" }, data = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "$csv", "dxsqllog.csv" } } } }, srcPath, id, ref msg));
            }
        }

        public override SqlLogConfig Create(dynamic src, string srcPath, ref List<StatusMessage> msg)
        {
            return new SqlLogConfig(src, srcPath, ref msg);
        }
    }
}
