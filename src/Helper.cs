namespace MELDADEX.APP.DB
{
  using MELDADEX.APP.Common;
  using MELDADEX.APP.Core;
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Data.SqlClient;
  using System.Data.Sql;
  using System.Text;

  /// <summary>
  /// Static SQL Server helpers. Table, field and filter names are pasted into the SQL text, so they
  /// must be real column names; only the compared values travel as parameters.
  /// </summary>
  public static class Helper
  {
    const string DefaultKeyName = "ID";

    /// <summary>
    /// Test database connection.
    /// </summary>
    /// <param name="connectionString">The connection string.</param>
    /// <returns>True if successful, False otherwise.</returns>
    public static bool CheckConnection(string connectionString)
    {
      return CheckConnection(connectionString, null);
    }

    /// <summary>
    /// Test database connection for given tableName.
    /// </summary>
    /// <param name="connectionString">The connection string.</param>
    /// <param name="tableName">The table.</param>
    /// <returns>True if successful, False otherwise.</returns>
    public static bool CheckConnection(string connectionString, string tableName)
    {
      bool ok = false;

      // SQL and connection-state errors reach the caller. Any other exception is swallowed and
      // yields false, so false carries no reason.
      try
      {
        if (String.IsNullOrEmpty(tableName))
          TestConnection(connectionString);        // MELDADEX Default
        else
          TestConnection(connectionString, tableName);

        ok = true;
      }
      catch (SqlException ex) { throw ex; }
      catch (InvalidOperationException ox) { throw ox; }
      catch { };

      return ok;
    }

    /// <summary>
    /// Returns true or throws and never returns false. Only a role result of 0 counts as missing
    /// db_owner rights, and the message names the current database user.
    /// </summary>
    public static bool ValidateRoleMember(string _connectionString)
    {
      Tuple<int, string> roleMemberAndCurrentUser;
      bool isOwner=false;
      using (var cn = new SqlConnection(_connectionString))
      {
        cn.Open();
        roleMemberAndCurrentUser = commandApplication.ValidateRoleMember(cn);
        if (roleMemberAndCurrentUser.Item1 == 0)
          throw new System.Exception(@"Insufficient database privileges for user '" + roleMemberAndCurrentUser.Item2 + "', ensure required privileges to user.");
        else
        {
          isOwner = true;
        
        }
      }
      return isOwner;
    }

    /// <summary>
    /// True only when Configuration, Customer and Item can be queried and none of ITEMDYNAMIC,
    /// HQRECORDDELETEDLOG or Worksheet exists. Any exception, including a missing table, gives
    /// false.
    /// </summary>
    public static bool CheckDatabase(string connectionString)
    {
      bool ok = false;

      try
      {
        using (var cn = new SqlConnection())
        {
          cn.ConnectionString = connectionString;
          cn.Open();

          using (var cmd = new SqlCommand())
          {
            cmd.Connection = cn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "SELECT * FROM Configuration;SELECT TOP 1 ID FROM Customer;SELECT TOP 1 ID FROM Item";
            ok = Convert.ToBoolean(cmd.ExecuteNonQuery());

            cmd.CommandText = "SELECT count(*) FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME\r\n                            IN('ITEMDYNAMIC', 'HQRECORDDELETEDLOG','Worksheet')";
            ok = Convert.ToInt32(cmd.ExecuteScalar()) == 0;
          }
        }

        return ok;
      }
      catch
      {
        return ok;
      }
    }

    /// <summary>
    /// Test database connection.
    /// </summary>
    /// <param name="connectionString">The connection string.</param>
    /// <returns>The database server version.</returns>
    public static string TestConnection(string connectionString)
    {
      // Returns the product version reported by SERVERPROPERTY; errors propagate.
      try
      {
        string version="";

        using (var cn = new SqlConnection())
        {
          cn.ConnectionString = connectionString;
          cn.Open();
          // get DB server version

          using (var cmd = new SqlCommand())
          {
            cmd.Connection = cn;
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = "SELECT SERVERPROPERTY('productversion')";
            version = Convert.ToString(cmd.ExecuteScalar());
          }
          cn.Close();
          cn.Dispose();
        }
        return version;
      }
      catch (Exception e)
      {
        throw e;
      }
    }

    /// <summary>
    /// Test database connection for given table.
    /// </summary>
    /// <param name="connectionString">The connection string.</param>
    /// <param name="tableName">The table.</param>
    public static void TestConnection(string connectionString, string tableName)
    {
      // An empty name would otherwise build a query with no table.
      if(String.IsNullOrEmpty(tableName))
        throw new ArgumentNullException("tableName");

      using (var cn = new SqlConnection())
      {
        cn.ConnectionString = connectionString;
        cn.Open();

        using (var cmd = new SqlCommand())
        {
          cmd.Connection = cn;
          cmd.CommandType = CommandType.Text;
          // Throws when the table is missing or unreadable; the row itself is ignored.
          cmd.CommandText = "Select TOP 1 * From " + SQLQuery.WrapTableName(tableName);
          cmd.ExecuteNonQuery();
        }
      }
    }

    /// <summary>
    /// True only for a user table, so a view with that name gives false.
    /// </summary>
    public static bool TableExists(ISqlDatabaseScope scope, string tableName)
    {
      string query = string.Format(@"Select ID from sysobjects where id = object_id(N'{0}') and OBJECTPROPERTY(id, N'IsUserTable') = 1", SQLQuery.WrapTableName(tableName));

      return scope.ExecuteScalar(CommandType.Text, query) != null;
    }

    /// <summary>
    /// List local SQL servers
    /// </summary>
    /// <returns>List of servers</returns>
    public static List<string> Servers()
    {
      var list = new List<string>();

      // Each row holds the server name, then the instance name. A default instance has an empty
      // instance name and is listed as the server alone; a named one is listed as SERVER\INSTANCE.
      DataTable instances = SqlDataSourceEnumerator.Instance.GetDataSources();
      foreach (DataRow instance in instances.Rows)
      {
        if (instance[1].ToString() == String.Empty)
        {
          list.Add(instance[0].ToString());
          continue;
        }
        list.Add(instance[0].ToString() + "\\" + instance[1].ToString());
      }

      return list;
    }

    /// <summary>
    /// List SQL Server databases
    /// </summary>
    /// <param name="connectionString">The connection string.</param>
    /// <returns></returns>
    public static List<string> Databases(string connectionString)
    {
      var list = new List<string>();

      using (var cn = new SqlConnection(connectionString))
      {
        cn.Open();

        // The list comes from the server, not from the catalog named in the connection string.
        foreach (DataRow item in cn.GetSchema("Databases").Rows)
        {
          list.Add(item["database_name"].ToString());
        }
      }

      return list;
    }

    /// <summary>
    /// Check that code is unique.
    /// </summary>
    /// <param name="scope">The connection/transaction scope.</param>
    /// <param name="tableName">Name of the table.</param>
    /// <param name="tableField">The table field.</param>
    /// <param name="Code">The code.</param>
    /// <param name="ID">The ID.</param>
    /// <returns>
    /// A <see cref="System.Boolean"/> value that indicates that code doesn't exist.
    /// </returns>
    public static bool CheckUniqueCode(ISqlDatabaseScope scope, string tableName, string tableField, string Code, int ID, SqlParamValue[] filters)
    {
      // True when no other row holds Code. The record's own ID is excluded, so saving an edited
      // record with its unchanged code passes; a new record must pass an ID no row has. Each
      // filter name serves as both column and parameter name.
      SqlCommand cmd = scope.Database.GetSqlStringCommand();
      scope.Database.AddParameter(cmd, "@Code", Code);
      scope.Database.AddParameter(cmd, "@" + DefaultKeyName, ID);

      StringBuilder sb = new StringBuilder();
      sb.AppendFormat("SELECT TOP 1 {0} FROM {1} WHERE ({2} = @Code) AND ({0} <> @{0}) ",
        DefaultKeyName, SQLQuery.WrapTableName(tableName),tableField);

      // add more filters, if any
      if (filters != null)
        foreach (var p in filters)
        {
          sb.AppendFormat("AND ({0} = @{0}) ", p.Name);
          scope.Database.AddParameter(cmd, p);
        }

      cmd.CommandText = sb.ToString();

      return scope.ExecuteScalar(cmd) == null;
    }

    /// <summary>
    /// Shows error about code already used.
    /// </summary>
    /// <param name="tableField">The table field.</param>
    /// <param name="Code">The code that's used.</param>
    /// <exception cref="DatabaseException">The error that code is already used</exception>
    public static void ErrorUniqueCode(string tableField, string Code)
    {
      throw new DatabaseException(ResAppText.ErrorRecNotUnique(tableField, Code));
    }

    /// <summary>
    /// Tests that code is unique.
    /// </summary>
    /// <param name="scope">The transaction scope.</param>
    /// <param name="tableName">Name of the table.</param>
    /// <param name="tableField">The table field.</param>
    /// <param name="tableCaption">The table caption.</param>
    /// <param name="Code">The code.</param>
    /// <param name="ID">The id.</param>
    /// <exception cref="DatabaseException">If code is not unique.</exception>
    public static void TestUniqueCode(ISqlDatabaseScope scope, string tableName, string tableField,
      string tableCaption, string Code, int ID, SqlParamValue[] filters)
    {
      // Falls back to the field name when no caption is given.
      if(CheckUniqueCode(scope, tableName, tableField, Code, ID, filters) == false)
        ErrorUniqueCode(String.IsNullOrEmpty(tableCaption) ? tableField : tableCaption, Code);
    }

    /// <summary>
    /// Check that linked record exist.
    /// </summary>
    /// <param name="scope">The connection scope</param>
    /// <param name="tableName">The table</param>
    /// <param name="ID">The table key</param>
    /// <param name="fields">The linking fields</param>
    /// <returns>True if record does not exist.</returns>
    public static bool CheckTableRelation(ISqlDatabaseScope scope, string tableName, SqlParamValue[] filters,
      int ID, params string[] fields)
    {
      // True means no row references ID. With no linking fields there is nothing to look for, so
      // the record counts as unused.
      if(fields == null || fields.Length == 0)
        return true;

      SqlCommand cmd = scope.Database.GetSqlStringCommand();
      scope.Database.AddParameter(cmd, "@" + DefaultKeyName, ID);

      StringBuilder sb = new StringBuilder();
      sb.AppendFormat("SELECT TOP 1 * FROM {0} WHERE (", SQLQuery.WrapTableName(tableName));

      for(int i = 0; i < fields.Length; i++)
      {
        if(i != 0)
          sb.Append(" OR ");

        // Every linking field is compared with the same @ID and joined by OR, e.g. fields A and B
        // give ([A] = @ID OR [B] = @ID).
        sb.AppendFormat("[{0}] = @ID", fields[i]);
      }
      sb.Append(")");

      // add more filters, if any
      if (filters != null)
        foreach (var p in filters)
        {
          // Filters sit outside the OR group, so they restrict every linking field.
          sb.AppendFormat(" AND ({0} = @{0})", p.Name);
          scope.Database.AddParameter(cmd, p);
        }

      cmd.CommandText = sb.ToString();

      using(SqlDataReader rd = scope.ExecuteReader(cmd))
        if(rd.HasRows)
          return false;

      return true;
    }

    /// <summary>
    /// Show error about reference to used record
    /// </summary>
    /// <param name="tableName">The table</param>
    /// <param name="tableKey">The table key</param>
    /// <param name="refTableName">The reference table name</param>
    public static void ErrorTableRelation(string tableName, string tableKey, string refTableName)
    {
      throw new DatabaseException(ResAppText.ErrorRecReference(tableName, tableKey, refTableName));
    }

    /// <summary>
    /// Check that record exists.
    /// </summary>
    /// <param name="scope">The connection scope.</param>
    /// <param name="tableName">The table.</param>
    /// <param name="filters">The filters.</param>
    /// <returns>True record exists, False otherwise</returns>
    public static bool CheckRecordExists(ISqlDatabaseScope scope, string tableName, SqlParamValue[] filters)
    {
      int count = 0;

      SqlCommand cmd = scope.Database.GetSqlStringCommand();
      StringBuilder sb = new StringBuilder();

      // build query
      sb.AppendFormat("SELECT TOP 1 * FROM {0} ", SQLQuery.WrapTableName(tableName));

      // With no filters there is no WHERE, and any row in the table counts as existing.
      if(filters != null)
      {
        // add filters
        foreach(var p in filters)
        {
          if(count == 0)
            sb.Append("WHERE ");
          else
            sb.Append("AND ");

          sb.AppendFormat("({0} = @{0}) ", p.Name);
          scope.Database.AddParameter(cmd, p);
          count++;
        }
      }

      cmd.CommandText = sb.ToString();

      // check
      using(SqlDataReader rd = scope.ExecuteReader(cmd))
        if(rd.HasRows)
          return true;

      return false;
    }

    /// <summary>
    /// Find record key for data field and value.
    /// </summary>
    /// <param name="scope">The scope.</param>
    /// <param name="tableName">Name of the table.</param>
    /// <param name="value">The value.</param>
    /// <param name="exact">if set to <c>true</c> [exact value].</param>
    /// <param name="fields">The data field.</param>
    /// <returns>
    /// Table key (0 if not found)
    /// </returns>
    public static int FindRecordKey(ISqlDatabaseScope scope, string tableName, string value,
      bool exact, params string[] fields)
    {
      if (fields == null || fields.Length == 0)
        return 0;

      int key = 0;

      // An exact search uses only the first field. A loose search tries the fields in order and
      // stops at the first one giving a single match.
      if (exact)
        key = FindRecordKeyExact(scope, tableName, DefaultKeyName, value, fields[0]);
      else
        for (int i = 0; (i < fields.Length) && (key == 0); i++)
          key = FindRecordKeyLoose(scope, tableName, DefaultKeyName, value, fields[i]);

      return key;
    }

    /// <summary>
    /// Search for data value in given data field.
    /// </summary>
    /// <param name="scope">The connection/transaction scope.</param>
    /// <param name="tableName">Name of the table.</param>
    /// <param name="value">The value.</param>
    /// <param name="field">The data field.</param>
    /// <returns>The Table key; 0 if not found.</returns>
    /// <remarks>When key found if any with different key, this will be discarded silently.</remarks>
    public static int FindRecordKeyExact(ISqlDatabaseScope scope, string tableName, string key,
      string value, string field)
    {
      // A null or empty value returns 0 without a query. When several rows match, TOP 1 has no
      // ORDER BY, so which key comes back is not fixed.
      if (String.IsNullOrEmpty(value))
        return 0;

      var cmd = scope.Database.GetSqlStringCommand();
      cmd.CommandText = String.Format(@"SELECT TOP 1 {2} FROM {0} WHERE ({1} = @Val)",
        SQLQuery.WrapTableName(tableName), field,key);
      scope.Database.AddParameter(cmd, "@Val", value);
      object result = scope.ExecuteScalar(cmd);
      if(result != null)
        return Convert.ToInt32(result);
      else
        return 0;
    }

    /// <summary>
    /// Opens and disposes its own connection on each call, so it cannot join a caller's
    /// transaction.
    /// </summary>
    public static int FindRecordKeyExact(string connectionstring, string tableName, string key,
      string value, string field)
    {
      if (String.IsNullOrEmpty(value))
        return 0;
      var cn = new SqlConnection(connectionstring);

      try
      {
        cn.Open();
        return FindRecordKeyExact(cn, tableName, key, value, field);
      }
      finally
      {
        if (cn != null)
          cn.Dispose();
      }
    }

    /// <summary>
    /// Find record key for data field and value
    /// </summary>
    /// <param name="con">The database connection</param>
    /// <param name="tableName">Name of the table</param>
    /// <param name="value">The value</param>
    /// <param name="field">The data field</param>
    /// <returns>
    /// Table key (0 if not found))
    /// </returns>
    public static int FindRecordKeyExact(SqlConnection con, string tableName, string key,
      string value, string field)
    {
      if (String.IsNullOrEmpty(value))
        return 0;
      
      using (var cmd = new SqlCommand(
        String.Format(@"SELECT TOP 1 {2} FROM {0} WHERE ({1} = @Val)", SQLQuery.WrapTableName(tableName), field,key),
        con))
      {
        cmd.Parameters.AddWithValue("@Val", value);
        object result = cmd.ExecuteScalar();
        if (result != null)
          return Convert.ToInt32(result);
        else
          return 0;
      }
    }

    /// <summary>
    /// Search for similar values in given data field.
    /// </summary>
    /// <param name="scope">The database connection/transaction scope.</param>
    /// <param name="tableName">Name of the table.</param>
    /// <param name="value">The value to look for</param>
    /// <param name="field">The data field.</param>
    /// <returns>
    /// Table key (0 if not found)
    /// </returns>
    /// <remarks>If more than one key is found then search is discarded and 0 is returned.</remarks>
    public static int FindRecordKeyLoose(ISqlDatabaseScope scope, string tableName, string key, 
      string value, string field)
    {
      int id;
      bool discard;

      // Prefix match: value "AB" becomes LIKE 'AB%'. TOP 2 is enough to tell one match from
      // several, and only a single match returns a key.
      if (String.IsNullOrEmpty(value))
        return 0;

      var cmd = scope.Database.GetSqlStringCommand();
      cmd.CommandText = String.Format(@"SELECT TOP 2 {2} FROM {0} WHERE ({1} LIKE @Val)",
        SQLQuery.WrapTableName(tableName), field,key);
      scope.Database.AddParameter(cmd, "@Val", value + '%');
      id = 0; discard = false;
      using (SqlDataReader rd = scope.ExecuteReader(cmd))
        while(rd.Read())
        {
          // discard is set after the first row, so any second row resets the result to 0.
          if(discard)
            id = 0;
          else
            id = rd.GetInt32(0);

          discard = true;
        }

      return id;
    }

    /// <summary>
    /// Gets the next number from NumberSeries table.
    /// </summary>
    /// <param name="scope">The connection scope.</param>
    /// <param name="ID">The number series id.</param>
    /// <returns>
    /// Next number or null if error occurred
    /// </returns>
    /// <remarks>You should use transaction to avoid duplicates in multiple PC setups</remarks>
    public static string GetNextNumber(ISqlDatabaseScope scope, int ID)
    {
      string nextNumber = null;
      int lastUsed = 0;
      SqlCommand cmd;
      // ID 0, a missing row or an inactive series all return null and leave LastUsed unchanged.
      string sNumberSeries = GetSysTableName(scope, "NumberSeries");

      // we don't use SERIALIZABLE transaction because we assume that
      // this is called only when new record is inserted

      if(ID != 0)
      {
        // WITH (SERIALIZABLE) keeps the lock on the read row until the caller's transaction ends;
        // without a transaction it is released when the SELECT finishes.
        cmd = scope.Database.GetSqlStringCommand(
          "SELECT Prefix, NoOfDigit, LastUsed FROM " + sNumberSeries + " WITH (SERIALIZABLE) WHERE (ID = @ID) AND (Inactive = 0)");
        scope.Database.AddParameter(cmd, "@ID", ID);

        // read last number
        using(SqlDataReader rd = scope.ExecuteReader(cmd))
          // create new number
          if(rd.Read())
          {
            string prefix = rd.GetString(0);
            // NoOfDigit is read as a byte, so GetByte throws unless the column is tinyint.
            int noOfDigit = rd.GetByte(1);
            lastUsed = rd.GetInt32(2) + 1;
            // Example: Prefix "INV ", NoOfDigit 5, LastUsed 41 give "INV00042". A number longer
            // than NoOfDigit is not cut, so 123456 with 5 digits gives "INV123456".
            nextNumber = prefix.Trim() + lastUsed.ToString(new string('0', noOfDigit));
          }

        // store last number
        if(nextNumber != null)
        {
          // Runs after the reader is disposed, as a connection without MARS cannot run a command
          // while a reader is open.
          cmd = scope.Database.GetSqlStringCommand("UPDATE " + sNumberSeries + " SET LastUsed = @LU WHERE (ID = @ID)");
          scope.Database.AddParameter(cmd, "@ID", ID);
          scope.Database.AddParameter(cmd, "@LU", lastUsed);
          scope.ExecuteNonQuery(cmd);
        }
      }

      return nextNumber;
    }

    /// <summary>
    /// Creates the temp table.
    /// </summary>
    /// <param name="scope">The database connection scope.</param>
    /// <param name="tableName">Name of the table.</param>
    public static void CreateTempTable(ISqlDatabaseScope scope, string tableName)
    {
      // The default layout is a single non-null ID column.
      CreateTempTable(scope, tableName, "ID int NOT NULL");
    }

    /// <summary>
    /// Creates the temp table.
    /// </summary>
    /// <param name="scope">The database connection scope.</param>
    /// <param name="tableName">Name of the table.</param>
    /// <param name="columns">The columns definition.</param>
    public static void CreateTempTable(ISqlDatabaseScope scope, string tableName, string columns)
    {
      // A # table lives only in the session that created it, so create, use and drop must run on
      // the same connection. An existing table is emptied rather than recreated, and columns is
      // then ignored.
      string sql = string.Format("IF object_id('tempdb..#{0}') IS NOT NULL TRUNCATE TABLE #{0} ELSE CREATE TABLE #{0} ({1})", tableName, columns);

      scope.ExecuteNonQuery(CommandType.Text, sql);
    }

    /// <summary>
    /// Drops the temp table.
    /// </summary>
    /// <param name="scope">The database connection scope.</param>
    /// <param name="tableName">Name of the table.</param>
    public static void DropTempTable(ISqlDatabaseScope scope, string tableName)
    {
      // Dropping a missing table does nothing, so this can run unconditionally during cleanup.
      string sql = string.Format("IF object_id('tempdb..#{0}') IS NOT NULL DROP TABLE #{0}", tableName);

      scope.ExecuteNonQuery(CommandType.Text, sql);
    }

    /// <summary>
    /// Gets the sys table name.
    /// </summary>
    /// <param name="scope">The database connection scope.</param>
    /// <param name="table">The table name.</param>
    /// <returns>The prefix</returns>
    /// <remarks>MELDADEX version always return RR_</remarks>
    public static string GetSysTableName(ISqlDatabaseScope scope, string table)
    {
      // scope does not affect the result: "NumberSeries" becomes "RR_NumberSeries".
      return "RR_" + table;
    }

    /// <summary>
    /// Shared holder for the role-check commands; each call points them at the caller's connection.
    /// </summary>
    static CommandApplication commandApplication = new CommandApplication();
  }
}
