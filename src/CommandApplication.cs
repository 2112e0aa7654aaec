/*
 * Wraps a fixed set of SQL Server commands that InitializeComponent builds. Each public method
 * first points its command at the connection or transaction the caller passes in, so the designer
 * connection is only a default. ValidateRoleMember runs two queries, one after the other, to get
 * db_owner membership and the current user name. The import methods read and insert a fixed
 * RR_Application row. The time-card methods replace their designer commands with new ones on every
 * call.
 */
namespace MELDADEX.APP.DB
{
  using System;
  using System.Data;
  using System.Data.SqlClient;
  using System.Data.Common;
  using System.ComponentModel;

  public class CommandApplication : System.ComponentModel.Component
  {
    ///This Call is required by the [Designer].
    public CommandApplication()
    {
      ///This call is required by the [Designer].
      InitializeComponent();
    }

    public CommandApplication(System.ComponentModel.IContainer container)
    {
      // The component is added to the container before InitializeComponent runs, and a null
      // container throws at this call.
      container.Add(this);
      InitializeComponent();
    }

    // Component overrides dispose to clean up the component list.
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
        components.Dispose();

      base.Dispose(disposing);
    }

    public Tuple<int,string> ValidateRoleMember(SqlConnection con)
    {
      string  nvUserName="";
      // Defaults to 1, so a query that returns no row counts as membership; when several rows come
      // back, the last one read wins.
      int ownerMember = 1;
      cmdValidateRoleMember.Connection = con;
      // Each reader is disposed before the next command runs on the same connection, which a
      // connection without multiple active result sets requires.
      using (SqlDataReader reader = cmdValidateRoleMember.ExecuteReader())
      {
          while (reader.Read())
          {
             ownerMember = reader.GetInt32(0);
          }
      }

      cmdValidateCurrentUser.Connection = con;
      using (SqlDataReader reader = cmdValidateCurrentUser.ExecuteReader())
      {
        while (reader.Read())
        {
          nvUserName = reader.GetString(0);
        }
      }

      return new Tuple<int, string>(ownerMember,nvUserName);

    }
    public DataSet GetImportCustomers(SqlConnection cn)
    {
      cmd_ImportCustomers.Connection = cn;
      SqlDataAdapter da = new SqlDataAdapter(cmd_ImportCustomers);
      DataSet ds = new DataSet();
      da.Fill(ds);
      return ds;
    }

    public int InsertImportCustomer(SqlTransaction tran)
    {
      // Both Connection and Transaction are set, so the insert joins the caller's transaction and
      // commits or rolls back with it.
      this.cmd_InsertImportCustomer.Connection = tran.Connection;
      this.cmd_InsertImportCustomer.Transaction = tran;

      this.cmd_InsertImportCustomer.Parameters["@AppID"].Value = 1020;
      this.cmd_InsertImportCustomer.Parameters["@ID"].Value = 1006;
      this.cmd_InsertImportCustomer.Parameters["@Text"].Value = "customer import";

      // Returns the number of rows affected, normally 1.
      return this.cmd_InsertImportCustomer.ExecuteNonQuery();

    }

    public DataSet SelectFromTimeCard(SqlConnection con, int timeCardId)
    {

      DataSet dataset = new DataSet();

      // The new command has only @ID, so the @CashierID parameter from the designer version is not
      // carried over.
      cmdSelectFromTimeCard = new SqlCommand("SELECT TOP 1 *\r\n" +
              "            FROM TimeCard WHERE (ID = @ID)", con);
      cmdSelectFromTimeCard.Connection = con;
      cmdSelectFromTimeCard.Parameters.AddWithValue("@ID", timeCardId);
      SqlDataAdapter da = new SqlDataAdapter(cmdSelectFromTimeCard);
      da.Fill(dataset);
      return dataset;

    }

    public int UpdateTimeCard(SqlConnection con, int cashierId)
    {

      // Closes the cashier's time card with the highest ID, storing minutes divided by 60.0, so 90
      // minutes gives 1.5 hours. If the cashier has no card, the final SELECT yields NULL, and
      // Convert.ToInt32 throws on that DBNull.
      cmdUpdateTimeCard = new SqlCommand(@"Declare @TimeCardID  int Set @TimeCardID =(SELECT MAX(ID)
            FROM TimeCard WHERE (CashierID = @CashierID));
            UPDATE TimeCard SET TimeOut = GETDATE(), Hours = DATEDIFF(mi, TimeIn, GETDATE()) / 60.0
            WHERE (ID =@TimeCardID );SELECT @TimeCardID ");
      cmdUpdateTimeCard.Connection = con;
      cmdUpdateTimeCard.Parameters.AddWithValue("@CashierID", cashierId);
      return Convert.ToInt32(cmdUpdateTimeCard.ExecuteScalar());


    }
    #region Component Designer generated code
    /// Required by the Component Designer
    private System.ComponentModel.IContainer components = null;

    // NOTE: The following procedure is required by the [Designer]
    // It can be modified using the [Designer].
    // Do not modify it using the code editor.
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(CommandApplication));
      this.con = new SqlConnection();
      this.cmd_ImportCustomers = new SqlCommand();
      this.cmd_InsertImportCustomer = new SqlCommand();
      this.cmdSelectFromTimeCard = new SqlCommand();
      this.cmdUpdateTimeCard = new SqlCommand();
      this.cmdValidateRoleMember = new SqlCommand();
      this.cmdValidateCurrentUser = new SqlCommand();
      // 
      // con
      // 
      this.con.ConnectionString = "Data Source=.;Initial Catalog=Rmhc_Store1;Integrated Security=True";
      this.con.FireInfoMessageEventOnUserErrors = false;
      // 
      // cmd_ImportCustomers
      // 
      this.cmd_ImportCustomers.CommandText = "SELECT        AppID, ID, Text, Data, DBTimeStamp, StoreVersion\r\nFROM            RR_Application\r\nWHERE        (ID = 1006)";
      this.cmd_ImportCustomers.Connection = this.con;
      // 
      // cmd_InsertImportCustomer
      // 
      this.cmd_InsertImportCustomer.CommandText = "INSERT INTO RR_Application\r\n                         (AppID, ID, Text)\r\nVALUES        (@AppID,@ID,@Text)";
      this.cmd_InsertImportCustomer.Connection = this.con;
      this.cmd_InsertImportCustomer.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
            new System.Data.SqlClient.SqlParameter("@AppID", System.Data.SqlDbType.Int, 4, "AppID"),
            new System.Data.SqlClient.SqlParameter("@ID", System.Data.SqlDbType.Int, 4, "ID"),
            new System.Data.SqlClient.SqlParameter("@Text", System.Data.SqlDbType.NVarChar, 50, "Text")});
      // 
      // cmdSelectFromTimeCard
      // 
      this.cmdSelectFromTimeCard.CommandText = resources.GetString("cmdSelectFromTimeCard.CommandText");
      this.cmdSelectFromTimeCard.Connection = this.con;
      this.cmdSelectFromTimeCard.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
            new System.Data.SqlClient.SqlParameter("@CashierID", System.Data.SqlDbType.Int, 4, "CashierID")});
      // 
      // cmdUpdateTimeCard
      // 
      this.cmdUpdateTimeCard.CommandText = resources.GetString("cmdUpdateTimeCard.CommandText");
      this.cmdUpdateTimeCard.Connection = this.con;
      this.cmdUpdateTimeCard.Parameters.AddRange(new System.Data.SqlClient.SqlParameter[] {
            new System.Data.SqlClient.SqlParameter("@CashierID", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.Input, false, ((byte)(0)), ((byte)(0)), "CashierID", System.Data.DataRowVersion.Original, null)});
      // 
      // cmdValidateRoleMember
      // 
      this.cmdValidateRoleMember.CommandText = "SELECT        IS_ROLEMEMBER(\'db_owner\') AS roleMember";
      this.cmdValidateRoleMember.Connection = this.con;
      // 
      // cmdValidateCurrentUser
      // 
      this.cmdValidateCurrentUser.CommandText = "SELECT        CURRENT_USER AS currUser";
      this.cmdValidateCurrentUser.Connection = this.con;
    }
    #endregion

    /// <summary>
    /// Holds only the designer connection string; every method sets its command's Connection again
    /// before executing.
    /// </summary>
    private SqlConnection con;
    private SqlCommand cmd_ImportCustomers;
    private SqlCommand cmd_InsertImportCustomer;
    private SqlCommand cmdSelectFromTimeCard;
    private SqlCommand cmdUpdateTimeCard;
    private SqlCommand cmdValidateRoleMember;
    private SqlCommand cmdValidateCurrentUser;
  }
}
