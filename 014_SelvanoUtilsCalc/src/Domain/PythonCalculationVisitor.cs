/*
 * Evaluates the few Spark functions that can be computed locally against a context's property
 * values, returning C# values rather than script text. Visit(Function) evaluates the first
 * argument to get a property name, lowercases it through a per-visitor concurrent cache, and reads
 * that property from the current context. It then converts the value: seconds since the Unix epoch
 * for unix_timestamp, or the month number for month. A Spark expression is handled by visiting
 * each of its statements in order with this same visitor.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc.Domain
{
    public class PythonCalculationVisitor : EvaluationVisitor
    {
        /// <summary>
        /// Maps each property name to its invariant-lowercase form, so each distinct name is
        /// lowercased only once per visitor instance.
        /// </summary>
        ConcurrentDictionary<string, string> _lowerCaseStrings = new ConcurrentDictionary<string, string>();

        public PythonCalculationVisitor(BaseContext context) : base(context)
        {

        }

        public override void Visit(Function function)
        {
            object EvaluateParameterValue(int parameterIndex)
            {
                return CurrentContext.EvaluateChildExpression(function.Expressions[0], null);
            }

            object EvaluateColumnValue(int parameterIndex)
            {
                var propertyName = Convert.ToString(EvaluateParameterValue(0), CultureInfo.InvariantCulture);

                if (propertyName == null)
                    throw new CalculationException("Non null string expected as a name of a property");

                string propertyNameLower;

                if (!_lowerCaseStrings.TryGetValue(propertyName, out propertyNameLower))
                {
                    // Lookup then assignment is not atomic, so two threads may both compute the
                    // lowercase form; both write the same value, so the result is unaffected.
                    _lowerCaseStrings[propertyName] = propertyNameLower = propertyName.ToLowerInvariant();
                }

                object result;
                // The property is always looked up by its lowercase name, so "Created" and
                // "CREATED" read the same property.
                CurrentContext.EvaluateProperty(propertyNameLower, out result);
                return result;
            }

            switch (function.Identifier?.Name)
            {
                case "unix_timestamp":
                    // Currently unixtimestamp works only on seconds
                    var evaluated = EvaluateColumnValue(0);
                    // The difference is taken from midnight 1970-01-01, so a value of 1970-01-02
                    // 00:00 gives 86400.0; a null value yields a null double instead of throwing.
                    Result = !EvaluationVisitor.IsNullValue(evaluated) ? (Selvano.Utils.Functions.ConvertToDateTime(evaluated) - new DateTime(1970, 1, 1)).TotalSeconds : (Nullable<double>)null;
                    break;
                case "month":
                    var monthEvaluated = EvaluateColumnValue(0);
                    // A null value yields a null int; otherwise, for example, 2021-03-15 gives 3.
                    Result = !EvaluationVisitor.IsNullValue(monthEvaluated) ? Selvano.Utils.Functions.ConvertToDateTime(monthEvaluated).Month : (Nullable<int>)null;
                    break;
                default:
                    // Any other name, including a function with no identifier, is rejected rather
                    // than passed to the base visitor.
                    throw new CalculationException("Unsupported function in Spark expression context: " + function.Identifier?.Name);
            }

            OnLogicalExpressionVisited(function);
        }

        public override void Visit(SparkExpression sparkExpression)
        {
            if (sparkExpression.Statements != null)
            {
                // A null statement list visits nothing, leaving Result as it was.
                foreach (var statement in sparkExpression.Statements)
                {
                    statement.Accept(this);
                }
            }
        }
    }
}
