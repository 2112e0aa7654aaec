/*
 * Exercises the settings stores. doSysAppData holds rows per ID, with static Read, Update and
 * Delete helpers and a caption band that lives in CustomCaption. doSysLoginData rows are keyed by
 * two IDs. EmailSettings are stored as XML in ConfigurationExt through ConfigCommand. Each test
 * uses its own catalog, and the email test sets AppSettings.Database first because ConfigCommand
 * takes no scope argument.
 */
using System.Data;
using System.Linq;
using MELDADEX.APP.Core.Shared;
using MELDADEX.APP.DB;
using Xunit;

public class SettingsDataTests
{
    [Fact]
    public void AppDataRows()
    {
        var scope = StandIn.Database().DefaultScope;
        var ado = new doSysAppData();
        ado.Insert(scope, 500, new recSysAppData("zero", 0) { Data = "d0" });
        ado.Insert(scope, 500, new recSysAppData("two", 2));
        // A second insert with Number 2 under the same ID leaves one row holding the later text
        // "TWO".
        ado.Insert(scope, 500, new recSysAppData("TWO", 2));

        // GetList returns rows in Number order.
        Assert.Equal(new[] { "zero", "TWO" }, ado.GetList(scope, 500).Select(r => r.Text));
        var first = ado.Get(scope, 500);
        // Get returns the row with Number 0, its Data round-tripped and its Number read back as a
        // byte.
        Assert.Equal(("zero", "d0", (byte)0), (first.Text, first.Data, first.Number));
        Assert.Null(ado.Get(scope, 501));

        // Delete matches on Number, so a null Text still removes the Number 2 row.
        ado.Delete(scope, 500, new recSysAppData(null, 2));
        Assert.Single(ado.GetList(scope, 500));
    }

    [Fact]
    public void AppDataStatics()
    {
        var catalog = StandIn.NewCatalog();
        var bare = new SqlDatabase(StandIn.ConnectionString(catalog));
        // ReadSafe returns "" on a catalog with no schema instead of throwing.
        Assert.Equal("", doSysAppData.ReadSafe(bare.DefaultScope, 1));

        var scope = StandIn.Database().DefaultScope;
        doSysAppData.Update(scope, 7, "1.2", "data");
        // A later Update replaces the text, and its null data reads back as "" from ReadData.
        doSysAppData.Update(scope, 7, "1.3", null);
        Assert.Equal("1.3", doSysAppData.Read(scope, 7));
        Assert.Equal("1.3", doSysAppData.ReadSafe(scope, 7));
        Assert.Equal("", doSysAppData.ReadData(scope, 7));

        doSysAppData.Update(scope, 7, "", null);
        Assert.Equal("", doSysAppData.Read(scope, 7));
        doSysAppData.Update(scope, 8, "x", null);
        // After Delete, ReadSafe yields "", the same as for an ID that was never written.
        doSysAppData.Delete(scope, 8);
        Assert.Equal("", doSysAppData.ReadSafe(scope, 8));
    }

    [Fact]
    public void CaptionIdsUseCustomCaption()
    {
        var db = StandIn.Database();
        var scope = db.DefaultScope;
        var ado = new doSysAppData();
        // Two inserts with Style 2 under this ID keep a single row carrying the later Data,
        // "Cost".
        ado.Insert(scope, 101100003, new recSysAppData("t") { Style = 2, Data = "Price" });
        ado.Insert(scope, 101100003, new recSysAppData("t") { Style = 2, Data = "Cost" });
        ado.Insert(scope, 101100004, new recSysAppData("t") { Style = 20, Data = "Extra" });

        var captions = ado.GetList(scope, 101100003);
        var one = Assert.Single(captions);
        Assert.Equal((2, "Cost"), (one.Style, one.Data));
        Assert.Equal(20, Assert.Single(ado.GetList(scope, 101100004)).Style);
        // The two IDs that follow return empty lists because nothing was inserted for them.
        Assert.Empty(ado.GetList(scope, 101100005));
        Assert.Empty(ado.GetList(scope, 101100006));

        // With a Style 20 row already present, InsertCustomCaption only resets that row's Data to
        // "CUSTOMTEXT12".
        ado.InsertCustomCaption(scope, 101100004, new recSysAppData("t"));
        var reset = Assert.Single(ado.GetList(scope, 101100004));
        Assert.Equal((20, "CUSTOMTEXT12"), (reset.Style, reset.Data));
        // The raw delete shows these rows live in CustomCaption, and clearing Style 20 makes the
        // next call seed a whole band.
        db.ExecuteNonQuery(CommandType.Text, "DELETE FROM CustomCaption WHERE Style = 20");
        ado.InsertCustomCaption(scope, 101100004, new recSysAppData("t"));
        var band = ado.GetList(scope, 101100004).OrderBy(r => r.Style).ToArray();
        // The seeded band runs Styles 19 through 33, which is 15 rows, with "CUSTOMTEXT11" at
        // Style 19 and "CUSTOMTEXT12" at Style 33.
        Assert.Equal(Enumerable.Range(19, 15), band.Select(r => r.Style));
        Assert.Equal(("CUSTOMTEXT11", "CUSTOMTEXT12"), (band[0].Data, band[14].Data));
    }

    [Fact]
    public void LoginData()
    {
        var scope = StandIn.Database().DefaultScope;
        var ado = new doSysLoginData();
        ado.Insert(scope, 1, 9, new recSysLoginData { Type = 2, Number = 0, Text = "b" });
        ado.Insert(scope, 1, 9, new recSysLoginData { Type = 1, Number = 3, Text = "a", Data = "x" });
        // Re-inserting Type 1 and Number 3 leaves one row with the later Text "A" and a null Data;
        // the earlier "x" is not kept.
        ado.Insert(scope, 1, 9, new recSysLoginData { Type = 1, Number = 3, Text = "A" });
        ado.Insert(scope, 2, 9, new recSysLoginData { Type = 1, Number = 0, Text = "other" });

        var list = ado.GetList(scope, 1, 9);
        // Rows are ordered by Type, and the row filed under first ID 2 is excluded.
        Assert.Equal(new[] { "A", "b" }, list.Select(r => r.Text));
        Assert.Equal(((byte)1, (byte)3, (string)null), (list[0].Type, list[0].Number, list[0].Data));

        // Deleting by the row read back removes it and leaves only the Type 2 row.
        ado.Delete(scope, 1, 9, list[0]);
        Assert.Equal("b", Assert.Single(ado.GetList(scope, 1, 9)).Text);
    }

    [Fact]
    public void EmailSettingsKeepOtherSections()
    {
        var db = StandIn.Database();
        AppSettings.Database = db;
        // With no configuration stored, the read returns settings whose Subject is null.
        Assert.Null(ConfigCommand.ReadEmailSettings().Subject);

        ConfigCommand.SaveEmailSettings(new EmailSettings { Subject = "Hi", MessageBody = "Body", Signature = "Me" });
        var read = ConfigCommand.ReadEmailSettings();
        Assert.Equal(("Hi", "Body", "Me"), (read.Subject, read.MessageBody, read.Signature));

        // Seeding the XML by hand checks that saving rewrites only the EmailSettings section.
        db.ExecuteNonQuery(CommandType.Text, "UPDATE ConfigurationExt SET xmlData = '<Configuration><Printer>P1</Printer><EmailSettings><Subject>Old</Subject></EmailSettings></Configuration>'");
        ConfigCommand.SaveEmailSettings(new EmailSettings { Subject = "New", MessageBody = "B2" });
        read = ConfigCommand.ReadEmailSettings();
        // A null Signature is saved and read back as "".
        Assert.Equal(("New", "B2", ""), (read.Subject, read.MessageBody, read.Signature));
        var xml = (string)db.ExecuteScalar(CommandType.Text, "SELECT xmlData FROM ConfigurationExt");
        Assert.Contains("<Printer>P1</Printer>", xml);
        // The save updates the one existing row instead of adding another.
        Assert.Equal(1, System.Convert.ToInt32(db.ExecuteScalar(CommandType.Text, "SELECT COUNT(*) FROM ConfigurationExt")));
    }
}
