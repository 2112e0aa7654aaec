/*
 * Reads the database server's current date and time with SELECT GETDATE(), through the scope's
 * connection when it holds one.
 */
using System;
using System.Data.SqlClient;

namespace MELDADEX.APP.DB
{
    public class doSysInformation : doBase
    {
        #region DoMethods

        public static DateTime GetCurrentDate(SqlDatabaseScope scope)
        {
            SqlCommand command = scope.Database.GetSqlStringCommand("SELECT GETDATE()");
            return Convert.ToDateTime(scope.ExecuteScalar(command));
        }
        
        #endregion
    }
}
