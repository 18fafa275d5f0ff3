/*
 * Turns calculation expressions, literals, column types, ordering, paging, aggregations and table
 * operations into SQL Server T-SQL text by overriding the hooks of the shared SQL dialect. Most
 * methods return string templates whose {n} placeholders are later filled with the serialized
 * arguments or columns, so the numbering in each template must match argument positions. Type
 * handling runs both ways: information_schema type names are mapped to the calculation column
 * types, and those types are mapped back to T-SQL types for casts and literals. A few methods run
 * statements against the database, such as creating and dropping a temporary view to learn a
 * query's column types.
 */
using Selvano.Utils.Calc.Domain;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Text;
using static Selvano.Utils.Calc.Sql.SqlDataFrame;
using System.Linq;
using static Selvano.Utils.Calc.Sql.SqlDataFrame.SqlSelect;
using System.Diagnostics.CodeAnalysis;
using static Selvano.Utils.ExtensionMethods;

namespace Selvano.Utils.Calc.Dialect
{
    /// <summary>
    /// SQL Server implementation of the dialect; the shared Instance can be reused because the
    /// class keeps no state that changes after construction.
    /// </summary>
    public class SqlServerDialect : SqlDialect
    {
        public SqlServerDialect() { }
        public static SqlServerDialect Instance { get; } = new SqlServerDialect();
        /// <summary>
        /// Days added to both dates before a week-based datediff_big; T-SQL week differences count
        /// Sunday boundaries, so shifting by 6 days moves the counted boundary to Monday, since a
        /// Monday plus 6 days lands on a Sunday.
        /// </summary>
        public const uint DATE_DIFF_FIRST_DAY_OF_WEEK_OFFSET = 6;
        protected override string GetDialectName()
        {
            return "SqlServer";
        }
        public override uint DateDiffFirstDayOfWeekDefaultOffset => DATE_DIFF_FIRST_DAY_OF_WEEK_OFFSET;
        public override ColumnDataType DefaultColumnDataType => ColumnDataType.Any;
        public override bool SupportsBooleanLiterals => false;
        public override bool SupportsCreateOrReplace => false;

        public override bool UsesLocalDatabase { get; } = true;

        /// <summary>
        /// Returns true with a T-SQL template for the functions handled here, where {n} stands for
        /// the n-th serialized argument; any other name falls through to the base dialect, and
        /// wrong argument counts throw CalculationException.
        /// </summary>
        public override bool AppendFunction(SqlSerializationVisitor visitor, string functionName, Function function, out string template)
        {
            switch (functionName)
            {
                case "round":
                    if (function.Expressions.Length < 1)
                        throw new CalculationException(
                            $"Round-function requires at least one parameter.",
                            ExceptionCodes.CalculationException, null);

                    // The decimals come only from a literal second argument or a negated literal;
                    // any other expression form leaves them at 0, so rounding is to whole numbers.
                    var decimals = 0;
                    if (function.Expressions.Length > 1)
                        if (function.Expressions[1] is IValueExpression iexp2)
                            decimals = Convert.ToInt32(iexp2.Value);
                        else if (function.Expressions[1] is UnaryExpression unaryExpression2 && unaryExpression2.Type == UnaryExpressionType.Negate)
                            if (unaryExpression2.Expression is IValueExpression iexpUnaryExpression2)
                                decimals = (-Convert.ToInt32(iexpUnaryExpression2.Value));

                    // Invariant culture keeps the decimal point a dot inside SQL; decimals 2 gives
                    // "100" and decimals -2 gives "0.01".
                    var precision = Math.Pow(10, decimals).ToString(CultureInfo.InvariantCulture);

                    // Rounds half toward positive infinity: 2.345 with 2 decimals gives
                    // floor(234.5 + 0.5) / 100 = 2.35, and -2.5 with 0 decimals gives floor(-2.0)
                    // = -2.
                    template = $"(floor(cast({{0}} as float) * {precision} + 0.5) / {precision})";
                    return true;

                case "datediff":
                    if (!(function.Expressions.Length == 3 && function.Expressions[0] is IValueExpression dateDiffFirstParamExpr))
                        throw new CalculationException(
                            $"DateDiff-function requires three parameters. First parameter must be a valid date part.",
                            ExceptionCodes.CalculationException, null);
                    // The first argument must be a literal date part, because it is written into
                    // the SQL as a keyword and cannot be a placeholder.
                    var dateDiffDatePart = EncodeIdentifier(Functions.ConvertDatePartToCommonDatePart(Convert.ToString(dateDiffFirstParamExpr.Value)));

                    // Only the week part gets the day offset; for every other part both dates are
                    // just cast to datetime before the difference is taken.
                    template = dateDiffDatePart == "week" ?
                        $"datediff_big({dateDiffDatePart}, cast({{1}} as datetime) + {DATE_DIFF_FIRST_DAY_OF_WEEK_OFFSET}, cast({{2}} as datetime) + {DATE_DIFF_FIRST_DAY_OF_WEEK_OFFSET})"
                        :
                        $"datediff_big({dateDiffDatePart}, cast({{1}} as datetime), cast({{2}} as datetime))";
                    return true;

                case "durationbetweendates":
                    var durationParameterCount = function.Expressions.Length;
                    // Checking the length first also guards the index-0 access, since the || chain
                    // stops before the type test when the count is out of range.
                    if (durationParameterCount < 3 || durationParameterCount > 4 || !(function.Expressions[0] is IValueExpression durationFirstParamExpr))
                        throw new CalculationException(
                            $"DurationBetweenDates-function requires three to four parameters. First parameter must be a valid date part.",
                            ExceptionCodes.CalculationException, null);

                    // A fourth argument is accepted only as a literal null; a non-literal fourth
                    // argument does not trigger this check.
                    if (function.Expressions.Length == 4 && function.Expressions[3] is IValueExpression lastParamValue && !EvaluationVisitor.IsNullValue(lastParamValue.Value))
                        throw new CalculationException(
                            $"DurationBetweenDates-function requires three to four parameters. For {Name} data source type, the last parameter value must be null.",
                            ExceptionCodes.CalculationException, null);

                    var durationDatePart = EncodeIdentifier(Functions.ConvertDatePartToCommonDatePart(Convert.ToString(durationFirstParamExpr.Value)));
                    // Every branch takes the millisecond difference as a float and divides by a
                    // fixed period length, so results are fractional: 36 hours gives 129600000 /
                    // 86400000 = 1.5 days. Months, quarters and years use 30, 90 and 360 days,
                    // giving divisors 2592000000, 7776000000 and 31104000000.
                    switch (durationDatePart)
                    {
                        case "millisecond":
                            template = $"cast(datediff_big(millisecond, cast({{1}} as datetime2), cast({{2}} as datetime2)) as float)";
                            break;
                        case "second":
                            template = $"(cast(datediff_big(millisecond, cast({{1}} as datetime2), cast({{2}} as datetime2)) as float) / {TimeSpan.TicksPerSecond / TimeSpan.TicksPerMillisecond})";
                            break;
                        case "minute":
                            template = $"(cast(datediff_big(millisecond, cast({{1}} as datetime2), cast({{2}} as datetime2)) as float) / {TimeSpan.TicksPerMinute / TimeSpan.TicksPerMillisecond})";
                            break;
                        case "hour":
                            template = $"(cast(datediff_big(millisecond, cast({{1}} as datetime2), cast({{2}} as datetime2)) as float) / {TimeSpan.TicksPerHour / TimeSpan.TicksPerMillisecond})";
                            break;
                        case "day":
                            template = $"(cast(datediff_big(millisecond, cast({{1}} as datetime2), cast({{2}} as datetime2)) as float) / {TimeSpan.TicksPerDay / TimeSpan.TicksPerMillisecond})";
                            break;
                        case "week":
                            template = $"(cast(datediff_big(millisecond, cast({{1}} as datetime2), cast({{2}} as datetime2)) as float) / {TimeSpan.TicksPerDay * 7 / TimeSpan.TicksPerMillisecond})";
                            break;
                        case "month":
                            template = $"(cast(datediff_big(millisecond, cast({{1}} as datetime2), cast({{2}} as datetime2)) as float) / {TimeSpan.TicksPerDay * 30 / TimeSpan.TicksPerMillisecond})";
                            break;
                        case "quarter":
                            template = $"(cast(datediff_big(millisecond, cast({{1}} as datetime2), cast({{2}} as datetime2)) as float) / {TimeSpan.TicksPerDay * 90 / TimeSpan.TicksPerMillisecond})";
                            break;
                        case "year":
                            template = $"(cast(datediff_big(millisecond, cast({{1}} as datetime2), cast({{2}} as datetime2)) as float) / {TimeSpan.TicksPerDay * 360 / TimeSpan.TicksPerMillisecond})";
                            break;
                        default:
                            throw new CalculationException(
                                $"DurationBetweenDates-function Error: Not a valid time period provided! First parameter must be a supported time period.",
                                ExceptionCodes.CalculationException, null);
                    }

                    return true;

                case "concat":
                    // Each argument is cast to nvarchar(4000) and joined with +, so three
                    // arguments give "(cast({0} as nvarchar(4000)) + cast({1} as nvarchar(4000)) +
                    // cast({2} as nvarchar(4000)))".
                    template = $"({string.Join(" + ", function.Expressions.Select((_, index) => $"cast({{{index}}} as nvarchar(4000))"))})";
                    return true;

                case "second":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException(
                            $"Second-function requires one datetime parameter.",
                            ExceptionCodes.CalculationException, null);

                    template = $"datepart(s, {{0}})";
                    return true;

                case "unixmilliseconds":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException(
                            $"UnixMilliceconds-function requires one datetime parameter.",
                            ExceptionCodes.CalculationException, null);

                    // Counts milliseconds from the Unix epoch; datediff_big keeps the result from
                    // overflowing int over that span.
                    template = "datediff_big(ms, '1970-01-01', {0})";
                    return true;

                case "minute":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException(
                            $"Minute-function requires one datetime parameter.",
                            ExceptionCodes.CalculationException, null);

                    template = $"datepart(mi, {{0}})";
                    return true;

                case "hour":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException(
                            $"Hour-function requires one datetime parameter.",
                            ExceptionCodes.CalculationException, null);

                    template = $"datepart(hh, {{0}})";
                    return true;

                case "day":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException(
                            $"Day-function requires one datetime parameter.",
                            ExceptionCodes.CalculationException, null);

                    template = $"day(cast({{0}} as datetime2))";
                    return true;

                case "month":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException(
                            $"Month-function requires one datetime parameter.",
                            ExceptionCodes.CalculationException, null);

                    template = $"month(cast({{0}} as datetime2))";
                    return true;

                case "quarter":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException(
                            $"Quarter-function requires one datetime parameter.",
                            ExceptionCodes.CalculationException, null);

                    template = $"datepart(quarter, {{0}})";
                    return true;

                case "year":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException(
                            $"Year-function requires one datetime parameter.",
                            ExceptionCodes.CalculationException, null);

                    template = $"year(cast({{0}} as datetime2))";
                    return true;

                case "dayofyear":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException(
                            $"DayOfYear-function requires one datetime parameter.",
                            ExceptionCodes.CalculationException, null);

                    template = $"datepart(dayofyear, {{0}})";
                    return true;

                case "dayofweek":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException(
                            $"DayOfWeek-function requires one datetime parameter.",
                            ExceptionCodes.CalculationException, null);

                    // Gives Monday = 1 through Sunday = 7 whatever @@DATEFIRST is set to: with
                    // DATEFIRST 7 a Sunday has weekday 1, and (1 + 7 + 5) % 7 + 1 = 7, while a
                    // Monday has weekday 2, and (2 + 7 + 5) % 7 + 1 = 1.
                    template = $"(datepart(weekday, {{0}}) + @@DATEFIRST + 5) % 7 + 1";
                    return true;

                case "weekofyear":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException(
                            $"WeekOfYear-function requires one datetime parameter.",
                            ExceptionCodes.CalculationException, null);

                    // ISO weeks start on Monday, and week 1 is the week holding the year's first
                    // Thursday.
                    template = $"datepart(iso_week, {{0}})";
                    return true;

                case "substring":
                    if (function.Expressions.Length < 2 || function.Expressions.Length > 3)
                        throw new CalculationException(
                            $"Substring-function requires at least two parameters (string, startIndex, length (optional)). Second parameter must be a valid integer",
                            ExceptionCodes.CalculationException, null);
                    // Without a length, int.MaxValue (2147483647) is used as the length so the
                    // rest of the string is returned.
                    template = function.Expressions.Length == 3 ? $"substring({{0}}, {{1}}, {{2}})" : $"substring({{0}}, {{1}}, {int.MaxValue})";
                    return true;

                case "length":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException(
                                $"Length-function requires one parameter (string expression)",
                                ExceptionCodes.CalculationException, null);
                    // LEN ignores trailing spaces, so a dot is appended and subtracted back: 'ab
                    // ' gives LEN('ab  .') - 1 = 4. The null branch is needed because CONCAT
                    // treats null as empty and would give 0.
                    template = $"(case when {{0}} is NULL then NULL else LEN(CONCAT({{0}}, '.'))-1 end)";
                    return true;

                case "log":
                    if (function.Expressions.Length != 2)
                        throw new CalculationException(
                                $"Log-function requires two parameters, base and number",
                                ExceptionCodes.CalculationException, null);
                    // T-SQL log takes the number first and the base second, so the arguments,
                    // given as base then number, are swapped.
                    template = $"log({{1}},{{0}})";
                    return true;

                case "mod":
                    if (function.Expressions.Length != 2)
                        throw new CalculationException(
                                $"Mod-function requires two parameters, dividend and divider",
                                ExceptionCodes.CalculationException, null);
                    template = $"({{0}} % {{1}})";
                    return true;

                case "char":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException(
                                $"Char-function requires one parameter, number",
                                ExceptionCodes.CalculationException, null);
                    template = $"nchar({{0}})";
                    return true;

                case "ifnull":
                    if (function.Expressions.Length != 2)
                        throw new CalculationException(
                                $"IfNull-function requires exactly two parameters",
                                ExceptionCodes.CalculationException, null);
                    template = $"coalesce({{0}},{{1}})";
                    return true;

                case "lpad":
                    if (function.Expressions.Length < 2 || function.Expressions.Length > 3)
                        throw new CalculationException(
                                $"LPad-function requires two or three parameters (string, length[, pad])",
                                ExceptionCodes.CalculationException, null);

                    // Longer strings are cut to the length with left; shorter ones get the pad
                    // repeated length times in front and keep the rightmost length characters:
                    // 'ab', 5, '0' gives right('00000ab', 5) = '000ab'.
                    template = function.Expressions.Length == 3
                        ? $"(case when len(cast(({{0}}) as nvarchar(max))) > ({{1}}) then left(cast(({{0}}) as nvarchar(max)), ({{1}})) else right(replicate(cast(({{2}}) as nvarchar(max)), ({{1}})) + cast(({{0}}) as nvarchar(max)), ({{1}})) end)"
                        : $"(case when len(cast(({{0}}) as nvarchar(max))) > ({{1}}) then left(cast(({{0}}) as nvarchar(max)), ({{1}})) else right(replicate(' ', ({{1}})) + cast(({{0}}) as nvarchar(max)), ({{1}})) end)";

                    // A negative length yields an empty string instead of reaching replicate, left
                    // and right with that value.
                    template = $"case when {{1}} < 0 then '' else {template} end";
                    return true;

                case "rpad":
                    if (function.Expressions.Length < 2 || function.Expressions.Length > 3)
                        throw new CalculationException(
                                $"RPad-function requires two or three parameters (string, length[, pad])",
                                ExceptionCodes.CalculationException, null);
                    // Appends the pad repeated length times and keeps the first length characters,
                    // which also truncates longer input: 'ab', 5, '*' gives 'ab***'.
                    template = function.Expressions.Length == 3
                        ? $"left(cast(({{0}}) as nvarchar(max)) + replicate(cast(({{2}}) as nvarchar(max)), ({{1}})), ({{1}}))"
                        : $"left(cast(({{0}}) as nvarchar(max)) + replicate(' ', ({{1}})), ({{1}}))";
                    template = $"case when {{1}} < 0 then '' else {template} end";
                    return true;

                default:
                    return base.AppendFunction(visitor, functionName, function, out template);
            }
        }

        /// <summary>
        /// Rejects every unary expression, not only negation, before the base evaluation.
        /// </summary>
        protected override string EvaluateConstantIntegerValue(string name, LogicalExpression expression)
        {
            // do not allow unary minus, because T-SQL offset operand doesn't allow negative values
            if (expression is UnaryExpression)
                throw new CalculationException(
                    $"{name}-function offset parameter cannot be a negative value",
                    ExceptionCodes.CalculationException, null);

            return base.EvaluateConstantIntegerValue(name, expression);
        }

        /// <summary>
        /// Float literals are left as they are; other non-null literals are cast to their T-SQL
        /// type with string types capped at 4000, so a value with no type becomes cast(literal as
        /// nvarchar(4000)) and an integer becomes cast(literal as bigint). Null stays a bare null.
        /// </summary>
        public override string GetLiteralForValueExpression(object value, ColumnDataTypeConfiguration dataType)
        {
            var literal = GetLiteral(value, dataType);
            switch (dataType?.TypeInPa)
            {
                case ColumnDataType.Float:
                    return literal;
                default:
                    if (value is not null)
                        return $"cast({literal} as {GetSqlServerDataTypeForColumnDataType(dataType, 4000)})";
                    else
                        return literal;
            }
        }

        public override string GetColumnTypeAsString(ColumnDataTypeConfiguration type)
        {
            return GetSqlServerDataTypeForColumnDataType(type);
        }

        public override ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> GetColumnsForQuery(DbOperation operation, string query)
        {
            // The view gets a generated name, and its columns are read through information_schema
            // before it is dropped, so the view must exist while the column query runs.
            var viewName = Functions.GetVariableName("QPRPA_QUERY_VIEW");

            operation.ExecuteNonQuery($"create view {EncodeTableName(viewName)} as {query}");

            var columns = GetColumnDataTypesFromExternalSystem(operation, new DataSourceTableReference() { TableName = viewName });

            operation.ExecuteNonQuery($"drop view {EncodeTableName(viewName)}");

            return columns;
        }

        public override IList<KeyValuePair<string, ColumnDataTypeConfiguration>> GetColumnDataTypesFromExternalSystem(DbOperation operation, DataSourceTableReference tableRef)
        {
            // Filters on table name only, not schema, and leaves out the IDA_ID column; each row
            // becomes a column name with its mapped type and the lower-cased T-SQL type name.
            return operation.ExecuteReader<List<KeyValuePair<string, ColumnDataTypeConfiguration>>>($"select column_name, data_type, character_maximum_length from information_schema.columns where table_name = '{Functions.EscapeString(tableRef.TableName)}' and column_name <> 'IDA_ID'", reader =>
            {
                var res = new List<KeyValuePair<string, ColumnDataTypeConfiguration>>();
                var colNameOrdinal = reader.GetOrdinal("column_name");
                var dataTypeOrdinal = reader.GetOrdinal("data_type");
                var maxLengthOrdinal = reader.GetOrdinal("character_maximum_length");
                while (reader.Read())
                {
                    // Rows whose type name is null or empty are skipped, so they get no entry in
                    // the result.
                    var columnTypeStr = Convert.ToString(reader.GetValue(dataTypeOrdinal), CultureInfo.InvariantCulture)?.ToLowerInvariant();
                    if (!string.IsNullOrEmpty(columnTypeStr))
                    {
                        var columnName = Convert.ToString(reader.GetValue(colNameOrdinal), CultureInfo.InvariantCulture);
                        var maxLengthRaw = reader.GetValue(maxLengthOrdinal);
                        // Character columns report their length here, and max types report -1;
                        // both -1 and DBNull become null, so nvarchar(max) maps to String while
                        // nvarchar(50) maps to ShortString.
                        int? maxLength = maxLengthRaw is not DBNull && (int)maxLengthRaw > 0 ? (int)maxLengthRaw : null;
                        var columnType = GetColumnDataTypeForSqlServerDataType(columnTypeStr, maxLength);
                        res.Add(new KeyValuePair<string, ColumnDataTypeConfiguration>(columnName, new ColumnDataTypeConfiguration(columnType, columnTypeStr)));
                    }
                }
                return res;
            });
        }

        /// <summary>
        /// SQL Server sorts nulls lowest, so they come first ascending but last descending. For
        /// descending columns a leading key that is 0 for null and 1 otherwise puts nulls first
        /// there too, unless optimizeRowOrdering asks for the plain column order.
        /// </summary>
        public override string OrderBy(IEnumerable<SqlSelect.OrderByColumn> fields, bool optimizeRowOrdering)
        {
            var sb = new StringBuilder("order by ");
            var firstField = true;

            foreach (var nameAsc in fields)
            {
                if (firstField)
                    firstField = false;
                else
                    sb.Append(", ");
                // The null test uses the encoded column name when there is one, and otherwise the
                // serialized column reference.
                sb.Append(nameAsc.Ascending || optimizeRowOrdering ? nameAsc.ToString(this) :
                    (nameAsc.EncodedColumnName == null) ? $"(case when {nameAsc.ColumnReference.ToString(this)} is null then 0 else 1 end), {nameAsc.ToString(this)}"
                    : $"(case when {nameAsc.EncodedColumnName} is null then 0 else 1 end), {nameAsc.ToString(this)}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// With only take, a top clause for the select list is returned; with skip, an offset/fetch
        /// clause is returned, which T-SQL accepts only after an order by.
        /// </summary>
        public override void ApplyLimits(long? skip, long? take, bool isOrdered, out string topPart, out string limitPart)
        {
            if (skip == null && take == null)
            {
                topPart = "";
                limitPart = "";
                return;
            }

            // Zero is allowed for both values; only negatives are rejected.
            if (skip is < 0)
                throw new CalculationException($"offset value out of range: {skip}. Value must be positive integer.", ExceptionCodes.CalculationException, null);
            if (take is < 0)
                throw new CalculationException($"limit value out of range: {take}. Value must be positive integer.", ExceptionCodes.CalculationException, null);

            if (skip == null)
            {
                topPart = $"top {take}\r\n  ";
                limitPart = "";
                return;
            }

            topPart = "";

            var bld = new StringBuilder();
            // When the query has no order by of its own, ordering by a constant subquery satisfies
            // offset's need for one without setting any real order.
            if (!isOrdered)
                bld.Append("order by (select null) ");
            // skip 10 with take 5 gives "offset 10 rows fetch next 5 rows only", and with no take
            // all rows after the offset are returned.
            bld.Append($"offset {skip} rows");
            if (take.HasValue)
                bld.Append($" fetch next {take} rows only");

            limitPart = $"\r\n{bld}";
        }

        public override string GetListAggregationTemplate(ICollection<string> orderColumns, string separator, bool isDistinct, bool useArrayAggregation)
        {
            if (useArrayAggregation)
                throw UnsupportedOperation.Make($"Array aggregation function is not supported in {Name} SQL dialect");

            // {0} is the aggregated value and {1} the ordering expression; the separator is
            // written into a quoted literal as given.
            return orderColumns is not null && orderColumns.Count > 0 ? $"string_agg({{0}},'{separator}') within group (order by {{1}})" : $"string_agg({{0}},'{separator}')";
        }

        public override void BuildAggregationTemplate(string aggregationFunction, IDictionary<object, object> parametersDict, out string template, out ColumnDataTypeConfiguration columnType, out List<List<Tuple<string, ColumnDataTypeConfiguration>>> requiredAddtionalColumns)
        {
            requiredAddtionalColumns = null;
            switch (aggregationFunction.ToLowerInvariant())
            {
                // T-SQL has no aggregate that returns any value, so min is used, which picks the
                // smallest one; a null column type leaves the type to the caller.
                case "any":
                    template = "min({0})";
                    columnType = null;
                    break;
                default:
                    base.BuildAggregationTemplate(aggregationFunction, parametersDict, out template, out columnType, out requiredAddtionalColumns);
                    break;
            }
        }

        public override string AddCastForPossiblyVariantColumn(ColumnDataTypeConfiguration columnType, string encodeColumnLabel)
        {
            // Variant columns are returned uncast; every other type, including a null type (which
            // falls back to Any), is cast, and a null type gives nvarchar(max).
            switch ((columnType?.TypeInPa) ?? DefaultColumnDataType)
            {
                case ColumnDataType.Variant:
                    return encodeColumnLabel;
                default:
                    return $"cast({encodeColumnLabel} as {GetColumnTypeAsString(columnType)})";
            }
        }

        public override string GetSamplingQuery(string fromTableEnc, long sampleSize)
        {
            // The seed is the current millisecond count mod 100, so it lies between 0 and 99 and
            // changes between runs.
            var rand = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() % 100;
            // rand with a seed is evaluated once per query, so each row's sort key is its
            // binary_checksum times that constant, mod 100; rows are picked by a shuffle of their
            // contents, and rows with the same checksum sort together.
            return
$@"select 
top {sampleSize}
  *
from
  {fromTableEnc}
order by (abs(cast((binary_checksum(*)*rand({rand})) as int)) % 100)
";
        }

        /// <summary>
        /// Variant types have no literal form here and throw; string values and String or
        /// ShortString types get the N prefix, so the literal is sent as Unicode.
        /// </summary>
        public override string GetLiteral(object value, [MaybeNull] ColumnDataTypeConfiguration dataType)
        {
            if (dataType?.TypeInPa == ColumnDataType.Variant)
                throw new CalculationException($"Unsupported data type: {dataType} for dialect: {Name}", ExceptionCodes.CalculationException, null);

            if ((value is null))
                return "null";
            else
            {
                var literal = base.GetLiteral(value, dataType);
                return (value is string || dataType?.TypeInPa is (ColumnDataType.String or ColumnDataType.ShortString)) ? $"N{literal}" : literal;
            }
        }

        /// <summary>
        /// JSON object literals are never produced for this dialect; every call throws.
        /// </summary>
        public override string GetJsonObjectLiteral(string value)
        {
            throw new CalculationException($"JSON objects are not supported for dialect: {Name}", ExceptionCodes.CalculationException, null);
        }

        /// <summary>
        /// The common table expressions must come before the insert, and the query goes on the next
        /// line after the insert.
        /// </summary>
        public override string GetModifyingStatementWithCte(string commonTableExpressions, string insertInoExpression, string queryExpression)
        {
            return $"{commonTableExpressions} {insertInoExpression}{Environment.NewLine}{queryExpression}";
        }

        /// <summary>
        /// select into creates the target table from the result; T-SQL needs an alias on a derived
        /// table in from, hence "_".
        /// </summary>
        public override string GetInsertIntoNewTableStatement(SqlScriptTemplate scriptTemplate, DataSourceTableReference tableRef) => $@"{scriptTemplate.CommonTableExpressions} 
select * into {tableRef.FullName} from (
	{scriptTemplate.Query}
) as _";

        protected override string GetAsTypedExpressionForTemplate(string expression, ColumnDataTypeConfiguration type) => $"cast({expression} as {GetColumnTypeAsString(type)})";

        public override string GenerateCastIfNeeded(ColumnDataTypeConfiguration dataType, string expression)
        {
            if (!IsCastRequired(dataType))
                return expression;

            // Binary types are converted with style 2, which writes bytes as hex digits without a
            // 0x prefix; a timestamp column is cast to varbinary first so that convert can apply
            // that style.
            return dataType.TypeInDataSource?.ToLower() switch
            {
                "timestamp" => $"convert({GetColumnTypeAsString(dataType)}, cast({expression} as varbinary), 2)",
                "varbinary" or "binary" => $"convert({GetColumnTypeAsString(dataType)}, {expression}, 2)",
                _ => $"cast(({expression}) as {GetColumnTypeAsString(dataType)})"
            };
        }

        /// <summary>
        /// Builds only the if header, so the caller must add the statement or begin/end block it
        /// guards. The schema defaults to dbo, and the database name, when given, prefixes
        /// INFORMATION_SCHEMA so another database's catalog is read.
        /// </summary>
        public string CreateIfExistsExpression(DataSourceTableReference tableRef, bool notExists = false)
        {
            var tableName = Functions.EscapeString(tableRef.TableName);
            var dbNamePrefix = string.IsNullOrWhiteSpace(tableRef.DatabaseName) ? string.Empty : EncodeTableName(tableRef.DatabaseName) + ".";
            var schemaName = string.IsNullOrWhiteSpace(tableRef.SchemaName) ? "dbo" : Functions.EscapeString(tableRef.SchemaName);
            // Without notExists a single space is used, which gives "if ( exists"; T-SQL accepts
            // both forms.
            var notPrefix = notExists ? "not " : " ";

            // The READUNCOMMITTED hint lets the catalog read go ahead without waiting for locks
            // held by other transactions.
            return $"if ({notPrefix}exists (select 1 from {dbNamePrefix}INFORMATION_SCHEMA.TABLES with (READUNCOMMITTED) where TABLE_SCHEMA = '{schemaName}' and TABLE_NAME = '{tableName}'))";
        }

        public override string GetTableDropQuery(DataSourceTableReference tableRef)
        {
            var existsClause = CreateIfExistsExpression(tableRef);

            // The existence guard makes dropping a missing table a no-op instead of an error; the
            // check uses the separate name parts, while the drop uses FullName.
            return $"\r\n{existsClause}\r\nbegin\r\n  drop table {tableRef.FullName}\r\nend";
        }

        public static ColumnDataType? GetColumnDataTypeForSqlServerDataType(string sqlServerColumnTypeStr, int? maxLength = null)
        {
            var s = sqlServerColumnTypeStr;

            // Any "(...)" suffix is removed before matching, so "nvarchar(50)" is matched as
            // "nvarchar"; the match is case-sensitive, and column names read from the database are
            // lower-cased first.
            var i = s.IndexOf('(');
            var typeToCompare = i != -1 ? s.Substring(0, i) : s;

            return typeToCompare switch
            {
                "tinyint" or "smallint" or "int" or "bigint" => ColumnDataType.Integer,
                "decimal" or "numeric" or "float" or "money" or "real" or "smallmoney" => ColumnDataType.Float,
                "bit" => ColumnDataType.Boolean,
                "datetime" or "smalldatetime" or "datetime2" or "datetimeoffset" => ColumnDataType.DateTime,
                "sql_variant" => ColumnDataType.Any,
                "varchar" or "nvarchar" or "nchar" or "ntext" or "char" or "text" => maxLength == null ? ColumnDataType.String : ColumnDataType.ShortString,
                "geometry" or "xml" or "binary" or "image" or "time" or "date" or "geography" or "varbinary" or "timestamp" or "hierarchyid" or "uniqueidentifier" => ColumnDataType.String,
                _ => (ColumnDataType?)null,// unsupported type
            };
        }

        public static string GetSqlServerDataTypeForColumnDataType(ColumnDataTypeConfiguration type, int? maxVarCharLength = null)
        {
            // A null type, String and every type not listed map to nvarchar, limited to
            // maxVarCharLength when given: String with 4000 gives nvarchar(4000), and without it
            // gives nvarchar(max).
            return (type?.TypeInPa) switch
            {
                ColumnDataType.Integer => "bigint",
                ColumnDataType.Boolean => "bit",
                ColumnDataType.Float => "float",
                ColumnDataType.DateTime => "datetime2",
                ColumnDataType.Duration => "bigint",
                ColumnDataType.Any => "sql_variant",
                ColumnDataType.ShortString => "nvarchar(4000)",
                _ => "nvarchar(" + (maxVarCharLength.HasValue ? maxVarCharLength.Value.ToString() : "max") + ")"
            };
        }
    }
}
