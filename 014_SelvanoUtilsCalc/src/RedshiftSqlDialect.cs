/*
 * Maps calculation functions to Amazon Redshift SQL templates, in which {0} and {1} stand for the
 * function's argument expressions. The plural unit functions record a datediff unit on the visitor
 * and pass their argument through unchanged, and durationbetweencolumns reads that unit back. Any
 * other function name falls back to the base dialect.
 */
using System.Linq;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc
{
  /// <summary>
  /// Amazon Redshift SQL dialect.
  /// </summary>
  public class RedshiftSqlDialect : SqlDialect
  {
    protected override string GetDialectName() => "Redshift";

    public static RedshiftSqlDialect Instance { get; } = new RedshiftSqlDialect();

    public override bool AppendFunction(SqlSerializationVisitor visitor, string functionName, Function function, out string template)
    {
      switch (functionName)
      {
        case "durationbetweencolumns": // (date|timestamp, date|timestamp, unit as string): long
          // The unit defaults to 's' when no plural unit case has set CurrentDatePart; after
          // "days" this yields cast(datediff('d', {0}, {1}) as float).
          template = $@"cast(datediff('{visitor.CurrentDatePart ?? "s"}', {{0}}, {{1}}) as float)";
          return true;
        case "concat":
          // Each argument is cast to varchar before the parts are joined with ||, so three
          // arguments give cast({0} as varchar(65535)) || cast({1} as varchar(65535)) || cast({2}
          // as varchar(65535)).
          template = string.Join(" || ", function.Expressions.Select((item, index) => $"cast({{{index}}} as varchar(65535))"));
          return true;
        case "millisecond":
          template = "date_part('ms', {0})";
          return true;
        case "milliseconds":
          // Sets the unit for a later durationbetweencolumns and leaves the argument unchanged;
          // the other plural cases below do the same with their own unit.
          visitor.CurrentDatePart = "ms";
          template = "{0}";
          return true;
        case "second":
          template = "date_part('s', {0})";
          return true;
        case "seconds":
          visitor.CurrentDatePart = "s";
          template = "{0}";
          return true;
        case "minute":
          template = "date_part('m', {0})";
          return true;
        case "minutes":
          visitor.CurrentDatePart = "m";
          template = "{0}";
          return true;
        case "hour":
          template = "date_part('h', {0})";
          return true;
        case "hours":
          visitor.CurrentDatePart = "h";
          template = "{0}";
          return true;
        case "day":
          template = "date_part('d', {0})";
          return true;
        case "days":
          visitor.CurrentDatePart = "d";
          template = "{0}";
          return true;
        case "month":
          template = "date_part('mon', {0})";
          return true;
        case "months":
          visitor.CurrentDatePart = "mon";
          template = "{0}";
          return true;
        case "year":
          template = "date_part('y', {0})";
          return true;
        case "years":
          visitor.CurrentDatePart = "y";
          template = "{0}";
          return true;
        default:
          return base.AppendFunction(visitor, functionName, function, out template);
      }
    }

    public override string EncodeColumnLabel(string label)
    {
      return $"\"{Functions.EscapeString(label)}\"";
    }

    public override string OrderBy(string fields)
    {
      // Appends to the base clause, so the fields "a, b" become "order by a, b NULLS LAST".
      return $"{base.OrderBy(fields)} NULLS LAST";
    }
  }
}
