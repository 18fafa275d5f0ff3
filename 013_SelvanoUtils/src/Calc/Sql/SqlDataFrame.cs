/*
 * A lazy data frame backed by SQL, where each transformation (adding, renaming or selecting
 * columns) returns a new child frame wrapping a child SqlSelect built from the current one, so a
 * chain of calls builds a tree of selects. SQL is generated from that tree by
 * GenerateScriptTemplate and executed through the connection only when data, columns or a column
 * count are requested. Column types are cached in _columnTypes, either fetched lazily from the
 * connection or carried from parent to child by name under the dialect's comparer. Role mappings,
 * primary key and cache tables are copied onto each child. When a query fails because the table is
 * missing and the table reference allows that, Run and GetColumns fall back to an empty result or
 * the cached types.
 */
using Antlr4.Runtime;
using Newtonsoft.Json;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Dialect;
using Selvano.Utils.Calc.Domain;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;

namespace Selvano.Utils.Calc.Sql;

/// <summary>
/// A lazy data frame that generates and executes SQL query scripts as necessary at the moment of requesting
/// data, column listing, etc.
/// Here, the SqlDataFrame is a fluent-query builder that at the time of calling .Run(), executes and
/// returns a <see cref="SimpleDataTable"/>.
/// </summary>
[DebuggerDisplay("{this.Dialect}: {this.TableId}")]
public partial class SqlDataFrame : IDataFrame, IDisposable
{
    public DistributedSqlConnection Connection { get; private set; }

    /// <summary>
    /// The select this frame stands for; transformations edit the select of a new child frame from
    /// CreateChild rather than this one.
    /// </summary>
    private readonly SqlSelect _current;

    public string Id => _current.Id;

    public readonly DataSourceTableReference TableId;

    public SqlDialect Dialect => Connection.SupportedSqlDialect;

    private StringComparer ColumnNameComparer => Dialect.ColumnNameComparer;

    /// <summary>
    /// Null means the column types are not known yet; the ColumnTypes getter then asks the
    /// connection for them.
    /// </summary>
    private ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> _columnTypes;

    [JsonIgnore]
    public ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> ColumnTypes
    {
        // The first read queries the connection and caches the answer, and later reads reuse it;
        // the setter stores a copy so later changes to the caller's collection do not leak in.
        get => _columnTypes ?? (_columnTypes = Connection.GetColumnTypes(this));
        set => _columnTypes = value.ToList();
    }

    [JsonIgnore]
    public Dictionary<string, ColumnDataTypeConfiguration> CachedColumnTypesDict
    {
        get
        {
            if (_columnTypes != null)
            {
                // Builds a new dictionary on every call, keyed by the dialect's comparer, and
                // never triggers a query; it returns null while the types are unknown.
                return new Dictionary<string, ColumnDataTypeConfiguration>(_columnTypes, ColumnNameComparer);
            }

            return null;
        }
    }

    [JsonIgnore]
    public IList<string> ColumnLabels
    {
        get
        {
            // Explicitly listed columns give their names without a database round trip; a
            // select-all has to go through ColumnTypes, which may query the connection.
            if (!_current.HasSelectAllColumn)
            {
                return _current.Columns.Select(col => col.Name).ToList();
            }

            return ColumnTypes.Select(col => col.Key).ToList();
        }
    }

    private Dictionary<ColumnRole, string> _columnRoleMappings;

    public Dictionary<ColumnRole, string> ColumnRoleMappings
    {
        get => _columnRoleMappings;
        // Stores a copy so the caller's dictionary and this frame do not share later edits.
        set => _columnRoleMappings = value != null ? new Dictionary<ColumnRole, string>(value) : null;
    }

    private HashSet<string> _primaryKey = new(StringComparer.InvariantCultureIgnoreCase);

    public ICollection<string> PrimaryKey
    {
        // When the set was assigned null, the getter hands out a fresh empty set instead of null.
        get => _primaryKey ?? new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        set => _primaryKey = value != null ? new HashSet<string>(value, StringComparer.InvariantCultureIgnoreCase) : null;
    }

    private IList<DataTableConfiguration.ForeignKey> _foreignKeys;

    public IList<DataTableConfiguration.ForeignKey> ForeignKeys
    {
        get => _foreignKeys ?? new List<DataTableConfiguration.ForeignKey>();
        set => _foreignKeys = value != null ? new List<DataTableConfiguration.ForeignKey>(value) : null;
    }

    public bool ForceCacheTableGeneration { get; set; }

    /// <summary>
    /// Names added through AppendCacheTable; children get their own copy at creation, so later
    /// additions on this frame do not reach children made earlier.
    /// </summary>
    private readonly HashSet<string> _cacheTables;
    public IReadOnlyCollection<string> CacheTables => _cacheTables;

    /// <summary>
    /// Passed into every SqlGenerationContext; the constructor taking a plain table name is the
    /// only one here that turns it on, and clones and children inherit it.
    /// </summary>
    private readonly bool _optimizeRowOrdering;

    // A select that reads a table straight (no precedent select) names it by its alias: from orders as "df_1".
    public string CurrentTableName => _current.Precedents.Count == 0 ? Id : _current.From;

    /// <summary>
    /// The select is built from the encoded full table name, and its last argument is true only
    /// when no hint is given; with a hint, each hinted column is selected explicitly under its own
    /// name and the hint becomes the cached types.
    /// </summary>
    public SqlDataFrame(DistributedSqlConnection connection, DataSourceTableReference tableRef, ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> columnsHint = null)
        : this(connection, tableRef, new SqlSelect(connection.SupportedSqlDialect, tableRef.FullName, columnsHint == null), columnsHint)
    {
        // Set in the body because a constructor initializer cannot pass this.
        _current.ParentDataFrame = this;

        if (columnsHint != null)
        {
            _current.ColumnContainer.AddRange(columnsHint.Select(col => new SqlSelect.Column(col.Key, Dialect, col.Key, col.Value)));
            ColumnTypes = columnsHint;
        }
    }

    /// <summary>
    /// Constructor with columns instance.
    /// </summary>
    /// <param name="columnsHint">cached columns (dictionary with column names and data types)</param>
    public SqlDataFrame(DistributedSqlConnection connection, string dbTableName, ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> columnsHint)
        : this(connection, new DataSourceTableReference{ TableId = null, TableName = dbTableName, FullName = connection.SupportedSqlDialect.EncodeTableName(dbTableName) },
            new SqlSelect(connection.SupportedSqlDialect, dbTableName, columnsHint == null), columnsHint, optimizeRowOrdering: true)
    {
        // Unlike the table-reference constructor, this one builds its own reference (null TableId,
        // FullName encoded by the dialect), gives the select the raw table name and enables
        // row-ordering optimization.
        _current.ParentDataFrame = this;

        if (columnsHint != null)
        {
            columnsHint.Each(col => _current.ColumnContainer.Add(new SqlSelect.Column(col.Key, Dialect, col.Key, col.Value)));
        }
    }

    /// <summary>
    /// Shared by the public constructors and CreateChild; unless selectOnly is set, the given
    /// select instance is adopted as is rather than copied.
    /// </summary>
    private SqlDataFrame(DistributedSqlConnection connection, DataSourceTableReference tableRef, SqlSelect parent, ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> columnsHint = null, bool selectOnly = false, bool optimizeRowOrdering = false, HashSet<string> cacheTables = null)
    {
        Connection = connection;
        TableId = tableRef;

        _current = selectOnly ? new SqlSelect(parent, columnsHint == null) : parent;

        if (columnsHint != null)
        {
            // The list is new, but the ColumnDataTypeConfiguration objects inside it are the same
            // instances as in the hint.
            _columnTypes = columnsHint.Select(kvp => new KeyValuePair<string, ColumnDataTypeConfiguration>(kvp.Key, kvp.Value)).ToList();
        }

        _optimizeRowOrdering = optimizeRowOrdering;
        _cacheTables = cacheTables == null ? new HashSet<string>() : new HashSet<string>(cacheTables);
    }

    /// <summary>
    /// Copies the select (with a new id unless told otherwise), the cached types list, the cache
    /// tables and the key and mapping settings.
    /// </summary>
    private SqlDataFrame(SqlDataFrame cloneFrom, bool newId = true)
    {
        TableId = cloneFrom.TableId;
        Connection = cloneFrom.Connection;
        _current = cloneFrom._current.Clone(newId);
        ColumnRoleMappings = cloneFrom.ColumnRoleMappings != null ? new Dictionary<ColumnRole, string>(cloneFrom.ColumnRoleMappings) : null;
        PrimaryKey = cloneFrom.PrimaryKey;
        _optimizeRowOrdering = cloneFrom._optimizeRowOrdering;
        _columnTypes = cloneFrom._columnTypes == null ? null : new List<KeyValuePair<string, ColumnDataTypeConfiguration>>(cloneFrom._columnTypes);
        _cacheTables = new HashSet<string>(cloneFrom._cacheTables);
        ForceCacheTableGeneration = cloneFrom.ForceCacheTableGeneration;
    }

    /// <summary>
    /// Generates the full script on every call.
    /// </summary>
    public override string ToString() => Dialect.Name + " data frame: " + Id + Environment.NewLine + GetFullScript();

    public string GetUnoptimizedFullScript()
    {
        return GetFullScript(new Dictionary<string, string> { { "Optimize", bool.FalseString } });
    }

    public SqlDataFrame Clone(bool newId = true) => new SqlDataFrame(this, newId);

    public string GetFullScript(IDictionary<string, string> parameters = null, bool forColumnQuery = false)
    {
        // The returned script is the common table expressions followed by the main query.
        SqlScriptTemplate template = GenerateScriptTemplate(parameters, forColumnQuery);
        return template.CommonTableExpressions + template.Query;
    }

    public SqlScriptTemplate GenerateScriptTemplate(IDictionary<string, string> parameters = null, bool forColumnQuery = false)
    {
        using Activity activity = TracingSources.ExpressionQueryActivitySource.StartActivity("GenerateScriptTemplate");
        // Both flags default to true when the parameter is absent; EnableResultCaching controls
        // deterministic serialization.
        bool doOptimize = parameters.GetParameterValueAsBool("Optimize", true);
        bool deterministicSerialization = parameters.GetParameterValueAsBool("EnableResultCaching", true);
        // Tag values are the lower-case strings true or false.
        activity?.SetTag("sdf.query_columns", forColumnQuery.ToString().ToLowerInvariant());
        activity?.SetTag("sdf.optimize", doOptimize.ToString().ToLowerInvariant());
        activity?.SetTag("sdf.deterministic", deterministicSerialization.ToString().ToLowerInvariant());
        SqlGenerationContext context = new(doOptimize, forColumnQuery, deterministicSerialization, _optimizeRowOrdering, parameters);
        return _current.GenerateScriptTemplate(Dialect, context);
    }

    public void AppendCacheTable(string cacheTableName)
    {
        _cacheTables.Add(cacheTableName);
    }

    /// <summary>
    /// The result table is produced by the connection, and the role mappings and primary key are
    /// attached to it afterwards.
    /// </summary>
    private SimpleDataTable Run(IDictionary<string, string> parameters = null)
    {
        // Support for empty DataFrame cases, in these cases there is
        // no valid "current",  we simply return an empty table with the correct columns
        // and column types.
        if (_current.IsEmptyDataFrame)
        {
            // Uses the raw cached types (possibly null) rather than ColumnTypes, so an empty frame
            // never causes a column query.
            return new SimpleDataTable(null, _columnTypes)
            {
                ColumnRoleMappings = ColumnRoleMappings,
                PrimaryKey = PrimaryKey,
            };
        }
        try
        {
            SimpleDataTable toReturn = Connection.Process(this, parameters);
            toReturn.ColumnRoleMappings = ColumnRoleMappings;
            toReturn.PrimaryKey = PrimaryKey;

            return toReturn;
        }
        catch (Exception e)
        {
            // Only an invalid-object error from the dialect is handled; any other exception is
            // rethrown.
            if (!Connection.SupportedSqlDialect.CheckIfInvalidObjectError(e))
            {
                throw;
            }

            // The error is swallowed only when the reference may be read without a table and the
            // table really does not exist in the external system; for such a missing table the
            // call returns an empty table instead of failing.
            if (!TableId.CanBeAccessedWithoutTableInDataSource || Connection.CheckIfTableExistsInExternalSystem(TableId))
            {
                throw;
            }

            var columnTypes = _columnTypes;
            // With no cached types, explicitly listed columns still give the empty table its
            // column names, each with a null type; a select-all leaves the types as they were.
            if (columnTypes == null || columnTypes.Count == 0)
            {
                if (!_current.HasSelectAllColumn)
                {
                    columnTypes = _current.Columns.ToDictionary(x => x.Name, _ => (ColumnDataTypeConfiguration)null);
                }
            }
            return new SimpleDataTable(null, columnTypes)
            {
                ColumnRoleMappings = ColumnRoleMappings,
                PrimaryKey = PrimaryKey,
            };
        }
    }

    /// <summary>
    /// Runs the column-query form of the script and merges the reported columns with the cached
    /// types, so cached types win where they are set and the query fills the gaps.
    /// </summary>
    public ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> GetColumns(DbOperation connection)
    {
        try
        {
            string queryStringForViewColumnQuery = GetFullScript(forColumnQuery: true);

            List<KeyValuePair<string, ColumnDataTypeConfiguration>> columnsFromQuery = new List<KeyValuePair<string, ColumnDataTypeConfiguration>>();

            Connection.WrapSqlExceptionHandlingAndThrow(connection, (op) =>
            {
                columnsFromQuery = Dialect.GetColumnsFromSqlQuery(queryStringForViewColumnQuery, op.Connection, op.CommandTimeout);
            });

            // Overrides the data-types for some columns that have been defined, and also adds cached data-types for columns that have been removed or are
            // derived from sources that don't have type info, such as <source values>.
            if (_columnTypes == null || _columnTypes.Count == 0)
            {
                // Nothing cached to merge, so the database's answer is returned unchanged.
                return columnsFromQuery;
            }
            {
                // Columns only in the query are added, cached entries with a null type take the
                // query's type, and cached columns the query no longer reports are kept. For
                // example, a cached Amount with a null DataType receives the DataType the query
                // reports for Amount.
                var columnsDict = new Dictionary<string, ColumnDataTypeConfiguration>(_columnTypes, ColumnNameComparer);
                columnsFromQuery.Each(col =>
                {
                    if (!columnsDict.TryGetValue(col.Key, out ColumnDataTypeConfiguration typeToUse) || typeToUse == null)
                    {
                        typeToUse = col.Value;
                        columnsDict[col.Key] = typeToUse;
                    }
                    else
                    {
                        // Override the data-type if it has been specified
                        if (typeToUse.DataType == null)
                        {
                            // This edits the cached type object in place, so every list that
                            // shares the instance sees the filled-in value.
                            typeToUse.DataType = col.Value.DataType;
                        }
                        if (typeToUse.ValueExpression == null)
                        {
                            typeToUse.ValueExpression = col.Value.ValueExpression;
                        }
                    }
                });

                return columnsDict;
            }
        }
        catch
        {
            // Same missing-table rule as in Run, with the existence check made on the given
            // operation; when it applies, the cached types or an empty list are returned.
            if (!TableId.CanBeAccessedWithoutTableInDataSource || Connection.CheckIfTableExistsInExternalSystem(TableId, connection))
            {
                throw;
            }
        }
        return _columnTypes ?? new List<KeyValuePair<string, ColumnDataTypeConfiguration>>();
    }

    /// <summary>
    /// Explicitly listed columns are counted without opening a database operation; a select-all
    /// opens one and asks GetColumns.
    /// </summary>
    public int GetColumnsCount(DistributedSqlConnection connection)
    {
        if (!_current.HasSelectAllColumn)
        {
            return _current.Columns.Count;
        }

        using var op = connection.BeginDbOperation(false);
        return GetColumns(op).Count;
    }

    /// <summary>
    /// The child inherits role mappings, primary key, row-ordering flag and cache tables, but not
    /// the cached column types; callers that know them copy them with CopyColumnTypes, otherwise
    /// the child fetches them lazily.
    /// </summary>
    private SqlDataFrame CreateChild(bool addAllColumns = true)
        => new SqlDataFrame(Connection, TableId, _current.CreateChildSelect(addAllColumns, Dialect), optimizeRowOrdering: _optimizeRowOrdering, cacheTables: _cacheTables)
        {
            ColumnRoleMappings = ColumnRoleMappings,
            PrimaryKey = PrimaryKey,
        };

    /// <summary>
    /// Shallow copy: a new list holding the same type objects.
    /// </summary>
    private void CopyColumnTypes(SqlDataFrame result)
    {
        if (_columnTypes != null)
        {
            result._columnTypes = new List<KeyValuePair<string, ColumnDataTypeConfiguration>>(_columnTypes);
        }
    }

    /// <summary>
    /// When this frame's types are unknown, the child's stay unknown as well.
    /// </summary>
    private void CopyColumnTypes<T>(SqlDataFrame result, IEnumerable<T> columns, Func<T, string> resultColumnName, Func<T, string> sourceColumnName)
    {
        if (_columnTypes == null)
        {
            return;
        }

        result._columnTypes = CreateColumnTypes(columns, ColumnNameComparer, resultColumnName, sourceColumnName, _ => _columnTypes);
    }

    private static ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> CreateColumnTypes<T>
    (
        IEnumerable<T> columns,
        StringComparer columnNameComparer,
        Func<T, string> resultColumnName,
        Func<T, string> sourceColumnName,
        Func<T, ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>>> sourceColumnTypes
    )
    {
        // Each result column takes the type of the source column that the comparer treats as
        // equal; a source with no match gets a null type from the default pair, and a null source
        // collection makes the whole result null. For example, result B read from source A with
        // types [(A, int)] gives [(B, int)].
        var newTypes = new List<KeyValuePair<string, ColumnDataTypeConfiguration>>();
        foreach (var column in columns)
        {
            var columnTypes = sourceColumnTypes(column);
            if (columnTypes == null)
            {
                return null;
            }
            KeyValuePair<string, ColumnDataTypeConfiguration> type =
                columnTypes.FirstOrDefault(columnType => columnNameComparer.Equals(columnType.Key, sourceColumnName(column)));

            newTypes.Add(new KeyValuePair<string, ColumnDataTypeConfiguration>(resultColumnName(column), type.Value));
        }
        return newTypes;
    }

    /// <summary>
    /// Creates the child first and places the column under the given name in the child's container.
    /// </summary>
    private SqlDataFrame AddColumn(string name, SqlSelect.Column column)
    {
        SqlDataFrame result = CreateChild();
        result._current.ColumnContainer.ReplaceColumn(name, column);
        return result;
    }

    public SqlDataFrame AddExpressionColumn(string name, SqlExpressionSerializer serializer) =>
        AddColumn(name, new SqlSelect.Column(name, Dialect, serializer));

    public SqlDataFrame AddExpressionColumn(BaseContext context, string name, string template, params string[] usedColumnNames)
    {
        SqlDataFrame result = CreateChild();
        // The serializer uses this frame's role mappings and this frame's Id as its cache key, not
        // the child's.
        SqlExpressionSerializer serializer = new SqlExpressionSerializer(context, Dialect, _columnRoleMappings, template, usedColumnNames, cacheKey: Id);
        SqlSelect.Column column = new SqlSelect.Column(name, Dialect, serializer);

        result._current.ColumnContainer.ReplaceColumn(name, column);

        return result;
    }

    /// <summary>
    /// The source column is qualified by this frame's Id.
    /// </summary>
    public SqlDataFrame AddColumnRename(string name, string sourceColumnName) =>
        AddColumn(name, new SqlSelect.Column(name, Dialect, sourceColumnName, tableName: Id));

    /// <summary>
    /// Null columns are added first, so an existing column with the same name replaces its null
    /// entry; the container is then rebuilt in columnOrder, which drops unlisted columns and throws
    /// KeyNotFoundException for names in neither set. For example, nulls {X}, existing [A, B] and
    /// order [B, X, A] give B, null X, A.
    /// </summary>
    private SqlDataFrame AddNullColumnsAndSetColumnOrder(BaseContext context, ICollection<string> nullColumnsToAdd, IEnumerable<string> columnOrder)
    {
        SqlDataFrame result = CreateChild();
        Dictionary<string, SqlSelect.Column> allColumns = new Dictionary<string, SqlSelect.Column>();

        if (nullColumnsToAdd.Count > 0)
        {
            foreach (string columnName in nullColumnsToAdd)
            {
                // A literal null expression that reads no columns.
                SqlExpressionSerializer serializer = new SqlExpressionSerializer(context, Dialect, _columnRoleMappings, template: "null", (IEnumerable<string>)[], cacheKey: Id);
                SqlSelect.Column column = new SqlSelect.Column(columnName, Dialect, serializer);
                allColumns[columnName] = column;
            }
        }
        foreach (SqlSelect.Column column in result._current.Columns)
        {
            allColumns[column.Name] = column;
        }
        result._current.ColumnContainer.Clear();
        var columnsReordered = columnOrder.Select(colName => allColumns[colName]);
        result._current.ColumnContainer.AddRange(columnsReordered);
        return result;
    }

    /// <summary>
    /// Keys of the map are the new names and values the current names. For example, {Total: Amount}
    /// makes the column Amount appear as Total while still reading Amount, and Total takes Amount's
    /// cached type.
    /// </summary>
    public SqlDataFrame RenameColumns(IDictionary<string, string> columnNameMap)
    {
        SqlDataFrame result = CreateChild();
        if (result._current.HasSelectAllColumn)
        {
            throw new CalculationException("RenameColumns is not supported in the context of Selecting all columns using *");
        }

        foreach (KeyValuePair<string, string> tuple in columnNameMap)
        {
            // Columns are looked up by their current name; an unknown name stops the whole rename
            // with an exception.
            SqlSelect.Column column = result._current.GetColumnByName(tuple.Value);
            if (column == null)
            {
                throw new CalculationException("Unable to rename column named " + tuple.Value + " as it does not exist in the SqlDataFrame.");
            }
            column.SourceColumnName = tuple.Value;
            column.Name = tuple.Key;
        }

        CopyColumnTypes(result, result._current.Columns, column => column.Name, column => column.EffectiveSourceColumnName);
        return result;
    }

    /// <summary>
    /// Each name is formatted into the template through string.Format, so a template of old_{0}
    /// turns Amount into old_Amount, and a malformed template makes string.Format throw a
    /// FormatException.
    /// </summary>
    public SqlDataFrame RenameAllColumns(string template)
    {
        SqlDataFrame result = CreateChild();
        if (result._current.HasSelectAllColumn)
        {
            throw new CalculationException("RenameAllColumns is not supported in the context of Selecting all columns using *");
        }

        foreach (SqlSelect.Column column in result._current.Columns)
        {
            // The old name becomes the source column, so the renamed column still reads the same
            // data and keeps its type.
            column.SourceColumnName = column.Name;
            column.Name = string.Format(template, column.Name);
        }

        CopyColumnTypes(result, result._current.Columns, column => column.Name, column => column.EffectiveSourceColumnName);
        return result;
    }

    public SqlDataFrame SelectColumns(object columns, bool isDistinct = false)
    {
        IReadOnlyList<Functions.SelectColumnSpecification> specifications = Functions.ConvertToSelectColumnSpecifications(columns);
        // Each pair maps an output name to a source name; when no specifications can be built, the
        // columns object is converted to pairs directly.
        var pairs = specifications?.Select(column => new KeyValuePair<string, string>(column.Name, column.SourceName))?.ToArray() ?? Functions.ConvertToKeyValuePairs(columns).ToArray();
        SqlDataFrame result = CreateChild();
        result._current.IsDistinct = isDistinct;

        if (columns != null)
        {
            // Duplicate output names are rejected with the default, case-sensitive string
            // comparer.
            var uniqueColumnLabels = new HashSet<string>();
            result._current.ColumnContainer = new SqlSelect.ColumnCollection(pairs.Select(col =>
            {
                if (!uniqueColumnLabels.Add(col.Key))
                {
                    throw UnsupportedOperation.Make("Attempted to create an SqlDataFrame having two columns with the same name, which is not supported. Duplicate column: " + col.Key);
                }

                // An empty source name means the column is read under its own output name.
                string sourceColName = string.IsNullOrEmpty(col.Value) ? col.Key : col.Value;
                // Sources are qualified by the child's current table name.
                return new SqlSelect.Column(col.Key, Dialect, sourceColName, tableName: result.CurrentTableName);
            }));
        }

        if (specifications is { Count: > 0 })
        {
            result._columnTypes = specifications.Select(column =>
            {
                string sourceName = string.IsNullOrEmpty(column.SourceName) ? column.Name : column.SourceName;
                // Looks up the source column in this frame's cached types; the result is null when
                // those types are unknown or have no match.
                ColumnDataTypeConfiguration originalType = _columnTypes?.FirstOrDefault(type => ColumnNameComparer.Equals(type.Key, sourceName)).Value;
                ColumnDataTypeConfiguration type = column.DataType == null
                    ? originalType
                    : new ColumnDataTypeConfiguration(Enum.Parse<ColumnDataType>(Convert.ToString(column.DataType, CultureInfo.InvariantCulture) ?? string.Empty, true));

                return new KeyValuePair<string, ColumnDataTypeConfiguration>(column.Name, type);
            }).ToList();
        }

        else if (columns == null)
        {
            // With no column list the child keeps every column, so all cached types carry over
            // unchanged.
            CopyColumnTypes(result);
        }

        else
        {
            // Types follow each selected column's source name, as in CreateColumnTypes.
            CopyColumnTypes(result, result._current.Columns, column => column.Name, column => column.EffectiveSourceColumnName);
        }

        return result;
    }

    public SqlDataFrame SelectDistinctColumns(object columns)
    {
        // The same as SelectColumns, with the child select marked distinct.
        return SelectColumns(columns, true);
    }
}
