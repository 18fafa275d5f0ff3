/*
 * Turns calculation-expression function calls into SQL text for the base dialect, and supplies the
 * literals, identifiers, joins, aggregations and table statements that query building needs.
 * AcceptSqlFunction asks AppendFunction for a composite format template whose {n} placeholders
 * stand for the call's arguments. SetVisitorResult then serializes each argument on its own and
 * appends the formatted call after whatever the visitor had already written. The visitor's Result
 * buffer is the shared state: every helper that serializes a sub-expression saves its text, clears
 * it, visits, captures the output and restores the saved text. Most members are virtual so derived
 * dialects can replace individual templates.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Calc.Sql;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using static Selvano.Utils.Calc.Sql.SqlDataFrame;

namespace Selvano.Utils.Calc.Dialect
{
    /// <summary>
    /// SQL dialect differences. This includes most of the SQL function syntax.
    /// For all SQL related features, please use an instance of SqlDialect instead of a specific SqlServerDialect or OneDbOdbcDialect.
    /// </summary>
    public abstract partial class SqlDialect
    {
        /// <summary>
        /// Requires the whole label to be one word character followed by any number of word
        /// characters. The \A and \z anchors stop a trailing newline or other suffix from passing.
        /// So "week" and "1a" match, while "week;x", "a b" and the empty string do not.
        /// </summary>
        private readonly Regex _identifierRegex = new Regex(@"\A\w[\d\w]*\z");

        protected SqlDialect()
        {
        }

        /// <summary>
        /// Computed on every read from GetDialectName and used in the error messages raised by this
        /// class.
        /// </summary>
        public string Name => GetDialectName();
        protected abstract string GetDialectName();
        public abstract string GetColumnTypeAsString(ColumnDataTypeConfiguration type);
        /// <summary>
        /// For a bool, default is false, so the base dialect reports no local database; the
        /// null-forgiving operator has no effect on a value type.
        /// </summary>
        public virtual bool UsesLocalDatabase => default!;
        /// <summary>
        /// When non-zero, AppendFunction adds this number to both date arguments of a week-unit
        /// datediff. With an offset of 1 it emits "datediff(week, {1} + 1, {2} + 1)".
        /// </summary>
        public virtual uint DateDiffFirstDayOfWeekDefaultOffset => 0;

        /// <summary>
        /// Default column data type, when type cannot be automatically determined.
        /// </summary>
        public virtual ColumnDataType DefaultColumnDataType => ColumnDataType.String;
        public virtual bool SupportsVariantDataType => false;
        /// <summary>
        /// Passed to Functions.ConvertValueToStringForDatabase by GetLiteral, so a dialect can
        /// change how boolean values are rendered.
        /// </summary>
        public virtual bool SupportsBooleanLiterals => true;
        public virtual bool SupportsCreateOrReplace => true;
        public virtual StringComparer ColumnNameComparer => StringComparer.OrdinalIgnoreCase;
        /// <summary>
        /// Implemented per dialect; TryGetColumnsForTable wraps the external-system lookup below
        /// and turns missing-table errors into a false result.
        /// </summary>
        public abstract ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> GetColumnsForQuery(DbOperation operation, string query);
        public abstract IList<KeyValuePair<string, ColumnDataTypeConfiguration>> GetColumnDataTypesFromExternalSystem(DbOperation operation, DataSourceTableReference tableRef);

        /// <summary>
        /// Entry point used by the SQL serialization visitor for a function node. A true result
        /// with a non-blank template is formatted here. A true result with a null template means
        /// the case already wrote its output to the visitor. A false result throws.
        /// </summary>
        public void AcceptSqlFunction(SqlSerializationVisitor visitor, Function function)
        {
            // A null identifier gives a null name, and a switch on a null string falls to its
            // default branch, so such calls end in the unsupported-function exception. Matching is
            // exact and case-sensitive, so only the lowercase spellings in AppendFunction are
            // recognised.
            string functionName = function.Identifier?.Name!;
            if (AppendFunction(visitor, functionName, function, out var template))
            {
                // Only the "in" case returns a null template, because it has already appended its
                // SQL to the visitor.
                if (!string.IsNullOrWhiteSpace(template))
                    SetVisitorResult(visitor, function, template);
            }
            else
            {
                throw new CalculationException("Unsupported function in SQL generating expression context: " + function.Identifier?.Name, ExceptionCodes.CalculationException, null);
            }
        }

        /// <summary>
        /// Keeps the text written before the call, serializes each argument into an empty buffer
        /// one at a time, then rebuilds the buffer as prefix plus formatted call. For the template
        /// "nullif({0},{1})" with arguments rendered as "a" and "b", the call "nullif(a,b)" is
        /// appended after the prefix. Argument text is passed as format arguments, so braces inside
        /// argument SQL are not read as placeholders.
        /// </summary>
        private void SetVisitorResult(SqlSerializationVisitor visitor, Function function, string template)
        {
            var result = visitor.Result.ToString();
            visitor.Result.Clear();
            var expressionResults = new List<object>();
            foreach (var expression in function.Expressions)
            {
                // Every argument is serialized, even one that the template never references, such
                // as the type constant of cast or the unit constant of datediff.
                expression.Accept(visitor);
                expressionResults.Add(visitor.Result.ToString());
                visitor.Result.Clear();
            }

            // Puts the saved prefix back in place so the formatted call is appended after it
            // rather than replacing it.
            visitor.Result.Clear();
            visitor.Result.Append(result);
            // AppendFormat throws FormatException when a placeholder index is not below the
            // argument count. For example, "floor({0})" with no arguments fails here.
            visitor.Result.AppendFormat(template, expressionResults.ToArray());
        }

        /// <summary>
        /// Maps a lowercase function name to a composite format template and validates the argument
        /// count. Placeholders {n} refer to function.Expressions[n]. Unknown names set an empty
        /// template and return false.
        /// </summary>
        public virtual bool AppendFunction(SqlSerializationVisitor visitor, string functionName, Function function, out string? template)
        {
            switch (functionName)
            {
                case "coalesce":
                    // Builds one placeholder per argument; with three arguments the template is
                    // "coalesce({0}, {1}, {2})". No count check is made, so zero arguments give
                    // "coalesce()".
                    var p = (from i in Enumerable.Range(0, function.Expressions.Length) select "{" + i + "}").ToArray();
                    template = "coalesce(" + string.Join(", ", p) + ")";
                    return true;
                case "nullif":
                    if (function.Expressions.Length != 2)
                        throw new CalculationException("NullIf-function requires exactly two parameters", ExceptionCodes.CalculationException, null);
                    template = "nullif({0},{1})";
                    return true;
                case "ifnull":
                    if (function.Expressions.Length != 2)
                        throw new CalculationException("IfNull-function requires exactly two parameters", ExceptionCodes.CalculationException, null);
                    // ifnull is emitted as a two-argument coalesce.
                    template = "coalesce({0},{1})";
                    return true;
                case "concat":
                    // Same placeholder list as coalesce, so concat takes any number of arguments.
                    var p2 = (from i in Enumerable.Range(0, function.Expressions.Length) select "{" + i + "}").ToArray();
                    template = "concat(" + string.Join(", ", p2) + ")";
                    return true;
                case "cast":
                    // The second argument must be a constant naming a ColumnDataType. Enum.Parse
                    // ignores case but throws ArgumentException, not CalculationException, for an
                    // unknown or empty name; a null constant becomes "" and throws the same way.
                    if (function.Expressions.Length != 2 || !(function.Expressions[1] is IValueExpression typeConstant))
                        throw new CalculationException("Cast-function requires two parameters. The second parameter must be a valid data type.", ExceptionCodes.CalculationException, null);
                    var dataType = new ColumnDataTypeConfiguration((ColumnDataType) Enum.Parse(typeof(ColumnDataType), Convert.ToString(typeConstant.Value) ?? "", true));
                    // Only {0} appears in the cast template; the type is written as the dialect's
                    // type name rather than taken from the second argument's SQL.
                    template = GetSqlTemplateForCast(dataType);
                    return true;
                case "datediff":
                    // The unit must be a constant. It is normalized by
                    // Functions.ConvertDatePartToCommonDatePart and then checked by
                    // EncodeIdentifier, so only a single word can be spliced into the SQL
                    // unquoted.
                    if (function.Expressions.Length != 3 || !(function.Expressions[0] is IValueExpression dateUnitConstant))
                        throw new CalculationException("DateDiff-function requires three parameters. First parameter must be a valid date part.", ExceptionCodes.CalculationException, null);
                    var unit = EncodeIdentifier(Functions.ConvertDatePartToCommonDatePart(Convert.ToString(dateUnitConstant.Value)));
                    // The week offset applies only when the dialect sets a non-zero
                    // DateDiffFirstDayOfWeekDefaultOffset. The interpolated {{1}} and {{2}} become
                    // literal {1} and {2} placeholders for the two dates.
                    if (DateDiffFirstDayOfWeekDefaultOffset != 0 && unit == "week")
                        template = $"datediff({unit}, {{1}} + {DateDiffFirstDayOfWeekDefaultOffset}, {{2}} + {DateDiffFirstDayOfWeekDefaultOffset})";
                    else
                        template = "datediff(" + unit + ", {1}, {2})";
                    return true;
                case "durationbetweendates":
                    // Accepts three or four arguments, and the first must be a constant unit. A
                    // fourth argument is rejected only when it is a constant with a non-null
                    // value; a fourth argument that is not a constant passes this check.
                    if (function.Expressions.Length is < 3 or > 4 || !(function.Expressions[0] is IValueExpression durationUnitConstant))
                        throw new CalculationException("DurationBetweenDates-function requires three to four parameters. First parameter must be a valid date part.", ExceptionCodes.CalculationException, null);

                    if (function.Expressions.Length == 4 && function.Expressions[3] is IValueExpression lastParamConst && !EvaluationVisitor.IsNullValue(lastParamConst.Value))
                        throw new CalculationException("DurationBetweenDates-function requires three to four parameters. For " + Name + " data source type, the last parameter value must be null.", ExceptionCodes.CalculationException, null);

                    // The unit goes through the same normalization and identifier check as
                    // datediff before the supported units are matched.
                    var datePart = EncodeIdentifier(Functions.ConvertDatePartToCommonDatePart(Convert.ToString(durationUnitConstant.Value)));
                    switch (datePart)
                    {
                        case "millisecond":
                        case "second":
                        case "minute":
                        case "hour":
                        case "day":
                        case "week":
                        case "month":
                        case "quarter":
                        case "year":
                        {
                            // divider is 1 here, so each divisor is the milliseconds in one unit.
                            // A month counts as 30 days (2592000000), a quarter as 90 days and a
                            // year as 360 days. For example, 129600000 ms divided by the day
                            // divisor 86400000 gives 1.5. The millisecond unit matches none of the
                            // branches and falls to the final else, which leaves the value
                            // undivided.
                            var divider = 1L; // millisecond
                            if (datePart.Equals("second", StringComparison.OrdinalIgnoreCase))
                                template = $"(cast(datediff(millisecond, cast({{1}} as datetime), cast({{2}} as datetime)) as float) / {1000L * divider})";
                            else if (datePart.Equals("minute", StringComparison.OrdinalIgnoreCase))
                                template = $"(cast(datediff(millisecond, cast({{1}} as datetime), cast({{2}} as datetime)) as float) / {60000L * divider})";
                            else if (datePart.Equals("hour", StringComparison.OrdinalIgnoreCase))
                                template = $"(cast(datediff(millisecond, cast({{1}} as datetime), cast({{2}} as datetime)) as float) / {3600000L * divider})";
                            else if (datePart.Equals("day", StringComparison.OrdinalIgnoreCase))
                                template = $"(cast(datediff(millisecond, cast({{1}} as datetime), cast({{2}} as datetime)) as float) / {86400000L * divider})";
                            else if (datePart.Equals("week", StringComparison.OrdinalIgnoreCase))
                                template = $"(cast(datediff(millisecond, cast({{1}} as datetime), cast({{2}} as datetime)) as float) / {604800000L * divider})";
                            else if (datePart.Equals("month", StringComparison.OrdinalIgnoreCase))
                                template = $"(cast(datediff(millisecond, cast({{1}} as datetime), cast({{2}} as datetime)) as float) / {2592000000L * divider})";
                            else if (datePart.Equals("quarter", StringComparison.OrdinalIgnoreCase))
                                template = $"(cast(datediff(millisecond, cast({{1}} as datetime), cast({{2}} as datetime)) as float) / {7776000000L * divider})";
                            else if (datePart.Equals("year", StringComparison.OrdinalIgnoreCase))
                                template = $"(cast(datediff(millisecond, cast({{1}} as datetime), cast({{2}} as datetime)) as float) / {31104000000L * divider})";
                            else
                                template = "cast(datediff(millisecond, cast({1} as datetime), cast({2} as datetime)) as float)";

                            return true;
                        }
                        default:
                            // Reached for any normalized unit outside the listed set, such as an
                            // unrecognised period name.
                            throw new CalculationException("DurationBetweenDates-function Error: Not a valid time period provided! First parameter must be a supported time period.", ExceptionCodes.CalculationException, null);
                    }
                case "casewhen":
                    // Arguments are read as condition/value pairs, and an odd count makes the last
                    // argument the else value. Three arguments give "(case when ({0}) then ({1})
                    // else ({2}) end)". Four arguments give two when branches and no else.
                    if (function.Expressions.Length < 2)
                        throw new CalculationException("CaseWhen-function requires at least two parameters.", ExceptionCodes.CalculationException, null);
                    var caseTemplate = new StringBuilder();
                    // The index advances by two each pass, so a trailing single argument can only
                    // be reached as the else value.
                    for (var i = 0; i < function.Expressions.Length;)
                    {
                        if (i == function.Expressions.Length - 1)
                            caseTemplate.Append($" else ({{{i}}})");
                        else
                            caseTemplate.Append($" when ({{{i}}}) then ({{{i+1}}})");
                        i += 2;
                    }

                    template = $"(case{caseTemplate} end)";
                    return true;
                case "in":
                    // The first argument is the tested value and the rest are candidates. This
                    // case writes straight to the visitor and returns a null template, so
                    // AcceptSqlFunction skips SetVisitorResult.
                    if (function.Expressions.Length < 2)
                        throw new CalculationException("In-function requires at least two parameters.", ExceptionCodes.CalculationException, null);
                    // Saves the text written before the call, so it can be restored ahead of the
                    // generated predicate.
                    var currentVisitorResult = visitor.Result.ToString();
                    visitor.Result.Clear();
                    var expressionResults = new List<object>();
                    var paramInfos = new List<InSqlFunctionParameter>();
                    foreach (var expression in function.Expressions)
                    {
                        // Constants are flagged as values, and their null-ness is recorded. Any
                        // other expression keeps both flags false and is later compared with an
                        // equality test instead of being placed in the IN list.
                        var paramInfo = new InSqlFunctionParameter();
                        if (expression is IValueExpression scalarConst)
                        {
                            paramInfo.IsValue = true;
                            paramInfo.IsNull = scalarConst.Value == null;
                        }
                        paramInfos.Add(paramInfo);

                        expression.Accept(visitor);
                        var expRes = visitor.Result.ToString();

                        // Serialized dictionary expressions go through GetJsonObjectLiteral, which
                        // returns the text unchanged in the base dialect.
                        if (expression is DictionaryExpression)
                        {
                            expRes = GetJsonObjectLiteral(expRes);
                        }

                        expressionResults.Add(expRes);
                        visitor.Result.Clear();
                    }

                    // The list includes the tested value at index 0; GetInTemplate starts at index
                    // 1 and uses {0} only as the compared operand.
                    var inTemplate = GetInTemplate(paramInfos);
                    visitor.Result.Clear();
                    visitor.Result.Append(currentVisitorResult);
                    visitor.Result.AppendFormat(inTemplate, expressionResults.ToArray());
                    // A null template tells AcceptSqlFunction that the output is already in the
                    // visitor.
                    template = null;
                    return true;
                case "round":
                {
                    if (function.Expressions.Length < 1)
                        throw new CalculationException("Round-function requires at least one parameter.", ExceptionCodes.CalculationException, null);
                    // Precision defaults to the literal 0 when only one argument is given, so
                    // round(x) becomes "round({0}, 0)". Arguments after the second are ignored.
                    var precisionParameterPosition = function.Expressions.Length > 1 ? "{1}" : "0";
                    template = "round({0}, " + precisionParameterPosition + ")";
                    return true;
                }
                // floor and ceiling make no count check; a call with no arguments fails with
                // FormatException when the template is formatted.
                case "floor":
                    template = "floor({0})";
                    return true;
                case "ceiling":
                    template = "ceiling({0})";
                    return true;

                #region DateTime

                case "millisecond":
                    // Each date-part case below requires exactly one argument. Apart from
                    // millisecond, the templates cast it with ::timestamp before extracting the
                    // part.
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("Millisecond-function requires one datetime parameter.", ExceptionCodes.CalculationException, null);
                    template = "datepart(ms, {0})";
                    return true;
                case "second":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("Second-function requires one datetime parameter.", ExceptionCodes.CalculationException, null);
                    template = "date_part('s', {0}::timestamp)";
                    return true;
                case "minute":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("Minute-function requires one datetime parameter.", ExceptionCodes.CalculationException, null);
                    template = "date_part('m', {0}::timestamp)";
                    return true;
                case "hour":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("Hour-function requires one datetime parameter.", ExceptionCodes.CalculationException, null);
                    template = "date_part('h', {0}::timestamp)";
                    return true;
                case "day":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("Day-function requires one datetime parameter.", ExceptionCodes.CalculationException, null);
                    template = "date_part('d', {0}::timestamp)";
                    return true;
                case "month":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("Month-function requires one datetime parameter.", ExceptionCodes.CalculationException, null);
                    template = "date_part('mon', {0}::timestamp)";
                    return true;
                case "quarter":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("Quarter-function requires one datetime parameter.", ExceptionCodes.CalculationException, null);
                    template = "quarter({0}::timestamp)";
                    return true;
                case "year":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("Year-function requires one datetime parameter.", ExceptionCodes.CalculationException, null);
                    template = "date_part('y', {0}::timestamp)";
                    return true;
                case "dayofyear":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("DayOfYear-function requires one datetime parameter.", ExceptionCodes.CalculationException, null);
                    template = "dayofyear({0}::timestamp)";
                    return true;
                case "dayofweek":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("DayOfWeek-function requires one datetime parameter.", ExceptionCodes.CalculationException, null);
                    // Uses the ISO variants, so the result follows ISO day-of-week and week
                    // numbering.
                    template = "dayofweekiso({0}::timestamp)";
                    return true;
                case "weekofyear":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("WeekOfYear-function requires one datetime parameter.", ExceptionCodes.CalculationException, null);
                    template = "weekiso({0}::timestamp)";
                    return true;
                case "truncatedate":
                    // The unit is the second argument and must be a constant that
                    // DateTimeCalculationContext.TryParseTimeUnit accepts. Half-year, second and
                    // millisecond units have dedicated templates; every other parsed unit is
                    // spliced in as written by the caller.
                    if (function.Expressions.Length < 2 || !(function.Expressions[1] is IValueExpression unitExp))
                        throw new CalculationException("TruncateDate-function requires two parameters. The second parameter must be a valid date part.", ExceptionCodes.CalculationException, null);
                    var unitStr = Convert.ToString(unitExp.Value)!;
                    if (!DateTimeCalculationContext.TryParseTimeUnit(unitStr, out var timeUnit))
                        throw new CalculationException("Invalid time unit: " + unitStr, ExceptionCodes.CalculationException, null);
                    if (timeUnit == DateTimeCalculationContext.TruncateTimeUnit.HalfYear)
                    {
                        // datediff(year, 0, x) counts whole years from date zero, and dateadd adds
                        // them back to get the start of x's year. Six more months are added when
                        // the month is 7 or later, so a month-9 value truncates to the start of
                        // the seventh month.
                        template = "dateadd(month, (case when datepart(month, {0}) < 7 then 0 else 6 end), dateadd(year, datediff(year, 0, {0}), 0))";
                        return true;
                    }

                    if (timeUnit == DateTimeCalculationContext.TruncateTimeUnit.Second)
                    {
                        // second granularity, convert as such
                        template = "convert(datetime, convert(char(19), {0}, 126))";
                        return true;
                    }

                    // char(23) keeps three fractional digits, so truncation stops at milliseconds
                    // and the result is a datetime2.
                    if (timeUnit == DateTimeCalculationContext.TruncateTimeUnit.Millisecond)
                        template = "convert(datetime2, convert(char(23), {0}, 126))";
                    else
                        template = $"dateadd({unitStr}, datediff({unitStr}, 0, {{0}}), 0)";
                    return true;

                #endregion
                case "trim":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("Trim-function requires one parameter (string expression to be trimmed)", ExceptionCodes.CalculationException, null);
                    template = "trim({0})";
                    return true;
                case "replace":
                    if (function.Expressions.Length != 3)
                        throw new CalculationException("Replace-function requires 3 parameters", ExceptionCodes.CalculationException, null);
                    // coalesce turns a null replacement into the empty string, so matches are
                    // removed instead of the replacement producing null.
                    template = "replace({0}, {1}, coalesce({2}, ''))";
                    return true;
                case "lpad":
                    if (function.Expressions.Length is < 2 or > 3)
                        throw new CalculationException("LPad-function requires two or three parameters (string, length[, pad])", ExceptionCodes.CalculationException, null);
                    template = function.Expressions.Length == 3 ? "lpad({0},{1},{2})" : "lpad({0},{1})";
                    return true;
                case "rpad":
                    if (function.Expressions.Length is < 2 or > 3)
                        throw new CalculationException("RPad-function requires two or three parameters (string, length[, pad])", ExceptionCodes.CalculationException, null);
                    template = function.Expressions.Length == 3 ? "rpad({0},{1},{2})" : "rpad({0},{1})";
                    return true;
                case "dateadd":
                {
                    // The unit is checked with TryParseTimeUnit but spliced in as written. A null
                    // amount is treated as 0, which returns the date unchanged, and the date is
                    // cast to datetime2 first.
                    if (function.Expressions.Length < 3 || !(function.Expressions[0] is IValueExpression dtUnit))
                        throw new CalculationException("DateAdd function requires 3 parameters. The first parameter must be a valid date part.", ExceptionCodes.CalculationException, null);
                    var dtUnitStr = Convert.ToString(dtUnit.Value)!;
                    if (!DateTimeCalculationContext.TryParseTimeUnit(dtUnitStr, out _))
                        throw new CalculationException("Invalid time unit: " + dtUnitStr, ExceptionCodes.CalculationException, null);
                    template = "dateadd(" + dtUnitStr + ", coalesce({1}, 0), cast({2} as datetime2))";
                    return true;
                }
                case "substring":
                    if (function.Expressions.Length is < 2 or > 3)
                        throw new CalculationException("Substring-function requires at least two parameters (string, startIndex, length (optional)). Second parameter must be a valid integer", ExceptionCodes.CalculationException, null);
                    // The optional length argument selects the three-placeholder form; otherwise
                    // only the string and start are passed.
                    template = function.Expressions.Length == 3 ? "substring({0}, {1}, {2})" : "substring({0}, {1})";
                    return true;
                case "charindex":
                    if (function.Expressions.Length is < 2 or > 3)
                        throw new CalculationException("CharIndex-function requires at least two parameters (exprToFind, exprToSearch[, position])", ExceptionCodes.CalculationException, null);
                    template = function.Expressions.Length == 3 ? "charindex({0}, {1}, {2})" : "charindex({0}, {1})";
                    return true;
                case "length":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("Length-function requires one parameter (string expression)", ExceptionCodes.CalculationException, null);
                    // LEN does not count trailing spaces, so a '.' is appended and then
                    // subtracted. 'ab  ' gives LEN('ab  .') = 5, minus 1 = 4. CONCAT treats null
                    // as empty, so a null input yields 0.
                    template = "(LEN(CONCAT({0}, '.'))-1)";
                    return true;
                case "like":
                    if (function.Expressions.Length is < 2 or > 3)
                        throw new CalculationException("Like-function has three parameters (string expression, pattern[, escape character])", ExceptionCodes.CalculationException, null);
                    // Without an escape argument, the plain LIKE form is used.
                    if (function.Expressions.Length == 2)
                    {
                        template = "({0} LIKE {1})";
                    }
                    else
                    {
                        // The escape must be a constant whose string form is exactly one
                        // character. It is rendered through GetLiteral as a string literal, so it
                        // is quoted and any quote is doubled, not taken from the argument's SQL.
                        if (!(function.Expressions[2] is IValueExpression escapeCharConst))
                            throw new CalculationException("Like-function has three parameters (string expression, pattern[, escape character]). Third parameter should be single character.", ExceptionCodes.CalculationException, null);
                        var escapeStr = Convert.ToString(escapeCharConst.Value);
                        if (escapeStr is not { Length: 1 })
                            throw new CalculationException("Invalid escape character. Expected single character.", ExceptionCodes.CalculationException, null);
                        var escape = GetLiteral(escapeStr, ColumnDataTypeConfiguration.String);
                        template = "({0} LIKE {1} ESCAPE " + escape + ")";
                    }
                    return true;
                case "tolower":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("ToLower-function requires one parameter (string expression)", ExceptionCodes.CalculationException, null);
                    template = "LOWER({0})";
                    return true;
                case "toupper":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("ToUpper-function requires one parameter (string expression)", ExceptionCodes.CalculationException, null);
                    template = "UPPER({0})";
                    return true;
                case "abs":
                {
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("Abs-function requires exactly one parameter", ExceptionCodes.CalculationException, null);
                    // GetAsTypedExpressionForTemplate returns its input in the base dialect, so
                    // this yields "abs({0})"; a derived dialect can add a float cast there.
                    template = "abs(" + GetAsTypedExpressionForTemplate("{0}", ColumnDataTypeConfiguration.Float) + ")";
                    return true;
                }
                // These cases differ only in the flags passed to CreateRankFunctionTemplate.
                // rownumber, rank, denserank and ntile do not require a main expression. Only
                // nthvalue and ntile set addWithinPartition, and only lead and lag require an
                // order-by expression. median, rownumber, ntile, lead and lag skip the extra type
                // check, and median alone turns off window partitioning.
                case "sum":
                    template = CreateRankFunctionTemplate("sum", function, visitor, requiresMainExpression: true, addWithinPartition: false, requiresOrderByExpression: false, extraTypeCheck: true, useWindowPartition: true);
                    return true;
                case "average":
                    template = CreateRankFunctionTemplate("avg", function, visitor, requiresMainExpression: true, addWithinPartition: false, requiresOrderByExpression: false, extraTypeCheck: true, useWindowPartition: true);
                    return true;
                case "median":
                    template = CreateRankFunctionTemplate("median", function, visitor, requiresMainExpression: true, addWithinPartition: false, requiresOrderByExpression: false, extraTypeCheck: false, useWindowPartition: false);
                    return true;
                case "min":
                    template = CreateRankFunctionTemplate("min", function, visitor, requiresMainExpression: true, addWithinPartition: false, requiresOrderByExpression: false, extraTypeCheck: true, useWindowPartition: true);
                    return true;
                case "max":
                    template = CreateRankFunctionTemplate("max", function, visitor, requiresMainExpression: true, addWithinPartition: false, requiresOrderByExpression: false, extraTypeCheck: true, useWindowPartition: true);
                    return true;
                case "firstvalue":
                    template = CreateRankFunctionTemplate("first_value", function, visitor, requiresMainExpression: true, addWithinPartition: false, requiresOrderByExpression: false, extraTypeCheck: true, useWindowPartition: true);
                    return true;
                case "lastvalue":
                    template = CreateRankFunctionTemplate("last_value", function, visitor, requiresMainExpression: true, addWithinPartition: false, requiresOrderByExpression: false, extraTypeCheck: true, useWindowPartition: true);
                    return true;
                case "nthvalue":
                    template = CreateRankFunctionTemplate("nth_value", function, visitor, requiresMainExpression: true, addWithinPartition: true, requiresOrderByExpression: false, extraTypeCheck: true, useWindowPartition: true);
                    return true;
                case "rownumber":
                    template = CreateRankFunctionTemplate("row_number", function, visitor, requiresMainExpression: false, addWithinPartition: false, requiresOrderByExpression: false, extraTypeCheck: false, useWindowPartition: true);
                    return true;
                case "rank":
                    template = CreateRankFunctionTemplate("rank", function, visitor, requiresMainExpression: false, addWithinPartition: false, requiresOrderByExpression: false, extraTypeCheck: true, useWindowPartition: true);
                    return true;
                case "denserank":
                    template = CreateRankFunctionTemplate("dense_rank", function, visitor, requiresMainExpression: false, addWithinPartition: false, requiresOrderByExpression: false, extraTypeCheck: true, useWindowPartition: true);
                    return true;
                case "ntile":
                    template = CreateRankFunctionTemplate("ntile", function, visitor, requiresMainExpression: false, addWithinPartition: true, requiresOrderByExpression: false, extraTypeCheck: false, useWindowPartition: true);
                    return true;
                case "lead":
                    template = CreateRankFunctionTemplate("lead", function, visitor, requiresMainExpression: true, addWithinPartition: false, requiresOrderByExpression: true, extraTypeCheck: false, useWindowPartition: true);
                    return true;
                case "lag":
                    template = CreateRankFunctionTemplate("lag", function, visitor, requiresMainExpression: true, addWithinPartition: false, requiresOrderByExpression: true, extraTypeCheck: false, useWindowPartition: true);
                    return true;
                case "log":
                    // Arguments are passed through in the order given: base first, then number.
                    if (function.Expressions.Length != 2)
                        throw new CalculationException("Log-function requires two parameters, base and number", ExceptionCodes.CalculationException, null);

                    template = "log({0},{1})";
                    return true;
                case "mod":
                    if (function.Expressions.Length != 2)
                        throw new CalculationException("Mod-function requires two number parameters, dividend and divider", ExceptionCodes.CalculationException, null);

                    template = "mod({0},{1})";
                    return true;
                case "power":
                    if (function.Expressions.Length != 2)
                        throw new CalculationException("Power-function requires two number parameters, base and exponent", ExceptionCodes.CalculationException, null);

                    template = "power({0},{1})";
                    return true;
                case "rand":
                    // Any argument is rejected, since the template has no placeholder.
                    if (function.Expressions.Length != 0)
                        throw new CalculationException("Rand-function does not support any parameter", ExceptionCodes.CalculationException, null);

                    template = "rand()";
                    return true;
                case "sign":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("Sign-function requires one parameter, number", ExceptionCodes.CalculationException, null);

                    template = "sign({0})";
                    return true;
                case "sqrt":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("Sqrt-function requires one parameter, number", ExceptionCodes.CalculationException, null);

                    template = "sqrt({0})";
                    return true;
                case "char":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("Char-function requires one parameter, number", ExceptionCodes.CalculationException, null);

                    template = "char({0})";
                    return true;
                case "unicode":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("Unicode-function requires one parameter, number", ExceptionCodes.CalculationException, null);

                    template = "unicode({0})";
                    return true;
                case "getjsonvalue":
                    if (function.Expressions.Length != 2)
                        throw new CalculationException("GetJsonValue-function requires two parameters", ExceptionCodes.CalculationException, null);

                    // The template comes from a virtual member, so dialects with a different JSON
                    // path syntax can override it.
                    template = GetJsonValueTemplate();
                    return true;
                default:
                    // An empty template with false makes AcceptSqlFunction throw the
                    // unsupported-function exception.
                    template = "";
                    return false;
            }
        }

        /// <summary>
        /// The path is built in SQL, so a key expression evaluating to 'name' yields the path
        /// '$.name'.
        /// </summary>
        public virtual string GetJsonValueTemplate() => "json_value({0}, concat('$.',{1}))";

        protected virtual string GetAsTypedExpressionForTemplate(string expression, ColumnDataTypeConfiguration type)
        {
            return expression;
        }

        /// <summary>
        /// Renders a constant offset as SQL text. A UnaryExpression is rendered as a leading minus
        /// on its inner constant, so a negated 2 becomes "-2". A null constant returns "1" without
        /// any sign, and a non-constant throws.
        /// </summary>
        protected virtual string EvaluateConstantIntegerValue(string name, LogicalExpression expression)
        {
            var plusOrMinus = "";
            if (expression is UnaryExpression unaryExpression)
            {
                plusOrMinus = "-";
                expression = unaryExpression.Expression;
            }
            
            if (expression is not IValueExpression constant)
                throw new CalculationException(name + "-function offset parameter must be a constant value", ExceptionCodes.CalculationException, null);
            
            if (constant.Value == null)
                return "1";
            
            return $"{plusOrMinus}{constant.Value}";
        }


        /// <summary>
        /// Casting the left operand to float stops SQL integer division from truncating, so 7 / 2
        /// yields 3.5 instead of 3. Only "cast(lhs as float) /" is written here; the caller appends
        /// the right operand.
        /// </summary>
        public virtual void SerializeLeftOperandOfDivision(SqlSerializationVisitor visitor, LogicalExpression lhs)
        {
            visitor.Result.Append("cast(");
            visitor.EncapsulateNoValue(lhs);
            visitor.Result.Append(" as float) /");
        }

        /// <summary>
        /// Validates the label but does not quote it, so the result is the input unchanged. A
        /// mismatch throws CalculationException, and a null label makes Regex.IsMatch throw
        /// ArgumentNullException.
        /// </summary>
        public virtual string EncodeIdentifier(string label)
        {
            if (!_identifierRegex.IsMatch(label))
                throw new CalculationException("Invalid identifier string: " + label, ExceptionCodes.CalculationException, null);
            return label;
        }

        public virtual string EncodeColumnLabel(string label)
        {
            // Column labels, pivot values and table names all go through
            // Sql.Utils.EncodeColumnName unless a dialect overrides one of them.
            return Sql.Utils.EncodeColumnName(label);
        }

        public virtual string EncodePivotColumn(string columnName, bool pivotedColumn)
        {
            // no encoding by default
            return columnName;
        }

        public virtual string EncodePivotValue(string pivotValue)
        {
            return EncodeColumnLabel(pivotValue);
        }
        

        public string EncodeTableName(string dbTableName)
        {
            return EncodeColumnLabel(dbTableName);
        }

        #region Query related methods

        public string GetAsCommaSeparatedListOfIdentifiers(object columnLabels, Func<string, string>? encodeFunc = null)
        {
            // When no encoder is supplied, each label is encoded with EncodeColumnLabel.
            return Sql.Utils.GetAsCommaSeparatedListOfIdentifiers(columnLabels, encodeFunc ?? EncodeColumnLabel);
        }

        public string GetAsCommaSeparatedListOfIdentifiersWithOrdering(object columnLabels, string[] useAscending)
        {
            return Sql.Utils.GetAsCommaSeparatedListOfIdentifiersWithOrdering(columnLabels, useAscending, EncodeColumnLabel);
        }

        /// <summary>
        /// Every column gets " nulls first", so nulls sort ahead of other values whatever the
        /// direction. Two columns render as "order by X nulls first,Y nulls first", where X and Y
        /// are each column's own text. optimizeRowOrdering is not read in the base dialect.
        /// </summary>
        public virtual string OrderBy(IEnumerable<SqlSelect.OrderByColumn> fields, bool optimizeRowOrdering)
        {
            return "order by " + string.Join(",", fields.Select(item => item.ToString(this) + " nulls first")) + "";
        }

        public virtual string GetJoinConditions(JoinType type, IEnumerable<JoinedColumns> columns)
        {
            // Outer joins use plain equality, so rows with null keys do not match each other.
            if (type == JoinType.Outer)
            {
                return string.Join(" and ", columns.Select(item => $"({item.SourceColumn.ToString(this)} = {item.JoinedColumn.ToString(this)})"));
            }

            // Other joins treat two nulls as equal unless the pair is marked as never null.
            // Columns a and b give "((a = b) or ((a is null) and (b is null)))". Pairs are joined
            // with " and ", and an empty column list yields the empty string.
            return string.Join(" and ", columns.Select(item =>
            {
                var lhs = item.SourceColumn.ToString(this) ?? "";
                var rhs = item.JoinedColumn.ToString(this) ?? "";

                if (!item.AssumeJoinColumnValuesAreNotNull)
                    return $"(({lhs} = {rhs}) or (({lhs} is null) and ({rhs} is null)))";
                return $"({lhs} = {rhs})";
            }));
        }

        /// <summary>
        /// Sorts the whole table randomly and keeps the first sampleSize rows.
        /// </summary>
        public virtual string GetSamplingQuery(string fromTableEnc, long sampleSize)
        {
            return @"select 
  *
from
  " + fromTableEnc + @"
order by random()
limit " + sampleSize;
        }

        /// <summary>
        /// The base dialect returns empty fragments for both positions, so no row limiting is
        /// emitted unless a derived dialect overrides this.
        /// </summary>
        public virtual void ApplyLimits(long? skip, long? take, bool isOrdered, out string topPart, out string limitPart)
        {
            topPart = "";
            limitPart = "";
        }

        #endregion


        /// <summary>
        /// In the returned template, {0} is the aggregated value and {1} is the ordering columns. A
        /// distinct aggregation without explicit ordering is ordered by the value itself. The
        /// separator is placed inside single quotes as given, so BuildAggregationTemplate escapes
        /// it before calling this.
        /// </summary>
        public virtual string GetListAggregationTemplate(ICollection<string>? orderColumns, string separator, bool isDistinct, bool useArrayAggregation)
        {
            var hasOrdering = orderColumns != null && orderColumns.Count > 0;

            if (useArrayAggregation)
            {
                if (!hasOrdering)
                {
                    // Without explicit ordering, array_agg gets a within-group clause only for
                    // distinct, where it orders by {0}.
                    var orderByInAgg = isDistinct ? " within group (order by {0})" : "";
                    var distinct = isDistinct ? "distinct " : "";
                    return "array_agg(" + distinct + "{0})" + orderByInAgg;
                }


                return "array_agg(" + (isDistinct ? "distinct " : "") + "{0}) within group (order by {1})";
            }


            if (!hasOrdering)
            {
                var distinct = isDistinct ? "distinct " : "";
                var orderByInAgg = isDistinct ? " within group (order by {0})" : "";
                // With distinct, no ordering and separator ",", this yields "listagg(distinct
                // {0},',') within group (order by {0})".
                return $"listagg({distinct}{{0}},'{separator}'){orderByInAgg}";
            }

            var dist = isDistinct ? "distinct " : "";
            return $"listagg({dist}{{0}},'{separator}') within group (order by {{1}})";

        }

        /// <summary>
        /// Copies the discovered columns into a case-insensitive dictionary and returns true only
        /// if at least one column was found. Errors that CheckIfInvalidObjectError classifies as a
        /// missing table return false with columns set to null. Names that differ only in case make
        /// the Dictionary constructor throw ArgumentException, which is not classified that way and
        /// so is rethrown.
        /// </summary>
        public bool TryGetColumnsForTable(DbOperation operation, DataSourceTableReference tableRef, out Dictionary<string, ColumnDataTypeConfiguration> columns)
        {
            try
            {
                var columns2 = GetColumnDataTypesFromExternalSystem(operation, tableRef);
                columns = new Dictionary<string, ColumnDataTypeConfiguration>(columns2, StringComparer.OrdinalIgnoreCase);
                return columns.Count > 0;
            }
            catch (Exception exception)
            {
                if (!CheckIfInvalidObjectError(exception))
                {
                    // A bare throw rethrows the original exception with its stack trace intact.
                    throw;
                }

                columns = null;
                return false;
            }
        }


        /// <summary>
        /// Variant columns need to be cast by dialect.
        /// </summary>
        /// <returns></returns>
        public virtual string AddCastForPossiblyVariantColumn(ColumnDataTypeConfiguration columnType, string encodeColumnLabel) => encodeColumnLabel;

        /// <summary>
        /// Get literal for value. This might add dialect-specific casts for values when column type cannot be specified in the literal itself.
        /// 
        /// </summary>
        public virtual string GetLiteralForValueExpression(object value, ColumnDataTypeConfiguration dataType)
        {
            // A DateTime column type wraps the literal in a cast to the dialect's type name; for a
            // null value this yields "cast(null as <type>)". Other types return GetLiteral's text
            // unchanged.
            var result = GetLiteral(value, dataType);

            if (dataType?.TypeInPa == ColumnDataType.DateTime)
            {
                // need to cast ADO.NET date in many database systems
                return $"cast({result} as {GetColumnTypeAsString(dataType)})";
            }

            return result;
        }


        /// <summary>
        /// Get literal for value.
        /// </summary>
        public virtual string GetLiteral(object value, ColumnDataTypeConfiguration dataType)
        {
            // Variant is rejected before the null check, so even a null Variant value throws.
            if (dataType?.TypeInPa == ColumnDataType.Variant)
            {
                throw new CalculationException($"Unsupported data type: {dataType} for dialect: {Name}", ExceptionCodes.CalculationException, null);
            }

            if (value == null)
                return "null";

            // The value's database text is quoted when IsStringLiteral says so, with embedded
            // single quotes doubled, so it's becomes 'it''s'. Other values, such as numbers, are
            // returned bare.
            var strValue = Functions.ConvertValueToStringForDatabase(value, dataType!, SupportsBooleanLiterals);
            if (IsStringLiteral(value, dataType))
            {
                strValue = strValue.Replace("'", "''");
                return "'" + strValue + "'";
            }

            return strValue;
        }

        /// <summary>
        /// Identity in the base dialect; the "in" case calls it for dictionary arguments.
        /// </summary>
        public virtual string GetJsonObjectLiteral(string value)
        {
            return value;
        }

        public virtual string GetModifyingStatementWithCte(string commonTableExpressions, string insertInoExpression, string queryExpression)
        {
            // Places the insert prefix before the common table expressions and then the query,
            // each separated by a space.
            return $"{insertInoExpression} {commonTableExpressions} {queryExpression}";
        }

        public virtual string GetInsertIntoNewTableStatement(SqlScriptTemplate scriptTemplate, DataSourceTableReference tableRef)
        {
            // Produces "create transient table if not exists <name> as <ctes> <query>" through
            // GetModifyingStatementWithCte, so dialects that place CTEs differently only override
            // that method.
            return GetModifyingStatementWithCte(scriptTemplate.CommonTableExpressions, "create transient table if not exists " + tableRef.FullName + " as", scriptTemplate.Query);
        }

        protected virtual string GetSqlTemplateForCast(ColumnDataTypeConfiguration dataType)
        {
            return "cast({0} as " + GetColumnTypeAsString(dataType) + ")";
        }

        /// <summary>
        /// The "if exists" clause makes dropping a table that is not there a no-op instead of an
        /// error.
        /// </summary>
        public virtual string GetTableDropQuery(DataSourceTableReference tableRef) => "drop table if exists " + tableRef.FullName;

        protected bool IsStringLiteral(object value, ColumnDataTypeConfiguration dataType)
        {
            // Quoting is chosen for a null value, for String, DateTime or DateTimeOffset columns,
            // and for any string, DateTime or DateTimeOffset value whatever its column type. It is
            // also chosen for an Any column whose CLR type maps to Undefined; && binds tighter
            // than ||, so that condition is one clause. Because value == null is tested first,
            // value.GetType is never reached for null. An int 5 in a String column renders as '5'.
            return value == null || dataType?.TypeInPa == ColumnDataType.String || dataType?.TypeInPa == ColumnDataType.DateTime || dataType?.TypeInPa == ColumnDataType.DateTimeOffset ||
                   dataType?.TypeInPa == ColumnDataType.Any && Functions.GetColumnTypeForObject(value.GetType().FullName!) == ColumnDataType.Undefined ||
                    value is string || value is DateTime || value is DateTimeOffset;
        }

        public virtual bool CheckIfInvalidObjectError(Exception exception)
        {
            // ODBC SQLSTATE 42S02 means a base table or view was not found. Only the first error
            // in the collection is inspected, and an ODBC exception with no errors returns false.
            if (exception is OdbcException odbcException)
            {
                if (odbcException.Errors.Count > 0)
                {
                    return string.Equals(odbcException.Errors[0].SQLState, "42S02", StringComparison.OrdinalIgnoreCase);
                }
            }
            else if (exception is SqlException sqlException)
            {
                // SQL Server error 208 is the invalid-object-name error.
                return sqlException.Number == 208;
            }

            return false;
        }

        /// <summary>
        /// Builds the predicate for x in (candidates), where {0} is x and index 0 is skipped.
        /// Non-null constants form an IN list, and a null constant adds an "is null" alternative.
        /// Other expressions become equality tests, plus a clause matching when x and that
        /// expression are both null. For [x, 1, null, col], the result is "(({0} is null) or ({0}
        /// in ({1}))) OR (({0} = {3})) OR ({0} is null AND (({3} is null)))".
        /// </summary>
        public virtual string GetInTemplate(List<InSqlFunctionParameter> parameters)
        {
            // first lets check regular paramers
            var regularParamStrBuilder = new StringBuilder();
            var hasNullInRegularParams = false;
            var pivotParamStrBuilder = new StringBuilder();
            var pivotNullParamStrBuilder = new StringBuilder();
            int startingIndex = 1;
            for (var i = startingIndex; i < parameters.Count; i++)
            {
                if (parameters[i].IsValue)
                {
                    if (parameters[i].IsNull)
                        hasNullInRegularParams = true;
                    else
                    {
                        // Each appended placeholder is at least three characters long, so Length >
                        // 1 means "already has an item" and commas go only between items.
                        if (regularParamStrBuilder.Length > 1)
                            regularParamStrBuilder.Append(",");
                        regularParamStrBuilder.Append($"{{{i}}}");
                    }
                }
                else
                {
                    if (pivotParamStrBuilder.Length > 1)
                    {
                        pivotParamStrBuilder.Append(" OR ");
                        pivotNullParamStrBuilder.Append(" OR ");
                    }
                    pivotParamStrBuilder.Append($"({{0}} = {{{i}}})");
                    pivotNullParamStrBuilder.Append($"({{{i}}} is null)");
                }
            }

            var template = "";
            if (regularParamStrBuilder.Length > 1)
            {

                // Without a null candidate, "is not null" guards the IN test. Constants only, [x,
                // 1, 2], give "(({0} is not null) and ({0} in ({1},{2})))".
                var nullpart = hasNullInRegularParams ? "({0} is null) or" : "({0} is not null) and";
                template = $"({nullpart} ({{0}} in ({regularParamStrBuilder})))";
            }
            else if (hasNullInRegularParams)
            {
                // When the only constant candidates are null, the predicate reduces to testing x
                // for null.
                template = "({0} is null)";
            }


            // then pivot part
            if (pivotParamStrBuilder.Length == 0)
            {
                // Without non-constant candidates, the constant-only predicate is returned as is.
                return template;
            }

            // " OR " is added only when a constant part exists, so a predicate with only
            // non-constant candidates starts directly with the equality group.
            if (template.Length > 0)
                template += " OR ";

            template += $"({pivotParamStrBuilder})";
            template += $" OR ({{0}} is null AND ({pivotNullParamStrBuilder}))";
            return template;
        }

        /// <summary>
        /// Matches the aggregation name case-insensitively and returns a template with {0} for the
        /// input column. columnType reports the result type where the aggregation fixes one and
        /// stays null otherwise. requiredAddtionalColumns is filled only for list or array
        /// aggregations with an ordering. Unknown names throw.
        /// </summary>
        public virtual void BuildAggregationTemplate(string aggregationFunction, IDictionary<object, object> parametersDict, out string template, out ColumnDataTypeConfiguration? columnType, out List<List<Tuple<string, ColumnDataTypeConfiguration>>>? requiredAddtionalColumns)
        {
            columnType = null;
            requiredAddtionalColumns = null;

            switch (aggregationFunction.ToLowerInvariant())
            {
                case "datetimerange":
                    // The difference of the two unix timestamps spans the earliest and latest
                    // values.
                    template = "(unix_timestamp(max({0})) - unix_timestamp(min({0})))";
                    columnType = ColumnDataTypeConfiguration.DateTime;
                    break;
                case "average":
                    // Casting before avg stops integer inputs from producing a truncated integer
                    // average.
                    template = "avg(cast({0} as float))";
                    columnType = ColumnDataTypeConfiguration.Float;
                    break;
                case "min":
                    template = "min({0})";
                    break;
                case "max":
                    template = "max({0})";
                    break;
                case "sum":
                    template = "sum({0})";
                    columnType = ColumnDataTypeConfiguration.Float;
                    break;
                case "count":
                    // count(1) counts rows and does not reference {0}, so nulls in the column are
                    // included.
                    template = "count(1)";
                    break;
                case "countdistinct":
                    template = "count(distinct {0})";
                    break;
                case "any":
                    template = "any_value({0})";
                    // when using ANY aggregation function data type should stay unknown
                    columnType = null;
                    break;
                case "array":
                case "list":
                    // A missing or null dictionary counts as not distinct; the value is converted
                    // with Convert.ToBoolean, so a "true" string also enables distinct.
                    var distinct = parametersDict != null && parametersDict.TryGetValue("Distinct", out var distinctObj) && Convert.ToBoolean(distinctObj, CultureInfo.InvariantCulture);
                    List<string>? orderColumns = null;
                    if (parametersDict != null && parametersDict.TryGetValue("Ordering", out var orderingObj) && orderingObj != null)
                    {
                        // Each ordering item becomes a column name, taken either from the item
                        // itself or from the Root of the context it resolves to.
                        orderColumns = Functions
                            .ConvertToArray(orderingObj, true, false)
                            .Select(item =>
                            {
                                Functions.GetContextArray(item, out _, out var current);
                                if (current == null)
                                {
                                    // output ordering
                                    return Convert.ToString(item, CultureInfo.InvariantCulture)!;
                                }
                                else
                                {
                                    // expression ordering
                                    return Convert.ToString(current.Root, CultureInfo.InvariantCulture)!;
                                }
                            })
                            .ToList();

                        // The ordering names are also reported back as one group with null types,
                        // so the caller can make those columns available to the aggregation query.
                        requiredAddtionalColumns = new List<List<Tuple<string, ColumnDataTypeConfiguration>>>
                        {
                            orderColumns.Select(oc => new Tuple<string, ColumnDataTypeConfiguration>(oc, null)).ToList()
                        };
                    }

                    // A custom separator is escaped by Functions.EscapeString and has its braces
                    // doubled, because the returned template is later used as a format string. A
                    // separator "{" becomes "{{", which formatting turns back into "{".
                    var separator = ",";
                    if (parametersDict != null && parametersDict.TryGetValue("Separator", out var separatorObj))
                    {
                        separator = Convert.ToString(separatorObj, CultureInfo.InvariantCulture)!;
                        separator = Functions.EscapeString(separator).Replace("{", "{{").Replace("}", "}}");
                    }

                    // The same ordering and distinct settings drive both listagg and array_agg;
                    // only the array name selects array_agg.
                    template = GetListAggregationTemplate(orderColumns, separator, distinct, aggregationFunction.ToLowerInvariant() == "array");
                    columnType = ColumnDataTypeConfiguration.String;
                    break;
                default:
                    throw new CalculationException("Unsupported SQL aggregation function " + aggregationFunction, ExceptionCodes.CalculationException, null);
            }
        }

        public virtual string GenerateCastIfNeeded(ColumnDataTypeConfiguration dataType, string expression)
        {
            // When no cast is needed, the expression is returned without added parentheses.
            if (!IsCastRequired(dataType))
                return expression;

            return $"cast(({expression}) as {GetColumnTypeAsString(dataType)})";
        }

        /// <summary>
        /// A cast is required when the source type is unknown. Otherwise the dialect's type name,
        /// cut before any "(", is compared with the source type: "varchar(100)" becomes "varchar",
        /// which matches a source type "VARCHAR" case-insensitively, so no cast is needed.
        /// </summary>
        protected bool IsCastRequired(ColumnDataTypeConfiguration dataType)
        {
            if (dataType.TypeInDataSource == null)
                return true;

            var dataTypeStr = GetColumnTypeAsString(dataType);
            var indexOf = dataTypeStr.IndexOf("(", StringComparison.Ordinal);

            if (indexOf >= 0)
                dataTypeStr = dataTypeStr.Substring(0, indexOf);

            return !AreCompatibleSqlColumnTypes(dataTypeStr, dataType.TypeInDataSource);
        }

        /// <summary>
        /// Plain case-insensitive name equality; dialects with type aliases can override it.
        /// </summary>
        protected virtual bool AreCompatibleSqlColumnTypes(string colType1, string colType2)
        {
            return colType1.Equals(colType2, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Built by the "in" case for each argument: IsValue marks a constant and IsNull marks that
        /// its value is null. Both stay false for non-constant expressions.
        /// </summary>
        public class InSqlFunctionParameter
        {
            public bool IsValue;
            public bool IsNull;
        }

        /// <summary>
        /// Serializes one expression without disturbing the visitor's output. The current text is
        /// saved, the expression is written into an empty buffer, and the saved text is put back
        /// before the expression's SQL is returned.
        /// </summary>
        private static string SerializeExpression(LogicalExpression expr, ref ExpressionListState state)
        {
            var exprOriginal = state.visitor.Result.ToString();
            state.visitor.Result.Clear();
            expr.Accept(state.visitor);
            var href = state.visitor.Result.ToString();
            state.visitor.Result.Clear();
            state.visitor.Result.Append(exprOriginal);
            return href;
        }

        /// <summary>
        /// Writes ", " before every parameter except the first. The state is passed by ref so the
        /// updated commaNeeded flag reaches the next call rather than a copy.
        /// </summary>
        private static void AppendParameter(string parameterValue, ref ExpressionListState state)
        {
            if (state.commaNeeded)
                state.template.Append(", ");
            state.template.Append(parameterValue);
            state.commaNeeded = true;
        }

        /// <summary>
        /// A mutable struct shared by the two helpers above. It must be passed by ref, since a
        /// copied struct would lose the commaNeeded update between calls.
        /// </summary>
        private struct ExpressionListState
        {
            public SqlSerializationVisitor visitor;
            public bool commaNeeded;
            public StringBuilder template;
        }
    }

}
