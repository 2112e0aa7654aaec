/*
 * Exercises commandTerminal register licensing and CommandApplication.UpdateTimeCard over a raw
 * SqlConnection rather than a library scope. Store() seeds three registers, app key 5 and a
 * subscription for product 5. RegisterLicensing creates RR_AppTerminal, assigns registers inside
 * transactions, reads them back through GetTerminals and GetALLTerminals, then removes them. It
 * finally drops MELDADEX_SubscriptionTerminal to show AddTerminals assigning a perpetual licence.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using MELDADEX.APP.DB;
using Xunit;

public class TerminalTests
{
    static SqlDatabase Store()
    {
        var db = StandIn.Database();
        db.ExecuteNonQuery(CommandType.Text, "INSERT INTO Register (Number, Description) VALUES (1, 'Front'); INSERT INTO Register (Number, Description) VALUES (2, 'Back'); " +
            "INSERT INTO Register (Number, Description) VALUES (3, 'Bar'); INSERT INTO RR_AppKey (ID, Code) VALUES (5, 'KEY-5'); " +
            "INSERT INTO MELDADEX_Subscription (Product_ID, Code) VALUES (5, 'SUB-1')");
        return db;
    }

    [Fact]
    public void RegisterLicensing()
    {
        var db = Store();
        var terminal = new commandTerminal();
        using (var cn = new SqlConnection(db.ConnectionString))
        {
            cn.Open();
            // RR_AppTerminal is not in the schema, so it must exist before any other terminal
            // call.
            terminal.CreateRR_AppTerminal(cn);
            Assert.True(terminal.CheckTable(cn, "RR_AppTerminal"));
            using (var tran = cn.BeginTransaction())
            {
                terminal.InsertTerminal(tran, 5, 1);
                // The key resolves to subscription ID 1 only for product 5; for product 6 it
                // returns 0.
                Assert.Equal(1, terminal.GetSubscriptionIDByLicenseKey(tran, "SUB-1", 5));
                Assert.Equal(0, terminal.GetSubscriptionIDByLicenseKey(tran, "SUB-1", 6));
                // Register 2 is assigned under subscription 1, while register 1 was inserted
                // without one.
                terminal.AddTerminals(tran, 5, 1, new List<int> { 2 });
                tran.Commit();
            }
            // GetTerminals returns only register 1, not the subscription-assigned register 2.
            Assert.Equal(1, Assert.Single(terminal.GetTerminals(cn, 5).Tables[0].AsEnumerable()).Field<int>("RegisterID"));

            var all = terminal.GetALLTerminals(cn, 5).Tables[0].AsEnumerable().ToDictionary(r => r.Field<int>("RegisterID"));
            Assert.Equal(3, all.Count);
            // GetALLTerminals lists every register: register 1 as Perpetual with the app key code
            // and Select 1, and register 2 as Subscription with SUB-1.
            Assert.Equal(("Perpetual", "KEY-5", 1), (all[1].Field<string>("License Type"), all[1].Field<string>("Code"), all[1].Field<int>("Select")));
            Assert.Equal(("Subscription", "SUB-1", 1), (all[2].Field<string>("License Type"), all[2].Field<string>("Code"), all[2].Field<int>("SubscriptionID")));
            // Unassigned register 3 reads ID 0, a null License Type and an empty Code.
            Assert.Equal((0, (string)null, ""), (all[3].Field<int>("ID"), all[3].Field<string>("License Type"), all[3].Field<string>("Code")));

            using (var tran = cn.BeginTransaction())
            {
                // The tuple pairs subscription 1 with register 2's terminal row ID.
                terminal.RemoveTerminals(tran, 0, new List<Tuple<int, int>> { Tuple.Create(1, all[2].Field<int>("ID")) });
                terminal.AddTerminals(tran, 5, 0, new List<int> { 3, 3 });
                // DeleteTerminals reports 2 rows removed, and afterward every register reads ID 0.
                Assert.Equal(2, terminal.DeleteTerminals(tran, 5, false, null));
                tran.Commit();
            }
            Assert.All(terminal.GetALLTerminals(cn, 5).Tables[0].AsEnumerable(), r => Assert.Equal(0, r.Field<int>("ID")));

            new SqlCommand("DROP TABLE MELDADEX_SubscriptionTerminal", cn).ExecuteNonQuery();
            using (var tran = cn.BeginTransaction())
            {
                // AddTerminals succeeds without the subscription table, and register 2 comes back
                // Perpetual.
                terminal.AddTerminals(tran, 5, 0, new List<int> { 2 });
                tran.Commit();
            }
            Assert.Equal("Perpetual", terminal.GetALLTerminals(cn, 5).Tables[0].AsEnumerable().Single(r => r.Field<int>("RegisterID") == 2).Field<string>("License Type"));
        }
    }

    [Fact]
    public void UpdateTimeCardClosesTheLastCard()
    {
        var db = StandIn.Database();
        // Cashier 7 gets an old card and a card opened now, with the newer card having the larger
        // ID.
        db.ExecuteNonQuery(CommandType.Text, "INSERT INTO TimeCard (CashierID, TimeIn) VALUES (7, '2026-01-01 08:00:00'); INSERT INTO TimeCard (CashierID, TimeIn) VALUES (7, GETDATE())");
        using (var cn = new SqlConnection(db.ConnectionString))
        {
            cn.Open();
            // Cashier 7 returns 2, while a cashier with no card throws InvalidCastException
            // instead of returning 0.
            Assert.Equal(2, new CommandApplication().UpdateTimeCard(cn, 7));
            Assert.Throws<InvalidCastException>(() => new CommandApplication().UpdateTimeCard(cn, 8));
        }
        var rows = db.ExecuteDataSet(db.GetSqlStringCommand("SELECT TimeOut, Hours FROM TimeCard ORDER BY ID")).Tables[0].Rows;
        // Only the latest card is closed: the old one keeps a null TimeOut.
        Assert.Equal(DBNull.Value, rows[0]["TimeOut"]);
        Assert.InRange((DateTime)rows[1]["TimeOut"], DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        // The closed card's TimeOut is now and its Hours is 0.0.
        Assert.Equal(0.0, (double)rows[1]["Hours"]);
    }
}
