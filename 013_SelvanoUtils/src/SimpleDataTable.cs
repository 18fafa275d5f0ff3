using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selvano.Utils
{
    /// <summary>
    /// A table held in memory: named columns and rows of cell values (object[] per row, in column
    /// order). Analyses return it, data frames collect into it and imports read it.
    /// </summary>
    [DataContract(Namespace = Log.Namespace)]
    public partial class SimpleDataTable : IDataFrame
    {
        /// <summary>
        /// A column: its caption and how it is shown and typed.
        /// </summary>
        [DataContract(Namespace = Log.Namespace)]
        public class Column
        {
            public Column()
            {
            }

            public Column(string caption, ColumnDataTypeConfiguration dataTypeConfiguration = null)
            {
                Caption = caption;
                DataTypeConfiguration = dataTypeConfiguration;
            }

            public Column(Column other)
            {
                Caption = other.Caption;
                SortMode = other.SortMode;
                ShowPercentages = other.ShowPercentages;
                IsPercentage = other.IsPercentage;
                HiddenColumn = other.HiddenColumn;
                IsDateTime = other.IsDateTime;
                NumberDecimals = other.NumberDecimals;
                UseThousandSeparator = other.UseThousandSeparator;
                DatabaseType = other.DatabaseType;
                DataTypeConfiguration = other.DataTypeConfiguration?.Clone();
            }

            [DataMember] public string Caption { get; set; }
            [DataMember] public ColumnSortMode SortMode { get; set; }
            [DataMember] public bool ShowPercentages { get; set; }
            [DataMember] public bool IsPercentage { get; set; }
            [DataMember] public bool HiddenColumn { get; set; }
            [DataMember] public bool IsDateTime { get; set; }
            [DataMember] public int? NumberDecimals { get; set; }
            [DataMember] public bool UseThousandSeparator { get; set; }
            [DataMember] public string DatabaseType { get; set; }
            [DataMember] public ColumnDataTypeConfiguration DataTypeConfiguration { get; set; }

            public override string ToString()
            {
                return Caption;
            }
        }

        /// <summary>
        /// The columns of a table, in order.
        /// </summary>
        public class ColumnCollection : List<Column>
        {
            public ColumnCollection()
            {
            }

            public ColumnCollection(IEnumerable<Column> columns) : base(columns)
            {
            }

            public Column this[string caption] => this.FirstOrDefault(c => c.Caption == caption);

            public int IndexOf(string caption)
            {
                return FindIndex(c => c.Caption == caption);
            }

            public bool Contains(string caption)
            {
                return IndexOf(caption) >= 0;
            }

            public Column Add(string caption, ColumnSortMode mode = ColumnSortMode.None, bool showPercentages = false,
                bool hiddenColumn = false, bool isDateTime = false, int? numberDecimals = null, bool useThousandSeparator = false,
                string databaseType = null, ColumnDataTypeConfiguration dataTypeHandlingConfig = null)
            {
                var column = new Column(caption, dataTypeHandlingConfig)
                {
                    SortMode = mode,
                    ShowPercentages = showPercentages,
                    HiddenColumn = hiddenColumn,
                    IsDateTime = isDateTime,
                    NumberDecimals = numberDecimals,
                    UseThousandSeparator = useThousandSeparator,
                    DatabaseType = databaseType
                };
                Add(column);
                return column;
            }
        }

        private List<object[]> _rows = new List<object[]>();

        public SimpleDataTable()
        {
        }

        public SimpleDataTable(string name)
        {
            Name = name;
        }

        /// <summary>
        /// A table of the given rows with one column per label. With copyRows, the rows are copied,
        /// else the table holds the given arrays.
        /// </summary>
        public SimpleDataTable(IEnumerable<object[]> rows, IEnumerable<string> columnLabels, bool copyRows = false,
            bool copyLabels = false, ColumnDataTypeConfiguration[] columnDataTypes = null)
        {
            var labels = columnLabels?.ToList() ?? new List<string>();
            for (var i = 0; i < labels.Count; ++i)
            {
                Columns.Add(new Column(labels[i], columnDataTypes != null && i < columnDataTypes.Length ? columnDataTypes[i] : null));
            }

            if (rows != null)
            {
                _rows = copyRows ? rows.Select(r => (object[])r.Clone()).ToList() : rows.ToList();
            }
        }

        /// <summary>
        /// A table of the given rows with the given columns and their types.
        /// </summary>
        public SimpleDataTable(IEnumerable<object[]> rows, IEnumerable<KeyValuePair<string, ColumnDataTypeConfiguration>> columnTypes, bool copyRows = false)
        {
            if (columnTypes != null)
            {
                foreach (var col in columnTypes)
                {
                    Columns.Add(new Column(col.Key, col.Value));
                }
            }

            if (rows != null)
            {
                _rows = copyRows ? rows.Select(r => (object[])r.Clone()).ToList() : rows.ToList();
            }
        }

        /// <summary>
        /// A copy of the given table; with copyRows the rows are copied too, else the copy has none.
        /// </summary>
        public SimpleDataTable(SimpleDataTable other, bool copyRows)
        {
            Name = other.Name;
            Columns = new ColumnCollection(other.Columns.Select(c => new Column(c)));
            ColumnRoleMappings = other.ColumnRoleMappings != null ? new Dictionary<ColumnRole, string>(other.ColumnRoleMappings) : null;
            PrimaryKey = other.PrimaryKey != null ? new List<string>(other.PrimaryKey) : null;
            ForeignKeys = other.ForeignKeys != null ? new List<DataTableConfiguration.ForeignKey>(other.ForeignKeys) : null;
            if (copyRows)
            {
                _rows = other.Rows.Select(r => (object[])r.Clone()).ToList();
            }
        }

        /// <summary>
        /// A table with the columns of the reader and no rows yet: ReadChunk reads them. Without
        /// withTypes, the columns carry no source type.
        /// </summary>
        public SimpleDataTable(IDataReader reader, bool withTypes = true,
            IDictionary<string, ColumnDataTypeConfiguration> columnTypes = null)
        {
            if (withTypes)
            {
                for (var i = 0; i < reader.FieldCount; ++i)
                {
                    var name = reader.GetName(i);
                    ColumnDataTypeConfiguration type = null;
                    columnTypes?.TryGetValue(name, out type);
                    Columns.Add(new Column(name, type) { DatabaseType = reader.GetDataTypeName(i) });
                }
            }
            else
            {
                for (var i = 0; i < reader.FieldCount; ++i)
                {
                    Columns.Add(new Column(reader.GetName(i)));
                }
            }
        }

        [DataMember] public string Name { get; set; }

        [DataMember] public ColumnCollection Columns { get; set; } = new ColumnCollection();

        [DataMember]
        public IList<object[]> Rows
        {
            get => _rows;
            set => _rows = value == null ? null : value as List<object[]> ?? new List<object[]>(value);
        }

        [DataMember] public Dictionary<ColumnRole, string> ColumnRoleMappings { get; set; }

        [DataMember] public ICollection<string> PrimaryKey { get; set; }

        [DataMember] public IList<DataTableConfiguration.ForeignKey> ForeignKeys { get; set; }

        public IList<string> ColumnLabels => Columns.Select(c => c.Caption).ToList();

        /// <summary>
        /// The columns with their types; setting it replaces the columns.
        /// </summary>
        public ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> ColumnTypes
        {
            get => Columns.Select(c => new KeyValuePair<string, ColumnDataTypeConfiguration>(c.Caption, c.DataTypeConfiguration)).ToList();
            set => Columns = new ColumnCollection((value ?? Enumerable.Empty<KeyValuePair<string, ColumnDataTypeConfiguration>>()).Select(c => new Column(c.Key, c.Value)));
        }

        public SimpleDataTable Collect(IDictionary<string, string> parameters = null)
        {
            return this;
        }

        public void Dispose()
        {
        }

        public Column AddColumn(string caption, ColumnSortMode mode = ColumnSortMode.None, bool showPercentages = false,
            bool hiddenColumn = false, bool isDateTime = false, int? numberDecimals = null, bool useThousandSeparator = false,
            string databaseType = null, ColumnDataTypeConfiguration dataTypeHandlingConfig = null)
        {
            return Columns.Add(caption, mode, showPercentages, hiddenColumn, isDateTime, numberDecimals, useThousandSeparator, databaseType, dataTypeHandlingConfig);
        }

        /// <summary>
        /// A column of the given type in PA; fractionDigits is the number of decimals shown, and a
        /// percentage column shows its values as percentages.
        /// </summary>
        public Column AddColumn(string caption, ColumnDataType dataType, int? fractionDigits = null, bool isPercentage = false)
        {
            var column = Columns.Add(caption, dataTypeHandlingConfig: new ColumnDataTypeConfiguration(dataType), numberDecimals: fractionDigits);
            column.IsPercentage = isPercentage;
            return column;
        }

        /// <summary>
        /// Number of cells: rows times columns.
        /// </summary>
        public long CellCount => (long)Rows.Count * Columns.Count;

        /// <summary>
        /// Cuts every text cell to at most maxLength characters.
        /// </summary>
        public void TruncateStringsTo(int maxLength)
        {
            foreach (var row in Rows)
            {
                for (var i = 0; i < row.Length; ++i)
                {
                    if (row[i] is string text) row[i] = text.Truncate(maxLength);
                }
            }
        }

        public void AddRow(params object[] row)
        {
            _rows.Add(row);
        }

        public void AddRows(IEnumerable<object[]> rows)
        {
            _rows.AddRange(rows);
        }

        public void ClearRows()
        {
            _rows.Clear();
        }

        /// <summary>
        /// Index of the column with the caption, matched exactly and then, with ignoreCase, in any
        /// case; null when there is none.
        /// </summary>
        public int? GetColumnIndex(string caption, bool ignoreCase = false)
        {
            var index = Columns.IndexOf(caption);
            if (index < 0 && ignoreCase) index = Columns.FindIndex(c => string.Equals(c.Caption, caption, StringComparison.OrdinalIgnoreCase));
            return index >= 0 ? index : null;
        }

        /// <summary>
        /// Reads at most maxRows rows of the reader, from its field firstColumn on; returns true when
        /// the reader may have more.
        /// </summary>
        public bool ReadChunk(IDataReader reader, int maxRows, bool convertTimestampsToLongString = false,
            IDictionary<string, ColumnDataTypeConfiguration> columnTypes = null, int firstColumn = 0)
        {
            var count = 0;
            while (count < maxRows)
            {
                if (!reader.Read()) return false;
                var row = new object[reader.FieldCount - firstColumn];
                for (var i = 0; i < row.Length; ++i)
                {
                    row[i] = reader.GetValue(firstColumn + i);
                    if (row[i] == DBNull.Value) row[i] = null;
                    else if (convertTimestampsToLongString && row[i] is DateTime dt) row[i] = dt.ToString("O", CultureInfo.InvariantCulture);
                }

                _rows.Add(row);
                ++count;
            }

            return true;
        }

        /// <summary>
        /// Reads at most maxRows rows of the reader; returns true when the reader may have more.
        /// Values of the columns named in convertTimestamps that are dates are read as text in the
        /// format given for the column.
        /// </summary>
        public bool ReadChunk(IDataReader reader, int maxRows, IDictionary<string, string> convertTimestamps,
            IDictionary<string, ColumnDataTypeConfiguration> columnTypes = null)
        {
            var formats = new string[reader.FieldCount];
            for (var i = 0; i < formats.Length; ++i)
            {
                if (convertTimestamps != null && convertTimestamps.TryGetValue(reader.GetName(i), out var format)) formats[i] = format ?? "O";
            }

            var count = 0;
            while (count < maxRows)
            {
                if (!reader.Read()) return false;
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                for (var i = 0; i < row.Length; ++i)
                {
                    if (row[i] == DBNull.Value) row[i] = null;
                    else if (formats[i] != null && row[i] is DateTime dt) row[i] = dt.ToString(formats[i], CultureInfo.InvariantCulture);
                }

                _rows.Add(row);
                ++count;
            }

            return true;
        }

        /// <summary>
        /// The value as it is written into a serialized cell: dates in round-trip form, others as they are.
        /// </summary>
        public static object GetSerializableCellValue(object value)
        {
            return value switch
            {
                DateTime dt => new Dictionary<string, object> { { "DateTime", dt.ToString("O", CultureInfo.InvariantCulture) } },
                TimeSpan ts => new Dictionary<string, object> { { "TimeSpan", ts.Ticks } },
                _ => value
            };
        }

        /// <summary>
        /// Reverses GetSerializableCellValue: a cell read back from JSON becomes the value it was written from.
        /// </summary>
        public static object GetObjectFromSerializableCellValue(object value)
        {
            TryGetObjectFromSerializableCellValue(value, out var result);
            return result;
        }

        public static bool TryGetObjectFromSerializableCellValue(object value, out object result)
        {
            result = value;
            switch (value)
            {
                case JValue jv:
                    result = jv.Value;
                    return true;
                case JObject jo when jo.Count == 1 && jo["DateTime"] != null:
                    result = DateTime.Parse((string)jo["DateTime"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    return true;
                case JObject jo when jo.Count == 1 && jo["TimeSpan"] != null:
                    result = TimeSpan.FromTicks((long)jo["TimeSpan"]);
                    return true;
                case IDictionary<string, object> d when d.Count == 1 && d.TryGetValue("DateTime", out var dtv):
                    result = DateTime.Parse(Convert.ToString(dtv, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                    return true;
                case IDictionary<string, object> d when d.Count == 1 && d.TryGetValue("TimeSpan", out var tsv):
                    result = TimeSpan.FromTicks(Convert.ToInt64(tsv, CultureInfo.InvariantCulture));
                    return true;
                case JToken:
                    return false;
                default:
                    return true;
            }
        }

        /// <summary>
        /// The value as a string: invariant culture, dates in round-trip form, null as null.
        /// </summary>
        public static string GetStringifiedValue(object value)
        {
            return value switch
            {
                null => null,
                string s => s,
                DateTime dt => dt.ToString("O", CultureInfo.InvariantCulture),
                IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString()
            };
        }

        /// <summary>
        /// Runs the query on the ODBC data source and reads its result.
        /// </summary>
        public static SimpleDataTable ReadOdbcTable(string connectionString, string query, long? queryExecutionTimeout = null)
        {
            using var connection = new System.Data.Odbc.OdbcConnection(connectionString);
            connection.Open();
            using var command = new System.Data.Odbc.OdbcCommand(query, connection);
            if (queryExecutionTimeout != null) command.CommandTimeout = (int)queryExecutionTimeout.Value;
            using var reader = command.ExecuteReader();
            var table = new SimpleDataTable(reader);
            while (table.ReadChunk(reader, 200000))
            {
                ProgressHelper.CheckOperationAborted();
            }

            return table;
        }

        /// <summary>
        /// Reads the query result as the event log loader reads its sources: filterRow drops
        /// rows, getColumns tells how many empty runtime columns to append to each row, and
        /// manipulateRow rewrites each row (a null result drops it).
        /// </summary>
        public static SimpleDataTable ReadOdbcTable(string connectionString, string query, Func<object[], bool> filterRow,
            Func<ColumnCollection, int> getColumns, Func<object[], long, IDictionary<string, string>, object[]> manipulateRow)
        {
            var table = ReadOdbcTable(connectionString, query);
            table.ApplyRowFunctions(filterRow, getColumns, manipulateRow);
            return table;
        }

        /// <summary>
        /// Applies the loader's row functions to the rows in place, as described at ReadOdbcTable.
        /// </summary>
        public void ApplyRowFunctions(Func<object[], bool> filterRow, Func<ColumnCollection, int> getColumns,
            Func<object[], long, IDictionary<string, string>, object[]> manipulateRow)
        {
            IEnumerable<object[]> rows = filterRow == null ? Rows : Rows.Where(row => !filterRow(row));
            var runtimeColumns = getColumns?.Invoke(Columns) ?? 0;
            if (runtimeColumns > 0)
                rows = rows.Select(row => row.Concat(new object[runtimeColumns]).ToArray());
            if (manipulateRow != null)
            {
                var strings = new Dictionary<string, string>();
                rows = rows.Select((row, rowNumber) => manipulateRow(row, rowNumber, strings)).Where(row => row != null);
            }
            Rows = rows.ToList();
        }

        /// <summary>
        /// Reads all rows of the reader into a new table and applies the row functions as ApplyRowFunctions does; manipulateRow gets
        /// the row numbers from firstRowNumber on, as a read split over several readers numbers each part from its own start.
        /// The table keeps all columns of a row together, so firstAttributeColumnIndex and parameters change nothing here.
        /// </summary>
        public static void ReadDataFromDataSource(IDataReader reader, Func<object[], bool> filterRow, int? firstAttributeColumnIndex, out SimpleDataTable table,
            IDictionary<string, string> parameters, Func<ColumnCollection, int> getColumns, Func<object[], long, object[]> manipulateRow, string readerName, long firstRowNumber)
        {
            table = new SimpleDataTable(reader);
            while (table.ReadChunk(reader, 200000))
                ProgressHelper.AddMessage($"{readerName}: {table.Rows.Count} rows read.");
            table.ApplyRowFunctions(filterRow, getColumns, manipulateRow == null ? null : (row, rowNumber, _) => manipulateRow(row, firstRowNumber + rowNumber));
        }

        /// <summary>
        /// The value as a cell of a ';'-separated file whose fields may be enclosed in double quotes:
        /// null as empty, dates in the given format, text quoted when it holds a separator, quote or line break.
        /// </summary>
        public static string GetCsvCellValue(object value, string dateTimeFormat)
        {
            var text = value is DateTime dt ? dt.ToString(dateTimeFormat, CultureInfo.InvariantCulture) : GetStringifiedValue(value) ?? "";
            return text.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
        }

        /// <summary>
        /// The converter the MCP tools write tables with: columns and rows, values as they are.
        /// </summary>
        public static readonly JsonConverter DefaultMcpConverter = new JsonConverter(true, false);

        /// <summary>
        /// Reads a table that Serialize wrote, compressed or not.
        /// </summary>
        public static SimpleDataTable Deserialize(Stream stream)
        {
            var buffered = stream;
            if (!stream.CanSeek)
            {
                // The first bytes are read twice: a stream that can't seek back (a gzip stream) is read into memory first.
                buffered = new MemoryStream();
                stream.CopyTo(buffered);
                buffered.Position = 0;
            }
            var start = buffered.Position;
            var first = buffered.ReadByte();
            var second = buffered.ReadByte();
            buffered.Position = start;
            return Deserialize(buffered, first == 0x1f && second == 0x8b);
        }

        /// <summary>
        /// Reads a table from a stream that is not known to come from this service; like Deserialize.
        /// </summary>
        public static SimpleDataTable DeserializeUnsafe(Stream stream)
        {
            return Deserialize(stream);
        }

        /// <summary>
        /// Makes equal strings share one instance: the first one met is kept in strings.
        /// </summary>
        public static void OptimizeValue(ref object value, IDictionary<string, string> strings)
        {
            if (value is string s)
            {
                if (strings.TryGetValue(s, out var shared)) value = shared;
                else strings[s] = s;
            }
        }

        /// <summary>
        /// Makes a value read for field fieldIndex (of a reader in the given format version) ready to be
        /// stored in a table: database nulls become null and equal strings share one instance.
        /// </summary>
        public static void ReadValueFromReader(int version, IDictionary<string, string> strings, int fieldIndex, ref object value)
        {
            if (value is DBNull) value = null;
            OptimizeValue(ref value, strings);
        }

        public bool RenameColumn(string oldName, string newName)
        {
            var column = Columns[oldName];
            if (column == null || (oldName != newName && Columns.Contains(newName))) return false;
            column.Caption = newName;
            return true;
        }

        /// <summary>
        /// Gives a column whose name an earlier column already has (case ignored) the name with the
        /// first free number after it, e.g. the second "Name" becomes "Name 2".
        /// </summary>
        public void RenameDuplicateColumnNames()
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var column in Columns)
            {
                var name = column.Caption;
                for (var n = 2; !names.Add(name); ++n) name = column.Caption + " " + n.ToString(CultureInfo.InvariantCulture);
                column.Caption = name;
            }
        }

        /// <summary>
        /// Renames each column by the template, which gets the current name as {0}.
        /// </summary>
        public void RenameAllColumns(string template)
        {
            foreach (var column in Columns) column.Caption = string.Format(CultureInfo.InvariantCulture, template, column.Caption);
        }

        /// <summary>
        /// A new table with the rows sorted by the given columns, each ascending or descending; nulls come first.
        /// </summary>
        public SimpleDataTable OrderByColumns(IList<int> columnIndexes, IList<bool> ascending)
        {
            var comparer = Comparer<object[]>.Create((a, b) =>
            {
                for (var i = 0; i < columnIndexes.Count; ++i)
                {
                    var x = a[columnIndexes[i]];
                    var y = b[columnIndexes[i]];
                    var result = x == null ? (y == null ? 0 : -1) : y == null ? 1 : TypeTolerantNumberComparer.Instance.Compare(x, y);
                    if (result != 0) return i < ascending.Count && !ascending[i] ? -result : result;
                }

                return 0;
            });
            return new SimpleDataTable(this, false) { Rows = Rows.OrderBy(r => r, comparer).ToList() };
        }

        /// <summary>
        /// A new table with the rows of all the tables, matched by column name. The columns are those
        /// of the first table, with includeAllColumns those of all; a table without a column gives null there.
        /// </summary>
        public SimpleDataTable AddUnionAll(IList<SimpleDataTable> tables, bool includeAllColumns = false)
        {
            var result = new SimpleDataTable(tables[0], false);
            if (includeAllColumns)
            {
                foreach (var column in tables.Skip(1).SelectMany(t => t.Columns))
                {
                    if (!result.Columns.Contains(column.Caption)) result.Columns.Add(new Column(column));
                }
            }

            var labels = result.ColumnLabels;
            foreach (var table in tables)
            {
                var indexes = labels.Select(label => table.GetColumnIndex(label)).ToArray();
                foreach (var row in table.Rows)
                {
                    result._rows.Add(indexes.Select(i => i != null && i < row.Length ? row[i.Value] : null).ToArray());
                }
            }

            return result;
        }

        /// <summary>
        /// The table as CSV text (comma separated, RFC 4180 quoting, invariant culture).
        /// </summary>
        public string ExportAsCsv(bool includeHeaders = true)
        {
            using var writer = new StringWriter(CultureInfo.InvariantCulture);
            WriteCsv(writer, includeHeaders);
            return writer.ToString();
        }

        public void ExportAsCsv(Stream stream, bool includeHeaders = true)
        {
            using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false), 65536, leaveOpen: true);
            WriteCsv(writer, includeHeaders);
        }

        private void WriteCsv(TextWriter writer, bool includeHeaders)
        {
            static string Encode(object value)
            {
                var text = GetStringifiedValue(value) ?? "";
                return text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + text.Replace("\"", "\"\"") + "\"" : text;
            }

            if (includeHeaders) writer.Write(string.Join(",", Columns.Select(c => Encode(c.Caption))) + "\r\n");
            foreach (var row in Rows) writer.Write(string.Join(",", row.Select(Encode)) + "\r\n");
        }

        /// <summary>
        /// Writes the table into the stream as JSON, gzip-compressed when asked; returns the stream,
        /// left open at the end of what was written. Deserialize reads it back.
        /// </summary>
        public Stream Serialize(Stream stream, bool compress)
        {
            var target = compress ? new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionLevel.Fastest, true) : stream;
            using (var writer = new StreamWriter(target, new System.Text.UTF8Encoding(false), 65536, leaveOpen: true))
            {
                JsonSerializer.Create(SerializationSettings).Serialize(writer, this);
            }

            if (compress) target.Dispose();
            return stream;
        }

        public static SimpleDataTable Deserialize(Stream stream, bool compressed)
        {
            var source = compressed ? new System.IO.Compression.GZipStream(stream, System.IO.Compression.CompressionMode.Decompress, true) : stream;
            using var reader = new StreamReader(source, System.Text.Encoding.UTF8, false, 65536, leaveOpen: true);
            var table = (SimpleDataTable)JsonSerializer.Create(SerializationSettings).Deserialize(reader, typeof(SimpleDataTable));
            if (compressed) source.Dispose();
            if (table?.Rows != null)
            {
                foreach (var row in table.Rows)
                {
                    for (var i = 0; i < row.Length; ++i) row[i] = GetObjectFromSerializableCellValue(row[i]);
                }
            }

            return table;
        }

        private static readonly JsonSerializerSettings SerializationSettings = new JsonSerializerSettings
        {
            DateParseHandling = DateParseHandling.None,
            Converters = { new CellConverter() }
        };

        /// <summary>
        /// Writes dates and durations of cells in the form GetObjectFromSerializableCellValue reads back.
        /// </summary>
        private class CellConverter : Newtonsoft.Json.JsonConverter
        {
            public override bool CanConvert(Type objectType) => objectType == typeof(DateTime) || objectType == typeof(TimeSpan);
            public override bool CanRead => false;

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                JToken.FromObject(GetSerializableCellValue(value)).WriteTo(writer);
            }
        }

        /// <summary>
        /// Writes tables as JSON: the columns and the rows.
        /// </summary>
        public class JsonConverter : Newtonsoft.Json.JsonConverter
        {
            private readonly bool _includeRows;
            private readonly bool _stringifyValues;

            /// <summary>
            /// With stringifyValues, each cell is written as text (GetStringifiedValue).
            /// </summary>
            public JsonConverter(bool includeRows, bool stringifyValues)
            {
                _includeRows = includeRows;
                _stringifyValues = stringifyValues;
            }

            public override bool CanConvert(Type objectType)
            {
                return typeof(SimpleDataTable).IsAssignableFrom(objectType);
            }

            public override bool CanRead => false;

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                throw new NotSupportedException();
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                var table = (SimpleDataTable)value;
                writer.WriteStartObject();
                writer.WritePropertyName("Columns");
                writer.WriteStartArray();
                foreach (var column in table.Columns)
                {
                    writer.WriteValue(column.Caption);
                }

                writer.WriteEndArray();
                if (_includeRows)
                {
                    writer.WritePropertyName("Rows");
                    writer.WriteStartArray();
                    foreach (var row in table.Rows)
                    {
                        writer.WriteStartArray();
                        foreach (var cell in row)
                        {
                            if (_stringifyValues) writer.WriteValue(GetStringifiedValue(cell));
                            else serializer.Serialize(writer, GetSerializableCellValue(cell));
                        }

                        writer.WriteEndArray();
                    }

                    writer.WriteEndArray();
                }

                writer.WriteEndObject();
            }
        }
    }
}
