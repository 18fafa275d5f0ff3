/*
 * Translates the engine's calculation expressions, aggregations, paging, literals and column types
 * into Snowflake SQL, as a subclass of SqlDialect reached through a shared Instance. Function
 * calls go through AppendFunction, which checks the argument count and returns a format template
 * whose {n} slots are later filled with the serialized arguments. List and array aggregations are
 * the exception: they write finished SQL straight into the visitor's result buffer and return a
 * null template. Column metadata is read back by describing a view, and the reported type names
 * are parsed and mapped to the engine's column types or grouped for compatibility checks.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Calc.Sql;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Selvano.Utils.Calc.Dialect;

/// <summary>
/// Snowflake specialisation of SqlDialect; members not overridden here fall back to the base
/// dialect, and AppendFunction and BuildAggregationTemplate hand unknown names to the base
/// implementation.
/// </summary>
public class SnowflakeSqlDialect : SqlDialect
{
    /// <summary>
    /// Single shared instance; the class holds no fields of its own, so one object can serve every
    /// caller.
    /// </summary>
    public static SnowflakeSqlDialect Instance { get; } = new SnowflakeSqlDialect();

    protected override string GetDialectName()
    {
        return "Snowflake";
    }

    /// <summary>
    /// Reports that Snowflake has a variant column type, which GetColumnTypeAsString and the type
    /// mapping below produce for variant, object and array columns.
    /// </summary>
    public override bool SupportsVariantDataType
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Column names are compared with the ordinal comparer, so names that differ only in letter
    /// case count as two different columns.
    /// </summary>
    public override StringComparer ColumnNameComparer => StringComparer.Ordinal;

    /// <summary>
    /// Derives the result columns of an arbitrary query without running it. A view with a generated
    /// name is created over the query, described through GetColumnDataTypesFromExternalSystem, and
    /// then dropped. The describe must run before the drop because the view is the only object the
    /// metadata can be read from.
    /// </summary>
    public override ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> GetColumnsForQuery(DbOperation operation, string query)
    {
        string viewName = Functions.GetVariableName("view");
        operation.ExecuteNonQuery($"create view {EncodeTableName(viewName)} as ({query})");
        // The reference gets the encoded view name as its FullName because the describe statement
        // pastes FullName into SQL unchanged.
        var columns = GetColumnDataTypesFromExternalSystem(operation, new DataSourceTableReference() { FullName = EncodeTableName(viewName) });
        operation.ExecuteNonQuery("drop view " + EncodeTableName(viewName));
        return columns;
    }

    /// <summary>
    /// Maps an engine function name to a Snowflake template with {0}, {1}… slots for the serialized
    /// arguments. It returns true when handled here and otherwise defers to the base dialect. Each
    /// case checks the argument count first and throws CalculationException on a mismatch, so a bad
    /// call fails during serialization and never reaches the database.
    /// </summary>
    public override bool AppendFunction(SqlSerializationVisitor visitor, string functionName, Function function, out string template)
    {
        switch (functionName)
        {
            case "ceiling":
                {
                    // Snowflake spells the function ceil, so only the name changes; the argument
                    // goes through unchanged.
                    template = "ceil({0})";
                    return true;
                }
            case "millisecond":
                {
                    if (function.Expressions.Length != 1)
                    {
                        throw new CalculationException("Millisecond-function requires one datetime parameter.", ExceptionCodes.CalculationException);
                    }

                    // Truncating the value to whole seconds and taking the millisecond difference
                    // leaves only the fractional part, e.g. 12:00:01.234 gives 234. {0} appears
                    // twice, so the argument's SQL is repeated in the output.
                    template = "datediff('ms', date_trunc('s', cast({0} as timestamp)), {0})";
                    return true;
                }

            case "unixmilliseconds":
                {
                    if (function.Expressions.Length != 1)
                    {
                        throw new CalculationException("UnixMilliceconds-function requires one datetime parameter.", ExceptionCodes.CalculationException);
                    }

                    // Milliseconds elapsed since the Unix epoch, measured from a timestamp cast of
                    // 1970-01-01 to the argument.
                    template = "datediff('ms', cast('1970-01-01' as timestamp), {0})";
                    return true;
                }

            case "truncatedate":
                {
                    // The date part must be a literal value expression in the second position so
                    // it can be checked now and pasted into the SQL text; a column reference or
                    // computed expression there is rejected.
                    if (function.Expressions.Length < 2 || function.Expressions[1] is not IValueExpression valueExpr2)
                    {
                        throw new CalculationException("TruncateDate-function requires two parameters. The second parameter must be a valid date part.", ExceptionCodes.CalculationException);
                    }

                    // The unit is lowercased before validation and before it is pasted into
                    // date_trunc, so 'Month' and 'MONTH' both produce date_trunc('month', …).
                    var timeUnit = Convert.ToString(valueExpr2.Value)?.ToLower();
                    if (!DateTimeCalculationContext.TryParseTimeUnit(timeUnit, out DateTimeCalculationContext.TruncateTimeUnit parsedUnit))
                    {
                        throw new CalculationException("Invalid time unit: " + timeUnit, ExceptionCodes.CalculationException);
                    }

                    if (parsedUnit == DateTimeCalculationContext.TruncateTimeUnit.HalfYear)
                    {
                        // Snowflake does not support 'halfyear' -> translate: first day of year + 6 months if month > 6 else +0 months
                        template = "dateadd('month', (case when date_part('month', cast({0} as timestamp)) < 7 then 0 else 6 end), date_trunc('year', cast({0} as timestamp)))";
                        return true;
                    }

                    template = "date_trunc('" + timeUnit + "', cast({0} as timestamp))";
                    return true;
                }

            case "dateadd":
                {
                    // Unlike truncatedate, the date part comes first here, followed by the amount
                    // and then the date.
                    if (function.Expressions.Length < 3 || function.Expressions[0] is not IValueExpression valueExpr)
                    {
                        throw new CalculationException("DateAdd function requires 3 parameters. The first parameter must be a valid date part.", ExceptionCodes.CalculationException);
                    }

                    // This unit is validated but not lowercased, so it goes into the SQL in the
                    // casing the caller gave.
                    var timeUnit = Convert.ToString(valueExpr.Value);
                    if (!DateTimeCalculationContext.TryParseTimeUnit(timeUnit, out DateTimeCalculationContext.TruncateTimeUnit _))
                    {
                        throw new CalculationException("Invalid time unit: " + timeUnit, ExceptionCodes.CalculationException);
                    }

                    // The amount is coalesced to 0 and truncated toward zero, so a null amount
                    // leaves the date unchanged and 2.7 adds 2 units.
                    template = "dateadd('" + timeUnit + "', trunc(coalesce({1},0)), cast({2} as timestamp))";
                    return true;
                }
            case "length":
                {
                    if (function.Expressions.Length != 1)
                    {
                        throw new CalculationException("Length-function requires one parameter (string expression)", ExceptionCodes.CalculationException);
                    }

                    template = "LEN({0})";
                    return true;
                }
            case "rand":
                {
                    if (function.Expressions.Length != 0)
                    {
                        throw new CalculationException("Rand-function does not support any parameter", ExceptionCodes.CalculationException);
                    }

                    // RANDOM returns a signed 64-bit integer. Subtracting the minimum moves it to
                    // zero or above, and dividing by the full range size scales it to a fraction
                    // from 0 up to but not including 1.
                    template = "((RANDOM() - (-9223372036854775808)) / (1 + 9223372036854775807 - (-9223372036854775808)))";

                    return true;
                }

            case "durationbetweendates":
                {
                    // Three arguments are date part, start and end; an optional fourth is passed
                    // to a calendar function that changes how the duration is measured.
                    if (function.Expressions.Length < 3 || function.Expressions.Length > 4
                        || function.Expressions[0] is not IValueExpression valueExpr3)
                    {
                        throw new CalculationException("DurationBetweenDates-function requires three to four parameters. First parameter must be a valid date part.", ExceptionCodes.CalculationException);
                    }

                    // The date part is first normalised to a common name and then encoded. The
                    // resulting text must equal one of the nine names in the switches below, or a
                    // CalculationException is thrown.
                    var timeUnit = EncodeIdentifier(Functions.ConvertDatePartToCommonDatePart(Convert.ToString(valueExpr3.Value)));

                    // A fourth argument that is a literal null is handled like a call with three
                    // arguments, so the plain millisecond difference is used.
                    if (function.Expressions.Length == 3 || (function.Expressions[3] is IValueExpression paramValueExpr && EvaluationVisitor.IsNullValue(paramValueExpr.Value)))
                    {
                        // Calculate using ms
                        template = timeUnit switch
                        {
                            "millisecond" => "cast(datediff(millisecond, cast({1} as datetime), cast({2} as datetime)) as float)",
                            "second" => "(cast(datediff(millisecond, cast({1} as datetime), cast({2} as datetime)) as float) / " + (long)TimeSpan.FromSeconds(1).TotalMilliseconds + ")",
                            "minute" => "(cast(datediff(millisecond, cast({1} as datetime), cast({2} as datetime)) as float) / " + (long)TimeSpan.FromMinutes(1).TotalMilliseconds + ")",
                            "hour" => "(cast(datediff(millisecond, cast({1} as datetime), cast({2} as datetime)) as float) / " + (long)TimeSpan.FromHours(1).TotalMilliseconds + ")",
                            "day" => "(cast(datediff(millisecond, cast({1} as datetime), cast({2} as datetime)) as float) / " + (long)TimeSpan.FromDays(1).TotalMilliseconds + ")",
                            "week" => "(cast(datediff(millisecond, cast({1} as datetime), cast({2} as datetime)) as float) / " + (long)TimeSpan.FromDays(1).TotalMilliseconds * 7 + ")",
                            "month" => "(cast(datediff(millisecond, cast({1} as datetime), cast({2} as datetime)) as float) / " + (long)TimeSpan.FromDays(1).TotalMilliseconds * 30 + ")",
                            "quarter" => "(cast(datediff(millisecond, cast({1} as datetime), cast({2} as datetime)) as float) / " + (long)TimeSpan.FromDays(1).TotalMilliseconds * 30 * 3 + ")",
                            "year" => "(cast(datediff(millisecond, cast({1} as datetime), cast({2} as datetime)) as float) / " + (long)TimeSpan.FromDays(1).TotalMilliseconds * 30 * 12 + ")",
                            _ => throw new CalculationException("DurationBetweenDates-function Error: Not a valid time period provided! First parameter must be a supported time period.", ExceptionCodes.CalculationException)
                        };
                    }
                    else
                    {
                        //Calculate using calendar
                        if (!SnowflakeUdf.TryResolveFunctionName("qprpa_udf_bc_duration_between_dates", out var headlessFunctionName))
                        {
                            // The calendar branch needs this function's name resolved up front; if
                            // it cannot be resolved, serialization fails here rather than in the
                            // database.
                            throw new CalculationException("qprpa_udf_bc_duration_between_dates is not declared.", ExceptionCodes.CalculationException);
                        }
                        // Same divisors as the millisecond branch, but the milliseconds come from
                        // the resolved function, which also receives the fourth argument as {3}.
                        template = timeUnit switch
                        {
                            "millisecond" => "cast(" + headlessFunctionName + "(cast({1} as datetime), cast({2} as datetime), {3}) as float)",
                            "second" => "(cast(" + headlessFunctionName + "(cast({1} as datetime), cast({2} as datetime), {3}) as float) / " + (long)TimeSpan.FromSeconds(1).TotalMilliseconds + ")",
                            "minute" => "(cast(" + headlessFunctionName + "(cast({1} as datetime), cast({2} as datetime), {3}) as float) / " + (long)TimeSpan.FromMinutes(1).TotalMilliseconds + ")",
                            "hour" => "(cast(" + headlessFunctionName + "(cast({1} as datetime), cast({2} as datetime), {3}) as float) / " + (long)TimeSpan.FromHours(1).TotalMilliseconds + ")",
                            "day" => "(cast(" + headlessFunctionName + "(cast({1} as datetime), cast({2} as datetime), {3}) as float) / " + (long)TimeSpan.FromDays(1).TotalMilliseconds + ")",
                            "week" => "(cast(" + headlessFunctionName + "(cast({1} as datetime), cast({2} as datetime), {3}) as float) / " + (long)TimeSpan.FromDays(1).TotalMilliseconds * 7 + ")",
                            "month" => "(cast(" + headlessFunctionName + "(cast({1} as datetime), cast({2} as datetime), {3}) as float) / " + (long)TimeSpan.FromDays(1).TotalMilliseconds * 30 + ")",
                            "quarter" => "(cast(" + headlessFunctionName + "(cast({1} as datetime), cast({2} as datetime), {3}) as float) / " + (long)TimeSpan.FromDays(1).TotalMilliseconds * 30 * 3 + ")",
                            "year" => "(cast(" + headlessFunctionName + "(cast({1} as datetime), cast({2} as datetime), {3}) as float) / " + (long)TimeSpan.FromDays(1).TotalMilliseconds * 30 * 12 + ")",
                            _ => throw new CalculationException("DurationBetweenDates-function Error: Not a valid time period provided! First parameter must be a supported time period.", ExceptionCodes.CalculationException)
                        };
                    }
                    return true;
                }

            case "regexp":
                {
                    if (function.Expressions.Length != 2)
                    {
                        throw new CalculationException("Regexp-function requires two parameters", ExceptionCodes.CalculationException);
                    }

                    // Produces a boolean predicate of the form value regexp pattern, wrapped in
                    // parentheses so it composes safely inside larger expressions.
                    template = "({0} regexp {1})";
                    return true;
                }
            case "isconformant":
                {
                    if (!SnowflakeUdf.TryResolveFunctionName("qprpa_udf_bpmn_is_conformant", out var functionName1))
                    {
                        throw new CalculationException("qprpa_udf_bpmn_is_conformant is not declared.", ExceptionCodes.CalculationException);
                    }
                    // With two arguments the doubled braces come out as a literal {} once the
                    // template is formatted, which supplies an empty third argument to the
                    // resolved function.
                    template = function.Expressions.Length switch
                    {
                        2 => functionName1 + "({0}, {1}, {{}})",
                        3 => functionName1 + "({0}, {1}, {2})",
                        _ => throw new CalculationException("IsConformant-function requires 2-3 parameters", ExceptionCodes.CalculationException)
                    };
                    return true;
                }
            case "conformanceviolationsflows":
                {
                    if (!SnowflakeUdf.TryResolveFunctionName("qprpa_udf_bpmn_conformance_violations_flows", out var functionName2))
                    {
                        throw new CalculationException("qprpa_udf_bpmn_conformance_violations_flows is not declared.", ExceptionCodes.CalculationException);
                    }
                    // The same two-or-three argument pattern as isconformant, with {} standing in
                    // for an omitted third argument.
                    template = function.Expressions.Length switch
                    {
                        2 => functionName2 + "({0}, {1}, {{}})",
                        3 => functionName2 + "({0}, {1}, {2})",
                        _ => throw new CalculationException("ConformanceViolationsFlows-function requires 2-3 parameters", ExceptionCodes.CalculationException)
                    };
                    return true;
                }
            case "getobjectproperty":
                {
                    if (function.Expressions.Length != 2)
                    {
                        throw new CalculationException("GetObjectProperty-function requires two parameters", ExceptionCodes.CalculationException);
                    }

                    // get_path reads a path such as a.b[0] out of a semi-structured value; {0} is
                    // the object and {1} is the path.
                    template = "get_path({0},{1})";
                    return true;
                }

            case "arraycontains":
                {
                    if (function.Expressions.Length != 2)
                    {
                        throw new CalculationException("ArrayContains-function requires two parameters", ExceptionCodes.CalculationException);
                    }

                    // Snowflake's array_contains takes the value first and the array second, so
                    // {0} is the value sought, cast to variant as that argument requires.
                    template = "array_contains(({0})::variant, {1})";
                    return true;
                }
            case "arrayposition":
                {
                    if (function.Expressions.Length != 2)
                    {
                        throw new CalculationException("ArrayPosition-function requires two parameters", ExceptionCodes.CalculationException);
                    }

                    // Same argument order as array_contains: value first, array second. The result
                    // is the value's position in the array.
                    template = "array_position(({0})::variant, {1})";
                    return true;
                }
            case "arraysize":
                {
                    if (function.Expressions.Length != 1)
                    {
                        throw new CalculationException("ArraySize-function requires one parameter", ExceptionCodes.CalculationException);
                    }

                    template = "array_size({0})";
                    return true;
                }
            case "arraydistinct":
                {
                    if (function.Expressions.Length != 1)
                    {
                        throw new CalculationException("ArrayDistinct-function requires one parameter", ExceptionCodes.CalculationException);
                    }

                    template = "array_distinct({0})";
                    return true;
                }
            case "arrayexcept":
                {
                    if (function.Expressions.Length != 2)
                    {
                        throw new CalculationException("ArrayExcept-function requires two parameters", ExceptionCodes.CalculationException);
                    }

                    template = "array_except({0}, {1})";
                    return true;
                }
            case "arrayintersect":
                {
                    if (function.Expressions.Length != 2)
                    {
                        throw new CalculationException("ArrayIntersect-function requires two parameters", ExceptionCodes.CalculationException);
                    }

                    // The engine's arrayintersect maps to Snowflake's array_intersection, so only
                    // the name differs.
                    template = "array_intersection({0}, {1})";
                    return true;
                }
            case "arrayconcat":
                {
                    if (function.Expressions.Length != 2)
                    {
                        throw new CalculationException("ArrayConcat-function requires two parameters", ExceptionCodes.CalculationException);
                    }

                    // Concatenation maps to array_cat, which appends the second array after the
                    // first.
                    template = "array_cat({0}, {1})";
                    return true;
                }
            case "arraycompact":
                {
                    if (function.Expressions.Length != 1)
                    {
                        throw new CalculationException("ArrayCompact-function requires one parameter", ExceptionCodes.CalculationException);
                    }

                    // array_compact removes null elements from the array.
                    template = "array_compact({0})";
                    return true;
                }
            case "arrayslice":
                {
                    if (function.Expressions.Length != 3)
                    {
                        throw new CalculationException("ArraySlice-function requires three parameters", ExceptionCodes.CalculationException);
                    }

                    // Passes through start and end positions unchanged; no bounds checks are
                    // applied here.
                    template = "array_slice({0}, {1}, {2})";
                    return true;
                }
            case "split":
                {
                    if (function.Expressions.Length != 2)
                    {
                        throw new CalculationException("Split-function requires two parameters", ExceptionCodes.CalculationException);
                    }

                    // Splits a string into an array at each occurrence of the separator.
                    template = "split({0}, {1})";
                    return true;
                }
            case "arraysoverlap":
                {
                    if (function.Expressions.Length != 2)
                    {
                        throw new CalculationException("ArraysOverlap-function requires two parameters", ExceptionCodes.CalculationException);
                    }

                    template = "arrays_overlap({0}, {1})";
                    return true;
                }
            case "arraytostring":
                {
                    if (function.Expressions.Length != 2)
                    {
                        throw new CalculationException("ArrayToString-function requires two parameters", ExceptionCodes.CalculationException);
                    }

                    template = "array_to_string({0}, {1})";
                    return true;
                }
            case "totimestamp":
                {
                    template = function.Expressions.Length switch
                    {
                        1 => "to_timestamp_ntz({0})",
                        2 => "to_timestamp_ntz({0}, {1})",
                        _ => throw new CalculationException("ToTimeStamp-function requires 1-2 parameters", ExceptionCodes.CalculationException)
                    };
                    return true;
                }
            case "trytotimestamp":
                {
                    template = function.Expressions.Length switch
                    {
                        1 => "try_to_timestamp_ntz({0})",
                        2 => "try_to_timestamp_ntz({0}, {1})",
                        _ => throw new CalculationException("TryToTimeStamp-function requires 1-2 parameters", ExceptionCodes.CalculationException)
                    };
                    return true;
                }
            case "llmcomplete":
                {
                    template = function.Expressions.Length switch
                    {
                        2 => "snowflake.cortex.complete({0}, {1})",
                        3 => "snowflake.cortex.complete({0}, {1}, {2})",
                        _ => throw new CalculationException("LLMComplete-function requires 2-3 parameters", ExceptionCodes.CalculationException)
                    };
                    return true;
                }
            case "listagg":
                {
                    // The SQL is written directly into visitor.Result, so template is left null
                    // and true is returned to mark the call as handled.
                    CreateListAggWindowFunctionTemplate("listagg", function, visitor);
                    template = null;
                    return true;
                }
            case "arrayagg":
                {
                    CreateListAggWindowFunctionTemplate("array_agg", function, visitor);
                    template = null;
                    return true;
                }
            case "ifnull":
                {
                    if (function.Expressions.Length != 2)
                    {
                        throw new CalculationException("IfNull-function requires exactly two parameters", ExceptionCodes.CalculationException);
                    }

                    // Exactly two arguments: the value, and the replacement used when the value is
                    // null.
                    template = "ifnull({0},{1})";
                    return true;
                }
            default:
                // Names not handled above go to the base dialect, which decides whether the
                // function is supported.
                return base.AppendFunction(visitor, functionName, function, out template);
        }
    }

    /// <summary>
    /// Builds name(value[, separator]) within group (order by …) over (partition by …) and appends
    /// it to visitor.Result. For listagg the arguments are value, separator, orderBy, then optional
    /// ascending and partitionBy. For array_agg the separator is left out, so every later index
    /// moves down by one.
    /// </summary>
    private void CreateListAggWindowFunctionTemplate(string name, Function function, SqlSerializationVisitor visitor)
    {
        // Serializes a sub-expression on its own. The visitor's current output is saved, the
        // buffer is cleared, the expression is visited, and then the saved text is restored.
        // Without this, the argument SQL would be appended in place instead of being returned for
        // use inside the aggregation.
        string Evaluate(LogicalExpression expr)
        {
            var old = visitor.Result.ToString();
            visitor.Result.Clear();
            expr.Accept(visitor);
            var evaluated = visitor.Result.ToString();
            visitor.Result.Clear();
            visitor.Result.Append(old);
            return evaluated;
        }

        bool isListAgg = (name == "listagg");
        int minParams = isListAgg ? 3 : 2;
        // The comment counts the optional ascending and partitionBy arguments that come after the
        // required orderBy; e.g. listagg accepts 3, 4 or 5 arguments.
        int maxParams = isListAgg ? 5 : 4; // + ascending + partitionBy

        if (function.Expressions.Length < minParams || function.Expressions.Length > maxParams)
        {
            throw new CalculationException($"{name}-function requires {minParams} to {maxParams} parameters", ExceptionCodes.CalculationException);
        }

        // Worked example: for listagg orderBy is index 2, ascending 3 and partitionBy 4; for
        // array_agg they are 1, 2 and 3.
        int orderByIndex = isListAgg ? 2 : 1;
        int ascendingIndex = orderByIndex + 1;
        int partitionByIndex = ascendingIndex + 1;

        string aggregationValueExpression = Evaluate(function.Expressions[0]);

        string? separator = null;
        if (isListAgg)
        {
            separator = Evaluate(function.Expressions[1]);
        }

        ArrayExpression? orderByExpressions = null;
        if (function.Expressions.Length > orderByIndex)
        {
            // orderBy must be an array expression; each element is either a literal column name or
            // an expression to serialize.
            if (function.Expressions[orderByIndex] is not ArrayExpression aeOrderBy)
            {
                throw new CalculationException($"{name}-function orderBy parameter must be array of column names", ExceptionCodes.CalculationException);
            }
            orderByExpressions = aeOrderBy;
        }

        ArrayExpression? ascendingExpressions = null;
        if (function.Expressions.Length > ascendingIndex)
        {
            // A literal null in the ascending slot means no direction is given. Any other literal
            // value is rejected, and an array is kept for use below.
            var isNullValue = function.Expressions[ascendingIndex] as IValueExpression;
            if (isNullValue is not null)
            {
                if (isNullValue.Value is not null)
                {
                    throw new CalculationException($"{name}-function ascending parameter must be array of boolean", ExceptionCodes.CalculationException);
                }
            }
            else if (function.Expressions[ascendingIndex] is ArrayExpression aeAsc)
            {
                ascendingExpressions = aeAsc;
            }
            else
            {
                throw new CalculationException($"{name}-function ascending parameter must be array of boolean", ExceptionCodes.CalculationException);
            }
        }

        ArrayExpression? partitionByExpressions = null;
        if (function.Expressions.Length > partitionByIndex)
        {
            // Same handling as ascending: a literal null means no partitioning, an array lists the
            // partition columns, and anything else is rejected.
            var isNullValue = function.Expressions[partitionByIndex] as IValueExpression;
            if (isNullValue is not null)
            {
                if (isNullValue.Value is not null)
                {
                    throw new CalculationException($"{name}-function partitionBy parameter must be array of column names", ExceptionCodes.CalculationException);
                }
            }
            else if (function.Expressions[partitionByIndex] is ArrayExpression aePart)
            {
                partitionByExpressions = aePart;
            }
            else
            {
                throw new CalculationException($"{name}-function partitionBy parameter must be array of column names", ExceptionCodes.CalculationException);
            }
        }

        var strBuilder = new StringBuilder();

        // SQL header differs by function
        if (isListAgg)
        {
            strBuilder.Append($"{name}({aggregationValueExpression}, {separator})");
        }
        else
        {
            strBuilder.Append($"{name}({aggregationValueExpression})");
        }

        // Validate order/asc lengths if both present
        if (ascendingExpressions != null)
        {
            // When ascending is given it must pair one-to-one with orderBy. If orderBy is null,
            // the null-conditional yields null, which never equals a count, so the call is
            // rejected.
            if (orderByExpressions?.Contents.Count != ascendingExpressions.Contents.Count)
            {
                throw new CalculationException($"{name}-function orderBy and ascending parameters (if defined) must have the same number of elements", ExceptionCodes.CalculationException);
            }
        }

        // WITHIN GROUP (ORDER BY ...)
        if (orderByExpressions != null && orderByExpressions.Contents.Count > 0)
        {
            // An empty orderBy array leaves out the within group clause entirely.
            strBuilder.Append(" within group (order by ");
            for (int i = 0; i < orderByExpressions.Contents.Count; i++)
            {
                if (i > 0)
                {
                    strBuilder.Append(", ");
                }

                // Literal elements are treated as column names and encoded as labels; other
                // elements are serialized through the visitor.
                string encodedOrder = orderByExpressions.Contents[i] is IValueExpression ive
                    ? EncodeColumnLabel(Convert.ToString(ive.Value)!)
                    : Evaluate(orderByExpressions.Contents[i]);
                strBuilder.Append(encodedOrder);

                // ASC / DESC
                if (ascendingExpressions != null && i < ascendingExpressions.Contents.Count)
                {
                    if (ascendingExpressions.Contents[i] is not IValueExpression vasc)
                    {
                        throw new CalculationException($"{name}-function ascending parameter must be array of boolean", ExceptionCodes.CalculationException);
                    }

                    // Each ascending element is converted to a boolean: true gives asc and false
                    // gives desc. An element that is not a literal throws.
                    strBuilder.Append(Convert.ToBoolean(vasc.Value) ? " asc" : " desc");
                }
            }

            strBuilder.Append(")");
        }

        // OVER (default or PARTITION BY ...)
        if (partitionByExpressions != null && partitionByExpressions.Contents.Count > 0)
        {
            // Worked example: listagg(name, ',', ["a","b"], [true,false], ["g"]) becomes
            // listagg(name, ',') within group (order by a asc, b desc) over (partition by g), with
            // names encoded.
            strBuilder.Append(" over (partition by ");
            for (int i = 0; i < partitionByExpressions.Contents.Count; i++)
            {
                if (i > 0) { strBuilder.Append(", "); }

                string encodedPartition = partitionByExpressions.Contents[i] is IValueExpression pve ? EncodeColumnLabel(Convert.ToString(pve.Value)!) : Evaluate(partitionByExpressions.Contents[i]);
                strBuilder.Append(encodedPartition);
            }

            strBuilder.Append(")");
        }
        else
        {
            // Without partition columns the aggregation still runs as a window function over the
            // whole result set, because over () is always appended.
            strBuilder.Append(" over ()");
        }

        visitor.Result.Append(strBuilder);
    }

    public override string GetJsonValueTemplate()
    {
        // Template for reading a value from JSON text as text: {0} is the JSON and {1} is the
        // path.
        return "json_extract_path_text({0}, {1})";
    }

    /// <summary>
    /// Turns skip/take into an optional top prefix and limit/offset suffix. Both null gives no
    /// paging. Take alone uses top n. Any skip uses limit … offset, writing limit null when take is
    /// missing so that only the offset applies. Comparisons against a null nullable are false, so a
    /// missing value never fails the range checks.
    /// </summary>
    public override void ApplyLimits(long? skip, long? take, bool isOrdered, out string topPart, out string limitPart)
    {
        if (skip == null && take == null)
        {
            topPart = "";
            limitPart = "";
        }
        else if (skip < 0 || skip > 4611686018427387903L)
        {
            // Negative values and values above the constant in the message are rejected; the upper
            // bound itself is accepted.
            throw new CalculationException($"offset value out of range: {skip}. Value must be positive integer. Maximum value is {4611686018427387903L}", ExceptionCodes.CalculationException);
        }
        else if (take < 0 || take > 4611686018427387903L)
        {
            throw new CalculationException($"limit value out of range: {take}. Value must be positive integer. Maximum value is {4611686018427387903L}", ExceptionCodes.CalculationException);
        }
        else if (skip == null)
        {
            // Example: skip null and take 10 gives "top 10" before the select list and an empty
            // limit part.
            topPart = $"top {take}\r\n  ";
            limitPart = "";
        }
        else
        {
            topPart = "";
            // Example: skip 20 and take 10 gives "limit 10 offset 20"; skip 20 and take null gives
            // "limit null offset 20".
            limitPart = (take == null ? "\r\nlimit null" : $"\r\nlimit {take}") + $" offset {skip}";
        }
    }

    public override string GetColumnTypeAsString(ColumnDataTypeConfiguration? type)
    {
        // A null configuration uses DefaultColumnDataType, and any type without its own case maps
        // to string.
        var dataType = type?.TypeInPa ?? DefaultColumnDataType;

        switch (dataType)
        {
            case ColumnDataType.Integer:
                return "bigint";
            case ColumnDataType.Boolean:
                return "boolean";
            case ColumnDataType.Float:
                return "float";
            case ColumnDataType.DateTime:
                // Datetime columns are created without time zone and with precision 3, i.e.
                // milliseconds.
                return "timestamp_ntz(3)";
            case ColumnDataType.Duration:
                return "bigint"; //Milliseconds
            case ColumnDataType.Variant:
                return "variant";
            default:
                return "string";
        }
    }

    /// <summary>
    /// Splits a type such as number(38,2) into the lowercased name number, precision 38 and scale
    /// 2. Precision and scale are parsed only when both '(' and ',' are present, so varchar(100)
    /// yields varchar with 0 and 0. The scale is read up to the character before the last, which
    /// assumes the string ends in ')'.
    /// </summary>
    private void ParseColumnDataTypeDetails(string fullDataTypeString, out string columnTypeStr, out int precision, out int scale)
    {
        var openingBracketIndex = fullDataTypeString.IndexOf('(');
        var commaIndex = fullDataTypeString.IndexOf(',');
        columnTypeStr = (openingBracketIndex != -1 ? fullDataTypeString[..openingBracketIndex] : fullDataTypeString).ToLower();

        if (openingBracketIndex != -1 && commaIndex != -1)
        {
            precision = int.Parse(fullDataTypeString[(openingBracketIndex + 1)..commaIndex]);
            scale = int.Parse(fullDataTypeString[(commaIndex + 1)..(fullDataTypeString.Length - 1)]);
        }
        else
        {
            precision = 0;
            scale = 0;
        }
    }

    /// <inheritdoc cref="GetDataTypeFromExternalSystem(DbOperation,string)"/>
    public override IList<KeyValuePair<string, ColumnDataTypeConfiguration>> GetColumnDataTypesFromExternalSystem(DbOperation operation, DataSourceTableReference tableRef)
    {
        // Reads the view's columns with desc view. The columns are located by ordinal once, then
        // each row is mapped to a name and an engine type; the lowercased source type text is kept
        // as TypeInDataSource.
        return operation.ExecuteReader("desc view " + tableRef.FullName, reader =>
            {
                var result = new List<KeyValuePair<string, ColumnDataTypeConfiguration>>();
                int iColumnName = reader.GetOrdinal("name");
                int iDataType = reader.GetOrdinal("type");

                while (reader.Read())
                {
                    string columnName = Convert.ToString(reader.GetValue(iColumnName), CultureInfo.InvariantCulture)!;
                    // The reported type is lowercased here, so the name comparisons below are all
                    // in lowercase.
                    string dataSourceDataType = Convert.ToString(reader.GetValue(iDataType), CultureInfo.InvariantCulture)?.ToLower()!;

                    // Rows with an empty type string are skipped and do not appear in the result.
                    if (!string.IsNullOrEmpty(dataSourceDataType))
                    {
                        // The variable named precision receives the third out value, the number
                        // after the comma. So number(38,0) maps to Integer and number(38,2) to
                        // Float.
                        ParseColumnDataTypeDetails(dataSourceDataType, out string columnType, out _, out int precision);
                        ColumnDataType dataSourceType;

                        if (columnType != null)
                        {
                            // The length arm only narrows the choice; each arm also needs an exact
                            // name match. Any type not listed, such as varchar or geography,
                            // becomes String.
                            dataSourceType = columnType.Length switch
                            {
                                8 when columnType == "smallint" => ColumnDataType.Integer,
                                6 when columnType == "bigint" => ColumnDataType.Integer,
                                3 when columnType == "int" => ColumnDataType.Integer,
                                7 when columnType == "integer" => ColumnDataType.Integer,
                                4 when columnType == "real" => ColumnDataType.Float,
                                6 when columnType == "float4" || columnType == "float8" => ColumnDataType.Float,
                                5 when columnType == "float" => ColumnDataType.Float,
                                7 when columnType == "boolean" => ColumnDataType.Boolean,
                                7 when columnType == "numeric" => precision > 0 ? ColumnDataType.Float : ColumnDataType.Integer,
                                7 when columnType == "decimal" => precision > 0 ? ColumnDataType.Float : ColumnDataType.Integer,
                                6 when columnType == "number" => precision > 0 ? ColumnDataType.Float : ColumnDataType.Integer,
                                7 when columnType == "byteint" => ColumnDataType.Integer,
                                4 when columnType == "date" => ColumnDataType.DateTime,
                                9 when columnType == "timestamp" => ColumnDataType.DateTime,
                                6 when columnType == "double" => ColumnDataType.Float,
                                7 when columnType == "variant" => ColumnDataType.Variant,
                                13 when columnType == "timestamp_ntz" || columnType == "timestamp_ltz" => ColumnDataType.DateTime,
                                12 when columnType == "timestamp_tz" => ColumnDataType.DateTime,
                                6 when columnType == "object" => ColumnDataType.Variant,
                                5 when columnType == "array" => ColumnDataType.Variant,
                                7 when columnType == "tinyint" => ColumnDataType.Integer,
                                _ => ColumnDataType.String
                            };

                            result.Add(new KeyValuePair<string, ColumnDataTypeConfiguration>(
                                columnName,
                                new ColumnDataTypeConfiguration() { TypeInPa = dataSourceType, TypeInDataSource = dataSourceDataType }));
                        }
                        else
                        {
                            result.Add(new KeyValuePair<string, ColumnDataTypeConfiguration>(
                                columnName,
                                new ColumnDataTypeConfiguration() { TypeInPa = ColumnDataType.String, TypeInDataSource = dataSourceDataType }));
                        }
                    }
                }
                return result;
            });
    }

    /// <summary>
    /// Puts a Snowflake type name into a compatibility group (integer, float, string, datetime or
    /// variant). The switch dispatches first on the name's length and then on a distinguishing
    /// character, for example index 10 in timestamp_ntz. An unrecognised type gives "_" plus the
    /// full original string, so it matches only an identical type string.
    /// </summary>
    private string GetPaDataTypeGroup(string colType)
    {
        // Only the scale is used: decimal, numeric and number count as float when it is non-zero,
        // so number(38,0) is integer and number(10,2) is float.
        ParseColumnDataTypeDetails(colType, out string columnType, out _, out var scale);

        if (columnType != null)
        {
            // This grouping differs from the read-side mapping: boolean and date, for example,
            // have no arm here and fall into the "_" group.
            return columnType.Length switch
            {
                7 => columnType[1] switch
                {
                    'a' => columnType == "variant" ? "variant" : columnType == "varchar" ? "string" : "_" + colType,
                    'e' => columnType == "decimal" ? (scale != 0 ? "float" : "integer") : "_" + colType,
                    'i' => columnType == "tinyint" ? "integer" : "_" + colType,
                    'n' => columnType == "integer" ? "integer" : "_" + colType,
                    'u' => columnType == "numeric" ? (scale != 0 ? "float" : "integer") : "_" + colType,
                    'y' => columnType == "byteint" ? "integer" : "_" + colType,
                    _ => "_" + colType
                },
                8 => columnType[0] switch
                {
                    'n' => columnType == "nvarchar" ? "string" : "_" + colType,
                    's' => columnType == "smallint" ? "integer" : "_" + colType,
                    _ => "_" + colType
                },
                6 => columnType[0] switch
                {
                    'b' => columnType == "bigint" ? "integer" : "_" + colType,
                    'd' => columnType == "double" ? "float" : "_" + colType,
                    'f' => columnType == "float4" || columnType == "float8" ? "float" : "_" + colType,
                    'n' => columnType == "number" ? (scale != 0 ? "float" : "integer") : "_" + colType,
                    'o' => columnType == "object" ? "variant" : "_" + colType,
                    's' => columnType == "string" ? "string" : "_" + colType,
                    _ => "_" + colType
                },
                4 => columnType[0] switch
                {
                    'r' => columnType == "real" ? "float" : "_" + colType,
                    't' => columnType == "text" ? "string" : "_" + colType,
                    _ => "_" + colType
                },
                5 => columnType[0] switch
                {
                    'a' => columnType == "array" ? "variant" : "_" + colType,
                    'f' => columnType == "float" ? "float" : "_" + colType,
                    _ => "_" + colType
                },
                13 => columnType[10] switch
                {
                    'n' => columnType == "timestamp_ntz" ? "datetime" : "_" + colType,
                    'l' => columnType == "timestamp_ltz" ? "datetime" : "_" + colType,
                    _ => "_" + colType
                },
                9 => columnType[0] switch
                {
                    'n' => columnType == "nvarchar2" ? "string" : "_" + colType,
                    't' => columnType == "timestamp" ? "datetime" : "_" + colType,
                    _ => "_" + colType
                },
                12 => columnType[0] switch
                {
                    'c' => columnType == "char varying" ? "string" : "_" + colType,
                    't' => columnType == "timestamp_tz" ? "datetime" : "_" + colType,
                    _ => "_" + colType
                },
                3 => columnType switch
                {
                    "int" => "integer",
                    _ => "_" + colType
                },
                16 => columnType switch
                {
                    "nvarchar varying" => "string",
                    _ => "_" + colType
                },
                _ => "_" + colType
            };
        }

        return "_" + colType;
    }

    /// <summary>
    /// A non-pivoted name becomes a double-quoted identifier with embedded quotes doubled, so a"b
    /// becomes "a""b". A pivoted name becomes a single-quoted string with embedded apostrophes
    /// doubled.
    /// </summary>
    public override string EncodePivotColumn(string columnName, bool pivotedColumn)
    {
        if (!pivotedColumn)
        {
            return "\"" + columnName.Replace("\"", "\"\"") + "\"";
        }
        return "'" + columnName.Replace("'", "''") + "'";
    }

    public override string EncodePivotValue(string pivotValue)
    {
        // Pivot values are always written as string literals, whatever their source type.
        return GetLiteral(pivotValue, ColumnDataTypeConfiguration.String);
    }

    public override string GetSamplingQuery(string fromTableEnc, long sampleSize)
    {
        // The $$ raw string makes double braces the interpolation markers, so the SQL text itself
        // needs no escaping. sample (n rows) returns a fixed number of rows.
        return $$"""
            select 
              *
            from
              {{fromTableEnc}}
            sample ({{sampleSize}} rows)
            """;
    }

    /// <summary>
    /// Null becomes the SQL keyword null. A value that is not a string literal is returned in its
    /// database text form without quotes. Strings are escaped and then single-quoted, so O'Brien
    /// becomes 'O''Brien'.
    /// </summary>
    public override string GetLiteral(object? value, ColumnDataTypeConfiguration dataType)
    {
        if (value == null)
        {
            return "null";
        }

        string strValue = Functions.ConvertValueToStringForDatabase(value, dataType, SupportsBooleanLiterals);
        if (!IsStringLiteral(value, dataType))
        {
            return strValue;
        }

        strValue = EncodeStringLiteral(strValue);
        return $"'{strValue}'";
    }

    /// <summary>
    /// Returns the JSON text as is unless a JSON null appears anywhere in it. Otherwise the text is
    /// wrapped as parse_json('…') so the database parses it as JSON. Example: {"a":1} is returned
    /// unchanged, {"a":null} is wrapped. JToken.Parse throws on text that is not valid JSON.
    /// </summary>
    public override string GetJsonObjectLiteral(string value)
    {
        bool ContainsNull(JToken token)
        {
            if (token.Type == JTokenType.Null)
            {
                return true;
            }

            if (token is JContainer container)
            {
                // Recurses into every nested container, so a null inside an array inside an object
                // is still found.
                return container.Children().Any(ContainsNull);
            }

            return false;
        }

        if (!ContainsNull(JToken.Parse(value)))
        {
            return value;
        }

        return "parse_json(" + GetLiteral(value, ColumnDataTypeConfiguration.String) + ")";
    }

    /// <summary>
    /// Produces a template for a Snowflake aggregate, with {0} as the aggregated column, plus the
    /// result type. For max/min-by it also lists an extra column that must be supplied as {1}.
    /// Names not handled here go to the base dialect.
    /// </summary>
    public override void BuildAggregationTemplate(string aggregationFunction, IDictionary<object, object>? parametersDict, out string template, out ColumnDataTypeConfiguration? columnType, out List<List<Tuple<string, ColumnDataTypeConfiguration>>>? requiredAddtionalColumns)
    {
        // Check if distinct is requested in parameters
        bool IsDistinct()
        {
            // Distinct is on only when the parameters contain a Distinct entry that converts to
            // true; a missing dictionary or key means off.
            return parametersDict != null && parametersDict.TryGetValue("Distinct", out var distinctVal) && Convert.ToBoolean(distinctVal, CultureInfo.InvariantCulture);
        }

        requiredAddtionalColumns = null;
        switch (aggregationFunction.ToLowerInvariant())
        {
            case "median":
                // Median ignores the Distinct parameter.
                template = "median({0})";
                columnType = ColumnDataTypeConfiguration.Float;
                break;
            case "stdev":
                template = IsDistinct() ? "stddev(distinct {0})" : "stddev({0})";
                columnType = ColumnDataTypeConfiguration.Float;
                break;
            case "stdevp":
                template = IsDistinct() ? "stddev_pop(distinct {0})" : "stddev_pop({0})";
                columnType = ColumnDataTypeConfiguration.Float;
                break;
            case "var":
                // Snowflake's var_samp is sample variance
                template = IsDistinct() ? "var_samp(distinct {0})" : "var_samp({0})";
                columnType = ColumnDataTypeConfiguration.Float;
                break;
            case "varp":
                template = IsDistinct() ? "var_pop(distinct {0})" : "var_pop({0})";
                columnType = ColumnDataTypeConfiguration.Float;
                break;
            case "percentile":
                if (parametersDict == null || !parametersDict.TryGetValue("Percentile", out var percentile))
                {
                    throw new CalculationException($"SQL aggregation function {aggregationFunction} requires mandatory parameter \"Percentile\"", ExceptionCodes.CalculationException);
                }
                double percentileValue;
                try
                {
                    percentileValue = Convert.ToDouble(percentile, CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
                {
                    throw new CalculationException($"SQL aggregation function {aggregationFunction} parameter \"Percentile\" must be a number", ExceptionCodes.CalculationException);
                }
                if (!double.IsFinite(percentileValue))
                {
                    throw new CalculationException($"SQL aggregation function {aggregationFunction} parameter \"Percentile\" must be a number", ExceptionCodes.CalculationException);
                }
                // Snowflake supports percentile_cont; ignore requested "type" default to Interpolate
                template = "percentile_cont(" + percentileValue.ToString("R", CultureInfo.InvariantCulture) + ") within group (order by {0})";
                columnType = ColumnDataTypeConfiguration.Float;
                break;
            case "maxby":
            case "minby":
                // Both names share one path and differ only in the Snowflake function emitted.
                string fn = aggregationFunction.ToLowerInvariant() == "maxby" ? "max_by" : "min_by";
                if (parametersDict == null || !parametersDict.TryGetValue("Ordering", out var orderingObj) || orderingObj == null)
                {
                    throw new CalculationException($"{fn} aggregation requires an 'Ordering' parameter specifying the column to order by", ExceptionCodes.CalculationException);
                }
                // Ordering may be a single value or a list. Each item is resolved to the root of
                // its context array when one exists, and otherwise used as its own string form.
                var orderingList = Functions.ConvertToArray(orderingObj).Select(item =>
                {
                    Functions.GetContextArray(item, out _, out var context);
                    return (context == null) ? Convert.ToString(item, CultureInfo.InvariantCulture)! : Convert.ToString(context.Root, CultureInfo.InvariantCulture)!;
                }).ToList();
                // Exactly one ordering column is accepted; an empty list or several columns are
                // rejected.
                if (orderingList.Count != 1)
                {
                    throw new CalculationException($"{fn} aggregation requires exactly one ordering column", ExceptionCodes.CalculationException);
                }

                // One extra column group is requested, holding the ordering column with no fixed
                // type; its SQL fills {1} in the template.
                requiredAddtionalColumns = [orderingList.Select(oc => new Tuple<string, ColumnDataTypeConfiguration?>(oc, null)).ToList()];
                template = fn + "({0},{1})"; //This template wants the column name for ordering
                columnType = null;
                break;
            default:
                base.BuildAggregationTemplate(aggregationFunction, parametersDict, out template, out columnType, out requiredAddtionalColumns);
                break;
        }
    }

    /// <summary>
    /// Escapes text for a single-quoted Snowflake string. Backslash and the named control
    /// characters become backslash sequences, an apostrophe is doubled, and other control
    /// characters become \x plus two hex digits. Example: a'b followed by a newline becomes a''b\n.
    /// The builder is created only at the first character that needs escaping.
    /// </summary>
    private static string EncodeStringLiteral(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return string.Empty;
        }

        StringBuilder? builder = null;

        // startIndex and count mark the current run of plain characters. The run is copied in one
        // call when an escaped character or the end of the input is reached.
        int startIndex = 0;
        int count = 0;

        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];

            // Handle the common escape sequences.
            bool needsRemapping = c < ' ' || c == '\\' || c == '\'';

            if (needsRemapping)
            {
                if (builder == null)
                {
                    builder = new System.Text.StringBuilder(value.Length + 5);
                }

                if (count > 0)
                {
                    builder.Append(value, startIndex, count);
                }

                // The escaped character itself is never copied from the input; the next run starts
                // after it.
                startIndex = i + 1;
                count = 0;
            }

            switch (c)
            {
                case '\b':
                    builder!.Append("\\b");
                    break;

                case '\t':
                    builder!.Append("\\t");
                    break;

                case '\n':
                    builder!.Append("\\n");
                    break;

                case '\f':
                    builder!.Append("\\f");
                    break;

                case '\r':
                    builder!.Append("\\r");
                    break;

                case '\'':
                    builder!.Append("''");
                    break;

                case '\\':
                    builder!.Append("\\\\");
                    break;

                default:
                    if (needsRemapping)
                    {
                        // Hex escape for control characters
                        builder!.Append("\\x").Append(((int)c).ToString("x2", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        count++;
                    }
                    break;
            }
        }

        // Didn't have to write anything? Return the input.
        if (builder == null)
        {
            // Text that needs no escaping is returned as the same string object.
            return value;
        }

        // if there is anything left in the buffer, copy it out.
        if (count > 0)
        {
            builder.Append(value, startIndex, count);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Leaves the expression alone when no cast is needed. Geography and geometry source types are
    /// converted to text with st_astext. Anything else is cast to the mapped column type, e.g.
    /// Integer gives cast((x) as bigint).
    /// </summary>
    public override string GenerateCastIfNeeded(ColumnDataTypeConfiguration? dataType, string expression)
    {
        if (!IsCastRequired(dataType))
        {
            return expression;
        }

        var dataTypeName = dataType!.TypeInDataSource?.ToLower();
        if (dataTypeName == "geography" || dataTypeName == "geometry")
        {
            return "st_astext(" + expression + ")";
        }

        return $"cast(({expression}) as {GetColumnTypeAsString(dataType)})";
    }

    /// <summary>
    /// Checks if column's datatype is compatible with column type defined in query result definitions.
    /// </summary>
    protected override bool AreCompatibleSqlColumnTypes(string colType1, string colType2)
    {
        // Two types are compatible when they fall into the same group, compared without regard to
        // case.
        return GetPaDataTypeGroup(colType1).Equals(GetPaDataTypeGroup(colType2), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Turns a value returned as text back into the engine's type. A null type, and any type
    /// without its own case (Duration and String included), comes back as text; a null value
    /// comes back as null.
    /// </summary>
    public object? ConvertToDataType(string? value, ColumnDataType? columnConfigurationTypeInPa)
    {
        //Value can be null when snowflake returns a null value of the data type: https://docs.snowflake.com/en/sql-reference/data-types-semistructured
        if (columnConfigurationTypeInPa != null && value != null)
        {
            switch (columnConfigurationTypeInPa)
            {
                case ColumnDataType.Boolean:
                    return Convert.ToBoolean(value, CultureInfo.InvariantCulture)!;
                case ColumnDataType.DateTime:
                    // The number is divided by 1000 and the result added to the Unix epoch as
                    // microseconds.
                    var ms = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                    return DateTime.UnixEpoch.AddMicroseconds(ms / 1000);
                case ColumnDataType.Integer:
                case ColumnDataType.Float:
                    // Integer and Float both come back as double.
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture)!;
                case ColumnDataType.Variant:
                    var jsonValue = Convert.ToString(value, CultureInfo.InvariantCulture)!.Trim();
                    if (!string.IsNullOrEmpty(jsonValue))
                    {
                        // Text starting with '[' is deserialized as an object array and anything
                        // else as a single object, both through the custom converter.
                        // Whitespace-only text returns null.
                        if (jsonValue[0] != '[')
                        {
                            return JsonConvert.DeserializeObject<object>(value!, [new CustomJsonConverter()]);
                        }

                        return JsonConvert.DeserializeObject<object[]>(value!, [new CustomJsonConverter()]);
                    }
                    return default;
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
        return Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds one parenthesized comparison per column pair and joins them with "and".
    /// </summary>
    public override string GetJoinConditions(JoinType type, IEnumerable<SqlDataFrame.JoinedColumns> columns)
    {
        var joinCondition = string.Join(" and ",
            columns.Select(item =>
            {
                var sourceColumn = item.SourceColumn.ToString(this) ?? "";
                var joinedColumn = item.JoinedColumn.ToString(this) ?? "";

                if (item.AssumeJoinColumnValuesAreNotNull)
                {
                    // no need to compare with null in this case
                    return $"({sourceColumn} = {joinedColumn})";

                }
                else
                {
                    // is not distinct from treats two nulls as equal, so rows whose key columns
                    // are null on both sides still join, which plain = would not do.
                    return $"({sourceColumn} is not distinct from {joinedColumn})";
                }
            }
        ));

        return joinCondition;
    }
}
