/*
 * Tests stored-procedure commands. Parameters are discovered from the procedure, values are bound
 * by position, and output and return values are read back after execution. The discovered
 * parameter sets are expected to be cached. RolesOfApp returns one app's codes with a given prefix
 * in code order, sets @Total to that app's row count, and returns 3.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using MELDADEX.APP.DB;
using Xunit;

public class ProcedureTests
{
    const string RolesOfApp = "CREATE PROCEDURE dbo.RolesOfApp @AppID int, @Prefix nvarchar(20) = 'R', @Total int OUTPUT AS " +
        "SELECT Code FROM MELDADEX_ApplicationRole WHERE AppID = @AppID AND Code LIKE @Prefix + '%' ORDER BY Code " +
        "SELECT @Total = COUNT(*) FROM MELDADEX_ApplicationRole WHERE AppID = @AppID " +
        "RETURN 3";

    static SqlDatabase Roles()
    {
        var db = StandIn.Database();
        // App 1 holds RB, RA and X, so prefix R yields RA then RB, and Total is 3. RC belongs to
        // app 2.
        db.ExecuteNonQuery(CommandType.Text, "INSERT INTO MELDADEX_ApplicationRole (Code, AppID) VALUES ('RB', 1); INSERT INTO MELDADEX_ApplicationRole (Code, AppID) VALUES ('RA', 1); " +
            "INSERT INTO MELDADEX_ApplicationRole (Code, AppID) VALUES ('X', 1); INSERT INTO MELDADEX_ApplicationRole (Code, AppID) VALUES ('RC', 2)");
        db.ExecuteNonQuery(CommandType.Text, RolesOfApp);
        return db;
    }

    [Fact]
    public void RunWithValues()
    {
        var db = Roles();
        // Values bind by position to @AppID, @Prefix and @Total, with null passed for the output
        // parameter. Too few values, or an unknown procedure, throws InvalidOperationException.
        var cmd = db.GetStoredProcCommand("dbo.RolesOfApp", 1, "R", null);
        var rows = db.ExecuteDataSet(cmd).Tables[0].AsEnumerable().Select(r => r.Field<string>("Code"));

        Assert.Equal(new[] { "RA", "RB" }, rows);
        // GetParamValue takes the name without "@" and reads the value after the command has run.
        Assert.Equal(3, db.GetParamValue(cmd, "Total"));
        Assert.Equal(3, db.GetParamValue(cmd, "RETURN_VALUE"));
        Assert.Throws<InvalidOperationException>(() => db.GetStoredProcCommand("dbo.RolesOfApp", 1, "R"));
        Assert.Throws<InvalidOperationException>(() => db.GetStoredProcCommand("dbo.NoSuchProc", 1));
    }

    [Fact]
    public void SourceColumnsGoToInputParameters()
    {
        var db = Roles();
        // Source column names are assigned in order to the parameters that follow the return
        // value. Passing fewer names than there are parameters throws IndexOutOfRangeException.
        var cmd = db.GetStoredProcCommandWithSourceColumns("RolesOfApp", "App", "Prefix", "Total");
        var p = cmd.Parameters.Cast<SqlParameter>().ToArray();

        Assert.Equal(new[] { "@RETURN_VALUE", "@AppID", "@Prefix", "@Total" }, p.Select(x => x.ParameterName));
        Assert.Equal(new[] { "", "App", "Prefix", "Total" }, p.Select(x => x.SourceColumn));
        // The OUTPUT parameter is discovered as InputOutput, and nvarchar(20) keeps both its type
        // and its size.
        Assert.Equal((ParameterDirection.ReturnValue, ParameterDirection.InputOutput), (p[0].Direction, p[3].Direction));
        Assert.Equal((SqlDbType.NVarChar, 20), (p[2].SqlDbType, p[2].Size));
        Assert.Throws<IndexOutOfRangeException>(() => db.GetStoredProcCommandWithSourceColumns("RolesOfApp", "App"));
    }

    [Fact]
    public void ParametersAreCachedPerNameAndText()
    {
        // Both databases define a procedure named CacheProbe, but with different parameter lists.
        var one = StandIn.Database();
        var two = StandIn.Database();
        one.ExecuteNonQuery(CommandType.Text, "CREATE PROCEDURE CacheProbe @A int AS SELECT @A");
        two.ExecuteNonQuery(CommandType.Text, "CREATE PROCEDURE CacheProbe @A int, @B int AS SELECT @A + @B");

        Assert.Equal(4, one.ExecuteScalar(one.GetStoredProcCommand("CacheProbe", 4)));
        // the same database name and text take the one-parameter set cached from the first
        Assert.Throws<InvalidOperationException>(() => two.GetStoredProcCommand("CacheProbe", 5, 6));

        // Once the cache is cleared, discovery runs again and finds both @A and @B, so 5 + 6 = 11.
        two.ClearParameterCache();
        Assert.Equal(11, two.ExecuteScalar(two.GetStoredProcCommand("CacheProbe", 5, 6)));
    }
}
