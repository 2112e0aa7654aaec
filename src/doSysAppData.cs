/*
 * Reads and writes AppData rows keyed by ID and Number, with Number 0 holding the single value of
 * an ID. For a few fixed IDs it also reads or writes CustomCaption rows keyed by Style. Instance
 * methods build their SqlCommand on first use and keep it in a field. GetList and both insert
 * methods clear their field after running, so those commands are rebuilt on each call, while
 * cmdRead and cmdDelete keep the table name resolved on their first call. Insert and
 * InsertCustomCaption share cmdInsert, and the static helpers build a fresh command each time and
 * touch only Number 0.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;

using MELDADEX.APP.Common;
using MELDADEX.APP.Core;

namespace MELDADEX.APP.DB {
public class doSysAppData : doBase {
    /// <summary>
    /// TableName maps this onto the scope's AppData table, while CustomCaption is used as written,
    /// without that lookup.
    /// </summary>
    private const string table = "AppData";
    private const string tableCustomCaption = "CustomCaption";

    /// <summary>
    /// A null field means the next call builds that command again.
    /// </summary>
    private SqlCommand cmdReadList;
    private SqlCommand cmdRead;
    private SqlCommand cmdInsert;
    private SqlCommand cmdDelete;

    /// <summary>
    /// Returns the AppData rows for ID ordered by Number, or for three caption IDs the
    /// CustomCaption rows of a Style range instead; an ID without rows yields an empty array.
    /// </summary>
    public recSysAppData[] GetList(SqlDatabaseScope scope, int ID) {
      if(cmdReadList == null) {
        cmdReadList = scope.Database.GetSqlStringCommand("SELECT Number, Text, Data FROM " + TableName(scope) + " WHERE (ID = @ID) ORDER BY Number");
        cmdReadList.Parameters.AddRange(new SqlParameter[] {
            new SqlParameter("@ID", SqlDbType.Int)
        });
      }

      // The value is set through SmartCommand on the same command object that is then executed.
      SmartCommand stmt = new SmartCommand(cmdReadList);
      stmt.SetParamValue("@ID", ID);

      List<recSysAppData> list = new List<recSysAppData>();
      recSysAppData rec;

      using(SmartDataReader dr = new SmartDataReader(scope.ExecuteReader(cmdReadList), table)) {
        while(dr.Read()) {
          rec = new recSysAppData();
          rec.Number = dr.GetByte("Number");
          rec.Text = dr.GetString("Text");
          rec.Data = dr.GetNullString("Data");
          list.Add(rec);
        }
      }

     // Cleared so a caption query can be chosen below; for every other ID it stays null.
     cmdReadList = null;

     // Bounds are exclusive, so 101100003 reads styles 1 to 15, 101100005 reads 16 to 18 and
     // 101100004 reads 19 to 33.
     if (ID == 101100003)
     {
         cmdReadList = scope.Database.GetSqlStringCommand("SELECT Style, Caption FROM CustomCaption WHERE Style > 0 and Style < 16");

     }
     if (ID==101100004)
     {
         cmdReadList = scope.Database.GetSqlStringCommand("SELECT Style, Caption FROM CustomCaption WHERE Style > 18 and Style < 34 ");
 
     }
     if (ID == 101100005)
     {
         cmdReadList = scope.Database.GetSqlStringCommand("SELECT Style, Caption FROM CustomCaption WHERE Style > 15 and Style < 19 ");

     }

     // Without a caption query (every ID but 101100003-5) the AppData rows are returned. The
     // caption IDs drop them and return caption rows instead.
     if (cmdReadList == null)
     {
         return list.ToArray();
     }

     // The AppData rows read above are discarded, though that query still ran.
     list = new List<recSysAppData>();

     using (SmartDataReader dr = new SmartDataReader(scope.ExecuteReader(cmdReadList), tableCustomCaption))
     {
         while (dr.Read())
         {
             // Caption rows fill only Style and Data; Number and Text are not set here.
             rec = new recSysAppData();
             rec.Style = dr.GetInt32("Style");
             rec.Data = dr.GetNullString("Caption");
             list.Add(rec);

         }
     }
     // Cleared as well, so that the next call rebuilds the AppData query.
     cmdReadList = null;
    return list.ToArray();
    }

    /// <summary>
    /// Reads only the Number 0 row for ID and returns null when there is none.
    /// </summary>
    public recSysAppData Get(SqlDatabaseScope scope, int ID) {
      if(cmdRead == null) {
        cmdRead = scope.Database.GetSqlStringCommand("SELECT Number, Text, Data FROM " + TableName(scope) + " WHERE (ID = @ID) AND (Number = 0) ");
        cmdRead.Parameters.AddRange(new SqlParameter[] {
            new SqlParameter("@ID", SqlDbType.Int)
        });
      }

      SmartCommand stmt = new SmartCommand(cmdRead);
      stmt.SetParamValue("@ID", ID);

      recSysAppData rec = null;

      using(SmartDataReader dr = new SmartDataReader(scope.ExecuteReader(cmdRead), table)) {
        if(dr.Read()) {
          rec = new recSysAppData();
          rec.Number = dr.GetByte("Number");
          rec.Text = dr.GetString("Text");
          rec.Data = dr.GetNullString("Data");
        }
      }

      return rec;
    }

    /// <summary>
    /// Upserts the AppData row keyed by ID and rec.Number, with the exists check choosing UPDATE of
    /// Text and Data or INSERT. For IDs 101100003 and 101100004 it then also upserts the
    /// CustomCaption row keyed by rec.Style, storing rec.Data as its Caption.
    /// </summary>
    public void Insert(SqlDatabaseScope scope, int ID, recSysAppData rec) {
      if(cmdInsert == null) {
        string tableName = TableName(scope);
        cmdInsert = scope.Database.GetSqlStringCommand("if exists (SELECT * FROM " + tableName + " WHERE (ID = @ID) AND (Number = @Number)) UPDATE " + tableName + " SET Text = @Text, Data = @Data WHERE (ID = @ID) AND (Number = @Number) else INSERT INTO " + tableName + " (ID, Number, Text, Data) VALUES (@ID, @Number, @Text, @Data) ");
        cmdInsert.Parameters.AddRange(new SqlParameter[] {
          new SqlParameter("@ID", SqlDbType.Int), new SqlParameter("@Number", SqlDbType.TinyInt),
          new SqlParameter("@Text", SqlDbType.NVarChar, 50), new SqlParameter("@Data", SqlDbType.NText)
        });
      }

      SmartCommand stmt = new SmartCommand(cmdInsert);
      stmt.SetParamValue("@ID", ID);
      stmt.SetParamValue("@Number", rec.Number);
      stmt.SetParamValue("@Text", rec.Text);
      stmt.SetParamNullValue("@Data", rec.Data);

      scope.ExecuteNonQuery(cmdInsert);
      // Cleared so the shared field can take the caption command next and the next call rebuilds
      // the AppData command.
      cmdInsert = null;

      if(ID == 101100003 || ID == 101100004)
      {
          if (cmdInsert == null)
          {

              cmdInsert = scope.Database.GetSqlStringCommand("if exists (SELECT * FROM " + tableCustomCaption + " WHERE (Style = @Style)) UPDATE " + tableCustomCaption + " SET Caption = @Caption WHERE (Style = @Style) else INSERT INTO " + tableCustomCaption + " (Style,Caption) VALUES (@Style, @Caption)");
              cmdInsert.Parameters.AddRange(new SqlParameter[] {
          new SqlParameter("@Style", SqlDbType.Int),
          new SqlParameter("@Caption", SqlDbType.NText)
        });
          }

          SmartCommand stmtr = new SmartCommand(cmdInsert);
          stmtr.SetParamValue("@Style", rec.Style);
          stmtr.SetParamValue("@Caption", rec.Data);

          scope.ExecuteNonQuery(cmdInsert);
          cmdInsert = null;
      }

    }

    /// <summary>
    /// Seeds or refreshes default captions. The exists check uses a Style range chosen from ID: 19
    /// to 33 for 101100004, 1 to 15 for 101100003, and 0 to 0 for any other ID. Both branches work
    /// on the fixed styles 19 to 33, with style 19 getting one literal caption and 20 to 33 sharing
    /// another.
    /// </summary>
    public void InsertCustomCaption(SqlDatabaseScope scope, int ID, recSysAppData rec)
    {
        int minStyle = 0;
        int maxStyle = 0;
        if (cmdInsert == null)
        {
            if (ID == 101100004)
            {
                minStyle = 19;
                maxStyle = 33;
            }
            else if (ID == 101100003)
            {
                minStyle = 1;
                maxStyle = 15;
            }


            // The UPDATE branch joins existing rows to the literal set, so it changes only styles
            // already present: if only style 19 exists, only its caption is reset and 20 to 33 are
            // not added. The INSERT branch runs only when no row of the checked range exists, and
            // it adds all 15 rows.
            cmdInsert = scope.Database.GetSqlStringCommand("if exists (SELECT * FROM " + tableCustomCaption + " WHERE (Style >= @MinStyle) AND (Style <= @MaxStyle)) UPDATE " + tableCustomCaption + " SET CAPTION= A.CAPTION FROM CUSTOMCAPTION CC INNER JOIN (SELECT 19 AS [STYlE],'CUSTOMTEXT11' AS CAPTION UNION SELECT 20 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 21 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 22 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 23 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 24 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 25 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 26 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 27 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 28 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 29 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 30 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 31 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 32 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 33 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION)A ON A.STYLE=CC.STYLE else INSERT INTO " + tableCustomCaption + " (STYLE,CAPTION) (SELECT 19 AS [STYlE],'CUSTOMTEXT11' AS CAPTION UNION SELECT 20 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 21 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 22 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 23 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 24 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 25 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 26 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 27 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 28 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 29 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 30 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 31 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 32 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION UNION SELECT 33 AS [STYLE], 'CUSTOMTEXT12' AS CAPTION)");
            cmdInsert.Parameters.AddRange(new SqlParameter[] {
            new SqlParameter("@MinStyle", SqlDbType.Int),new SqlParameter("@MaxStyle", SqlDbType.Int),
            new SqlParameter("@Text", SqlDbType.NVarChar, 50), new SqlParameter("@Data", SqlDbType.NText)
          });
        }

        SmartCommand stmt = new SmartCommand(cmdInsert);
        stmt.SetParamValue("@MinStyle", minStyle);
        stmt.SetParamValue("@MaxStyle", maxStyle);
        stmt.SetParamValue("@Text", rec.Text);
        stmt.SetParamNullValue("@Data", rec.Data);

        scope.ExecuteNonQuery(cmdInsert);
        cmdInsert = null;
    }



    /// <summary>
    /// Deletes the row for ID and rec.Number without reading the rest of rec; unlike the insert
    /// command, this one is kept for reuse.
    /// </summary>
    public void Delete(SqlDatabaseScope scope, int ID, recSysAppData rec) {
      if(cmdDelete == null) {
        cmdDelete = scope.Database.GetSqlStringCommand("DELETE FROM " + TableName(scope) + " WHERE (ID = @ID) AND (Number = @Number) ");
        cmdDelete.Parameters.AddRange(new SqlParameter[] {
            new SqlParameter("@ID", SqlDbType.Int), new SqlParameter("@Number", SqlDbType.TinyInt)
        });
      }

      SmartCommand stmt = new SmartCommand(cmdDelete);
      stmt.SetParamValue("@ID", ID);
      stmt.SetParamValue("@Number", rec.Number);

      scope.ExecuteNonQuery(cmdDelete);
    }

    /// <summary>
    /// Checks in sysobjects that the resolved name is a user table before reading the Number 0
    /// Text, so a missing table takes the SELECT NULL branch. Convert.ToString maps a null or
    /// DBNull result to an empty string.
    /// </summary>
    public static string ReadSafe(SqlDatabaseScope scope, int ID) {
      string tableName = TableName(scope);
      SqlCommand command = scope.Database.GetSqlStringCommand("if exists (Select * from sysobjects where id = object_id(N'"+tableName+"') and OBJECTPROPERTY(id, N'IsUserTable') = 1) SELECT Text FROM " + tableName + " WHERE (ID = @ID) AND (Number = 0) else SELECT NULL");
      scope.Database.AddParameter(command, "@ID", ID);
      return Convert.ToString(scope.ExecuteScalar(command));
    }

    public static string Read(SqlDatabaseScope scope, int ID) {
      SqlCommand command = scope.Database.GetSqlStringCommand("SELECT Text FROM " + TableName(scope) + " WHERE (ID = @ID) AND (Number = 0)");
      scope.Database.AddParameter(command, "@ID", ID);
      return Convert.ToString(scope.ExecuteScalar(command));
    }

    /// <summary>
    /// Reads the Data column of the same Number 0 row, and a null result again becomes an empty
    /// string.
    /// </summary>
    public static string ReadData(SqlDatabaseScope scope, int ID) {
      SqlCommand command = scope.Database.GetSqlStringCommand("SELECT Data FROM " + TableName(scope) + " WHERE (ID = @ID) AND (Number = 0)");
      scope.Database.AddParameter(command, "@ID", ID);
      return Convert.ToString(scope.ExecuteScalar(command));
    }

    /// <summary>
    /// Both values null or empty means removal: Update(scope, 7, "", null) deletes the Number 0 row
    /// of ID 7, while Update(scope, 7, "", "x") upserts it with empty Text.
    /// </summary>
    public static void Update(SqlDatabaseScope scope, int ID, string text, string data) {
      if(string.IsNullOrEmpty(text) && string.IsNullOrEmpty(data)) { Delete(scope, ID); return; }

      string tableName = TableName(scope);
      SqlCommand command = scope.Database.GetSqlStringCommand("if exists (SELECT * FROM " + tableName + " WHERE (ID = @ID) AND (Number = 0)) UPDATE " + tableName + " SET Text = @Text, Data = @Data WHERE (ID = @ID) AND (Number = 0) else INSERT INTO " + tableName + " (ID, Number, Text, Data) VALUES (@ID, 0, @Text, @Data) ");
      command.Parameters.AddRange(new SqlParameter[] { new SqlParameter("@ID", SqlDbType.Int), new SqlParameter("@Text", SqlDbType.NVarChar, 50), new SqlParameter("@Data", SqlDbType.NText) });
      SmartCommand stmt = new SmartCommand(command);
      stmt.SetParamValue("@ID", ID);
      stmt.SetParamValue("@Text", text);
      stmt.SetParamNullValue("@Data", data);

      scope.ExecuteNonQuery(command);
    }

    /// <summary>
    /// Removes only the Number 0 row, so rows with other Numbers for the ID remain.
    /// </summary>
    public static void Delete(SqlDatabaseScope scope, int ID) {
      SqlCommand command = scope.Database.GetSqlStringCommand("DELETE FROM " + TableName(scope) + " WHERE (ID = @ID) AND (Number = 0)");
      scope.Database.AddParameter(command, "@ID", ID);
      scope.ExecuteNonQuery(command);
    }

    /// <summary>
    /// Resolves the AppData table.
    /// </summary>
    private static string TableName(SqlDatabaseScope scope) {
      return Helper.GetSysTableName(scope, table);
    }
  }
}
