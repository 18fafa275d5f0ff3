/*
 * Holds an analysis result as a table of rows (Contents) plus its parameters, and can write that
 * table into a SQL Server table. Rows are added by objects that write themselves into Contents.
 * Column captions and database types come from GetColumnDatabaseTypes, which subclasses may
 * override. Repeated captions are renamed before the table is created or before types are copied
 * onto another table. WriteToDatabase checks the target name, drops and recreates the table, then
 * bulk-copies Contents into it by column position.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Linq;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql;
using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    [DataContract(Namespace = "http://www.vendor.example/ns/")]
    public class AnalysisRowData : GenericAnalysis
    {
        /// <summary>
        /// Cache behind Settings; it is rebuilt from Parameters on the next read after it is reset
        /// to null.
        /// </summary>
        AnalysisSettings _settings;

        [DataMember]
        public SimpleDataTable Contents { get; internal set; }

        public AnalysisSettings Settings
        {
            // Builds the settings from the current Parameters the first time they are read, then
            // returns the same instance until they are replaced or reset.
            get => _settings ?? (_settings = CreateParameterContainer(Parameters));
            set => _settings = value;
        }

        public AnalysisRowData(ICoreInterface core, Translator translator, AnalysisType type, ObjectCounts objectCounts = null, IDictionary<string, string> parameters = null, IEnumerable<GenericAnalysis> childAnalyses = null)
            : base(core, translator, type, objectCounts, parameters, childAnalyses) { }

        public AnalysisRowData(ICoreInterface core, Service.Client.ServiceReference.GenericAnalysis analysis)
            : base(core, analysis)
        {
            // The cast throws if the service object is not a row-data analysis.
            var row = (Service.Client.ServiceReference.AnalysisRowData)analysis;
            Parameters = Functions.GetSafeParameters(analysis.Parameters);
            Contents = row.Contents;
        }

        public virtual AnalysisSettings CreateParameterContainer(IDictionary<string, string> copyFrom = null)
        {
            // With no source dictionary, the settings start from the default translator instead of
            // copied values.
            return copyFrom != null ? new AnalysisSettings(copyFrom, false) : new AnalysisSettings(Translator.GetDefaultTranslator());
        }

        public void Add(IFilterableRowDataObject obj)
        {
            // The object decides which values go into which columns of Contents.
            obj.WriteRow(this, Contents);
        }

        /// <summary>
        /// An empty caption becomes "&lt;unknown-N&gt;", where N is the column index, and an empty
        /// type becomes SQL_VARIANT. For example, column 2 with no caption and no type gives
        /// ("&lt;unknown-2&gt;", "SQL_VARIANT").
        /// </summary>
        protected virtual IList<Tuple<string, string>> GetColumnDatabaseTypes() => Contents.Columns.Select((column, index) => new Tuple<string, string>(string.IsNullOrEmpty(column.Caption) ? $"<unknown-{index}>" : column.Caption, string.IsNullOrEmpty(column.DatabaseType) ? "SQL_VARIANT" : column.DatabaseType)).ToList();

        // Lets the sandbox adapter read the (possibly overridden) column types.
        internal IList<Tuple<string, string>> ColumnDatabaseTypes => GetColumnDatabaseTypes();

        /// <summary>
        /// Makes captions unique by adding a counter to repeats, changing the returned list in
        /// place. For "A","A","A", the second entry becomes "A2" and the third "A3", while the
        /// count kept under "A" rises to 2 and then 3.
        /// </summary>
        private IList<Tuple<string, string>> GetColumnDatabaseTypesAndNames()
        {
            var types = GetColumnDatabaseTypes();
            var names = new Dictionary<string, int>();

            for (var i = 0; i < types.Count; i++)
            {
                if (names.ContainsKey(types[i].Item1))
                {
                    ++names[types[i].Item1];
                    types[i] = new Tuple<string, string>(types[i].Item1 + names[types[i].Item1].ToString(System.Globalization.CultureInfo.InvariantCulture), types[i].Item2);
                    // Registers the new name as well, so a later column with that exact caption
                    // also gets a suffix.
                    names[types[i].Item1] = 1;
                }
                else
                {
                    names[types[i].Item1] = 1;
                }
            }

            return types;
        }

        public override void WriteToDatabase(SqlDatabaseOperation operation, bool allowNonTemporaryTables = false, bool useSqlVariants = true)
        {
            // Without a TargetTable parameter, the result goes to the local temporary table
            // #AnalysisResult.
            var targetTable = Functions.GetParameterValue(Parameters, "TargetTable", "#AnalysisResult", true);

            // Names shorter than 2 characters are always rejected. Unless non-temporary tables are
            // allowed, only local temporary names are accepted: "#x" passes, while "##x" and "x"
            // throw.
            if (targetTable.Length < 2 || (!allowNonTemporaryTables && (targetTable[0] != '#' || targetTable.StartsWith("##"))))
            {
                throw UnsupportedOperation.Make($"Unsupported target table name: {targetTable}", "Unsupported operation.");
            }

            // Temporary tables live in tempdb, so OBJECT_ID needs that prefix to find an existing
            // one.
            var objectIdPrefix = targetTable.StartsWith("#") ? "tempdb.." : "";
            // With no contents, only the drop runs, so no stale table from an earlier run remains.
            if (Contents == null)
            {
                operation.CreateCommand($"\r\nIF OBJECT_ID('{objectIdPrefix}{operation.SanitizeDbIdentifier(targetTable)}', N'U') IS NOT NULL\r\n\tDROP TABLE {operation.SanitizeDbIdentifier(targetTable)};\r\n", CommandType.Text, 10000).ExecuteNonQuery();
                return;
            }

            var type = GetColumnDatabaseTypesAndNames();
            // Drops and recreates the table with one column per deduplicated caption. When
            // SQL_VARIANT is disabled, that type, in any letter case, becomes NVARCHAR(MAX).
            operation.CreateCommand($"\r\nIF OBJECT_ID('{objectIdPrefix}{operation.SanitizeDbIdentifier(targetTable)}', N'U') IS NOT NULL\r\n\tDROP TABLE {operation.SanitizeDbIdentifier(targetTable)};\r\n\r\nCREATE TABLE {operation.SanitizeDbIdentifier(targetTable)} (\r\n  {string.Join(",", type.Select(item => $"{operation.SanitizeDbIdentifier(item.Item1)} {(!useSqlVariants && item.Item2.ToUpper() == "SQL_VARIANT" ? "NVARCHAR(MAX)" : item.Item2)}"))}\r\n);\r\n", CommandType.Text, 10000).ExecuteNonQuery();

            using (var reader = Contents.GetDataTableReader())
            using (var bulkCopy = new SqlBulkCopy(operation.Connection, SqlBulkCopyOptions.KeepNulls, operation.Transaction)
            {
                BulkCopyTimeout = operation.SandboxBulkCopyTimeout,
                BatchSize = operation.SandboxBulkCopyBatchSize
            })
            {
                // Columns are mapped by position, so the table's column order must match the order
                // in Contents; this is why the CREATE TABLE uses the same list.
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    bulkCopy.ColumnMappings.Add(i, i);
                }

                bulkCopy.DestinationTableName = targetTable;
                bulkCopy.WriteToServer(reader);
            }
        }

        /// <summary>
        /// Copies the resolved types onto sdt by index. The cast requires Columns to be a List, and
        /// sdt needs at least as many columns as this analysis has.
        /// </summary>
        internal void InitializeDataTypes(SimpleDataTable sdt)
        {
            var type = GetColumnDatabaseTypesAndNames();
            for (var i = 0; i < type.Count; i++)
            {
                ((List<SimpleDataTable.Column>)sdt.Columns)[i].DatabaseType = type[i].Item2;
            }
        }

        internal void InitializeContentsDataTypes()
        {
            InitializeDataTypes(Contents);
        }

        /// <summary>
        /// Already tabular, so the analysis itself is returned.
        /// </summary>
        internal override AnalysisRowData ConvertToTabularResult()
        {
            return this;
        }
    
        public override GenericAnalysis MakeShallowCopy()
        {
            var result = new AnalysisRowData(Core, Translator, Type, ObjectCounts, Parameters, null);
            // Contents is shared with the copy, not duplicated.
            result.ShallowCopyFrom(this);
            return result;
        }

        protected override void ShallowCopyFrom(GenericAnalysis other)
        {
            base.ShallowCopyFrom(other);
            var analysis = (AnalysisRowData)other;
            Contents = analysis.Contents;
            // Clears the cached settings so the copy rebuilds them from its own Parameters.
            _settings = null;
        }

        [DataContract(Name = "Category", Namespace = "http://www.vendor.example/ns/")]
        public class SimpleObject : IFilterableRowDataObject
        {
            [DataMember]
            public long Id { get; private set; }
            [DataMember]
            public string Name { get; private set; }
            [DataMember]
            public IList<object> Values { get; private set; }

            /// <summary>
            /// Sorting uses the name.
            /// </summary>
            public object Order => Name;

            public void WriteRow(AnalysisRowData analysis, SimpleDataTable contents)
            {
                // Each row is laid out as Name, Id, then the Values in order, so the columns of
                // Contents must follow that layout.
                contents.AddRow(new object[] { Name, Id }.Concat(Values).ToArray());
            }
        }
    }
}
