/*
 * Exposes a DateTime held as the context root to calculation expressions.
 * RegisterToFunctionLibrary registers two things with the shared FunctionLibrary: properties that
 * read date and time parts, and a Truncate function that rounds the root down to a chosen unit.
 * Each of them reads the root through GetCurrentDateTime. TryParseTimeUnit turns the Truncate
 * argument into a TruncateTimeUnit. It checks the argument against a case-insensitive set of the
 * enum names before it parses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Calc;

namespace Selvano.Utils.Calc.Context
{
    public class DateTimeCalculationContext : BaseContext
    {
        /// <summary>
        /// Units accepted by Truncate. The names, in any letter case, are the strings a caller
        /// passes as the precision argument.
        /// </summary>
        public enum TruncateTimeUnit
        {
            Year,
            HalfYear,
            Quarter,
            Month,
            Week,
            Day,
            Hour,
            Minute,
            Second,
            Millisecond
        }

        public static void RegisterToFunctionLibrary()
        {
            // Component properties return long values taken from the root as it is. Ticks is the
            // one property that converts to UTC first, so two roots that mark the same instant
            // with different Kind values give equal Ticks.
            FunctionLibrary.Instance.RegisterProperties<DateTimeCalculationContext>(
                Property("Year", context => (long)GetCurrentDateTime(context).Year),
                Property("Month", context => (long)GetCurrentDateTime(context).Month),
                Property("Day", context => (long)GetCurrentDateTime(context).Day),
                Property("Hour", context => (long)GetCurrentDateTime(context).Hour),
                Property("Minute", context => (long)GetCurrentDateTime(context).Minute),
                Property("Second", context => (long)GetCurrentDateTime(context).Second),
                Property("Millisecond", context => (long)GetCurrentDateTime(context).Millisecond),
                Property("Ticks", context => GetCurrentDateTime(context).ToUniversalTime().Ticks),
                Property("WeekOfYear", context => ISOWeek.GetWeekOfYear(GetCurrentDateTime(context))),
                Property("unixMilliseconds", context => new DateTimeOffset(GetCurrentDateTime(context)).ToUnixTimeMilliseconds())
            );
            FunctionLibrary.Instance.RegisterFunctions<DateTimeCalculationContext>(
                Function("Truncate", new[] { new FunctionDefinition.ParameterDefinition("precision") }, (context, args) =>
                {
                    // The precision argument is evaluated here. A null result becomes an empty
                    // string, which TryParseTimeUnit rejects.
                    var dateTime = GetCurrentDateTime(context);
                    var timeUnitString = context.EvaluateChildExpression(args.Parameters[0])?.ToString() ?? "";

                    if (!TryParseTimeUnit(timeUnitString, out var timeUnit))
                    {
                        throw new CalculationException($"Invalid time unit: {timeUnitString}");
                    }
                    switch (timeUnit)
                    {
                        case TruncateTimeUnit.Year:
                            // new DateTime(y, m, d) has Kind Unspecified. SpecifyKind puts back
                            // the root's Kind so the result stays comparable with the input.
                            return DateTime.SpecifyKind(new DateTime(dateTime.Year, 1, 1), dateTime.Kind);
                        case TruncateTimeUnit.HalfYear:
                            var firstHalfYearMonth = dateTime.Month < 7 ? 1 : 7;
                            return DateTime.SpecifyKind(new DateTime(dateTime.Year, firstHalfYearMonth, 1), dateTime.Kind);
                        case TruncateTimeUnit.Quarter:
                            // Integer division maps each month to the first month of its quarter.
                            // For example, month 8 gives 3 * ((8 - 1) / 3) + 1 = 3 * 2 + 1 = 7,
                            // which is July.
                            var firstQuarterMonth = 3 * ((dateTime.Month - 1) / 3) + 1;
                            return DateTime.SpecifyKind(new DateTime(dateTime.Year, firstQuarterMonth, 1), dateTime.Kind);
                        case TruncateTimeUnit.Month:
                            return DateTime.SpecifyKind(new DateTime(dateTime.Year, dateTime.Month, 1), dateTime.Kind);
                        case TruncateTimeUnit.Week:
                            var firstWeekDayOffset = dateTime.DayOfWeek == DayOfWeek.Sunday ? 6 : (int)dateTime.DayOfWeek - 1;// assuming week starts on Monday, which is default for fi-FI, not sure if all other languages are compatible.
                            // Stepping back by whole days finds the Monday. A Wednesday (DayOfWeek
                            // 3) steps back 2 days, and a Sunday steps back 6. The year and month
                            // are read from the shifted date, so a week that starts in the
                            // previous month or year truncates correctly.
                            var firstDayOfWeek = dateTime - TimeSpan.FromDays(firstWeekDayOffset);
                            return DateTime.SpecifyKind(new DateTime(firstDayOfWeek.Year, firstDayOfWeek.Month, firstDayOfWeek.Day), dateTime.Kind);
                        case TruncateTimeUnit.Day:
                            return DateTime.SpecifyKind(new DateTime(dateTime.Year, dateTime.Month, dateTime.Day), dateTime.Kind);
                        case TruncateTimeUnit.Hour:
                            // These units keep the date and clear the smaller fields. This
                            // overload takes the Kind directly, so SpecifyKind is not needed.
                            return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, 0, 0, dateTime.Kind);
                        case TruncateTimeUnit.Minute:
                            return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, 0, dateTime.Kind);
                        case TruncateTimeUnit.Second:
                            return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second, dateTime.Kind);
                        case TruncateTimeUnit.Millisecond:
                            return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second, dateTime.Millisecond, dateTime.Kind);
                    }

                    // Reached only if a TruncateTimeUnit member has no case above.
                    throw new CalculationException($"Unsupported time unit: {timeUnitString}");
                })
            );
        }

        /// <summary>
        /// Enum.TryParse alone would also accept numeric strings and comma-separated lists.
        /// Checking against this set first lets through only single names declared in
        /// TruncateTimeUnit, in any letter case.
        /// </summary>
        private static readonly HashSet<string> TimeUnitNames = new HashSet<string>(Enum.GetNames(typeof(TruncateTimeUnit)), StringComparer.OrdinalIgnoreCase);

        public DateTimeCalculationContext(BaseContext parent)
            : base(parent)
        {
        }

        public static BaseContext Create(BaseContext parent)
        {
            return new DateTimeCalculationContext(parent);
        }

        public static bool TryParseTimeUnit(string timeUnitString, out TruncateTimeUnit timeUnit)
        {
            // The out value must be assigned before the early false return, so it defaults to
            // Year. Callers must rely on the returned bool, not on this value.
            timeUnit = TruncateTimeUnit.Year;
            // Surrounding whitespace is ignored, so " month " parses as Month.
            var trimmed = timeUnitString?.Trim() ?? "";
            if (string.IsNullOrEmpty(trimmed) || !TimeUnitNames.Contains(trimmed))
            {
                return false;
            }
            return Enum.TryParse(trimmed, ignoreCase: true, out timeUnit);
        }

        internal static DateTime GetCurrentDateTime(BaseContext context)
        {
            // The root must be a boxed DateTime. Any other root makes this cast throw.
            return (DateTime)context.Root;
        }
    }
}
