/*
 * Registers the built-in functions that turn calculation expressions into PySpark DataFrame code.
 * Each function takes the SparkDataFrame at the context root through lg and evaluates its
 * arguments as child expressions. It then appends a Python method-call fragment with AddSubScript
 * and returns the resulting data frame, so calls chain into one script. Collect and ToString run
 * the accumulated script. Join also emits Python preamble code that renames clashing right-hand
 * columns, and Create builds the context in which these functions are evaluated.
 */
using Selvano.Utils.Calc.Domain;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Policy;
using System.Text;

namespace Selvano.Utils.Calc.Context
{
    /// <summary>
    /// Context for the Spark functions; its Root must be a SparkDataFrame, because every function
    /// reads it through lg.
    /// </summary>
    public class SparkDataFrameCalculationContext : BaseContext
    {
        /// <summary>
        /// Each BuiltInFunction is keyed on this context type and has a name, parameter definitions
        /// (null when it takes none) and a lambda receiving the context and the unevaluated
        /// argument nodes.
        /// </summary>
        public static void RegisterToFunctionLibrary()
        {
            FunctionLibrary.Instance.RegisterFunctions<SparkDataFrameCalculationContext>(new BuiltInFunction(typeof(SparkDataFrameCalculationContext), "Collect", null,
               (context, args) =>
               {
                   // Runs the script built so far and returns the outcome as a data frame;
                   // ToString below returns it as text instead.
                   return lg(context).RunAndGetResultAsDataFrame();
               }
            ), new BuiltInFunction(typeof(SparkDataFrameCalculationContext), "ToString", null,
               (context, args) =>
               {
                   return lg(context).RunAndGetResultAsString();
               }
            ), new BuiltInFunction(typeof(SparkDataFrameCalculationContext), "GroupBy", new[] {
              new FunctionDefinition.ParameterDefinition("columnId", true) },
              (context, args) =>
              {
                  var df = lg(context);
                  // The argument may be a single column name or an array; the helper renders
                  // either form as the groupBy argument.
                  var columnIds = context.EvaluateChildExpression(args.Parameters[0]);
                  return df.AddSubScript($"groupBy({PythonUtils.GetAsPythonStringOrArrayOfStrings(columnIds)})");
              }
            ), new BuiltInFunction(typeof(SparkDataFrameCalculationContext), "Aggregate", new[] {
              new FunctionDefinition.ParameterDefinition("columns", true),
              new FunctionDefinition.ParameterDefinition("aggregationExpressions", true) },
              (context, args) =>
              {
                  var df = lg(context);
                  // The first argument becomes an ordered dictionary from output alias to source
                  // column, whose keys fill aggregationsList; the second supplies one aggregation
                  // name per key, matched by position.
                  var cols = context.EvaluateChildExpression(args.Parameters[0]);
                  var columnsArr = Functions.ExtractLabels(context.EvaluateChildExpression(args.Parameters[1]));

                  var aggregationsList = new List<object>();
                  var aggregationsDict = Functions.ConvertToObjectDictionary(cols, true, true, ref aggregationsList);

                  // Names and keys are paired by index, so differing counts would misalign them or
                  // overrun the array.
                  if(columnsArr.Length != aggregationsList.Count)
                  {
                      throw new CalculationException("The number of elements given in the first and second parameter must be equal!");
                  }

                  var sb = new StringBuilder();
                  for(int i = 0; i < columnsArr.Length; i++)
                  {
                      var aggregationComputation = columnsArr[i];
                      var aggregationRowKey = aggregationsList[i];
                      var column = aggregationsDict[aggregationsList[i]];
                      // Separates the aggregation terms with commas, but not before the first one.
                      if(sb.Length > 0)
                      {
                          sb.Append(",");
                      }

                      string p;

                      // Matching is case-insensitive; a null or unknown name reaches the default
                      // branch and throws.
                      switch (aggregationComputation?.ToLower())
                      {
                          // Gives the span in seconds between the latest and earliest timestamps
                          // in the column.
                          case "datetimerange": p = "(F.unix_timestamp(F.max(\"{0}\")) - F.unix_timestamp(F.min(\"{0}\")))"; break;
                          case "average": p = "F.avg(\"{0}\")"; break;
                          case "median": p = "F.approx_percentile(\"{0}\", 0.5)"; break;
                          case "min": p = "F.min(\"{0}\")"; break;
                          case "max": p = "F.max(\"{0}\")"; break;
                          case "sum": p = "F.sum(\"{0}\")"; break;
                          // Counts rows with a literal 1, so the column name is not used.
                          case "count": p = "F.count(F.lit(1))"; break;
                          default: throw new CalculationException($"Unsupported spark aggregation function {aggregationComputation}");
                      }

                      // The escaped column replaces {0}; when the dictionary value is null the key
                      // itself is the column. Example: key "avgPrice" mapped to "price" with
                      // "Average" gives F.avg("price").alias("avgPrice").
                      sb.Append(string.Format(p, PythonUtils.EscapeString(Convert.ToString(column !=  null ? column : aggregationRowKey, CultureInfo.InvariantCulture))));
                      sb.Append(string.Format(".alias(\"" + PythonUtils.EscapeString(Convert.ToString(aggregationRowKey, CultureInfo.InvariantCulture)) + "\")"));
                  }

                  // For example, agg(F.min("a").alias("a"),F.count(F.lit(1)).alias("n")).
                  return df.AddSubScript(string.Format("agg({0})", sb));
              }
            ), new BuiltInFunction(typeof(SparkDataFrameCalculationContext), "WithExpressionColumn", new[] {
              new FunctionDefinition.ParameterDefinition("columnId", true),
              new FunctionDefinition.ParameterDefinition("expression", true) },
              (context, args) =>
              {
                  var df = lg(context);
                  // The visitor walks the SparkExpression tree and leaves its Python rendering in
                  // Result.
                  var ser = new PythonSerializationVisitor(context, null);
                  var columnId = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0]));
                  // The expression argument is checked as a raw SparkExpression node and is not
                  // evaluated first; any other node type throws.
                  if(args.Parameters[1] is not SparkExpression ae)
                  {
                      throw new CalculationException($"Expected SparkExpression, got {args.Parameters[1].GetType()}");
                  }
                  ae.Accept(ser);
                  return df.AddSubScript($"withColumn(\"{PythonUtils.EscapeString(columnId)}\", {ser.Result})");
              }
            ), new BuiltInFunction(typeof(SparkDataFrameCalculationContext), "WithRankColumn", new[] {
              new FunctionDefinition.ParameterDefinition("columnId", true),
              new FunctionDefinition.ParameterDefinition("orderBy", true),
              new FunctionDefinition.ParameterDefinition("partitionBy") },
              (context, args) =>
              {
                  var df = lg(context);
                  var columnId = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0]));
                  var orderBy = PythonUtils.GetAsPythonStringOrArrayOfStrings(context.EvaluateChildExpression(args.Parameters[1]));
                  var partitionBy = new StringBuilder();
                  // partitionBy is optional; without it the window is ordered only, so the rank
                  // runs over the whole frame.
                  if (args.Parameters.Length > 2)
                  {
                      var pby = PythonUtils.GetAsPythonStringOrArrayOfStrings(context.EvaluateChildExpression(args.Parameters[2]));
                      partitionBy.Append(".partitionBy(" + pby + ")");
                  }
                  // Records the Window import from pyspark.sql that the generated rank expression
                  // refers to.
                  df.AddImport( "pyspark.sql", "Window" );
                  // With partitionBy this yields
                  // F.rank().over(Window.partitionBy(...).orderBy(...)); without it,
                  // Window.orderBy(...).
                  return df.AddSubScript($"withColumn(\"{PythonUtils.EscapeString(columnId)}\", F.rank().over(Window{partitionBy.ToString()}.orderBy({orderBy})))");
              }
            ), new BuiltInFunction(typeof(SparkDataFrameCalculationContext), "OrderByColumns", new[] {
              new FunctionDefinition.ParameterDefinition("columnIds", true),
              new FunctionDefinition.ParameterDefinition("ascending", false) },
              (context, args) =>
              {
                  var df = lg(context);
                  var columnIds = context.EvaluateChildExpression(args.Parameters[0]);
                  // A missing ascending argument gives a plain orderBy; otherwise a boolean, or a
                  // list with one per column, is passed as ascending=.
                  var ascending = args.Parameters.Length > 1 ? context.EvaluateChildExpression(args.Parameters[1]) : null;
                  var stringifiedColumnIds = PythonUtils.GetAsPythonStringOrArrayOfStrings(columnIds);

                  return df.AddSubScript( ascending == null ? $"orderBy({stringifiedColumnIds})" : $"orderBy({stringifiedColumnIds}, ascending={PythonUtils.GetAsPythonBooleanOrArrayOfBoolean(ascending)})" );
              }
            ), new BuiltInFunction(typeof(SparkDataFrameCalculationContext), "Filter", new[] {
              new FunctionDefinition.ParameterDefinition("sparkExpression", true) },
              (context, args) =>
              {
                  var df = lg(context);
                  // As in WithExpressionColumn, the condition must be an unevaluated
                  // SparkExpression node.
                  if (args.Parameters[0] is not SparkExpression e)
                  {
                      throw new CalculationException($"Expected SparkExpression, got {args.Parameters[0].GetType()}");
                  }
                  var vis = new PythonSerializationVisitor(context, null);
                  e.Accept(vis);
                  return df.AddSubScript($"filter({vis.Result})");
              }
            ), new BuiltInFunction(typeof(SparkDataFrameCalculationContext), "IncludeOnlyValues", new[] {
              new FunctionDefinition.ParameterDefinition("columnId", true),
              new FunctionDefinition.ParameterDefinition("values", true) },
              (context, args) =>
              {
                  var df = lg(context);
                  var columnId = PythonUtils.EscapeString(Convert.ToString(context.EvaluateChildExpression(args.Parameters[0]), CultureInfo.InvariantCulture));
                  var values = PythonUtils.GetAsPythonStringOrArrayOfStrings(context.EvaluateChildExpression(args.Parameters[1]), true);
                  // The doubled braces emit literal braces around the rendered values, so isin
                  // receives a Python set literal.
                  return df.AddSubScript($"filter(F.col(\"{columnId}\").isin({{{values}}}))");
              }
            ), new BuiltInFunction(typeof(SparkDataFrameCalculationContext), "Join", new[] {
              new FunctionDefinition.ParameterDefinition("other", true),
              new FunctionDefinition.ParameterDefinition("keyColumns", true),
              new FunctionDefinition.ParameterDefinition("joinType") },
              (context, args) =>
              {
                  var left_self = lg(context);
                  // The other operand is evaluated and cast; a value that is not a SparkDataFrame
                  // throws InvalidCastException.
                  var right_other = (SparkDataFrame)context.EvaluateChildExpression(args.Parameters[0]);

                  // Joins default to "inner" when the third argument is missing or null.
                  var joinTypeValue = args.Parameters.Length > 2 ? context.EvaluateChildExpression(args.Parameters[2]) : null;
                  var joinType = PythonUtils.EscapeString(joinTypeValue != null ? Convert.ToString(joinTypeValue, CultureInfo.InvariantCulture) : "inner");

                  // Both sides are aliased by their Id so that qualified references such as
                  // "leftId.col" resolve after the join.
                  var sb = new StringBuilder($"alias(\"{left_self.Id}\").join({right_other.Id}.alias(\"{right_other.Id}\"), [");
                  // Each key is either a plain column name shared by both sides or a
                  // HierarchicalArray pairing differently named columns.
                  var keyObjects = Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[1]), false, false);
                  var firstColumn = true;
                  var keyNames = new List<string>();
                  foreach(var keyObject in keyObjects)
                  {
                      if (!firstColumn) sb.Append(",");

                      // The Root names the left column and the first array element names the right
                      // one, giving an explicit equality condition. These keys are not added to
                      // keyNames, so both columns stay in the selected output.
                      if (keyObject is HierarchicalArray ha)
                      {
                          var left = PythonUtils.EscapeString(Convert.ToString(ha.Root, CultureInfo.InvariantCulture));
                          var right = PythonUtils.EscapeString(Convert.ToString(ha.Array.First(), CultureInfo.InvariantCulture));
                          sb.Append($"F.col(\"{left_self.Id}.{left}\") == {right_other.Id}[\"{right}\"]");
                      }
                      else
                      {
                          // Plain keys join by name; keyNames later selects them once and removes
                          // them from both column lists.
                          var key = PythonUtils.EscapeString(Convert.ToString(keyObject, CultureInfo.InvariantCulture));
                          keyNames.Add(key);
                          sb.Append($"\"{key}\"");
                      }
                      firstColumn = false;
                  }
                  // For example, keys "id" and "k" give F.col("id"),F.col("k") at the start of the
                  // select.
                  var keys = String.Join(",", keyNames.Select(key => $"F.col(\"{key}\")"));

                  // GetVariableName supplies the names of the helper variables and function used
                  // in the generated preamble.
                  var mapName = PythonUtils.GetVariableName("map");
                  var colsName = PythonUtils.GetVariableName("colsl");
                  var colsOtherName = PythonUtils.GetVariableName("colsr");

                  var getColumnName = PythonUtils.GetVariableName("getColumnNameMap");
                  // Each plain key is removed from both column lists so it appears only once, at
                  // the front of the select.
                  var toRemove = String.Join("\n", keyNames.Select(key => $"{colsName}.remove(\"{key}\")\n{colsOtherName}.remove(\"{key}\")"));

                  // The preamble defines both frames (a self-join assigns the variable to itself
                  // instead of defining it twice). It then builds a map giving each right column a
                  // name not used by a left column or by an earlier mapping, appending 2, 3 and so
                  // on. Example: left [id, v] and right [id, v, w] give {id: id2, v: v2, w: w}.
                  var code = left_self.AsVariableDefinition + "\n" + ((object)left_self == (object)right_other ? $"{left_self.Id}={right_other.Id}\n" : right_other.AsVariableDefinition + "\n") + @"
def " + getColumnName + @"(oldCols, newCols):
    seen = set(oldCols)
    result = {}
    for item in newCols:
        fudge = 1
        newItem = item
        while newItem in seen:
            fudge += 1
            newItem = ""{}{}"".format(item, fudge)
        result[item] = newItem
        seen.add(newItem)
    return result
" + $"{mapName} = {getColumnName}({left_self.Id}.columns, {right_other.Id}.columns)\n" + $"{colsName} = {left_self.Id}.columns\n" + $"{colsOtherName} = {right_other.Id}.columns\n" + toRemove;

                  // Closes the condition list and passes the join type, defaulted to "inner"
                  // above.
                  sb.Append($"], \"{joinType}\")");
                  // Continuing the example with key id, the output is id, the left v, the right v
                  // as v2 and w; the right id is not selected because it was removed from the
                  // right list.
                  sb.Append($".select([{keys}] + " +
                        $"[F.col(\"{left_self.Id}.{{}}\".format(c)).alias(c) for c in {colsName}] + " +
                        $"[F.col(\"{right_other.Id}.{{}}\".format(c)).alias({mapName}[c]) for c in {colsOtherName}])");

                  // The preamble code and the left Id are passed along with the join fragment.
                  return left_self.AddSubScript(sb.ToString(), code, left_self.Id);
              }
            ), new BuiltInFunction(typeof(SparkDataFrameCalculationContext), "Select", new[] {
              new FunctionDefinition.ParameterDefinition("columnIds", true) },
              (context, args) =>
              {
                  var df = lg(context);
                  // Each entry is rendered as an escaped F.col reference.
                  var columnIdsArr = Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0]), true, false);
                  IEnumerable<string> columnIdsAsString = columnIdsArr.Select((item) => $"F.col(\"{PythonUtils.EscapeString(Convert.ToString(item, CultureInfo.InvariantCulture))}\")");
                  return df.AddSubScript($"select({String.Join(",", columnIdsAsString)})");
              }
            ), new BuiltInFunction(typeof(SparkDataFrameCalculationContext), "RenameColumns", new[] {
              new FunctionDefinition.ParameterDefinition("columnNameMappings", true) },
              (context, args) =>
              {
                  var df = lg(context);
                  var columnMappings = context.EvaluateChildExpression(args.Parameters[0]);
                  var tuplesList = new List<object>();
                  // The mapping is read as old name to new name; each pair chains its own
                  // withColumnRenamed, and an empty mapping returns the frame unchanged.
                  var dict = Functions.ConvertToObjectDictionary(columnMappings, true, false, ref tuplesList);
                  foreach(var column in dict)
                  {
                      df = df.AddSubScript($"withColumnRenamed(\"{PythonUtils.EscapeString(Convert.ToString(column.Key, CultureInfo.InvariantCulture))}\", \"{PythonUtils.EscapeString(Convert.ToString(column.Value, CultureInfo.InvariantCulture))}\")");
                  }
                  return df;
              }
            ), new BuiltInFunction(typeof(SparkDataFrameCalculationContext), "RemoveColumns", new[] {
              new FunctionDefinition.ParameterDefinition("columnIndexes", true) },
              (context, args) =>
              {
                  var df = lg(context);
                  // Each entry is treated as a column name, converted to a string and wrapped in
                  // F.col for drop.
                  var columnIdsArr = Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[0]), true, false);
                  IEnumerable <string> columnIdsAsString = columnIdsArr.Select((item) => $"F.col(\"{PythonUtils.EscapeString(Convert.ToString(item, CultureInfo.InvariantCulture))}\")");
                  return df.AddSubScript($"drop({String.Join(",", columnIdsAsString)})");
              }
            ));
        }

        /// <summary>
        /// Adds no state of its own; everything lives in the parent chain and the root data frame.
        /// </summary>
        public SparkDataFrameCalculationContext(BaseContext parent) : base(parent)
        {
        }


        /// <summary>
        /// Factory that wraps the parent in a new Spark context.
        /// </summary>
        public static BaseContext Create(BaseContext parent)
        {
            return new SparkDataFrameCalculationContext(parent);
        }

        // Conversion function for the spark dataframe to make the code a bit more readable
        internal static SparkDataFrame lg(BaseContext context)
        {
            // A Root that is not a SparkDataFrame throws InvalidCastException here, so every
            // registered function fails the same way.
            return (SparkDataFrame)context.Root;
        }
    }
}
