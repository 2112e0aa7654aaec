/*
 * Wraps a SQL Server connection string and builds, runs and detaches SqlCommand objects against
 * it. Each public execute or load call opens its own SqlConnection through CreateSqlConnection,
 * attaches it to the command, runs the command, then in a finally clears the command's connection
 * and transaction and closes the connection. The internal overloads that take a SqlDatabaseScope
 * instead borrow that scope's connection and transaction and leave both open for the scope to
 * manage. Stored procedure commands get their parameters either from the shared static Cache or
 * from DeriveParameters, and values are assigned by position, skipping the first parameter. The
 * server version is probed on first use and then kept in _ver.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;

using MELDADEX.APP.Common;
using MELDADEX.APP.Core;

namespace MELDADEX.APP.DB
{
    /// <summary>
    /// SqlDatabase
    /// </summary>
    /// 
    public class SqlDatabase
    {
        /// <summary>
        /// Prefix that BuildParamName puts in front of any parameter name that does not already
        /// start with it.
        /// </summary>
        public const char ParameterToken = '@';
        public const char SearchWildCard = '%';

        /// <summary>
        /// Name used when a constructor is given none; IsDefault compares the current name against
        /// it.
        /// </summary>
        public const string DefaultName = "DATABASE";

        private string _db;
        private string _name;
        private string _feat;

        /// <summary>
        /// Scope created once per instance and bound to this database; DefaultScope falls back to
        /// it when no other scope is registered.
        /// </summary>
        private SqlDatabaseScope _scope;

        /// <summary>
        /// Stays null until SQL2005 is first read, then holds the parsed server version for later
        /// reads.
        /// </summary>
        private Version _ver;

        #region Constructors & Destructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connectionString">Connection string</param>
        /// 
        public SqlDatabase(string connectionString)
            : this(connectionString, DefaultName, null) { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connectionString">Connection string</param>
        /// <param name="features">Features</param>
        /// 
        public SqlDatabase(string connectionString, string features)
            : this(connectionString, DefaultName, features) { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connectionString">Connection string</param>
        /// <param name="name">Database name</param>
        /// <param name="features">Features</param>
        /// 
        public SqlDatabase(string connectionString, string name, string features)
        {
            // An empty string is rejected just like null, and both cases throw
            // ArgumentNullException.
            if (string.IsNullOrEmpty(connectionString))
                throw new ArgumentNullException("connectionString");
            if (string.IsNullOrEmpty(name))
                throw new ArgumentNullException("name");

            _db   = connectionString;
            _name = name;
            _feat = features;

            // Built after the fields are set, because the scope is handed this instance while the
            // constructor is still running.
            _scope = new SqlDatabaseScope(this);

            _ver = null;
        }
        #endregion

        /// <summary>
        /// Connection string
        /// </summary>
        /// 
        public string ConnectionString
        {
            get { return _db; }
        }

        /// <summary>
        /// Database name
        /// </summary>
        /// 
        public string Name
        {
            get { return _name; }
        }

        /// <summary>
        /// Features
        /// </summary>
        /// 
        public string Features
        {
            get { return _feat; }
        }

        /// <summary>
        /// IsDefault
        /// </summary>
        /// 
        public bool IsDefault
        {
            // Plain string equality, so it is case-sensitive: a name of "database" does not count
            // as the default.
            get { return _name == DefaultName; }
        }

        /// <summary>
        /// SQL2005
        /// </summary>
        /// 
        public bool SQL2005
        {
            get
            {
                // Only the first read contacts the server; Helper.TestConnection returns a version
                // string that is parsed by Version, and the result is reused on every later read.
                if (_ver == null)
                    _ver = new Version(Helper.TestConnection(_db));

                // Compares only the major part of the version, so "9.0" gives true and "8.0" gives
                // false.
                return _ver.Major > 8;
            }
        }

        /// <summary>
        /// Default database scope
        /// </summary>
        /// 
        public SqlDatabaseScope DefaultScope
        {
            get
            {
                // A scope registered for this database through SqlDatabaseScope takes precedence
                // over the instance's own fallback scope.
                SqlDatabaseScope scope = SqlDatabaseScope.GetConnectionKeyRef(this);

                return scope != null ? scope : _scope;
            }
        }

        #region Connection & transaction methods

        /// <summary>
        /// CreateConnection
        /// </summary>
        /// 
        public SqlDatabaseConnection CreateConnection()
        {
            return SqlDatabaseScope.OpenConnection(this);
        }

        /// <summary>
        /// CreateScope
        /// </summary>
        /// <param name="shared">Shared transaction</param>
        /// 
        public SqlDatabaseScope CreateScope(bool shared)
        {
            // Transactions started here always use SqlDatabaseTranManager.Default; shared is
            // passed through to SqlDatabaseScope unchanged.
            return SqlDatabaseScope.CreateTransaction(this, shared, SqlDatabaseTranManager.Default);
        }

        /// <summary>
        /// Release scope
        /// </summary>
        /// 
        public void ReleaseScope()
        {
            // Commits whatever scope SqlDatabaseScope holds for this database, so it is meant to
            // follow a matching CreateScope call.
            SqlDatabaseScope.Commit(this);
        }

        /// <summary>
        /// Create Sql connection
        /// </summary>
        /// 
        internal SqlConnection CreateSqlConnection()
        {
            // The returned connection is already open and belongs to the caller, who must close
            // it; if Open throws, the half-made connection is closed here and the exception is
            // rethrown.
            SqlConnection c = null;

            try
            {
                // create connection
                c = new SqlConnection(ConnectionString);

                // open connection
                c.Open();
            }
            catch
            {
                // sql exception
                if (c != null)
                    c.Close();
                // throw
                throw;
            }

            return c;
        }

        /// <summary>
        /// Create Sql transaction
        /// </summary>
        /// <param name="level">Isolation level</param>
        /// 
        internal SqlTransaction CreateSqlTransaction(IsolationLevel level)
        {
            // The caller receives only the transaction and must reach its connection through
            // Connection to close it later; on failure, the transaction, if it was begun, is
            // disposed and the connection is closed before the exception is rethrown.
            SqlConnection c = null;
            SqlTransaction t = null;

            try
            {
                // create connection
                c = new SqlConnection(ConnectionString);

                // open connection
                c.Open();

                // start transaction
                t = c.BeginTransaction(level);
            }
            catch
            {
                // rollback
                if (t != null)
                    t.Dispose();

                // close connection
                if (c != null)
                    c.Close();

                // throw
                throw;
            }

            return t;
        }
        #endregion

        #region Data access methods and overloaded members
        ////////////////////////////////////////////////////////////////////////
        //
        // Data access methods and overloaded members
        //
        ////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Create sql data adapter
        /// </summary>
        /// 
        internal SqlDataAdapter CreateSqlDataAdapter()
        {
            // A new adapter on each call; UpdateDataSet disposes it with a using block.
            return new SqlDataAdapter();
        }

        #region Section: CreateCommand methods and overloaded members

        /// <summary>
        /// Gets a SqlCommand object
        /// </summary>
        /// 
        public SqlCommand GetStoredProcCommand(string storedProcedureName)
        {
            // verify the arguement
            if (String.IsNullOrEmpty(storedProcedureName))
                throw new ArgumentException(ResSysText.ExceptionNullOrEmptyString, "storedProcedureName");

            return GetSqlCommand(CommandType.StoredProcedure, storedProcedureName);
        }

        /// <summary>
        /// Gets a SqlCommand isn initialized to execute a stored procedure
        /// </summary>
        /// 
        public SqlCommand GetStoredProcCommand(string storedProcedureName, params object[] parameterValues)
        {
            // Unlike the single-argument overload, this one also discovers parameters and fills
            // them with the given values.
            if (String.IsNullOrEmpty(storedProcedureName))
                throw new ArgumentException(ResSysText.ExceptionNullOrEmptyString, "storedProcedureName");

            SqlCommand command = GetSqlCommand(CommandType.StoredProcedure, storedProcedureName);

            // Discover the parameeters set the values for each parameter 
            Cache.InitParameterCache(command, this);

            // The value count must equal the parameter count minus the index shift; for example,
            // four discovered parameters need exactly three values.
            if (!ParameterMatchSPParameters(command, parameterValues))
                throw new InvalidOperationException(ResSysText.ExceptionMessageParameterMatchFailure);

            // Values are assigned by position, so their order must match the procedure's parameter
            // order after the first parameter.
            SetParameters(command, parameterValues);

            return command;
        }

        /// <summary>
        /// Gets a SqlCommand 
        /// </summary>
        /// 
        public SqlCommand GetStoredProcCommandWithSourceColumns(string storedProcedureName, params string[] sourceColumns)
        {
            if (String.IsNullOrEmpty(storedProcedureName))
                throw new ArgumentException(ResSysText.ExceptionNullOrEmptyString, "storedProcedureName");
            // The name check happens before this one, so an empty name is reported first even when
            // sourceColumns is also null.
            if (sourceColumns == null)
                throw new ArgumentNullException("sourceColumns");

            // Get the actual command.
            SqlCommand command = GetStoredProcCommand(storedProcedureName);

            // Discover parameters.
            DiscoverParameters(command);

            // Counts only Input and InputOutput parameters, so Output and ReturnValue parameters
            // use no entry of sourceColumns; fewer entries than input parameters throws
            // IndexOutOfRangeException.
            int j = 0;

            foreach (SqlParameter parameter in command.Parameters)
            {
                if ((parameter.Direction == ParameterDirection.Input) ||
                    (parameter.Direction == ParameterDirection.InputOutput))
                {
                    // SourceColumn maps the parameter to a DataTable column, for example when the
                    // command is used by a data adapter.
                    parameter.SourceColumn = sourceColumns[j];

                    j++;
                }
            }

            return command;
        }

        /// <summary>
        /// Return a Sqlcommand set up for a query type SQL command
        /// </summary>
        /// 
        public SqlCommand GetSqlStringCommand(string query)
        {
            if (String.IsNullOrEmpty(query))
                throw new ArgumentException(ResSysText.ExceptionNullOrEmptyString, "query");

            return GetSqlCommand(CommandType.Text, query);
        }

        /// <summary>
        /// Return a Sqlcommand set up for a query type SQL command
        /// </summary>
        /// 
        public SqlCommand GetSqlStringCommand()
        {
            // CommandText is left null, so the caller must set it before the command is executed.
            return GetSqlCommand(CommandType.Text, null);
        }

        /// <summary>
        /// Returns an intialized SqlCommand
        /// </summary>
        /// 
        private SqlCommand GetSqlCommand(CommandType commandType, string commandText)
        {
            // The command has no connection yet; the execute methods attach one and detach it
            // again afterwards.
            SqlCommand command = new SqlCommand();
            command.CommandType = commandType;
            command.CommandText = commandText;

            return command;
        }
        #endregion

        #region Section: LoadDataSet methods & DataAdapter initializer overloads

        ////////////////////////////////////////////////////////////////////////////////////
        //
        // LoadDataSet methods & DataAdapter initializer overloads
        //
        ////////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Select records specified by a SqlCommand into a DataSet.
        /// </summary>
        /// 
        public void LoadDataSet(SqlCommand command, DataSet dataSet, string tableName)
        {
            // Wraps the single table name in a one-element array so every overload ends up in
            // UpdateDataSet.
            LoadDataSet(command, dataSet, new string[] { tableName });
        }

        /// <summary>
        /// Select records specified by a SqlCommand into a DataSet.
        /// </summary>
        /// 
        internal void LoadDataSet(SqlCommand command, DataSet dataSet, string tableName, SqlDatabaseScope scope)
        {
            LoadDataSet(command, dataSet, new String[] { tableName }, scope);
        }

        /// <summary>
        /// Select records specified by a SqlCommand into a DataSet.
        /// </summary>
        /// 
        public void LoadDataSet(SqlCommand command, DataSet dataSet, string[] tableNames)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            // Opened before the try block; from here on, the finally block makes sure the
            // connection is closed even when the fill fails.
            SqlConnection c = CreateSqlConnection();

            AssignConnection(command, c);

            try
            {
                UpdateDataSet(command, dataSet, tableNames);
            }
            finally
            {
                // The command is detached before the connection closes, so the same command object
                // can later be run on another connection or scope.
                DetachCommand(command);

                c.Close();
            }
        }

        /// <summary>
        /// LoadDataSet
        /// </summary>
        /// 
        internal void LoadDataSet(SqlCommand command, DataSet dataSet, string[] tableNames, SqlDatabaseScope scope)
        {
            // Scope path: the command uses the scope's connection and transaction, which are not
            // closed here.
            AssignScope(command, scope);

            try
            {
                // The table name checks run inside the try, so a bad name still detaches the
                // command before the exception leaves this method.
                UpdateDataSet(command, dataSet, tableNames);
            }
            finally
            {
                DetachCommand(command);
            }
        }

        /// <summary>
        /// UpdateDataSet
        /// </summary>
        /// 
        private void UpdateDataSet(SqlCommand command, DataSet dataSet, string[] tableNames)
        {
            if (tableNames == null)
                throw new ArgumentNullException("tableNames");
            // An empty array is rejected because the adapter would have no table mapping to apply.
            if (tableNames.Length == 0)
                throw new ArgumentException(ResSysText.ExceptionTableNameArrayEmpty, "tableNames");
            for (int i = 0; i < tableNames.Length; i++)
            {
                // Every entry is checked before the adapter is created, so a bad name anywhere in
                // the array stops the load before the query runs.
                if (string.IsNullOrEmpty(tableNames[i]))
                    throw new ArgumentException(ResSysText.ExceptionNullOrEmptyString, "tableNames[" + i + "]");
            }

            using (SqlDataAdapter da = CreateSqlDataAdapter())
            {
                // Only SelectCommand is set, so the adapter is used for reading and not for
                // writing changes back.
                da.SelectCommand = command;

                // Add table mappings
                string tableBaseName = "Table";
                for (int i = 0; i < tableNames.Length; i++)
                {
                    // The adapter names result sets "Table", "Table1", "Table2" and so on; for
                    // names {"Orders","Lines"}, "Table" maps to Orders and "Table1" maps to Lines.
                    string tableName= (i==0) ? tableBaseName : tableBaseName + i;
                    da.TableMappings.Add(tableName, tableNames[i]);
                }

                // Execute command
                da.Fill(dataSet);
            }
        }
        #endregion

        #region Section: ExecuteDataSet

        ////////////////////////////////////////////////////////////////////////////////////
        //
        // ExecuteDataSet
        //
        ////////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// ExecuteDataSet
        /// </summary>
        /// 
        public DataSet ExecuteDataSet(SqlCommand command)
        {
            DataSet dataSet = new DataSet();

            // Invariant culture keeps the DataSet's culture-dependent behaviour, such as string
            // comparison and sorting, the same whatever the thread culture is.
            dataSet.Locale = CultureInfo.InvariantCulture;

            // The first result set is mapped to "Table", which is also the adapter's default name,
            // so the returned table is called "Table".
            LoadDataSet(command, dataSet, "Table");

            return dataSet;
        }

        /// <summary>
        /// ExecuteDataSet
        /// </summary>
        /// 
        internal DataSet ExecuteDataSet(SqlCommand command, SqlDatabaseScope scope)
        {
            DataSet dataSet = new DataSet();

            dataSet.Locale = CultureInfo.InvariantCulture;

            // Same as the public overload, except that it runs on the scope's connection and
            // transaction instead of opening a new connection.
            LoadDataSet(command, dataSet, "Table", scope);

            return dataSet;
        }

        #endregion

        #region Section: ExecuteScalar

        ////////////////////////////////////////////////////////////////////////////////////
        //
        // ExecuteScalar
        //
        ////////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// ExecuteScalar
        /// </summary>
        /// <param name="command">Command</param>
        /// 
        public object ExecuteScalar(SqlCommand command)
        {
            // Checked before a connection is opened, so a null command never creates a connection.
            if (command == null)
                throw new ArgumentNullException("command");

            SqlConnection c = CreateSqlConnection();

            AssignConnection(command, c);

            try
            {
                // The value is returned from inside try, and the finally block still detaches the
                // command and closes the connection before the caller gets it.
                return DoExecuteScalar(command);
            }
            finally
            {
                DetachCommand(command);

                c.Close();
            }
        }

        /// <summary>
        /// ExecuteScalar
        /// </summary>
        /// 
        internal object ExecuteScalar(SqlDatabaseScope scope, SqlCommand command)
        {
            AssignScope(command, scope);

            try
            {
                // The scope's connection stays open after this call; only the command's connection
                // and transaction references are cleared.
                return DoExecuteScalar(command);
            }
            finally
            {
                DetachCommand(command);
            }
        }

        /// <summary>
        /// ExecuteScalar
        /// </summary>
        /// 
        private object DoExecuteScalar(SqlCommand command)
        {
            return command.ExecuteScalar();
        }

        /// <summary>
        /// ExecuteScalar
        /// </summary>
        /// 
        public object ExecuteScalar(CommandType commandType, string commandText)
        {
            // A new command with no parameters is created, so this overload suits text or
            // procedure calls that take no arguments.
            return ExecuteScalar(GetSqlCommand(commandType, commandText));
        }

        /// <summary>
        /// ExecuteScalar
        /// </summary>
        /// 
        internal object ExecuteScalar(SqlDatabaseScope scope, CommandType commandType, string commandText)
        {
            return ExecuteScalar(scope, GetSqlCommand(commandType, commandText));
        }

        #endregion

        #region Section: ExecuteNonQuery

        /// <summary>
        /// Executes the non query.
        /// </summary>
        /// 
        public int ExecuteNonQuery(SqlCommand command)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            SqlConnection c = CreateSqlConnection();

            AssignConnection(command, c);

            try
            {
                // Returns the affected-row count that SqlCommand.ExecuteNonQuery reports once the
                // finally block has run.
                return DoExecuteNonQuery(command);
            }
            finally
            {
                DetachCommand(command);

                c.Close();
            }
        }

        /// <summary>
        /// ExecuteNonQuery
        /// </summary>
        /// 
        internal int ExecuteNonQuery(SqlDatabaseScope scope, SqlCommand command)
        {
            // Runs inside the scope's transaction, so any changes are committed or rolled back by
            // the scope and not here.
            AssignScope(command, scope);

            try
            {
                return DoExecuteNonQuery(command);
            }
            finally
            {
                DetachCommand(command);
            }
        }

        /// <summary>
        /// DoExecuteNonQuery
        /// </summary>
        /// 
        private int DoExecuteNonQuery(SqlCommand command)
        {
            return command.ExecuteNonQuery();
        }

        /// <summary>
        /// ExecuteNonQuery
        /// </summary>
        /// 
        public int ExecuteNonQuery(CommandType commandType, string commandText)
        {
            // The command built here has no parameters and is not kept after the call.
            return ExecuteNonQuery(GetSqlCommand(commandType, commandText));
        }

        /// <summary>
        /// ExecuteNonQuery
        /// </summary>
        /// 
        internal int ExecuteNonQuery(SqlDatabaseScope scope, CommandType commandType, string commandText)
        {
            return ExecuteNonQuery(scope, GetSqlCommand(commandType, commandText));
        }

        #endregion

        #region Section: ExecuteReader

        /// <summary>
        /// Executes the reader.
        /// </summary>
        /// 
        public SqlDataReader ExecuteReader(SqlCommand command)
        {
            // The connection is not closed on success, because the returned reader needs it to
            // stay open.
            SqlConnection c = CreateSqlConnection();

            AssignConnection(command, c);

            try
            {
                // CloseConnection makes closing the returned reader also close this connection, so
                // the caller must close or dispose the reader.
                return DoExecuteReader(command, CommandBehavior.CloseConnection);
            }
            catch
            {
                // If executing fails, no reader exists to close the connection, so it is closed
                // here before the exception is rethrown.
                c.Close();
                throw;
            }
            finally
            {
                DetachCommand(command);
            }
        }

        /// <summary>
        /// Executes the reader.
        /// </summary>
        /// 
        internal SqlDataReader ExecuteReader(SqlDatabaseScope scope, SqlCommand command)
        {
            AssignScope(command, scope);

            try
            {
                // Default behaviour, so closing the reader leaves the scope's connection open for
                // later commands in the same scope.
                return DoExecuteReader(command, CommandBehavior.Default);
            }
            finally
            {
                DetachCommand(command);
            }
        }

        /// <summary>
        /// Does the execute reader.
        /// </summary>
        /// 
        private SqlDataReader DoExecuteReader(SqlCommand command, CommandBehavior behavior)
        {
            return command.ExecuteReader(behavior);
        }

        /// <summary>
        /// Executes the reader.
        /// </summary>
        /// 
        public SqlDataReader ExecuteReader(CommandType commandType, string commandText)
        {
            return ExecuteReader(GetSqlCommand(commandType, commandText));
        }

        /// <summary>
        /// Executes the reader.
        /// </summary>
        /// 
        internal SqlDataReader ExecuteReader(SqlDatabaseScope scope, CommandType commandType, string commandText)
        {
            return ExecuteReader(scope, GetSqlCommand(commandType, commandText));
        }
        #endregion

        #region Section: Parameter methods

        /// <summary>
        /// Build parameter name
        /// </summary>
        /// 
        public static string BuildParamName(string name)
        {
            // A name without the token gets it in front: "Id" becomes "@Id", while "@Id" stays
            // unchanged; an empty name throws because name[0] does not exist.
            return (name[0] == ParameterToken) ? name : name.Insert(0, new String(ParameterToken, 1));
        }

        /// <summary>
        /// Sets the paramater value of a SqlParameter object.
        /// </summary>
        /// 
        public void SetParamValue(SqlCommand command, string parameterName, object value)
        {
            // The name is normalised first, so "Id" and "@Id" find the same parameter; the
            // collection's indexer throws if no parameter has that name.
            SqlParameter p = command.Parameters[BuildParamName(parameterName)];

            // A null value is stored as DBNull.Value so the parameter is sent as SQL NULL.
            p.Value = (value != null) ? value : DBNull.Value;
        }

        /// <summary>
        /// Gets the value of a specified SqlParameter.
        /// </summary>
        /// 
        public object GetParamValue(SqlCommand command, string name)
        {
            // Returns the Value as stored, which is DBNull.Value and not null when SetParamValue
            // was given null.
            return command.Parameters[BuildParamName(name)].Value;
        }

        /// <summary>
        /// Discover and append command parameters
        /// </summary>
        /// 
        public void DiscoverParameters(SqlCommand command)
        {
            // Discovery runs on a separate clone with its own short-lived connection, so the
            // caller's command keeps its own connection state; both are disposed when the block
            // ends.
            using (SqlConnection c = CreateSqlConnection())
            using (SqlCommand clone = GetSqlCommand(command.CommandType, command.CommandText))
            {
                // DeriveParameters needs an open connection on the command it inspects.
                clone.Connection = c;

                // Derives parameter information from a stored procedure at run time and then populates the Parameters collection of the specified SqlCommand object.
                SqlCommandBuilder.DeriveParameters(clone);

                // Clones command parameters and add in main command collection
                foreach (IDataParameter p in clone.Parameters)
                    command.Parameters.Add((IDataParameter)((ICloneable)p).Clone());
            }
        }

        /// <summary>
        /// AssignConnection
        /// </summary>
        /// <param name="command">Command</param>
        /// <param name="connection">Sql connection</param>
        /// 
        private static void AssignConnection(SqlCommand command, SqlConnection connection)
        {
            if (command == null)
                throw new ArgumentNullException("command");
            if (connection == null)
                throw new ArgumentNullException("connection");

            // Only the connection is set; the transaction, if any, is set by AssignScope.
            command.Connection = connection;
        }

        /// <summary>
        /// AssignScope
        /// </summary>
        /// <param name="command">Command</param>
        /// <param name="scope">Database scope</param>
        /// 
        private static void AssignScope(SqlCommand command, SqlDatabaseScope scope)
        {
            if (command == null)
                throw new ArgumentNullException("command");
            if (scope == null)
                throw new ArgumentNullException("context");

            // connection
            AssignConnection(command, scope.Connection);

            // transaction 
            command.Transaction = scope.Transaction;
        }

        /// <summary>
        /// DetachCommand
        /// </summary>
        /// 
        private static void DetachCommand(SqlCommand command)
        {
            if (command == null)
                throw new ArgumentNullException("command");

            // Both references are cleared so the command no longer points at a connection that may
            // be closed next, and can be run again elsewhere.
            command.Connection = null;
            command.Transaction = null;
        }

        /// <summary>
        /// Assigns to command parameters the values provided from an array of values.
        /// </summary>
        /// 
        private void SetParameters(SqlCommand command, object[] parameterValues)
        {
            SqlParameter parameter;

            // Values are shifted by one position: values[0] goes to Parameters[1], values[1] to
            // Parameters[2], and Parameters[0] is never set here.
            int shift = GetParameterIndexShift();
            for (int index = 0; index < parameterValues.Length; index++)
            {
                parameter = command.Parameters[index + shift];
                // Assigns by the parameter's own name through SetParamValue, so null values become
                // DBNull.Value here too.
                SetParamValue(command, parameter.ParameterName, parameterValues[index]);
            }
        }

        /// <summary>
        /// Determines whether the parameter array match the stored procedure parameter array.
        /// </summary>
        /// 
        private bool ParameterMatchSPParameters(SqlCommand command, object[] values)
        {
            int shift = GetParameterIndexShift();
            // With five parameters and a shift of 1, exactly four values are accepted; any other
            // count fails the match.
            int numberOfParameterToChek = command.Parameters.Count - shift;

            return numberOfParameterToChek == values.Length;
        }

        /// <summary>
        /// Gets the parameter index shift.
        /// </summary>
        /// 
        private int GetParameterIndexShift()
        {
            // A fixed shift of 1, used by both the count check and the value assignment so the two
            // always agree.
            return 1;
        }

        /// <summary>
        /// AddParameter
        /// </summary>
        /// 
        public void AddParameter(SqlCommand command, SqlParamValue param)
        {
            AddParameter(command, param.Name, param.Value);
        }

        /// <summary>
        /// AddParameter
        /// </summary>
        /// 
        public void AddParameter(SqlCommand command, string name, object value)
        {
            SqlParameter p = CreateSqlParameter(name);

            // Null becomes DBNull.Value so the parameter is sent as SQL NULL rather than left
            // without a value.
            p.Value = (value != null) ? value : DBNull.Value;

            // Appended to the end of the collection; nothing here checks whether a parameter with
            // the same name is already present.
            command.Parameters.Add(p);
        }

        /// <summary>
        /// CreateParameter
        /// </summary>
        /// 
        public SqlParameter CreateParameter(SqlParamValue param)
        {
            return CreateParameter(param.Name, param.Value);
        }

        /// <summary>
        /// CreateParameter
        /// </summary>
        /// 
        public SqlParameter CreateParameter(string name, object value)
        {
            SqlParameter p = CreateSqlParameter(name);

            // Same null handling as AddParameter, but the parameter is returned to the caller
            // instead of being added to a command.
            p.Value = (value != null) ? value : DBNull.Value;

            return p;
        }

        /// <summary>
        /// Create sql parameter
        /// </summary>
        /// <param name="name">Parameter name</param>
        /// 
        private SqlParameter CreateSqlParameter(string name)
        {
            // Only the name is set; the SQL type is left for SqlClient to infer from the value
            // assigned afterwards.
            return new SqlParameter
            {
                ParameterName = BuildParamName(name)
            };
        }

        #endregion

        #region Section: Cache

        /// <summary>
        /// Clear param cache
        /// </summary>
        /// 
        public void ClearParameterCache()
        {
            // Cache is static, so clearing it here clears the parameter cache for every
            // SqlDatabase instance in the process.
            Cache.Close();
        }

        /// <summary>
        /// Cache
        /// </summary>
        /// 
        private static SqlStringCommandHelper Cache = new SqlStringCommandHelper();

        #endregion

        #endregion
    }
}
