/*
 * Evaluates SQL-style function calls, column-role properties and statement lists as a visitor over
 * a parsed expression tree, and stores each outcome in the inherited Result. Visit(Function) picks
 * a branch by the function's lowercase name, evaluates arguments through the current context, and
 * returns null for many functions when a required argument is null; bad argument counts or types
 * raise CalculationException. All column reads in this class go through CalculateColumnValue,
 * which receives a lower-cased name from either the column function, the property visitor or
 * SetColumnRoleValue and asks the parent context to resolve it. Role mappings are lower-cased once
 * in the constructor, and run-time column names are cached per instance in a concurrent
 * dictionary.
 */
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using static Selvano.Utils.Calc.Functions;

namespace Selvano.Utils.Calc.Domain
{
    /// <summary>
    /// Visitor to evaluate parsed SQL-type expressions
    /// </summary>
    public class SqlExpressionCalculationVisitor : EvaluationVisitor
    {
        /// <summary>
        /// Maps each ColumnRole to its configured column name, already lower-cased by the
        /// constructor; null means the lower-cased role name itself is used as the column name.
        /// </summary>
        private readonly Dictionary<ColumnRole, string> _columnRoleMappings;
        /// <summary>
        /// Cache from a column name exactly as written to its lower-invariant form, so repeated
        /// evaluations over many rows reuse one string per distinct name; entries are added on
        /// first use and never removed.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _lowerCaseStrings = new();

        /// <summary>
        /// Copies the mapping instead of keeping the caller's dictionary, so later changes by the
        /// caller do not affect this visitor; a null mapping stays null.
        /// </summary>
        public SqlExpressionCalculationVisitor(BaseContext context, Dictionary<ColumnRole, string> columnRoleMappings) : base(context, true)
        {
            _columnRoleMappings = columnRoleMappings != null ? columnRoleMappings.ToDictionary(col => col.Key, col => col.Value.ToLowerInvariant()) : null;
        }

        /// <summary>
        /// Evaluates one function node: the switch below selects a branch by lowercase name, each
        /// branch validates its argument count, evaluates arguments lazily through the local
        /// helpers and assigns Result, and the logical-expression hook runs once the switch is left
        /// by break.
        /// </summary>
        public override void Visit(Function function)
        {

            #region helper functions

            // Evaluates only the argument at the given index, so branches control which arguments
            // are evaluated and in what order; an index beyond the argument list throws from the
            // array access.
            object EvaluateParameterValue(int parameterIndex)
            {
                return CurrentContext.EvaluateChildExpression(function.Expressions[parameterIndex]);
            }

            // Returns null for a null argument so callers can propagate SQL null; any other value
            // is turned into an object array by ConvertToArray.
            object[] EvaluateArrayValueFromParameter(int parameterIndex)
            {
                object arr = EvaluateParameterValue(parameterIndex);

                if (arr == null)
                    return null;

                return Functions.ConvertToArray(arr);

            }

            // Resolves the column named by the argument: the name is taken in invariant culture,
            // lower-cased through the instance cache, then looked up by CalculateColumnValue.
            object EvaluateColumnValue(int parameterIndex)
            {
                string columnName = Convert.ToString(EvaluateParameterValue(parameterIndex), CultureInfo.InvariantCulture) ?? string.Empty;
                // A null argument becomes an empty string through the null-coalescing step above,
                // so both null and empty names end here with an exception instead of a lookup.
                if (string.IsNullOrEmpty(columnName))
                    throw new CalculationException("Non null and non empty string expected as a name of a property", ExceptionCodes.CalculationException);

                // memoize predefined lower cases strings to avoid excessive allocations during internal table processing
                if (!_lowerCaseStrings.TryGetValue(columnName, out string lowerValue))
                    _lowerCaseStrings[columnName] = lowerValue = columnName.ToLowerInvariant();

                return CalculateColumnValue(lowerValue);
            }

            // helper functions for date functions
            void HandleDateTimePartFunction(Func<DateTime, int> handler)
            {
                // Shared by all date-part functions: exactly one argument is required, it is
                // converted with ConvertToDateTime, and the handler extracts an integer part.
                if (function.Expressions.Length != 1)
                    throw new CalculationException($"all date-part functions support only one parameter", ExceptionCodes.CalculationException);

                object dateTimeObj = EvaluateParameterValue(0);
                // A null date yields a null result rather than an exception, matching SQL
                // date-part behaviour on null input.
                Result = IsNullValue(dateTimeObj) ? null : handler(dateTimeObj.ConvertToDateTime());
            }

            double? ConvertToDouble(object val)
            {
                if (IsNullValue(val))
                    return null;
                else if (val is string s)
                {
                    // NumberStyles.Any accepts signs, exponents, thousands separators and currency
                    // symbols, so "1,000" parses to 1000; a string that still fails to parse is
                    // treated as null rather than raising an error.
                    if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double parsed))
                        return parsed;
                    else
                        return null;
                }
                else
                    return Convert.ToDouble(val);
            }

            // Shared by the two-array functions: each argument is evaluated and converted to an
            // object array, and a null on either side makes the result null without calling the
            // combining function.
            void ProcessArrayFunctionUsingTwoArrays(Func<object[], object[], object[]> processArraysFunc)
            {

                var value1 = CurrentContext.EvaluateChildExpression(function.Expressions[0]);
                if (value1 == null)
                {
                    Result = null;
                    return;
                }

                object[] array1 = Functions.ConvertToArray(value1);

                // The second argument is evaluated only after the first proved non-null, so a null
                // first array skips evaluating the second entirely.
                var value2 = CurrentContext.EvaluateChildExpression(function.Expressions[1]);
                if (value2 == null)
                {
                    Result = null;
                    return;
                }

                var array2 = Functions.ConvertToArray(value2);

                Result = processArraysFunc(array1, array2);
            }

            #endregion

            // Function names are matched exactly against lowercase literals, so the identifier's
            // Name is expected to be lower-cased already; a missing identifier gives a null name
            // and falls through to default.
            switch (function.Identifier?.Name)
            {
                #region datepart functions
                case "millisecond":
                    HandleDateTimePartFunction(dt => dt.Millisecond);
                    break;
                case "second":
                    HandleDateTimePartFunction(dt => dt.Second);
                    break;
                case "minute":
                    HandleDateTimePartFunction(dt => dt.Minute);
                    break;
                case "hour":
                    HandleDateTimePartFunction(dt => dt.Hour);
                    break;
                case "day":
                    HandleDateTimePartFunction(dt => dt.Day);
                    break;
                case "month":
                    HandleDateTimePartFunction(dt => dt.Month);
                    break;
                case "quarter":
                    // Maps months 1 to 12 onto quarters 1 to 4 with integer division: month 8
                    // gives (8 + 2) / 3 = 3, month 3 gives 5 / 3 = 1.
                    HandleDateTimePartFunction(dt => ((dt.Month + 2) / 3));
                    break;
                case "year":
                    HandleDateTimePartFunction(dt => dt.Year);
                    break;
                case "dayofyear":
                    HandleDateTimePartFunction(dt => dt.DayOfYear);
                    break;
                case "dayofweek":
                    // .NET numbers Sunday as 0; Sunday gives (0 + 6) % 7 + 1 = 7 and Monday gives
                    // (1 + 6) % 7 + 1 = 1, so the week runs Monday 1 to Sunday 7.
                    HandleDateTimePartFunction(dt => ((int)dt.DayOfWeek + 6) % 7 + 1); // adjust to 1 = Monday
                    break;
                case "weekofyear":
                    // ISO 8601 week numbers run from 1 to 53 and weeks start on Monday, so days
                    // near the year boundary can belong to week 1 of the next year or week 52 or
                    // 53 of the previous one.
                    HandleDateTimePartFunction(System.Globalization.ISOWeek.GetWeekOfYear);
                    break;
                #endregion

                #region datetime functions
                // TruncateDate(date, unit) cuts a date down to the start of the given unit; a null
                // date gives null before the unit is even evaluated, and extra arguments beyond
                // two are ignored.
                case "truncatedate":
                    {
                        if (function.Expressions.Length < 2)
                            throw new CalculationException("TruncateDate-function requires two parameters", ExceptionCodes.CalculationException);

                        var dateObj = EvaluateParameterValue(0);
                        if (IsNullValue(dateObj))
                        {
                            Result = null;
                            break;
                        }

                        DateTime inputDate = dateObj.ConvertToDateTime();
                        string timeUnit = Convert.ToString(EvaluateParameterValue(1), CultureInfo.InvariantCulture);
                        // The unit string is parsed by DateTimeCalculationContext; an unparsable
                        // unit raises an error even when the date itself was valid.
                        if (!DateTimeCalculationContext.TryParseTimeUnit(timeUnit, out DateTimeCalculationContext.TruncateTimeUnit unitEnum))
                            throw new CalculationException($"Invalid time unit: {timeUnit}", ExceptionCodes.CalculationException);

                        switch (unitEnum)
                        {
                            case DateTimeCalculationContext.TruncateTimeUnit.Year:
                                // Each branch builds a new DateTime from selected parts, so the
                                // result carries unspecified Kind and any finer parts, including
                                // sub-millisecond ticks, are dropped.
                                Result = new DateTime(inputDate.Year, 1, 1);
                                break;
                            case DateTimeCalculationContext.TruncateTimeUnit.HalfYear:
                                {
                                    // Months 1 to 6 fall into the first half year starting in
                                    // January, months 7 to 12 into the second starting in July.
                                    int startMonth = inputDate.Month <= 6 ? 1 : 7;
                                    Result = new DateTime(inputDate.Year, startMonth, 1);
                                    break;
                                }
                            case DateTimeCalculationContext.TruncateTimeUnit.Quarter:
                                {
                                    // Rounds the month down to the first month of its quarter:
                                    // month 8 gives ((7 / 3) * 3) + 1 = 7, month 12 gives ((11 /
                                    // 3) * 3) + 1 = 10.
                                    int quarterStartMonth = ((((inputDate.Month - 1) / 3) * 3) + 1);
                                    Result = new DateTime(inputDate.Year, quarterStartMonth, 1);
                                    break;
                                }
                            case DateTimeCalculationContext.TruncateTimeUnit.Month:
                                Result = new DateTime(inputDate.Year, inputDate.Month, 1);
                                break;
                            case DateTimeCalculationContext.TruncateTimeUnit.Week:
                                {
                                    // Steps back to the Monday of the same week: Sunday goes back
                                    // 6 days, Wednesday goes back 3 - 1 = 2 days, and Monday stays
                                    // put.
                                    int daysToMonday = inputDate.DayOfWeek == DayOfWeek.Sunday ? 6 : (int)inputDate.DayOfWeek - 1;
                                    DateTime monday = inputDate - TimeSpan.FromDays(daysToMonday);
                                    // Rebuilding from year, month and day drops the time of day
                                    // that the subtraction carried over from the input.
                                    Result = new DateTime(monday.Year, monday.Month, monday.Day);
                                    break;
                                }
                            case DateTimeCalculationContext.TruncateTimeUnit.Day:
                                Result = new DateTime(inputDate.Year, inputDate.Month, inputDate.Day);
                                break;
                            case DateTimeCalculationContext.TruncateTimeUnit.Hour:
                                Result = new DateTime(inputDate.Year, inputDate.Month, inputDate.Day, inputDate.Hour, 0, 0);
                                break;
                            case DateTimeCalculationContext.TruncateTimeUnit.Minute:
                                Result = new DateTime(inputDate.Year, inputDate.Month, inputDate.Day, inputDate.Hour, inputDate.Minute, 0);
                                break;
                            case DateTimeCalculationContext.TruncateTimeUnit.Second:
                                Result = new DateTime(inputDate.Year, inputDate.Month, inputDate.Day, inputDate.Hour, inputDate.Minute, inputDate.Second);
                                break;
                            case DateTimeCalculationContext.TruncateTimeUnit.Millisecond:
                                Result = new DateTime(inputDate.Year, inputDate.Month, inputDate.Day, inputDate.Hour, inputDate.Minute, inputDate.Second, inputDate.Millisecond);
                                break;
                            default:
                                throw new CalculationException($"Unsupported time unit: {timeUnit}", ExceptionCodes.CalculationException);
                        }
                        break;
                    }
                case "unixmilliseconds":
                    {
                        // Returns the milliseconds since the Unix epoch as a long; exactly one
                        // argument is required and null passes through as null.
                        if (function.Expressions.Length != 1)
                            throw new CalculationException($"UnixMilliceconds-function requires one datetime parameter.", ExceptionCodes.CalculationException);

                        var dateObj = EvaluateParameterValue(0);
                        if (IsNullValue(dateObj))
                        {
                            Result = null;
                            break;
                        }
                        DateTime inputDate = dateObj.ConvertToDateTime();
                        // The clock value is paired with a zero offset, so the date's fields are
                        // read as UTC when computing the epoch milliseconds.
                        var dateTimeOffset = new DateTimeOffset(inputDate, TimeSpan.Zero);
                        Result = dateTimeOffset.ToUnixTimeMilliseconds();
                        break;
                    }
                case "dateadd":
                    {
                        // DateAdd(unit, amount, date) takes the unit first and the date last; the
                        // unit is parsed before the date is evaluated, so an invalid unit fails
                        // even for a null date.
                        if (function.Expressions.Length < 3)
                            throw new CalculationException($"DateAdd-function requires 3 parameters", ExceptionCodes.CalculationException);

                        string timeUnit = Convert.ToString(EvaluateParameterValue(0), CultureInfo.InvariantCulture);
                        if (!DateTimeCalculationContext.TryParseTimeUnit(timeUnit, out DateTimeCalculationContext.TruncateTimeUnit unitEnum))
                            throw new CalculationException($"Invalid time unit: {timeUnit}", ExceptionCodes.CalculationException);

                        // The amount is converted through ConvertToDouble and then cast to int,
                        // truncating toward zero, so 2.9 adds 2; a null or unparsable amount
                        // becomes 0 and the date is returned unchanged.
                        int addedValue = (int?)ConvertToDouble(EvaluateParameterValue(1)) ?? 0;

                        var dateObj = EvaluateParameterValue(2);
                        if (IsNullValue(dateObj))
                        {
                            Result = null;
                            break;
                        }

                        DateTime inputDate = dateObj.ConvertToDateTime();
                        // Only the units listed here add time; any other parsed unit, such as
                        // HalfYear, reaches the default branch and throws.
                        switch (unitEnum)
                        {
                            case DateTimeCalculationContext.TruncateTimeUnit.Year:
                                Result = inputDate.AddYears(addedValue);
                                break;
                            case DateTimeCalculationContext.TruncateTimeUnit.Quarter:
                                // A quarter is added as three calendar months, so AddMonths clamps
                                // the day when the target month is shorter.
                                Result = inputDate.AddMonths(addedValue * 3);
                                break;
                            case DateTimeCalculationContext.TruncateTimeUnit.Month:
                                Result = inputDate.AddMonths(addedValue);
                                break;
                            case DateTimeCalculationContext.TruncateTimeUnit.Week:
                                // A week is added as seven calendar days.
                                Result = inputDate.AddDays(addedValue * 7);
                                break;
                            case DateTimeCalculationContext.TruncateTimeUnit.Day:
                                Result = inputDate.AddDays(addedValue);
                                break;
                            case DateTimeCalculationContext.TruncateTimeUnit.Hour:
                                Result = inputDate.AddHours(addedValue);
                                break;
                            case DateTimeCalculationContext.TruncateTimeUnit.Minute:
                                Result = inputDate.AddMinutes(addedValue);
                                break;
                            case DateTimeCalculationContext.TruncateTimeUnit.Second:
                                Result = inputDate.AddSeconds(addedValue);
                                break;
                            case DateTimeCalculationContext.TruncateTimeUnit.Millisecond:
                                Result = inputDate.AddMilliseconds(addedValue);
                                break;
                            default:
                                throw new CalculationException($"Unsupported time unit: {timeUnit}", ExceptionCodes.CalculationException);
                        }
                        break;
                    }
                #endregion

                #region general functions
                case "column":
                    // Column(name) reads a row value by name; exactly one argument is allowed, and
                    // the name is resolved case-insensitively through the lowercase cache.
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("Column-function supports only one parameter", ExceptionCodes.CalculationException);

                    {
                        object value = EvaluateColumnValue(0);
                        // IsNullValue decides which stored values count as null, and those are
                        // normalised to a plain null result.
                        Result = IsNullValue(value) ? null : value;
                    }
                    break;
                case "durationbetweendates":
                    {
                        // The first argument must be a literal value node because its raw Value is
                        // read as the unit without evaluation; dates come second and third and an
                        // optional calendar fourth.
                        if (function.Expressions.Length < 3 || function.Expressions.Length > 4 || !(function.Expressions[0] is IValueExpression))
                            throw new CalculationException("DurationBetweenDates-function requires three to four parameters. First parameter must be a valid date part.", ExceptionCodes.CalculationException);

                        var begin = EvaluateParameterValue(1);
                        var end = EvaluateParameterValue(2);

                        // Either date being null makes the whole duration null, and no calendar
                        // argument is evaluated in that case.
                        if (IsNullValue(begin) || IsNullValue(end))
                        {
                            Result = null;
                            break;
                        }

                        // Both dates must already be DateTime objects; unlike other date functions
                        // there is no ConvertToDateTime step, so a string date fails on this cast.
                        DateTime beginDate = (DateTime)begin; ;
                        DateTime endDate = (DateTime)end;

                        // The unit is compared case-sensitively with the lowercase names in the
                        // switch below, so "Day" is rejected while "day" is accepted.
                        string timeUnit = Convert.ToString(((IValueExpression)function.Expressions[0]).Value);
                        TimeSpan timeDiff;

                        // In case of a fourth parameter exists the time difference will be calculated between working
                        // hours of the two dates based on the Business Calendar User Format.
                        if (function.Expressions.Length > 3)
                        {
                            var calendarObj = EvaluateParameterValue(3);

                            // A null calendar falls back to plain elapsed time, the same as
                            // calling with three arguments.
                            if (calendarObj is null)
                            {
                                timeDiff = endDate - beginDate;
                            }
                            else
                            {
                                BusinessCalendar businessCalendar;
                                if (calendarObj is string jsonString)
                                {
                                    // A string calendar is parsed as JSON on every call, while a
                                    // ready BusinessCalendar object is used as is; any other type
                                    // raises an error.
                                    businessCalendar = BusinessCalendar.FromJson(jsonString);
                                }
                                else if (calendarObj is BusinessCalendar calendar)
                                {
                                    businessCalendar = calendar;
                                }
                                else
                                {
                                    throw new CalculationException("Only BusinessCalendar-type object as well as BusinessCalendar converted to JSON are supported as the fourth parameter of DurationBetweenDates-function.", ExceptionCodes.CalculationException);
                                }
                                // The calendar computes the duration itself, so the result counts
                                // only the time its TimeDiff method treats as working time between
                                // the two dates.
                                timeDiff = businessCalendar.TimeDiff(beginDate, endDate);
                            }
                        }
                        else
                        {
                            timeDiff = endDate - beginDate;
                        }

                        double diff;
                        // Every unit divides total milliseconds by a fixed length, so results are
                        // fractional: 36 hours gives 1.5 for "day", and 45 days gives 1.5 for
                        // "month".
                        switch (timeUnit)
                        {
                            case "millisecond":
                                diff = timeDiff.TotalMilliseconds;
                                break;
                            case "second":
                                diff = timeDiff.TotalMilliseconds / 1000;
                                break;
                            case "minute":
                                diff = timeDiff.TotalMilliseconds / (1000 * 60);
                                break;
                            case "hour":
                                diff = timeDiff.TotalMilliseconds / (1000 * 60 * 60);
                                break;
                            case "day":
                                diff = timeDiff.TotalMilliseconds / (1000 * 60 * 60 * 24);
                                break;
                            case "week":
                                diff = timeDiff.TotalMilliseconds / (1000 * 60 * 60 * 24 * 7);
                                break;
                            case "month":
                                // Month, quarter and year use fixed lengths of 30, 90 and 360 days
                                // rather than calendar lengths, and the double literal keeps the
                                // larger products in floating point.
                                diff = timeDiff.TotalMilliseconds / (1000d * 60 * 60 * 24 * 30);
                                break;
                            case "quarter":
                                diff = timeDiff.TotalMilliseconds / (1000d * 60 * 60 * 24 * 90);
                                break;
                            case "year":
                                diff = timeDiff.TotalMilliseconds / (1000d * 60 * 60 * 24 * 360);
                                break;
                            default:
                                throw new CalculationException("DurationBetweenDates-function Error: Not a valid time period provided! First parameter must be a supported time period.", ExceptionCodes.CalculationException);
                        }

                        Result = diff;
                        break;
                    }
                case "casewhen":
                    // CaseWhen(cond1, value1, cond2, value2, ..., else) needs at least one
                    // condition-value pair; an odd argument count makes the last argument the else
                    // value.
                    if (function.Expressions.Length < 2)
                        throw new CalculationException("CaseWhen-function requires at least two parameters.", ExceptionCodes.CalculationException);

                    {
                        object val = null;
                        // Steps through the arguments two at a time so index i is always a
                        // condition and i + 1 its value; reaching the last index on an odd count
                        // means no condition held.
                        for (int i = 0; i < function.Expressions.Length; i += 2)
                        {
                            // Only an odd argument count can land here, so the trailing argument
                            // is evaluated as the else value; with an even count and no match the
                            // result stays null.
                            if (i == function.Expressions.Length - 1)
                            {
                                val = EvaluateParameterValue(i);
                                break;
                            }

                            var condResult = EvaluateParameterValue(i);

                            bool conditionFulfilled;
                            // Only a real bool counts as a condition; a null or any other type
                            // raises an error instead of being treated as false.
                            if (condResult is bool booleanCondition)
                                conditionFulfilled = booleanCondition;
                            else
                                throw new CalculationException("Condition used in CaseWhen must return a boolean value", ExceptionCodes.CalculationException);

                            // Conditions are evaluated in order and evaluation stops at the first
                            // true one, so later conditions and all unchosen values are never
                            // evaluated.
                            if (conditionFulfilled)
                            {
                                val = EvaluateParameterValue(i + 1);
                                break;
                            }
                        }

                        Result = val;
                    }
                    break;
                case "in":
                    // In(value, candidate1, candidate2, ...) checks whether the first argument
                    // equals any of the rest and always yields a bool, never null.
                    if (function.Expressions.Length < 2)
                        throw new CalculationException($"In-function requires at least two parameters.", ExceptionCodes.CalculationException);

                    {
                        bool inResult = false;
                        var a = EvaluateParameterValue(0);
                        // A null value matches only a null candidate, so In(null, 1, null) gives
                        // true and In(null, 1, 2) gives false.
                        if(a == null)
                        {
                            for (int i = 1; i < function.Expressions.Length; i++)
                            {
                                if (EvaluateParameterValue(i) == null)
                                {
                                    inResult = true;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            // Each candidate is coerced to the column type derived from the first
                            // value's runtime type, defaulting to String, so In(5, '5') can match
                            // once '5' is coerced to the first value's type.
                            var dType = GetColumnTypeForObject(a.GetType().FullName);
                            var cConfig = new ColumnDataTypeConfiguration(dType ?? ColumnDataType.String);
                            for (int i = 1; i < function.Expressions.Length; i++)
                            {
                                var val = EvaluateParameterValue(i);
                                try
                                {
                                    val = CoerceValueToColumnDataType(val, cConfig);
                                }
                                catch (FormatException) { }
                                // Comparison uses the first value's Equals, so a match also
                                // requires the coerced candidate to have the same runtime type.
                                if (a.Equals(val))
                                {
                                    inResult = true;
                                    break;
                                }

                            }
                        }
                        Result = inResult;
                    }
                    break;
                case "cast":
                    // The second argument must be a literal naming a ColumnDataType member,
                    // matched case-insensitively, e.g. 'integer' or 'String'; it is not evaluated
                    // as an expression.
                    if (function.Expressions.Length != 2 || !(function.Expressions[1] is IValueExpression convType) || !Enum.TryParse(Convert.ToString(convType.Value), true, out ColumnDataType dataType))
                        throw new CalculationException($"Two parameters required for Cast-function. Second parameter must be an valid column data type.", ExceptionCodes.CalculationException);

                    {
                        var value = EvaluateParameterValue(0);
                        // Conversion is delegated to CoerceValueToColumnDataType with a fresh
                        // configuration for the target type, so its rules for nulls and unparsable
                        // input apply here.
                        Result = Selvano.Utils.Functions.CoerceValueToColumnDataType(value, new ColumnDataTypeConfiguration(dataType));
                    }
                    break;
                case "round":
                    {
                        if (function.Expressions.Length < 1)
                            throw new CalculationException($"At least one parameter is required for Round-function.", ExceptionCodes.CalculationException);

                        var valueToRound = ConvertToDouble(EvaluateParameterValue(0));
                        if (!valueToRound.HasValue)
                        {
                            Result = null;
                            break;
                        }

                        // The places argument is converted with Convert.ToInt32, which rounds a
                        // fractional count and throws on a null argument.
                        int decimalPlaces = function.Expressions.Length > 1 ? Convert.ToInt32(EvaluateParameterValue(1)) : 0;
                        // https://learn.microsoft.com/en-us/dotnet/api/system.math.round?view=net-8.0#system-math-round(system-double-system-int32)
                        // The default behavior of this method is to follow IEEE Standard 754, section 4. This kind of rounding is sometimes called rounding to nearest, or banker's rounding. 
                        // It minimizes rounding errors that result from consistently rounding a midpoint value in a single direction.
                        // This is not the same as the SQL rounding behaviour

                        if (decimalPlaces >= 0)
                        {
                            // Midpoints go away from zero as in SQL: 2.5 gives 3, -2.5 gives -3,
                            // and 1.245 with 2 places gives 1.25 only when the stored double is at
                            // or above the midpoint.
                            Result = Math.Round(valueToRound.Value, decimalPlaces, MidpointRounding.AwayFromZero);
                        }
                        else
                        {
                            // Math.Round doesn't under stand negative decimals
                            double scale = Math.Pow(10, decimalPlaces);
                            // Negative places round left of the decimal point: with -2 the scale
                            // is 0.01, so 1250 becomes 12.5, rounds to 13, and divides back to
                            // 1300.
                            Result = Math.Round(valueToRound.Value * scale, 0, MidpointRounding.AwayFromZero) / scale;
                        }
                        break;
                    }
                case "floor":
                    {                        
                        // Floor and ceiling return a double and pass null or unparsable input
                        // through as null: floor(-2.5) gives -3 and ceiling(-2.5) gives -2.
                        var value = ConvertToDouble(EvaluateParameterValue(0));
                        Result = value.HasValue ? Math.Floor(value.Value) : null;
                        break;
                    }
                case "ceiling":
                    {
                        var value = ConvertToDouble(EvaluateParameterValue(0));
                        Result = value.HasValue ? Math.Ceiling(value.Value) : null;
                        break;
                    }

                case "abs":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException($"Expected exactly one parameter for {function.Identifier?.OriginalName}-function.", ExceptionCodes.CalculationException);

                    {
                        // Abs returns a double, and null or unparsable input gives null.
                        var value = ConvertToDouble(EvaluateParameterValue(0));
                        Result = value.HasValue ? Math.Abs(value.Value) : null;
                    }
                    break;
                case "power":
                    // Raises the first argument to the power of the second, so power(2, 10) gives
                    // 1024; exactly two arguments are required.
                    if (function.Expressions.Length != 2)
                        throw new CalculationException("Mod-function requires two parameters, dividend and divider", ExceptionCodes.CalculationException);

                    {
                        var dividend = ConvertToDouble(EvaluateParameterValue(0));
                        var divider = ConvertToDouble(EvaluateParameterValue(1));
                        // Either operand being null or unparsable makes the result null.
                        if (!dividend.HasValue || !divider.HasValue)
                        {
                            Result = null;
                            break;
                        }

                        Result = Math.Pow(dividend.Value, divider.Value);
                    }
                    break;
                case "rand":
                    // Takes no arguments and returns a double in the range [0, 1) from the shared
                    // Random instance, so the result differs per evaluation.
                    if (function.Expressions.Length != 0)
                        throw new CalculationException("Rand-function does not support any parameter", ExceptionCodes.CalculationException);

                    {
                        double random = Random.Shared.NextDouble();
                        Result = random;
                    }
                    break;
                case "sign":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("Sign-function requires one parameter, number", ExceptionCodes.CalculationException);

                    {
                        var value = ConvertToDouble(EvaluateParameterValue(0));
                        // Math.Sign returns an int -1, 0 or 1, unlike the other math functions
                        // here that return double.
                        Result = value.HasValue ? Math.Sign(value.Value) : null;
                    }
                    break;
                case "sqrt":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("Sqrt-function requires one parameter, number", ExceptionCodes.CalculationException);

                    {
                        var value = ConvertToDouble(EvaluateParameterValue(0));
                        // Negative input raises an error instead of producing NaN, while null or
                        // unparsable input gives null.
                        if (value.HasValue && value < 0)
                            throw new CalculationException("Number in Sqrt-function should not be negative", ExceptionCodes.CalculationException);

                        Result = value.HasValue ? Math.Sqrt(value.Value) : null;
                    }
                    break;
                case "mod":
                    // Mod(dividend, divider) is the floating-point remainder; null operands give
                    // null and a zero divider raises an error.
                    if (function.Expressions.Length != 2)
                        throw new CalculationException("Mod-function requires two parameters, dividend and divider", ExceptionCodes.CalculationException);

                    {
                        var dividend = ConvertToDouble(EvaluateParameterValue(0));
                        var divider = ConvertToDouble(EvaluateParameterValue(1));
                        if (!dividend.HasValue || !divider.HasValue)
                        {
                            Result = null;
                            break;
                        }
                        // don't compare doubles with equal operator
                        if (divider.Value.Equals(0D))
                            throw new CalculationException("Division by zero: Second parameter should not be zero.", ExceptionCodes.CalculationException);

                        // The remainder takes the sign of the dividend: -7 mod 3 gives -1 and 7.5
                        // mod 2 gives 1.5.
                        Result = dividend % divider;
                    }
                    break;
                case "log":
                    // Log(base, number) takes the base first, so log(2, 8) gives 3; null operands
                    // skip validation and make the result null.
                    if (function.Expressions.Length != 2)
                        throw new CalculationException("Log-function requires two parameters", ExceptionCodes.CalculationException);

                    {
                        var toBase = ConvertToDouble(EvaluateParameterValue(0));
                        var logNum = ConvertToDouble(EvaluateParameterValue(1));
                        if (toBase.HasValue)
                        {
                            // A base at or below zero, or one equal to 1, would make the logarithm
                            // undefined, so it is rejected even when the number is null.
                            if (toBase.Value <= 0 || Math.Abs(toBase.Value - 1d) < double.Epsilon)
                                throw new CalculationException("Base must be a number greate than 0 but it can not be exactly 1.", ExceptionCodes.CalculationException);
                        }
                        if (logNum.HasValue && logNum <= 0)
                            throw new CalculationException("Second parameter to Log-function must be a number greate than 0.", ExceptionCodes.CalculationException);

                        // Math.Log with a second argument uses it as the base, matching the
                        // reversed argument order of this function.
                        Result = (logNum.HasValue && toBase.HasValue) ? Math.Log(logNum.Value, toBase.Value) : null;

                    }
                    break;
                case "coalesce":
                    {
                        foreach (var expr in function.Expressions)
                        {
                            Result = CurrentContext.EvaluateChildExpression(expr);
                            // Returning here leaves the method directly, so
                            // OnLogicalExpressionVisited at the end of Visit is skipped when a
                            // non-null value is found.
                            if (Result != null)
                                return;
                        }

                        // When every argument is null, or there are none, this raises an error
                        // instead of returning null.
                        throw new CalculationException($"Expected at least one non-null value", ExceptionCodes.CalculationException);
                    }
                case "nullif":
                    // NullIf(a, b) returns null when a equals b and returns a otherwise.
                    if (function.Expressions.Length != 2)
                        throw new CalculationException("NullIf-function requires exactly two parameters", ExceptionCodes.CalculationException);

                    {
                        var param1 = EvaluateParameterValue(0);
                        var param2 = EvaluateParameterValue(1);

                        if (param1 == null && param2 == null)
                        {
                            Result = null;
                            break;
                        }

                        // The second value is coerced to the first value's column type before
                        // comparing, so NullIf(5, '5') can give null; a coercion format error
                        // leaves the second value unchanged.
                        if (param1 != null)
                        {
                            var colType = GetColumnTypeForObject(param1.GetType().FullName);
                            var cConfig = new ColumnDataTypeConfiguration(colType ?? ColumnDataType.String);
                            try
                            {
                                param2 = CoerceValueToColumnDataType(param2, cConfig);
                            }
                            catch (FormatException) { }
                        }
                        // A null first value with a non-null second always returns null, since
                        // nothing can equal it.
                        Result = param1 != null && param1.Equals(param2) ? null : param1;
                    }
                    break;
                case "ifnull":
                    // IfNull(a, b) returns a when it is not null; b is evaluated only when a is
                    // null.
                    if (function.Expressions.Length != 2)
                        throw new CalculationException("IfNull-function requires exactly two parameters", ExceptionCodes.CalculationException);

                    {
                        var param = EvaluateParameterValue(0);
                        Result = param ?? EvaluateParameterValue(1);
                    }
                    break;
                #endregion

                #region string functions
                case "concat":
                    // Concat joins the string forms of all arguments, but any null argument makes
                    // the whole result null, as in SQL; arguments after the first null are not
                    // evaluated.
                    if (function.Expressions.Length == 0)
                        throw new CalculationException($"Expected at least one parameter for Concat-function", ExceptionCodes.CalculationException);

                    {
                        StringBuilder concatenation = new StringBuilder();
                        bool encounteredNull = false;
                        foreach (var param in function.Expressions)
                        {
                            object obj = CurrentContext.EvaluateChildExpression(param);
                            if (obj == null)
                            {
                                encounteredNull = true;
                                break;
                            }

                            if (obj is DateTime dateTime)
                            {
                                // Dates use the round-trip "O" format with the date-time separator
                                // T replaced by a space, so sub-second digits are always included.
                                concatenation.Append(dateTime.ToString("O").Replace('T', ' '));
                            }
                            else if (obj is bool boolValue)
                            {
                                // Booleans are written as 1 or 0 rather than True or False; other
                                // values use invariant culture so decimal points stay dots.
                                concatenation.Append(boolValue ? "1" : "0");
                            }
                            else
                                concatenation.Append(Convert.ToString(obj, CultureInfo.InvariantCulture));
                        }
                        Result = encounteredNull ? null : concatenation.ToString();
                    }
                    break;
                case "trim":
                    if (function.Expressions.Length != 1)
                        throw new CalculationException($"Expected 1 parameter for Trim-function", ExceptionCodes.CalculationException);

                    // The argument is evaluated once for the null check and again for the value,
                    // so any expression with side effects runs twice.
                    if (EvaluateParameterValue(0) == null)
                    {
                        Result = null;
                        break;
                    }

                    var trimValue = EvaluateParameterValue(0).ToString();

                    // Trim removes leading and trailing white space, not just spaces.
                    Result = trimValue?.Trim();
                    break;
                case "replace":
                    // Replace(string, search, replacement) requires three arguments; a null string
                    // or search value gives null.
                    if (function.Expressions.Length != 3)
                        throw new CalculationException($"Replace-function requires 3 parameters", ExceptionCodes.CalculationException);


                    var strValue = EvaluateParameterValue(0)?.ToString();
                    var replaceValue = EvaluateParameterValue(1)?.ToString();
                    if (strValue == null || replaceValue == null)
                    {
                        Result = null;
                        break;
                    }

                    // An empty search string returns the input unchanged, since string.Replace
                    // would reject an empty search value.
                    if (string.IsNullOrEmpty(replaceValue))
                    {
                        Result = strValue;
                        break;
                    }

                    // The replacement is evaluated only after the search value is known to be
                    // non-empty, and a null replacement removes every match.
                    string replacedWith = EvaluateParameterValue(2)?.ToString();

                    Result = strValue.Replace(replaceValue, replacedWith);
                    break;
                case "substring":
                    // Substring(string, start[, length]) uses a 1-based start like SQL; a null
                    // start gives null, while a null string flows through the null-conditional
                    // calls to a null result.
                    if (function.Expressions.Length < 2 || function.Expressions.Length > 3)
                        throw new CalculationException("Expected at least 2 parameters for Substring-function(string, startIndex, length (optional)). Second parameter must be a valid integer", ExceptionCodes.CalculationException);

                    {
                        string str = EvaluateParameterValue(0)?.ToString();
                        var startsAtExpr = EvaluateParameterValue(1);
                        if (startsAtExpr == null)
                        {
                            Result = null;
                            break;
                        }

                        // Converts the 1-based start to a 0-based index, so start 1 gives 0 and
                        // start 0 gives -1.
                        int? startsAt = Convert.ToInt32(startsAtExpr) - 1;
                        // A start past the end is clamped to the string length so Substring
                        // returns an empty string instead of throwing.
                        if (str != null && startsAt > str.Length)
                            startsAt = str.Length;
                        if (function.Expressions.Length == 2)
                        {
                            // Without a length there is nothing to shorten, so a start of 0 or
                            // below raises an error here.
                            if (startsAt < 0)
                            {
                                throw new CalculationException("startIndex should be greater than zero for Substring", ExceptionCodes.CalculationException);
                            }

                            Result = str?.Substring(startsAt.Value);
                        }
                        else
                        {
                            int length = Convert.ToInt32(EvaluateParameterValue(2));
                            if (startsAt < 0)
                            {
                                // With a length, a start before position 1 shortens the length by
                                // the overshoot like SQL: Substring('abcdef', 0, 3) gives start
                                // -1, length 2, and returns "ab".
                                length = startsAt + length < 0 ? 0 : startsAt.Value + length;
                                startsAt = 0;
                            }

                            // If start plus length reaches the end the rest of the string is
                            // returned: Substring('abcdef', 2, 3) gives "bcd", and
                            // Substring('abcdef', 5, 10) gives "ef".
                            Result = (startsAt + length) < str?.Length ? str?.Substring(startsAt.Value, length) : str?.Substring(startsAt.Value);
                        }
                    }
                    break;
                case "length":
                    // Length counts characters of the value's ToString form, so numbers and dates
                    // are measured as text; null gives null.
                    if (function.Expressions.Length != 1)
                        throw new CalculationException("Expected 1 parameter for Length-function", ExceptionCodes.CalculationException);

                    {
                        var value = EvaluateParameterValue(0);
                        Result = value == null ? null : value.ToString()?.Length;
                    }
                    break;
                case "lpad":
                    // LPad(string, length[, pad]) pads on the left with a space by default; a null
                    // string, length or pad gives null.
                    if (function.Expressions.Length < 2 || function.Expressions.Length > 3)
                        throw new CalculationException("LPad-function requires two or three parameters (string, length[, pad])", ExceptionCodes.CalculationException);

                    {
                        var str = EvaluateParameterValue(0)?.ToString();
                        var lengthObj = EvaluateParameterValue(1);
                        var pad = function.Expressions.Length == 3 ? EvaluateParameterValue(2)?.ToString() : " ";
                        if (str == null || pad == null || lengthObj == null)
                        {
                            Result = null;
                            break;
                        }

                        int length = Convert.ToInt32(lengthObj);
                        // A negative target length gives an empty string before the pad is
                        // checked.
                        if (length < 0)
                        {
                            Result = "";
                            break;
                        }

                        if (pad.Length == 0)
                            throw new CalculationException("LPad-function pad string must not be empty", ExceptionCodes.CalculationException);

                        // If str is longer, truncate it. Otherwise, pad it.
                        if (length <= str.Length)
                        {
                            // A target no longer than the input truncates from the right:
                            // LPad('hello', 2) gives "he".
                            Result = str.Substring(0, length);
                            break;
                        }
                        else
                        {
                            var sb = new StringBuilder();
                            int padLengthNeeded = length - str.Length;
                            // Repeats the pad until it covers the gap and cuts the excess:
                            // LPad('7', 3, '0') gives "007", and LPad('x', 4, 'ab') builds "abab",
                            // keeps "aba", and returns "abax".
                            while (sb.Length < padLengthNeeded)
                            {
                                sb.Append(pad);
                            }
                            // Ensure no extra pad characters if pad wasn't a single char
                            Result = sb.ToString().Substring(0, padLengthNeeded) + str;
                            break;
                        }
                    }
                case "rpad":
                    // RPad mirrors LPad: same argument rules, same null handling and truncation,
                    // but padding is appended on the right.
                    if (function.Expressions.Length < 2 || function.Expressions.Length > 3)
                        throw new CalculationException("RPad-function requires two or three parameters (string, length[, pad])", ExceptionCodes.CalculationException);

                    {
                        var str = EvaluateParameterValue(0)?.ToString();
                        var lengthObj = EvaluateParameterValue(1);
                        var pad = function.Expressions.Length == 3 ? EvaluateParameterValue(2)?.ToString() : " ";
                        if (str == null || pad == null || lengthObj == null)
                        {
                            Result = null;
                            break;
                        }

                        int length = Convert.ToInt32(lengthObj);
                        if (length < 0)
                        {
                            Result = "";
                            break;
                        }

                        if (pad.Length == 0)
                            throw new CalculationException("RPad-function pad string must not be empty", ExceptionCodes.CalculationException);

                        // If str is longer, truncate it. Otherwise, pad it.
                        if (length <= str.Length)
                        {
                            Result = str.Substring(0, length);
                            break;
                        }
                        else
                        {
                            var sb = new StringBuilder(str);
                            // Starts from the input and appends whole pad copies until the target
                            // length is reached, then cuts: RPad('ab', 5, 'xy') builds "abxyxy"
                            // and returns "abxyx".
                            while (sb.Length < length)
                                sb.Append(pad);

                            Result = sb.ToString().Substring(0, length);
                            break;
                        }
                    }
                case "tolower":
                    {
                        if (function.Expressions.Length != 1)
                            throw new CalculationException("Expected 1 parameter for ToLower-function", ExceptionCodes.CalculationException);

                        object value = CurrentContext.EvaluateChildExpression(function.Expressions[0]);

                        // Lower-casing uses invariant culture, so the result does not depend on
                        // the thread's culture.
                        Result = value != null ? value.ToString()?.ToLower(CultureInfo.InvariantCulture) : null;
                        break;
                    }
                case "toupper":
                    {
                        if (function.Expressions.Length != 1)
                            throw new CalculationException("Expected 1 parameter for ToUpper-function", ExceptionCodes.CalculationException);

                        object value = CurrentContext.EvaluateChildExpression(function.Expressions[0]);

                        // Upper-casing uses invariant culture as well; null passes through as
                        // null.
                        Result = value != null ? value.ToString()?.ToUpper(CultureInfo.InvariantCulture) : null;
                        break;
                    }
                case "like":
                    {
                        // Like(string, pattern[, escape]) returns a bool from SQL LIKE matching,
                        // where _ matches one character and % matches any run.
                        if (function.Expressions.Length < 2 || function.Expressions.Length > 3)
                            throw new CalculationException("Like-function has three parameters (string expression, pattern[, escape character])", ExceptionCodes.CalculationException);

                        // Convert.ToString turns a null argument into an empty string, so a null
                        // string or pattern is matched as "" instead of making the result null.
                        string expression = Convert.ToString(CurrentContext.EvaluateChildExpression(function.Expressions[0]));
                        string pattern = Convert.ToString(EvaluateParameterValue(1));
                        // The NUL character stands for no escape when only two arguments are
                        // given; a supplied escape must be exactly one character.
                        string escape = function.Expressions.Length == 3 ? Convert.ToString(EvaluateParameterValue(2)) : "\0";
                        if (escape?.Length != 1)
                            throw new CalculationException("Third parameter of Like-function has to be single character", ExceptionCodes.CalculationException);

                        Result = Like(expression, pattern, escape[0]);
                        break;
                    }
                case "char":
                    {
                        if (function.Expressions.Length != 1)
                            throw new CalculationException("Char-function requires one parameter, number", ExceptionCodes.CalculationException);

                        var numVal = CurrentContext.EvaluateChildExpression(function.Expressions[0]);
                        // Converts a numeric code to a single char; codes outside the char range
                        // cause Convert.ToChar to throw OverflowException.
                        Result = numVal != null ? Convert.ToChar(Convert.ToInt64(numVal)) : null;
                        break;
                    }
                case "unicode":
                    {
                        if (function.Expressions.Length != 1)
                            throw new CalculationException("Unicode-function requires one parameter, number", ExceptionCodes.CalculationException);

                        var value = CurrentContext.EvaluateChildExpression(function.Expressions[0]);
                        if (value == null)
                        {
                            Result = null;
                            break;
                        }

                        var strVal = Convert.ToString(value, CultureInfo.InvariantCulture);
                        // Returns the first UTF-16 code unit as a long, so 'A' gives 65; an empty
                        // string gives null.
                        Result = (strVal?.Length ?? 0) > 0 ? (long)strVal[0] : null;
                        break;
                    }
                case "regexp":
                    {
                        if (function.Expressions.Length != 2)
                            throw new CalculationException("Regexp-function requires two parameters", ExceptionCodes.CalculationException);

                        var expressionObj = CurrentContext.EvaluateChildExpression(function.Expressions[0]);
                        var patternObj = CurrentContext.EvaluateChildExpression(function.Expressions[1]);
                        if (expressionObj == null || patternObj == null)
                        {
                            Result = null;
                            break;
                        }

                        string expression = Convert.ToString(expressionObj, CultureInfo.InvariantCulture);
                        // The pattern is compiled anew on each evaluation, and an invalid pattern
                        // throws from the Regex constructor.
                        Regex regex = new Regex(Convert.ToString(patternObj, CultureInfo.InvariantCulture) ?? "");
                        // IsMatch is not anchored, so the pattern needs only to match somewhere in
                        // the string; add ^ and $ to require a full match.
                        Result = regex.IsMatch(expression ?? "");
                        break;
                    }
                #endregion

                #region array functions
                case "arraycontains":
                    {
                        if (function.Expressions.Length != 2)
                            throw new CalculationException("ArrayContains-function requires two parameters", ExceptionCodes.CalculationException);

                        var value = CurrentContext.EvaluateChildExpression(function.Expressions[0]);
                        var arrValue = CurrentContext.EvaluateChildExpression(function.Expressions[1]);
                        if (arrValue == null)
                        {
                            Result = null;
                            break;
                        }

                        object[] arr = Functions.ConvertToArray(arrValue);

                        Result = arr.Contains(value);
                        break;
                    }
                case "arrayposition":
                    {
                        if (function.Expressions.Length != 2)
                            throw new CalculationException("ArrayPosition-function requires two parameters", ExceptionCodes.CalculationException);

                        var value = CurrentContext.EvaluateChildExpression(function.Expressions[0]);
                        var arrValue = CurrentContext.EvaluateChildExpression(function.Expressions[1]);
                        if (arrValue == null)
                        {
                            Result = null;
                            break;
                        }

                        object[] arr = Functions.ConvertToArray(arrValue);

                        int pos = Array.IndexOf(arr, value);
                        Result = pos == -1 ? null : (long)pos;
                        break;
                    }
                case "arraysize":
                    {
                        if (function.Expressions.Length != 1)
                            throw new CalculationException("ArraySize-function requires one parameter", ExceptionCodes.CalculationException);

                        var value = CurrentContext.EvaluateChildExpression(function.Expressions[0]);
                        if (value == null)
                        {
                            Result = null;
                            break;
                        }

                        object[] arr = Functions.ConvertToArray(value);

                        Result = (long)(arr.Length);
                        break;
                    }
                case "arraydistinct":
                    {
                        if (function.Expressions.Length != 1)
                            throw new CalculationException("ArrayDistinct-function requires one parameter", ExceptionCodes.CalculationException);

                        var value = CurrentContext.EvaluateChildExpression(function.Expressions[0]);
                        if (value == null)
                        {
                            Result = null;
                            break;
                        }

                        object[] arr = Functions.ConvertToArray(value);

                        Result = arr.Distinct().ToArray();
                        break;
                    }
                case "arraycompact":
                    {
                        if (function.Expressions.Length != 1)
                            throw new CalculationException("ArrayCompact-function requires one parameter", ExceptionCodes.CalculationException);

                        var value = CurrentContext.EvaluateChildExpression(function.Expressions[0]);
                        if (value == null)
                        {
                            Result = null;
                            break;
                        }

                        object[] arr = Functions.ConvertToArray(value);

                        // IsNullValue decides what counts as null, so elements it considers null
                        // are removed, not only plain null references.
                        Result = arr.Where(item => !IsNullValue(item)).ToArray();
                        break;
                    }
                case "arrayslice":
                    {
                        if (function.Expressions.Length != 3)
                            throw new CalculationException("ArraySlice-function requires three parameters", ExceptionCodes.CalculationException);

                        var value = CurrentContext.EvaluateChildExpression(function.Expressions[0]);
                        var from = CurrentContext.EvaluateChildExpression(function.Expressions[1]);
                        var until = CurrentContext.EvaluateChildExpression(function.Expressions[2]);
                        if (value == null || from == null || until == null)
                        {
                            Result = null;
                            break;
                        }

                        object[] arr = Functions.ConvertToArray(value);

                        // From is inclusive and until is exclusive; negative values count back
                        // from the end. Slice of [a,b,c,d] with (1, -1) gives [b,c]. A negative
                        // from still below zero after adjustment is treated as 0: (-10, 2)
                        // gives [a,b].
                        int fromInt = Convert.ToInt32(from);
                        int untilInt = Convert.ToInt32(until);
                        if (fromInt < 0)
                        {
                            // A negative from counts back from the end and never goes below zero.
                            fromInt = Math.Max(0, arr.Length + fromInt);
                        }

                        if (untilInt < 0)
                        {
                            // A negative until also counts back from the end but is not clamped,
                            // so on 4 elements until -10 becomes -6 and yields an empty slice
                            // below.
                            untilInt = arr.Length + untilInt;
                        }

                        // Clamping both bounds to the array length lets out-of-range values take
                        // the slice to the end instead of throwing.
                        fromInt = fromInt >= arr.Length ? arr.Length : fromInt;
                        untilInt = untilInt >= arr.Length ? arr.Length : untilInt;
                        // An empty or reversed range gives an empty array, not null.
                        if (fromInt >= untilInt)
                        {
                            Result = Array.Empty<object>();
                            break;
                        }

                        Result = arr.Skip(fromInt).Take(untilInt - fromInt).ToArray();
                        break;
                    }
                case "arrayexcept":
                    // ArrayExcept keeps duplicates as a multiset difference: each element of the
                    // second array cancels one equal element of the first, so [a, a, b] except [a]
                    // gives [a, b].
                    if (function.Expressions.Length != 2)
                        throw new CalculationException("ArrayExcept-function requires two parameters", ExceptionCodes.CalculationException);

                    ProcessArrayFunctionUsingTwoArrays((arr1, arr2) =>
                    {
                        var resultList = new List<object>();
                        var arr2List = arr2.ToList();
                        foreach (var item in arr1)
                        {
                            // List.Remove deletes only the first equal occurrence and reports
                            // whether it found one, which is what limits each cancellation to one
                            // element.
                            if (!arr2List.Remove(item))
                            {
                                resultList.Add(item);
                            }
                        }

                        return resultList.ToArray();
                    });
                    break;
                case "arrayintersect":
                    // ArrayIntersect is a multiset intersection that keeps the order of the first
                    // array: [a, a, b] intersect [a, c] gives [a], and [a, a] intersect [a, a]
                    // gives [a, a].
                    if (function.Expressions.Length != 2)
                        throw new CalculationException("ArrayIntersect-function requires two parameters", ExceptionCodes.CalculationException);

                    ProcessArrayFunctionUsingTwoArrays((arr1, arr2) =>
                    {
                        var resultList = new List<object>();
                        var arr2List = arr2.ToList();
                        foreach (var item in arr1)
                        {
                            if (arr2List.Remove(item))
                            {
                                resultList.Add(item);
                            }
                        }

                        return resultList.ToArray();
                    });
                    break;
                case "arrayconcat":
                    if (function.Expressions.Length != 2)
                        throw new CalculationException("ArrayConcat-function requires two parameters", ExceptionCodes.CalculationException);

                    // Appends the second array to the first, keeping duplicates and order.
                    ProcessArrayFunctionUsingTwoArrays((arr1, arr2) => arr1.Concat(arr2).ToArray());
                    break;
                case "split":
                    {
                        if (function.Expressions.Length != 2)
                            throw new CalculationException("Split-function requires two parameters", ExceptionCodes.CalculationException);

                        var value = EvaluateParameterValue(0);
                        var delimiter = EvaluateParameterValue(1);
                        if (value == null || delimiter == null)
                        {
                            Result = null;
                            break;
                        }

                        string str = Convert.ToString(value);
                        string delim = Convert.ToString(delimiter);

                        // StringSplitOptions.None keeps empty entries, so "a,,b" split on ","
                        // gives ["a", "", "b"].
                        Result = str.Split(new[] { delim }, StringSplitOptions.None);

                        break;
                    }
                case "arraysoverlap":
                    {
                        if (function.Expressions.Length != 2)
                            throw new CalculationException("ArraysOverlap-function requires two parameters", ExceptionCodes.CalculationException);

                        var array1 = EvaluateArrayValueFromParameter(0);

                        if (array1 == null)
                        {
                            Result = null;
                            break;
                        }

                        var array2 = EvaluateArrayValueFromParameter(1);
                        // Membership uses default equality, and two empty arrays give false.
                        Result = array2 == null ? (object)null : array1.Any(item => array2.Contains(item));
                        break;
                    }
                case "arraytostring":
                    {
                        if (function.Expressions.Length != 2)
                            throw new CalculationException("ArrayToString-function requires two parameters", ExceptionCodes.CalculationException);

                        var arr = EvaluateArrayValueFromParameter(0);
                        if (arr == null)
                        {
                            Result = null;
                            break;
                        }

                        var separator = EvaluateParameterValue(1);
                        if (separator == null)
                        {
                            Result = null;
                            break;
                        }

                        // The separator must already be a string; numbers and other types are
                        // rejected instead of converted.
                        if (separator is not string sep)
                            throw new CalculationException("String expected", ExceptionCodes.CalculationException);

                        // string.Join calls ToString on each element and writes null elements as
                        // empty strings.
                        Result = string.Join(sep, arr);
                        break;
                    }
                #endregion


                #region JSON functions

                case "getjsonvalue":
                    // GetJsonValue(json, path) parses JSON text and selects one token with a JSON
                    // path expression.
                    if(function.Expressions.Length != 2)
                        throw new CalculationException("GetJsonValue-function requires two parameters", ExceptionCodes.CalculationException);

                    {
                        string jsonString = Convert.ToString(EvaluateParameterValue(0));
                        string propertyPath = Convert.ToString(EvaluateParameterValue(1));

                        // Null, empty or white-space input gives null, and neither the JSON nor
                        // the path is examined.
                        if (string.IsNullOrWhiteSpace(jsonString) || string.IsNullOrWhiteSpace(propertyPath))
                        {
                            Result = null;
                            break;
                        }

                        // The text is parsed on every evaluation, and malformed JSON throws from
                        // JToken.Parse.
                        Newtonsoft.Json.Linq.JToken jsonToken = Newtonsoft.Json.Linq.JToken.Parse(jsonString);
                        var selectedToken = jsonToken.SelectToken(propertyPath);

                        // The selected token is returned as compact JSON text, and a path that
                        // selects nothing gives null.
                        Result = selectedToken?.ToString(Newtonsoft.Json.Formatting.None);
                        break;
                    }

                #endregion
                default:
                    // Any name not handled above is rejected, so new SQL functions must be added
                    // as cases here.
                    throw new CalculationException($"Unsupported function in SQL expression context: {function.Identifier?.Name}", ExceptionCodes.CalculationException);
            }

            // Runs after every branch that leaves the switch with break, but not after a thrown
            // exception or Coalesce's early return.
            OnLogicalExpressionVisited(function);
        }

        /// <summary>
        /// Function to check if expression is like a certain pattern
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="pattern"></param>
        /// <param name="escapeChar"></param>
        /// <returns></returns>
        private static bool Like(string expression, string pattern, char escapeChar = '\0')
        {
            // The NUL escape stands for no escape: the pattern is regex-escaped, then _ and % are
            // turned into regex wildcards, which works because Regex.Escape leaves both characters
            // as they are.
            if (escapeChar == '\0')
            {
                // \A and \z anchor the whole input, and Singleline lets . match newlines, so %
                // spans line breaks; Like('abc', 'a%') is true and Like('abc', 'b%') is false.
                return new Regex("\\A" + Regex.Escape(pattern).Replace("_", ".").Replace("%", ".*") + "\\z", RegexOptions.Singleline).IsMatch(expression);
            }
            else
            {
                // Capacity is set a third above the pattern length to leave room for escaping and
                // wildcards.
                var sb = new StringBuilder(pattern.Length + pattern.Length / 3);
                sb.Append("\\A");
                // Marks the start of the literal run not yet copied to the regex.
                int prevLoopPos = 0;
                for (int i = 0; i < pattern.Length; i++)
                {
                    char c = pattern[i];
                    // Each special character ends the current literal run, which is regex-escaped
                    // and appended before the special character is handled.
                    if (c == escapeChar || c == '_' || c == '%')
                    {
                        sb.Append(Regex.Escape(pattern.Substring(prevLoopPos, i - prevLoopPos)));
                        prevLoopPos = i + 1;
                        if (c == '_')
                        {
                            sb.Append(".");
                        }
                        else if (c == '%')
                        {
                            sb.Append(".*");
                        }
                        else // escapeChar
                        {
                            // Skips the character after the escape so it is not treated as a
                            // wildcard; it stays at the start of the next literal run. With escape
                            // '!', pattern "10!%" matches only the text "10%".
                            ++i;
                        }
                    }
                }

                // Copies the trailing literal run; an escape character at the end of the pattern
                // leaves nothing here and adds no character.
                if (prevLoopPos < pattern.Length)
                {
                    sb.Append(Regex.Escape(pattern.Substring(prevLoopPos)));
                }

                sb.Append("\\z");
                return new Regex(sb.ToString(), RegexOptions.Singleline).IsMatch(expression);
            }
        }

        private object CalculateColumnValue(string lowerColumnName)
        {
            // Builds a single-argument call holding the lowercase name, so the lookup goes through
            // the parent context's column function and not this visitor's column branch.
            var args = new FunctionArgs(1);
            args.Parameters[0] = new ValueExpression(lowerColumnName, false);
            // A false return means no parent context resolved the column, which is reported as an
            // error; a resolved null value is returned as is.
            if (!CurrentContext.EvaluateFunctionUsingParentContext("column", args, out var val))
                throw new CalculationException($"Unable to get value for column named: {lowerColumnName}", ExceptionCodes.CalculationException);

            return val;
        }
        /// <summary>
        /// Maps the role property names to configured columns; from and to variants prefix the
        /// resolved column name. Names not listed leave Result unchanged.
        /// </summary>
        public override void Visit(Property property)
        {

            // Property names are matched against lowercase literals only, so the name is expected
            // to be lower-cased already.
            switch (property.Name)
            {
                case "caseid":
                    SetColumnRoleValue(ColumnRole.CaseId);
                    break;
                case "eventtype":
                    SetColumnRoleValue(ColumnRole.EventType);
                    break;
                case "fromeventtype":
                    SetColumnRoleValue(ColumnRole.EventType, "from");
                    break;
                case "toeventtype":
                    SetColumnRoleValue(ColumnRole.EventType, "to");
                    break;
                case "timestamp":
                    SetColumnRoleValue(ColumnRole.TimeStamp);
                    break;
                case "fromtimestamp":
                    SetColumnRoleValue(ColumnRole.TimeStamp, "from");
                    break;
                case "totimestamp":
                    SetColumnRoleValue(ColumnRole.TimeStamp, "to");
                    break;
            }
        }

        public override void Visit(SqlExpression sqlExpression)
        {
            if (sqlExpression.Statements != null)
            {
                foreach (var statement in sqlExpression.Statements)
                {
                    statement.Accept(this);
                }
            }
        }

        private void SetColumnRoleValue(ColumnRole columnRole, string prefix = "")
        {
            // Without mappings the role's enum name is used, so TimeStamp with prefix "from"
            // becomes "fromtimestamp"; with mappings the configured name is used, so TimeStamp
            // mapped to "Time" becomes "fromtime". A role missing from the mappings throws
            // KeyNotFoundException.
            var lowerColumnName = _columnRoleMappings == null
                ? prefix + columnRole.ToString().ToLowerInvariant()
                : prefix + _columnRoleMappings[columnRole].ToLowerInvariant();

            var value = CalculateColumnValue(lowerColumnName);
            Result = IsNullValue(value) ? null : value;
        }
    }
}
