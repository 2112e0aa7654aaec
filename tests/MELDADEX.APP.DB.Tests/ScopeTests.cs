/*
 * Tests SqlDatabase transaction scopes. CreateScope(true) opens a shared scope that becomes this
 * thread's DefaultScope, and nested CreateScope(true) and CreateConnection calls join it.
 * CreateScope(false) gives a separate Private scope. Work is committed only when every level
 * commits, and ending any level without Commit rolls back the outer scope. Roles counts rows
 * outside any open scope, so it does not see uncommitted inserts.
 */
using System;
using System.Data;
using System.Threading;
using MELDADEX.APP.DB;
using Xunit;

public class ScopeTests
{
    const string InsertRole = "INSERT INTO MELDADEX_ApplicationRole (Code) VALUES ('R')";

    static int Roles(SqlDatabase db)
    {
        return Convert.ToInt32(db.ExecuteScalar(CommandType.Text, "SELECT COUNT(*) FROM MELDADEX_ApplicationRole"));
    }

    [Fact]
    public void CommitAndRollback()
    {
        var db = StandIn.Database("SCOPES");
        using (var scope = db.CreateScope(true))
        {
            scope.ExecuteNonQuery(CommandType.Text, InsertRole);
            Assert.Equal(0, Roles(db));
            scope.Commit();
        }
        Assert.Equal(1, Roles(db));

        // Disposing a scope without Commit rolls its insert back.
        using (var scope = db.CreateScope(true))
            scope.ExecuteNonQuery(CommandType.Text, InsertRole);
        Assert.Equal(1, Roles(db));
    }

    [Fact]
    public void NestedSharedScopeJoinsTheOuter()
    {
        var db = StandIn.Database();
        using (var outer = db.CreateScope(true))
        {
            Assert.Same(outer, db.DefaultScope);
            using (var inner = db.CreateScope(true))
            {
                Assert.Same(outer, inner);
                inner.ExecuteNonQuery(CommandType.Text, InsertRole);
                using (var c = db.CreateConnection())
                {
                    Assert.Same(outer, c.Scope);
                    c.ExecuteNonQuery(CommandType.Text, InsertRole);
                }
                // The inner Commit does not commit yet: both rows stay uncommitted and visible
                // only through outer.
                inner.Commit();
            }
            Assert.Equal(0, Roles(db));
            Assert.Equal(2, Convert.ToInt32(outer.ExecuteScalar(CommandType.Text, "SELECT COUNT(*) FROM MELDADEX_ApplicationRole")));
            outer.Commit();
        }
        Assert.Equal(2, Roles(db));
        // Once the outer scope ends, DefaultScope is a Default-type scope again.
        Assert.Equal(SqlDatabaseScopeType.Default, db.DefaultScope.Type);
    }

    [Fact]
    public void InnerScopeWithoutCommitRollsTheOuterBack()
    {
        var db = StandIn.Database();
        using (var outer = db.CreateScope(true))
        {
            outer.ExecuteNonQuery(CommandType.Text, InsertRole);
            using (db.CreateScope(true)) { }
            outer.Commit();
        }
        Assert.Equal(0, Roles(db));
    }

    [Fact]
    public void NamedScopeEndingOnAnotherThreadKeepsThisThreadsScope()
    {
        var db = StandIn.Database("SECOND");
        using (var outer = db.CreateScope(true))
        {
            // A scope opened on another thread is its own scope, and ending it leaves this
            // thread's outer scope in place.
            var other = new Thread(() => { using (var s = db.CreateScope(true)) s.Commit(); });
            other.Start();
            other.Join();
            Assert.Same(outer, db.DefaultScope);
            using (var inner = db.CreateScope(true))
                Assert.Same(outer, inner);
        }
    }

    [Fact]
    public void ConnectionAndRelease()
    {
        var db = StandIn.Database();
        // With no scope open, a connection runs as a Default scope, and its insert is counted
        // right after.
        using (var c = db.CreateConnection())
        {
            Assert.Equal(SqlDatabaseScopeType.Default, c.Type);
            c.ExecuteNonQuery(CommandType.Text, InsertRole);
            using (var r = c.ExecuteReader(CommandType.Text, "SELECT Code FROM MELDADEX_ApplicationRole"))
                Assert.True(r.Read());
        }
        Assert.Equal(1, Roles(db));

        var scope = db.CreateScope(true);
        scope.ExecuteNonQuery(CommandType.Text, InsertRole);
        // ReleaseScope ends the open shared scope without a commit: the insert is rolled back and
        // DefaultScope becomes a new object.
        db.ReleaseScope();
        Assert.NotSame(scope, db.DefaultScope);
        Assert.Equal(1, Roles(db));

        using (var isolated = db.CreateScope(false))
        {
            Assert.Equal(SqlDatabaseScopeType.Private, isolated.Type);
            Assert.NotSame(isolated, db.DefaultScope);
        }
    }
}
