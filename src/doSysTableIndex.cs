/*
 * Lists a table's indexes by their leading column from SQL Server's sysindexes and sysindexkeys,
 * returning at most one recSysTableIndex per column. An index qualifies if it is clustered (indid
 * 1) or its name starts with IX_, FK_ or PK_ in any case.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;

using MELDADEX.APP.Common;

namespace MELDADEX.APP.DB {

  [Serializable]
  public class recSysTableIndex : recObject {
    public int ID;
    public string Name;
    public string Column;
  }

  public class doSysTableSchema : doBase {
    public static recSysTableIndex[] GetTableIndexes(SqlDatabaseScope scope, string table) {
      List<recSysTableIndex> list = new List<recSysTableIndex>();
      recSysTableIndex rec = null;
      string column = null;

      // Index ids 0 and 255 are excluded, keyno 1 keeps only the leading column, and auto-created
      // statistics are skipped.
      SqlCommand command = scope.Database.GetSqlStringCommand("SELECT I.indid, I.name AS indname, COL_NAME(K.id, K.colid) AS keyname FROM sysindexes I INNER JOIN sysindexkeys K ON I.id = K.id AND I.indid = K.indid WHERE (I.id = OBJECT_ID(@TableName)) AND (I.indid > 0) AND (I.indid < 255) AND (K.keyno = 1) AND (INDEXPROPERTY(I.id, I.name, N'IsAutoStatistics') = 0) ORDER BY K.colid, I.keycnt");
      scope.Database.AddParameter(command, "@TableName", table);
      using(SmartDataReader dr = new SmartDataReader(scope.ExecuteReader(command), null)) {
        int i;
        bool b;
        while(dr.Read()) {
          i = dr.GetInt32("indid");
          string indname = dr.GetString("indname");
          string keycol = dr.GetString("keyname");
          b = i == 1;
          if(!b) { b = indname.StartsWith("IX_", StringComparison.OrdinalIgnoreCase); }
          if(!b) { b = indname.StartsWith("FK_", StringComparison.OrdinalIgnoreCase); }
          if(!b) { b = indname.StartsWith("PK_", StringComparison.OrdinalIgnoreCase); }
          // Rows arrive ordered by column, then key count, so comparing with the last kept column
          // keeps only the first qualifying index per column, the one with fewest keys.
          if(!b || (column == keycol)) { continue; } column = keycol;
          rec = new recSysTableIndex();
          rec.ID = i;
          rec.Name = indname;
          rec.Column = keycol;
          list.Add(rec);
        }
      }
      return list.ToArray();
    }
  }
}
