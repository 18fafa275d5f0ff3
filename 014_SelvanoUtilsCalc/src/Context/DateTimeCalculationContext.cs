/*
 * Exposes a DateTime held as the context root to expressions. Registration adds read-only
 * properties for its components and a Truncate function that rounds the value down to a chosen
 * unit. Every registered lambda reads the value through GetDateTime, which casts the context's
 * Root, so the root must be a DateTime whenever these members are evaluated.
 * RegisterToFunctionLibrary has to run before expressions can use these names, and Create builds
 * the context under a parent.
 */
using System;

namespace Selvano.Utils.Calc.Context
{
  public class DateTimeCalculationContext : BaseContext
  {
    #region RegisterToFunctionLibrary

    /// <summary>
    /// Entries are keyed by this context type in the shared FunctionLibrary.Instance. Ticks is
    /// taken after ToUniversalTime, so a Local or Unspecified value is shifted by the machine's
    /// local offset before counting.
    /// </summary>
    public static void RegisterToFunctionLibrary()
    {
      FunctionLibrary.Instance
        .RegisterProperties(
          new BuiltInProperty(typeof(DateTimeCalculationContext), "Year", (context) => GetDateTime(context).Year),
          new BuiltInProperty(typeof(DateTimeCalculationContext), "Month", (context) => GetDateTime(context).Month),
          new BuiltInProperty(typeof(DateTimeCalculationContext), "Day", (context) => GetDateTime(context).Day),
          new BuiltInProperty(typeof(DateTimeCalculationContext), "Hour", (context) => GetDateTime(context).Hour),
          new BuiltInProperty(typeof(DateTimeCalculationContext), "Minute", (context) => GetDateTime(context).Minute),
          new BuiltInProperty(typeof(DateTimeCalculationContext), "Second", (context) => GetDateTime(context).Second),
          new BuiltInProperty(typeof(DateTimeCalculationContext), "Millisecond", (context) => GetDateTime(context).Millisecond),
          new BuiltInProperty(typeof(DateTimeCalculationContext), "Ticks", (context) => GetDateTime(context).ToUniversalTime().Ticks)
        )
        .RegisterFunctions(
          new BuiltInFunction(
            functionType: typeof(DateTimeCalculationContext),
            functionName: "Truncate",
            parameters: new[] { new FunctionDefinition.ParameterDefinition("precision", true) },
            function: (context, args) => {
              var v = GetDateTime(context);
              // The precision argument is evaluated and turned into text. A null result becomes an
              // empty string below, which Enum.Parse rejects.
              var precisionText = context.EvaluateChildExpression(args.Parameters[0])?.ToString();
              object timeUnitObj;
              try
              {
                // Matching ignores case, so "year" and "YEAR" both select Year. Any parse failure
                // is reported as a CalculationException.
                timeUnitObj = Enum.Parse(typeof(TruncateTimeUnit), precisionText ?? "", true);
              }
              catch (Exception)
              {
                throw new CalculationException($"Invalid time unit: {precisionText}");
              }

              // Enum.Parse also accepts numeric text, so "99" parses to an undefined value. This
              // check rejects it, while "2" still selects Month.
              if (!Enum.IsDefined(typeof(TruncateTimeUnit), timeUnitObj))
              {
                throw new CalculationException($"Invalid time unit: {precisionText}");
              }
              var timeUnit = (TruncateTimeUnit)timeUnitObj;
              switch (timeUnit)
              {
                case TruncateTimeUnit.Year:
                  return DateTime.SpecifyKind(new DateTime(v.Year, 1, 1), v.Kind);
                case TruncateTimeUnit.Quarter:
                  // Maps a month to the first month of its quarter. For May: 3 * ((5 - 1) / 3) + 1
                  // = 4. For December: 3 * (11 / 3) + 1 = 10.
                  var quarterMonth = 3 * ((v.Month - 1) / 3) + 1;
                  return DateTime.SpecifyKind(new DateTime(v.Year, quarterMonth, 1), v.Kind);
                case TruncateTimeUnit.Month:
                  return DateTime.SpecifyKind(new DateTime(v.Year, v.Month, 1), v.Kind);
                case TruncateTimeUnit.Week:
                  // Weeks start on Monday. Sunday steps back 6 days and any other day steps back
                  // DayOfWeek - 1, so Wednesday (3) steps back 2.
                  var offsetDays = v.DayOfWeek == DayOfWeek.Sunday ? 6 : (int)v.DayOfWeek - 1;
                  var dateWeekRounded = v - TimeSpan.FromDays(offsetDays);
                  // Rebuilding from year, month and day drops the time of day left over after
                  // subtracting the offset.
                  return DateTime.SpecifyKind(new DateTime(dateWeekRounded.Year, dateWeekRounded.Month, dateWeekRounded.Day), v.Kind);
                case TruncateTimeUnit.Day:
                  // Truncated values keep the input's Kind.
                  return DateTime.SpecifyKind(new DateTime(v.Year, v.Month, v.Day), v.Kind);
                case TruncateTimeUnit.Hour:
                  // The constructor that takes a Kind keeps the input's Kind directly. Smaller
                  // parts, including milliseconds, become zero.
                  return new DateTime(v.Year, v.Month, v.Day, v.Hour, 0, 0, v.Kind);
                case TruncateTimeUnit.Minute:
                  return new DateTime(v.Year, v.Month, v.Day, v.Hour, v.Minute, 0, v.Kind);
                case TruncateTimeUnit.Second:
                  return new DateTime(v.Year, v.Month, v.Day, v.Hour, v.Minute, v.Second, v.Kind);
                default:
                  throw new CalculationException($"Unsupported time unit: {precisionText}");
              }
            })
        );
    }

    #endregion

    #region Constructor

    public DateTimeCalculationContext(BaseContext parent) : base(parent)
    {
    }

    #endregion

    #region Factory method

    public static BaseContext Create(BaseContext parent)
    {
      return new DateTimeCalculationContext(parent);
    }

    #endregion

    #region Helpers

    internal static DateTime GetDateTime(BaseContext context)
    {
      return (DateTime)context.Root;
    }

    private enum TruncateTimeUnit
    {
      Year, Quarter, Month, Week, Day, Hour, Minute, Second
    }

    #endregion
  }
}
