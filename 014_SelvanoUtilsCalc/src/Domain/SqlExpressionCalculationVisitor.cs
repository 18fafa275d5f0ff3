/*
 * Evaluates a parsed SQL-style expression tree to a single value held in the inherited Result.
 * Function calls are picked by their lowercase name and cover date parts, date truncation and
 * differences, variable and column lookups, CaseWhen, In, Cast, rounding, Coalesce and Concat. The
 * property names listed in Visit(Property) become column names through the column-role mapping.
 * Column values are fetched by having the parent context evaluate a "column" function with a
 * lowercased name. Apart from Coalesce, a handled function finishes by calling
 * OnLogicalExpressionVisited, and statement lists are visited in order on the same visitor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using Selvano.Utils.Calc.Context;
using Microsoft.VisualBasic;

namespace Selvano.Utils.Calc.Domain
{
    /// <summary>
    /// SQL expression visitor for calculating the result for the SQL expression described
    /// by the syntax tree object model in the context.
    /// </summary>
    [SuppressMessage("ReSharper", "ParameterHidesMember")]
    [SuppressMessage("ReSharper", "VirtualMemberCallInContructor")]
    public class SqlExpressionCalculationVisitor : EvaluationVisitor
    {
        /// <summary>
        /// Column name for each role, already lowercased in the constructor; when null,
        /// Visit(Property) uses the role's enum name instead.
        /// </summary>
        private readonly Dictionary<ColumnRole, string> _columnRoleMappings;
        /// <summary>
        /// Cache from each column name as written to its lowercase form, so a name that is looked
        /// up again reuses the same lowercased string.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _lowerCaseStrings = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Construct a new SQL expression calculation visitor.
        /// </summary>
        /// <param name="context">evaluation context for bind evaluation</param>
        /// <param name="columnRoleMappings">mapping of column types as column names if needed</param>
        public SqlExpressionCalculationVisitor(BaseContext context, 
            Dictionary<ColumnRole, string> columnRoleMappings)
            : base(context, shortCircuitMode: true)
        {
            // Copies the caller's mapping with every value lowercased, so later changes to the
            // caller's dictionary have no effect here.
            _columnRoleMappings = columnRoleMappings != null
                ? columnRoleMappings.ToDictionary(col => col.Key, col => col.Value.ToLowerInvariant())
                : null;
        }

        /// <inheritdoc />
        public override void Visit(Function function)
        {
            // Evaluates the argument anew on each call, so a case that reads the same index twice
            // (TruncateDate reads index 0 twice) evaluates that child expression twice.
            object EvaluateParameterValue(int parameterIndex) =>
                CurrentContext.EvaluateChildExpression(function.Expressions[parameterIndex]);

            // Turns an argument into a lowercased column name and fetches its value; a null
            // argument becomes an empty string and is rejected with the same error as an empty
            // name.
            object EvaluateColumnValue(int parameterIndex)
            {
                var colName =
                    Convert.ToString(EvaluateParameterValue(parameterIndex), CultureInfo.InvariantCulture) ??
                    string.Empty;
                if (string.IsNullOrEmpty(colName))
                    throw new CalculationException("Non null and non empty string expected as a name of a property",
                        ExceptionCodes.UnsupportedSqlFunctionSignature);
                // If two threads miss the cache at once, both write the same lowercase value, so
                // the second write is harmless.
                if (!_lowerCaseStrings.TryGetValue(colName, out var lowerColumnName))
                {
                    _lowerCaseStrings[colName] = lowerColumnName = colName.ToLowerInvariant();
                }
                return CalculateColumnValue(lowerColumnName);
            }

            // Shared by the single-argument date-part functions: exactly one argument is required,
            // a null-like value yields null, and any other value is converted to DateTime before
            // the selector picks an int from it.
            void HandleDateTimePartFunction(Func<DateTime, int> handler)
            {
                if (function.Expressions.Length != 1)
                    throw new CalculationException("all date-part functions support only one parameter",
                        ExceptionCodes.UnsupportedSqlFunctionSignature);

                var value = EvaluateParameterValue(0);
                Result = IsNullValue(value) ? null : (object)handler(Selvano.Utils.Functions.ConvertToDateTime(value));
            }

            double? ConvertToDouble(object val)
            {
                if (IsNullValue(val))
                {
                    return null;
                }

                if (val is string valueString)
                {
                    if (double.TryParse(valueString, NumberStyles.Any, CultureInfo.InvariantCulture, out var number))
                        return number;
                    return null;
                }

                return Convert.ToDouble(val);
            }

            // Names are matched case-sensitively against lowercase literals; a null identifier
            // falls through to the default case and throws.
            switch (function.Identifier?.Name)
            {
                // Each date-part case passes a selector that reads one DateTime field, so Result
                // is an int; for a time of 14:35:20, "minute" gives 35.
                case "millisecond":
                    {
                        HandleDateTimePartFunction(dt => dt.Millisecond);
                        break;
                    }
                case "second":
                    {
                        HandleDateTimePartFunction(dt => dt.Second);
                        break;
                    }
                case "minute":
                    {
                        HandleDateTimePartFunction(dt => dt.Minute);
                        break;
                    }
                case "hour":
                    {
                        HandleDateTimePartFunction(dt => dt.Hour);
                        break;
                    }
                case "day":
                    {
                        HandleDateTimePartFunction(dt => dt.Day);
                        break;
                    }
                case "month":
                    {
                        HandleDateTimePartFunction(dt => dt.Month);
                        break;
                    }
                case "year":
                    {
                        HandleDateTimePartFunction(dt => dt.Year);
                        break;
                    }
                case "truncatedate":
                    {
                        // Arguments after the second are ignored.
                        if (function.Expressions.Length < 2)
                            throw new CalculationException("TruncateDate-function requires two parameters",
                                ExceptionCodes.UnsupportedSqlFunctionSignature);

                        // A null date gives null before the unit argument is evaluated, so an
                        // invalid unit is not reported in that case.
                        if (IsNullValue(EvaluateParameterValue(0)))
                        {
                            Result = null;
                            break;
                        }

                        var dateTime = Selvano.Utils.Functions.ConvertToDateTime(EvaluateParameterValue(0));
                        var unit = Convert.ToString(EvaluateParameterValue(1), CultureInfo.InvariantCulture);
                        // The unit text is parsed case-insensitively, so "month" and "MONTH" both
                        // work; a numeric string can also parse, and a value with no case below
                        // reaches the default branch and throws.
                        if (!Enum.TryParse(unit, true, out DateTimeCalculationContext.TruncateTimeUnit timeUnit))
                            throw new CalculationException("Invalid time unit: " + unit,
                                ExceptionCodes.UnsupportedSqlFunctionSignature);
                        switch (timeUnit)
                        {
                            case DateTimeCalculationContext.TruncateTimeUnit.Year:
                                // Each branch builds a new DateTime, which drops everything below
                                // the chosen unit (including milliseconds) and leaves the result
                                // with an unspecified Kind.
                                Result = new DateTime(dateTime.Year, 1, 1);
                                break;
                            case DateTimeCalculationContext.TruncateTimeUnit.Quarter:
                                // Gives the first month of the quarter: for month 8, (8 - 1) / 3 =
                                // 2 in integer division, then 3 * 2 + 1 = 7, so the result falls
                                // on the first day of July.
                                var quarter = 3 * ((dateTime.Month - 1) / 3) + 1;
                                Result = new DateTime(dateTime.Year, quarter, 1);
                                break;
                            case DateTimeCalculationContext.TruncateTimeUnit.Month:
                                Result = new DateTime(dateTime.Year, dateTime.Month, 1);
                                break;
                            case DateTimeCalculationContext.TruncateTimeUnit.Week:
                                // Weeks start on Monday: the value is the number of days to go
                                // back, which is 6 for Sunday (Saturday's enum value) and
                                // DayOfWeek - 1 otherwise, so Wednesday (3) steps back 2 days.
                                var daysToAdd = dateTime.DayOfWeek == DayOfWeek.Sunday
                                    ? (int)DayOfWeek.Saturday
                                    : (int)dateTime.DayOfWeek - 1;
                                // Subtracting a whole-day span keeps the time of day, so the next
                                // line rebuilds the date to set it to midnight.
                                var firstDayOfTheWeek = dateTime - new TimeSpan(daysToAdd, 0, 0, 0);
                                Result = new DateTime(firstDayOfTheWeek.Year, firstDayOfTheWeek.Month,
                                    firstDayOfTheWeek.Day);
                                break;
                            case DateTimeCalculationContext.TruncateTimeUnit.Day:
                                Result = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day);
                                break;
                            case DateTimeCalculationContext.TruncateTimeUnit.Hour:
                                Result = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, 0, 0);
                                break;
                            case DateTimeCalculationContext.TruncateTimeUnit.Minute:
                                Result = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour,
                                    dateTime.Minute, 0);
                                break;
                            case DateTimeCalculationContext.TruncateTimeUnit.Second:
                                Result = new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour,
                                    dateTime.Minute, dateTime.Second);
                                break;
                            default:
                                throw new CalculationException("Unsupported time unit: " + unit,
                                    ExceptionCodes.UnsupportedSqlFunctionSignature);
                        }
                        break;
                    }
                case "variable":
                    {
                        if (function.Expressions.Length != 1)
                            throw new CalculationException("Variable-function supports only one parameter",
                                ExceptionCodes.UnsupportedSqlFunctionSignature);

                        var variableName = Convert.ToString(EvaluateParameterValue(0), CultureInfo.InvariantCulture);
                        if (string.IsNullOrEmpty(variableName))
                            throw new CalculationException("Non null and non empty string expected as a name of a variable",
                                ExceptionCodes.UnsupportedSqlFunctionSignature);
                        // A missing variable is an error, but a found variable whose value is
                        // null-like is returned as plain null.
                        if (!CurrentContext.GetVariable(variableName, out var value))
                        {
                            throw new CalculationException("Unable to get value for variable named: " + variableName,
                                ExceptionCodes.UnsupportedSqlFunctionSignature);
                        }

                        Result = IsNullValue(value) ? null : value;
                        break;
                    }
                case "column":
                    {
                        if (function.Expressions.Length != 1)
                            throw new CalculationException("Column-function supports only one parameter",
                                ExceptionCodes.UnsupportedSqlFunctionSignature);

                        // The name goes through the lowercasing cache first, so "Amount" and
                        // "amount" read the same column.
                        var value = EvaluateColumnValue(0);
                        Result = IsNullValue(value) ? null : value;
                        break;
                    }
                case "datediff":
                    {
                        // The first argument must be a literal value expression; it is read as
                        // unit text without being evaluated, so a computed unit is rejected.
                        if (function.Expressions.Length != 3 ||
                            !(function.Expressions[0] is IValueExpression valueExpression))
                            throw new CalculationException(
                                "Three parameters required for DateDiff-function. First parameter must be an valid date part.",
                                ExceptionCodes.UnsupportedSqlFunctionSignature);
                        var unit = Functions.GetAsDateInterval(Convert.ToString(valueExpression.Value));
                        var value1 = EvaluateParameterValue(1);
                        var value2 = EvaluateParameterValue(2);

                        // A null-like value on either side makes the whole difference null.
                        if (IsNullValue(value1) || IsNullValue(value2))
                        {
                            Result = null;
                        }
                        else
                        {
                            // For year, month and day units the time of day is dropped from both
                            // dates before DateDiff, so going from 23:00 to 01:00 the next day
                            // counts as one day rather than zero.
                            var truncateTimePart = unit == DateInterval.Year ||
                                                   unit == DateInterval.Month ||
                                                   unit == DateInterval.Day;
                            // Both date arguments are converted to DateTime values first, as in
                            // the other date functions.
                            var dateTime1 = Selvano.Utils.Functions.ConvertToDateTime(value1);
                            var dateTime2 = Selvano.Utils.Functions.ConvertToDateTime(value2);
                            // Moving both dates forward six days lands a Monday on Sunday, so
                            // DateDiff's default Sunday-based week boundaries line up with the
                            // Monday-start weeks used by TruncateDate.
                            if (unit == DateInterval.WeekOfYear)
                            {
                                dateTime1 += new TimeSpan(6, 0, 0, 0);
                                dateTime2 += new TimeSpan(6, 0, 0, 0);
                            }
                            // DateDiff returns a long count of unit boundaries between the two
                            // dates, negative when the second date is earlier.
                            Result = Microsoft.VisualBasic.DateAndTime.DateDiff(
                                unit,
                                truncateTimePart ? new DateTime(dateTime1.Year, dateTime1.Month, dateTime1.Day) : dateTime1,
                                truncateTimePart ? new DateTime(dateTime2.Year, dateTime2.Month, dateTime2.Day) : dateTime2);
                        }

                        break;
                    }
                case "casewhen":
                    {
                        if (function.Expressions.Length < 2)
                            throw new CalculationException("CaseWhen-function requires at least two parameters.",
                                ExceptionCodes.UnsupportedSqlFunctionSignature);

                        object caseWhenResult = null;

                        // Arguments come in condition/value pairs, with an optional last default:
                        // for (c1, v1, c2, v2, d) the loop checks c1, then c2, and falls back to
                        // d; with an even count and no true condition, the result stays null.
                        for (var i = 0; i < function.Expressions.Length; i += 2)
                        {
                            // default case, no condition specified
                            if (i == function.Expressions.Length - 1)
                            {
                                caseWhenResult = EvaluateParameterValue(i);
                                break;
                            }

                            // Conditions are evaluated only until one is true, so a non-boolean
                            // condition after the matching pair is never checked and raises no
                            // error.
                            var conditionResult = EvaluateParameterValue(i);
                            if (conditionResult is bool)
                            {
                                if ((bool)conditionResult)
                                {
                                    caseWhenResult = EvaluateParameterValue(i + 1);
                                    break;
                                }
                            }
                            else
                            {
                                throw new CalculationException("Condition used in CaseWhen must return a boolean value",
                                    ExceptionCodes.UnsupportedSqlFunctionSignature);
                            }
                        }

                        Result = caseWhenResult;
                        break;
                    }
                case "in":
                    {
                        if (function.Expressions.Length < 2)
                            throw new CalculationException("In-function requires at least two parameters.",
                                ExceptionCodes.UnsupportedSqlFunctionSignature);

                        var result = false;
                        var value = EvaluateParameterValue(0);
                        // A null probe matches only an argument that is plain null; this case uses
                        // == null rather than IsNullValue.
                        if (value == null)
                        {
                            // if checked value is null - search for existance of null values from given set of values
                            for (var i = 1; i < function.Expressions.Length; i++)
                            {
                                if (EvaluateParameterValue(i) == null)
                                {
                                    result = true;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            for (var i = 1; i < function.Expressions.Length; i++)
                            {
                                var comparedValue = EvaluateParameterValue(i);
                                // Equals on boxed values also compares types, so an int 1 does not
                                // match a long 1 or a double 1.0; the search stops at the first
                                // match.
                                if (value.Equals(comparedValue))
                                {
                                    result = true;
                                    break;
                                }
                            }
                        }
                        Result = result;
                        break;
                    }
                case "cast":
                    {
                        // The second argument must be a literal naming a ColumnDataType, matched
                        // case-insensitively, and it is not evaluated; the conversion itself is
                        // left to CoerceValueToColumnDataType.
                        if (function.Expressions.Length != 2 ||
                            !(function.Expressions[1] is IValueExpression typeValueExpression) ||
                            !Enum.TryParse(Convert.ToString(typeValueExpression.Value), true,
                                out ColumnDataType columnDataType))
                            throw new CalculationException(
                                "Two parameters required for Cast-function. Second parameter must be an valid column data type.",
                                ExceptionCodes.UnsupportedSqlFunctionSignature);

                        var value = EvaluateParameterValue(0);

                        Result = Functions.CoerceValueToColumnDataType(value, columnDataType);
                        break;
                    }
                case "round":
                    {
                        if (function.Expressions.Length < 1)
                            throw new CalculationException("At least one parameter is required for Round-function.",
                                ExceptionCodes.UnsupportedSqlFunctionSignature);

                        var number = ConvertToDouble(EvaluateParameterValue(0));

                        if (number == null)
                        {
                            Result = null;
                            break;
                        }

                        // The digits argument goes through Convert.ToInt32, which rounds a
                        // fractional value to the nearest even integer, so 1.5 becomes 2.
                        var digit = function.Expressions.Length > 1
                            ? Convert.ToInt32(EvaluateParameterValue(1))
                            : 0;

                        // Rounding is away from zero, so 2.5 gives 3 and -2.5 gives -3; Math.Round
                        // throws for more than 15 digits.
                        if (digit >= 0)
                            Result = Math.Round(number.Value, digit, MidpointRounding.AwayFromZero);
                        else
                        {
                            // A negative digit count rounds to the left of the decimal point: with
                            // -2, 1234 * 0.01 = 12.34 rounds to 12, and 12 / 0.01 = 1200.
                            var divider = Math.Pow(10, digit);
                            Result = Math.Round(number.Value * divider, 0, MidpointRounding.AwayFromZero) / divider;
                        }

                        break;
                    }
                case "floor":
                    {
                        // Only the first argument is read, and a null-like or unparsable string
                        // gives null.
                        var number = ConvertToDouble(EvaluateParameterValue(0));
                        Result = number == null
                            ? null
                            : (object)Math.Floor(number.Value);
                        break;
                    }
                case "ceiling":
                    {
                        var number = ConvertToDouble(EvaluateParameterValue(0));
                        Result = number == null
                            ? null
                            : (object)Math.Ceiling(number.Value);
                        break;
                    }
                case "coalesce":
                    {
                        // Returns as soon as one argument evaluates to something other than plain
                        // null, skipping OnLogicalExpressionVisited and the remaining arguments;
                        // if there are no arguments or all of them are null, it throws.
                        foreach (var argument in function.Expressions)
                        {
                            Result = CurrentContext.EvaluateChildExpression(argument);
                            if (Result != null)
                                return;
                        }

                        throw new CalculationException("Expected at least one non-null value",
                            ExceptionCodes.UnsupportedSqlFunctionSignature);
                    }
                case "concat":
                    {
                        if (function.Expressions.Length == 0)
                            throw new CalculationException("Expected at least one parameter for Concat-function",
                                ExceptionCodes.UnsupportedSqlFunctionSignature);
                        var builder = new System.Text.StringBuilder();
                        var nullValue = false;
                        foreach (var argument in function.Expressions)
                        {
                            // The first null argument makes the whole result null, and the
                            // arguments after it are not evaluated.
                            var value = CurrentContext.EvaluateChildExpression(argument);
                            if (value == null)
                            {
                                nullValue = true;
                                break;
                            }
                            // if the value is a datetime, use XML Schema format when transforming it into string
                            if (value is DateTime
                                dtVal) builder.Append(dtVal.ToString("O").Replace('T', ' '));
                            // if the value is a boolean, use 1 / 0 whan transforming it into string
                            else if (value is bool bVal) builder.Append(bVal ? "1" : "0");
                            else builder.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                        }

                        Result = nullValue ? default(string) : builder.ToString();
                        break;
                    }
                default:
                    throw new CalculationException("Unsupported function in SQL expression context: " + function.Identifier?.Name,
                        ExceptionCodes.UnsupportedSqlFunctionSignature);
            }
            // Runs after every function case that breaks out of the switch; Coalesce returns
            // earlier, and errors throw before reaching it.
            OnLogicalExpressionVisited(function);
        }

        /// <summary>
        /// Asks the parent context to evaluate a one-argument "column" function whose argument is
        /// the lowercased name; if the parent reports failure, an error naming the column is
        /// thrown.
        /// </summary>
        private object CalculateColumnValue(string lowerColumnName)
        {
            var funcArgs = new FunctionArgs(1);
            funcArgs.Parameters[0] = new ValueExpression(lowerColumnName);
            if (!CurrentContext.EvaluateFunctionUsingParentContext("column", funcArgs,
                out var value))
            {
                throw new CalculationException("Unable to get value for column named: " + lowerColumnName,
                    ExceptionCodes.UnsupportedSqlFunctionSignature);
            }

            return value;
        }

        /// <inheritdoc />
        public override void Visit(Property property)
        {
            // Builds the column name as prefix plus the role's mapped name, or the enum name when
            // there is no mapping: Timestamp with "from" and no mapping gives "fromtimestamp".
            // When a mapping is given, it must contain CaseId, Event and Timestamp, or the
            // dictionary lookup throws.
            void ProcessMappedColumn(ColumnRole columnRole, string prefix)
            {
                var colName = _columnRoleMappings == null
                    ? prefix + columnRole.ToString().ToLowerInvariant()
                    : prefix + _columnRoleMappings[columnRole].ToLowerInvariant();
                var columnValue = CalculateColumnValue(colName);
                Result = IsNullValue(columnValue) ? null : columnValue;
            }

            // Only these lowercase names are handled; any other property name leaves Result as it
            // was.
            switch (property.Name)
            {
                case "caseid":
                    ProcessMappedColumn(ColumnRole.CaseId, "");
                    break;
                case "eventtype":
                    ProcessMappedColumn(ColumnRole.Event, "");
                    break;
                case "fromeventtype":
                    ProcessMappedColumn(ColumnRole.Event, "from");
                    break;
                case "toeventtype":
                    ProcessMappedColumn(ColumnRole.Event, "to");
                    break;
                case "timestamp":
                    ProcessMappedColumn(ColumnRole.Timestamp, "");
                    break;
                case "fromtimestamp":
                    ProcessMappedColumn(ColumnRole.Timestamp, "from");
                    break;
                case "totimestamp":
                    ProcessMappedColumn(ColumnRole.Timestamp, "to");
                    break;
            }
        }

        /// <inheritdoc />
        public override void Visit(SqlExpression sqlExpression)
        {
            // Every statement writes to this same visitor, so Result ends up holding what the last
            // statement left there.
            if (sqlExpression.Statements != null)
            {
                foreach (var t in sqlExpression.Statements)
                    t.Accept(this);
            }
        }
    }
}
