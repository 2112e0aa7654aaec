/*
 * Maps rows of the application role table to dorSysAppRole records and writes them back with
 * optimistic concurrency on the DBTimeStamp column. Reads go through the static Select or the
 * instance Get, and both end in ReadRow. Update dispatches on the record's state to InsertRecord
 * or UpdateRecord, and Delete removes a role together with its login-role links. Each instance
 * builds its SQL commands lazily on first use and keeps them, so every later call on that instance
 * reuses the same command and parameter objects.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace MELDADEX.APP.DB
{

    [Serializable()]
    public class dorSysAppRole : dorBase
    {
        /// <summary>
        /// Row version read from DBTimeStamp; writes compare it with the stored value, so it must
        /// come from the latest read or write of the same row.
        /// </summary>
        public byte[] TimeStamp { get; set; }

        public int AppID { get; set; }
        public string Code 
        { 
            get { return _code;}
            set { _code = NotNullCode(value); }
        }
        public string Name { get; set; }
        public bool Inactive { get; set; }
        public int Options { get; set; }
        public string Privileges { get; set; }
        public string Rules { get; set; }
        
        /// <summary>
        /// Starts as an empty string, so a new record's Code is not null before the setter runs.
        /// </summary>
        string _code = string.Empty;
    }
     

    public class doSysAppRole : doBase
    {
        public const string TABLE_NAME = "MELDADEX_ApplicationRole";

        #region Variables

        SqlCommand selectsql;
        SqlCommand insertsql;
        SqlCommand updatesql;
        /// <summary>
        /// Every column the write commands send, and the stamp they check. ReadRow must stay in
        /// step with this list.
        /// </summary>
        const string SEL_COLS = "A.ID, A.Code, A.Name, A.[Privileges], A.AppID, A.Inactive, A.Options, A.Rules, A.DBTimeStamp";
        #endregion

        public doSysAppRole(){}

        #region Custom Properties

        /// <summary>
        /// True once any write command has been built on this instance, that is after the first
        /// insert, update or delete through it.
        /// </summary>
        public override Boolean Cacheable
        {
            get { return insertsql != null || updatesql != null || deletesql != null; }
        }

        #endregion

        /// <summary>
        /// An ID of 0 or less returns every role, and any other ID returns only that role. Rows
        /// come ordered by AppID and then Code, each becomes a new record filled by ReadRow, and no
        /// rows give an empty array rather than null.
        /// </summary>
        public static dorSysAppRole[] Select(SqlDatabaseScope scope, int ID)
        {
            List<dorSysAppRole> records = new List<dorSysAppRole>();
            rrSelectQuery _Select = new rrSelectQuery(SEL_COLS);

            //Set SortCols
            rrTableQuery _TableQuery = new rrTableQuery(TABLE_NAME, "ID");
            _TableQuery.SortOrder = new rrQueryOrderEntrySql[2] { 
                    new rrQueryOrderEntrySql("AppID", false),
                    new rrQueryOrderEntrySql("Code", false) };

            TableSelectBuilder _TableSelectBuilder 
                = new TableSelectBuilder(scope, _TableQuery, ID);
            _TableSelectBuilder.Table = TABLE_NAME;

            if (ID <= 0)
            {
                _TableSelectBuilder.BuildSelect(_Select);
            }
            else
            {
                _TableSelectBuilder.BuildSingle(_Select, ID);
            }

            dorSysAppRole _Record;
            using (SmartDataReader smartReader = new SmartDataReader(
                scope.Database.ExecuteReader(_TableSelectBuilder.Command), 
                TABLE_NAME))
            {
                while (smartReader.Read())
                {
                    _Record = new dorSysAppRole();
                    ReadRow(smartReader, ref _Record);
                    records.Add(_Record);
                }
            }
            return records.ToArray();
        }

        public dorSysAppRole Get(SqlDatabaseScope scope, int ID)
        {
            dorSysAppRole record;
            if (selectsql == null)
            {
                selectsql = scope.Database.GetSqlStringCommand(
                    "SELECT " + SEL_COLS + " FROM MELDADEX_ApplicationRole AS A WHERE (A.ID = @ID) ");
                selectsql.Parameters.Add(new SqlParameter("@ID", System.Data.SqlDbType.Int));
            }

            SmartCommand smartCommand = new SmartCommand(selectsql);
            smartCommand.SetParamValue("@ID", ID);
            // Runs on the scope's connection when the scope holds one.
            using (SmartDataReader smartReader = new SmartDataReader(scope.ExecuteReader(selectsql), TABLE_NAME))
            {
                if (smartReader.Read())
                {
                    record = new dorSysAppRole();
                    ReadRow(smartReader, ref record);
                }
                else
                {
                    record = null;
                }
            }
            return record;
        }

        /// <summary>
        /// Privileges and Rules are read with GetNullString, matching SetParamNullValue for the
        /// same two columns in the write commands.
        /// </summary>
        static void ReadRow(SmartDataReader smartReader, ref dorSysAppRole record)
        {
            record.ID = smartReader.GetInt32("ID");
            record.Code = smartReader.GetString("Code");
            record.Name = smartReader.GetString("Name");
            record.Privileges = smartReader.GetNullString("Privileges");
            record.AppID = smartReader.GetInt32("AppID");
            record.Inactive = smartReader.GetBoolean("Inactive");
            record.Options = smartReader.GetInt32("Options");
            record.Rules = smartReader.GetNullString("Rules");
            record.TimeStamp = smartReader.GetTimeStamp("DBTimeStamp");
        }

        public void Update(SqlDatabaseScope scope, dorSysAppRole dor)
        {
            if (dor == null)
            {
                throw new ArgumentNullException("record");
            }

            // Added inserts, and Modified updates. Any other state writes nothing.
            DataRecState state = dor.RecState;
            switch (state)
            {
                case DataRecState.Added:
                    {
                        InsertRecord(scope, dor);
                        break;
                    }
                case DataRecState.Modified:
                    {
                        UpdateRecord(scope, dor);
                        break;
                    }
            }
        }

        /// <summary>
        /// One batch inserts the row and then selects its ID and DBTimeStamp by SCOPE_IDENTITY,
        /// which returns the identity created in this batch's own scope even if a trigger inserts
        /// elsewhere.
        /// </summary>
        void InsertRecord(SqlDatabaseScope scope, dorSysAppRole record)
        {
            if (insertsql == null)
            {
                insertsql = scope.Database.GetSqlStringCommand(
                    "INSERT INTO " + GetTableName(scope) + " (Code, Name, Inactive, Options, AppID, [Privileges], Rules) " +
                    "Values (@Code, @Name, @Inactive, @Options, @AppID, @Privileges, @Rules)" +

                    ";SELECT ID, DBTimeStamp FROM " + GetTableName(scope) + " WHERE (ID = SCOPE_IDENTITY())");
                // Code is capped at 20 and Name at 50 characters, as in the update command;
                // Privileges and Rules are sent as NText.
                insertsql.Parameters.AddRange(new SqlParameter[] {
                    new SqlParameter("@Code", SqlDbType.NVarChar, 20),
                    new SqlParameter("@Name", SqlDbType.NVarChar, 50),
                    new SqlParameter("@Inactive", SqlDbType.Bit),
                    new SqlParameter("@Options", SqlDbType.Int),
                    new SqlParameter("@AppID", SqlDbType.Int),
                    new SqlParameter("@Privileges", SqlDbType.NText),
                    new SqlParameter("@Rules", SqlDbType.NText)});
            }


            SmartCommand smartCommand = new SmartCommand(insertsql);

            smartCommand.SetParamValue("@Code", record.Code);
            smartCommand.SetParamValue("@Name", record.Name);
            smartCommand.SetParamValue("@Inactive", record.Inactive);
            smartCommand.SetParamValue("@Options", record.Options);
            smartCommand.SetParamValue("@AppID", record.AppID);
            smartCommand.SetParamNullValue("@Privileges", record.Privileges);
            smartCommand.SetParamNullValue("@Rules", record.Rules);

            // The returned ID and stamp are written back into the record, so a following Update or
            // Delete on it matches the stored row.
            using (SmartDataReader smartReader = new SmartDataReader(scope.ExecuteReader(insertsql), TABLE_NAME))
            {
                smartReader.TestConcurrency(true);
                record.ID = smartReader.GetInt32("ID");
                record.TimeStamp = smartReader.GetTimeStamp("DBTimeStamp");
            }
        }

        /// <summary>
        /// The UPDATE matches only while the stored DBTimeStamp equals the record's, and the
        /// trailing SELECT returns the row's current stamp by ID alone, which is copied into the
        /// record. Example: a record read with stamp A and saved after another user moved the row
        /// to stamp B updates nothing, and the SELECT returns B.
        /// </summary>
        void UpdateRecord(SqlDatabaseScope scope, dorSysAppRole dor)
        {
            if (updatesql == null)
            {
                updatesql = scope.Database.GetSqlStringCommand("UPDATE " + GetTableName(scope) +
                    " SET Code = @Code, Name = @Name, Inactive = @Inactive, Options = @Options, AppID = @AppID, Privileges = @Privileges, Rules = @Rules" +

                    " WHERE (ID = @ID) AND (DBTimeStamp = @TimeStamp); SELECT DBTimeStamp FROM " + GetTableName(scope) + " WHERE (ID = @ID)");
                updatesql.Parameters.AddRange(new SqlParameter[] {
                    new SqlParameter("@ID", SqlDbType.Int),
                    new SqlParameter("@TimeStamp", SqlDbType.Timestamp),
                    new SqlParameter("@Code", SqlDbType.NVarChar, 20),
                    new SqlParameter("@Name", SqlDbType.NVarChar, 50),
                    new SqlParameter("@Inactive", SqlDbType.Bit),
                    new SqlParameter("@Options", SqlDbType.Int),
                    new SqlParameter("@AppID", SqlDbType.Int),
                    new SqlParameter("@Privileges", SqlDbType.NText),
                    new SqlParameter("@Rules", SqlDbType.NText)});
            }
            SmartCommand smartCommand = new SmartCommand(updatesql);
            smartCommand.SetParamValue("@ID", dor.ID);
            smartCommand.SetParamNullValue("@TimeStamp", dor.TimeStamp);
            smartCommand.SetParamValue("@Code", dor.Code);
            smartCommand.SetParamValue("@Name", dor.Name);
            smartCommand.SetParamValue("@Inactive", dor.Inactive);
            smartCommand.SetParamValue("@Options", dor.Options);
            smartCommand.SetParamValue("@AppID", dor.AppID);
            smartCommand.SetParamNullValue("@Privileges", dor.Privileges);
            smartCommand.SetParamNullValue("@Rules", dor.Rules);
            using (SmartDataReader smartReader = new SmartDataReader(scope.ExecuteReader(updatesql), TABLE_NAME))
            {
                smartReader.TestConcurrency(true);
                dor.TimeStamp = smartReader.GetTimeStamp("DBTimeStamp");
            }
        }
        #region Manager DataMethods

        SqlCommand deletesql;

        /// <summary>
        /// Needs the record's ID, AppID and stamp; the AppID limits which login-role links the
        /// second statement removes.
        /// </summary>
        public void Delete(SqlDatabaseScope scope, dorSysAppRole dor)
        {
            if (dor == null)
            {
                throw new ArgumentNullException("record");
            }

            if (deletesql == null)
            {
                // The second DELETE removes the login-role links for this AppID and role ID once
                // the role row is gone, so a stale stamp deletes neither.
                deletesql = scope.Database.GetSqlStringCommand("DELETE FROM " + GetTableName(scope) + " WHERE (ID = @ID) AND (DBTimeStamp = @TimeStamp); DELETE FROM " +
                                                               doSysLoginRole.GetTableName(scope) + " WHERE (AppID = @AppID) AND (RoleID = @ID) AND NOT EXISTS (SELECT * FROM " + GetTableName(scope) + " WHERE (ID = @ID))");
                deletesql.Parameters.AddRange(new SqlParameter[] {
                    new SqlParameter("@ID", SqlDbType.Int), 
                    new SqlParameter("@AppID", SqlDbType.Int), 
                    new SqlParameter("@TimeStamp", SqlDbType.Timestamp)});
            }

            SmartCommand smartCommand = new SmartCommand(deletesql);
            
            smartCommand.SetParamValue("@ID", dor.ID);
            smartCommand.SetParamValue("@AppID", dor.AppID);
            smartCommand.SetParamNullValue("@TimeStamp", dor.TimeStamp);
            using (SmartDataReader smartReader = new SmartDataReader(scope.ExecuteReader(deletesql), TABLE_NAME))
            {
                // This batch selects no rows, unlike the insert and update batches, and
                // TestConcurrency is called with false here.
                smartReader.TestConcurrency(false);
            }
        }
        #endregion Manager DataMethods

        /// <summary>
        /// Returns the fixed table name whatever scope is passed; Delete builds its link-table
        /// statement from the matching method of doSysLoginRole.
        /// </summary>
        public static string GetTableName(SqlDatabaseScope scope)
        {
            return TABLE_NAME;
        }        
    }

    
}
