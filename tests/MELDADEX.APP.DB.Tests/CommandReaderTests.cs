/*
 * Checks SmartCommand's typed parameter setters and SmartDataReader's typed getters, which turn
 * nulls into defaults, map enums and cut timestamps. SmartCommand is given a plain SqlCommand with
 * the parameters already added, and the tests read the values back from that command. The reader
 * tests wrap a DataTable reader whose three rows each cover one case: all nulls, small values, and
 * values that are out of range or empty.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using MELDADEX.APP.Core;
using MELDADEX.APP.DB;
using Xunit;

public class CommandReaderTests
{
    enum Tone : byte { Low = 1, High = 7 }

    [Fact]
    public void SmartCommandSetsTypedValues()
    {
        var cmd = new SqlCommand();
        // All five parameters exist beforehand; the setters only assign values, and a name not
        // present throws the collection's IndexOutOfRangeException.
        foreach (var n in new[] { "@A", "@B", "@C", "@D", "@E" }) cmd.Parameters.Add(new SqlParameter(n, null));
        var s = new SmartCommand(cmd);

        // A null string becomes "", while SetParamNullValue turns "" and a null nullable into
        // DBNull; names match with or without the leading @, and an enum is stored as its
        // underlying byte.
        s.SetParamValue("A", (string)null);
        s.SetParamNullValue("B", "");
        s.SetParamNullValue("@C", (int?)5);
        s.SetParamNullValue("D", (DateTime?)null);
        s.SetParamEnumValue("E", Tone.High);

        Assert.Equal("", cmd.Parameters["@A"].Value);
        Assert.Equal(DBNull.Value, cmd.Parameters["@B"].Value);
        Assert.Equal(5, cmd.Parameters["@C"].Value);
        Assert.Equal(DBNull.Value, cmd.Parameters["@D"].Value);
        Assert.Equal((byte)7, cmd.Parameters["@E"].Value);
        Assert.Throws<IndexOutOfRangeException>(() => s.SetParamValue("Missing", 1));
    }

    static SmartDataReader Reader()
    {
        var t = new DataTable();
        t.Columns.Add("Num", typeof(int));
        t.Columns.Add("Text", typeof(string));
        t.Columns.Add("Tone", typeof(object));
        t.Columns.Add("Stamp", typeof(byte[]));
        // First row: Num and Text null, Tone given by name in lower case, and a 9-byte Stamp.
        // Second row: Tone 1 and a null Stamp. Third row: Tone 5, which Tone does not define, and
        // an empty Stamp.
        t.Rows.Add(DBNull.Value, DBNull.Value, "high", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9 });
        t.Rows.Add(3, "x", 1, DBNull.Value);
        t.Rows.Add(4, "y", 5, new byte[0]);
        return new SmartDataReader(t.CreateDataReader(), "T");
    }

    [Fact]
    public void NullsGiveDefaults()
    {
        using (var r = Reader())
        {
            Assert.True(r.Read());
            Assert.Equal(0, r.GetInt32("Num"));
            Assert.Null(r.GetNullInt32("Num"));
            Assert.Equal("", r.GetString("Text"));
            Assert.Null(r.GetNullString("Text"));
            // GetLookup falls back to the given number as text when the column is null.
            Assert.Equal("12", r.GetLookup("Text", 12));
            // Nulls give defaults only through the typed getters; GetValue on a null column and a
            // getter of the wrong type both throw.
            Assert.Throws<Exception>(() => r.GetValue("Num"));
            Assert.Throws<Exception>(() => r.GetDateTime("Text"));
            // Column names are matched with case, and the error quotes the name that was asked
            // for.
            var ex = Assert.Throws<Exception>(() => r.GetInt32("num"));
            Assert.Contains("'num'", ex.Message);
        }
    }

    [Fact]
    public void EnumsByNameAndNumber()
    {
        using (var r = Reader())
        {
            r.Read();
            // "high" matches High, so names are compared ignoring case; the number 1 maps to Low.
            Assert.Equal(Tone.High, r.GetEnum<Tone>("Tone"));
            r.Read();
            Assert.Equal(Tone.Low, r.GetEnum("Tone", typeof(Tone)));
            r.Read();
            // An undefined number throws even when a default is given, and the message names both
            // the column and the value.
            var ex = Assert.Throws<Exception>(() => r.GetEnum<Tone>("Tone", Tone.Low));
            Assert.Contains("'Tone'", ex.Message);
            Assert.Contains("'5'", ex.Message);
        }
    }

    [Fact]
    public void TimeStampsAndBytes()
    {
        using (var r = Reader())
        {
            r.Read();
            // GetTimeStamp keeps the first 8 of the 9 bytes, while GetBytes returns them all; a
            // null gives null from both, and an empty value gives an empty array.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 }, r.GetTimeStamp("Stamp"));
            Assert.Equal(9, r.GetBytes("Stamp").Length);
            r.Read();
            Assert.Null(r.GetTimeStamp("Stamp"));
            Assert.Null(r.GetBytes("Stamp"));
            r.Read();
            Assert.Empty(r.GetBytes("Stamp"));
        }
    }

    [Fact]
    public void ConcurrencyChecks()
    {
        // a DataTable's reader reports 0 records affected, as an update that matched nothing
        using (var r = Reader())
            Assert.Throws<DatabaseException>(() => r.TestConcurrency(true));

        var empty = new DataTable();
        empty.Columns.Add("ID", typeof(int));
        // A reader with no rows fails the check even without the flag.
        using (var r = new SmartDataReader(empty.CreateDataReader()))
            Assert.Throws<DatabaseException>(() => r.TestConcurrency());
        using (var r = Reader())
        {
            // Reading 0 afterwards shows that the check moved the reader onto the first row, whose
            // Num is null.
            r.TestConcurrency();
            Assert.Equal(0, r.GetInt32("Num"));
        }
    }
}
