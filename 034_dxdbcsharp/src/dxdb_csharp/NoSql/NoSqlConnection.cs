/*
 * Wraps a MongoDB client behind the ADO.NET DbConnection shape. Setting the connection string
 * splits it into host, database and query options, then closes the connection. Open builds a
 * MongoClient from the host and options, and the Insert methods reach a collection through the
 * stored database name. Open and Close share a lock over the state, which Insert and InsertAsync
 * only read. Commands, transactions and the server version throw NotSupportedException.
 */
using MongoDB.Driver;
using System;
using System.Linq;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TORDEVAN{
    public sealed class NoSqlConnection: DbConnection{
        /// <summary>
        /// The values are explicit and none of them is zero, so a default value names no member;
        /// that is why the field below starts as Unknown.
        /// </summary>
        private enum DatabaseTyppe: int{
            Unknown = -1,
            MongoDB = 1
        }

        private MongoClient cliMongo;
        private DatabaseTyppe cliType = DatabaseTyppe.Unknown;
        private object state_lock=new object();
        /// <summary>
        /// Holds the query part of a MongoDB connection string, kept with its leading '?' so it can
        /// be appended as it is.
        /// </summary>
        private string _Options=string.Empty;

        public NoSqlConnection(){
            this._State=ConnectionState.Closed;
        }

        public NoSqlConnection(string connectionString){
            this._State=ConnectionState.Closed;
            this.ConnectionString=connectionString;
        }

        private string _ConnectionString{
            set;
            get;
        }

        /// <summary>
        /// The value is trimmed, so null throws. Each assignment reparses the string and closes the
        /// connection, even when the text is unchanged.
        /// </summary>
        public override string ConnectionString {
            set {
                this._ConnectionString=value.Trim();
                this.SetConnectionInfo();
            }
            get {
                return _ConnectionString;
            }
        }

        private string _Host{
            get;
            set;
        }

        private string _Database{
            set;
            get;
        }

        public override string Database {
            get {
                return _Database;
            }
        }

        private string _DataSource{
            get;
            set;
        }

        public override string DataSource {
            get {
                return _DataSource;
            }
        }

        public override string ServerVersion {
            get {
                throw new NotSupportedException();
            }
        }

        private void SetConnectionInfo()
        {
            this._Host=string.Empty;
			this._Database=string.Empty;
            this._Options=string.Empty;
            if(this._ConnectionString.StartsWith("mongodb", StringComparison.InvariantCultureIgnoreCase))
            {
                this.cliType=DatabaseTyppe.MongoDB;
                this._DataSource="MongoDB";
                var i0=this._ConnectionString.IndexOf("://");
                if(i0 > 0)
                {
                    i0 += "://".Length;
                    var i1=this._ConnectionString.IndexOf("/", i0);
                    if(i1 > i0)
                    {
                        this._Host=this._ConnectionString.Substring(0, i1);
                        this._Database=this._ConnectionString.Substring(i1 + "/".Length);
                        var i2=this._Database.IndexOf("?");
                        if(i2 >= 0)
                        {
                            this._Options=this._Database.Substring(i2);
                            this._Database=this._Database.Substring(0, i2);
                        }
                    }
                    else
                    {
                        this._Host=this._ConnectionString;
                        this._Database=string.Empty;
                    }
                }
            }
            // Closing here means a changed string only takes effect on the next Open.
            this.Close();
        }

        private System.Data.ConnectionState _State{
            set;
            get;
        }

        public override System.Data.ConnectionState State {
            get {
                return _State;
            }
        }

        public override void ChangeDatabase(string databaseName)
        {
            if (!string.IsNullOrWhiteSpace (databaseName) && !string.IsNullOrWhiteSpace(this._Host)) {
                // This is read before the assignment below, because the setter closes the
                // connection.
                bool isOpen = this.State != ConnectionState.Closed;
				ConnectionString=this._Host + "/" + databaseName.Trim () + this._Options;
                if (isOpen)
					Open ();
			}
        }

        public override void Close()
        {
            lock(state_lock)
            {
                if(this._State != ConnectionState.Closed)
                {
                    // Closing only drops the reference. Calling Close on a connection that is
                    // already closed does nothing.
                    if(this.cliType==DatabaseTyppe.MongoDB && this.cliMongo != null)
                    {
                        this.cliMongo=null;
                    }
                    this._State=ConnectionState.Closed;
                }
            }
        }

        public override void Open()
        {
            lock(state_lock)
            {
                // When the type is not MongoDB, no case matches and the state is left as it was.
                switch(this.cliType)
                {
                    case DatabaseTyppe.MongoDB:
                        this._State=ConnectionState.Connecting;
                        this.cliMongo=new MongoClient(string.IsNullOrEmpty(this._Options) ? this._Host : this._Host + "/" + this._Options);
                        this._State=ConnectionState.Open;
                        break;
                }
            }
        }

        protected override System.Data.Common.DbTransaction BeginDbTransaction (System.Data.IsolationLevel isolationLevel)
        {
            throw new NotSupportedException();
        }

        protected override System.Data.Common.DbCommand CreateDbCommand ()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns 0 without any call when the connection is not open, the list is null or empty,
        /// or the type is not MongoDB. Without keepLatestOnly, all items go in one InsertMany and
        /// the full count is returned. With keepLatestOnly, each item is sent on its own: it is
        /// inserted when it has no filter, or replaced with upsert when it has one.
        /// </summary>
        public int Insert<T>(string collection, List<NoSqlData<T>> data, bool keepLatestOnly){
            IMongoCollection<T> _collection;
            var ret=0;
            if(this._State==ConnectionState.Open && data!=null && data.Any() && cliType==DatabaseTyppe.MongoDB){
                _collection=cliMongo.GetDatabase(_Database).GetCollection<T>(collection);
                if(!keepLatestOnly){
                    _collection.InsertMany(data.Select(i=>i.item));
                    ret+=data.Count;
                }else{
                    data.ForEach(i=>{
                        if(i.filter==null){
                            _collection.InsertOne(i.item);
                            ret++;
                        }else{
                            var u=cliMongo.GetDatabase(_Database).GetCollection<T>(collection).ReplaceOne (Builders<T>.Filter.Where(i.filter),i.item, new ReplaceOptions { IsUpsert = true });
                            // Only an acknowledged replace that changed an existing document is
                            // counted. A document created by the upsert, or a replace with
                            // identical content, leaves the count unchanged.
                            if(u.IsAcknowledged && u.IsModifiedCountAvailable && u.ModifiedCount>0){
                                ret++;
                            }
                        }
                    });
                }
            }
            return ret;
        }

        /// <summary>
        /// Follows the same rules and counts as Insert, but each call is awaited one after another
        /// in list order.
        /// </summary>
        public async Task<int> InsertAsync<T>(string collection, List<NoSqlData<T>> data, bool keepLatestOnly){
            var ret=0;
            if(this._State==ConnectionState.Open && data!=null && data.Any() && cliType==DatabaseTyppe.MongoDB){
                var _collection=cliMongo.GetDatabase(_Database).GetCollection<T>(collection);
                if(!keepLatestOnly){
                    await _collection.InsertManyAsync(data.Select(i=>i.item));
                    ret+=data.Count;
                }else{
                    foreach(var i in data){
                        if(i.filter==null){
                            await _collection.InsertOneAsync(i.item);
                            ret++;
                        }else{
                            var u=await _collection.ReplaceOneAsync(Builders<T>.Filter.Where(i.filter),i.item, new ReplaceOptions { IsUpsert = true });
                            if(u.IsAcknowledged && u.IsModifiedCountAvailable && u.ModifiedCount>0){
                                ret++;
                            }
                        }
                    }
                }
            }
            return ret;
        }
    }
}
