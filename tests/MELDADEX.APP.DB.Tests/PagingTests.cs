/*
 * Tests paged selects built by TableSelectBuilder over 25 roles, R01 to R25. Only R03 belongs to
 * AppID 2, so a filter on AppID 1 leaves 24 rows: R01, R02, R04 and so on. Codes reads the second
 * column of the builder's current Command through the same scope. Each Build call therefore
 * replaces the command that the next read runs. Relation selects and index listing through
 * doSysTableSchema are also covered.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MELDADEX.APP.DB;
using Xunit;

public class PagingTests
{
    static SqlDatabase Roles()
    {
        var db = StandIn.Database();
        db.ExecuteNonQuery(CommandType.Text, "CREATE INDEX IX_Role_Code ON MELDADEX_ApplicationRole (Code); CREATE INDEX Role_Name ON MELDADEX_ApplicationRole (Name)");
        // The code is padded to two digits, so text order of the codes matches numeric order.
        for (int i = 1; i <= 25; i++)
            db.ExecuteNonQuery(CommandType.Text, "INSERT INTO MELDADEX_ApplicationRole (Code, AppID) VALUES ('R" + i.ToString("00") + "', " + (i == 3 ? 2 : 1) + ")");
        return db;
    }

    static List<string> Codes(SqlDatabaseScope scope, TableSelectBuilder b)
    {
        var codes = new List<string>();
        using (var r = scope.ExecuteReader(b.Command))
            while (r.Read()) codes.Add(r.GetString(1));
        return codes;
    }

    [Fact]
    public void PagesOfAFilteredSelect()
    {
        var db = Roles();
        // MaxRecords is the page size. The second argument of the order entry is false, which
        // sorts Code ascending.
        var q = new rrTableQuery("MELDADEX_ApplicationRole", "ID") { MaxRecords = 10, TableIndex = "IX_Role_Code", SortOrder = new[] { new rrQueryOrderEntrySql("Code", false) } };
        var select = new rrSelectQuery("A.ID, A.Code") { Filter = "A.AppID = @App", Parameters = new[] { new SqlParamValue("App", 1) } };
        using (var scope = db.CreateScope(true))
        {
            var b = new TableSelectBuilder(scope, q, 0);
            Assert.True(b.PagingEnabled);

            b.BuildSelect(select);
            Assert.Equal(10, Codes(scope, b).Count);
            b.BuildSelect(select, true);
            Assert.Equal("R01", Codes(scope, b)[0]);

            // Pages count from 0. Filtered positions 0 to 9 hold R01, R02 and R04 to R11, so page
            // 1 starts at position 10, which is R12.
            b.BuildPage(select, 1);
            var page = Codes(scope, b);
            Assert.Equal("R12", page[0]);
            Assert.Equal(10, page.Count);

            // 24 filtered rows at 10 per page make 3 pages.
            Assert.Equal(3, b.CountPages(select, 10));
            Assert.Equal(0, b.CountPages(select, 9));
            // R15 sits at filtered position 13, which is page 13 / 10 = 1. An unknown code gives
            // page 0.
            Assert.Equal(1, b.FindPage(select, "R15"));
            Assert.Equal(0, b.FindPage(select, "R00"));

            int pages, cpage;
            // R25 is at position 23, so it lands on page 2, which holds positions 20 to 23 (R22 to
            // R25). Pages comes back as -1 because no count is made.
            Assert.True(b.BuildPaging(select, 0, "R25", out pages, out cpage));
            Assert.Equal((-1, 2), (pages, cpage));
            Assert.Equal(new[] { "R22", "R23", "R24", "R25" }, Codes(scope, b));
            // A nonzero ID with no key selects just that row. ID 4 is R04 because rows were
            // inserted in order.
            Assert.True(b.BuildPaging(select, 4, null, out pages, out cpage));
            Assert.Equal("R04", Assert.Single(Codes(scope, b)));
            // A key that is not found falls back to page 0 with a full page of 10 rows.
            Assert.True(b.BuildPaging(select, 0, "R00", out pages, out cpage));
            Assert.Equal((-1, 0), (pages, cpage));
            Assert.Equal(10, Codes(scope, b).Count);
        }
    }

    [Fact]
    public void FindPageCountsRowsFromOne()
    {
        var db = Roles();
        var q = new rrTableQuery("MELDADEX_ApplicationRole", "ID") { MaxRecords = 5 };
        using (var scope = db.CreateScope(true))
        {
            var b = new TableSelectBuilder(scope, q, 0);
            // With 5 rows per page and no filter, R05 is row 5 and (5 - 1) / 5 = 0, while R06
            // gives (6 - 1) / 5 = 1. Sorted descending, R21 is row 5, so it is on page 0.
            Assert.Equal(0, b.FindPage(new rrSelectQuery("A.ID, A.Code") { Order = "Code" }, "R05"));
            Assert.Equal(1, b.FindPage(new rrSelectQuery("A.ID, A.Code") { Order = "Code" }, "R06"));
            Assert.Equal(0, b.FindPage(new rrSelectQuery("A.ID, A.Code") { Order = "Code DESC" }, "R21"));
        }
    }

    [Fact]
    public void RelationSelectKeepsThePageSize()
    {
        var db = Roles();
        for (int i = 1; i <= 12; i++)
            db.ExecuteNonQuery(CommandType.Text, "INSERT INTO MELDADEX_LoginRole (CashierId, RoleID) VALUES (" + i + ", " + i + ")");
        var q = new rrTableQuery("MELDADEX_ApplicationRole", "ID") { MaxRecords = 10 };
        using (var scope = db.CreateScope(true))
        {
            var b = new TableSelectBuilder(scope, q, 0);
            // The join to roles keeps the main query's MaxRecords of 10, so only RoleIDs 1 to 10
            // of the 12 login rows come back, in order.
            b.BuildSelect(new rrSelectQuery("A.CashierId, A.RoleID"), new rrTableQuery("MELDADEX_LoginRole", "id"),
                new rrTableRelation("MELDADEX_ApplicationRole", "ID", "RoleID", rrTableRelationType.Inner, null));
            var ids = new List<int>();
            using (var r = scope.ExecuteReader(b.Command))
                while (r.Read()) ids.Add(r.GetInt32(1));
            Assert.Equal(Enumerable.Range(1, 10), ids);
        }
    }

    [Fact]
    public void TableIndexes()
    {
        var db = Roles();
        // Expects one entry per indexed column, numbered 1 and 2: the ID key, then IX_Role_Code.
        // Role_Name is not listed, and an unknown table gives an empty list.
        var indexes = doSysTableSchema.GetTableIndexes(db.DefaultScope, "MELDADEX_ApplicationRole");
        Assert.Equal(new[] { "ID", "Code" }, indexes.Select(i => i.Column));
        Assert.Equal((1, 2, "IX_Role_Code"), (indexes[0].ID, indexes[1].ID, indexes[1].Name));
        Assert.Empty(doSysTableSchema.GetTableIndexes(db.DefaultScope, "NoSuchTable"));
    }
}
