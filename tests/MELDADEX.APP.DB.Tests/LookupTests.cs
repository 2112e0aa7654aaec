/*
 * Exercises the lookup helpers in Helper against a freshly seeded role table: unique-code checks,
 * relation and existence checks, and key searches by code or name. Each test builds its own
 * database through StandIn.Database and seeds three roles. As FindKeys asserts, IDs 1, 2 and 3
 * belong to ABC, ABD and XYZ in insert order.
 */
using System.Data;
using System.Data.SqlClient;
using MELDADEX.APP.Core;
using MELDADEX.APP.DB;
using Xunit;

public class LookupTests
{
    const string Table = "MELDADEX_ApplicationRole";

    /// <summary>
    /// Two roles share AppID 1, and the codes ABC and ABD share a prefix, which the key-search
    /// cases depend on.
    /// </summary>
    static SqlDatabase Roles()
    {
        var db = StandIn.Database();
        db.ExecuteNonQuery(CommandType.Text, "INSERT INTO MELDADEX_ApplicationRole (Code, Name, AppID) VALUES ('ABC', 'Alpha', 1); " +
            "INSERT INTO MELDADEX_ApplicationRole (Code, Name, AppID) VALUES ('ABD', 'Beta', 1); INSERT INTO MELDADEX_ApplicationRole (Code, Name, AppID) VALUES ('XYZ', 'Gamma', 2)");
        return db;
    }

    [Fact]
    public void UniqueCodes()
    {
        var scope = Roles().DefaultScope;
        var app1 = new[] { new SqlParamValue("AppID", 1) };
        // Passing the row's own ID (1) leaves that row out, so ABC counts as unique. With 0, the
        // lowercase "abc" is still expected to collide, so the comparison ignores case.
        Assert.True(Helper.CheckUniqueCode(scope, Table, "Code", "ABC", 1, null));
        Assert.False(Helper.CheckUniqueCode(scope, Table, "Code", "abc", 0, null));
        // The AppID filter limits the check to app 1, where XYZ (app 2) does not occur.
        Assert.True(Helper.CheckUniqueCode(scope, Table, "Code", "XYZ", 0, app1));

        // TestUniqueCode returns quietly for a free code and throws DatabaseException, whose
        // message names the duplicate, for a taken one.
        Helper.TestUniqueCode(scope, Table, "Code", "Role", "NEW", 0, app1);
        var ex = Assert.Throws<DatabaseException>(() => Helper.TestUniqueCode(scope, Table, "Code", "Role", "ABD", 0, app1));
        Assert.Contains("ABD", ex.Message);
    }

    [Fact]
    public void RelationsAndExistence()
    {
        var db = Roles();
        db.ExecuteNonQuery(CommandType.Text, "INSERT INTO MELDADEX_LoginRole (CashierId, AppID, RoleID, ManagerRoleId) VALUES (4, 1, 0, 2)");
        var scope = db.DefaultScope;

        // True here means no row refers to the key. The row holding ManagerRoleId 2 makes this
        // check false. An AppID filter that matches nothing, or passing no column names, gives
        // true.
        Assert.False(Helper.CheckTableRelation(scope, "MELDADEX_LoginRole", null, 2, "RoleID", "ManagerRoleId"));
        Assert.True(Helper.CheckTableRelation(scope, "MELDADEX_LoginRole", new[] { new SqlParamValue("AppID", 9) }, 2, "ManagerRoleId"));
        Assert.True(Helper.CheckTableRelation(scope, "MELDADEX_LoginRole", null, 2));

        Assert.True(Helper.CheckRecordExists(scope, Table, new[] { new SqlParamValue("Code", "XYZ"), new SqlParamValue("AppID", 2) }));
        Assert.False(Helper.CheckRecordExists(scope, Table, new[] { new SqlParamValue("Code", "XYZ"), new SqlParamValue("AppID", 1) }));
        // A null filter only asks whether the table holds any row at all.
        Assert.True(Helper.CheckRecordExists(scope, "MELDADEX_LoginRole", null));
    }

    [Fact]
    public void FindKeys()
    {
        var db = Roles();
        var scope = db.DefaultScope;
        // Exact mode matches "xyz" to XYZ regardless of case and returns 0 when nothing matches.
        // Prefix mode (false) finds the single code starting with XY.
        Assert.Equal(3, Helper.FindRecordKey(scope, Table, "xyz", true, "Code"));
        Assert.Equal(0, Helper.FindRecordKey(scope, Table, "XY", true, "Code"));
        Assert.Equal(3, Helper.FindRecordKey(scope, Table, "XY", false, "Code"));
        // two codes start with AB; the name field then gives one match
        Assert.Equal(0, Helper.FindRecordKey(scope, Table, "AB", false, "Code"));
        Assert.Equal(2, Helper.FindRecordKey(scope, Table, "Be", false, "Code", "Name"));

        // FindRecordKeyExact accepts a connection string or an already open SqlConnection. It
        // returns the value of the named key column, or 0 when no row matches.
        Assert.Equal(2, Helper.FindRecordKeyExact(db.ConnectionString, Table, "ID", "ABD", "Code"));
        using (var cn = new SqlConnection(db.ConnectionString))
        {
            cn.Open();
            Assert.Equal(1, Helper.FindRecordKeyExact(cn, Table, "ID", "Alpha", "Name"));
            Assert.Equal(0, Helper.FindRecordKeyExact(cn, Table, "ID", "Nobody", "Name"));
        }
    }
}
