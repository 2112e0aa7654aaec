/*
 * Checks the editable copies of filter conditions and selections: how conditions are grouped, how
 * selections become SQL parameters and display text, and what comes back after editing. ColB
 * carries an outer relation with its own filter, so the SQL selection can be checked for the
 * relation details it passes on.
 */
using MELDADEX.APP.DB;
using Xunit;

public class FilterEditTests
{
    static readonly rrTableColumn ColA = new rrTableColumn("A", "Col A", "FA", null);
    static readonly rrTableColumn ColB = new rrTableColumn("B", "Col B", "FB", new rrTableRelation("Dept", "ID", "DeptID", rrTableRelationType.Outer, "Active = 1"));

    [Fact]
    public void ConditionsCopyGroupAndReturn()
    {
        var table = new rrTable("Item", "Items", "ID", "Code");
        var fs = new rrFilterConditions(table);
        fs.Add(new rrFilterCondition(ColA));
        fs.Add(new rrFilterCondition(ColB) { LogicalOr = true });
        fs.Add(new rrFilterCondition(ColB) { LogicalOr = true });
        // The four conditions are A, B or, B or, A, which are expected to get groups 1, 2, 0, 0
        // and two groups in all.
        fs.Add(new rrFilterCondition(ColA));

        var edit = new rrFilterConditionsEdit();
        edit.Copy(fs);
        Assert.Same(table, edit.Table);
        Assert.Equal(new[] { 1, 2, 0, 0 }, new[] { edit[0].Group, edit[1].Group, edit[2].Group, edit[3].Group });
        Assert.Equal(2, edit.CalcGroups());

        // GetFilters rebuilds conditions that keep the table, the order, the or flags and the same
        // column objects.
        var back = edit.GetFilters();
        Assert.Same(table, back.Table);
        Assert.Equal(4, back.Count);
        Assert.True(back[1].LogicalOr);
        Assert.Same(ColB, back[2].Column);

        // Copying a table instead of conditions empties the edit and leaves no groups.
        edit.Copy(new rrTable("Other", "Other", "ID", null));
        Assert.Empty(edit);
        Assert.Equal(0, edit.CalcGroups());
    }

    [Fact]
    public void SelectionsGiveSqlAndText()
    {
        var s = new rrFilterSelections(ColB) { LogicalNot = true };
        s.Add(new rrFilterSelection(4, "Food"));
        s.Add(new rrFilterSelection(9, "Drink"));

        // The SQL selection carries the selected IDs, the negation, and ColB's field, table, keys,
        // join type and relation filter.
        var sql = s.GetSqlSelections();
        Assert.Equal(new[] { 4, 9 }, sql.Values);
        Assert.True(sql.LogicalNot);
        Assert.Equal(("FB", "Dept", "ID", "DeptID", rrTableRelationType.Outer, "Active = 1"), (sql.Field, sql.Table, sql.TableKey, sql.ForeignKey, sql.RelType, sql.RelFilter));
        // With LogicalNot set, the text joins the names after "<>".
        Assert.Equal("Col B <> Food, Drink", s.ToString());

        var empty = new rrFilterSelections(ColA);
        // Without selections there is no SQL selection and the text is empty.
        Assert.Null(empty.GetSqlSelections());
        Assert.Equal("", empty.ToString());
    }

    [Fact]
    public void SelectionsEditKeepsOnlySelected()
    {
        var s = new rrFilterSelections(ColA);
        s.Add(new rrFilterSelection(1, "One"));
        s.Add(new rrFilterSelection(2, "Two"));

        var edit = new rrFilterSelectionsEdit();
        edit.Copy(s);
        Assert.Same(ColA, edit.Column);
        Assert.Equal("Two", edit[1].Name);

        edit[1].Selected = true;
        // Only items marked Selected come back.
        var back = edit.GetSelections();
        Assert.Single(back);
        Assert.Equal(2, back[0].ID);

        // every item selected without negation filters nothing
        edit[0].Selected = true;
        Assert.Empty(edit.GetSelections());
        edit.LogicalNot = true;
        Assert.Equal(2, edit.GetSelections().Count);

        // Copying a column instead of selections empties the list and takes that column.
        edit.Copy(ColB);
        Assert.Empty(edit);
        Assert.Same(ColB, edit.Column);
    }
}
