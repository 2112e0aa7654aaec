/*
 * Reads login-role rows into dorSysLoginRole records, each holding the row ID and the manager and
 * POS role IDs read from that row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace MELDADEX.APP.DB
{

    [Serializable()]
    public class dorSysLoginRole : dorObject
    {
        public int LoginID { get; set; } //Login表的外键ID

        public int ID { get; set; }      //角色ID,或者当角色为Nil时（即无角色时）可以自定义一个ID
        public Int32 ManagerRoleId { get; set; }
        public Int32 PosRoleId { get; set; }
    }


    public class doSysLoginRole : doBase
    {
        public const string TABLE_NAME = "MELDADEX_LoginRole";

        SqlCommand select;
        SqlCommand update;

        public static dorSysLoginRole[] Select(SqlDatabaseScope scope, int loginID)
        {
            List<dorSysLoginRole> records = new List<dorSysLoginRole>();
            SqlCommand command = scope.Database.GetSqlStringCommand(@"Select 
           id, ManagerRoleId,PosRoleId FROM MELDADEX_LoginRole ");
            if (loginID != 0)
            {
                command.CommandText += " WHERE CashierId = @ID";
                scope.Database.AddParameter(command, "@ID", loginID);
            }
            dorSysLoginRole record;

            using (SmartDataReader smartReader
                               = new SmartDataReader(scope.ExecuteReader(command), TABLE_NAME))
            {
                while (smartReader.Read())
                {
                    record = new dorSysLoginRole();
                    record.ID = smartReader.GetInt32("id");
                    record.LoginID = loginID;
                    record.ManagerRoleId = smartReader.GetInt32("ManagerRoleId");
                    record.PosRoleId = smartReader.GetInt32("PosRoleId");
                    //将读取的角色保存在记录里，记录里就包含面单的全部角色
                    records.Add(record);
                }
            }
            return records.ToArray();
        }

        /// <summary>
        /// Returns the fixed table name; doSysAppRole.Delete uses it to remove the links of a
        /// deleted role.
        /// </summary>
        public static string GetTableName(SqlDatabaseScope scope)
        {
            return TABLE_NAME;
        }
    }
}
