/*
 * Declares two enums: one lists the kinds of database server and the other lists the kinds of
 * database API.
 */
namespace TORDEVAN{
	/// <summary>
	/// Types of database servers.
	/// </summary>
	public enum Server{
		/// <summary>
		/// Unknown is the first member, so default(Server) and an unset Server field are Unknown.
		/// </summary>
		Unknown,
        Access,
        ADS,
        AS400,
        ASE,
        Cache,
        DB2,
        DBase,
        DBMaker,
        Excel,
        Firebird,
        VFP,
        Universe,
        Informix,
        Ingres,
        Interbase,
        Jet,
        Mimer,
        MSSQL,
        MSSQLCE,
        MySQL,
        Netezza,
        Oracle,
        Paradox,
        Pervasive,
        Postgre,
        SQLBase,
        TeraData,
        TextFile,
        SQLite,
        MongoDB,
        DM,
        KingbaseES,
        GaussDB,
        OceanBase,
        GBase,
        HighGo,
        Shentong
    }

    /// <summary>
    /// Type of database API.
    /// </summary>
    public enum Provider{
        /// <summary>
        /// As with Server, this first member is the default value of Provider.
        /// </summary>
        Unknown,
        Odbc,
        OleDb,
        NoSql,
        SqlClient
    }
}
