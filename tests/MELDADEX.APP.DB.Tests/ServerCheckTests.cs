/*
 * Runs the Helper server and schema checks against a fresh catalog that StandIn.Database() loads
 * with the library's Schema.sql. The checks cover connection and table probes, server version,
 * role membership, store-database detection, number-series allocation and temp tables. Each test
 * builds its own catalog, so tests share no rows. The number-series and temp-table tests work
 * inside a scope from CreateScope(true), and only the number-series test commits before reading
 * back.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using MELDADEX.APP.DB;
using Xunit;

public class ServerCheckTests
{
    [Fact]
    public void ConnectionChecks()
    {
        var db = StandIn.Database();
        // Passing a table name makes CheckConnection also probe that table, and it returns true
        // while the table exists.
        Assert.True(Helper.CheckConnection(db.ConnectionString));
        Assert.True(Helper.CheckConnection(db.ConnectionString, "RR_AppData"));
        // TestConnection returns a version string whose major part is 9 here, matching the SQL2005
        // flag asserted next.
        Assert.Equal(9, new Version(Helper.TestConnection(db.ConnectionString)).Major);
        Assert.True(db.SQL2005);
        // A missing table comes back as a SqlException rather than as false, so callers must catch
        // it.
        Assert.Throws<SqlException>(() => Helper.CheckConnection(db.ConnectionString, "NoSuchTable"));
        // An empty table name is rejected outright with ArgumentNullException instead of being
        // skipped.
        Assert.Throws<ArgumentNullException>(() => Helper.TestConnection(db.ConnectionString, ""));
    }

    [Fact]
    public void RoleMembership()
    {
        var catalog = StandIn.NewCatalog();
        // The default "sa" login passes the role check even on an empty catalog, while "clerk"
        // fails with a plain Exception whose message quotes the login in single quotes.
        Assert.True(Helper.ValidateRoleMember(StandIn.ConnectionString(catalog)));
        var ex = Assert.Throws<Exception>(() => Helper.ValidateRoleMember(StandIn.ConnectionString(catalog, "clerk")));
        Assert.Contains("'clerk'", ex.Message);
    }

    [Fact]
    public void StoreDatabaseCheck()
    {
        var db = StandIn.Database();
        // CheckDatabase is true for the full schema, false once an extra ItemDynamic table exists,
        // still false after both ItemDynamic and Item are dropped, and false on an empty catalog.
        Assert.True(Helper.CheckDatabase(db.ConnectionString));
        db.ExecuteNonQuery(CommandType.Text, "CREATE TABLE ItemDynamic (ID int)");
        Assert.False(Helper.CheckDatabase(db.ConnectionString));
        db.ExecuteNonQuery(CommandType.Text, "DROP TABLE ItemDynamic; DROP TABLE Item");
        Assert.False(Helper.CheckDatabase(db.ConnectionString));
        Assert.False(Helper.CheckDatabase(StandIn.ConnectionString(StandIn.NewCatalog())));
    }

    [Fact]
    public void TableChecks()
    {
        var db = StandIn.Database();
        Assert.True(Helper.TableExists(db.DefaultScope, "RR_AppData"));
        // Table lookup ignores case, and RR_AppTerminal is absent until CreateRR_AppTerminal
        // builds it.
        Assert.True(Helper.TableExists(db.DefaultScope, "rr_appdata"));
        Assert.False(Helper.TableExists(db.DefaultScope, "RR_AppTerminal"));
        using (var cn = new SqlConnection(db.ConnectionString))
        {
            cn.Open();
            var terminal = new commandTerminal();
            Assert.True(terminal.CheckTable(cn, "Register"));
            Assert.True(terminal.CheckTable(cn, "register"));
            // CheckTable matches bare table names only: a schema-qualified name and null both
            // return false without throwing.
            Assert.False(terminal.CheckTable(cn, "dbo.Register"));
            Assert.False(terminal.CheckTable(cn, null));
        }
    }

    [Fact]
    public void NumberSeries()
    {
        var db = StandIn.Database();
        // Series 1 has the prefix "INV " with a trailing space, 5 digits and LastUsed 41; series 2
        // is inactive.
        db.ExecuteNonQuery(CommandType.Text, "INSERT INTO RR_NumberSeries (Prefix, NoOfDigit, LastUsed) VALUES ('INV ', 5, 41); INSERT INTO RR_NumberSeries (Prefix, NoOfDigit, Inactive) VALUES ('X', 3, 1)");
        using (var scope = db.CreateScope(true))
        {
            // Here 41 becomes 42, is padded to "00042" and follows the prefix with its trailing
            // space dropped, giving "INV00042".
            Assert.Equal("INV00042", Helper.GetNextNumber(scope, 1));
            // An inactive series and an ID with no row both yield null rather than a number.
            Assert.Null(Helper.GetNextNumber(scope, 2));
            Assert.Null(Helper.GetNextNumber(scope, 0));
            scope.Commit();
        }
        // The increment reaches the table only because the scope was committed.
        Assert.Equal(42, Convert.ToInt32(db.ExecuteScalar(CommandType.Text, "SELECT LastUsed FROM RR_NumberSeries WHERE ID = 1")));
    }

    [Fact]
    public void TempTables()
    {
        var db = StandIn.Database();
        using (var scope = db.CreateScope(true))
        {
            Helper.CreateTempTable(scope, "Ids");
            scope.ExecuteNonQuery(CommandType.Text, "INSERT INTO #Ids (ID) VALUES (1)");
            // Calling CreateTempTable on an existing #Ids leaves it empty, so the earlier row is
            // lost.
            Helper.CreateTempTable(scope, "Ids");
            Assert.Equal(0, Convert.ToInt32(scope.ExecuteScalar(CommandType.Text, "SELECT COUNT(*) FROM #Ids")));
            Helper.DropTempTable(scope, "Ids");
            // A second drop of a table that is already gone does not throw.
            Helper.DropTempTable(scope, "Ids");
            Assert.Throws<SqlException>(() => scope.ExecuteScalar(CommandType.Text, "SELECT COUNT(*) FROM #Ids"));
        }
    }
}
