/*
 * Manages one SQL Server connection and transaction per thread and per database, so nested callers
 * can join a single transaction instead of opening their own. CreateTransaction looks up a shared
 * scope kept in thread-local state. It either raises that scope's counters or builds a new scope
 * that opens a ReadCommitted transaction. OpenConnection does the same lookup but falls back to a
 * plain connection wrapped in SqlDatabaseConnection. Commit and Dispose on a scope work as a pair
 * through two counters, so only the outermost Commit reaches the server and the last Dispose rolls
 * back whatever is still open.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading;
using MELDADEX.APP.DB;
using MELDADEX.APP.Common;

namespace MELDADEX.APP.DB
{
    public class SqlDatabaseScope : ISqlDatabaseScope, IDisposable
    {
        #region Data

        /// <summary>
        /// Prefix of the named thread data slot used for databases that are not the default; the
        /// slot name is this prefix plus the database Name, so each named database gets its own
        /// slot on each thread.
        /// </summary>
        private const string conKeyName = "TRAN_";
        /// <summary>
        /// Shared scope of the default database for the current thread; ThreadStatic gives every
        /// thread its own value, so one thread never finds another thread's transaction here.
        /// </summary>
        [ThreadStatic()]
        private static SqlDatabaseScope defTran;

        private SqlDatabaseScopeType dbScopeType;
        private SqlDatabase database;

        private SqlConnection dbconn;
        private SqlTransaction dbtran;
        /// <summary>
        /// dbtranReuse counts joins still waiting for Dispose and dbtranUse counts joins still
        /// waiting for Commit; IncreaseUse raises both together.
        /// </summary>
        private int dbtranReuse = 0;
        private int dbtranUse = 0;


        #endregion

        #region Public Properties        
        public SqlDatabase Database
        {
            get { return this.database; }
        }

        public SqlDatabaseScopeType Type
        {
            get { return this.dbScopeType; }
        }

        /// <summary>
        /// Number of joined callers that have not yet committed; it reaches 0 once the outermost
        /// Commit has sent the transaction to the server.
        /// </summary>
        public int TransactionLevel
        {
            get { return this.dbtranUse; }
        }
        #endregion

        #region Internal Properties
        /// <summary>
        /// True when no connection is held, either because none was opened or because the final
        /// Commit or a release closed it; the Execute helpers then fall back to the database's own
        /// calls.
        /// </summary>
        internal Boolean IsClosedConnection
        {
            get { return this.dbconn == null; }
        }

        internal SqlConnection Connection
        {
            get { return this.dbconn; }
        }

        internal SqlTransaction Transaction
        {
            get { return this.dbtran; }
        }

        #endregion

        #region Constructor
        /// <summary>
        /// Builds a Default-type scope with no connection and no transaction; OpenConnection must
        /// be called before it holds a connection.
        /// </summary>
        internal SqlDatabaseScope(SqlDatabase db)
        {
            if (db == null) throw new ArgumentNullException("database");

            this.database = db;
            this.dbtranReuse = 0;
            this.dbtranUse = 0;
            this.dbScopeType = SqlDatabaseScopeType.Default;
        }

        /// <summary>
        /// Opens the ReadCommitted transaction at once and takes its connection. It registers the
        /// scope in thread storage only when shared, and counts the creator as the first join, so
        /// both counters start at 1.
        /// </summary>
        internal SqlDatabaseScope(SqlDatabase db, Boolean shared, SqlDatabaseTranManager manager) : this(db)
        {
            this.dbtran = database.CreateSqlTransaction(IsolationLevel.ReadCommitted);
            this.dbconn = this.dbtran.Connection;
            dbScopeType = shared ? SqlDatabaseScopeType.Shared : SqlDatabaseScopeType.Private;
            this.CreateConnectionKey();
            this.IncreaseUse();
        }

        #endregion

        #region Commit

        internal void IncreaseUse()
        {
            dbtranReuse++;
            dbtranUse++;
        }
        /// <summary>
        /// Example: the outer scope is created (reuse 1, use 1), an inner caller joins (2, 2),
        /// commits (2, 1) and disposes (1, 1). The outer Commit then gives (1, 0), and the
        /// transaction is committed and the connection closed. If the inner caller disposes without
        /// committing, the counters become (1, 2). The outer Commit only lowers use to 1, so
        /// nothing reaches the server and the outer Dispose rolls back. A second Commit by one
        /// caller finds use below reuse and does nothing.
        /// </summary>
        public void Commit()
        {
            //仅当dbtranReuse<=dbtranUse的情况下，才进行提交或者join的工作。这样可以确保正确的Join和提交
            if (this.dbtranUse >= this.dbtranReuse)
            {
                this.dbtranUse--;
                if (dbtranUse == 0)
                {
                    this.dbtran.Commit();
                    this.dbtran.Dispose();
                    this.dbtran = null;
                    this.dbconn.Close();
                    this.dbconn = null;
                }
            }
        }
        #endregion Commit

        #region IDisposable Members


        /// <summary>
        /// Only the last outstanding Dispose, at reuse 1, releases the scope; earlier calls just
        /// lower the count, and a Dispose at 0 does nothing.
        /// </summary>
        public void Dispose()
        {
            //最后一次调用时，进行Connection的释放工作
            if (this.dbtranReuse == 1)
            {
                this.ReleaseScope();
            }
            else
            {
                if (this.dbtranReuse > 0)
                {
                    this.dbtranReuse--;
                }
            }
        }


        #endregion

        /// <summary>
        /// Unregisters the scope from thread storage first, so later lookups on this thread start a
        /// new scope. It then rolls back any transaction the outermost Commit did not finish,
        /// closes the connection and resets both counters to 0. SuppressFinalize stops the
        /// finalizer from clearing the thread slot again after this.
        /// </summary>
        private void ReleaseScope()
        {
            this.RemoveConnectionKey();
            if (this.dbtran != null)
            {
                this.dbtran.Rollback(); //因为是“起始”整个JoinTransaction，所以如果没有提交，就只能回滚
                this.dbtran.Dispose();
                this.dbtran = null;
            }
            if (this.dbconn != null)
            {
                this.dbconn.Close();
            }
            this.dbconn = null;
            this.dbtranReuse = 0;
            this.dbtranUse = 0;
            GC.SuppressFinalize(this);
        }

        #region Destruct

        ~SqlDatabaseScope()
        {
            this.RemoveConnectionKey();
        }


        #endregion Destruct
        #region Connection Key Thread/Static
        /// <summary>
        /// Private scopes are never stored, so GetConnectionKeyRef cannot find them and no later
        /// caller can join them.
        /// </summary>
        private void CreateConnectionKey()
        {
            //如果是共享线程，则直接保存到"线程静态区"
            if (dbScopeType == SqlDatabaseScopeType.Shared)
            {
                if (database.IsDefault)
                {
                    //如果是默认的数据库，使用Thread.Static存储
                    defTran = this;
                }
                else
                {
                    string key = conKeyName + database.Name;
                    //创建一个特定于线程的命名数据槽
                    Thread.SetData(Thread.GetNamedDataSlot(key), this);
                }
            }
        }

        private void RemoveConnectionKey()
        {
            if (dbScopeType == SqlDatabaseScopeType.Shared)
            {
                if (database.IsDefault)
                {
                    defTran = null;
                }
                else
                {
                    string key = conKeyName + database.Name;
                    Thread.SetData(Thread.GetNamedDataSlot(key), null);
                }
            }
        }

        /// <summary>
        /// Returns the current thread's shared scope for db, or null when none is registered; the
        /// default database is read from the ThreadStatic field and any other database from its
        /// named slot.
        /// </summary>
        internal static SqlDatabaseScope GetConnectionKeyRef(SqlDatabase db)
        {
            if (db == null) throw new ArgumentNullException("database");

            if (db.IsDefault)
            {
                return defTran;
            }
            else
            {
                string key = conKeyName + db.Name;
                LocalDataStoreSlot slot = Thread.GetNamedDataSlot(key);
                return Thread.GetData(slot) as SqlDatabaseScope;
            }
        }

        #endregion Connection Key Thread/Static
        #region Static
        /// <summary>
        /// Joins a shared scope already registered on this thread whatever the shared flag asks
        /// for; each join must be matched by one Commit and one Dispose.
        /// </summary>
        internal static SqlDatabaseScope CreateTransaction(SqlDatabase db, Boolean shared, SqlDatabaseTranManager manager)
        {
            SqlDatabaseScope tran = GetConnectionKeyRef(db);
            //如果已经有存在的，则直接返回
            if (tran != null)
            {
                tran.IncreaseUse(); //+锁定的Connection
                return tran;
            }
            return new SqlDatabaseScope(db, shared, manager);
        }



        internal static void Commit(SqlDatabase db)
        {
            SqlDatabaseScope tran = GetConnectionKeyRef(db);
            if (tran != null)
            {
                tran.ReleaseScope();
            }
        }

        /// <summary>
        /// Reuses the thread's shared scope, so commands run on that transaction's connection;
        /// otherwise it opens a standalone Default scope whose connection the returned wrapper
        /// closes on Dispose.
        /// </summary>
        internal static SqlDatabaseConnection OpenConnection(SqlDatabase db)
        {
            SqlDatabaseScope tran = GetConnectionKeyRef(db);
            if (tran != null)
            {
                return new SqlDatabaseConnection(tran);
            }
            tran = new SqlDatabaseScope(db);
            tran.OpenConnection();
            return new SqlDatabaseConnection(tran);
        }

        internal void OpenConnection()
        {
            dbconn = database.CreateSqlConnection();
        }

        #endregion Static

        /// <summary>
        /// Does nothing when no connection is held, so a second call has no effect.
        /// </summary>
        internal void CloseConnection()
        {
            if (dbconn != null)
            {
                dbconn.Close();
                dbconn = null;
            }
        }


        #region HelperDatabase
        /// <summary>
        /// Each helper pair uses the database's scope-less overload while no connection is held,
        /// for example after the final Commit, and otherwise the overload that takes this scope.
        /// </summary>
        public SqlDataReader ExecuteReader(SqlCommand command)
        {
            if (IsClosedConnection)
            {
                return database.ExecuteReader(command);
            }

            return database.ExecuteReader(this, command);
        }

        public SqlDataReader ExecuteReader(CommandType commandType, string commandText)
        {
            if (IsClosedConnection)
            {
                return database.ExecuteReader(commandType, commandText);
            }

            return database.ExecuteReader(this, commandType, commandText);
        }

        public object ExecuteScalar(SqlCommand command)
        {
            if (IsClosedConnection)
            {
                return database.ExecuteScalar(command);
            }

            return database.ExecuteScalar(this, command);
        }

        public object ExecuteScalar(CommandType commandType, string commandText)
        {
            if (IsClosedConnection)
            {
                return database.ExecuteScalar(commandType, commandText);
            }

            return database.ExecuteScalar(this, commandType, commandText);
        }

        public int ExecuteNonQuery(SqlCommand command)
        {
            if (IsClosedConnection)
            {
                return database.ExecuteNonQuery(command);
            }

            return database.ExecuteNonQuery(this, command);
        }

        public int ExecuteNonQuery(CommandType commandType, string commandText)
        {
            if (IsClosedConnection)
            {
                return database.ExecuteNonQuery(commandType, commandText);
            }

            return database.ExecuteNonQuery(this, commandType, commandText);
        }
        #endregion
    }

    /// <summary>
    /// Wrapper handed out by OpenConnection. Closing it releases the connection only for a
    /// standalone Default scope, so disposing a wrapper around a shared transaction leaves that
    /// transaction and its connection open for its owner.
    /// </summary>
    public class SqlDatabaseConnection : ISqlDatabaseScope, IDisposable
    {
        SqlDatabaseScope tran;
        internal SqlDatabaseConnection(SqlDatabaseScope scope)
        {
            if (scope == null) throw new ArgumentNullException("scope");

            this.tran = scope;
        }

        public SqlDatabaseScope Scope
        {
            get { return this.tran; }
        }

        public SqlDatabase Database
        {
            get { return this.tran.Database; }
        }

        public SqlDatabaseScopeType Type
        {
            get { return this.tran.Type; }
        }

        #region IDisposable Members

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            if (this.tran.Type == SqlDatabaseScopeType.Default)
            {
                this.tran.CloseConnection();
            }
        }


        #endregion

        #region HelperDatabase
        /// <summary>
        /// Every command is forwarded to the wrapped scope, whose helpers choose between its
        /// connection and the database's own calls.
        /// </summary>
        public SqlDataReader ExecuteReader(SqlCommand command)
        {
            return this.tran.ExecuteReader(command);
        }

        public SqlDataReader ExecuteReader(CommandType commandType, string commandText)
        {
            return this.tran.ExecuteReader(commandType, commandText);
        }

        public object ExecuteScalar(SqlCommand command)
        {
            return this.tran.ExecuteScalar(command);
        }

        public object ExecuteScalar(CommandType commandType, string commandText)
        {
            return this.tran.ExecuteScalar(commandType, commandText);
        }

        public int ExecuteNonQuery(SqlCommand command)
        {
            return this.tran.ExecuteNonQuery(command);
        }

        public int ExecuteNonQuery(CommandType commandType, string commandText)
        {
            return this.tran.ExecuteNonQuery(commandType, commandText);
        }
        #endregion
    }
}
