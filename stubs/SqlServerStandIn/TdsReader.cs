// SQL Server stand-in (see Program.cs): decodes RPC parameters (MS-TDS TYPE_INFO and values).
using System;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>A request parameter; Value is as SQLite takes it (long, double, string, byte[] or DBNull).</summary>
    public class SqlParam
    {
        public string Name;
        public bool Output;
        public ColumnKind Kind;
        public object Value;
    }

    public class TdsReader
    {
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        private readonly byte[] m;
        private int at;

        public TdsReader(byte[] message, int offset)
        {
            m = message;
            at = offset;
        }

        public bool End { get { return at >= m.Length; } }
        public int Peek() { return m[at]; }
        public int Byte() { return m[at++]; }
        public int UShort() { at += 2; return BitConverter.ToUInt16(m, at - 2); }
        public int Int() { at += 4; return BitConverter.ToInt32(m, at - 4); }
        public long Long() { at += 8; return BitConverter.ToInt64(m, at - 8); }

        public byte[] Take(int n)
        {
            byte[] b = new byte[n];
            Buffer.BlockCopy(m, at, b, 0, n);
            at += n;
            return b;
        }

        public string Chars(int n) { return Encoding.Unicode.GetString(Take(n * 2)); }

        public SqlParam Parameter()
        {
            SqlParam p = new SqlParam();
            p.Name = Chars(Byte());
            p.Output = (Byte() & 0x01) != 0;
            int type = Byte();
            switch (type)
            {
                case 0x26: // INTN
                    int size = Byte();
                    p.Kind = size == 1 ? ColumnKind.TinyInt : size == 2 ? ColumnKind.SmallInt : size == 4 ? ColumnKind.Int : ColumnKind.BigInt;
                    p.Value = Fixed(b => b.Length == 1 ? b[0] : b.Length == 2 ? BitConverter.ToInt16(b, 0) : b.Length == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0));
                    break;
                case 0x68: // BITN
                    Byte();
                    p.Kind = ColumnKind.Bit;
                    p.Value = Fixed(b => (long)b[0]);
                    break;
                case 0x6D: // FLTN
                    Byte();
                    p.Kind = ColumnKind.Float;
                    p.Value = Fixed(b => b.Length == 4 ? BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0));
                    break;
                case 0x6F: // DATETIMN
                    Byte();
                    p.Kind = ColumnKind.DateTime;
                    p.Value = Fixed(b => DateText(b.Length == 4
                        ? BaseDate.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2))
                        : BaseDate.AddDays(BitConverter.ToInt32(b, 0)).AddTicks((long)Math.Round(BitConverter.ToUInt32(b, 4) * (TimeSpan.TicksPerSecond / 300.0)))));
                    break;
                case 0x6A: // DECIMALN
                case 0x6C: // NUMERICN
                    Byte();
                    Byte();
                    int scale = Byte();
                    p.Kind = ColumnKind.Decimal;
                    p.Value = Fixed(b =>
                    {
                        byte[] mag = new byte[b.Length];
                        Buffer.BlockCopy(b, 1, mag, 0, b.Length - 1);
                        decimal d = (decimal)new System.Numerics.BigInteger(mag) / (decimal)Math.Pow(10, scale);
                        // The value is kept as a double, so a DECIMAL or NUMERIC parameter with
                        // more digits than a double holds loses precision, unlike SQL Server,
                        // which keeps it exact.
                        return (double)(b[0] == 1 ? d : -d);
                    });
                    break;
                case 0xE7: // NVARCHAR
                case 0xEF: // NCHAR
                case 0xA7: // VARCHAR
                case 0xAF: // CHAR
                    int max = UShort();
                    // The five collation bytes are skipped, and VARCHAR and CHAR text is read as
                    // Latin-1 whatever code page the collation names, whereas SQL Server decodes
                    // it by that collation.
                    Take(5);
                    p.Kind = ColumnKind.Text;
                    bool unicode = type == 0xE7 || type == 0xEF;
                    byte[] text = max == 0xFFFF ? Plp() : Short();
                    p.Value = text == null ? (object)DBNull.Value : (unicode ? Encoding.Unicode : Encoding.Latin1).GetString(text);
                    break;
                case 0xA5: // BIGVARBINARY
                case 0xAD: // BIGBINARY
                    int bmax = UShort();
                    p.Kind = ColumnKind.Binary;
                    byte[] bin = bmax == 0xFFFF ? Plp() : Short();
                    p.Value = bin == null ? (object)DBNull.Value : bin;
                    break;
                case 0x63: // NTEXT
                case 0x23: // TEXT
                case 0x22: // IMAGE
                    Int();
                    if (type != 0x22) Take(5);
                    p.Kind = type == 0x22 ? ColumnKind.Binary : ColumnKind.Text;
                    int length = Int();
                    if (length == -1) { p.Value = DBNull.Value; break; }
                    byte[] data = Take(length);
                    p.Value = type == 0x22 ? data : (object)(type == 0x63 ? Encoding.Unicode : Encoding.Latin1).GetString(data);
                    break;
                default:
                    // Types not listed above, such as MONEYN, GUIDTYPE and the date and time
                    // types, end the request with this error, while SQL Server accepts them.
                    throw new SqlError(8016, "The parameter type 0x" + type.ToString("X2") + " is not supported by the stand-in.");
            }
            return p;
        }

        public static string DateText(DateTime d)
        {
            return d.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture);
        }

        private object Fixed(Func<byte[], object> convert)
        {
            int length = Byte();
            if (length == 0) return DBNull.Value;
            object v = convert(Take(length));
            if (v is float) return (double)(float)v;
            if (v is double || v is string) return v;
            return Convert.ToInt64(v);
        }

        private byte[] Short()
        {
            int length = UShort();
            return length == 0xFFFF ? null : Take(length);
        }

        private byte[] Plp()
        {
            long total = Long();
            if (total == -1) return null;
            MemoryStream data = new MemoryStream();
            for (int chunk = Int(); chunk != 0; chunk = Int())
                data.Write(Take(chunk), 0, chunk);
            return data.ToArray();
        }
    }
}
