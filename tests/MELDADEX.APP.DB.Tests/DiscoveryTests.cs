using System;
using System.Data.SqlClient;
using MELDADEX.APP.DB;
using Xunit;

public class DiscoveryTests
{
    [Fact]
    public void ServersListTheStandIn()
    {
        StandIn.ConnectionString("master"); // starts the stand-in
        Assert.Contains(Environment.MachineName + "\\STANDIN", Helper.Servers());

        // The named instance is expected to resolve on the loopback address, with any password
        // accepted.
        using (var cn = new SqlConnection(@"Data Source=127.0.0.1\STANDIN;Initial Catalog=master;User ID=sa;Password=any"))
        {
            cn.Open();
            Assert.Equal("master", cn.Database);
        }
    }

    [Fact]
    public void DatabasesListTheCatalogs()
    {
        var one = StandIn.Database();
        var two = StandIn.Database();
        // Catalogs created through either connection appear in one listing.
        var names = Helper.Databases(one.ConnectionString);

        Assert.Contains(new SqlConnectionStringBuilder(one.ConnectionString).InitialCatalog, names);
        Assert.Contains(new SqlConnectionStringBuilder(two.ConnectionString).InitialCatalog, names);
    }
}
