using System;
using System.Collections.Generic;
using System.Linq;
using Selvano.Utils;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc
{
  /// <summary>
  /// Base class for descriptions of database dialects. Every database vendor has at least one (maybe multiple) custom SQL dialect.
  /// </summary>
  public abstract class SqlDialect
  {
    protected abstract string GetDialectName();
    public abstract string EncodeColumnLabel(string label);
    public string Name => GetDialectName();

    /// <summary>
    /// Gives the corresponding function template and returns true or
    /// returns false to use the default function code.
    /// </summary>
    public virtual bool AppendFunction(SqlSerializationVisitor visitor, string functionName, Function function, out string template)
    {
      switch (functionName)
      {
        case "coalesce":
          // Produces numbered placeholders, one per argument; with three arguments this gives
          // "coalesce({0}, {1}, {2})".
          template = "coalesce(" + string.Join(", ", function.Expressions.Select((item, index) => $"{{{index}}}")) + ")";
          return true;
        case "concat":
          // Default concatenation joins arguments with "+", for example "{0} + {1}"; dialects that
          // concatenate differently override this case.
          template = string.Join(" + ", function.Expressions.Select((item, index) => $"{{{index}}}"));
          return true;
        default:
          // An empty template together with false tells the caller to emit its own default
          // function code.
          template = "";
          return false;
      }
    }

    public string GetAsCommaSeparatedListOfIdentifiers(object columnLabels)
    {
      return SqlUtils.GetAsCommaSeparatedListOfIdentifiers(columnLabels, EncodeColumnLabel);
    }

    /// <summary>
    /// Formats the given text according to the SQL dialect. Simple implementation wraps text in tags as shown below:
    /// 'order by fields'
    /// </summary>
    /// <param name="fields">Collection of columns or expressions to be included into the formatted text as comma separated list.</param>
    public virtual string OrderBy(string fields)
    {
      return $"order by {fields}";
    }

    /// <summary>
    /// Defines how to present the given join conditions. Simple implementation does following:
    /// When type is Inner: [first table].[column label without quotes] = [second table].[column label without quotes]
    /// When type is Left: (([first table].[column label without quotes] = [second table].[column label without quotes]) or (([first table].[column label without quotes] is null) and ([second table].[column label without quotes] is null)))
    /// </summary>
    /// <remarks>
    /// > In an inner join you're selecting only the records which match in both tables. So, if ID field in TableA has 1, 2, 3, 4 and B has 3, 4, 5, 6, the result will return only 3 and 4.
    /// > In left join you'll get all the rows from table A and only those rows from table B which match with the table A.
    /// > In a full outer join you'll get all the records from both tables irrespective of whether they match or not.
    /// </remarks>
    /// <returns>Formatted join conditions</returns>
    public virtual string GetJoinConditions(JoinType type, IEnumerable<Tuple<Tuple<string, string>, Tuple<string, string>>> columns)
    {
      switch (type)
      {
        case JoinType.Left:
          return string.Join(" and ", columns.Select(item =>
          {
            // Both the table name and the column name go through EncodeColumnLabel, so each part
            // gets the dialect's quoting.
            string firstTable = $"{EncodeColumnLabel(item.Item1.Item1)}.{EncodeColumnLabel(item.Item1.Item2)}",
                   secondTable = $"{EncodeColumnLabel(item.Item2.Item1)}.{EncodeColumnLabel(item.Item2.Item2)}";

            // The extra null check lets two null keys count as matching, which plain equality
            // never does in SQL.
            return $"(({firstTable} = {secondTable}) or (({firstTable} is null) and ({secondTable} is null)))";
          }));
        default:
          return string.Join(" and ", columns.Select(item => $"({EncodeColumnLabel(item.Item1.Item1)}.{EncodeColumnLabel(item.Item1.Item2)} = {EncodeColumnLabel(item.Item2.Item1)}.{EncodeColumnLabel(item.Item2.Item2)})"));
      }
    }

    public string GetSamplingQuery(string commonTableExpressions, string fromTable, long sampleSize)
    {
      // This is not virtual, so every dialect gets the random()/limit form. commonTableExpressions
      // is inserted directly before "select" and must carry its own trailing separator.
      return $"{commonTableExpressions}select \r\n  *\r\nfrom\r\n  {fromTable}\r\norder by random()\r\nlimit {sampleSize}";
    }

    /// <summary>
    /// The base form puts "top N" right after "select" and leaves limitPart empty; callers must
    /// place both parts, since a dialect may fill either one.
    /// </summary>
    public virtual void ApplyTopNRows(long? maxNumberOfRows, out string topPart, out string limitPart)
    {
      if (!maxNumberOfRows.HasValue)
      {
        topPart = "";
        limitPart = "";
      }
      else
      {
        topPart = $"top {maxNumberOfRows}\r\n  ";
        limitPart = "";
      }
    }

    public virtual string GetListAggregationTemplate(string[] orderColumns, string separator)
    {
      // A null array omits the ordering clause, but an empty array still produces "within group
      // (order by )".
      if (orderColumns == null)
        return $"listagg({{0}},'{separator}')";

      // The separator is placed inside single quotes unescaped, so a separator containing a quote
      // breaks the literal.
      return $"listagg({{0}},'{separator}') within group (order by {GetAsCommaSeparatedListOfIdentifiers(orderColumns)})";
    }
  }
}
