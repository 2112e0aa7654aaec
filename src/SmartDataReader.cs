#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;

using MELDADEX.APP.Core;
using MELDADEX.APP.Common;

#endregion

namespace MELDADEX.APP.DB
{
    /// <summary>
    /// SmartDataReader
    /// </summary>
    /// 
    public sealed class SmartDataReader : IDisposable
    {
        #region Section: Constructor & Destructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// 
        public SmartDataReader(IDataReader reader) : this(reader, null) { }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="reader">Reader</param>
        /// <param name="table">Table name</param>
        /// 
        public SmartDataReader(IDataReader reader, string table)
        {
            // Wraps an IDataReader so columns are read by name, with NULL mapped to a type default
            // or to null depending on the method. A null reader is rejected here, so every later
            // member can use _reader without checks.
            if (reader == null)
                throw new ArgumentNullException("reader");

            _reader        = reader;
            _table         = table;
            // The name-to-ordinal map is built lazily on the first lookup by name, so constructing
            // the wrapper does not touch the reader's fields.
            _columnsByName = null;
        }
        #endregion

        #region Section: IDataReader members and properties

        /// <summary>
        /// Close / Dispose
        /// </summary>
        /// 
        public void Close()
        {
            _reader.Close();
        }

        /// <summary>
        /// Depth
        /// </summary>
        /// 
        public int Depth
        {
            get { return _reader.Depth; }
        }

        /// <summary>
        /// GetSchemaTable
        /// </summary>
        /// 
        public DataTable GetSchemaTable()
        {
            return _reader.GetSchemaTable();
        }

        /// <summary>
        /// IsClosed
        /// </summary>
        /// 
        public bool IsClosed
        {
            get { return _reader.IsClosed; }
        }

        /// <summary>
        /// NextResult
        /// </summary>
        /// <param name="table">Table name</param>
        /// 
        public bool NextResult(string table)
        {
            // Cached ordinals belong to the current result set. They are dropped before advancing
            // because the next result set can have different columns. They are dropped even when
            // there is no further result set.
            _table         = table;
            _columnsByName = null;

            return _reader.NextResult();
        }

        /// <summary>
        /// Read
        /// </summary>
        /// 
        public bool Read()
        {
            return _reader.Read();
        }

        /// <summary>
        /// RecordsAffected
        /// </summary>
        /// 
        public int RecordsAffected
        {
            get { return _reader.RecordsAffected; }
        }

        /// <summary>
        /// IDisposable Dispose
        /// </summary>
        /// 
        public void Dispose()
        {
            if (_reader != null)
                _reader.Dispose();
        }

        #endregion

        #region Section: Column checking and caching

        /// <summary>
        /// Get columns by name
        /// </summary>
        /// 
        private Dictionary<string, int> _ColumnsByName
        {
            get
            {
                if (_columnsByName == null)
                {
                    // The map is built from the fields of the current result set. The default
                    // comparer makes lookups case-sensitive. Two columns with the same name make
                    // Add throw ArgumentException on the first name lookup.
                    _columnsByName = new Dictionary<string, int>();
                    
                    for (int f = 0; f < _reader.FieldCount; f++)
                        _columnsByName.Add(_reader.GetName(f), f);
                }

                return _columnsByName;
            }
        }

        /// <summary>
        /// Test if column exists
        /// </summary>
        /// <param name="column">Column name to check</param>
        /// 
        public bool TestColumn(string column)
        {
            return _ColumnsByName.ContainsKey(column);
        }

        /// <summary>
        /// GetOrdinal
        /// </summary>
        /// 
        public int GetOrdinal(string column)
        {
            int ordinal;

            if (_ColumnsByName.TryGetValue(column, out ordinal))
                return ordinal;

            // An unknown name throws instead of returning -1; use TestColumn to probe optional
            // columns.
            throw new Exception(string.Format(ResSysText.DataReaderInvalidColumn, column));
        }

        /// <summary>
        /// Get column value. Exception if column value is null
        /// </summary>
        /// <param name="column">Column name</param>
        /// 
        public object GetValue(string column)
        {
            int ordinal = GetOrdinal(column);

            // Unlike the typed getters, NULL is an error here; GetNullValue returns null instead.
            if (!_reader.IsDBNull(ordinal))
                return _reader.GetValue(ordinal);

            throw new Exception(string.Format(ResSysText.DataReaderNullColumn, column));
        }

        /// <summary>
        /// Get column value. Can be null
        /// </summary>
        /// <param name="column">Column name</param>
        /// 
        public object GetNullValue(string column)
        {
            int ordinal = GetOrdinal(column);

            if (!_reader.IsDBNull(ordinal))
                return _reader.GetValue(ordinal);

            return null;
        }

        /// <summary>
        /// Is column value null ?
        /// </summary>
        /// <param name="column">Column name</param>
        /// 
        public bool IsDBNull(string column)
        {
            return _reader.IsDBNull(GetOrdinal(column));
        }

        /// <summary>
        /// Is column null then 0 else returns column int32 value
        /// </summary>
        /// <param name="column">Column name</param>
        /// 
        public int GetInt32(string column)
        {
            int ordinal = GetOrdinal(column);

            // Convert.ToInt32 accepts any convertible type, not just int. A bigint above
            // 2147483647 throws OverflowException, and a float 2.5 becomes 2 by rounding to even.
            if (!_reader.IsDBNull(ordinal))
                return Convert.ToInt32(_reader.GetValue(ordinal));

            // NULL and a stored 0 both give 0; GetNullInt32 keeps them apart.
            return 0;
        }

        /// <summary>
        /// Is column null then return NULL else returns column int32 value
        /// </summary>
        /// <param name="column">Column name</param>
        /// 
        public int? GetNullInt32(string column)
        {
            int ordinal = GetOrdinal(column);

            if (!_reader.IsDBNull(ordinal))
                return Convert.ToInt32(_reader.GetValue(ordinal));

            return null;
        }

        /// <summary>
        /// Is column null then 0 else returns column int16 value
        /// </summary>
        /// <param name="column">Column name</param>
        /// 
        public short GetInt16(string column)
        {
            int ordinal = GetOrdinal(column);

            if (!_reader.IsDBNull(ordinal))
                return Convert.ToInt16(_reader.GetValue(ordinal));

            return 0;
        }


        /// <summary>
        /// Is column null then 0 else returns column byte value
        /// </summary>
        /// <param name="column">Column name</param>
        /// 
        public byte GetByte(string column)
        {
            int ordinal = GetOrdinal(column);

            // Values outside 0..255 throw OverflowException.
            if (!_reader.IsDBNull(ordinal))
                return Convert.ToByte(_reader.GetValue(ordinal));

            return 0;
        }

        /// <summary>
        /// Is column null then 0 else returns column float value
        /// </summary>
        /// <param name="column">Column name</param>
        /// 
        public float GetSingle(string column)
        {
            int ordinal = GetOrdinal(column);

            if (!_reader.IsDBNull(ordinal))
                return Convert.ToSingle(_reader.GetValue(ordinal));

            return 0;
        }

        /// <summary>
        /// Is column null then 0 else returns column double value
        /// </summary>
        /// <param name="column">Column name</param>
        /// 
        public double GetDouble(string column)
        {
            int ordinal = GetOrdinal(column);

            if (!_reader.IsDBNull(ordinal))
                return Convert.ToDouble(_reader.GetValue(ordinal));

            return 0;
        }

        /// <summary>
        /// Is column null then NULL else returns column double value
        /// </summary>
        /// <param name="column">Column name</param>
        /// 
        public double? GetNullDouble(string column)
        {
            int ordinal = GetOrdinal(column);

            if (!_reader.IsDBNull(ordinal))
                return Convert.ToDouble(_reader.GetValue(ordinal));

            return null;
        }

        /// <summary>
        /// Is column null then 0 else returns column decimal value
        /// </summary>
        /// <param name="column">Column name</param>
        /// 
        public decimal GetDecimal(string column)
        {
            int ordinal = GetOrdinal(column);

            if (!_reader.IsDBNull(ordinal))
                return Convert.ToDecimal(_reader.GetValue(ordinal));

            return decimal.Zero;
        }
        /// <summary>
        /// Is column null then NULL else returns column decimal value
        /// </summary>
        /// <param name="column">Column name</param>
        /// 
        public decimal? GetNullDecimal(string column)
        {
            int ordinal = GetOrdinal(column);

            if (!_reader.IsDBNull(ordinal))
                return Convert.ToDecimal(_reader.GetValue(ordinal));

            return null;
        }


        /// <summary>
        /// Is column null then false else returns column boolean value
        /// </summary>
        /// <param name="column">Column name</param>
        /// 
        public bool GetBoolean(string column)
        {
            int ordinal = GetOrdinal(column);

            // A numeric value converts as nonzero is true. Text must read "True" or "False", in
            // any case.
            if (!_reader.IsDBNull(ordinal))
                return Convert.ToBoolean(_reader.GetValue(ordinal));

            return false;
        }

        /// <summary>
        /// Is column null then NULL else returns column boolean value
        /// </summary>
        /// <param name="column">Column name</param>
        /// 
        public bool? GetNullBoolean(string column)
        {
            int ordinal = GetOrdinal(column);

            if (!_reader.IsDBNull(ordinal))
                return Convert.ToBoolean(_reader.GetValue(ordinal));

            return null;
        }


        /// <summary>
        /// Is column null then string.Empty else returns column string value
        /// </summary>
        /// <param name="column">Column name</param>
        /// 
        public string GetString(string column)
        {
            int ordinal = GetOrdinal(column);

            // ToString formats non-text columns with the current culture, so a decimal may come
            // back with a comma as its separator.
            if (!_reader.IsDBNull(ordinal))
                return _reader.GetValue(ordinal).ToString();

            return string.Empty;
        }

        /// <summary>
        /// Is column null then NULL else returns column string value
        /// </summary>
        /// <param name="column">Column name</param>
        /// 
        public string GetNullString(string column)
        {
            int ordinal = GetOrdinal(column);

            if (!_reader.IsDBNull(ordinal))
                return _reader.GetValue(ordinal).ToString();

            return null;
        }

        /// <summary>
        /// GetLookup
        /// </summary>
        /// 
        public string GetLookup(string column, int ID)
        {
            int ordinal = GetOrdinal(column);

            // A NULL lookup text falls back to the key itself: ID 42 gives "42". An ID of 0 gives
            // an empty string.
            if (!_reader.IsDBNull(ordinal))
                return _reader.GetValue(ordinal).ToString();
            else if (ID != 0)
                return ID.ToString();

            return string.Empty;
        }

        /// <summary>
        /// Returns column datetime value. Exception if column value is null
        /// </summary>
        /// <param name="column">Column name</param>
        /// 
        public DateTime GetDateTime(string column)
        {
            // This goes through GetValue, so a NULL column throws rather than returning a default.
            return Convert.ToDateTime(GetValue(column));
        }

        /// <summary>
        /// Is column null then NULL else returns column datetime value
        /// </summary>
        /// <param name="column">Column name</param>
        /// 
        public DateTime? GetNullDateTime(string column)
        {
            int ordinal = GetOrdinal(column);

            if (!_reader.IsDBNull(ordinal))
                return Convert.ToDateTime(_reader.GetValue(ordinal));

            return null;
        }

        /// <summary>
        /// GetTimeStamp
        /// </summary>
        /// 
        public byte[] GetTimeStamp(string column)
        {
            byte[] stamp;

            int ordinal = GetOrdinal(column);

            if (_reader.IsDBNull(ordinal))
                return null;

            // The buffer is fixed at 8 bytes, the size of a SQL Server rowversion. A longer binary
            // value yields only its first 8 bytes.
            stamp = new byte[8];

            _reader.GetBytes(ordinal, 0L, stamp, 0, stamp.Length);

            return stamp;
        }

        /// <summary>
        /// GetBytes
        /// </summary>
        /// 
        public byte[] GetBytes(string column)
        {
            byte[] bytes;

            int ordinal = GetOrdinal(column);

            if (_reader.IsDBNull(ordinal))
                return null;

            // Called with a null buffer, GetBytes returns the field length without copying; the
            // second call fills an array of exactly that size. An empty non-NULL value gives a
            // zero-length array, while NULL gives null.
            bytes = new byte[_reader.GetBytes(ordinal, 0L, null, 0, Int32.MaxValue)];

            _reader.GetBytes(ordinal, 0L, bytes, 0, bytes.Length);

            return bytes;
        }

        /// <summary>
        /// Return a recordset column value as an enum given an Enum type
        /// The method will convert the enum stored as string or int back into
        /// the correct Enum type
        /// </summary>
        /// 
        public object GetEnum(string column, Type type)
        {
            // GetValue runs first, so a NULL column throws before any enum conversion. Only
            // ArgumentOutOfRangeException is rewrapped with the column name and value; any other
            // conversion error passes through unchanged.
            object value = GetValue(column);

            try
            {
                return ConvertExt.ObjectToEnum(value, type);
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new Exception(string.Format(ResSysText.DataReaderInvalidEnum, column, value));
            }
        }

        /// <summary>
        /// Return a recordset column value as an enum given an Enum type
        /// The method will convert the enum stored as string or int back into
        /// the correct Enum type
        /// </summary>
        /// 
        public T GetEnum<T>(string column) where T : struct
        {
            object value = GetValue(column);

            try
            {
                return ConvertExt.ObjectToEnum<T>(value);
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new Exception(string.Format(ResSysText.DataReaderInvalidEnum, column, value));
            }
        }

        /// <summary>
        /// Return a recordset column value as an enum given an Enum type
        /// The method will convert the enum stored as string or int back into
        /// the correct Enum type
        /// </summary>
        /// 
        public T GetEnum<T>(string column, T defval) where T : struct
        {
            // defval is only handed to ObjectToEnum. It never covers a NULL column, since GetValue
            // throws first.
            object value = GetValue(column);

            try
            {
                return ConvertExt.ObjectToEnum<T>(value, defval);
            }
            catch (ArgumentOutOfRangeException)
            {
                throw new Exception(string.Format(ResSysText.DataReaderInvalidEnum, column, value));
            }
        }

        #endregion

        #region Section: Concurrency Check Helpers
        /// <summary>
        /// Checks the concurrency.
        /// </summary>
        /// 
        public void TestConcurrency()
        {
            // This advances the reader. An empty result is reported as a concurrency error;
            // otherwise the reader is left on the first row.
            if (!(_reader.Read()))
                throw new DatabaseException(ResAppText.Text("ERR_CONCURRENCY"));
        }

        /// <summary>
        /// Checks the concurrency
        /// </summary>
        /// <param name="read">True if we need to read, false if dataset was already read.</param>
        /// 
        public void TestConcurrency(bool read)
        {
            // Only exactly 0 fails. The -1 a reader reports for SELECT statements passes this
            // check.
            if (_reader.RecordsAffected == 0)
                throw new DatabaseException(ResAppText.Text("ERR_CONCURRENCY"));
            // With read false the caller has already positioned the reader, so only the affected
            // count is checked.
            if (read && !_reader.Read())
                throw new DatabaseException(ResAppText.Text("ERR_DATA_FETCH"));
        }
        #endregion

        #region Section: Fields

        /// <summary>
        /// Data reader
        /// </summary>
        /// 
        private IDataReader _reader;

        /// <summary>
        /// Data table
        /// </summary>
        /// 
        private string _table;

        /// <summary>
        /// Columns dictionary
        /// </summary>
        /// 
        private Dictionary<string, int> _columnsByName;

        #endregion
    }
}
