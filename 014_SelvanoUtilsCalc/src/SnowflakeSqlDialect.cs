/*
 * Maps calculation functions to Snowflake SQL templates and quotes column labels, falling back to
 * the base dialect for any other function name.
 */
using System.Linq;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc
{
  /// <summary>
  /// Snowflake SQL dialect.
  /// </summary>
  public class SnowflakeSqlDialect : SqlDialect
  {
    protected override string GetDialectName() => "Snowflake";

    public static SnowflakeSqlDialect Instance { get; } = new SnowflakeSqlDialect();

    public override bool AppendFunction(SqlSerializationVisitor visitor, string functionName, Function function, out string template)
    {
      switch (functionName)
      {
        case "durationbetweencolumns": // (date|timestamp, date|timestamp, unit as string): long
          // Ignores CurrentDatePart, so the result is always a count of seconds, second argument
          // minus first.
          template = $@"(date_part('epoch_second', {{1}}) - date_part('epoch_second', {{0}}))";
          return true;
        case "month":
          template = "month({0})";
          return true;
        case "concat":
          // Uses Snowflake's concat function instead of the base dialect's + chain; two arguments
          // give concat({0}, {1}).
          template = "concat(" + string.Join(", ", function.Expressions.Select((item, index) => $"{{{index}}}")) + ")";
          return true;
        default:
          return base.AppendFunction(visitor, functionName, function, out template);
      }
    }

    public override string EncodeColumnLabel(string label)
    {
      // Labels are emitted as quoted identifiers, with embedded double quotes doubled.
      return "\"" + label.Replace("\"", "\"\"") + "\"";
    }
  }
}
