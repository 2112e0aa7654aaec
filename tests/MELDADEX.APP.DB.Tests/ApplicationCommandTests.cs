using System;
using System.Data;
using System.Data.SqlClient;
using MELDADEX.APP.DB;
using Xunit;

public class ApplicationCommandTests
{
    [Fact]
    public void TimeCardById()
    {
        var db = StandIn.Database();
        // Two rows are inserted, so the second one, for cashier 8, is expected to have ID 2.
        db.ExecuteNonQuery(CommandType.Text, "INSERT INTO TimeCard (CashierID, TimeIn) VALUES (7, '2026-01-02 08:00:00'); INSERT INTO TimeCard (CashierID, TimeIn) VALUES (8, '2026-01-02 09:30:00')");
        using (var cn = new SqlConnection(db.ConnectionString))
        {
            cn.Open();
            var row = new CommandApplication().SelectFromTimeCard(cn, 2).Tables[0].Rows[0];
            Assert.Equal(8, row["CashierID"]);
            Assert.Equal(new DateTime(2026, 1, 2, 9, 30, 0), row["TimeIn"]);
            // An ID with no row still returns a table whose ID column is typed int.
            Assert.Equal(typeof(int), new CommandApplication().SelectFromTimeCard(cn, 99).Tables[0].Columns["ID"].DataType);
        }
    }

    [Fact]
    public void ImportCustomerWithinATransaction()
    {
        var db = StandIn.Database();
        var app = new CommandApplication();
        using (var cn = new SqlConnection(db.ConnectionString))
        {
            cn.Open();
            using (var tran = cn.BeginTransaction())
            {
                // A rolled-back insert must leave no import customer, which proves the insert runs
                // inside the given transaction.
                app.InsertImportCustomer(tran);
                tran.Rollback();
            }
            Assert.Empty(app.GetImportCustomers(cn).Tables[0].Rows);

            using (var tran = cn.BeginTransaction())
            {
                app.InsertImportCustomer(tran);
                tran.Commit();
            }
            var row = app.GetImportCustomers(cn).Tables[0].Rows[0];
            Assert.Equal((1020, 1006, "customer import"), ((int)row["AppID"], (int)row["ID"], (string)row["Text"]));
            // DBTimeStamp comes back as SQL Server's 8-byte rowversion value.
            Assert.Equal(8, ((byte[])row["DBTimeStamp"]).Length);
        }
    }
}
