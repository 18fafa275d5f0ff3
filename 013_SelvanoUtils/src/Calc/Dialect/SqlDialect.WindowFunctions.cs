using System.Text;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc.Dialect
{
    public abstract partial class SqlDialect
    {
        /// <summary>
        /// Template of an aggregate or window function. Its parameters are, in order: the value
        /// expression ({0}, when requiresMainExpression), the in-partition argument (next
        /// placeholder, when addWithinPartition, e.g. the n of nth_value), then optional arrays
        /// orderBy (column names), ascending (booleans, or null) and partitionBy (column names, or
        /// null). With useWindowPartition the function gets an over (partition by ... order by ...)
        /// clause; lead and lag require orderBy. For example Rank(["B"], [false], ["C"]) gives
        /// rank() over (partition by "C" order by "B" desc).
        /// </summary>
        protected string CreateRankFunctionTemplate(string name, Function function, SqlSerializationVisitor visitor,
            bool requiresMainExpression, bool addWithinPartition, bool requiresOrderByExpression, bool extraTypeCheck, bool useWindowPartition)
        {
            var fixedParameters = (requiresMainExpression ? 1 : 0) + (addWithinPartition ? 1 : 0);
            if (function.Expressions.Length < fixedParameters || function.Expressions.Length > fixedParameters + 3)
            {
                throw new CalculationException($"{name}-function requires {fixedParameters} to {fixedParameters + 3} parameters", ExceptionCodes.CalculationException);
            }

            string Evaluate(LogicalExpression expr)
            {
                var old = visitor.Result.ToString();
                visitor.Result.Clear();
                expr.Accept(visitor);
                var evaluated = visitor.Result.ToString();
                visitor.Result.Clear();
                visitor.Result.Append(old);
                // The text goes into a format template, so its braces are escaped.
                return evaluated.Replace("{", "{{").Replace("}", "}}");
            }

            IList<LogicalExpression> GetArray(int index, string parameterName)
            {
                if (function.Expressions.Length <= index)
                    return null;
                var expression = function.Expressions[index];
                if (expression is IValueExpression { Value: null })
                    return null;
                if (expression is ArrayExpression array)
                    return array.Contents;
                throw new CalculationException($"{name}-function {parameterName} parameter must be an array", ExceptionCodes.CalculationException);
            }

            string Column(LogicalExpression expression) => expression is IValueExpression value
                ? EncodeColumnLabel(Convert.ToString(value.Value, System.Globalization.CultureInfo.InvariantCulture)).Replace("{", "{{").Replace("}", "}}")
                : Evaluate(expression);

            var orderBy = GetArray(fixedParameters, "orderBy");
            var ascending = GetArray(fixedParameters + 1, "ascending");
            var partitionBy = GetArray(fixedParameters + 2, "partitionBy");
            if (requiresOrderByExpression && (orderBy == null || orderBy.Count == 0))
            {
                throw new CalculationException($"{name}-function requires an orderBy parameter", ExceptionCodes.CalculationException);
            }
            if (ascending != null && ascending.Count != (orderBy?.Count ?? 0))
            {
                throw new CalculationException($"{name}-function orderBy and ascending parameters (if defined) must have the same number of elements", ExceptionCodes.CalculationException);
            }

            var arguments = Enumerable.Range(0, fixedParameters).Select(i => "{" + i + "}");
            var sb = new StringBuilder($"{name}({string.Join(", ", arguments)})");
            if (!useWindowPartition)
            {
                return sb.ToString();
            }

            sb.Append(" over (");
            if (partitionBy?.Count > 0)
            {
                sb.Append("partition by ").Append(string.Join(", ", partitionBy.Select(Column)));
            }
            if (orderBy?.Count > 0)
            {
                if (partitionBy?.Count > 0) sb.Append(' ');
                sb.Append("order by ").Append(string.Join(", ", orderBy.Select((expr, i) =>
                    Column(expr) + (ascending == null ? "" : ascending[i] is IValueExpression asc && !Convert.ToBoolean(asc.Value) ? " desc" : " asc"))));
            }
            sb.Append(')');
            return sb.ToString();
        }
    }
}
