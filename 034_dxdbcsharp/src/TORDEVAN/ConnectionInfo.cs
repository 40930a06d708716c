/*
 * Classifies a database connection string by server type, version and data-access provider, and
 * rewrites it into the form that provider expects. Assigning connectionString runs
 * ParseConnectionString, which reads the keys with DbConnectionStringBuilder and branches on
 * Provider, then Driver, then DSN. Provider and driver strings are matched by substring against
 * static lookup tables. DSNs are resolved to a driver name through the Windows registry or
 * unixODBC odbc.ini files. MSDASQL strings without a Data Source are unpacked from Extended
 * Properties and parsed again. The result is a private _ConnectionInfo, whose fields the setter
 * copies onto the public properties, while the possibly rewritten string becomes
 * parsedConnectionString.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TORDEVAN
{
    /// <summary>
    /// Pass in the connection string and the connection info object
    /// exposes the various pieces of information so that the code
    /// using this utility can dynamically load the appropriate ado.net
    /// assemblies.
    /// </summary>
    public class ConnectionInfo
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public ConnectionInfo()
        {
            // 65535 is ushort.MaxValue, the same value the lookup tables and fallback results use
            // when they carry no specific version, so a fresh object reads like an unrecognised
            // one.
            version = 65535;
            server = Server.Unknown;
            provider = Provider.Unknown;
            connectionPooling = false;
            // Only the parsed string gets a starting value; _connectionString stays null, so the
            // connectionString getter returns null until the setter has run once.
            _parsedConnectionString = String.Empty;
        }

        /// <summary>
        /// Version of the server( when passed in, compared to know
        /// whether or not the database is newer than the last supported version
        /// by the client application. )
        /// </summary>
        public ushort version { get; set; }

        /// <summary>
        /// Server type
        /// </summary>
        public Server server { get; set; }

        /// <summary>
        /// Provider
        /// </summary>
        public Provider provider { get; set; }

        /// <summary>
        /// Set when an OLE DB connection string had no OLE DB Services value
        /// and the value -4 was supplied for it.
        /// </summary>
        public bool connectionPooling { get; set; }

        /// <summary>
        /// Lets you set the connection string and this utility will parse and determine
        /// the parameters required for the various ADO.Net assemblies.  The connection string
        /// must be a complete string, for instance it must contain "provider=" within it to
        /// be recognized as an OleDbConnection.  If the pattern is unrecognized, the connection
        /// info object will simply pass through to connect via the OdbcConnection object.
        /// </summary>
        public string connectionString
        {
            // Returns the string exactly as it was assigned. The rewritten form, which can lack
            // keys or differ entirely, is exposed by parsedConnectionString.
            get { return _connectionString; }
            set
            {
                // Parsing works on a copy passed by ref, because ParseConnectionString may replace
                // it: dropping Provider or Driver keys, turning a Data Source into a DSN= string,
                // or reducing a MongoDB string to its Data Source value.
                string parsedConnectionString = value;
                // Any exception thrown while parsing, such as PlatformNotSupportedException for
                // OLE DB strings off Windows, leaves the setter before either backing field is
                // written, so the previous strings and classification remain.
                _ConnectionInfo? tempConnectionInfo = ParseConnectionString(ref parsedConnectionString);
                // A null result comes, for instance, from an empty string, an OLE DB provider
                // matched by no table key, or a string with no provider, driver or dsn key. In
                // that case the earlier version, server, provider and pooling values are kept
                // rather than reset to Unknown.
                if (tempConnectionInfo != null)
                {
                    this.version = tempConnectionInfo.version;
                    this.server = tempConnectionInfo.server;
                    this.provider = tempConnectionInfo.provider;
                    this.connectionPooling = tempConnectionInfo.connectionPooling;
                }
                // Both strings are stored even when nothing was recognised.
                _connectionString = value;
                _parsedConnectionString = parsedConnectionString;
            }
        }
        /// <summary>
        /// Backing store for the raw string; only the connectionString setter writes it.
        /// </summary>
        private string _connectionString { get; set; }

        /// <summary>
        /// This is the connection string that can be referenced after the default string
        /// is parsed.
        /// </summary>
        public string parsedConnectionString { get { return _parsedConnectionString; } }

        /// <summary>
        /// Backing store for parsedConnectionString; it starts empty and is replaced on every
        /// completed set.
        /// </summary>
        private string _parsedConnectionString { get; set; }

        #region Private Methods

        /// <summary>
        /// Main lookup table, keyed by lowercase fragments of a Provider= or Driver= setting and a
        /// few other keys. ParseConnectionString takes the first key, in enumeration order, that
        /// occurs anywhere in the lowercased string, so exact names ending in ';' are listed before
        /// the bare prefixes further down. For example, 'Provider=SQLNCLI11;Data Source=s' contains
        /// 'provider=sqlncli11' and yields version 0x1100. 'Provider=SQLOLEDB' at the very end,
        /// with no ';', misses 'provider=sqloledb;' but hits the later 'provider=sqloledb' entry.
        /// </summary>
        static readonly Dictionary<string, _ConnectionInfo> connectionStringData
            = new Dictionary<string, _ConnectionInfo>() {
                {"provider=msoledbsql;", new _ConnectionInfo(65535, Server.MSSQL, Provider.OleDb)},
                {"provider=sqlncli11", new _ConnectionInfo(0x1100, Server.MSSQL, Provider.OleDb)},
                {"provider=sqlncli10", new _ConnectionInfo(0x1000, Server.MSSQL, Provider.OleDb)},
                {"driver={sql server native client 10.0};", new _ConnectionInfo(0x1000, Server.MSSQL, Provider.Odbc)},
                {"driver=sql server native client 10.0;", new _ConnectionInfo(0x1000, Server.MSSQL, Provider.Odbc)},
                {"provider=sqlncli;", new _ConnectionInfo(0x900, Server.MSSQL, Provider.OleDb)},
                {"driver={sql native client};", new _ConnectionInfo(0x900, Server.MSSQL, Provider.Odbc)},
                {"driver=sql native client;", new _ConnectionInfo(0x900, Server.MSSQL, Provider.Odbc)},
                {"provider=sqloledb;", new _ConnectionInfo(0x800, Server.MSSQL, Provider.OleDb)},
                {"driver={sql server};", new _ConnectionInfo(0x800, Server.MSSQL, Provider.Odbc)},
                {"driver=sql server;", new _ConnectionInfo(0x800, Server.MSSQL, Provider.Odbc)},
                {"provider=microsoft.sqlserver.mobile.oledb.3.0;", new _ConnectionInfo(0x300, Server.MSSQLCE, Provider.OleDb)},
                {"provider=microsoft.sqlserver.ce.oledb.3.5;", new _ConnectionInfo(0x350, Server.MSSQLCE, Provider.OleDb)},
                {"provider=microsoft.sqlserver.ce.oledb.4.0;", new _ConnectionInfo(0x4000, Server.MSSQLCE, Provider.OleDb)},
                {"provider=mysqlprov;", new _ConnectionInfo(65535, Server.MySQL, Provider.OleDb)},
                {"driver={mysql};", new _ConnectionInfo(0x250, Server.MySQL, Provider.Odbc)},
                {"driver={mysql odbc 3.51 driver};", new _ConnectionInfo(0x351, Server.MySQL, Provider.Odbc)},
                {"driver={mysql odbc 5.1 driver};", new _ConnectionInfo(0x510, Server.MySQL, Provider.Odbc)},
                {"driver=mysql;", new _ConnectionInfo(0x250, Server.MySQL, Provider.Odbc)},
                {"driver=mysql odbc 3.51 driver;", new _ConnectionInfo(0x351, Server.MySQL, Provider.Odbc)},
                {"driver=mysql odbc 5.1 driver;", new _ConnectionInfo(0x510, Server.MySQL, Provider.Odbc)},
                {"provider=postgresql ole db provider;", new _ConnectionInfo(65535, Server.Postgre, Provider.OleDb)},
                {"provider=msdaora;", new _ConnectionInfo(65535, Server.Oracle, Provider.OleDb)},
                {"provider=oraoledb.oracle;", new _ConnectionInfo(65535, Server.Oracle, Provider.OleDb)},
                {"driver={microsoft odbc for oracle};", new _ConnectionInfo(65535, Server.Oracle, Provider.Odbc)},
                {"driver={microsoft odbc driver for oracle};", new _ConnectionInfo(65535, Server.Oracle, Provider.Odbc)},
                {"driver={oracle in orahome92};", new _ConnectionInfo(65535, Server.Oracle, Provider.Odbc)},
                {"driver={oracle in xeclient};", new _ConnectionInfo(65535, Server.Oracle, Provider.Odbc)},
                {"driver=microsoft odbc for oracle;", new _ConnectionInfo(65535, Server.Oracle, Provider.Odbc)},
                {"driver=microsoft odbc driver for oracle;", new _ConnectionInfo(65535, Server.Oracle, Provider.Odbc)},
                {"driver=oracle in orahome92;", new _ConnectionInfo(65535, Server.Oracle, Provider.Odbc)},
                {"driver=oracle in xeclient;", new _ConnectionInfo(65535, Server.Oracle, Provider.Odbc)},
                {"provider=microsoft.jet.oledb.3.5;", new _ConnectionInfo(0x350, Server.Jet, Provider.OleDb)},
                {"provider=microsoft.jet.oledb.4.0;", new _ConnectionInfo(0x400, Server.Jet, Provider.OleDb)},
                {"provider=microsoft.ace.oledb.12.0;", new _ConnectionInfo(0x1200, Server.Jet, Provider.OleDb)},
                {"provider=microsoft.ace.oledb.16.0;", new _ConnectionInfo(0x1600, Server.Jet, Provider.OleDb)},
                {"provider=advantage ole db provider;", new _ConnectionInfo(65535, Server.ADS, Provider.OleDb)},
                {"provider=sybase ase ole db provider;", new _ConnectionInfo(65535, Server.ASE, Provider.OleDb)},
                {"provider=sybase.aseoledbprovider;", new _ConnectionInfo(65535, Server.ASE, Provider.OleDb)},
                {"provider=sybase.aseoledbprovider.2;", new _ConnectionInfo(0x1250, Server.ASE, Provider.OleDb)},
                {"provider=aseoledb;", new _ConnectionInfo(0x1500, Server.ASE, Provider.OleDb)},
                {"driver={adaptive server enterprise};", new _ConnectionInfo(0x1500, Server.ASE, Provider.Odbc)},
                {"driver={sybase ase odbc driver};", new _ConnectionInfo(0x1250, Server.ASE, Provider.Odbc)},
                {"driver={sybase system 11};", new _ConnectionInfo(65535, Server.ASE, Provider.Odbc)},
                {"driver={intersolv 3.60 32-bit sybase};", new _ConnectionInfo(0x360, Server.ASE, Provider.Odbc)},
                {"driver={intersolv 3.10 32-bit sybase};", new _ConnectionInfo(0x310, Server.ASE, Provider.Odbc)},
                {"driver={sybase sql anywhere 5.0};", new _ConnectionInfo(0x500, Server.ASE, Provider.Odbc)},
                {"driver=adaptive server enterprise;", new _ConnectionInfo(0x1500, Server.ASE, Provider.Odbc)},
                {"driver=sybase ase odbc driver;", new _ConnectionInfo(0x1250, Server.ASE, Provider.Odbc)},
                {"driver=sybase system 11;", new _ConnectionInfo(65535, Server.ASE, Provider.Odbc)},
                {"driver=intersolv 3.60 32-bit sybase;", new _ConnectionInfo(0x360, Server.ASE, Provider.Odbc)},
                {"driver=intersolv 3.10 32-bit sybase;", new _ConnectionInfo(0x310, Server.ASE, Provider.Odbc)},
                {"driver=sybase sql anywhere 5.0;", new _ConnectionInfo(0x500, Server.ASE, Provider.Odbc)},
                {"provider=ifxoledbc;", new _ConnectionInfo(65535, Server.Informix, Provider.OleDb)},
                {"driver={informix 3.30 32 bit};", new _ConnectionInfo(0x330, Server.Informix, Provider.Odbc)},
                {"driver={informix-cli 2.5 (32 bit)};", new _ConnectionInfo(0x250, Server.Informix, Provider.Odbc)},
                {"driver=informix 3.30 32 bit;", new _ConnectionInfo(0x330, Server.Informix, Provider.Odbc)},
                {"driver=informix-cli 2.5 (32 bit);", new _ConnectionInfo(0x250, Server.Informix, Provider.Odbc)},
                {"provider=db2oledb;", new _ConnectionInfo(65535, Server.DB2, Provider.OleDb)},
                {"provider=ibmdadb2;", new _ConnectionInfo(65535, Server.DB2, Provider.OleDb)},
                {"driver={ibm db2 odbc driver};", new _ConnectionInfo(65535, Server.DB2, Provider.Odbc)},
                {"driver=ibm db2 odbc driver;", new _ConnectionInfo(65535, Server.DB2, Provider.Odbc)},
                {"driver={ibm universe odbc driver};", new _ConnectionInfo(65535, Server.Universe, Provider.Odbc)},
                {"driver=ibm universe odbc driver;", new _ConnectionInfo(65535, Server.Universe, Provider.Odbc)},
                {"provider=ibmda400;", new _ConnectionInfo(65535, Server.AS400, Provider.OleDb)},
                {"driver={client access odbc driver (32-bit)};", new _ConnectionInfo(65535, Server.AS400, Provider.Odbc)},
                {"driver={iseries access odbc driver};", new _ConnectionInfo(65535, Server.AS400, Provider.Odbc)},
                {"driver=client access odbc driver (32-bit);", new _ConnectionInfo(65535, Server.AS400, Provider.Odbc)},
                {"driver=iseries access odbc driver;", new _ConnectionInfo(65535, Server.AS400, Provider.Odbc)},
                {"provider=vfpoledb;", new _ConnectionInfo(65535, Server.VFP, Provider.OleDb)},
                {"driver={microsoft visual foxpro driver};", new _ConnectionInfo(65535, Server.VFP, Provider.Odbc)},
                {"driver=microsoft visual foxpro driver;", new _ConnectionInfo(65535, Server.VFP, Provider.Odbc)},
                {"driver={firebird/interbase(r) driver};", new _ConnectionInfo(65535, Server.Firebird, Provider.Odbc)},
                {"driver=firebird/interbase(r) driver;", new _ConnectionInfo(65535, Server.Firebird, Provider.Odbc)},
                {"driver={easysoft ib6 odbc};", new _ConnectionInfo(65535, Server.Interbase, Provider.Odbc)},
                {"driver={intersolv interbase odbc driver (*.gdb)};", new _ConnectionInfo(65535, Server.Interbase, Provider.Odbc)},
                {"driver=easysoft ib6 odbc;", new _ConnectionInfo(65535, Server.Interbase, Provider.Odbc)},
                {"driver=intersolv interbase odbc driver (*.gdb);", new _ConnectionInfo(65535, Server.Interbase, Provider.Odbc)},
                {"dsn=mydsn;", new _ConnectionInfo(0x311, Server.Paradox, Provider.Odbc)},
                {"driver={ingres};", new _ConnectionInfo(65535, Server.Ingres, Provider.Odbc)},
                {"driver=ingres;", new _ConnectionInfo(65535, Server.Ingres, Provider.Odbc)},
                {"driver={mimer};", new _ConnectionInfo(65535, Server.Mimer, Provider.Odbc)},
                {"driver=mimer;", new _ConnectionInfo(65535, Server.Mimer, Provider.Odbc)},
                {"provider=pervasiveoledb;", new _ConnectionInfo(65535, Server.Pervasive, Provider.OleDb)},
                {"provider=pervasive psql ole db provider;", new _ConnectionInfo(65535, Server.Pervasive, Provider.OleDb)},
                {"driver={pervasive odbc client interface};", new _ConnectionInfo(65535, Server.Pervasive, Provider.Odbc)},
                {"driver=pervasive odbc client interface;", new _ConnectionInfo(65535, Server.Pervasive, Provider.Odbc)},
                {"provider=sqlbaseoledb;", new _ConnectionInfo(65535, Server.SQLBase, Provider.OleDb)},
                {"driver={sqlbaseodbc};", new _ConnectionInfo(65535, Server.SQLBase, Provider.Odbc)},
                {"driver=sqlbaseodbc;", new _ConnectionInfo(65535, Server.SQLBase, Provider.Odbc)},
                {"driver={intersystems odbc};", new _ConnectionInfo(65535, Server.Cache, Provider.Odbc)},
                {"driver=intersystems odbc;", new _ConnectionInfo(65535, Server.Cache, Provider.Odbc)},
                {"provider=tdoledb;", new _ConnectionInfo(65535, Server.TeraData, Provider.OleDb)},
                {"provider=teradata;", new _ConnectionInfo(65535, Server.TeraData, Provider.Odbc)},
                {"provider=dmole43;", new _ConnectionInfo(0x430, Server.DBMaker, Provider.OleDb)},
                {"provider=nzoledb;", new _ConnectionInfo(65535, Server.Netezza, Provider.OleDb)},
                {"driver={sqlite3 odbc driver", new _ConnectionInfo(65535, Server.SQLite, Provider.Odbc)},
                {"driver=sqlite3 odbc driver", new _ConnectionInfo(65535, Server.SQLite, Provider.Odbc)},
                {"driver={sql ", new _ConnectionInfo(65535, Server.MSSQL, Provider.Odbc)},
                {"driver=sql ", new _ConnectionInfo(65535, Server.MSSQL, Provider.Odbc)},
                {"provider=sqlncli", new _ConnectionInfo(65535, Server.MSSQL, Provider.OleDb)},
                {"provider=microsoft.sqlserver.ce.", new _ConnectionInfo(65535, Server.MSSQLCE, Provider.OleDb)},
                {"provider=sqloledb", new _ConnectionInfo(0x800, Server.MSSQL, Provider.OleDb)},
                {"provider=microsoft.sqlserver.mobile.oledb.3.0", new _ConnectionInfo(0x300, Server.MSSQLCE, Provider.OleDb)},
                {"provider=microsoft.sqlserver.ce.oledb.3.5", new _ConnectionInfo(0x350, Server.MSSQLCE, Provider.OleDb)},
                {"provider=microsoft.sqlserver.ce.oledb.4.0", new _ConnectionInfo(0x4000, Server.MSSQLCE, Provider.OleDb)},
                {"provider=mysqlprov", new _ConnectionInfo(65535, Server.MySQL, Provider.OleDb)},
                {"provider=postgresql", new _ConnectionInfo(65535, Server.Postgre, Provider.OleDb)},
                {"driver={postgresql", new _ConnectionInfo(65535, Server.Postgre, Provider.Odbc)},
                {"driver=postgresql", new _ConnectionInfo(65535, Server.Postgre, Provider.Odbc)},
                {"provider=msdaora", new _ConnectionInfo(65535, Server.Oracle, Provider.OleDb)},
                {"provider=oraoledb.oracle", new _ConnectionInfo(65535, Server.Oracle, Provider.OleDb)},
                {"provider=microsoft.jet.oledb.3.5", new _ConnectionInfo(0x350, Server.Jet, Provider.OleDb)},
                {"provider=microsoft.jet.oledb.4.0", new _ConnectionInfo(0x400, Server.Jet, Provider.OleDb)},
                {"provider=microsoft.ace.oledb.12.0", new _ConnectionInfo(0x1200, Server.Jet, Provider.OleDb)},
                {"provider=microsoft.ace.oledb.16.0", new _ConnectionInfo(0x1600, Server.Jet, Provider.OleDb)},
                {"provider=advantage ole db provider", new _ConnectionInfo(65535, Server.ADS, Provider.OleDb)},
                {"datadirectory=\\", new _ConnectionInfo(65535, Server.ADS, Provider.Odbc)},
                {"provider=sybase ase ole db provider", new _ConnectionInfo(65535, Server.ASE, Provider.OleDb)},
                {"provider=sybase.aseoledbprovider", new _ConnectionInfo(65535, Server.ASE, Provider.OleDb)},
                {"provider=sybase.aseoledbprovider.2", new _ConnectionInfo(0x1250, Server.ASE, Provider.OleDb)},
                {"provider=aseoledb", new _ConnectionInfo(0x1500, Server.ASE, Provider.OleDb)},
                {"provider=asaprov", new _ConnectionInfo(65535, Server.ASE, Provider.OleDb)},
                {"provider=ifxoledbc", new _ConnectionInfo(65535, Server.Informix, Provider.OleDb)},
                {"provider=db2oledb", new _ConnectionInfo(65535, Server.DB2, Provider.OleDb)},
                {"provider=ibmdadb2", new _ConnectionInfo(65535, Server.DB2, Provider.OleDb)},
                {"provider=ibmda400", new _ConnectionInfo(65535, Server.AS400, Provider.OleDb)},
                {"provider=vfpoledb", new _ConnectionInfo(65535, Server.VFP, Provider.OleDb)},
                {"provider=pervasiveoledb", new _ConnectionInfo(65535, Server.Pervasive, Provider.OleDb)},
                {"provider=pervasive psql ole db provider", new _ConnectionInfo(65535, Server.Pervasive, Provider.OleDb)},
                {"provider=sqlbaseoledb", new _ConnectionInfo(65535, Server.SQLBase, Provider.OleDb)},
                {"provider=tdoledb", new _ConnectionInfo(65535, Server.TeraData, Provider.OleDb)},
                {"provider=teradata", new _ConnectionInfo(65535, Server.TeraData, Provider.Odbc)},
                {"provider=dmole43", new _ConnectionInfo(0x430, Server.DBMaker, Provider.OleDb)},
                {"provider=nzoledb", new _ConnectionInfo(65535, Server.Netezza, Provider.OleDb)},
                {"provider=sibprovider", new _ConnectionInfo(65535, Server.Interbase, Provider.OleDb)},
                {"driver={microsoft excel driver", new _ConnectionInfo(65535, Server.Excel, Provider.Odbc)},
                {"driver=microsoft excel driver", new _ConnectionInfo(65535, Server.Excel, Provider.Odbc)},
                {"driver={microsoft access driver", new _ConnectionInfo(65535, Server.Access, Provider.Odbc)},
                {"driver=microsoft access driver", new _ConnectionInfo(65535, Server.Access, Provider.Odbc)},
                {"driver={microsoft text driver", new _ConnectionInfo(65535, Server.TextFile, Provider.Odbc)},
                {"driver=microsoft text driver", new _ConnectionInfo(65535, Server.TextFile, Provider.Odbc)},
                {"driver={microsoft paradox driver", new _ConnectionInfo(0x500, Server.Paradox, Provider.Odbc)},
                {"driver=microsoft paradox driver", new _ConnectionInfo(0x500, Server.Paradox, Provider.Odbc)},
                {"driver={microsoft dbase driver", new _ConnectionInfo(65535, Server.DBase, Provider.Odbc)},
                {"driver=microsoft dbase driver", new _ConnectionInfo(65535, Server.DBase, Provider.Odbc)},
                {"driver={dm", new _ConnectionInfo(65535, Server.DM, Provider.Odbc)},
                {"driver=dm", new _ConnectionInfo(65535, Server.DM, Provider.Odbc)},
                {"provider=dmdbms", new _ConnectionInfo(65535, Server.DM, Provider.OleDb)},
                {"driver={kingbasees", new _ConnectionInfo(65535, Server.KingbaseES, Provider.Odbc)},
                {"driver=kingbasees", new _ConnectionInfo(65535, Server.KingbaseES, Provider.Odbc)},
                {"driver={kdb", new _ConnectionInfo(65535, Server.KingbaseES, Provider.Odbc)},
                {"driver={gaussdb", new _ConnectionInfo(65535, Server.GaussDB, Provider.Odbc)},
                {"driver=gaussdb", new _ConnectionInfo(65535, Server.GaussDB, Provider.Odbc)},
                {"driver={huawei gaussdb", new _ConnectionInfo(65535, Server.GaussDB, Provider.Odbc)},
                {"driver={oceanbase", new _ConnectionInfo(65535, Server.OceanBase, Provider.Odbc)},
                {"driver=oceanbase", new _ConnectionInfo(65535, Server.OceanBase, Provider.Odbc)},
                {"driver={gbase", new _ConnectionInfo(65535, Server.GBase, Provider.Odbc)},
                {"driver=gbase", new _ConnectionInfo(65535, Server.GBase, Provider.Odbc)},
                {"driver={highgo", new _ConnectionInfo(65535, Server.HighGo, Provider.Odbc)},
                {"driver=highgo", new _ConnectionInfo(65535, Server.HighGo, Provider.Odbc)},
                {"driver={oscar", new _ConnectionInfo(65535, Server.Shentong, Provider.Odbc)},
                {"driver=oscar", new _ConnectionInfo(65535, Server.Shentong, Provider.Odbc)},
                {"driver={shentong", new _ConnectionInfo(65535, Server.Shentong, Provider.Odbc)},
                {"nosql=mongodb", new _ConnectionInfo(65535, Server.MongoDB, Provider.NoSql)}
            };

        /// <summary>
        /// Refines a Jet or ACE result by looking for a file extension or ISAM name anywhere in the
        /// lowercased string. Only server and provider are taken from these entries, so the version
        /// of 0 here never replaces the main table's version. Since '.xls' is a substring of
        /// '.xlsx', both file kinds map to Excel.
        /// </summary>
        static readonly Dictionary<string, _ConnectionInfo> connectionStringData_Jet
                    = new Dictionary<string, _ConnectionInfo>() {
                {".mdb", new _ConnectionInfo(0, Server.Access, Provider.OleDb)},
                {".xls", new _ConnectionInfo(0, Server.Excel, Provider.OleDb)},
                {"dbase iv", new _ConnectionInfo(0, Server.DBase, Provider.OleDb)},
                {"paradox 5.x", new _ConnectionInfo(0, Server.Paradox, Provider.OleDb)}
            };
        /// <summary>
        /// Maps the driver name registered for a DSN to a server by substring; every entry has
        /// version 65535 and provider Odbc. Short keys such as 'db2', 'dm8' or 'mysql' match
        /// anywhere in the name, and the first match in enumeration order wins. A name containing
        /// 'firebird/interbase(r)' therefore maps to Firebird, never to the later 'interbase'
        /// entry.
        /// </summary>
        static readonly Dictionary<string, _ConnectionInfo> connectionStringData_Msdasql
                    = new Dictionary<string, _ConnectionInfo>() {
                {"advantage streamlinesql", new _ConnectionInfo(65535, Server.ADS, Provider.Odbc)},
                {"adaptive server enterprise", new _ConnectionInfo(65535, Server.ASE, Provider.Odbc)},
                {"dbmaker", new _ConnectionInfo(65535, Server.DBMaker, Provider.Odbc)},
                {"db2", new _ConnectionInfo(65535, Server.DB2, Provider.Odbc)},
                {"firebird/interbase(r)", new _ConnectionInfo(65535, Server.Firebird, Provider.Odbc)},
                {"informix", new _ConnectionInfo(65535, Server.Informix, Provider.Odbc)},
                {"interbase", new _ConnectionInfo(65535, Server.Interbase, Provider.Odbc)},
                {"intersystems", new _ConnectionInfo(65535, Server.Cache, Provider.Odbc)},
                {"ingres", new _ConnectionInfo(65535, Server.Ingres, Provider.Odbc)},
                {"microsoft access", new _ConnectionInfo(65535, Server.Access, Provider.Odbc)},
                {"microsoft dbase", new _ConnectionInfo(65535, Server.DBase, Provider.Odbc)},
                {"microsoft excel", new _ConnectionInfo(65535, Server.Excel, Provider.Odbc)},
                {"microsoft paradox", new _ConnectionInfo(65535, Server.Paradox, Provider.Odbc)},
                {"microsoft text", new _ConnectionInfo(65535, Server.TextFile, Provider.Odbc)},
                {"microsoft visual foxpro", new _ConnectionInfo(65535, Server.VFP, Provider.Odbc)},
                {"mimer", new _ConnectionInfo(65535, Server.Mimer, Provider.Odbc)},
                {"mysql", new _ConnectionInfo(65535, Server.MySQL, Provider.Odbc)},
                {"oracle", new _ConnectionInfo(65535, Server.Oracle, Provider.Odbc)},
                {"pervasive", new _ConnectionInfo(65535, Server.Pervasive, Provider.Odbc)},
                {"postgresql", new _ConnectionInfo(65535, Server.Postgre, Provider.Odbc)},
                {"sqlbase", new _ConnectionInfo(65535, Server.SQLBase, Provider.Odbc)},
                {"sql server", new _ConnectionInfo(65535, Server.MSSQL, Provider.Odbc)},
                {"sql native client", new _ConnectionInfo(65535, Server.MSSQL, Provider.Odbc)},
                {"teradata", new _ConnectionInfo(65535, Server.TeraData, Provider.Odbc)},
                {"universe", new _ConnectionInfo(65535, Server.Universe, Provider.Odbc)},
                {"sqlite", new _ConnectionInfo(65535, Server.SQLite, Provider.Odbc)},
                {"dameng", new _ConnectionInfo(65535, Server.DM, Provider.Odbc)},
                {"dm8", new _ConnectionInfo(65535, Server.DM, Provider.Odbc)},
                {"kingbasees", new _ConnectionInfo(65535, Server.KingbaseES, Provider.Odbc)},
                {"gaussdb", new _ConnectionInfo(65535, Server.GaussDB, Provider.Odbc)},
                {"opengauss", new _ConnectionInfo(65535, Server.GaussDB, Provider.Odbc)},
                {"oceanbase", new _ConnectionInfo(65535, Server.OceanBase, Provider.Odbc)},
                {"gbase", new _ConnectionInfo(65535, Server.GBase, Provider.Odbc)},
                {"highgo", new _ConnectionInfo(65535, Server.HighGo, Provider.Odbc)},
                {"shentong", new _ConnectionInfo(65535, Server.Shentong, Provider.Odbc)},
                {"oscar", new _ConnectionInfo(65535, Server.Shentong, Provider.Odbc)}
        };

        /// <summary>
        /// Classifies the string by the first of provider, driver or dsn that the builder contains,
        /// and returns null for an empty string. The ref parameter is rewritten when the detected
        /// provider needs a different string. For MSDASQL strings the method is re-entered through
        /// ParseExtendedPropertiesString. Each non-null result is a fresh _ConnectionInfo, never a
        /// table entry, so callers may change it.
        /// </summary>
        private _ConnectionInfo? ParseConnectionString(ref string connectionString)
        {
            _ConnectionInfo? retVal = null;
            if (!String.IsNullOrEmpty(connectionString))
            {
                // DbConnectionStringBuilder looks keys up case-insensitively, so 'Provider',
                // 'PROVIDER' and 'provider' all take the OLE DB branch. A malformed string makes
                // this assignment throw.
                var csbuilder = new DbConnectionStringBuilder();
                csbuilder.ConnectionString = connectionString;

                // OleDb - "Provider" is a required parameter
                if (csbuilder.ContainsKey("provider"))
                {
                    // Off Windows, only the MSDASQL bridge and the NOSQL pseudo-provider are let
                    // through, compared case-insensitively. Any other Provider= value stops here
                    // with PlatformNotSupportedException.
                    if (!OperatingSystem.IsWindows() && !csbuilder["provider"].ToString().StartsWith("MSDASQL", StringComparison.OrdinalIgnoreCase) && !csbuilder["provider"].ToString().StartsWith("NOSQL", StringComparison.OrdinalIgnoreCase))
                        throw new PlatformNotSupportedException("OLE DB connection strings are only supported on Windows.");

                    // The OleDbConnectionStringBuilder is created only on Windows; the
                    // provider-specific steps below use it to drop or add keys and rebuild the
                    // string.
                    var oleDbCsBuilder = OperatingSystem.IsWindows() ? new OleDbConnectionStringBuilder(connectionString) : null;

                    // Uppercased once so the StartsWith tests below can compare against uppercase
                    // literals.
                    string
                        provider = csbuilder["provider"].ToString().ToUpperInvariant();

                    object value;

                    // NoSql Connections (i.e. MongoDB)
                    if (provider.StartsWith("NOSQL") && csbuilder.TryGetValue("driver", out value))
                    {
                        // Reached only for a NOSQL provider that also has a Driver key. Without
                        // Driver, the string moves on to the MSDASQL test and then the generic OLE
                        // DB branch.
                        string
                            driver = (string)value;

                        // MongoDB
                        if (string.Compare(driver, "MongoDB", true) == 0 && csbuilder.TryGetValue("Data Source", out value))
                        {
                            // The parsed string is reduced to the Data Source value alone, so
                            // 'Provider=NoSql;Driver=MongoDB;Data Source=X' yields X. Any other
                            // driver name, or a missing Data Source, leaves retVal null and the
                            // string unchanged.
                            connectionString = (string)value;
                            retVal = new _ConnectionInfo(65535, Server.MongoDB, Provider.NoSql);
                        }
                    }

                    // OLE DB via ODBC Bridge
                    else if (provider.StartsWith("MSDASQL"))
                    {
                        if (csbuilder.TryGetValue("Data Source", out value))
                        {
                            // With a Data Source, the bridge is treated as naming a DSN. The
                            // string becomes 'DSN=' plus that name, every other original key is
                            // dropped, and the server comes from the driver registered for the
                            // DSN.
                            connectionString = "DSN=" + (string)value;
                            retVal = ParseDsnString((string)value);
                        }
                        else
                        {
                            // Without a Data Source, the real ODBC settings are expected inside
                            // Extended Properties, which that method extracts and parses again.
                            retVal = ParseExtendedPropertiesString(csbuilder, ref connectionString);
                        }
                    }

                    // OLE DB Provider
                    else
                    {
                        // Lowercased and trimmed for matching only; the original casing survives
                        // in connectionString unless a step below rebuilds it. Matching is a plain
                        // substring search, so 'Provider = SQLOLEDB', with spaces around '=', does
                        // not match the SQLOLEDB keys.
                        var connectionStringLower = connectionString.ToLower().Trim();
                        // No key boundary is checked, so a fragment can also match text inside
                        // another key's value. The first key in enumeration order wins.
                        var key1 = connectionStringData.Keys.FirstOrDefault(x => connectionStringLower.Contains(x));
                        if (key1 != null)
                        {
                            // Copied so the changes made below to server, provider and
                            // connectionPooling never alter the shared static table entry.
                            retVal = new _ConnectionInfo(connectionStringData[key1]);

                            // check for jet connection strings and try to identify further
                            if (retVal.server == Server.Jet)
                            {
                                // For example, 'Provider=Microsoft.ACE.OLEDB.12.0;Data
                                // Source=a.xls' takes version 0x1200 from the main table and
                                // server Excel from this one. With no match here, the server stays
                                // Jet.
                                var key2 = connectionStringData_Jet.Keys.FirstOrDefault(x => connectionStringLower.Contains(x));
                                if (key2 != null)
                                {
                                    retVal.server = connectionStringData_Jet[key2].server;
                                    retVal.provider = connectionStringData_Jet[key2].provider;
                                }
                            }

                            // Only Oracle over OLE DB loses its Initial Catalog key; the string is
                            // then rebuilt from the builder's remaining keys.
                            if (retVal.server == Server.Oracle && retVal.provider == Provider.OleDb)
                            {
                                // Both this step and the MSSQL step below edit the same builder,
                                // built from the original string. A result cannot be both Oracle
                                // and MSSQL, so at most one of them applies.
                                oleDbCsBuilder.Remove("initial catalog");
                                connectionString = oleDbCsBuilder.ToString();
                            }

                            // prefer SQLClient if not using CE
                            if (retVal.server == Server.MSSQL && retVal.provider == Provider.OleDb)
                            {
                                // Any MSSQL OLE DB match is switched to SqlClient; CE providers
                                // map to MSSQLCE and are excluded. Provider and Server SPN are
                                // removed, so 'Provider=SQLOLEDB;Data Source=s;Initial Catalog=d'
                                // becomes a string with only Data Source and Initial Catalog, at
                                // version 0x800.
                                oleDbCsBuilder.Remove("provider");
                                oleDbCsBuilder.Remove("server spn");
                                connectionString = oleDbCsBuilder.ConnectionString;
                                retVal.provider = Provider.SqlClient;
                            }

                            // Set OLE DB Services if not already there, this will disable connection pooling
                            if (!oleDbCsBuilder.ContainsKey("OLE DB Services"))
                            {
                                // OLE DB Services=-4 is added to the builder only when the string
                                // has no such key, and the flag on the result records that it
                                // happened. An explicit OLE DB Services value leaves
                                // connectionPooling false, as copied from the table.
                                oleDbCsBuilder.Add("OLE DB Services", -4);
                                retVal.connectionPooling = true;
                            }
                        }
                    }
                }

                // Odbc Via .Net directly
                else if (csbuilder.ContainsKey("driver"))
                {
                    // A Driver key without Provider means a plain ODBC string; it is matched by
                    // substring exactly as in the OLE DB branch.
                    var connectionStringLower = connectionString.ToLower().Trim();
                    var key = connectionStringData.Keys.FirstOrDefault(x => connectionStringLower.Contains(x));
                    // An unrecognised driver still yields a non-null result: Unknown server over
                    // Odbc with version 65535, and the string passes through unchanged.
                    if (key != null)
                    {
                        // Copied for the same reason as in the OLE DB branch, because server and
                        // provider may change below.
                        retVal = new _ConnectionInfo(connectionStringData[key]);

                        // check for jet connection strings and try to identify further
                        if (retVal.server == Server.Jet)
                        {
                            // This is the same Jet/ACE refinement as above, applied when the
                            // matched key names a Jet or ACE provider.
                            var key2 = connectionStringData_Jet.Keys.FirstOrDefault(x => connectionStringLower.Contains(x));
                            if (key2 != null)
                            {
                                retVal.server = connectionStringData_Jet[key2].server;
                                retVal.provider = connectionStringData_Jet[key2].provider;
                            }
                        }

                        // try to guess whether mssql was actually the caller with Odbc
                        if (retVal.server == Server.MSSQL && retVal.provider == Provider.Odbc)
                        {
                            // Every MSSQL ODBC match becomes SqlClient, with Driver and Server SPN
                            // stripped through an OdbcConnectionStringBuilder. 'Driver={SQL Server
                            // Native Client 11.0};Server=s' has no exact entry and falls to the
                            // 'driver={sql ' prefix. It ends as version 65535, SqlClient, with
                            // only Server=s left.
                            var builder = new OdbcConnectionStringBuilder(connectionString);
                            builder.Remove("driver");
                            builder.Remove("server spn");
                            connectionString = builder.ConnectionString;
                            retVal.provider = Provider.SqlClient;
                        }

                    }
                    else
                    { // got it right? kind of, actually we will need to 
                        // just pass it along and hope for the best.
                        retVal = new _ConnectionInfo(65535, Server.Unknown, Provider.Odbc);
                    }
                }

                // Else we have an unknown DSN; try to infer...
                else if (csbuilder.ContainsKey("dsn"))
                {
                    // A DSN with neither Provider nor Driver is resolved through the driver
                    // registered for it. The parsed string keeps its original DSN form.
                    if (csbuilder.TryGetValue("dsn", out object value))
                    {
                        retVal = ParseDsnString((string)value);
                    }
                }
            }

            // Null here makes the setter keep its previous classification.
            return retVal;
        }

        /// <summary>
        /// Finds the driver name registered for a DSN and matches it against
        /// connectionStringData_Msdasql. On Windows, a missing registration or any exception while
        /// reading the registry leaves the result null despite the non-nullable return type. Off
        /// Windows, the result is never null and falls back to Unknown over Odbc.
        /// </summary>
        private _ConnectionInfo ParseDsnString(string dsn)
        {
            _ConnectionInfo? retVal = null;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                // this registry pull may not cover all cases
                string driverName = String.Empty;
                try
                {
                    // The per-user list of data sources is read first. GetValue returns null when
                    // the DSN is not registered there.
                    using (var odbcRegistrypath = Registry.CurrentUser.OpenSubKey("Software\\ODBC\\ODBC.INI\\ODBC Data Sources"))
                    {
                        if (odbcRegistrypath != null)
                        {
                            driverName = (string)odbcRegistrypath.GetValue(dsn);
                        }
                    }
                    using (var odbcRegistrypath = Registry.LocalMachine.OpenSubKey("Software\\ODBC\\ODBC.INI\\ODBC Data Sources"))
                    {
                        // The machine-wide list is used only when the per-user lookup found
                        // nothing, so a user DSN shadows a system DSN of the same name.
                        if (odbcRegistrypath != null && String.IsNullOrEmpty(driverName))
                        {
                            driverName = (string)odbcRegistrypath.GetValue(dsn);
                        }
                    }
                    // A DSN missing from both lists produces no result at all on Windows, unlike
                    // the Unix path below.
                    if (!String.IsNullOrEmpty(driverName))
                    {
                        var connectionStringLower = driverName.ToLower().Trim();
                        // For example, a DSN registered with the driver 'MySQL ODBC Unicode
                        // Driver' lowercases to a string containing 'mysql' and maps to MySQL with
                        // version 65535.
                        var key = connectionStringData_Msdasql.Keys.FirstOrDefault(x => connectionStringLower.Contains(x));
                        if (key != null)
                        {
                            // Copied so the provider assignment below does not touch the static
                            // entry.
                            retVal = new _ConnectionInfo(connectionStringData_Msdasql[key]);
                        }
                        else
                        { // got it right? kind of, actually we will need to 
                            // just pass it along and hope for the best.
                            retVal = new _ConnectionInfo(65535, Server.Unknown, Provider.Odbc);
                        }
                        // Both the matched and the fallback result leave with provider Odbc.
                        retVal.provider = Provider.Odbc;
                    }
                }
                catch (Exception)
                {
                    // do nothing
                }
            }
            else
            {
                // unixODBC keeps the DSN's driver in odbc.ini: the user's ($ODBCINI or ~/.odbc.ini), then the system's
                string driverName = new[] { Environment.GetEnvironmentVariable("ODBCINI") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".odbc.ini"),
                    Path.Combine(Environment.GetEnvironmentVariable("ODBCSYSINI") ?? "/etc", "odbc.ini") }.Where(File.Exists).Select(f => OdbcIniDriver(f, dsn)).FirstOrDefault(x => x != null);
                // driverName stays null when no existing candidate file has a Driver line under
                // this DSN. Otherwise it is lowercased and matched by substring, so 'PostgreSQL
                // Unicode' maps to Postgre.
                var key = driverName == null ? null : connectionStringData_Msdasql.Keys.FirstOrDefault(x => driverName.ToLower().Contains(x));
                // Unlike the Windows path, this always produces a result: either a copied table
                // entry with provider Odbc, or Unknown over Odbc with version 65535.
                retVal = key != null ? new _ConnectionInfo(connectionStringData_Msdasql[key]) { provider = Provider.Odbc } : new _ConnectionInfo(65535, Server.Unknown, Provider.Odbc);
            }
            // On Windows the value returned here can still be null, and ParseConnectionString
            // passes it on as-is.
            return retVal!;
        }

        // The Driver= line of a DSN's section in an odbc.ini file (null when absent).
        private static string? OdbcIniDriver(string file, string dsn)
        {
            // Name of the section currently being read. Lines before the first [section] belong to
            // none, so they never match.
            string? section = null;
            // Lines are read lazily and trimmed. Outside a header, a line counts only inside the
            // DSN's section, and only if it splits at its first '=' into a name equal to 'driver',
            // ignoring case. 'Driver = PostgreSQL Unicode' yields 'PostgreSQL Unicode', and lines
            // without '=' are skipped.
            foreach (var line in File.ReadLines(file).Select(l => l.Trim()))
            {
                // Trim('[', ']') strips every surrounding bracket, so '[MyDsn]' sets the section
                // to MyDsn, which is then compared with the DSN ignoring case.
                if (line.StartsWith('[')) section = line.Trim('[', ']').Trim();
                else if (string.Equals(section, dsn, StringComparison.OrdinalIgnoreCase) && line.Split('=', 2) is [var name, var value] && name.Trim().Equals("driver", StringComparison.OrdinalIgnoreCase)) return value.Trim();
            }
            // Null when the section or its Driver line is absent; the caller then tries the next
            // file.
            return null;
        }

        /// <summary>
        /// Rebuilds an MSDASQL string that has no Data Source from its Extended Properties. It
        /// parses twice through ParseConnectionString: first to learn the server, then again after
        /// re-adding the user and password under that server's key names. The caller's builder is
        /// modified in the process.
        /// </summary>
        private _ConnectionInfo? ParseExtendedPropertiesString(DbConnectionStringBuilder csbuilder, ref string connectionString)
        {
            _ConnectionInfo? retVal = null;

            // Separate ExtendedProperties from string and other vars
            csbuilder.TryGetValue("Extended Properties", out object extendedProperties);
            // Credentials are saved before removal so they can be re-added under the key names the
            // detected server uses.
            csbuilder.TryGetValue("user ID", out object UID);
            csbuilder.TryGetValue("password", out object PWD);
            // Provider is removed so the recursive parse does not see Provider=MSDASQL again;
            // Extended Properties and the credentials are removed so they are not carried twice.
            csbuilder.Remove("provider");
            csbuilder.Remove("Extended Properties");
            csbuilder.Remove("user ID");
            csbuilder.Remove("password");
            // For example, 'Provider=MSDASQL;User ID=u;Password=p;Extended
            // Properties="Driver={MySQL ODBC 5.1 Driver};Server=h"' leaves no other keys. The
            // first pass therefore parses just the Extended Properties text after a ';' and finds
            // MySQL at version 0x510.
            connectionString = csbuilder.ToString().Trim();
            // A ';' is forced between the rebuilt keys and the appended Extended Properties text
            // so the last key and the first inner key are not run together.
            if (!connectionString.EndsWith(';')) connectionString = connectionString + ";";
            connectionString = connectionString + (string)extendedProperties;

            // Parse the extended properties string
            retVal = ParseConnectionString(ref connectionString);
            bool foundServer = true;
            // An unrecognised inner string ends parsing with a plain Exception, which propagates
            // out of the connectionString setter.
            if (retVal == null) throw new Exception();

            // Add back in the other vars
            switch (retVal.server)
            {
                // MySQL gets the credentials back as user and password; Postgre and every other
                // server get uid and pwd.
                case Server.MySQL:
                    csbuilder.Add("user", UID);
                    csbuilder.Add("password", PWD);
                    break;
                case Server.Postgre:
                    csbuilder.Add("uid", UID);
                    csbuilder.Add("pwd", PWD);
                    break;
                default:
                    csbuilder.Add("uid", UID);
                    csbuilder.Add("pwd", PWD);
                    break;
            }

            // Second attempt to set the connection string, with the user and password under the server's names
            if (foundServer)
            {
                // The second pass parses the builder, now holding the credentials, followed by the
                // same Extended Properties text. Its result and rewritten string replace those of
                // the first pass, so in the example 'user=u;password=p;' plus the inner text is
                // parsed and MySQL is found again.
                connectionString = csbuilder.ToString().Trim();
                if (!connectionString.EndsWith(';')) connectionString = connectionString + ";";
                connectionString = connectionString + (string)extendedProperties;
                retVal = ParseConnectionString(ref connectionString);
            }

            // The result can still be null if the second pass recognises nothing.
            return retVal!;
        }

        #endregion Private Methods

        /// <summary>
        /// Mutable carrier for one classification, used both for the static table entries and for
        /// per-call results. Parsing code copies a table entry before editing it.
        /// </summary>
        private class _ConnectionInfo
        {
            /// <summary>
            /// connectionPooling defaults to false, and no table entry passes a value for it.
            /// </summary>
            public _ConnectionInfo(ushort version, Server server, Provider provider, bool connectionPooling = false)
            {
                this.version = version;
                this.server = server;
                this.provider = provider;
                this.connectionPooling = connectionPooling;
            }

            /// <summary>
            /// Copy constructor used whenever a table entry becomes a result, so edits to the
            /// result cannot leak into the shared dictionaries.
            /// </summary>
            public _ConnectionInfo(_ConnectionInfo src)
            {
                version = src.version;
                server = src.server;
                provider = src.provider;
                connectionPooling = src.connectionPooling;
            }

            public ushort version { get; set; }
            public Server server { get; set; }
            public Provider provider { get; set; }
            public bool connectionPooling { get; set; }
        }
    }
}
