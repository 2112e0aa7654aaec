/*
 * Tests that need no database: pooling of record-access objects in DataCommandManager, the
 * TableSchema cache, change tracking and flag bits on records, record sort order, deep cloning,
 * paged list wrappers and admin actions. doPooled counts calls to Release, so the tests can see
 * when the pool releases an object.
 */
using System;
using MELDADEX.APP.Common;
using MELDADEX.APP.DB;
using Xunit;

public class RecordTests
{
    public class doPooled : doBase
    {
        public int Released;
        public override void Release() { Released++; }
    }

    [Fact]
    public void PoolHandsBackReleasedObjects()
    {
        var pool = new DataCommandManager();
        // Get creates an instance when the pool is empty. Add releases an object and keeps it, so
        // the next Get returns that same object and the Get after it creates a new one.
        var first = (doPooled)pool.Get(typeof(doPooled));
        pool.Add(first);
        Assert.Equal(1, first.Released);
        Assert.Same(first, pool.Get(typeof(doPooled)));
        Assert.NotSame(first, pool.Get(typeof(doPooled)));

        var many = new doBase[12];
        for (int i = 0; i < many.Length; i++) many[i] = new doPooled();
        // Adding an array pools each item, and the first item is the first handed back.
        pool.Add(many);
        Assert.Same(many[0], pool.Get(typeof(doPooled)));

        // After Clear, Get builds a new object. A type such as StringBuilder gives null.
        pool.Clear();
        Assert.DoesNotContain(pool.Get(typeof(doPooled)), many);
        Assert.Null(new DataCommandManager().Get(typeof(System.Text.StringBuilder)));
    }

    [Fact]
    public void PoolDropsTheOldestWhenFull()
    {
        var pool = new DataCommandManager();
        var items = new doPooled[11];
        // After eleven single adds, items[0] is gone and items[1] comes out first.
        for (int i = 0; i < items.Length; i++) { items[i] = new doPooled(); pool.Add(items[i]); }

        Assert.Same(items[1], pool.Get(typeof(doPooled)));
    }

    [Fact]
    public void TableCacheKeepsTables()
    {
        Assert.Null(TableSchema.Get("ITEM-TEST"));
        // Adding null stores nothing that Get can return.
        TableSchema.Add("ITEM-TEST", null);
        Assert.Null(TableSchema.Get("ITEM-TEST"));

        // The two-argument Blank uses the name as the caption and "ID" as the key. The
        // four-argument form sets caption and key itself.
        var t = TableSchema.Blank("Item", "Code");
        TableSchema.Add("ITEM-TEST", t);
        Assert.Same(t, TableSchema.Get("ITEM-TEST"));
        Assert.Equal(("Item", "Item", "ID", "Code"), (t.Name, t.Caption, t.Key, t.KeyCode));
        var full = TableSchema.Blank("Item", "Items", "No", null);
        Assert.Equal(("Items", "No"), (full.Caption, full.Key));
    }

    [Fact]
    public void RecordStateAndFlags()
    {
        var r = new dorBaseLookup();
        Assert.False(r.HasChanges());
        // RegisterChange(3) marks the record Modified and sets bit 3. SetParam(33) does not turn
        // on bit 1, while bit 31 can be set.
        r.RegisterChange(3);
        Assert.Equal(DataRecState.Modified, r.RecState);
        Assert.True(r.GetParam(3));
        r.SetParam(33);
        Assert.False(r.GetParam(1));
        r.SetParam(31);
        Assert.True(r.GetParam(31));

        // After ResetChanges(Deleted), RegisterChange with no bit keeps the Deleted state and sets
        // bit 0. AcceptChanges then clears changes and flags.
        r.ResetChanges(DataRecState.Deleted);
        r.RegisterChange();
        Assert.Equal(DataRecState.Deleted, r.RecState);
        Assert.True(r.GetParam(0));
        r.AcceptChanges();
        Assert.False(r.HasChanges());
        Assert.False(r.GetParam(0));

        // The Code setter turns null into an empty string.
        r.Code = null;
        Assert.Equal("", r.Code);
    }

    [Fact]
    public void CompareOrdersDeletedThenPositiveThenNegative()
    {
        Func<int, DataRecState, dorBase> rec = (id, st) => new dorBase { ID = id, RecState = st };
        var list = new System.Collections.Generic.List<dorBase> {
            rec(-3, DataRecState.Added), rec(5, DataRecState.Unchanged), null, rec(-1, DataRecState.Added),
            rec(7, DataRecState.Deleted), rec(1, DataRecState.Modified) };
        // Compare puts null first, then deleted records, then positive IDs ascending, then
        // negative IDs from -1 down.
        list.Sort(dorBase.Compare);

        Assert.Null(list[0]);
        Assert.Equal(new[] { 7, 1, 5, -1, -3 }, list.GetRange(1, 5).ConvertAll(r => r.ID).ToArray());
    }

    [Fact]
    public void CloneIsDeep()
    {
        var role = new dorSysAppRole { ID = 4, Code = "MGR", TimeStamp = new byte[] { 1, 2 }, RecState = DataRecState.Modified };
        role.SetParam(2);

        // The clone gets a new timestamp array with the same bytes, and the ID, code, state and
        // flags are all copied.
        var copy = (dorSysAppRole)role.Clone();
        Assert.NotSame(role, copy);
        Assert.NotSame(role.TimeStamp, copy.TimeStamp);
        Assert.Equal((4, "MGR", DataRecState.Modified, true), (copy.ID, copy.Code, copy.RecState, copy.GetParam(2)));
        Assert.Equal(role.TimeStamp, copy.TimeStamp);
    }

    [Fact]
    public void PagedListsKeepPageOnlyWhenPaged()
    {
        var list = new dorBase[0];
        // CurrentPage is kept only when there are pages and the page is not negative, otherwise it
        // is 0. A null list throws ArgumentNullException.
        Assert.Equal(2, new dolRecord<dorBase>(list, 5, 2).CurrentPage);
        Assert.Equal(0, new dolRecord<dorBase>(list, 0, 3).CurrentPage);
        Assert.Equal(0, new dolRecord<dorBase>(list, 5, -1).CurrentPage);
        Assert.Throws<ArgumentNullException>(() => new dolRecord<dorBase>(null));

        // The first list may be null when the second is given, but both null throws.
        var two = new dolRecord<dorBase, dorBaseLookup>(null, new dorBaseLookup[0], 4, 1);
        Assert.Equal((4, 1), (two.Pages, two.CurrentPage));
        Assert.Throws<ArgumentNullException>(() => new dolRecord<dorBase, dorBase>(null, null));
    }

    [Fact]
    public void AdminActionsPairEnumAndNumber()
    {
        // Each factory pairs an enum value with its number, from 0 to 4, and ToString gives
        // display text.
        var actions = new[] { DatabaseAdminAction.GetZeroAction(), DatabaseAdminAction.GetScriptAction(), DatabaseAdminAction.GetInstallAction(),
            DatabaseAdminAction.GetRemoveAction(), DatabaseAdminAction.GetUpgradeAction() };
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, Array.ConvertAll(actions, a => a.Number));
        Assert.Equal(new[] { DatabaseAdminActionEnum.None, DatabaseAdminActionEnum.Script, DatabaseAdminActionEnum.Install,
            DatabaseAdminActionEnum.Remove, DatabaseAdminActionEnum.Upgrade }, Array.ConvertAll(actions, a => a.Action));
        Assert.Equal("Install database", actions[2].ToString());
    }
}
