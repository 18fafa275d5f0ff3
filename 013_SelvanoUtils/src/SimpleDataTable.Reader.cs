/*
 * Lets data-source code read a SimpleDataTable as a data reader: GetDataTableReader wraps the
 * table in a TableReader, which reads its Rows and Columns directly rather than copying them. A
 * row cursor moves with ReadNext, Read or Restart, and a field cursor serves the getters that take
 * no ordinal, one field per call. The getters with an ordinal map nulls and missing cells to
 * DBNull and convert with the invariant culture.
 */
using System.Data;
using System.Globalization;

namespace Selvano.Utils
{
    public partial class SimpleDataTable
    {
        /// <summary>
        /// A reader over the rows of the table, for the code that reads data sources; one result set.
        /// </summary>
        public IDataTableReader GetDataTableReader()
        {
            return new TableReader(this);
        }

        /// <summary>
        /// Reads the rows in order. The getters without an ordinal take the fields of the current row
        /// one after another; Read and ReadNext start again from the first.
        /// </summary>
        private sealed class TableReader : IDataTableReader
        {
            private readonly SimpleDataTable _table;
            /// <summary>
            /// Starts before the first row, so the first ReadNext lands on row 0; Current is only
            /// valid after a ReadNext that returned true.
            /// </summary>
            private int _row = -1;
            /// <summary>
            /// Field index the next getter without an ordinal reads; both ReadNext and Restart
            /// reset it to 0.
            /// </summary>
            private int _next;
            private bool _closed;

            public TableReader(SimpleDataTable table)
            {
                _table = table;
            }

            private object[] Current => _table.Rows[_row];

            public bool ReadNext()
            {
                _next = 0;
                // At the last row the cursor stays put: with 2 rows, _row stays 1 and every later
                // call returns false.
                if (_row + 1 >= _table.Rows.Count) return false;
                ++_row;
                return true;
            }

            public bool Read() => ReadNext();

            public void Restart(int rowIndex = 0)
            {
                // Positions one before rowIndex, so Restart(3) sets _row to 2 and the next
                // ReadNext reads row 3.
                _row = rowIndex - 1;
                _next = 0;
            }

            public string GetColumnName(int index) => _table.Columns[index].Caption;

            /// <summary>
            /// Returns the raw cell, so a null stays null here instead of becoming DBNull, and
            /// reading past the row's end throws.
            /// </summary>
            public object GetValue() => Current[_next++];

            public string GetString() => GetStringifiedValue(GetValue());

            public DateTime GetDateTime() => Convert.ToDateTime(GetValue(), CultureInfo.InvariantCulture);

            public bool NextResult() => false;

            public int FieldCount => _table.Columns.Count;
            public int Depth => 0;
            public bool IsClosed => _closed;
            public int RecordsAffected => -1;
            public object this[int i] => GetValue(i);
            public object this[string name] => GetValue(GetOrdinal(name));
            public void Close() => _closed = true;
            public void Dispose() => _closed = true;
            public DataTable GetSchemaTable() => throw new NotSupportedException();
            /// <summary>
            /// A row shorter than the column list reads DBNull for its missing cells, just as a
            /// null cell does.
            /// </summary>
            public object GetValue(int i) => i < Current.Length ? Current[i] ?? DBNull.Value : DBNull.Value;
            public bool IsDBNull(int i) => GetValue(i) == DBNull.Value;
            public string GetName(int i) => GetColumnName(i);
            public int GetOrdinal(string name) => _table.GetColumnIndex(name) ?? -1;
            /// <summary>
            /// The source type recorded by the reader constructor wins; otherwise the name of the
            /// inferred CLR type is used.
            /// </summary>
            public string GetDataTypeName(int i) => _table.Columns[i].DatabaseType ?? GetFieldType(i).Name;
            /// <summary>
            /// Scans the rows for the first non-null value in the column: with values null then 5,
            /// the type is Int32; if every value is null, it is object.
            /// </summary>
            public Type GetFieldType(int i) => _table.Rows.Select(r => i < r.Length ? r[i] : null).FirstOrDefault(v => v != null)?.GetType() ?? typeof(object);

            public int GetValues(object[] values)
            {
                var count = Math.Min(values.Length, FieldCount);
                for (var i = 0; i < count; ++i) values[i] = GetValue(i);
                return count;
            }

            public bool GetBoolean(int i) => Convert.ToBoolean(GetValue(i), CultureInfo.InvariantCulture);
            public byte GetByte(int i) => Convert.ToByte(GetValue(i), CultureInfo.InvariantCulture);
            public char GetChar(int i) => Convert.ToChar(GetValue(i), CultureInfo.InvariantCulture);
            public DateTime GetDateTime(int i) => Convert.ToDateTime(GetValue(i), CultureInfo.InvariantCulture);
            public decimal GetDecimal(int i) => Convert.ToDecimal(GetValue(i), CultureInfo.InvariantCulture);
            public double GetDouble(int i) => Convert.ToDouble(GetValue(i), CultureInfo.InvariantCulture);
            public float GetFloat(int i) => Convert.ToSingle(GetValue(i), CultureInfo.InvariantCulture);
            public Guid GetGuid(int i) => GetValue(i) is Guid g ? g : Guid.Parse(GetString(i));
            public short GetInt16(int i) => Convert.ToInt16(GetValue(i), CultureInfo.InvariantCulture);
            public int GetInt32(int i) => Convert.ToInt32(GetValue(i), CultureInfo.InvariantCulture);
            public long GetInt64(int i) => Convert.ToInt64(GetValue(i), CultureInfo.InvariantCulture);
            /// <summary>
            /// Reads Current directly, so a null cell gives null rather than DBNull.
            /// </summary>
            public string GetString(int i) => GetStringifiedValue(Current[i]);
            public long GetBytes(int i, long fieldOffset, byte[] buffer, int bufferoffset, int length) => throw new NotSupportedException();
            public long GetChars(int i, long fieldoffset, char[] buffer, int bufferoffset, int length) => throw new NotSupportedException();
            public IDataReader GetData(int i) => throw new NotSupportedException();
        }
    }
}
