/*
 * Runs the app-role and login-role record classes against a fresh database: inserts through
 * doSysAppRole.Update, reads through Select and Get, concurrency checks on the row timestamp, and
 * deleting a role together with login rows. Role builds a record marked Added, which Update
 * inserts.
 */
using System;
using System.Data;
using System.Linq;
using MELDADEX.APP.Core;
using MELDADEX.APP.DB;
using Xunit;

public class RecordDataTests
{
    static dorSysAppRole Role(string code, int app)
    {
        return new dorSysAppRole { Code = code, Name = code + " name", AppID = app, Privileges = "all", RecState = DataRecState.Added };
    }

    [Fact]
    public void AppRoleInsertSelectAndGet()
    {
        var scope = StandIn.Database().DefaultScope;
        var ado = new doSysAppRole();
        var b = Role("B", 1);
        ado.Update(scope, b);
        ado.Update(scope, Role("A", 2));
        ado.Update(scope, Role("C", 1));

        // The insert gives the record its new ID and an 8-byte timestamp.
        Assert.True(b.ID > 0);
        Assert.Equal(8, b.TimeStamp.Length);
        // Select with 0 returns every role, with app 1's B and C before app 2's A.
        Assert.Equal(new[] { "B", "C", "A" }, doSysAppRole.Select(scope, 0).Select(r => r.Code));

        var one = Assert.Single(doSysAppRole.Select(scope, b.ID));
        Assert.Equal(("B name", "all"), (one.Name, one.Privileges));
        Assert.Equal("B", ado.Get(scope, b.ID).Code);
        // Get returns null for an ID that does not exist.
        Assert.Null(ado.Get(scope, 999));
    }

    [Fact]
    public void AppRoleUpdateChecksTheStamp()
    {
        var scope = StandIn.Database().DefaultScope;
        var ado = new doSysAppRole();
        var role = Role("MGR", 1);
        role.Inactive = true;
        role.Options = 5;
        role.Rules = "r";
        ado.Update(scope, role);

        // The clone keeps the pre-update timestamp, which later makes it stale.
        var stale = (dorSysAppRole)role.Clone();
        role.RecState = DataRecState.Modified;
        role.Name = "Boss";
        ado.Update(scope, role);
        Assert.NotEqual(stale.TimeStamp, role.TimeStamp);
        Assert.Equal("Boss", ado.Get(scope, role.ID).Name);

        stale.RecState = DataRecState.Modified;
        stale.Name = "Late";
        // The stale stamp no longer matches the row, so the update throws the concurrency text and
        // leaves the row as it was.
        var ex = Assert.Throws<DatabaseException>(() => ado.Update(scope, stale));
        Assert.Equal(MELDADEX.APP.Common.ResAppText.Text("ERR_CONCURRENCY"), ex.Message);
        Assert.Equal("Boss", ado.Get(scope, role.ID).Name);

        // A freshly loaded record carries the current stamp, so its update succeeds. The fields
        // read back afterwards show the other values survive the round trip.
        var loaded = ado.Get(scope, role.ID);
        loaded.RecState = DataRecState.Modified;
        loaded.Name = "Chief";
        ado.Update(scope, loaded);
        var read = Assert.Single(doSysAppRole.Select(scope, role.ID));
        Assert.Equal(("Chief", 1, true, 5, "r"), (read.Name, read.AppID, read.Inactive, read.Options, read.Rules));
        ado.Delete(scope, read);
        Assert.Null(ado.Get(scope, role.ID));
    }

    [Fact]
    public void AppRoleDeleteRemovesLoginRoles()
    {
        var db = StandIn.Database();
        var scope = db.DefaultScope;
        var ado = new doSysAppRole();
        var role = Role("MGR", 3);
        ado.Update(scope, role);
        // Two login rows point at the role through RoleID: one for app 3 with ManagerRoleId 7, one
        // for app 4 with PosRoleId 8.
        db.ExecuteNonQuery(CommandType.Text, "INSERT INTO MELDADEX_LoginRole (CashierId, AppID, RoleID, ManagerRoleId) VALUES (1, 3, " + role.ID + ", 7)");
        db.ExecuteNonQuery(CommandType.Text, "INSERT INTO MELDADEX_LoginRole (CashierId, AppID, RoleID, PosRoleId) VALUES (2, 4, " + role.ID + ", 8)");

        var deleter = new doSysAppRole();
        var stale = (dorSysAppRole)role.Clone();
        // A stamp that differs from the stored one makes Delete throw, and both login rows stay.
        stale.TimeStamp = new byte[8];
        Assert.Throws<DatabaseException>(() => deleter.Delete(scope, stale));
        Assert.Equal(2, doSysLoginRole.Select(scope, 0).Length);
        // Deleting with the current stamp removes the role and the app-3 login row, while the row
        // with PosRoleId 8 is kept.
        deleter.Delete(scope, role);
        Assert.True(deleter.Cacheable);
        Assert.Empty(doSysAppRole.Select(scope, 0));
        var left = Assert.Single(doSysLoginRole.Select(scope, 0));
        Assert.Equal(8, left.PosRoleId);
        // A second delete of the same role throws.
        Assert.Throws<DatabaseException>(() => ado.Delete(scope, role));
    }

    [Fact]
    public void LoginRolesWithAndWithoutLogin()
    {
        var db = StandIn.Database();
        db.ExecuteNonQuery(CommandType.Text, "INSERT INTO MELDADEX_LoginRole (CashierId, ManagerRoleId, PosRoleId) VALUES (1, 7, 8); INSERT INTO MELDADEX_LoginRole (CashierId, ManagerRoleId, PosRoleId) VALUES (2, 9, 10)");

        // Select with a login ID returns only that cashier's row, and CashierId comes back as
        // LoginID.
        var mine = Assert.Single(doSysLoginRole.Select(db.DefaultScope, 2));
        Assert.Equal((2, 9, 10), (mine.LoginID, mine.ManagerRoleId, mine.PosRoleId));
        Assert.Equal(2, doSysLoginRole.Select(db.DefaultScope, 0).Length);
    }

    [Fact]
    public void ServerClock()
    {
        var now = doSysInformation.GetCurrentDate(StandIn.Database().DefaultScope);
        // The server date is compared with the local clock, within one minute either way.
        Assert.InRange(now, DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }
}
