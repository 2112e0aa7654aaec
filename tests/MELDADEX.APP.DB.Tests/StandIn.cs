using System;
using System.Data;
using System.IO;
using MELDADEX.APP.DB;
using SqlServerStandIn;

/// <summary>
/// The SQL Server stand-in, started once in-process on a free loopback port with a temp data folder.
/// Each test takes a catalog of its own.
/// </summary>
public static class StandIn
{
    static readonly Lazy<StandInServer> Server = new Lazy<StandInServer>(() =>
    {
        var s = new StandInServer(new StandInOptions { Port = 0, DataFolder = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N")) });
        s.Start();
        AppDomain.CurrentDomain.ProcessExit += (o, e) => s.Dispose();
        return s;
    });

    public static string ConnectionString(string catalog, string user = "sa")
    {
        return "Data Source=127.0.0.1," + Server.Value.Port + ";Initial Catalog=" + catalog + ";User ID=" + user + ";Password=any";
    }

    public static string NewCatalog()
    {
        return "t" + Guid.NewGuid().ToString("N");
    }

    /// <summary>A database of a new catalog with Schema.sql loaded through the library.</summary>
    public static SqlDatabase Database(string name = SqlDatabase.DefaultName)
    {
        var db = new SqlDatabase(ConnectionString(NewCatalog()), name, null);
        using (var reader = new StreamReader(typeof(SqlDatabase).Assembly.GetManifestResourceStream("MELDADEX.APP.DB.Schema.sql")))
            db.ExecuteNonQuery(CommandType.Text, reader.ReadToEnd());
        return db;
    }
}
