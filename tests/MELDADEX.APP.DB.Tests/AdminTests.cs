using System;
using System.Data;
using System.IO;
using System.Linq;
using MELDADEX.APP.Common;
using MELDADEX.APP.DB;
using Xunit;

public class AdminTests
{
    /// <summary>A module's database admin, as a caller writes one.</summary>
    class StoreAdmin : DatabaseAdminBase
    {
        /// <summary>
        /// The module is Store, number 7, at version 2.3; the two further versions are what the
        /// base checks against, and the expected error message later names 2.3.1 as the required
        /// one.
        /// </summary>
        public StoreAdmin() : base(new ModuleDescriptor(7, "Store", new Version(2, 3)), new Version(2, 3, 1), new Version(2, 3, 9)) { }

        /// <summary>
        /// This override never returns null, so any null a test expects comes from the base class's
        /// enum overload, not from here.
        /// </summary>
        public override DatabaseAdminScriptBase GetActionScript(SqlDatabaseScope scope, int number)
        {
            if (number == DatabaseAdminAction.ACTION_REMOVE) return new DatabaseAdminScriptRemove(this);
            var script = new DatabaseAdminScriptInstall(this);
            // Only a fresh install gets the schema script; every other action number gets an
            // install script with no scripts, which the upgrade step relies on.
            if (number == DatabaseAdminAction.ACTION_INSTALL) script.AddScript(typeof(SqlDatabase).Assembly, "Schema.sql");
            return script;
        }
    }

    /// <summary>
    /// Each script stream is read whole and run as one text batch, and only then is the action
    /// committed; committing first would record the new state before the schema exists.
    /// </summary>
    static void Run(SqlDatabaseScope scope, DatabaseAdminScriptBase script)
    {
        foreach (Stream s in script.Scripts)
            using (var reader = new StreamReader(s))
                scope.ExecuteNonQuery(CommandType.Text, reader.ReadToEnd());
        script.Commit(scope);
    }

    static DatabaseAdminActionEnum[] Actions(StoreAdmin admin, SqlDatabaseScope scope)
    {
        return admin.GetActionList(scope).Select(a => a.Action).ToArray();
    }

    [Fact]
    public void InstallUpgradeAndRemove()
    {
        var scope = new SqlDatabase(StandIn.ConnectionString(StandIn.NewCatalog())).DefaultScope;
        var admin = new StoreAdmin();
        // On a new catalog Check fails, and the offered actions are Install and Remove.
        Assert.False(admin.Check(scope));
        Assert.Equal(new[] { DatabaseAdminActionEnum.Install, DatabaseAdminActionEnum.Remove }, Actions(admin, scope));
        Assert.Equal("The Store database is not installed.", admin.ErrorMessage);

        var install = admin.GetActionScript(scope, DatabaseAdminActionEnum.Install);
        Assert.Single(install.Scripts);
        Run(scope, install);
        // The install is expected to store the module's version "2.3" in the system application
        // data.
        Assert.Equal("2.3", doSysAppData.Read(scope, ObjectNumber.Create(0, 7, 0, 1)));
        Assert.True(admin.IsUpToDate);
        Assert.Equal(new[] { DatabaseAdminActionEnum.None, DatabaseAdminActionEnum.Remove }, Actions(admin, scope));
        // An up-to-date database offers no upgrade script.
        Assert.Null(admin.GetActionScript(scope, DatabaseAdminActionEnum.Upgrade));

        doSysAppData.Update(scope, 7000001, "2.1", null);
        // Check still passes after the stored version changes, because the admin keeps the version
        // it last read; only ReadVersion picks up "2.1".
        Assert.True(admin.Check(scope));
        admin.ReadVersion(scope);
        Assert.False(admin.Check(scope));
        Assert.Equal(new[] { DatabaseAdminActionEnum.Upgrade, DatabaseAdminActionEnum.Remove }, Actions(admin, scope));
        Assert.Equal("The Store database has version 2.1, but version 2.3.1 is required.", admin.ErrorMessage);
        // Asking for Install on an outdated database yields the upgrade path, so none of the
        // schema scripts are included.
        var upgrade = admin.GetActionScript(scope, DatabaseAdminActionEnum.Install);
        Assert.Empty(upgrade.Scripts);
        Run(scope, upgrade);
        Assert.True(admin.IsUpToDate);

        Run(scope, admin.GetActionScript(scope, DatabaseAdminActionEnum.Remove));
        Assert.False(admin.IsInstalled);
        // After removal, ReadSafe gives an empty string for the record instead of failing.
        Assert.Equal("", doSysAppData.ReadSafe(scope, 7000001));
    }

    [Fact]
    public void VersionRules()
    {
        // A check version of 2.4 against a module at 2.3 is expected to be rejected by the base
        // constructor, while StoreAdmin's 2.3.9 is accepted.
        Assert.Throws<ArgumentOutOfRangeException>(() => new StoreAdminWith(new Version(2, 4)));
        var scope = StandIn.Database().DefaultScope;
        var admin = new StoreAdmin();
        // Stored versions are set directly to probe the rules: "3.0" fails Check, "2.9" counts as
        // up to date, and "3" without a minor part counts as not installed.
        doSysAppData.Update(scope, 7000001, "3.0", null);
        Assert.False(admin.Check(scope));
        doSysAppData.Update(scope, 7000001, "2.9", null);
        admin.ReadVersion(scope);
        Assert.True(admin.IsUpToDate);
        doSysAppData.Update(scope, 7000001, "3", null);
        admin.ReadVersion(scope);
        Assert.False(admin.IsInstalled);
    }

    class StoreAdminWith : DatabaseAdminBase
    {
        public StoreAdminWith(Version check) : base(new ModuleDescriptor(7, "Store", new Version(2, 3)), new Version(2, 3), check) { }
        public override DatabaseAdminScriptBase GetActionScript(SqlDatabaseScope scope, int number) { return null; }
    }
}
