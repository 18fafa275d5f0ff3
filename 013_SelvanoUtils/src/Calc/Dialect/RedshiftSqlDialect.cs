/*
 * Generates Redshift-specific SQL for the calculation engine by overriding the base dialect. It
 * turns engine functions into SQL templates with numbered placeholders, builds TOP and
 * LIMIT/OFFSET clauses, maps engine column types to Redshift types and back, renders literals, and
 * recognises missing-object errors. GetColumnsForQuery gets a query's columns through
 * GetColumnDataTypesFromExternalSystem: it creates a temporary view, reads that view's definition
 * from pg_table_def, then drops the view, all on the same operation. Function names not handled
 * here fall through to the base dialect.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.Linq;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc.Dialect
{
  public class RedshiftSqlDialect : SqlDialect
  {
    /// <summary>
    /// Shared instance; the class holds no instance fields of its own.
    /// </summary>
    public static RedshiftSqlDialect Instance { get; } = new RedshiftSqlDialect();

    protected override string GetDialectName()
    {
      return "Redshift";
    }

    public override uint DateDiffFirstDayOfWeekDefaultOffset { get { return 6u; } }

    /// <summary>
    /// Each template uses {n} for the nth argument expression, and a true result means a template
    /// was produced.
    /// </summary>
    public override bool AppendFunction(SqlSerializationVisitor visitor, string functionName, Function function, out string template)
    {
      switch (functionName)
      {
        // Each operand is cast to varchar before joining with " || ", so every argument is treated
        // as text; index becomes the placeholder number, e.g. two arguments give {0} and {1}.
        case "concat": template = string.Join(" || ", function.Expressions.Select((item, index) => $"cast({{{index}}} as varchar(65535))")); return true;
        // The scale is the second argument if given, otherwise 0, so round(x) gives round(cast({0}
        // as float), 0); any arguments after the second are ignored.
        case "round": if (function.Expressions.Length < 1) throw new CalculationException("Round-function requires at least one parameter.", ExceptionCodes.CalculationException); var scale = function.Expressions.Length > 1 ? "{1}" : "0"; template = $"round(cast({{0}} as float), {scale})"; return true;
        case "truncatedate":
          {
            // The unit must be a value expression in the second position. It is lowercased before
            // it is parsed, and the same lowercased text is put into the SQL.
            if (!(function.Expressions.Length >= 2 && function.Expressions[1] is IValueExpression dateValue))
              throw new CalculationException("TruncateDate-function requires two parameters. The second parameter must be a valid date part.", ExceptionCodes.CalculationException);
            var timeUnitAsString = Convert.ToString(dateValue.Value).ToLower();
            if (DateTimeCalculationContext.TryParseTimeUnit(timeUnitAsString, out var timeUnit) == false)
              throw new CalculationException($"Invalid time unit: {timeUnitAsString}", ExceptionCodes.CalculationException);

            // date_trunc has no half-year unit, so the code truncates to the year and then adds 0
            // or 6 months. A timestamp in month 8 gives the year start plus 6 months, which is the
            // first day of month 7.
            if (timeUnit == DateTimeCalculationContext.TruncateTimeUnit.HalfYear)
            {
              template = "dateadd('month', (case when datepart('month', cast({0} as timestamp)) < 7 then 0 else 6 end), date_trunc('year', cast({0} as timestamp)))";
              return true;
            }

            // Any unit that TryParseTimeUnit accepts is put into date_trunc as the lowercased
            // string.
            template = $"date_trunc('{timeUnitAsString}', cast({{0}} as timestamp))";
            return true;
          }
        case "dateadd":
          {
            if (!(function.Expressions.Length >= 3 && function.Expressions[0] is IValueExpression dateValue))
              throw new CalculationException("DateAdd function requires 3 parameters. The first parameter must be a valid date part.", ExceptionCodes.CalculationException);
            // Unlike truncatedate, the unit is not lowercased, so it is put into the SQL exactly
            // as given.
            var timeUnitAsString = Convert.ToString(dateValue.Value);
            if (DateTimeCalculationContext.TryParseTimeUnit(timeUnitAsString, out var timeUnit) == false)
              throw new CalculationException($"Invalid time unit: {timeUnitAsString}", ExceptionCodes.CalculationException);

            // A null count becomes 0, and trunc cuts fractions toward zero before the cast to
            // bigint, so 2.7 adds 2 units.
            template = $"dateadd('{timeUnitAsString}', cast(trunc(coalesce({{1}},0)) as bigint), cast({{2}} as timestamp))";
            return true;
          }
        case "substring":
          {
            // The function needs two or three arguments. Start and the optional length are cast to
            // int.
            if (function.Expressions.Length < 2 || function.Expressions.Length > 3)
            {
              throw new CalculationException("Substring-function requires at least two parameters (string, startIndex, length (optional)). Second parameter must be a valid integer", ExceptionCodes.CalculationException);
            }
            template = function.Expressions.Length == 3
              ? $"substring({{0}}, cast({{1}} as int), cast({{2}} as int))"
              : $"substring({{0}}, cast({{1}} as int))";
            return true;
          }
        default: return base.AppendFunction(visitor, functionName, function, out template);
      }
    }

    public override void ApplyLimits(long? skip, long? take, bool isOrdered, out string topPart, out string limitPart)
    {
      // Lifted comparisons with null are false, so each range check below only applies when that
      // value is present.
      if (skip == null && take == null)
      {
        topPart = "";
        limitPart = "";
      }
      else if (skip < 0 || skip > int.MaxValue)
        throw new CalculationException($"offset value out of range: {skip}. Value must be positive integer. Maximum value is {int.MaxValue}", ExceptionCodes.CalculationException);
      else if (take < 0 || take > int.MaxValue)
        throw new CalculationException($"limit value out of range: {take}. Value must be positive integer. Maximum value is {int.MaxValue}", ExceptionCodes.CalculationException);
      else if (skip == null)
      {
        // Only take is set, so a TOP clause goes before the select list. The trailing newline and
        // indent are part of that text.
        topPart = $"top {take}\r\n  ";
        limitPart = "";
      }
      else
      {
        topPart = "";
        // skip 10 with take 5 gives "limit 5 offset 10". skip 10 with no take gives "limit all
        // offset 10".
        limitPart = $"{(take != null ? $"\r\nlimit {take}" : "\r\nlimit all")} offset {skip}";
      }
    }

    public override string GetColumnTypeAsString(ColumnDataTypeConfiguration type)
    {
      // A null configuration falls back to DefaultColumnDataType.
      var typeInPa = type?.TypeInPa ?? DefaultColumnDataType;
      switch (typeInPa)
      {
        case ColumnDataType.Integer: return "bigint";
        case ColumnDataType.Boolean: return "boolean";
        case ColumnDataType.Float: return "float";
        case ColumnDataType.DateTime: return "timestamp";
        case ColumnDataType.Duration: return "bigint";
        // Every other type, including String, maps to the widest varchar.
        default: return "varchar(65535)";
      }
    }

    public override ICollection<KeyValuePair<string, ColumnDataTypeConfiguration>> GetColumnsForQuery(DbOperation operation, string query)
    {
      //Redshift will not return any columns as schema # so these needs to be emulated by creating view and querying the view columns

      var viewName = "#" + Functions.GetVariableName("view");
      // The view name starts with #, and the query is wrapped so that Redshift reports its columns
      // as those of a table.
      operation.ExecuteNonQuery($"create view {EncodeTableName(viewName)} as ({query})");
      var result = GetColumnDataTypesFromExternalSystem(operation, new DataSourceTableReference { TableName = viewName });
      operation.ExecuteNonQuery($"drop view {EncodeTableName(viewName)}");
      return result;
    }

    public override IList<KeyValuePair<string, ColumnDataTypeConfiguration>> GetColumnDataTypesFromExternalSystem(DbOperation operation, DataSourceTableReference tableRef)
    {
      // The table name is escaped and matched against tablename. Columns come back in the order
      // the reader returns them.
      return operation.ExecuteReader($@"select ""column"", ""type"" from pg_table_def where ""tablename"" = '{Functions.EscapeString(tableRef.TableName)}'", reader =>
      {
        var columns = new List<KeyValuePair<string, ColumnDataTypeConfiguration>>();
        while (reader.Read())
        {
          var name = Convert.ToString(reader.GetValue(0), CultureInfo.InvariantCulture);
          var type = Convert.ToString(reader.GetValue(1), CultureInfo.InvariantCulture)?.ToLower();

          if (!string.IsNullOrEmpty(type))
          {
            // Any type parameters are stripped, so numeric(18,2) becomes numeric and character
            // varying(256) becomes character varying. The latter falls to String.
            type = type.Split('(')[0];

            ColumnDataType columnDataType;
            switch (type)
            {
              case "smallint":
              case "int2":
              case "int4":
              case "int8":
              case "integer":
              case "int":
              case "bigint":
                columnDataType = ColumnDataType.Integer;
                break;
              case "real":
              case "numeric":
              case "decimal":
              case "float4":
              case "float8":
              case "float":
              case "double precision":
                columnDataType = ColumnDataType.Float;
                break;
              case "boolean":
                columnDataType = ColumnDataType.Boolean;
                break;
              case "timestamp":
              case "timestamptz":
              case "timestamp without time zone":
                columnDataType = ColumnDataType.DateTime;
                break;
              // Types not listed here, such as date or char, become String.
              default:
                columnDataType = ColumnDataType.String;
                break;
            }

            // The stripped, lowercased type name is kept as the native type. Rows with an empty or
            // null type were skipped above.
            columns.Add(new KeyValuePair<string, ColumnDataTypeConfiguration>(name, new ColumnDataTypeConfiguration(columnDataType, nativeTypeName: type)));
          }
        }

        return columns;
      });
    }

    public override string GetLiteral(object value, ColumnDataTypeConfiguration dataType)
    {
      // Variant is rejected before the null check, so even a null Variant value throws.
      if (dataType?.TypeInPa == ColumnDataType.Variant)
        throw new CalculationException($"Unsupported data type: {dataType} for dialect: {Name}", ExceptionCodes.CalculationException);

      if (value == null)
        return "null";

      var literal = Functions.ConvertValueToStringForDatabase(value, dataType, SupportsBooleanLiterals);

      // Only string-like values need quoting. Other values use the converted text as it is.
      if (!IsStringLiteral(value, dataType))
        return literal;

      // Quotes and backslashes are doubled, so it's becomes it''s.
      literal = literal.Replace("'", "''").Replace("\\", "\\\\");

      var length = literal.Length;
      // Each NUL character splits the literal into a concatenation with CHR(0). The length check
      // detects whether any NUL was replaced, so a\0b becomes ('a'||CHR(0)||'b').
      literal = literal.Replace("\0", "'||CHR(0)||'");
      if (length != literal.Length) //Redshift cannot have CHAR(0) after string so the string needs to be surrounded with round brackets
      {
        return $"('{literal}')";
      }
      return $"'{literal}'";
    }

    protected override string GetSqlTemplateForCast(ColumnDataTypeConfiguration dataType)
    {
      // A Boolean cast goes through the integer type first, giving cast(cast({0} as bigint) as
      // boolean).
      if (dataType?.TypeInPa != ColumnDataType.Boolean)
        return $"cast({{0}} as {GetColumnTypeAsString(dataType)})";
      else return $"cast(cast({{0}} as {GetColumnTypeAsString(ColumnDataTypeConfiguration.Integer)}) as {GetColumnTypeAsString(dataType)})";
    }

    public override bool CheckIfInvalidObjectError(Exception exception)
    {
      // Only an ODBC exception whose first error has SQLSTATE 42P01 counts. 42P01 is the
      // PostgreSQL code for an undefined table.
      return exception is OdbcException ex && ex.Errors.Count > 0 && string.Equals(ex.Errors[0].SQLState, "42P01", StringComparison.OrdinalIgnoreCase);
    }
  }
}
