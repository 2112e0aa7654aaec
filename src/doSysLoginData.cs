/*
 * Stores per-login values in LoginData, each row keyed by LoginID, ID, Type and Number.
 * recSysLoginData carries one row between the database and callers. doSysLoginData reads all rows
 * for a login and ID, upserts one row or deletes one row. Each command is built on first use and
 * then kept for the instance, so the table name resolved on that first call is reused by later
 * calls.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.Collections.Generic;

using MELDADEX.APP.Common;
using MELDADEX.APP.Core;

namespace MELDADEX.APP.DB {

  /// <summary>
  /// One LoginData row; Type and Number are bytes to match the TinyInt key parameters used below.
  /// </summary>
  [Serializable]
  public class recSysLoginData : recObject {
    public byte Type { get; set; }
    public byte Number { get; set; }
    public string Text { get; set; }
    public string Data { get; set; }
  }

  public class doSysLoginData : doBase {
    private const string table = "LoginData";

    private SqlCommand cmdReadList;
    private SqlCommand cmdInsert;
    private SqlCommand cmdDelete;

    /// <summary>
    /// Returns the rows for the LoginID and ID pair sorted by Type, then Number; no match gives an
    /// empty array.
    /// </summary>
    public recSysLoginData[] GetList(SqlDatabaseScope scope, int LoginID, int ID) {
      if(cmdReadList == null) {
        cmdReadList = scope.Database.GetSqlStringCommand("SELECT Type, Number, Text, Data FROM " + TableName(scope) + " WHERE (LoginID = @LoginID) AND (ID = @ID) ORDER BY Type, Number");
        cmdReadList.Parameters.AddRange(new SqlParameter[] {
            new SqlParameter("@LoginID", SqlDbType.Int), new SqlParameter("@ID", SqlDbType.Int)
        });
      }

      SmartCommand stmt = new SmartCommand(cmdReadList);
      stmt.SetParamValue("@LoginID", LoginID);
      stmt.SetParamValue("@ID", ID);

      List<recSysLoginData> list = new List<recSysLoginData>();
      recSysLoginData rec;

      using(SmartDataReader dr = new SmartDataReader(scope.ExecuteReader(cmdReadList), table)) {
        while(dr.Read()) {
          rec = new recSysLoginData();
          rec.Type = dr.GetByte("Type");
          rec.Number = dr.GetByte("Number");
          rec.Text = dr.GetString("Text");
          rec.Data = dr.GetNullString("Data");
          list.Add(rec);
        }
      }
      return list.ToArray();
    }

    public void Insert(SqlDatabaseScope scope, int LoginID, int ID, recSysLoginData rec) {
      if(cmdInsert == null) {
        string tableName = TableName(scope);
        // The exists check on all four key columns chooses between updating Text and Data and
        // inserting, so a repeated key updates the row instead of adding another.
        cmdInsert = scope.Database.GetSqlStringCommand("if exists (SELECT * FROM " + tableName + " WHERE (LoginID = @LoginID) AND (ID = @ID) AND (Type = @Type) AND (Number = @Number)) UPDATE " + tableName + " SET Text = @Text, Data = @Data WHERE (LoginID = @LoginID) AND (ID = @ID) AND (Type = @Type) AND (Number = @Number) else INSERT INTO " + tableName + " (LoginID, ID, Type, Number, Text, Data) VALUES (@LoginID, @ID, @Type, @Number, @Text, @Data) ");
        cmdInsert.Parameters.AddRange(new SqlParameter[] {
          new SqlParameter("@LoginID", SqlDbType.Int), new SqlParameter("@ID", SqlDbType.Int), new SqlParameter("@Type", SqlDbType.TinyInt), new SqlParameter("@Number", SqlDbType.TinyInt),
          new SqlParameter("@Text", SqlDbType.NVarChar, 50), new SqlParameter("@Data", SqlDbType.NText)
        });
      }

      SmartCommand stmt = new SmartCommand(cmdInsert);
      stmt.SetParamValue("@LoginID", LoginID);
      stmt.SetParamValue("@ID", ID);
      stmt.SetParamValue("@Type", rec.Type);
      stmt.SetParamValue("@Number", rec.Number);
      stmt.SetParamValue("@Text", rec.Text);
      stmt.SetParamNullValue("@Data", rec.Data);

      scope.ExecuteNonQuery(cmdInsert);
    }

    /// <summary>
    /// Deletes by the four key columns only; rec.Text and rec.Data are not read.
    /// </summary>
    public void Delete(SqlDatabaseScope scope, int LoginID, int ID, recSysLoginData rec) {
      if(cmdDelete == null) {
        cmdDelete = scope.Database.GetSqlStringCommand("DELETE FROM " + TableName(scope) + " WHERE (LoginID = @LoginID) AND (ID = @ID) AND (Type = @Type) AND (Number = @Number)");
        cmdDelete.Parameters.AddRange(new SqlParameter[] {
            new SqlParameter("@LoginID", SqlDbType.Int), new SqlParameter("@ID", SqlDbType.Int),
            new SqlParameter("@Type", SqlDbType.TinyInt), new SqlParameter("@Number", SqlDbType.TinyInt)
        });
      }

      SmartCommand stmt = new SmartCommand(cmdDelete);
      stmt.SetParamValue("@LoginID", LoginID);
      stmt.SetParamValue("@ID", ID);
      stmt.SetParamValue("@Type", rec.Type);
      stmt.SetParamValue("@Number", rec.Number);

      scope.ExecuteNonQuery(cmdDelete);
    }

    /// <summary>
    /// Resolved on the first call of each command, then kept in it.
    /// </summary>
    private static string TableName(SqlDatabaseScope scope) {
      return Helper.GetSysTableName(scope, table);
    }
  }
}
