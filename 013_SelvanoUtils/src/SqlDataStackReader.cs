/*
 * Wraps a DbDataReader and keeps a field cursor, _next, so that the typed getters without an
 * ordinal each read the field under the cursor and then advance it. Read and NextResult reset the
 * cursor to 0 before moving the wrapped reader. The list helpers call Read in a loop and take one
 * getter per row, so they always read field 0 of every remaining row. The IDataReader members take
 * explicit ordinals and pass them straight to the wrapped reader without touching the cursor.
 */
using System.Data;
using System.Data.Common;

namespace Selvano.Utils
{
    /// <summary>
    /// A data reader whose getters without an ordinal read the fields of the current row one after
    /// another, as a stack: each call takes the next field. Read and NextResult start again from the first.
    /// </summary>
    public class SqlDataStackReader : IDataReader
    {
        private readonly DbDataReader _reader;
        /// <summary>
        /// Index of the next field for the ordinal-free getters. It is 0 after each Read or
        /// NextResult, and only Next moves it.
        /// </summary>
        private int _next;

        public SqlDataStackReader(DbDataReader reader)
        {
            _reader = reader;
        }

        /// <summary>
        /// The wrapped reader, for reading fields by ordinal.
        /// </summary>
        public DbDataReader Reader => _reader;

        /// <summary>
        /// True while fields remain for the cursor. For example, with 3 fields this is true after
        /// two getters (_next is 2) and false after three.
        /// </summary>
        public bool HasUnreadFields => _next < _reader.FieldCount;

        private int Next()
        {
            // Post-increment returns the ordinal to read now and leaves the cursor on the
            // following field.
            return _next++;
        }

        public object GetValue()
        {
            var value = _reader.GetValue(Next());
            // DBNull becomes null so the nullable and default-taking getters can test the value
            // with a plain null pattern.
            return value == DBNull.Value ? null : value;
        }

        /// <summary>
        /// The next field, or defaultValue when it is null.
        /// </summary>
        public object GetValue(object defaultValue)
        {
            return GetValue() ?? defaultValue;
        }

        public bool IsDbNull()
        {
            // Peeks at the field under the cursor without moving it, so a getter or Skip must
            // still follow to consume that field.
            return _reader.IsDBNull(_next);
        }

        public void Skip()
        {
            Next();
        }

        public string GetString()
        {
            // A null field gives an empty string here, because Convert.ToString of a null object
            // returns string.Empty. GetNullableString keeps the null instead.
            return Convert.ToString(GetValue());
        }

        public string GetNullableString()
        {
            return GetValue() is { } value ? Convert.ToString(value) : null;
        }

        public string GetStringDef(string defaultValue = "")
        {
            return GetNullableString() ?? defaultValue;
        }

        public int GetInt32()
        {
            // Convert.ToInt32 of null returns 0, so a null field reads as 0 here. GetNullableInt32
            // or GetInt32Def tell the two cases apart.
            return Convert.ToInt32(GetValue());
        }

        public long GetInt64()
        {
            return Convert.ToInt64(GetValue());
        }

        public int GetInt32Def(int defaultValue = 0)
        {
            return GetValue() is { } value ? Convert.ToInt32(value) : defaultValue;
        }

        public long GetInt64Def(long defaultValue = 0)
        {
            return GetValue() is { } value ? Convert.ToInt64(value) : defaultValue;
        }

        /// <summary>
        /// Reads the remaining rows: the first field of each.
        /// </summary>
        public List<long> GetInt64List()
        {
            var result = new List<long>();
            while (Read()) result.Add(GetInt64());
            return result;
        }

        /// <summary>
        /// Reads the remaining rows: the first field of each; nulls are skipped, or read as defaultValue when one is given.
        /// </summary>
        public IEnumerable<long> GetInt64ListDef(long? defaultValue = null)
        {
            var result = new List<long>();
            while (Read())
            {
                // Each Read resets the cursor, so this takes field 0 of every row. For example,
                // rows 5, NULL and 7 give [5, 7] with no default and [5, 0, 7] with defaultValue
                // 0.
                if ((GetNullableInt64() ?? defaultValue) is { } value) result.Add(value);
            }

            return result;
        }

        public List<int> GetInt32List()
        {
            // A null field is added as 0, as GetInt32 reads it.
            var result = new List<int>();
            while (Read()) result.Add(GetInt32());
            return result;
        }

        public List<string> GetStringList()
        {
            var result = new List<string>();
            while (Read()) result.Add(GetNullableString());
            // Null fields stay null in the list rather than becoming empty strings.
            return result;
        }

        public int? GetNullableInt32()
        {
            return GetValue() is { } value ? Convert.ToInt32(value) : null;
        }

        public long? GetNullableInt64()
        {
            return GetValue() is { } value ? Convert.ToInt64(value) : null;
        }

        public double GetDoubleDef(double defaultValue = 0)
        {
            return GetValue() is { } value ? Convert.ToDouble(value) : defaultValue;
        }

        public DateTime GetDateTime(DateTime defaultValue = default)
        {
            return GetValue() is { } value ? Convert.ToDateTime(value) : defaultValue;
        }

        public DateTime? GetNullableDateTime()
        {
            return GetValue() is { } value ? Convert.ToDateTime(value) : null;
        }

        public Guid GetGuid()
        {
            // This is an unboxing cast, so it throws when the field is null or is not a Guid.
            // GetGuidDef returns the default in both cases instead.
            return (Guid)GetValue();
        }

        public Guid GetGuidDef(Guid defaultValue = default)
        {
            // The type pattern matches only a boxed Guid, so a string holding a Guid also yields
            // defaultValue.
            return GetValue() is Guid value ? value : defaultValue;
        }

        public string GetName()
        {
            // Like IsDbNull, this names the field under the cursor without consuming it.
            return _reader.GetName(_next);
        }

        // IDataReader over the wrapped reader.
        public bool Read()
        {
            // The cursor is reset before moving, so the first getter on the new row reads field 0.
            _next = 0;
            return _reader.Read();
        }

        public bool NextResult()
        {
            // Reset for the same reason, since the next result set starts again at field 0.
            _next = 0;
            return _reader.NextResult();
        }

        /// <summary>
        /// These members pass ordinals straight to the wrapped reader and leave the cursor alone,
        /// so mixing them with the stack getters does not shift which field the next getter reads.
        /// </summary>
        public int FieldCount => _reader.FieldCount;
        public int Depth => _reader.Depth;
        public bool IsClosed => _reader.IsClosed;
        public int RecordsAffected => _reader.RecordsAffected;
        public object this[int i] => _reader[i];
        public object this[string name] => _reader[name];
        public void Close() => _reader.Close();
        public void Dispose() => _reader.Dispose();
        public DataTable GetSchemaTable() => _reader.GetSchemaTable();
        public bool GetBoolean(int i) => _reader.GetBoolean(i);
        public byte GetByte(int i) => _reader.GetByte(i);
        public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) => _reader.GetBytes(i, fieldOffset, buffer, bufferoffset, length);
        public char GetChar(int i) => _reader.GetChar(i);
        public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) => _reader.GetChars(i, fieldoffset, buffer, bufferoffset, length);
        public IDataReader GetData(int i) => _reader.GetData(i);
        public string GetDataTypeName(int i) => _reader.GetDataTypeName(i);
        public DateTime GetDateTime(int i) => _reader.GetDateTime(i);
        public decimal GetDecimal(int i) => _reader.GetDecimal(i);
        public double GetDouble(int i) => _reader.GetDouble(i);
        public Type GetFieldType(int i) => _reader.GetFieldType(i);
        public float GetFloat(int i) => _reader.GetFloat(i);
        public Guid GetGuid(int i) => _reader.GetGuid(i);
        public short GetInt16(int i) => _reader.GetInt16(i);
        public int GetInt32(int i) => _reader.GetInt32(i);
        public long GetInt64(int i) => _reader.GetInt64(i);
        public string GetName(int i) => _reader.GetName(i);
        public int GetOrdinal(string name) => _reader.GetOrdinal(name);
        public string GetString(int i) => _reader.GetString(i);
        public object GetValue(int i) => _reader.GetValue(i);
        public int GetValues(object[] values) => _reader.GetValues(values);
        public bool IsDBNull(int i) => _reader.IsDBNull(i);
    }
}
