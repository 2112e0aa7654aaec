// SQL Server stand-in (see Program.cs): encodes TDS tokens and values (MS-TDS).
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStandIn
{
    /// <summary>SQL Server column types the stand-in sends.</summary>
    public enum ColumnKind { TinyInt, SmallInt, Int, BigInt, Bit, Float, DateTime, Decimal, Text, Binary }

    public class Column
    {
        public string Name;
        public ColumnKind Kind;
        /// <summary>Digits after the point of a decimal column.</summary>
        public int Scale = TdsWriter.DecimalScale;

        public Column(string name, ColumnKind kind)
        {
            Name = name;
            Kind = kind;
        }
    }

    /// <summary>Builds a TDS message body, little-endian unless named otherwise.</summary>
    public class TdsWriter
    {
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly DateTime BaseDate = new DateTime(1900, 1, 1);
        public const int DecimalScale = 4;

        private readonly MemoryStream ms = new MemoryStream();

        public byte[] ToArray() { return ms.ToArray(); }

        public void Byte(int b) { ms.WriteByte((byte)b); }
        public void Bytes(byte[] b) { ms.Write(b, 0, b.Length); }
        public void UShort(int v) { Bytes(BitConverter.GetBytes((ushort)v)); }
        public void Int(int v) { Bytes(BitConverter.GetBytes(v)); }
        public void Long(long v) { Bytes(BitConverter.GetBytes(v)); }

        public void BVarChar(string s)
        {
            Byte(s.Length);
            Bytes(Encoding.Unicode.GetBytes(s));
        }

        public void UsVarChar(string s)
        {
            UShort(s.Length);
            Bytes(Encoding.Unicode.GetBytes(s));
        }

        /// <summary>A token with a ushort length before its body.</summary>
        public void Token(int type, Action<TdsWriter> body)
        {
            TdsWriter inner = new TdsWriter();
            body(inner);
            byte[] data = inner.ToArray();
            Byte(type);
            UShort(data.Length);
            Bytes(data);
        }

        public void EnvChange(int type, byte[] newValue, byte[] oldValue)
        {
            Token(0xE3, w =>
            {
                w.Byte(type);
                w.Byte(newValue.Length); w.Bytes(newValue);
                w.Byte(oldValue.Length); w.Bytes(oldValue);
            });
        }

        public void EnvChange(int type, string newValue, string oldValue)
        {
            Token(0xE3, w =>
            {
                w.Byte(type);
                w.BVarChar(newValue);
                w.BVarChar(oldValue);
            });
        }

        public void Done(int token, int status, int command, long count)
        {
            Byte(token);
            UShort(status);
            UShort(command);
            Long(count);
        }

        /// <summary>
        /// Sends every error with state 1, class 16, an empty procedure name and line number 1,
        /// where SQL Server reports the values of the actual error.
        /// </summary>
        public void Error(int number, string message, string server)
        {
            Token(0xAA, w =>
            {
                w.Int(number);
                w.Byte(1);
                w.Byte(16);
                w.UsVarChar(message);
                w.BVarChar(server);
                w.BVarChar("");
                w.Int(1);
            });
        }

        /// <summary>
        /// Gives every column user type 0 and the flags 0x0001 (nullable), where SQL Server sets
        /// them from each column's definition.
        /// </summary>
        public void ColumnMetadata(Column[] columns)
        {
            Byte(0x81);
            UShort(columns.Length);
            foreach (Column c in columns)
            {
                Int(0);
                UShort(0x0001);
                TypeInfo(c.Kind, c.Scale);
                BVarChar(c.Name ?? "");
            }
        }

        public void TypeInfo(ColumnKind kind, int scale = DecimalScale)
        {
            switch (kind)
            {
                case ColumnKind.TinyInt: Byte(0x26); Byte(1); break;
                case ColumnKind.SmallInt: Byte(0x26); Byte(2); break;
                case ColumnKind.Int: Byte(0x26); Byte(4); break;
                case ColumnKind.BigInt: Byte(0x26); Byte(8); break;
                case ColumnKind.Bit: Byte(0x68); Byte(1); break;
                case ColumnKind.Float: Byte(0x6D); Byte(8); break;
                case ColumnKind.DateTime: Byte(0x6F); Byte(8); break;
                // Every decimal column is declared with precision 38, where SQL Server sends the
                // column's own precision.
                case ColumnKind.Decimal: Byte(0x6A); Byte(17); Byte(38); Byte(scale); break;
                // Text always goes out as nvarchar(max) with one fixed collation, and binary as
                // varbinary(max), where SQL Server sends the declared length and the column's
                // collation.
                case ColumnKind.Text: Byte(0xE7); UShort(0xFFFF); Bytes(Collation); break;
                case ColumnKind.Binary: Byte(0xA5); UShort(0xFFFF); break;
            }
        }

        public void Row(Column[] columns, object[] values)
        {
            Byte(0xD1);
            for (int i = 0; i < columns.Length; i++)
                Value(columns[i].Kind, values[i], columns[i].Scale);
        }

        /// <summary>A value as in a ROW or RETURNVALUE (NULL for null or DBNull).</summary>
        public void Value(ColumnKind kind, object value, int scale = DecimalScale)
        {
            bool isNull = value == null || value is DBNull;
            CultureInfo inv = CultureInfo.InvariantCulture;
            switch (kind)
            {
                case ColumnKind.TinyInt:
                case ColumnKind.SmallInt:
                case ColumnKind.Int:
                case ColumnKind.BigInt:
                    int size = kind == ColumnKind.TinyInt ? 1 : kind == ColumnKind.SmallInt ? 2 : kind == ColumnKind.Int ? 4 : 8;
                    if (isNull) { Byte(0); break; }
                    Byte(size);
                    byte[] b = BitConverter.GetBytes(Convert.ToInt64(value, inv));
                    ms.Write(b, 0, size);
                    break;
                case ColumnKind.Bit:
                    if (isNull) { Byte(0); break; }
                    Byte(1); Byte(Convert.ToInt64(value, inv) != 0 ? 1 : 0);
                    break;
                case ColumnKind.Float:
                    if (isNull) { Byte(0); break; }
                    Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(value, inv)));
                    break;
                case ColumnKind.DateTime:
                    if (isNull) { Byte(0); break; }
                    DateTime d = ToDateTime(value);
                    Byte(8);
                    Int((d.Date - BaseDate).Days);
                    Int((int)Math.Round((d - d.Date).Ticks / (TimeSpan.TicksPerSecond / 300.0)));
                    break;
                case ColumnKind.Decimal:
                    if (isNull) { Byte(0); break; }
                    decimal m = Math.Round(Convert.ToDecimal(value, inv), scale);
                    int[] bits = decimal.GetBits(m);
                    System.Numerics.BigInteger mag = new System.Numerics.BigInteger(new decimal(bits[0], bits[1], bits[2], false, 0));
                    mag *= System.Numerics.BigInteger.Pow(10, scale - ((bits[3] >> 16) & 0xFF));
                    byte[] mb = new byte[16];
                    mag.ToByteArray().AsSpan(0, Math.Min(16, mag.GetByteCount())).CopyTo(mb);
                    Byte(17); Byte(m < 0 ? 0 : 1); Bytes(mb);
                    break;
                case ColumnKind.Text:
                    Plp(isNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(value, inv)));
                    break;
                case ColumnKind.Binary:
                    Plp(isNull ? null : value as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(value, inv)));
                    break;
            }
        }

        private void Plp(byte[] data)
        {
            if (data == null) { Long(-1); return; }
            Long(data.Length);
            if (data.Length > 0) { Int(data.Length); Bytes(data); }
            Int(0);
        }

        public static DateTime ToDateTime(object value)
        {
            if (value is DateTime) return (DateTime)value;
            return DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }
    }
}
