/*
 * Reads and changes which registers are assigned to an application key: perpetual assignments live
 * in RR_AppTerminal and subscription ones in MELDADEX_SubscriptionTerminal. Four designer-built
 * SqlCommand fields hold fixed statements for creating the table, selecting, inserting and
 * deleting. Each method that uses one first points it at the caller's connection or transaction
 * and fills its parameters, so the connection built in InitializeComponent is replaced before any
 * run. Other methods build their SQL at call time. Write methods take a SqlTransaction and run on
 * its connection, leaving opening, commit and rollback to the caller.
 */
using System;
using System.Data.SqlClient;
using System.Data;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
namespace MELDADEX.APP.DB
{
    public class commandTerminal : System.ComponentModel.Component
    {
        /// <summary>
        /// Holds the count from the last DeleteTerminals run; it is overwritten on every call.
        /// </summary>
        private int rows=0; 
        private const string RR_App_Terminal = "RR_AppTerminal";
        private System.ComponentModel.IContainer components;
        private System.Data.SqlClient.SqlConnection sqlconTerminalData;
        private System.Data.SqlClient.SqlCommand sqlGetTerminalCommand;
        private System.Data.SqlClient.SqlCommand sqlCreateTerminalCommand;
        private System.Data.SqlClient.SqlCommand sqlCreateTerminalTableCommand;
        private System.Data.SqlClient.SqlCommand sqlDeleteTerminalCommand;


        public commandTerminal()
        {
            this.InitializeComponent();

        }

        public commandTerminal(System.ComponentModel.IContainer container)
        {
            // Registering with the container makes the container dispose this component with
            // itself.
            container.Add(this);
            this.InitializeComponent();
        }

        

        public bool CheckTable(System.Data.SqlClient.SqlConnection con, string strTableName)
        {
            // QUOTENAME brackets the name, so "RR_AppTerminal" is looked up as
            // [dbo].[RR_AppTerminal]; only user tables count, so a view of that name returns
            // false.
            SqlCommand cmd = new SqlCommand("SELECT * FROM dbo.sysobjects WHERE id = object_id(N'[dbo].' + QUOTENAME(@TableName)) AND OBJECTPROPERTY(id, N'IsUserTable') = 1 ", con);
            // A null name is sent as an empty string rather than as a database NULL.
            cmd.Parameters.AddWithValue("@TableName", strTableName ?? string.Empty);
            SqlDataReader dr = cmd.ExecuteReader();

            if (dr.HasRows == false)
            {
                dr.Close();

                return false;
            }
            else
            {
                dr.Close();
                return true;
            }
        }

        public void CreateRR_AppTerminal(System.Data.SqlClient.SqlConnection con)
        {
            // Needs an open connection; the table definition comes from the embedded resource
            // text.
            sqlCreateTerminalTableCommand.Connection = con;
            sqlCreateTerminalTableCommand.ExecuteNonQuery();
        }


        public System.Data.DataSet GetTerminals(System.Data.SqlClient.SqlConnection cn, int AppId)
        {
            sqlGetTerminalCommand.Connection = cn;
            SqlDataAdapter sqlda = new SqlDataAdapter(sqlGetTerminalCommand);
            // The shared command keeps this value until the next call sets it again.
            sqlGetTerminalCommand.Parameters["@AppId"].Value = AppId;
            DataSet dstTerminals = new DataSet();
            sqlda.Fill(dstTerminals);

            return dstTerminals;

        }

        public int InsertTerminal(System.Data.SqlClient.SqlTransaction tran, int AppId, int RegisterId)
        {

            sqlCreateTerminalCommand.Connection = tran.Connection;
            sqlCreateTerminalCommand.Transaction = tran;

            sqlCreateTerminalCommand.Parameters["@AppId"].Value = AppId;
            sqlCreateTerminalCommand.Parameters["@RegisterId"].Value = RegisterId;
            // The stored time is the local clock of the machine running this code, not the
            // server's.
            sqlCreateTerminalCommand.Parameters["@LastUpdated"].Value = DateTime.Now;

            // The batch ends in SELECT SCOPE_IDENTITY(), so the scalar is the new row's identity,
            // which SQL Server returns as a decimal and Convert turns into an int.
            return Convert.ToInt32(sqlCreateTerminalCommand.ExecuteScalar());

        }

        public int DeleteTerminals(System.Data.SqlClient.SqlTransaction tran, int AppId,bool IsSubscriptionLicense,string subscriptionKey)
        {
            sqlDeleteTerminalCommand.Connection = tran.Connection;
            sqlDeleteTerminalCommand.Transaction = tran;

            sqlDeleteTerminalCommand.Parameters["@AppId"].Value = AppId;

            // Only RR_AppTerminal rows for the key are removed here; the returned count covers
            // that table alone.
            rows = sqlDeleteTerminalCommand.ExecuteNonQuery();

            if (!IsSubscriptionLicense)
            {

            SqlCommand Cmd= new SqlCommand("DELETE FROM RR_AppTerminal WHERE(AppId = @AppId)",tran.Connection);
            Cmd.Transaction = tran;

            Cmd.Parameters.AddWithValue("@AppID",AppId);
            }
            return rows;
        }

        public DataSet GetALLTerminals(SqlConnection con,int appID)
        {
            // The subscription half is unioned in only when MELDADEX_SubscriptionTerminal exists,
            // so the query also runs on databases without it.
            SqlCommand cmd = new SqlCommand("select count(*) from dbo.sysobjects where id=object_id(N'[MELDADEX_SubscriptionTerminal]') \r\n                and objectproperty(id,N'IsUserTable') = 1 ", con);
            // Lists every Register row, left-joined to the key's terminals. A register with no
            // terminal gets ID 0, OldValue and Select 0, a null License Type, SubscriptionID 0 and
            // Code ''; an assigned one gets 1 in both flags and 'Subscription' or 'Perpetual' by
            // which ID is above 0. {0} takes the inner terminal query.
            string strSqlCommandStatementTerminal = "SELECT ISNull([A].[ID],0) AS [ID],CASE WHEN A.RegisterID!=0 THEN 1 ELSE 0 END AS [OldValue],\r\n                    CASE WHEN A.RegisterID!=0 THEN 1 ELSE 0 END AS [Select],[R].[ID] AS [RegisterID],R.[Number],\r\n                    [R].[Description],CASE WHEN [A].[SubscriptionID]>0 THEN 'Subscription' WHEN\r\n                    A.RegisterID>0 THEN 'Perpetual' ELSE NULL END AS [License Type],''  AS [Expiry],\r\n                    ISNULL([A].[SubscriptionID],0) AS [SubscriptionID],ISNULL([A].[Code],'') AS [Code] FROM \r\n                    [Register] [R] LEFT OUTER JOIN ({0})A ON [R].[ID]=[A].[RegisterID]";

            // Perpetual rows carry SubscriptionID 0, which is what lets RemoveTerminals route them
            // back to RR_AppTerminal.
            string strSqlTerminalCommandStatement = "SELECT [RR_AppTerminal].[ID],0 AS SubscriptionID,AppID,RegisterID,[RR_AppKey].[Code] FROM [RR_AppTerminal] \r\n                    INNER JOIN [RR_AppKey] ON [RR_AppKey].[ID]=[RR_AppTerminal].[AppID]\r\n                    WHERE AppID=@AppID";

            if (Convert.ToInt32(cmd.ExecuteScalar())>0)
            {
                strSqlTerminalCommandStatement += " UNION \r\n            SELECT [MELDADEX_SubscriptionTerminal].[ID], SubscriptionID, AppID, RegisterID,[MELDADEX_Subscription].[Code] FROM [MELDADEX_SubscriptionTerminal] \r\n            INNER JOIN [MELDADEX_Subscription] ON [MELDADEX_Subscription].[ID]=[MELDADEX_SubscriptionTerminal].[SubscriptionID]\r\n            WHERE AppID = @AppID";

            }

            SqlCommand cmmnd = new SqlCommand(string.Format(strSqlCommandStatementTerminal, strSqlTerminalCommandStatement), con);
            // One parameter serves both halves of the UNION because they share the @AppID name.
            cmmnd.Parameters.AddWithValue("@AppID",appID);

            SqlDataAdapter sqlda = new SqlDataAdapter(cmmnd);

            DataSet dst = new DataSet();
            sqlda.Fill(dst);
            return dst;
        }

        public void AddTerminals(SqlTransaction tran, int appID, int subscriptionId, List<int> addedTerminals)
        {
            string terminalTable;
            string strSelect = null;

            foreach (int terminalID in addedTerminals)
            {
                if (strSelect != null)
                {
                    strSelect += " UNION ";
                }

                // Example: appID 5, subscriptionId 0 and terminals [3, 7] give "SELECT 5 AS
                // [AppID],3 AS [RegisterID]  UNION SELECT 5 AS [AppID],7 AS [RegisterID] ". UNION
                // drops duplicate rows, so a register listed twice is inserted once.
                strSelect += string.Format("SELECT {0} AS [AppID],{1} AS [RegisterID] {2}", appID, terminalID, subscriptionId > 0 ? string.Format(",{0} AS [SubscriptionID]", subscriptionId) : String.Empty);
            }

            // A subscription ID above 0 sends the rows to the subscription table and adds the
            // SubscriptionID column to both the column list and each SELECT.
            terminalTable = subscriptionId > 0 ? "[meldadex_SubscriptionTerminal]" : "[RR_AppTerminal]";
            SqlCommand cmd = new SqlCommand("INSERT INTO " + terminalTable + "([AppID],[RegisterID]" + (subscriptionId > 0 ? ",[SubscriptionID]" : String.Empty) + ")\r\n               " + strSelect, tran.Connection);
            cmd.Transaction = tran;

            cmd.ExecuteNonQuery();
        }


        /// <summary>
        /// Each tuple is (SubscriptionID, row ID) as returned by GetALLTerminals. An Item1 of 0
        /// deletes from RR_AppTerminal and above 0 from MELDADEX_SubscriptionTerminal. A negative
        /// Item1 matches neither and is left.
        /// </summary>
        public void RemoveTerminals(System.Data.SqlClient.SqlTransaction tran,int number, List<Tuple<int, int>> removedTerminals)
        {
            // Item2 values are joined straight into the IN list, so they must be the integer row
            // IDs from GetALLTerminals.
            var removedSub = removedTerminals.Where(a => a.Item1 == 0);

            if (removedSub.Count() > 0)
            {
                SqlCommand cmd_da = new SqlCommand("DELETE FROM [RR_AppTerminal] WHERE [ID] \r\n                IN(" + string.Join(",", removedSub.Select(a => a.Item2)) + ")", tran.Connection);
                cmd_da.Transaction = tran;
                cmd_da.ExecuteNonQuery();
            }

            var removedRma = removedTerminals.Where(a => a.Item1 > 0);

            if(removedRma.Count()>0)
            {
                SqlCommand cmd_da = new SqlCommand("DELETE FROM [MELDADEX_SubscriptionTerminal] WHERE [ID] \r\n                IN(" + string.Join(",", removedRma.Select(a => a.Item2)) + ")", tran.Connection);
                cmd_da.Transaction = tran;
                cmd_da.ExecuteNonQuery();
            }
        }


        public int GetSubscriptionIDByLicenseKey(System.Data.SqlClient.SqlTransaction tran, string licenseKey, int appID)
        {
            SqlCommand cmd= new SqlCommand("SELECT ID FROM [MELDADEX_Subscription]\r\n            WHERE [Product_ID]=@AppID AND [Code]=@Code", tran.Connection);
            cmd.Transaction = tran;
            cmd.Parameters.AddWithValue("@AppID", appID);
            cmd.Parameters.AddWithValue("@Code", licenseKey);

            // ExecuteScalar returns null when no subscription matches the product and code, and
            // Convert.ToInt32(null) gives 0, so 0 means not found.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }




        #region Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the default connection and the four reusable commands; the select and
        /// create-table statements are read from the class's resources.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(commandTerminal));
            this.sqlconTerminalData = new System.Data.SqlClient.SqlConnection();
            this.sqlGetTerminalCommand = new System.Data.SqlClient.SqlCommand();
            this.sqlCreateTerminalCommand = new System.Data.SqlClient.SqlCommand();
            this.sqlDeleteTerminalCommand = new System.Data.SqlClient.SqlCommand();
            this.sqlCreateTerminalTableCommand = new System.Data.SqlClient.SqlCommand();
            // 
            // sqlconTerminalData
            // 
            this.sqlconTerminalData.ConnectionString = "Data Source=sqlhost.example\\SQL12;Initial Catalog=MELDADEXTest;User ID=sa";
            this.sqlconTerminalData.FireInfoMessageEventOnUserErrors = false;
            // 
            // sqlGetTerminalCommand
            // 
            this.sqlGetTerminalCommand.CommandText = resources.GetString("cmdSelectTerminals.CommandText");
            this.sqlGetTerminalCommand.Connection = this.sqlconTerminalData;
            this.sqlGetTerminalCommand.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
            new System.Data.SqlClient.SqlParameter("@AppId", System.Data.SqlDbType.Int, 4, "AppId")});
            // 
            // sqlCreateTerminalCommand
            // 
            this.sqlCreateTerminalCommand.CommandText = "INSERT INTO RR_AppTerminal\r\n                         (AppId, RegisterId, LastUpdate" +
    "d)\r\nVALUES        (@AppId,@RegisterId,@LastUpdated); SELECT SCOPE_IDENTITY()";
            this.sqlCreateTerminalCommand.Connection = this.sqlconTerminalData;
            this.sqlCreateTerminalCommand.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
            new System.Data.SqlClient.SqlParameter("@AppId", System.Data.SqlDbType.Int, 4, "AppId"),
            new System.Data.SqlClient.SqlParameter("@RegisterId", System.Data.SqlDbType.Int, 4, "RegisterId"),
            new System.Data.SqlClient.SqlParameter("@LastUpdated", System.Data.SqlDbType.DateTime, 8, "LastUpdated")});
            // 
            // sqlDeleteTerminalCommand
            // 
            this.sqlDeleteTerminalCommand.CommandText = "DELETE FROM RR_AppTerminal\r\nWHERE        (AppId = @AppId)";
            this.sqlDeleteTerminalCommand.Connection = this.sqlconTerminalData;
            this.sqlDeleteTerminalCommand.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
            new System.Data.SqlClient.SqlParameter("@AppId", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.Input, false, ((byte)(0)), ((byte)(0)), "AppId", System.Data.DataRowVersion.Original, null)});
            // 
            // sqlCreateTerminalTableCommand
            // 
            this.sqlCreateTerminalTableCommand.CommandText = resources.GetString("cmdCreateAppTerminal.CommandText");
            this.sqlCreateTerminalTableCommand.Connection = this.sqlconTerminalData;
        }
        #endregion
    }
}
