using System;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using MELDADEX.APP.DB;
using Xunit;

public class DatabaseTests
{
    /// <summary>
    /// Builds the command without running it, so a test can choose which Execute method runs it.
    /// </summary>
    static SqlCommand Insert(SqlDatabase db, string code, int appId)
    {
        var cmd = db.GetSqlStringCommand("INSERT INTO MELDADEX_ApplicationRole (Code, Name, AppID) VALUES (@Code, @Name, @AppID)");
        db.AddParameter(cmd, "@Code", code);
        db.AddParameter(cmd, "@Name", code + " name");
        db.AddParameter(cmd, "@AppID", appId);
        return cmd;
    }

    [Fact]
    public void CommandsWithParameters()
    {
        var db = StandIn.Database();
        Assert.Equal(1, db.ExecuteNonQuery(Insert(db, "MGR", 5)));
        db.ExecuteNonQuery(Insert(db, "CLK", 5));

        var count = db.GetSqlStringCommand("SELECT COUNT(*) FROM MELDADEX_ApplicationRole WHERE AppID = @AppID");
        // The parameter name is given without @ and is still expected to bind to @AppID.
        db.AddParameter(count, "AppID", 5);
        Assert.Equal(2, Convert.ToInt32(db.ExecuteScalar(count)));

        var rate = db.GetSqlStringCommand("SELECT @Rate");
        db.AddParameter(rate, "@Rate", 0.125375m);
        // A decimal parameter is expected to come back with all six decimal places.
        Assert.Equal(0.125375m, db.ExecuteScalar(rate));
        db.ExecuteNonQuery(CommandType.Text, "CREATE TABLE Rates (Rate decimal(10, 2)); INSERT INTO Rates VALUES (0.5)");
        // The column's scale of 2 is kept in the returned decimal, so 0.5 prints as "0.50".
        Assert.Equal("0.50", ((decimal)db.ExecuteScalar(CommandType.Text, "SELECT Rate FROM Rates")).ToString(CultureInfo.InvariantCulture));

        var read = db.GetSqlStringCommand("SELECT ID, Code FROM MELDADEX_ApplicationRole WHERE Code = @Code");
        // "mgr" finds "MGR", so the comparison is expected to be case-insensitive, and exactly one
        // row matches.
        db.AddParameter(read, "@Code", "mgr");
        using (var r = db.ExecuteReader(read))
        {
            Assert.True(r.Read());
            Assert.Equal("MGR", r.GetString(1));
            Assert.False(r.Read());
        }

        var all = db.ExecuteDataSet(db.GetSqlStringCommand("SELECT Code FROM MELDADEX_ApplicationRole ORDER BY Code"));
        // ExecuteDataSet leaves the result under DataAdapter's default table name, "Table".
        Assert.Equal(new object[] { "CLK", "MGR" }, new[] { all.Tables["Table"].Rows[0][0], all.Tables["Table"].Rows[1][0] });
    }

    [Fact]
    public void LoadDataSetNamesEachResult()
    {
        var db = StandIn.Database();
        db.ExecuteNonQuery(Insert(db, "MGR", 5));
        var ds = new DataSet();
        // The names are given to the result sets in order; an empty second result still gets its
        // table and both columns.
        db.LoadDataSet(db.GetSqlStringCommand("SELECT Code FROM MELDADEX_ApplicationRole; SELECT ID, Prefix FROM RR_NumberSeries"), ds, new[] { "Roles", "Series" });

        Assert.Single(ds.Tables["Roles"].Rows);
        Assert.Empty(ds.Tables["Series"].Rows);
        Assert.Equal(2, ds.Tables["Series"].Columns.Count);
    }

    [Fact]
    public void CommandTypeOverloads()
    {
        var db = StandIn.Database();
        Assert.Equal(1, db.ExecuteNonQuery(CommandType.Text, "INSERT INTO RR_NumberSeries (Prefix, NoOfDigit) VALUES (N'INV', 5)"));
        // Table names with dbo. and [dbo]. reach the same table.
        Assert.Equal("INV", db.ExecuteScalar(CommandType.Text, "SELECT TOP 1 Prefix FROM dbo.RR_NumberSeries"));
        using (var r = db.ExecuteReader(CommandType.Text, "SELECT NoOfDigit FROM [dbo].[RR_NumberSeries]"))
        {
            r.Read();
            // NoOfDigit comes back as a byte, so the column is read as tinyint.
            Assert.Equal((byte)5, r.GetByte(0));
        }
        Assert.Throws<SqlException>(() => db.ExecuteScalar(CommandType.Text, "SELECT x FROM NoSuchTable"));
    }
}
