/*
 * Checks the exact SQL text and parameter values that TableSelectBuilder builds; nothing is
 * executed, only Command is read. ItemQuery combines a base filter, system filters, a selection
 * list and a descending sort, and Filter and Join hold the text expected for them. Values lists
 * the parameter values in command order.
 */
using System.Data.SqlClient;
using System.Linq;
using MELDADEX.APP.DB;
using Xunit;

public class QueryTextTests
{
    static readonly SqlDatabase Db = new SqlDatabase("Data Source=127.0.0.1,1;Initial Catalog=none");

    /// <summary>Item query: a bracketed OR pair, a joined relation, an EXISTS and a selection list.</summary>
    static rrTableQuery ItemQuery()
    {
        var q = new rrTableQuery("Item", "ID");
        q.BaseFilter = "A.Inactive = 0";
        // OpenBrackets and CloseBrackets wrap the first two conditions in one group, and LogicalOr
        // joins them with OR. The Outer relation on Category adds a LEFT OUTER JOIN. The Exists
        // relation with Value false becomes NOT EXISTS.
        q.SystFilters = new[] {
            new rrFilterConditionSql { Field = "Code", Operator = rrFilterComparisionOperator.StartsWith, Value = "AB", OpenBrackets = 1 },
            new rrFilterConditionSql { Field = "Price", Operator = rrFilterComparisionOperator.Between, Value = 1, Value2 = 9, LogicalOr = true, CloseBrackets = 1 },
            new rrFilterConditionSql { Field = "Name", Operator = rrFilterComparisionOperator.Equals, Value = "Food",
                Table = "Category", TableKey = "ID", ForeignKey = "CategoryID", RelType = rrTableRelationType.Outer },
            new rrFilterConditionSql { Operator = rrFilterComparisionOperator.Equals, Value = false,
                Table = "Stock", TableKey = "ItemID", ForeignKey = "ID", RelType = rrTableRelationType.Exists },
        };
        // The two selections on DeptID become "A.[DeptID] IN (@f5,@f6)", bound to 3 and 5.
        var sel = new rrFilterSelections(new rrTableColumn("Dept", "Department", "DeptID", null));
        sel.Add(new rrFilterSelection(3, "A"));
        sel.Add(new rrFilterSelection(5, "B"));
        q.SelectFilter = sel.GetSqlSelections();
        q.SortOrder = new[] { new rrQueryOrderEntrySql("Code", true) };
        return q;
    }

    const string Filter = "(A.Inactive = 0) AND (((A.[Code] LIKE @f1) OR (A.[Price] BETWEEN @f2 AND @f3)) AND (Category.[Name] = @f4) AND (NOT EXISTS (SELECT * FROM Stock WHERE [ItemID] = A.[ID]))) AND (A.[DeptID] IN (@f5,@f6))";
    const string Join = "LEFT OUTER JOIN Category ON A.[CategoryID] = Category.[ID] ";

    static object[] Values(SqlCommand cmd) { return cmd.Parameters.Cast<SqlParameter>().Select(p => p.Value).ToArray(); }

    [Fact]
    public void BuildOrderQualifiesColumnsAndLeavesAliases()
    {
        // A plain entry is qualified with A. and bracketed, while an Alias entry is only
        // bracketed. True adds DESC, and null input gives null.
        var order = SQLQuery.BuildOrder(new[] { new rrQueryOrderEntrySql("Number", true), new rrQueryOrderEntrySql("Select", false) { Alias = true } });
        Assert.Equal("A.[Number] DESC, [Select]", order);
        Assert.Null(SQLQuery.BuildOrder(null));
    }

    [Fact]
    public void BuildSelectJoinsRelationsAndParameters()
    {
        var b = new TableSelectBuilder(Db.DefaultScope, ItemQuery(), 0);
        // The select's own filter is ANDed after the query filter, and its parameter Q comes last,
        // after f1 to f6.
        b.BuildSelect(new rrSelectQuery("A.ID, A.Code") { Filter = "A.Qty > @Q", Parameters = new[] { new SqlParamValue("Q", 2) } });

        Assert.Equal("SELECT A.ID, A.Code FROM Item AS A  " + Join + "WHERE " + Filter + " AND (A.Qty > @Q) ORDER BY A.[Code] DESC ", b.Command.CommandText);
        Assert.Equal(new object[] { "%AB%", 1, 9, "Food", 3, 5, 2 }, Values(b.Command));
    }

    [Fact]
    public void RelatedTablesReplaceTheJoin()
    {
        var b = new TableSelectBuilder(Db.DefaultScope, ItemQuery(), 0);
        // With Related set, the condition on Category reads from vCat and no JOIN is written.
        b.BuildSelect(new rrSelectQuery("A.ID") { Related = "categoryid$vCat" });

        Assert.DoesNotContain("JOIN", b.Command.CommandText);
        Assert.Contains("(vCat.[Name] = @f4)", b.Command.CommandText);
    }

    [Fact]
    public void UserFiltersOnlyApplyToLists()
    {
        var q = ItemQuery();
        q.UserFilters = q.SystFilters;
        q.SystFilters = null;
        // BuildSingle uses only the key and the base filter and drops the user filters, so @ID = 7
        // is the only parameter.
        var b = new TableSelectBuilder(Db.DefaultScope, q, 7);
        b.BuildSingle(new rrSelectQuery("A.ID"), 7);

        Assert.Equal("SELECT A.ID FROM Item AS A  WHERE (A.[ID] = @ID) AND (A.Inactive = 0) ", b.Command.CommandText);
        Assert.Equal(new object[] { 7 }, Values(b.Command));
    }

    [Fact]
    public void BuildSingleOverloads()
    {
        var b = new TableSelectBuilder(Db.DefaultScope, ItemQuery(), 0);
        var lines = new rrTableQuery("Line", "ID") { BaseFilter = "A.Qty > 0" };

        // Passing another table query takes its table and base filter in place of Item's.
        b.BuildSingle(new rrSelectQuery("A.*"), 4, lines);
        Assert.Equal("SELECT A.* FROM Line AS A  WHERE (A.[ID] = @ID) AND (A.Qty > 0) ", b.Command.CommandText);

        // With a relation, the item query becomes an inner-joined subquery aliased B and limited
        // by ID. Line's base filter moves to the outer WHERE. The 7 parameters are @ID plus f1 to
        // f6.
        b.BuildSingle(new rrSelectQuery("A.*"), 4, lines, new rrTableRelation("Item", "ID", "ItemID", rrTableRelationType.Inner, null));
        Assert.Equal("SELECT A.* FROM Line AS A  INNER JOIN (SELECT A.[ID] FROM Item AS A " + Join + "WHERE (A.[ID] = @ID) AND " + Filter + " ) AS B ON A.[ItemID] = B.[ID] WHERE A.Qty > 0 ", b.Command.CommandText);
        Assert.Equal(7, b.Command.Parameters.Count);
    }

    [Fact]
    public void BuildQueryCountAndPage()
    {
        var q = ItemQuery();
        q.MaxRecords = 10;
        var b = new TableSelectBuilder(Db.DefaultScope, q, 0);

        // The select's Order replaces the query's SortOrder.
        b.BuildQuery(new rrSelectQuery("A.ID") { Order = "A.ID" });
        Assert.Equal("SELECT A.ID FROM Item AS A  " + Join + "WHERE " + Filter + " ORDER BY A.ID ", b.Command.CommandText);

        // The count drops ORDER BY but keeps the join and the filter.
        b.BuildCount(new rrSelectQuery("A.ID"));
        Assert.Equal("SELECT COUNT(*) FROM Item AS A " + Join + "WHERE " + Filter + " ", b.Command.CommandText);

        // Page 2 at 10 per page numbers the first TOP (2 + 1) * 10 = 30 rows. It keeps rows where
        // (RowNum - 1) / 10 = 2, that is rows 21 to 30, and joins them back on ID.
        b.BuildPage(new rrSelectQuery("A.ID"), 2);
        Assert.Equal("SELECT A.ID FROM Item AS A   INNER JOIN (SELECT [ID] FROM (SELECT TOP 30 A.[ID], ROW_NUMBER() OVER( ORDER BY A.[Code] DESC ) AS RowNum FROM Item AS A "
            + Join + "WHERE " + Filter + " ) AS B WHERE ((RowNum - 1) / 10) = 2) AS C ON A.[ID] = C.[ID] ORDER BY A.[Code] DESC ", b.Command.CommandText);
        Assert.Equal(6, b.Command.Parameters.Count);
    }
}
