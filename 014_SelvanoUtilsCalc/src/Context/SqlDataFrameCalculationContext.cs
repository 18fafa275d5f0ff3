/*
 * Exposes operations on SQL-backed data frames to the expression language by registering
 * properties and functions for this context type in the shared function library. Every handler
 * fetches the SqlDataFrame from the context root and evaluates its argument expressions in the
 * calling context. It then passes them to a SqlDataFrame method whose result it returns. Arguments
 * that must become SQL take one of two routes: they are evaluated with column-identifier support
 * against the frame's column role mappings, or SqlSerializationVisitor serializes them into a SQL
 * text fragment.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Accord.Math;
using Newtonsoft.Json.Linq;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Calc.Sql;
using static Selvano.Utils.Calc.Functions;
using static Selvano.Utils.Calc.FunctionDefinition;

namespace Selvano.Utils.Calc.Context
{
    /// <summary>
    /// Calculation context whose root is a SqlDataFrame; every registered member reaches that frame
    /// through GetDataFrame or the same cast.
    /// </summary>
    public class SqlDataFrameCalculationContext: BaseContext
    {
        /// <summary>
        /// The lambdas capture no frame, so one registration serves every frame: each resolves its
        /// frame from the context it is invoked with.
        /// </summary>
        public static void RegisterToFunctionLibrary()
        {
            var ctx = typeof(SqlDataFrameCalculationContext);
            FunctionLibrary.Instance.RegisterProperties<SqlDataFrameCalculationContext>(
                new BuiltInProperty(ctx, "Connection", c => GetDataFrame(c).Connection),
                new BuiltInProperty(ctx, "ColumnTypes", c => { 
                    var con= GetDataFrame(c).Connection; 
                    var sdf = GetDataFrame(c);
                    // Column types come from the connection, not from the frame itself, and their
                    // enumeration order sets the order of the result array.
                    var types=con.GetColumnTypes(sdf);
                    // Array sized to the column count and filled through the running index i.
                    var res=new object[types.Count];
                    int i = 0;
                    // Each entry is a case-insensitive dictionary, so scripts can read Name or
                    // DataType in any letter case. A column whose type entry is null gets the
                    // string form of the default TypeInPa value.
                    foreach (var t in types)
                        res[i++] = new ConcurrentDictionary<string, object>(StringComparer.InvariantCultureIgnoreCase) { ["Name"] = t.Key, ["DataType"] = (t.Value?.TypeInPa).GetValueOrDefault().ToString() };
                    return res;  }),
                new BuiltInProperty(ctx, "NRows", c => { var con = GetDataFrame(c).Connection; var sdf = GetDataFrame(c); return con.GetNumberOfRows(sdf); }),
                new BuiltInProperty(ctx, "NColumns", c => { var con = GetDataFrame(c).Connection; var sdf = GetDataFrame(c); return (long)con.GetColumnTypes(sdf).Count; })
            );

            // Parameters declared with false may be absent, which is why handlers read them only
            // after checking args.Parameters.Length.
            FunctionLibrary.Instance.RegisterFunctions<SqlDataFrameCalculationContext>(
                new BuiltInFunction(ctx, "Collect", new[] { new ParameterDefinition("parameters", false) }, 
                    (context, args) =>
                    {
                        var sdf=GetDataFrame(context);
                        // The optional parameters object becomes a string dictionary (second
                        // argument true). When it is omitted, an empty dictionary is passed, so
                        // Collect never receives null.
                        var parameters = args.Parameters.Length > 0 ? Functions.ConvertToDictionary(context.EvaluateChildExpression(args.Parameters[0]), true) : new Dictionary<string,string>();
                        return sdf.Collect(parameters);
                    }
                ),  
                new BuiltInFunction(ctx, "ToSql", new[] { new ParameterDefinition("parameters", false) }, 
                    (context, args) =>
                    {
                        var sdf=GetDataFrame(context);
                        // Same parameter handling as Collect, but the dictionary goes to
                        // GetFullScript and the script text is returned.
                        var parameters = args.Parameters.Length > 0 ? Functions.ConvertToDictionary(context.EvaluateChildExpression(args.Parameters[0]), true) : new Dictionary<string,string>();
                        return sdf.GetFullScript(parameters);
                    }
                ),
                new BuiltInFunction(ctx, "GroupBy", new[] { new ParameterDefinition("columnId") }, 
                    (context, args) => {
                        var sdf=GetDataFrame(context);
                        // The column id is evaluated as an ordinary expression, without
                        // column-identifier support.
                        var otherExpr=context.EvaluateChildExpression(args.Parameters[0]);
                        return sdf.AddGroupBy(otherExpr);
                    }
                ),
                new BuiltInFunction(ctx, "Aggregate",
                    new[]
                    {
                        new ParameterDefinition("columns"),
                        new ParameterDefinition("aggregationExpressions")
                    }, (context, args) => {
                        var sdf=GetDataFrame(context);
                        var columnsExpr=context.EvaluateChildExpression(args.Parameters[0]);
                        // Aggregation expressions are evaluated in a fresh child context with
                        // column-identifier support, so column references resolve through the
                        // frame's role mappings. The original context is still the one handed to
                        // AddAggregations.
                        var aggregateExpr = context.CreateChildContext().EvaluateWithColumnIdentifierSupport(sdf.ColumnRoleMappings, args.Parameters[1]);
                        return sdf.AddAggregations(context, columnsExpr, aggregateExpr);
                    }
                ),
                 new BuiltInFunction(ctx, "WithExpressionColumn",
                    new[]
                    {
                        new ParameterDefinition("columnId"),
                        new ParameterDefinition("expression")
                    }, (context, args) => AddColumn(context, args,"WithExpressionColumn")),  
                 new BuiltInFunction(ctx, "WithColumn",
                    new[]
                    {
                        new ParameterDefinition( "columnId"),
                        new ParameterDefinition("expression")
                    }, (context, args) => AddColumn(context, args, "WithColumn")),
                 new BuiltInFunction(ctx, "SetColumnMappings", new[] { new ParameterDefinition("columnRoleMappings") },
                    (context, args) =>
                    {
                        var sdf = GetDataFrame(context);
                        var columnRoleMappings = DataFrameCalculationContext.GetColumnRoleMappingsFromParameter(args, context, 0);
                        // The mappings are assigned on the existing frame and the same instance is
                        // returned, so every later call on this frame sees them.
                        sdf.ColumnRoleMappings = columnRoleMappings;
                        return sdf;
                    }
                ),

                new BuiltInFunction(ctx, "WithRankColumn",
                    new[] { new ParameterDefinition("columnId"), new ParameterDefinition("orderBy"), new ParameterDefinition("partitionBy", false) },
                    (context, args) => WithWindowFunctionColumn(context,args, "rank")),
                new BuiltInFunction(ctx, "WithDenseRankColumn",
                    new[] { new ParameterDefinition("columnId"), new ParameterDefinition("orderBy"), new ParameterDefinition("partitionBy", false) },
                    (context, args) => WithWindowFunctionColumn(context, args, "dense_rank")),
                new BuiltInFunction(ctx, "WithRowNumberColumn", 
                    new[] { new ParameterDefinition("columnId"), new ParameterDefinition("orderBy"), new ParameterDefinition("partitionBy",false)},
                    (context,args)=> WithWindowFunctionColumn(context,args,"row_number")),
                new BuiltInFunction(ctx, "OrderByColumns", new[] { new ParameterDefinition("columnIds"),new ParameterDefinition("ascending",false) }, 
                    (context, args) => {
                        var sdf=GetDataFrame(context);
                        var col = context.EvaluateChildExpression(args.Parameters[0]);
                        // When the direction is omitted, null is passed and AddOrderBy decides the
                        // ordering.
                        var ascending=args.Parameters.Length > 1 ?
                            context.EvaluateChildExpression(args.Parameters[1])
                            : null;
                        return sdf.AddOrderBy(col,ascending);
                    }
                ), 
                new BuiltInFunction(ctx, "IncludeOnlyValues", new[] { new ParameterDefinition("columnId"), new ParameterDefinition("values") }, 
                    (context, args) => {
                        var sdf=GetDataFrame(context);
                        // Convert.ToString turns a null column id into an empty string rather than
                        // null.
                        var col =Convert.ToString( context.EvaluateChildExpression(args.Parameters[0]),CultureInfo.InvariantCulture);
                        var val=context.EvaluateChildExpression(args.Parameters[1]);
                        // Same call as ExcludeValues except for the last flag, which is true here
                        // and false there.
                        return sdf.AddFilter(col, val,true);
                    }
                ), 
                new BuiltInFunction(ctx, "ExcludeValues", new[] { new ParameterDefinition("columnId"), new ParameterDefinition("values") }, 
                    (context, args) => {
                        var sdf=GetDataFrame(context);
                        var col =Convert.ToString( context.EvaluateChildExpression(args.Parameters[0]),CultureInfo.InvariantCulture);
                        var val=context.EvaluateChildExpression(args.Parameters[1]);
                        return sdf.AddFilter(col, val,false);
                    }
                ),
                new BuiltInFunction(ctx, "Where", new[] { new ParameterDefinition("expression") },
                    (context, args) => {
                        var sdf=GetDataFrame(context);
                        var cfv = new SqlSerializationVisitor(context, sdf.Dialect, sdf.ColumnRoleMappings);
                        context.GetAsSqlExpression(context, args.Parameters[0]).Accept(cfv);
                        // The filter argument is passed as a SQL expression together with the
                        // context.
                        return sdf.AddExpressionFilter(context, context.GetAsSqlExpression(context, args.Parameters[0]));
                    }
                ),
                new BuiltInFunction(ctx, "Join",new[] { new ParameterDefinition("other"),new ParameterDefinition("keyColumns"), new ParameterDefinition("joinType", false) }, 
                    (context,args)=>
                    {
                        var sdf=GetDataFrame(context);
                        // The as-cast yields null for anything that is not a SqlDataFrame,
                        // including a null value, and the next check rejects it.
                        var other = context.EvaluateChildExpression(args.Parameters[0]) as SqlDataFrame;
                        if (other == null)
                            throw new CalculationException("SqlDataFrame.Join() can only join two SqlDataFrames with each other", ExceptionCodes.FunctionInvalidParameterValue, null);
                        // Both frames must have connections that AreConnectionsEqual accepts as
                        // equal; otherwise the call throws before any join is added.
                        if (!sdf.Connection.AreConnectionsEqual(other.Connection))
                            throw new CalculationException("Unable to combine SqlDataFrames from different data sources using SqlDataFrame.Join()", ExceptionCodes.FunctionInvalidParameterValue, null);
                            
                        JoinType jt;
                        if (args.Parameters.Length > 2)
                        {
                            var jts=context.EvaluateChildExpression(args.Parameters[2]);
                            // The text is matched against JoinType member names ignoring case.
                            // Unparseable text throws, and an omitted parameter falls back to
                            // Inner.
                            if (!Enum.TryParse(Convert.ToString(jts,CultureInfo.InvariantCulture), true,out jt))
                                throw new CalculationException($"SqlDataFrame.Join: Attempted to use unsupported join type: {jts}", ExceptionCodes.FunctionInvalidParameterValue, null);
                        }
                        else jt = JoinType.Inner;
                        // Key columns reach AddJoin as the array produced by ConvertToArray.
                        var keys = Functions.ConvertToArray(context.EvaluateChildExpression(args.Parameters[1]), convertObjectToArrayAutomatically: true);
                        return sdf.AddJoin(jt, other, keys);
                    }
                ),
                new BuiltInFunction(ctx, "Select", new[] { new ParameterDefinition("columnIds"),}, 
                    (context,args)=>
                    {
                        var sdf=GetDataFrame(context);
                        var columns=context.EvaluateChildExpression(args.Parameters[0]);
                        return sdf.SelectColumns(columns);
                    }
                ),
                new BuiltInFunction(ctx, "Head", new[] { new ParameterDefinition("numberOfRows") }, 
                    (context,args)=>
                    {
                        var sdf=GetDataFrame(context);
                        // Convert.ToInt64 accepts numbers and numeric strings. Fractions round to
                        // even (2.5 gives 2, 3.5 gives 4), and a null value gives 0.
                        var rows=Convert.ToInt64(context.EvaluateChildExpression(args.Parameters[0]));
                        // Zero is allowed; only negative counts are rejected.
                        if (rows < 0)
                            throw new CalculationException("Head-function requires a non negative number as parameter", ExceptionCodes.FunctionInvalidParameterValue, null);
                        return sdf.Head(rows);
                    }
                ),
                new BuiltInFunction(ctx, "TakeSample", new[] { new ParameterDefinition("numberOfRows") }, 
                    (context,args)=>
                    {
                        var sdf=GetDataFrame(context);
                        // The row count is converted the same way as in Head.
                        var rows=Convert.ToInt64(context.EvaluateChildExpression(args.Parameters[0]));
                        return sdf.TakeSample(rows);
                    }
                ),  
                new BuiltInFunction(ctx, "RenameColumns", new[] { new ParameterDefinition("columnNameMappings") },
                    (context, args) =>
                    {
                        var sdf = GetDataFrame(context);

                        var oldMapping = context.EvaluateChildExpression(args.Parameters[0]);
                        
                        var List = new List<object>();
                        // Each entry is flipped: the new key is the old value, or the old key when
                        // the value is null, and the new value is the old key. For example,
                        // {"a":"b"} gives {"b":"a"} and {"a":null} gives {"a":"a"}. Two entries
                        // producing the same new key make ToDictionary throw ArgumentException.
                        var normalMapping = ConvertToObjectDictionary(oldMapping, true, false, ref List).ToDictionary(
                            (key) => Convert.ToString(key.Value ?? key.Key, CultureInfo.InvariantCulture),
                            (val) => Convert.ToString(val.Key, CultureInfo.InvariantCulture));

                        return sdf.RenameColumns(normalMapping); ;
                    }),
                new BuiltInFunction(ctx, "Append", new[] { new ParameterDefinition("other")},
                    (context, args) =>
                    {
                        var sdf = GetDataFrame(context);
                        var o = context.EvaluateChildExpression(args.Parameters[0]);
                        // A SimpleDataTable value is wrapped as a single item instead of going
                        // through ConvertToArray; any other value is converted to an array of
                        // items.
                        var others = o is SimpleDataTable ? new[] {o} :Functions.ConvertToArray(o, convertObjectToArrayAutomatically: true);
                        // With nothing to append, the frame is returned unchanged.
                        if (others.Length == 0)
                            return sdf;
                        // SelectMany is lazy, so the type and connection checks run only when
                        // ToList enumerates on the return line, before AddUnionAll is called.
                        var otherSdf = others.SelectMany(item =>
                        {
                            var other = item as SqlDataFrame;
                            if (other == null)
                                throw new CalculationException("SqlDataFrame.Append() can only append SqlDataFrames to each other", ExceptionCodes.FunctionInvalidParameterValue, null);
                            if (!sdf.Connection.AreConnectionsEqual(other.Connection))
                                throw new CalculationException("Unable to combine SqlDataFrames from different data sources using SqlDataFrame.Append()", ExceptionCodes.FunctionInvalidParameterValue, null);
                            return other.Yield();
                        });
                        // The union list starts with this frame, followed by the others in the
                        // given order; for example, a.Append([b, c]) passes [a, b, c].
                        return sdf.AddUnionAll(sdf.Yield().Concat(otherSdf).ToList());
                    }
                )
            );
        }

        /// <summary>
        /// Builds a window-function column: the order-by and optional partition-by arguments are
        /// evaluated as column identifiers, turned into dialect identifier lists and spliced into a
        /// fixed over-clause template.
        /// </summary>
        private static object WithWindowFunctionColumn(BaseContext context, FunctionArgs args, string functionName)
        {
            // Same cast as GetDataFrame; a root of another type throws InvalidCastException.
            var sdf =(SqlDataFrame) context.Root;
            var columnId = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0]));
            // Child context for a null primitive object of type GenericCalculationContext, used to
            // evaluate both identifier arguments.
            var newContext = context.CreateChildContextForPrimitiveObject(null, typeof(GenericCalculationContext));
            var orderByColsExpr =
                newContext.EvaluateWithColumnIdentifierSupport(sdf.ColumnRoleMappings, args.Parameters[1]);
            
            // The variable ascending holds the dialect's comma-separated identifier list for the
            // order-by columns.
            var ascending = sdf.Dialect.GetAsCommaSeparatedListOfIdentifiers(orderByColsExpr);
            // Stays empty without a partitionBy argument, so the text then reads "over ( order by
            // ...)".
            var partitionByStatement = "";
            if (args.Parameters.Length > 2)
            {
                var partitionBy=newContext.EvaluateWithColumnIdentifierSupport(sdf.ColumnRoleMappings, args.Parameters[2], false);
                partitionByStatement = "partition by "+sdf.Dialect.GetAsCommaSeparatedListOfIdentifiers(partitionBy);
            }
            // With function rank, partition list P and order list L, the text is "rank() over
            // (partition by P order by L asc)". The asc is appended once after the whole list, so
            // in SQL it binds to the last order-by column.
            return sdf.AddExpressionColumn(columnId, new SqlExpressionSerializer(functionName+"() over (" + partitionByStatement+ " order by " + ascending+" asc)"));
        }






        public SqlDataFrameCalculationContext(BaseContext parent) : base(parent)
        {
        }

        /// <summary>
        /// Factory with the constructor's signature, so it fits wherever a Func&lt;BaseContext,
        /// BaseContext&gt; is required.
        /// </summary>
        public static BaseContext Create(BaseContext parent) 
        {
            return new SqlDataFrameCalculationContext(parent);
        }
        
        /// <summary>
        /// Casts the context root: a root of another type throws InvalidCastException, and a null
        /// root yields null.
        /// </summary>
        internal static SqlDataFrame GetDataFrame(BaseContext context)
        {
            var sdf=(SqlDataFrame) context.Root;
            return sdf;
            
        }
        /// <summary>
        /// Shared by WithColumn and WithExpressionColumn. It validates the column name, serializes
        /// the expression to SQL for the frame's dialect, and adds it as a named expression column.
        /// The function argument is used only in the error text.
        /// </summary>
        internal static SqlDataFrame AddColumn(BaseContext context, FunctionArgs args, string function)
        {
            var sdf=GetDataFrame(context);
            var v = new SqlSerializationVisitor(context, sdf.Dialect, sdf.ColumnRoleMappings);

            // Convert.ToString maps null to an empty string, so a missing name and an empty name
            // both hit the next check.
            var name = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0]));
            if (string.IsNullOrEmpty(name))
                throw new CalculationException(function + ": No name given for the new column", ExceptionCodes.FunctionInvalidParameterValue, null);
            // The visitor writes the SQL text into v.Result using the frame's dialect and column
            // role mappings.
            context.GetAsSqlExpression(context, args.Parameters[1]).Accept(v);
            // The fragment is wrapped in parentheses (a result X becomes "(X)"), so it stays one
            // unit wherever the column's SQL is embedded.
            return sdf.AddExpressionColumn(name, new SqlExpressionSerializer($"({v.Result})"));
        }
        
    }
}
