using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.Data.Odbc;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TORDEVAN
{
    /// <summary>
    /// Database Utility
    /// </summary>
    public static class Database
    {
        #region Definition

        /// <summary>
        /// Database connection information
        /// </summary>
        private static Dictionary<string, ConnectionInfo> dbinfo = new Dictionary<string, ConnectionInfo>();
        private static object dbinfo_lock = new object();

        /// <summary>
        /// Default query timeout
        /// </summary>
        public const int DEFAULTTIMEOUT = 60;

        /// <summary>
        /// Database-specific capabilities
        /// </summary>
        private enum Feature
        {
            // MS Access (.mdb,.accdb) via OleDB/Odbc supports none of the following.

            /// <summary>
            /// Support multi-row inserts with single SQL statement - i.e. INSERT INTO ... (...) VALUES (...), (...)...
            /// </summary>
            MultiRowInserts, // Insert Performance - PostgreSQL > SQLServer > MySQL > Others (Slow)

            /// <summary>
            /// Support multi-row inserts with single SQL statement using UNION ALL - i.e. SELECT 1 AS Col1, 2 AS Col FROM dual UNION ALL...
            /// </summary>
            MultiRowUnionAll, // UNION ALL

            /// <summary>
            /// Support SQL batch execution with single SQL statement - i.e. SELECT 1; INSERT INTO x VALUES (1,2,3)
            /// </summary>
            BatchProcessing, // Batch Processing

            /// <summary>
            /// Support dummy table - i.e. SELECT ... FROM DUAL
            /// </summary>
            SelectFromDual, // Oracle dummy table
        }

        /// <summary>
        /// Servers that support query batching feature - i.e. INSERT INTO ... (...) VALUES (...), (...)...
        /// </summary>
        private static readonly List<Server> featureMultiRowInserts = new List<Server>(new Server[] { Server.Postgre, Server.MSSQL, Server.DB2, Server.MySQL, Server.SQLite, Server.DM, Server.KingbaseES, Server.GaussDB, Server.OceanBase, Server.GBase, Server.HighGo, Server.Shentong });

        /// <summary>
        /// Servers that support SQL with multiple statements
        /// </summary>
        private static readonly List<Server> featureBatchProcessing = new List<Server>(new Server[] { Server.Postgre, Server.MSSQL, Server.DB2, Server.SQLite, Server.KingbaseES, Server.GaussDB, Server.HighGo });

        /// <summary>
        /// Servers that support batch processing with UNION ALL feature - i.e. SELECT 1 AS Col1, 2 AS Col FROM dual UNION ALL...
        /// </summary>
        private static readonly List<Server> featureMultiRowUnionAll = new List<Server>(new Server[] { Server.Oracle, Server.DM, Server.Shentong });

        /// <summary>
        /// Servers that support dummy table - i.e. SELECT ... FROM DUAL
        /// </summary>
        private static readonly List<Server> featureSelectFromDual = new List<Server>(new Server[] { Server.Oracle, Server.DM, Server.Shentong });

        #endregion

        #region Connection

        /// <summary>
        /// Get the connection information of a DbConnection.
        /// </summary>
        /// <param name="db">DbConnection.</param>
        /// <returns></returns>
        public static ConnectionInfo? GetConnectionInfo(this DbConnection db)
        {
            // If the connection hasn't been opened or error/broken, remove the cached info
            if (db == null)
                return null;
            else if (db.State == ConnectionState.Closed || db.State == ConnectionState.Broken)
            {
                lock (dbinfo_lock)
                {
                    dbinfo.Remove(db.ConnectionString);
                }
                return null;
            }
            else
            {
                lock (dbinfo_lock)
                {
                    if (!dbinfo.ContainsKey(db.ConnectionString))
                        return null;
                    else
                        return dbinfo[db.ConnectionString];
                }
            }
        }

        /// <summary>
        /// Save the connection information of a DbConnection.
        /// </summary>
        /// <param name="db">DbConnection.</param>
        /// <param name="csinfo">Connection information.</param>
        private static void SetConnectionInfo(this DbConnection db, ConnectionInfo csinfo)
        {
            if (db != null && csinfo != null && !string.IsNullOrEmpty(db.ConnectionString))
            {
                lock (dbinfo_lock)
                {
                    dbinfo[db.ConnectionString] = csinfo;
                }
            }
        }     

        #endregion

        #region Query

        /// <summary>
        /// Get SqlDbType of an object.
        /// </summary>
        /// <param name="obj">Object</param>
        /// <returns>SqlDbType</returns>
        private static SqlDbType ToSqlDbType(this object obj)
        {
            if (obj == null)
                return SqlDbType.Variant;
            else
                return obj.GetType().ToSqlDbType();
        }

        /// <summary>
        /// Get SqlDbType of a Type.
        /// </summary>
        /// <param name="type">Type</param>
        /// <returns>SqlDbType</returns>
        private static SqlDbType ToSqlDbType(this Type type)
        {
            if (type == typeof(byte) || type == typeof(byte?))
                return SqlDbType.TinyInt;
            if (type == typeof(sbyte) || type == typeof(sbyte?) || type == typeof(short) || type == typeof(short?))
                return SqlDbType.SmallInt;
            if (type == typeof(ushort) || type == typeof(ushort?) || type == typeof(int) || type == typeof(int?))
                return SqlDbType.Int;
            if (type == typeof(uint) || type == typeof(uint?) || type == typeof(long) || type == typeof(long?) || type == typeof(ulong) || type == typeof(ulong?))
                return SqlDbType.BigInt;
            if (type == typeof(float) || type == typeof(float?))
                return SqlDbType.Float;
            if (type == typeof(double) || type == typeof(double?))
                return SqlDbType.Real;
            if (type == typeof(decimal) || type == typeof(decimal?))
                return SqlDbType.Decimal;
            if (type == typeof(bool) || type == typeof(bool?))
                return SqlDbType.Bit;
            if (type == typeof(string))
                return SqlDbType.NVarChar;
            if (type == typeof(char) || type == typeof(char?))
                return SqlDbType.NChar;
            if (type == typeof(Guid) || type == typeof(Guid?))
                return SqlDbType.UniqueIdentifier;
            if (type == typeof(DateTime) || type == typeof(DateTime?))
                return SqlDbType.DateTime;
            if (type == typeof(DateTimeOffset) || type == typeof(DateTimeOffset?))
                return SqlDbType.DateTimeOffset;
            if (type == typeof(byte[]))
                return SqlDbType.Binary;
            else
                return SqlDbType.Binary;
        }

        /// <summary>
        /// Convert an object value to SQL format by its type.
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        public static string ToSqlVal(this object src)
        {
            SqlDbType dataType = ToSqlDbType(src);

            switch (dataType)
            {
                case SqlDbType.NChar:
                    return "'" + ((char)src) + "'";
                case SqlDbType.NVarChar:
                case SqlDbType.UniqueIdentifier:
                    return "'" + (src.ToString()!.Replace("'", "''")) + "'";
                case SqlDbType.DateTime:
                case SqlDbType.DateTime2:
                    return "{ts '" + ((DateTime)src).ToString("yyyy-MM-dd HH:mm:ss.fff") + "'}";
                case SqlDbType.DateTimeOffset:
                    return "{ts '" + ((DateTimeOffset)src).DateTime.ToString("yyyy-MM-dd HH:mm:ss.fff") + "'}";
                case SqlDbType.BigInt:
                case SqlDbType.SmallInt:
                case SqlDbType.TinyInt:
                case SqlDbType.Int:
                case SqlDbType.Decimal:
                case SqlDbType.Float:
                case SqlDbType.Real:
                    return src.ToString();
                case SqlDbType.Bit:
                    return ((bool)src) == false ? "'0'" : "'1'";
                case SqlDbType.Binary when src is byte[] bytes:
                    return "X'" + Convert.ToHexString(bytes) + "'";
            }

            return "null";
        }

        /// <summary>
        /// Create a DbConnection based on the connection string (OleDB, ODBC, or SQLClient).
        /// To create connection to MS Access (*.mdb or *.accdb) database, one has to install and use the 32-bit version of the 
        /// "Microsoft Access Database Engine Redistributable" that matches the .NET Framework bit, such as:
        ///     "2007 Office System Driver: Data Connectivity Components" (for .NET Framework 4.0 x86), and
        ///     "Microsoft Access Database Engine 2010 Redistributable (for .NET Framework 4.0 x64)";
        /// Never mix up .NET bit with database driver bit!
        /// </summary>
        /// <param name="connectionString"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static DbConnection? CreateConnection(string connectionString, out string error)
        {
            error = string.Empty;

            // Connecting to MS Access (*.mdb and *.accdb)
            ConnectionInfo csinfo = new ConnectionInfo();
            csinfo.connectionString = connectionString;
            var conn = CreateConnection(csinfo, out error);
            if (conn == null && csinfo.server == Server.Access)
            {
                // Retry another driver if both the new .accdb and the old .mdb drivers are specified
                // Replace the first one with the second one, if the first works, the second doesn't.
                if (connectionString.Contains("{Microsoft Access Driver (*.mdb, *.accdb)}"))
                {
                    connectionString = connectionString.Replace("{Microsoft Access Driver (*.mdb, *.accdb)}", "{Microsoft Access Driver (*.mdb)}");
                }
                else if (connectionString.Contains("{Microsoft Access Driver (*.mdb)}"))
                {
                    connectionString = connectionString.Replace("{Microsoft Access Driver (*.mdb)}", "{Microsoft Access Driver (*.mdb, *.accdb)}");
                }

                csinfo.connectionString = connectionString;
                conn = CreateConnection(csinfo, out error);
            }
            return conn;
        }
        private static DbConnection? CreateConnection(ConnectionInfo csinfo, out string error)
        {
            error = string.Empty;

            DbConnection? conn = null;
            if (csinfo != null && !string.IsNullOrEmpty(csinfo.parsedConnectionString))
            {
                try
                {
                    // Open Connection
                    switch (csinfo.provider)
                    {
                        case Provider.OleDb:
                            if (!OperatingSystem.IsWindows())
                            {
                                throw new PlatformNotSupportedException("OLE DB connections are only supported on Windows.");
                            }
                            conn = new OleDbConnection(csinfo.parsedConnectionString);
                            break;
                        case Provider.Odbc:
                            conn = new OdbcConnection(csinfo.parsedConnectionString);
                            break;
                        case Provider.SqlClient:
                            conn = new SqlConnection(csinfo.parsedConnectionString);
                            break;
                        case Provider.NoSql:
                            conn = new NoSqlConnection(csinfo.parsedConnectionString);
                            break;
                    }

                    // Save the connection and its information
                    if (conn != null)
                    {
                        conn.Open(); // If failed, an exception will be throw, unless csinfo is NoSQL type
                        conn.SetConnectionInfo(csinfo);
                    }
                }
                catch (System.Exception ex)
                {
                    // Failed to connect
                    if (conn != null)
                        conn = null;

                    ex.ToString(); // Extra Statement (For Break Point)
                    error = ex.Message;
                }
            }

            return conn;
        }

        /// <summary>
        /// Create a query command.
        /// </summary>
        /// <param name="db">DbConnection</param>
        /// <param name="sql">SQL Query</param>
        /// <param name="timeout">Query Timeout</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        private static DbCommand CreateCommand(DbConnection db, string sql, int timeout = DEFAULTTIMEOUT)
        {
            // Validate input

            if (db == null || db.State != ConnectionState.Open)
                throw new ArgumentException("DbConnection must be valid and opened.");

            if (string.IsNullOrEmpty(sql))
                throw new ArgumentException("SQL query must be valid and not empty.");

            DbCommand cmd;

            // Create Command

            try
            {
                cmd = db.CreateCommand();
                cmd.CommandText = sql;
                cmd.CommandType = CommandType.Text;
                cmd.CommandTimeout = timeout;
            }
            catch (Exception ex)
            {
                // Save Debug Data
                ex.Data.Add("Connection", db.ToString());
                ex.Data.Add("TimeOut", timeout);
                ex.Data.Add("SQL", sql);

                throw;
            }

            return cmd;
        }

        /// <summary>
        /// Insert data to database using recommended methods.
        /// <para>1) Use the keepLatestOnly option to use "Delete previous rows and insert new row" method to keep latest data only.</para>
        /// <para>2) Use the primary key when creating and updating the DataTable to use "Update if existed, insert if Not existed" method.</para>
        /// </summary>
        /// <param name="db">DbConnection</param>
        /// <param name="data">Data to be inserted</param>
        /// <param name="keepLatestOnly">Only keep the latest data. This use "Delete previous rows and insert new row" method to keep latest data only.</param>
        /// <param name="timeout">Query timeout, but it will be overridden to be not less than DEFAULTTIMEOUT</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="TypeAccessException"></exception>
        public static async Task<int> InsertAsync(this DbConnection db, List<DataTable> data, bool keepLatestOnly, int timeout = DEFAULTTIMEOUT)
        {
            // Validate input

            if (db == null || db.State != ConnectionState.Open)
                throw new ArgumentException("DbConnection must be valid and opened.");

            if (data == null)
                throw new ArgumentException("Data must be valid.");

            if (db.GetType() == typeof(NoSqlConnection))
                throw new TypeAccessException("NoSQL data not supported.");

            int ret = 0;

            if (data.Any())
            {
                if (keepLatestOnly)
                {
                    // Update + Insert to keep the latest row only
                    ret = await Upsert_SqlAsync(db, data);
                }
                else
                {
                    // Ignore timeout. Use the defined DB query timeout.
                    if (IsFeaturePresent(GetConnectionInfo(db), Feature.MultiRowInserts) && db.GetType() == typeof(SqlConnection))
                    {
                        // Faster method for MSSQL server - See https://stackoverflow.com/a/55755967
                        ret = await Insert_MSSQLAsync(db, data);
                    }
                    else
                    {
                        // Faster method for other database
                        ret = await Insert_SqlAsync(db, data, DEFAULTTIMEOUT);
                    }
                }
            }

            return ret;
        }        
        /// <summary>
        /// Insert data to database using recommended methods.
        /// <para>1) Use the keepLatestOnly option to use "Delete previous rows and insert new row" method to keep latest data only.</para>
        /// <para>2) Use the primary key when creating and updating the DataTable to use "Update if existed, insert if Not existed" method.</para>
        /// </summary>
        /// <param name="db">DbConnection</param>
        /// <param name="data">Data to be inserted</param>
        /// <param name="keepLatestOnly">Only keep the latest data. This use "Delete previous rows and insert new row" method to keep latest data only.</param>
        /// <param name="timeout">Query timeout, but it will be overridden to be not less than DEFAULTTIMEOUT</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="TypeAccessException"></exception>
        public static int Insert(this DbConnection db, List<DataTable> data, bool keepLatestOnly, int timeout = DEFAULTTIMEOUT)
        {
            // Validate input

            if (db == null || db.State != ConnectionState.Open)
                throw new ArgumentException("DbConnection must be valid and opened.");

            if (data == null)
                throw new ArgumentException("Data must be valid.");

            if (db.GetType() == typeof(NoSqlConnection))
                throw new TypeAccessException("NoSQL data not supported.");

            int ret = 0;

            if (data.Any())
            {
                if (keepLatestOnly)
                {
                    // Update + Insert to keep the latest row only
                    ret = Upsert_SqlAsync(db, data).GetAwaiter().GetResult();
                }
                else
                {
                    // Ignore timeout. Use the defined DB query timeout.
                    if (IsFeaturePresent(GetConnectionInfo(db), Feature.MultiRowInserts) && db.GetType() == typeof(SqlConnection))
                    {
                        // Faster method for MSSQL server - See https://stackoverflow.com/a/55755967
                        ret = Insert_MSSQLAsync(db, data).GetAwaiter().GetResult();
                    }
                    else
                    {
                        // Faster method for other database
                        ret = Insert_SqlAsync(db, data, timeout).GetAwaiter().GetResult();
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Insert data to sql and nosql database using recommended methods.
        /// <para>Use the keepLatestOnly option to use "Delete previous rows and insert new row" method to keep latest data only.</para>
        /// </summary>
        /// <param name="db">DbConnection</param>
        /// <param name="data">Data to be inserted</param>
        /// <param name="keepLatestOnly">Only keep the latest data. This use "Delete previous rows and insert new row" method to keep latest data only.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="TypeAccessException"></exception>
        public static async Task<int> InsertAsync<T>(this DbConnection db, string collection, List<T> data, bool keepLatestOnly)
        {
            // Validate input

            if (db == null || db.State != ConnectionState.Open)
                throw new ArgumentException("DbConnection must be valid and opened.");

            if (data == null)
                throw new ArgumentException("Data must be valid.");

            if (db.GetType() != typeof(NoSqlConnection))
                throw new TypeAccessException("SQL data not supported.");

            if(string.IsNullOrWhiteSpace(collection))
                throw new ArgumentException("Collection must be valid.");

            return await((NoSqlConnection)db).InsertAsync(collection, data, keepLatestOnly);
        }
        /// <summary>
        /// Insert data to sql and nosql database using recommended methods.
        /// <para>Use the keepLatestOnly option to use "Delete previous rows and insert new row" method to keep latest data only.</para>
        /// </summary>
        /// <param name="db">DbConnection</param>
        /// <param name="data">Data to be inserted</param>
        /// <param name="keepLatestOnly">Only keep the latest data. This use "Delete previous rows and insert new row" method to keep latest data only.</param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        /// <exception cref="TypeAccessException"></exception>
        public static int Insert<T>(this DbConnection db, string collection, List<NoSqlData<T>> data, bool keepLatestOnly)
        {
            // Validate input

            if (db == null || db.State != ConnectionState.Open)
                throw new ArgumentException("DbConnection must be valid and opened.");

            if (data == null)
                throw new ArgumentException("Data must be valid.");

            if (db.GetType() != typeof(NoSqlConnection))
                throw new TypeAccessException("SQL data not supported.");

            if (string.IsNullOrWhiteSpace(collection))
                throw new ArgumentException("Collection must be valid.");

            return ((NoSqlConnection)db).Insert(collection, data, keepLatestOnly);
        }

        /// <summary>
        /// Insert data to MS SQL Server using bulk copy.
        /// </summary>
        /// <param name="db">DbConnection</param>
        /// <param name="data">Data to be inserted</param>
        /// <returns></returns>
        private static async Task<int> Insert_MSSQLAsync(DbConnection db, List<DataTable> data)
        {
            int ret = 0;

            using (SqlBulkCopy bc = new SqlBulkCopy((SqlConnection)db))
            {
                foreach (DataTable dt in data)
                {
                    bc.DestinationTableName = dt.TableName;
                    dt.Namespace = "";
                    await bc.WriteToServerAsync(dt);
                    ret += dt.Rows.Count;
                }
            }

            return ret;
        }

        /// <summary>
        /// Insert data to database using recommended methods.
        /// <para>Use the primary key when creating and updating the DataTable to use "Update if existed, insert if Not existed" method.</para>
        /// </summary>
        /// <param name="db">DbConnection</param>
        /// <param name="data">Data to be inserted</param>
        /// <param name="timeout">Query timeout, but it will be overridden to be not less than DEFAULTTIMEOUT</param>
        /// <returns></returns>
        private static async Task<int> Insert_SqlAsync(DbConnection db, List<DataTable> data, int timeout = DEFAULTTIMEOUT)
        {
            int ret = 0;

            // Get SQL statements
            List<string> sqls = await GetInsertSqlAsync(GetConnectionInfo(db), data);
            if (sqls.Any())
            {
                if (timeout <= 0)
                    timeout = DEFAULTTIMEOUT;
                ret = await ExecuteNonQueryAsync(db, sqls, timeout);
            }

            return ret;
        }

        /// <summary>
        /// Insert data to database using recommended methods.
        /// <para>1) Use the keepLatestOnly option to use "Delete previous rows and insert new row" method to keep latest data only.</para>
        /// <para>2) Use the primary key when creating and updating the DataTable to use "Update if existed, insert if Not existed" method.</para>
        /// </summary>
        /// <param name="db">DbConnection</param>
        /// <param name="data">Data to be inserted</param>
        /// <param name="keepLatestOnly">Only keep the latest data. This use "Delete previous rows and insert new row" method to keep latest data only.</param>
        /// <param name="timeout">Query timeout, but it will be overridden to be not less than DEFAULTTIMEOUT</param>
        /// <returns></returns>
        public static async Task<int> InsertAsync(this DbConnection db, DataTable data, bool keepLatestOnly, int timeout = DEFAULTTIMEOUT)
        {
            return await InsertAsync(db, new List<DataTable>() { data }, keepLatestOnly, timeout);
        }

        /// <summary>
        /// Insert data to database using recommended methods.
        /// <para>1) Use the keepLatestOnly option to use "Delete previous rows and insert new row" method to keep latest data only.</para>
        /// <para>2) Use the primary key when creating and updating the DataTable to use "Update if existed, insert if Not existed" method.</para>
        /// </summary>
        /// <param name="db">DbConnection</param>
        /// <param name="data">Data to be inserted</param>
        /// <param name="keepLatestOnly">Only keep the latest data. This use "Delete previous rows and insert new row" method to keep latest data only.</param>
        /// <param name="timeout">Query timeout, but it will be overridden to be not less than DEFAULTTIMEOUT</param>
        /// <returns></returns>
        public static int Insert(this DbConnection db, DataTable data, bool keepLatestOnly, int timeout = DEFAULTTIMEOUT)
        {
            return Insert(db, new List<DataTable>() { data }, keepLatestOnly, timeout);
        }

        /// <summary>
        /// Build query for INSERT INTO - see https://stackoverflow.com/a/2813537
        /// </summary>
        /// <param name="columns">Name of the columns, or null to get all columns from DataRow.</param>
        /// <param name="dtRow">DataRow</param>
        /// <param name="objRow">object[] Row</param>
        /// <param name="alias"></param>
        /// <returns></returns>
        private static string GetInsertCol(List<string> columns, DataRow dtRow, object[] objRow, string alias)
        {
            string val = "";

            columns.ForEach((c) =>
            {
                if (dtRow != null)
                {
                    val += ToSqlVal(dtRow[c]);
                    if (!string.IsNullOrEmpty(alias))
                        val += alias.Replace(ALIAS_COLUMN, c);
                    val += ", ";
                }
            });

            return val;
        }
        private const int BATCHSIZE = 500;
        private const string ALIAS_COLUMN = "@@column@@";
        private static async Task<List<string>> GetInsertSqlAsync(ConnectionInfo? csinfo, List<DataTable> data)
        {
            if (data == null || !data.Any())
                throw new ArgumentException("Data must be valid and not empty.");

            string qL, qR;
            GetFieldNameQuote(csinfo, out qL, out qR);

            List<string> sqls = new List<string>();

            if (IsFeaturePresent(csinfo, Feature.MultiRowInserts))
            {
                // Support multi-row insert within single query, such as:
                // INSERT INTO T (COL1, COL2, COL3) VALUES (1, 2, 3), (4, 5, 6), (7, 8, 9), (10, 11, 12)

                var tasks = new List<Task<List<string>>>();

                data.ForEach(x =>
                {
                    tasks.Add(Task.Run(() =>
                    {
                        var sqlsList = new List<string>();

                        List<string> columns = x.Columns.Cast<DataColumn>().Where(c => !c.AutoIncrement).Select(c => c.ColumnName).ToList(); // Get list of columns, skip auto_increment field
                        string insert = $"INSERT INTO {qL}{x.TableName}{qR} ({string.Join(", ", columns.Select(c => qL + c + qR))}) VALUES \n";

                        string sql = "";
                        int colCount = 0;
                        foreach (DataRow dtRow in x.Rows)
                        {
                            string val = "\t( ";
                            val += GetInsertCol(columns, dtRow, null, null); // Get column values
                            val = val.TrimEnd().TrimEnd(',') + " ),\n";

                            sql += val;

                            colCount++;
                            if (colCount >= BATCHSIZE) // Separate sql with X different rows
                            {
                                string query = insert + sql.TrimEnd().TrimEnd(',');
                                sqlsList.Add(query);

                                sql = "";
                                colCount = 0;
                            }
                        }

                        // Remaining
                        if (!string.IsNullOrEmpty(sql))
                        {
                            string query = insert + sql.TrimEnd().TrimEnd(',');
                            sqlsList.Add(query);
                        }

                        return sqlsList;
                    }));
                });

                var results = await Task.WhenAll(tasks);

                // Combine results
                sqls = results.SelectMany(x => x.ToList()).ToList();
            }
            else if (IsFeaturePresent(csinfo, Feature.MultiRowUnionAll))
            {
                // Support multi-row insert using UNION ALL, such as:
                // INSERT INTO T (COL1, COL2, COL3) SELECT 1 AS @@column@@, 2 AS @@column@@, 3 AS @@column@@ FROM dual UNION ALL SELECT 4 AS @@column@@, 5 AS @@column@@, 6 AS @@column@@ FROM dual UNION ALL SELECT 7 AS @@column@@, 8 AS @@column@@, 9 AS @@column@@ FROM dual UNION ALL SELECT 10 AS @@column@@, 11 AS @@column@@, 12 AS @@column@@ FROM dual
                // INSERT INTO T (COL1, COL2, COL3)
                // SELECT 1 AS "COL1", 2 AS "COL2", 3 AS "COL3" FROM dual UNION ALL 
                // SELECT 4 AS "COL1", 5 AS "COL2", 6 AS "COL3" FROM dual UNION ALL 
                // SELECT 7 AS "COL1", 8 AS "COL2", 9 AS "COL3" FROM dual UNION ALL 
                // SELECT 10 AS "COL1", 11 AS "COL2", 12 AS "COL3" FROM dual
                // NOTE: The double quotes will be replaced with the server specific quote style.
                string fromDual = IsFeaturePresent(csinfo, Feature.SelectFromDual) ? " from dual" : ""; // Oracle need "FROM dual"

                var tasks = new List<Task<List<string>>>();

                data.ForEach(x =>
                {
                    tasks.Add(Task.Run(() =>
                    {
                        var sqlsList = new List<string>();

                        // Get list of columns, skip auto_increment field
                        // SELECT "COL1", "COL2", "COL3" FROM T

                        List<string> columns = x.Columns.Cast<DataColumn>().Where(c => !c.AutoIncrement).Select(c => c.ColumnName).ToList();
                        string insert = $"INSERT INTO {qL}{x.TableName}{qR} ({string.Join(", ", columns.Select(c => qL + c + qR))}) \n";

                        // Note: SELECT 1 AS [COL1], 2 AS [COL2] ... UNION ALL 
                        // Note: @@column@@ is replaced with the column name of each value
                        string sql = "";
                        int colCount = 0;
                        foreach (DataRow dtRow in x.Rows)
                        {
                            string val = "\tSELECT ";
                            val += GetInsertCol(columns, dtRow, null, $" AS {qL}" + ALIAS_COLUMN + $"{qR}"); // Get column values
                            val = val.TrimEnd().TrimEnd(',') + fromDual + " UNION ALL\n";
                            sql += val;

                            colCount++;
                            if (colCount >= BATCHSIZE) // Separate sql with X different rows
                            {
                                {
                                    // Remove "UNION ALL" at the end of sql statement to avoid syntax error
                                    sql = sql.TrimEnd();
                                    int idx = sql.LastIndexOf(" UNION ALL");
                                    if (idx == sql.Length - " UNION ALL".Length)
                                    {
                                        sql = sql.Substring(0, idx); // Remove the UNION ALL
                                    }
                                }
                                string query = insert + sql;
                                sqlsList.Add(query);

                                sql = "";
                                colCount = 0;
                            }
                        }

                        // Remaining
                        if (!string.IsNullOrEmpty(sql))
                        {
                            {
                                // Remove "UNION ALL" at the end of sql statement to avoid syntax error
                                sql = sql.TrimEnd();
                                int idx = sql.LastIndexOf(" UNION ALL");
                                if (idx == sql.Length - " UNION ALL".Length)
                                {
                                    sql = sql.Substring(0, idx); // Remove the UNION ALL
                                }
                            }

                            string query = insert + sql;
                            sqlsList.Add(query);
                        }

                        return sqlsList;
                    }));
                });

                var results = await Task.WhenAll(tasks);

                // Combine results
                sqls = results.SelectMany(x => x.ToList()).ToList();
            }
            else
            {
                // Normal method - Insert 1 row at a time
                data.ForEach((x) =>
                {
                    // Get columns
                    List<string> columns = x.Columns.Cast<DataColumn>().Where(c => !c.AutoIncrement).Select(c => c.ColumnName).ToList(); // Skip auto_increment field

                    string insert = $"INSERT INTO {qL}{x.TableName}{qR} ({string.Join(", ", columns.Select(c => qL + c + qR))}) VALUES ";
                    foreach (DataRow dtRow in x.Rows)
                    {
                        string vals = GetInsertCol(columns, dtRow, null, null); // Get column values
                        vals = vals.TrimEnd().TrimEnd(',');
                        string sql = insert + "( " + vals + " )";
                        sqls.Add(sql);
                    }
                });
            }

            return sqls;
        }
        private class UpsertSql
        {
            public string? update { get; set; }
            public string? insert { get; set; }
        }
        private static async Task<int> Upsert_SqlAsync(DbConnection db, List<DataTable> data)
        {
            int ret = 0;

            // Get UPDATE + INSERT SQL statements
            var upserts = GetUpsertSql(GetConnectionInfo(db), data);
            if (upserts.Any())
            {
                foreach (var sql in upserts)
                {
                    int count = 0;

                    // Do UPDATE, if record doesn't exist, do INSERT
                    if (!string.IsNullOrWhiteSpace(sql.update)) // Some tables can be INSERT only without primary key defined 
                        count = await ExecuteNonQueryAsync(db, sql.update, DEFAULTTIMEOUT);

                    // Do Insert, if update doesn't update anything
                    if (count == 0 && !string.IsNullOrWhiteSpace(sql.insert))
                        count = await ExecuteNonQueryAsync(db, sql.insert, DEFAULTTIMEOUT);

                    ret += count;
                }
            }

            return ret;
        }
        private static List<UpsertSql> GetUpsertSql(ConnectionInfo? csinfo, List<DataTable> data)
        {
            if (data == null || !data.Any())
                throw new ArgumentException("Data must be valid and not empty.");

            string qL, qR;
            GetFieldNameQuote(csinfo, out qL, out qR);

            List<UpsertSql> sqls = new List<UpsertSql>();

            data.ForEach((x) =>
            {
                List<string> columns = x.Columns.Cast<DataColumn>().Where(c => !c.AutoIncrement).Select(c => c.ColumnName).ToList(); // Skip auto_increment field

                List<string>? pk = null; // PK fields
                List<string>? nonpk = null; // Non-PK fields

                if (x.PrimaryKey != null && x.PrimaryKey.Any())
                {
                    pk = x.PrimaryKey.Select(p => p.ColumnName).ToList();
                    nonpk = columns.Except(pk).ToList();
                }

                string updtable = $"UPDATE {qL}{x.TableName}{qR} SET ";
                string instable = $"INSERT INTO {qL}{x.TableName}{qR} ({string.Join(", ", columns)}) VALUES ";

                foreach (DataRow dtRow in x.Rows)
                {
                    UpsertSql sql = new UpsertSql();

                    // 1) UPDATE statement
                    // - If PK and non-PK fields exist, UPDATE statement can be formed.
                    // - Otherwise, if no PK and non-PK fields exist, only INSERT can be performed.
                    if (pk != null && nonpk != null && pk.Any() && nonpk.Any())
                    {
                        List<string> upd = nonpk.Select(c => $"{qL}{c}{qR} = {ToSqlVal(dtRow[c])}").ToList();
                        List<string> whr = pk.Select(c => $"{qL}{c}{qR} = {ToSqlVal(dtRow[c])}").ToList();

                        sql.update = updtable + string.Join(", ", upd) + " WHERE " + string.Join(" AND ", whr);
                    }

                    // 2) INSERT statement
                    string vals = GetInsertCol(columns, dtRow, null, null);
                    vals = vals.TrimEnd().TrimEnd(',');
                    sql.insert = instable + "( " + vals + " )";

                    sqls.Add(sql);
                }
            });

            return sqls;
        }

        /// <summary>
        /// Execute a SQL query and get the DbDataReader after it's executed.
        /// </summary>
        /// <param name="db">DbConnection</param>
        /// <param name="sql">SQL query</param>
        /// <param name="behaviour">Data fetching behaviour</param>
        /// <param name="timeout">Query timeout</param>
        /// <returns></returns>
        public static async Task<DbDataReader?> ExecuteReaderAsync(this DbConnection db, string sql, CommandBehavior behaviour = CommandBehavior.Default, int timeout = DEFAULTTIMEOUT)
        {
            DbDataReader? reader = null;
            using (DbCommand cmd = CreateCommand(db, sql, timeout))
            {
                reader = await cmd.ExecuteReaderAsync(behaviour);
            }
            return reader;
        }

        /// <summary>
        /// Execute a SQL query and get the DbDataReader after it's executed.
        /// </summary>
        /// <param name="db">DbConnection</param>
        /// <param name="sql">SQL query</param>
        /// <param name="behaviour">Data fetching behaviour</param>
        /// <param name="timeout">Query timeout</param>
        /// <returns></returns>
        public static DbDataReader? ExecuteReader(this DbConnection db, string sql, CommandBehavior behaviour = CommandBehavior.Default, int timeout = DEFAULTTIMEOUT)
        {
            DbDataReader? reader = null;
            using (DbCommand cmd = CreateCommand(db, sql, timeout))
            {
                reader = cmd.ExecuteReader(behaviour);
            }
            return reader;
        }

        /// <summary>
        /// Execute a IDbQuery to retrieve single result value from table.
        /// </summary>
        /// <param name="db">DbConnection</param>
        /// <param name="sql">SQL query</param>
        /// <param name="timeout">Query timeout</param>
        /// <returns></returns>
        public static async Task<object?> ExecuteScalarAsync(this DbConnection db, string sql, int timeout = DEFAULTTIMEOUT)
        {
            object? result = null;
            using (DbCommand cmd = CreateCommand(db, sql, timeout))
            {
                result = await cmd.ExecuteScalarAsync();
            }
            return result;
        }

        /// <summary>
        /// Execute a IDbQuery to retrieve single result value from table.
        /// </summary>
        /// <param name="db">DbConnection</param>
        /// <param name="sql">SQL query</param>
        /// <param name="timeout">Query timeout</param>
        /// <returns></returns>
        public static object? ExecuteScalar(this DbConnection db, string sql, int timeout = DEFAULTTIMEOUT)
        {
            object? result = null;
            using (DbCommand cmd = CreateCommand(db, sql, timeout))
            {
                result = cmd.ExecuteScalar();
            }
            return result;
        }

        /// <summary>
        /// Execute a SQL statement and get the number of rows affected (INSERT, UPDATE, DELETE).
        /// </summary>
        /// <param name="db">DbConnection</param>
        /// <param name="sql">SQL query</param>
        /// <param name="timeout">Query timeout</param>
        /// <returns></returns>
        public static async Task<int> ExecuteNonQueryAsync(this DbConnection db, string sql, int timeout = DEFAULTTIMEOUT)
        {
            int rows = 0;
            using (DbCommand cmd = CreateCommand(db, sql, timeout))
            {
                rows = await cmd.ExecuteNonQueryAsync();
            }
            return rows;
        }

        /// <summary>
        /// Execute a SQL statement and get the number of rows affected (INSERT, UPDATE, DELETE).
        /// </summary>
        /// <param name="db">DbConnection</param>
        /// <param name="sql">SQL query</param>
        /// <param name="timeout">Query timeout</param>
        /// <returns></returns>
        public static int ExecuteNonQuery(this DbConnection db, string sql, int timeout = DEFAULTTIMEOUT)
        {
            int rows = 0;
            using (DbCommand cmd = CreateCommand(db, sql, timeout))
            {
                rows = cmd.ExecuteNonQuery();
            }
            return rows;
        }

        /// <summary>
        /// Execute a list of SQL statements and get the number of rows affected (INSERT, UPDATE, DELETE).
        /// </summary>
        /// <param name="db">DbConnection</param>
        /// <param name="sqls">List of SQL queries</param>
        /// <param name="timeout">Query timeout</param>
        /// <returns></returns>
        public static async Task<int> ExecuteNonQueryAsync(this DbConnection db, List<string> sqls, int timeout = DEFAULTTIMEOUT)
        {
            // Run the statements one at a time, as one connection allows only one active command
            // See https://docs.microsoft.com/en-us/dotnet/api/system.data.sqlclient.sqlcommand.executenonqueryasync?view=netframework-4.8
            int affected = 0;
            foreach (var sql in sqls)
            {
                affected += await db.ExecuteNonQueryAsync(sql, timeout);
            }

            // Combine results
            return affected;
        }

        /// <summary>
        /// Execute a list of SQL statements and get the number of rows affected (INSERT, UPDATE, DELETE).
        /// </summary>
        /// <param name="db">DbConnection</param>
        /// <param name="sqls">List of SQL queries</param>
        /// <param name="timeout">Query timeout</param>
        /// <returns></returns>
        public static int ExecuteNonQuery(this DbConnection db, List<string> sqls, int timeout = DEFAULTTIMEOUT)
        {
            int ret = 0;

            if (IsFeaturePresent(GetConnectionInfo(db), Feature.BatchProcessing))
            {
                // Execute SQL statements in one single batch
                ret += db.ExecuteNonQuery(string.Join(";\n", sqls), timeout * sqls.Count);
            }
            else
            {
                // Execute SQL statements one-by-one
                sqls.ForEach((sql) =>
                {
                    ret += db.ExecuteNonQuery(sql, timeout);
                });
            }

            return ret;
        }

        #endregion

        #region Table

        /// <summary>
        /// Create table.
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static async Task CreateAsync(this DbConnection db, DataTable data)
        {
            // Validate input

            if (db == null || db.State != ConnectionState.Open)
                throw new ArgumentException("DbConnection must be valid and opened.");

            if (data == null || data.Columns.Count <= 0)
                throw new ArgumentException("Data must be valid and not empty.");

            // Create Table
            // - Check the table for existence beforehand manually to speed things up
            // - Using SQL syntax like 'IF OBJECT_ID(N'table_name') IS NULL CREATE TABLE...' takes a lot time (~7 seconds) to execute than number of records

            if (await IsTableExistAsync(db, data.TableName)) // Check if table exist first
                return; // No need to do anything

            string sql = GetCreateSql(GetConnectionInfo(db), data);
            await ExecuteNonQueryAsync(db, sql, DEFAULTTIMEOUT);
        }

        /// <summary>
        /// Create table.
        /// </summary>
        /// <param name="db"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static void Create(this DbConnection db, DataTable data)
        {
            // Validate input

            if (db == null || db.State != ConnectionState.Open)
                throw new ArgumentException("DbConnection must be valid and opened.");

            if (data == null || data.Columns.Count <= 0)
                throw new ArgumentException("Data must be valid and not empty.");

            // Create Table
            // - Check the table for existence beforehand manually to speed things up
            // - Using SQL syntax like 'IF OBJECT_ID(N'table_name') IS NULL CREATE TABLE...' takes a lot time (~7 seconds) to execute than number of records

            if (IsTableExist(db, data.TableName)) // Check if table exist first
                return; // No need to do anything

            string sql = GetCreateSql(GetConnectionInfo(db), data);
            ExecuteNonQuery(db, sql, DEFAULTTIMEOUT);
        }
        private static string GetCreateSql(ConnectionInfo? csinfo, DataTable data)
        {
            string qL, qR;
            GetFieldNameQuote(csinfo, out qL, out qR);

            string sql = $"CREATE TABLE {qL}{data.TableName}{qR} (\n";

            // Columns
            string cols = "";
            foreach (DataColumn col in data.Columns)
            {
                string type = GetFieldTypeName(csinfo, col.DataType, col.MaxLength, col.AutoIncrement, col.AutoIncrementSeed, col.AutoIncrementStep);
                string c = $"\t{qL}{col.ColumnName}{qR} {type}";
                c += col.AllowDBNull && !col.AutoIncrement ? " null" : " not null";
                c += ",\n";
                cols += c;
            }

            // Primary keys
            if (data.PrimaryKey != null && data.PrimaryKey.Any())
            {
                string c = $"\tCONSTRAINT {qL}pk_{data.TableName}{qR} PRIMARY KEY ({string.Join(", ", data.PrimaryKey.Select(x => qL + x.ColumnName + qR).ToList())})";
                cols += c;
            }

            // Assemble
            sql += cols.TrimEnd().TrimEnd(',').TrimEnd();
            sql += "\n" + ")\n";

            return sql;
        }

        /// <summary>
        /// Check whether the table exist. Preferably used on SQL Client.
        /// </summary>
        /// <param name="db"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static async Task<bool> IsTableExistAsync(this DbConnection db, string table)
        {
            if (db == null || db.State != ConnectionState.Open)
                throw new ArgumentException("DbConnection must be valid and opened.");

            if (string.IsNullOrEmpty(table))
                throw new ArgumentException("Table name must be valid and not empty.");

            string qL, qR;
            GetFieldNameQuote(GetConnectionInfo(db), out qL, out qR);

            bool exists = false;
            string sql = $"SELECT 1 FROM {qL}{table}{qR} WHERE 1=2"; // Work on All SQL Servers with 'WHERE 1=2' - See https://stackoverflow.com/a/15076406
            try
            {
                await ExecuteNonQueryAsync(db, sql, DEFAULTTIMEOUT);
                exists = true;
            }
            catch
            {
                // The query fails when the table doesn't exist
            }

            return exists;
        }

        /// <summary>
        /// Check whether the table exist. Preferably used on SQL Client.
        /// </summary>
        /// <param name="db"></param>
        /// <param name="table"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentException"></exception>
        public static bool IsTableExist(this DbConnection db, string table)
        {
            if (db == null || db.State != ConnectionState.Open)
                throw new ArgumentException("DbConnection must be valid and opened.");

            if (string.IsNullOrEmpty(table))
                throw new ArgumentException("Table name must be valid and not empty.");

            string qL, qR;
            GetFieldNameQuote(GetConnectionInfo(db), out qL, out qR);

            bool exists = false;
            string sql = $"SELECT 1 FROM {qL}{table}{qR} WHERE 1=2"; // Work on All SQL Servers with 'WHERE 1=2' - See https://stackoverflow.com/a/15076406
            try
            {
                ExecuteNonQuery(db, sql, DEFAULTTIMEOUT);
                exists = true;
            }
            catch
            {
                // The query fails when the table doesn't exist
            }

            return exists;
        }

        #endregion

        #region Get Field

        /// <summary>
        /// Field name quote according to the DB server.
        /// </summary>
        /// <param name="csinfo"></param>
        /// <param name="start"></param>
        /// <param name="end"></param>
        public static void GetFieldNameQuote(ConnectionInfo? csinfo, out string start, out string end)
        {
            start = "";
            end = "";
            if (csinfo != null)
            {
                switch (csinfo.server)
                {
                    case Server.MSSQL:
                        start = "[";
                        end = "]";
                        break;
                    case Server.MySQL:
                        start = "`";
                        end = "`";
                        break;
                }
            }
        }

        /// <summary>
        /// Get the type name of a field depending on the DB server.
        /// </summary>
        /// <param name="csinfo"></param>
        /// <param name="type"></param>
        /// <param name="length"></param>
        /// <param name="autoIncrement"></param>
        /// <param name="autoIncrementSeed"></param>
        /// <param name="autoIncrementStep"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        private static string GetFieldTypeName(ConnectionInfo? csinfo, Type type, int length, bool autoIncrement, long autoIncrementSeed, long autoIncrementStep)
        {
            if (csinfo != null)
            {
                switch (csinfo.server)
                {
                    case Server.Access:
                        return GetFieldTypeName_Access(type, length, autoIncrement, autoIncrementSeed, autoIncrementStep); // See https://learn.microsoft.com/en-us/sql/odbc/microsoft/schema-information-jet?view=sql-server-ver16
                    case Server.MSSQL:
                        return GetFieldTypeName_MSSQL(type, length, autoIncrement, autoIncrementSeed, autoIncrementStep); // See https://learn.microsoft.com/en-us/sql/t-sql/data-types/data-types-transact-sql?view=sql-server-ver16
                    case Server.Postgre:
                        return GetFieldTypeName_Postgres(type, length, autoIncrement, autoIncrementSeed, autoIncrementStep); // See https://www.postgresql.org/docs/current/datatype.html
                    case Server.MySQL:
                        return GetFieldTypeName_MySQL(type, length, autoIncrement, autoIncrementSeed, autoIncrementStep); // See https://dev.mysql.com/doc/refman/8.0/en/data-types.html
                    case Server.Oracle:
                        return GetFieldTypeName_Oracle(type, length, autoIncrement, autoIncrementSeed, autoIncrementStep); // See https://docs.oracle.com/en/database/oracle/oracle-database/23/sqlrf/Data-Types.html
                    case Server.SQLite:
                        return GetFieldTypeName_SQLite(type, length, autoIncrement, autoIncrementSeed, autoIncrementStep); // See https://www.sqlite.org/datatype3.html
                    default:
                        return GetFieldTypeName_Default(type, length, autoIncrement, autoIncrementSeed, autoIncrementStep); // See https://learn.microsoft.com/en-us/sql/relational-databases/clr-integration/database-objects/user-defined-types/mapping-clr-parameter-data?view=sql-server-ver16
                }
            }
            else
                return GetFieldTypeName_Default(type, length, autoIncrement, autoIncrementSeed, autoIncrementStep);
        }

        /// <summary>
        /// MS ACCesS - https://learn.microsoft.com/en-us/sql/odbc/microsoft/schema-information-jet?view=sql-server-ver16
        /// </summary>
        private static string GetFieldTypeName_Access(Type type, int length, bool autoIncrement, long autoIncrementSeed, long autoIncrementStep)
        {
            if (autoIncrement && autoIncrementSeed > 0 && autoIncrementStep > 0)
            {
                return $"counter({autoIncrementSeed},{autoIncrementStep})";
            }

            switch (type.ToSqlDbType())
            {
                case SqlDbType.SmallInt:
                case SqlDbType.TinyInt:
                    return "short";
                case SqlDbType.BigInt:
                case SqlDbType.Int:
                    return "long";
                case SqlDbType.Float:
                    return "single";
                case SqlDbType.Real:
                    return "double";
                case SqlDbType.Decimal:
                    return "numeric";
                case SqlDbType.Bit:
                    return "bit";
                case SqlDbType.NVarChar:
                    return length <= 0 ? "longtext" : $"varchar({Math.Min(length, 255)})";
                case SqlDbType.NChar:
                    return "varchar(1)";
                case SqlDbType.UniqueIdentifier:
                    return "guid";
                case SqlDbType.DateTime:
                case SqlDbType.DateTimeOffset:
                    return "datetime";
                case SqlDbType.Binary:
                    return length <= 0 ? "longbinary" : $"binary({Math.Min(length, 255 * 2)})"; // Access Binary Size: 255 bytes
                default:
                    throw new ArgumentOutOfRangeException(nameof(type));
            }
        }

        /// <summary>
        /// MS Sql Server - https://learn.microsoft.com/en-us/sql/t-sql/data-types/data-types-transact-sql?view=sql-server-ver16
        /// </summary>
        private static string GetFieldTypeName_MSSQL(Type type, int length, bool autoIncrement, long autoIncrementSeed, long autoIncrementStep)
        {
            SqlDbType sqlDbType = type.ToSqlDbType();

            if (autoIncrement && autoIncrementSeed > 0 && autoIncrementStep > 0
                && (sqlDbType == SqlDbType.TinyInt ||
                    sqlDbType == SqlDbType.SmallInt ||
                    sqlDbType == SqlDbType.Int ||
                    sqlDbType == SqlDbType.BigInt))
            {
                string typeName = "";
                switch (sqlDbType)
                {
                    case SqlDbType.SmallInt:
                    case SqlDbType.TinyInt:
                        typeName = "smallint";
                        break;
                    case SqlDbType.Int:
                        typeName = "int";
                        break;
                    case SqlDbType.BigInt:
                        typeName = "bigint";
                        break;
                }
                typeName += $" identity({autoIncrementSeed},{autoIncrementStep})";
                return typeName;
            }
            else
                switch (sqlDbType)
                {
                    case SqlDbType.SmallInt:
                    case SqlDbType.TinyInt:
                        return "smallint";
                    case SqlDbType.Int:
                        return "int";
                    case SqlDbType.BigInt:
                        return "bigint";
                    case SqlDbType.Float:
                        return $"real";
                    case SqlDbType.Real:
                        return length <= 0 ? "float(53)" : $"float({Math.Min(length, 53)})";
                    case SqlDbType.Decimal:
                        return length <= 0 ? "decimal(18,0)" : $"decimal({Math.Min(length, 38)},0)";
                    case SqlDbType.Bit:
                        return "bit";
                    case SqlDbType.NVarChar:
                        return length <= 0 ? "nvarchar(max)" : $"nvarchar({Math.Min(length, 8000)})";
                    case SqlDbType.NChar:
                        return "nvarchar(1)";
                    case SqlDbType.UniqueIdentifier:
                        return "uniqueidentifier";
                    case SqlDbType.DateTime:
                    case SqlDbType.DateTimeOffset:
                        return "datetime";
                    case SqlDbType.Binary:
                        return length <= 0 ? "varbinary(8000)" : $"varbinary({Math.Min(length, 8000)})";
                    default:
                        throw new ArgumentOutOfRangeException(nameof(type));
                }
        }

        /// <summary>
        /// PostgreSQL - https://www.postgresql.org/docs/current/datatype.html
        /// </summary>
        private static string GetFieldTypeName_Postgres(Type type, int length, bool autoIncrement, long autoIncrementSeed, long autoIncrementStep)
        {
            if (autoIncrement && autoIncrementSeed > 0 && autoIncrementStep > 0)
            {
                return "serial"; // See https://www.postgresql.org/docs/current/datatype-numeric.html
            }
            else
                switch (type.ToSqlDbType())
                {
                    case SqlDbType.SmallInt:
                    case SqlDbType.TinyInt:
                        return "smallint";
                    case SqlDbType.Int:
                        return "integer";
                    case SqlDbType.BigInt:
                        return "bigint";
                    case SqlDbType.Float:
                        return "real";
                    case SqlDbType.Real:
                        return "double precision";
                    case SqlDbType.Decimal:
                        return length <= 0 ? "numeric" : $"numeric({Math.Min(length, 1000)}, {Math.Min(length, 1000)})"; // Precision must be not more than 1000 digits
                    case SqlDbType.Bit:
                        return "boolean";
                    case SqlDbType.NVarChar:
                        return length <= 0 ? "text" : $"varchar({Math.Min(length, 10_485_760)})"; // Max length for character varying is 10485760 - See https://stackoverflow.com/a/10932467
                    case SqlDbType.NChar:
                        return "char(1)";
                    case SqlDbType.UniqueIdentifier:
                        return "uuid";
                    case SqlDbType.DateTime:
                    case SqlDbType.DateTimeOffset:
                        return "timestamp";
                    case SqlDbType.Binary:
                        return "bytea";
                    default:
                        throw new ArgumentOutOfRangeException(nameof(type));
                }
        }

        /// <summary>
        /// MySQL - https://dev.mysql.com/doc/refman/8.0/en/data-types.html
        /// </summary>
        private static string GetFieldTypeName_MySQL(Type type, int length, bool autoIncrement, long autoIncrementSeed, long autoIncrementStep)
        {
            var sqlType = type.ToSqlDbType();
            if (autoIncrement)
            {
                // There can only be one AUTO_INCREMENT column per table, it must be indexed, and it cannot have a DEFAULT value
                // But there is no IDENTITY(seed,step) in MySQL
                if (sqlType == SqlDbType.TinyInt || sqlType == SqlDbType.SmallInt || sqlType == SqlDbType.Int || sqlType == SqlDbType.BigInt)
                {
                    switch (sqlType)
                    {
                        case SqlDbType.TinyInt:
                            return "tinyint auto_increment";
                        case SqlDbType.SmallInt:
                            return "smallint auto_increment";
                        case SqlDbType.Int:
                            return "int auto_increment";
                        case SqlDbType.BigInt:
                            return "bigint auto_increment";
                    }
                }
            }

            switch (sqlType)
            {
                case SqlDbType.TinyInt:
                    return "tinyint"; // TINYINT(1) will be used for boolean - See https://stackoverflow.com/a/2508085
                case SqlDbType.SmallInt:
                    return "smallint";
                case SqlDbType.Int:
                    return "int";
                case SqlDbType.BigInt:
                    return "bigint";
                case SqlDbType.Float:
                    return length <= 0 ? "float" : $"float({Math.Min(length, 255)}, 30)";
                case SqlDbType.Real:
                    return length <= 0 ? "double" : $"double({Math.Min(length, 255)}, 30)";
                case SqlDbType.Decimal:
                    return length <= 0 ? "decimal(65,30)" : $"decimal(65, {Math.Min(length, 30)})";
                case SqlDbType.Bit:
                    return "bool";
                case SqlDbType.NVarChar:
                    return length <= 0 ? "longtext" : $"varchar({Math.Min(length, 65535)}) character set utf8";
                case SqlDbType.NChar:
                    return "varchar(1)";
                case SqlDbType.UniqueIdentifier:
                    return "char(36)";
                case SqlDbType.DateTime:
                case SqlDbType.DateTimeOffset:
                    return "datetime";
                case SqlDbType.Binary:
                    return length <= 0 ? "varbinary(65535)" : $"varbinary({Math.Min(length, 65535)})";
                default:
                    throw new ArgumentOutOfRangeException(nameof(type));
            }
        }

        /// <summary>
        /// Oracle - https://docs.oracle.com/en/database/oracle/oracle-database/23/sqlrf/Data-Types.html
        /// </summary>
        private static string GetFieldTypeName_Oracle(Type type, int length, bool autoIncrement, long autoIncrementSeed, long autoIncrementStep)
        {
            SqlDbType sqlDbType = type.ToSqlDbType();

            if (autoIncrement && autoIncrementSeed > 0 && autoIncrementStep > 0
                && (sqlDbType == SqlDbType.TinyInt ||
                    sqlDbType == SqlDbType.SmallInt ||
                    sqlDbType == SqlDbType.Int ||
                    sqlDbType == SqlDbType.BigInt))
            {
                string typeName = "";
                switch (sqlDbType)
                {
                    case SqlDbType.TinyInt:
                        typeName = "number(3,0)"; // See https://docs.oracle.com/en/database/oracle/oracle-database/23/sqlrf/Data-Types.html
                        break;
                    case SqlDbType.SmallInt:
                        typeName = "number(5,0)";
                        break;
                    case SqlDbType.Int:
                        typeName = "integer";
                        break;
                    case SqlDbType.BigInt:
                        typeName = "number(19,0)";
                        break;
                }
                typeName += $" generated always as identity (start with {autoIncrementSeed} increment by {autoIncrementStep})"; // See https://docs.oracle.com/en/database/oracle/oracle-database/23/sqlrf/CREATE-TABLE.html
                return typeName;
            }
            else
                switch (sqlDbType)
                {
                    case SqlDbType.TinyInt:
                        return "number(3,0)";
                    case SqlDbType.SmallInt:
                        return "number(5,0)";
                    case SqlDbType.Int:
                        return "integer";
                    case SqlDbType.BigInt:
                        return "number(19,0)";
                    case SqlDbType.Decimal:
                    case SqlDbType.Float:
                    case SqlDbType.Real:
                        return length <= 0 ? "number" : $"number({Math.Min(length, 38)}, {Math.Min(length, 127)})"; // Precision = 38, Scale = 127 // See https://docs.oracle.com/en/database/oracle/oracle-database/23/sqlrf/Data-Types.html#GUID-A3C0D836-BADB-44E5-A5D4-265BA5968483
                    case SqlDbType.Bit:
                        return "char(1)";
                    case SqlDbType.NVarChar:
                        return length <= 0 ? "nvarchar2(4000)" : $"nvarchar2({Math.Min(length, 4000)})"; // Up to 4000 ~ 32767 bytes
                    case SqlDbType.NChar:
                        return "nchar(1)";
                    case SqlDbType.UniqueIdentifier:
                        return "char(36)"; // Similar to MySQL
                    case SqlDbType.DateTime:
                    case SqlDbType.DateTimeOffset:
                        return "timestamp";
                    case SqlDbType.Binary:
                        return length <= 0 ? "long raw" : $"raw({Math.Min(length, 2000)})";
                    default:
                        throw new ArgumentOutOfRangeException(nameof(type));
                }
        }

        /// <summary>
        /// SQLite - https://www.sqlite.org/datatype3.html
        /// </summary>
        private static string GetFieldTypeName_SQLite(Type type, int length, bool autoIncrement, long autoIncrementSeed, long autoIncrementStep)
        {
            SqlDbType sqlDbType = type.ToSqlDbType();

            if (autoIncrement && (sqlDbType == SqlDbType.TinyInt ||
                                  sqlDbType == SqlDbType.SmallInt ||
                                  sqlDbType == SqlDbType.Int ||
                                  sqlDbType == SqlDbType.BigInt))
            {
                return "integer primary key"; // See https://sqlite.org/autoinc.html
            }
            else
                switch (sqlDbType)
                {
                    case SqlDbType.TinyInt:
                        return "tinyint";
                    case SqlDbType.SmallInt:
                        return "smallint";
                    case SqlDbType.Int:
                        return "integer";
                    case SqlDbType.BigInt:
                        return "bigint";
                    case SqlDbType.Float:
                        return "real";
                    case SqlDbType.Real:
                        return "double";
                    case SqlDbType.Decimal:
                        return length <= 0 ? "numeric" : $"numeric({Math.Min(length, 1000)},{Math.Min(length, 1000)})";
                    case SqlDbType.Bit:
                        return "boolean";
                    case SqlDbType.NVarChar:
                        return length <= 0 ? "varchar" : $"varchar({Math.Min(length, 10_485_760)})"; // Up to 2147483647, see https://www.sqlite.org/limits.html
                    case SqlDbType.NChar:
                        return "char(1)";
                    case SqlDbType.UniqueIdentifier:
                        return "char(36)";
                    case SqlDbType.DateTime:
                    case SqlDbType.DateTimeOffset:
                        return "timestamp";
                    case SqlDbType.Binary:
                        return "blob";
                    default:
                        throw new ArgumentOutOfRangeException(nameof(type));
                }
        }

        /// <summary>
        /// Default - https://learn.microsoft.com/en-us/sql/relational-databases/clr-integration/database-objects/user-defined-types/mapping-clr-parameter-data?view=sql-server-ver16
        /// </summary>
        private static string GetFieldTypeName_Default(Type type, int length, bool autoIncrement, long autoIncrementSeed, long autoIncrementStep)
        {
            switch (type.ToSqlDbType())
            {
                case SqlDbType.BigInt:
                case SqlDbType.Binary:
                case SqlDbType.Bit:
                case SqlDbType.Char:
                case SqlDbType.DateTime:
                case SqlDbType.Decimal:
                case SqlDbType.Float:
                case SqlDbType.Image:
                case SqlDbType.Int:
                case SqlDbType.Money:
                case SqlDbType.NChar:
                case SqlDbType.NText:
                case SqlDbType.NVarChar:
                case SqlDbType.Real:
                case SqlDbType.UniqueIdentifier:
                case SqlDbType.SmallDateTime:
                case SqlDbType.SmallInt:
                case SqlDbType.SmallMoney:
                case SqlDbType.Text:
                case SqlDbType.Timestamp:
                case SqlDbType.TinyInt:
                default:
                    throw new ArgumentOutOfRangeException(nameof(type));
            }
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Check whether certain features are present in specified database.
        /// </summary>
        /// <param name="csinfo"></param>
        /// <param name="feature"></param>
        /// <returns></returns>
        private static bool IsFeaturePresent(ConnectionInfo? csinfo, Feature feature)
        {
            bool ret = false;
            if (csinfo != null)
            {
                switch (feature)
                {
                    case Feature.MultiRowInserts:
                        ret = featureMultiRowInserts.Contains(csinfo.server);
                        break;
                    case Feature.MultiRowUnionAll:
                        ret = featureMultiRowUnionAll.Contains(csinfo.server);
                        break;
                    case Feature.BatchProcessing:
                        ret = featureBatchProcessing.Contains(csinfo.server);
                        break;
                    case Feature.SelectFromDual:
                        ret = featureSelectFromDual.Contains(csinfo.server);
                        break;
                }
            }            

            return ret;
        }
        #endregion
    }
}
