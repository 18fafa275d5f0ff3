/*
 * Maps calculation functions to Spark SQL templates and quotes labels with backticks. It moves row
 * limits into a trailing limit clause and builds ordered list aggregation from collect_list.
 * durationbetweencolumns picks its expression from the unit that the days, months or years cases
 * store on the visitor.
 */
using System.Linq;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc
{
  /// <summary>
  /// Spark SQL dialect.
  /// </summary>
  public class SparkSqlDialect : SqlDialect
  {
    protected override string GetDialectName() => "SparkSql";

    public static SparkSqlDialect Instance { get; } = new SparkSqlDialect();

    public override bool AppendFunction(SqlSerializationVisitor visitor, string functionName, Function function, out string template)
    {
      switch (functionName)
      {
        case "durationbetweencolumns": // (date|timestamp, date|timestamp, unit as string): long
          // The unit "d" gives whole days and "mon" gives whole months. "y" divides the months by
          // 12 before the int cast, so 14 months becomes 1. Any other or unset unit falls back to
          // a difference in seconds.
          switch (visitor.CurrentDatePart)
          {
            case "d":
              template = "datediff({1}, {0})";
              return true;
            case "mon":
              template = "cast(months_between({1}, {0}) as int)";
              return true;
            case "y":
              template = "cast((months_between({1}, {0}) / 12) as int)";
              return true;
            default:
              template = "(unix_timestamp({1}) - unix_timestamp({0}))";
              return true;
          }
        case "millisecond":
          // The millisecond functions throw rather than return false, so they never reach the base
          // dialect.
          throw new CalculationException("millisecond-function is not supported in Spark");
        case "milliseconds":
          throw new CalculationException("millisecond-function is not supported in Spark");
        case "second":
          template = "second({0})";
          return true;
        case "seconds":
          template = "{0}";
          return true;
        case "minute":
          template = "minute({0})";
          return true;
        case "minutes":
          // Unlike days, months and years, the seconds, minutes and hours cases set no unit;
          // minutes and hours divide the argument instead, so 125 / 60 rounds to 2.
          template = "round({0} / 60, 0)";
          return true;
        case "hour":
          template = "hour({0})";
          return true;
        case "hours":
          template = "round({0} / 3600, 0)";
          return true;
        case "day":
          template = "dayofmonth({0})";
          return true;
        case "days":
          visitor.CurrentDatePart = "d";
          template = "{0}";
          return true;
        case "month":
          template = "month({0})";
          return true;
        case "months":
          visitor.CurrentDatePart = "mon";
          template = "{0}";
          return true;
        case "year":
          template = "year({0})";
          return true;
        case "years":
          visitor.CurrentDatePart = "y";
          template = "{0}";
          return true;
        case "concat":
          template = "concat(" + string.Join(", ", function.Expressions.Select((item, index) => $"{{{index}}}")) + ")";
          return true;
        default:
          return base.AppendFunction(visitor, functionName, function, out template);
      }
    }

    public override void ApplyTopNRows(long? maxNumberOfRows, out string topPart, out string limitPart)
    {
      if (!maxNumberOfRows.HasValue)
      {
        topPart = "";
        limitPart = "";
      }
      else
      {
        topPart = "";
        // Leaves the top prefix empty and puts the row cap after the query, so 100 yields a line
        // break followed by "limit 100".
        limitPart = $"\r\nlimit {maxNumberOfRows}";
      }
    }

    public override string EncodeColumnLabel(string label)
    {
      return $"`{Functions.EscapeString(label)}`";
    }

    public override string GetListAggregationTemplate(string[] orderColumns, string separator)
    {
      // Unlike in the base dialect, an empty array is handled the same way as null and gives an
      // unordered list.
      if (orderColumns == null || orderColumns.Length == 0)
        return "concat_ws('" + separator + "', collect_list({0}))";

      // Structs sort by their fields in order, so the order columns decide the sequence before
      // each struct is mapped back to its value field.
      return "concat_ws('" + separator + "', transform(sort_array(collect_list(named_struct('k', struct(" + GetAsCommaSeparatedListOfIdentifiers(orderColumns) + "), 'v', {0}))), x -> x.v))";
    }
  }
}
