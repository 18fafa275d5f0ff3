/*
 * Builds each further SQL query step (distinct marking, column removal, joins, pivot and unpivot,
 * grouping, aggregation, ordering, filtering, row limits and sampling) as a new SqlDataFrame, and
 * runs the finished query in Collect. Each step gets its result from Clone(true), CreateChild(...)
 * or a new SqlDataFrame built over this._current. That choice decides whether the step edits the
 * same select or wraps the earlier select in a new one. The result's _current select is then
 * edited in place through its column container, joins, filters, group-bys, order-bys and limits.
 * Column types carry over through CopyColumnTypes or CreateColumnTypes, and joins, pivots and
 * unpivots record the source selects with AddPrecedent.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc.Sql
{
    public partial class SqlDataFrame : IDataFrame, IDisposable
    {
        public SqlDataFrame MarkRowsAsDistinct(object columns = null)
        {
            // Distinct marking needs an explicit column list, so a select that uses * is rejected
            // before any clone is made.
            if (this._current.HasSelectAllColumn)
                throw new CalculationException("MarkRowsAsDistinct is not supported in the context of Selecting all columns using *",
                    ExceptionCodes.CalculationException);
            //force clone
            var result = this.Clone(true);

            // With no argument, every current column's reference is used. Otherwise each given
            // value becomes an invariant string reference with no table name, so ["a","b"] gives a
            // set of two references.
            HashSet<ColumnReference> distinctColumns = columns == null
                ? this._current.Columns.Select(column => column.ColumnReference).ToHashSet()
                : new HashSet<ColumnReference>(Functions.ConvertToArray(columns, true)
                    .Select(column => new ColumnReference(Convert.ToString(column, CultureInfo.InvariantCulture), null, this.ColumnNameComparer)));

            // An empty set (for example an empty array, or a frame with no columns) clears the
            // distinct flag instead of storing an empty distinct column list.
            if (distinctColumns.Count == 0)
            {
                //No need to get only columns that are distinctancte
                result._current.RowsAreDistinct = false;
                return result;
            }

            result._current.RowsAreDistinctColumns = distinctColumns;
            return result;
        }


        /// <summary>
        /// Builds a select that is flagged as empty; each requested column is projected as the
        /// literal null with the configured type.
        /// </summary>
        private SqlDataFrame CreateEmptySelectWithColumns(ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> columns)
        {
            //Force clone
            var result = this.Clone(true);
            result._current.IsEmptyDataFrame = true;
            // The in-PA type falls back to Dialect.DefaultColumnDataType when the configuration or
            // its TypeInPa is null, while the data source type stays null in that case.
            var selectColumns = columns?.Select(col => new SqlSelect.Column(col.Key, this.Dialect, col.Key, new ColumnDataTypeConfiguration(col.Value?.TypeInPa ?? this.Dialect.DefaultColumnDataType, col.Value?.TypeInDataSource), col.Value?.TypeInDataSource, new SqlExpressionSerializer("null")));
            // A null columns collection leaves the container null rather than empty.
            result._current.ColumnContainer = selectColumns == null ? null :
                new SqlSelect.ColumnCollection(selectColumns);
            return result;
        }

        /// <summary>
        /// Numeric entries are treated as column positions and every other entry as a column name;
        /// positions are removed first, so names are matched against the columns that remain.
        /// </summary>
        public SqlDataFrame RemoveColumns(object columnsObj)
        {
            var result = this.CreateChild(true);
            var columns = Functions.ConvertToArray(columnsObj, false);

            var indexesToRemove = new HashSet<int>();
            var namesToRemove = new List<string>();
            columns.Each(removeColumn =>
            {
                // A null entry stops the whole call, and the message then shows an empty name.
                if (removeColumn == null)
                    throw new CalculationException($"Unable to find index for a column named '{removeColumn}'",
                        ExceptionCodes.CalculationException);

                //Convert indices asked to be removed to column names
                if (removeColumn.IsNumber())
                    indexesToRemove.Add(Convert.ToInt32(removeColumn));
                else
                    namesToRemove.Add(removeColumn.ToString());
            });

            // Positions are removed from highest to lowest so that earlier removals do not shift
            // later ones. Removing {1,3} from [a,b,c,d] drops d and then b, leaving [a,c];
            // ascending order would drop b and then fail on index 3 of [a,c,d].
            indexesToRemove.OrderByDescending(val => val).Each(removeColumnIndex =>
            {
                if (removeColumnIndex >= result._current.Columns.Count)
                    throw new CalculationException($"Unable to find a column index '{removeColumnIndex}'",
                        ExceptionCodes.CalculationException);

                result._current.ColumnContainer.RemoveAt(removeColumnIndex);
            });

            // RemoveAll drops every column with that name, and a name matching nothing throws.
            namesToRemove.Each(removeColumn =>
            {
                //Might be there are duplicates?
                if (result._current.ColumnContainer.RemoveAll(col => col.Name?.ToString() == removeColumn) == 0)
                    throw new CalculationException("Unable to find a column named '" + removeColumn + "'",
                        ExceptionCodes.CalculationException);
            });

            //Copy column types, preserve names, but use indices for source table name
            this.CopyColumnTypes(result, result._current.Columns,
                column => column.Name,
                column => column.EffectiveSourceColumnName);
            // Types are copied keyed by the kept column names, with the effective source column
            // name used for the source side.
            return result;
        }
        /// <summary>
        /// Merges the other frame's cached tables into this frame's set, and writes table aliases
        /// into the passed matchingColumns objects, so both inputs are changed by the call.
        /// </summary>
        public SqlDataFrame AddJoin(JoinType joinType, SqlDataFrame other, JoinedColumns[] matchingColumns)
        {
            //Cache also tables of the joined SqlDataFrame
            this._cacheTables.UnionWith(other._cacheTables);

            // The result is built over this._current, and its column list is then rebuilt so that
            // this frame's columns come first, followed by the other frame's columns.
            var result = new SqlDataFrame(this.Connection, this.TableId, this._current, null, true, this._optimizeRowOrdering, this._cacheTables)
            {
                ColumnRoleMappings = this.ColumnRoleMappings,
                PrimaryKey = this.PrimaryKey
            };

            //Clear effective columns from result -> copied from AddColumnsFrom
            result._current.ColumnContainer.Clear();

            result._current.AddColumnsFrom(this._current);

            var otherTable = result._current.GetNextJoinAlias();
            // Join key names on the other side are passed on so those columns are not added a
            // second time next to the source key columns.
            var joinedColumnNames = matchingColumns.Select(jc => jc.JoinedColumn.ColumnName).ToHashSet();

            result._current.AddColumnsFromIfNotDuplicate(other._current, otherTable, joinedColumnNames);

            // Key references arrive with this frame's Id or no table name, and here they get
            // this.Id for the source side and the new join alias for the joined side.
            foreach (var columns in matchingColumns)
            {
                //Replace empty source and joined table aliases with correct values
                columns.SourceColumn.TableName = this.Id;
                columns.JoinedColumn.TableName = otherTable;
            }

            result._current.Joins.Add(new SqlSelect.Join(joinType, other._current, otherTable, matchingColumns));

            // Both selects are registered as precedents of the joined select.
            result._current.AddPrecedent(this._current);
            result._current.AddPrecedent(other._current);

            //Copy also column types from the previous table
            //Use dictionary to check for duplicates -> ensure that only the latest used column name is used
            var columnsAndTypes = result._current.Columns.Select((column, index) => new { column, ColumnTypes = index < this._current.Columns.Count ? this._columnTypes : other._columnTypes });
            result._columnTypes = CreateColumnTypes(columnsAndTypes, this.ColumnNameComparer,
                item => item.column.Name, item => item.column.Name, item => item.ColumnTypes);
            return result;
        }

        /// <summary>
        /// Turns each key description into a source/joined column pair and then delegates to the
        /// other AddJoin overload.
        /// </summary>
        public SqlDataFrame AddJoin(JoinType joinType, SqlDataFrame other, object[] keysArray)
        {
            var matchingColumns = keysArray.Select(keys =>
            {
                // For a HierarchicalArray, Root names the source column and the first array
                // element names the joined column; any further elements are not read.
                if (keys is HierarchicalArray keysArr)
                {
                    var first = Convert.ToString(keysArr.Root, CultureInfo.InvariantCulture);
                    var joined = Convert.ToString(keysArr.Array.First(), CultureInfo.InvariantCulture);
                    return new JoinedColumns(new ColumnReference(first, this.Id, this.ColumnNameComparer),
                        new ColumnReference(joined, null, this.ColumnNameComparer), false);
                }

                // Dictionaries are parsed by JoinedColumns.ReadFrom with the joined table left
                // null, to be filled in by the other overload.
                if (keys is IDictionary keysDict)
                    return JoinedColumns.ReadFrom(keysDict, this.Id, null, this.ColumnNameComparer);


                // A plain key joins columns of the same name on both sides, so "id" pairs this.id
                // with the joined frame's id.
                var ks = Convert.ToString(keys, CultureInfo.InvariantCulture);
                return new JoinedColumns(new ColumnReference(ks, this.Id, this.ColumnNameComparer),
                    new ColumnReference(ks, null, this.ColumnNameComparer), false);
            }).ToArray();

            return AddJoin(joinType, other, matchingColumns);
        }


        /// <summary>
        /// Replaces the pivot and value columns with one column per pivot value. For example, [k,
        /// p, v] pivoted on p with values ["x","y"] becomes [k, x, y].
        /// </summary>
        public SqlDataFrame AddPivot(string pivotColumn, string valueColumn, string[] pivotValues, string aggregationFunction)
        {
            //Refresh always the table
            var result = new SqlDataFrame(this.Connection, this.TableId, this._current, null, true,
                this._optimizeRowOrdering, this._cacheTables)
            {
                ColumnRoleMappings = this.ColumnRoleMappings,
                PrimaryKey = this.PrimaryKey
            };

            //Clear effective columns from result -> copied from AddColumnsFrom
            result._current.ColumnContainer.Clear();

            result._current.AddColumnsFrom(this._current);

            var expr = new SqlSelect.Pivot(pivotColumn, valueColumn, pivotValues, aggregationFunction);
            // A select holds a single pivot expression, which is replaced by this assignment.
            result._current.PivotExpression = expr;

            //Remove pivot column and value column
            foreach (var col in new[] {pivotColumn, valueColumn})
            {
                // A missing pivot or value column is skipped silently.
                var column = result._current.GetColumnByName(col);
                if (column != null)
                    result._current.ColumnContainer.Remove(column);
            }

            //Change all non pivot columns to point into the pivot
            foreach (var column in result._current.Columns)
            {
                // Only columns that already had a table name are redirected to the pivot alias,
                // and each keeps its name while its source name is encoded by the dialect for
                // non-pivot columns.
                if (column.TableName != null)
                    column.TableName = expr.Alias;

                column.AlteredSourceColumnName = this.Dialect.EncodePivotColumn(column.Name, false);
            }

            //Add pivot values as new columns
            foreach (var pValue in pivotValues)
            {
                //Get a crazy encoded column name which is returned by SQL as pivoted column name
                var encodedColumn = this.Dialect.EncodePivotColumn(pValue, true);

                //Use the name as is for columns in ReadOnlySqlDataFrame
                result._current.ColumnContainer.Add(new SqlSelect.Column(pValue, this.Dialect, encodedColumn, null, expr.Alias));
            }


            // The previous select is recorded as the precedent that feeds the pivot.
            result._current.AddPrecedent(this._current);
            return result;
        }

        /// <summary>
        /// Turns the listed columns into rows of a pivot-name column and a value column. For
        /// example, [k, a, b] unpivoted over a and b becomes [k, pivot, value] using the given
        /// names.
        /// </summary>
        public SqlDataFrame AddUnPivot(string valueColumn, string pivotColumn, string[] columns)
        {
            //Refresh always the table
            var result = new SqlDataFrame(this.Connection, this.TableId, this._current, null, true,
                this._optimizeRowOrdering, this._cacheTables)
            {
                ColumnRoleMappings = this.ColumnRoleMappings,
                PrimaryKey = this.PrimaryKey
            };

            //Clear effective columns from result -> copied from AddColumnsFrom
            result._current.ColumnContainer.Clear();

            result._current.AddColumnsFrom(this._current);

            // Each unpivot gets its own alias from GetNextUnPivotAlias, so several unpivots can be
            // stacked on one select.
            var expr = new SqlSelect.UnPivot(valueColumn, pivotColumn, columns, result._current.GetNextUnPivotAlias());
            result._current.UnPivots.Add(expr);

            //SELECT ALL will skip addding columns
            if (!result._current.HasSelectAllColumn)
            {
                //Remove pivoted columns
                foreach (var col in columns)
                {
                    var column = result._current.GetColumnByName(col);
                    if (column != null)
                        result._current.ColumnContainer.Remove(column);
                }

                //Change all other columns to point into the unpivot
                foreach (var column in result._current.Columns)
                {
                    if (column.TableName != null)
                        column.TableName = expr.Alias;
                }

                // The pivot and value columns are added only if a column with that name does not
                // already exist, so names that collide with kept columns are not duplicated.
                var hasPivotColumn = result._current.ColumnContainer.HasColumn(expr.PivotColumnName);
                if (!hasPivotColumn)
                    result._current.ColumnContainer.Add(new SqlSelect.Column(expr.PivotColumnName, this.Dialect, null, null, expr.Alias));
                var hasValueColumn = result._current.ColumnContainer.HasColumn(expr.ValueColumnName);
                if (!hasValueColumn)
                    result._current.ColumnContainer.Add(new SqlSelect.Column(expr.ValueColumnName, this.Dialect, null, null, expr.Alias));
            }

            result._current.AddPrecedent(this._current);
            return result;
        }



        /// <summary>
        /// A child select without the forced flag collects the grouping keys and adds each key as
        /// an output column.
        /// </summary>
        public SqlDataFrame AddGroupBy(object columnId)
        {
            var result = CreateChild(false);

            // A single string is appended to any existing group-bys, whereas the array path below
            // replaces the whole list.
            if (columnId is string stringColumnId)
            {
                result._current.GroupBys.Add(new SqlSelect.GroupBy(new ColumnReference(stringColumnId, result.CurrentTableName, this.ColumnNameComparer)));
                result._current.ColumnContainer.Add(new SqlSelect.Column(stringColumnId, this.Dialect, null, null, result.CurrentTableName));
                return result;
            }

            result._current.GroupBys = Functions.ConvertToArray(columnId)
                .Select(item => new SqlSelect.GroupBy(new ColumnReference(Convert.ToString(item, CultureInfo.InvariantCulture), result.CurrentTableName, this.ColumnNameComparer)))
                .ToList();

            // An empty key list still stores one GroupBy with no column reference and adds no
            // output columns.
            if (result._current.GroupBys.Count == 0)
                result._current.GroupBys.Add(new SqlSelect.GroupBy());
            else
                result._current.ColumnContainer.AddRange(result._current.GroupBys
                    .Select(g => new SqlSelect.Column(g.ColumnReference.Value.ColumnName, this.Dialect, null, null, result.CurrentTableName)));

            return result;
        }

        /// <summary>
        /// Pairs each output column with the aggregation at the same position and adds one computed
        /// column per pair to a clone of the current select.
        /// </summary>
        public SqlDataFrame AddAggregations(BaseContext context, object columnsObj, object aggregationsObj)
        {
            //Compute aggregations -> Force new select to same table
            var result = Clone(true);

            var parameterNames = new List<object>();
            // parameterNames receives the output column names in order, and the aggregation
            // configurations are read against that count so that index i of both lists matches.
            var columns = Functions.ConvertToObjectDictionary(columnsObj, true, true, ref parameterNames);
            var aggregations = GroupedDataFrameCalculationContext.GetAggregationConfigurations(aggregationsObj, parameterNames.Count);

            for (var i = 0; i < aggregations.Length; i++)
            {
                var aggregation = aggregations[i];
                var aggregationParameters = aggregation.Item1;
                var aggregationFunction = aggregation.Item2;
                var keyColumn = parameterNames[i];
                var valueColumn = columns[parameterNames[i]];

                if (string.IsNullOrWhiteSpace(aggregationFunction))
                    throw new CalculationException("SQL aggregation function should have a name",
                        ExceptionCodes.CalculationException);

                // The dialect supplies the SQL template, the result data type and any inner
                // functions needed for this aggregation name and its parameters.
                this.Dialect.BuildAggregationTemplate(aggregationFunction, aggregationParameters, out var template, out var dataType, out var innerFunctions);

                //Value column -> whis is literal, so don't add it as an 'external' expression
                if (valueColumn == null)
                    valueColumn = keyColumn;

                var outerSql = Convert.ToString(valueColumn, CultureInfo.InvariantCulture);

                // The first entry pairs the source column text with the aggregation's data type,
                // and the dialect's inner function entries follow it.
                var resultType = new List<List<Tuple<string, ColumnDataTypeConfiguration>>>
                {
                    new List<Tuple<string, ColumnDataTypeConfiguration>>
                    {
                        new Tuple<string, ColumnDataTypeConfiguration>(outerSql, dataType)
                    }
                };
                if (innerFunctions != null)
                    resultType.AddRange(innerFunctions);

                var expr = new SqlExpressionSerializer(context, this.Dialect, this._columnRoleMappings,
                    template, resultType.ToList(),
                    null, result.CurrentTableName);

                //In the case result is SELECT ALL -> the column will override all other columns
                var col = new SqlSelect.Column(Convert.ToString(keyColumn, CultureInfo.InvariantCulture), this.Dialect, expr);
                result._current.ColumnContainer.Add(col);
            }

            return result;
        }

        /// <summary>
        /// Sorting always goes into a new child select, and the column types stay the same.
        /// </summary>
        public SqlDataFrame AddOrderBy(object columnId, object ascending)
        {
            //Force new child 
            var result = CreateChild(true);

            var columnIds = Utils.GetStringsFromObject(columnId).ToArray();
            // Each ascending entry is converted to a boolean, so ["a","b"] with [true,false] pairs
            // a with true and b with false.
            var sortOrders = Utils.GetStringsFromObject(ascending).Select(item => Convert.ToBoolean(item, CultureInfo.InvariantCulture)).ToArray();

            // Column and sort-order lists must be the same length, and a mismatch throws before
            // any ORDER BY entry is added.
            if (columnIds.Length != sortOrders.Length)
                throw new CalculationException("The number of elements given in the first and second parameter of OrderByColumns must be equal!",
                    ExceptionCodes.CalculationException);


            for (var i = 0; i < columnIds.Length; i++)
            {
                result._current.OrderBy.Add(new SqlSelect.OrderByColumn(new ColumnReference(columnIds[i], result.CurrentTableName, this.ColumnNameComparer),
                    sortOrders[i]));
            }

            //Copy the same column types
            CopyColumnTypes(result);
            return result;
        }


        public SqlDataFrame AddFilter(string columnName, object values, bool inclusion)
        {
            // A filterable select takes the value filter directly, and any other select is wrapped
            // in a child so the filter applies to its output.
            var result = this._current.IsFilterable ? Clone(true) : CreateChild(true);

            // The inclusion flag is stored with the filter as given.
            result._current.ColumnFilters.Add(new SqlSelect.ColumnValueFilter(new ColumnReference(columnName, result.CurrentTableName, this.ColumnNameComparer), values, inclusion));
            //Copy column types
            CopyColumnTypes(result);

            return result;
        }

        public SqlDataFrame AddExpressionFilter(BaseContext context, SqlExpression sqlExpression)
        {
            //If filter is added after order by or limits applied then it doesn't apply to All* result if non root filters are used. Create child instead in these cases

            //Cloning used to ALMOST work (if use First 10 then filter after ordering the Clone worked because it didn't have the whole table)
            //when using neighbour with not value filtering offset filter is needed, thus to make these cases work create a child instead of using clone
            //in the case filter is added after order by it's added in primary filters and it should be added to actual data being filtered and not to the order by chain
            var result = this._current.CreatesNewColumns ? CreateChild(true) : Clone(true);

            // The expression is serialized against the result's current table name with the column
            // role mappings.
            var filter = new SqlExpressionSerializer(context, this.Dialect, this.ColumnRoleMappings, sqlExpression, null, result.CurrentTableName);
            result._current.RowFilters.Add(new SqlSelect.RowFilterExpression(filter));
            //Copy column types
            CopyColumnTypes(result);

            return result;
        }

        /// <summary>
        /// The current select is reused only when it is ordered and testFunc reports no limit of
        /// that kind yet; in every other case a child select is created.
        /// </summary>
        private SqlDataFrame CreateSelectForHeadOrSkip(Func<bool> testFunc)
        {
            // On an ordered frame, Head(10) followed by Head(5) sets 10 on a clone, and the second
            // call finds MaxNumberOfRows set, so it wraps that select in a child limited to 5.
            var result = _current.OrderBy.Count != 0 && testFunc()
                //Modify primary select
                ? Clone(true)
                //Otherwise use secondary select just for Head to avoid 'BestColumn';
                : CreateChild(true);

            //Copy column types
            CopyColumnTypes(result);

            return result;
        }

        public SqlDataFrame Head(long numRows)
        {
            //Modify primary by pre-filtering rows
            var df = CreateSelectForHeadOrSkip(() => !_current.MaxNumberOfRows.HasValue);
            df._current.MaxNumberOfRows = numRows;

            return df;
        }

        public SqlDataFrame Skip(long numRows)
        {
            //Modify primary by pre-filtering rows
            var df = CreateSelectForHeadOrSkip(() => !_current.SkipNumberOfRows.HasValue);
            df._current.SkipNumberOfRows = numRows;

            return df;
        }

        public SqlDataFrame TakeSample(long sampleSize)
        {
            // Sampling always wraps the current select in a new child.
            var result = CreateChild(true);
            result._current.SampleSize = sampleSize;

            //Copy column types
            CopyColumnTypes(result);
            return result;
        }

        public SimpleDataTable Collect(IDictionary<string, string> parameters = null)
        {
            try
            {
                // A null result from Run is replaced by a one-row table with a single column named
                // "result" whose cell is null, carrying this frame's role mappings and primary
                // key.
                var result = this.Run(parameters);
                if (result != null)
                    return result;

                return new SimpleDataTable(new[] { new object[1] }, new List<string> { "result" })
                {
                    ColumnRoleMappings = this.ColumnRoleMappings,
                    PrimaryKey = this.PrimaryKey,
                };
            }
            catch (DbException e)
            {
                // Only database exceptions are wrapped as DataSourceException; any other exception
                // passes through unchanged.
                throw new DataSourceException(e, "Error querying data source");
            }
        }
    }
}
