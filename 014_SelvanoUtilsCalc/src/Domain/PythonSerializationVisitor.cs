/*
 * Serializes a parsed expression tree into PySpark column-expression text, appended to the
 * inherited Result builder. Identifiers become F.col("name"). A few function names map to
 * pyspark.sql.functions calls, and their arguments are serialized recursively. leftdf and rightdf
 * become columns prefixed with a dataframe alias, and variable inlines a value taken from the
 * context. And, Or and Not are rewritten to Python's bitwise column operators with parenthesized
 * operands; every other binary or unary form is left to the base serializer. The context is also
 * used to compute leftdf/rightdf column names, by running a PythonCalculationVisitor over the
 * argument.
 */
using System;
using System.Globalization;
using System.Linq;
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc.Domain
{
    public class PythonSerializationVisitor : SerializationVisitor
    {
        /// <summary>
        /// Supplies variable values for the variable function and evaluation for the leftdf/rightdf
        /// arguments.
        /// </summary>
        BaseContext _context;
        /// <summary>
        /// Dataframe alias put before leftdf column names; when null, the leftdf branch writes
        /// nothing of its own.
        /// </summary>
        string _leftDf;
        string _rightDf;

        public PythonSerializationVisitor(BaseContext context, string leftDf = null, string rightDf = null) : base()
        {
            _context = context;
            _leftDf = leftDf;
            _rightDf = rightDf;
        }

        public override void Visit(Identifier parameter)
        {
            // The original spelling of the name is used, so Spark sees the column name as written
            // in the expression.
            Result.Append("F.col(\"" + PythonUtils.EscapeString(parameter.OriginalName) + "\")");
        }
        public override void Visit(Function function)
        {
            // True for functions whose arguments are written as a parenthesized list after the
            // Python function name.
            var encapsulateParameters = true;
            // Set once a branch has written the complete output, so the shared argument and
            // visited-notification steps below are skipped.
            var notHandled = false;

            switch (function.Identifier?.Name)
            {
                case "unix_timestamp":
                    Result.Append("F.unix_timestamp");
                    break;
                case "col":
                    Result.Append("F.col");
                    break;
                case "month":
                    Result.Append("F.month");
                    break;
                case "leftdf":
                    if (_leftDf != null)
                    {
                        if (function.Expressions.Length != 1)
                            throw new CalculationException($"Incorrect number of parameters given for leftdf function in Spark expression context. Expected 1, got {function.Expressions.Length} parameters");
                        // The column argument is evaluated, not serialized; with alias "l" and an
                        // argument that evaluates to x, the output is F.col("l.x").
                        Result.Append("F.col(\"" + _leftDf + ".");
                        var visitor = new PythonCalculationVisitor(_context);
                        function.Expressions[0].Accept(visitor);
                        Result.Append(PythonUtils.EscapeString(Convert.ToString(visitor.Result, CultureInfo.InvariantCulture)));
                        Result.Append("\")");
                        notHandled = true;
                    }
                    break;
                case "rightdf":
                    if (_rightDf != null)
                    {
                        if (function.Expressions.Length != 1)
                            throw new CalculationException($"Incorrect number of parameters given for rightdf function in Spark expression context. Expected 1, got {function.Expressions.Length} parameters");
                        // Same as leftdf but with the right dataframe alias, giving for example
                        // F.col("r.x").
                        Result.Append("F.col(\"" + _rightDf + ".");
                        var visitor = new PythonCalculationVisitor(_context);
                        function.Expressions[0].Accept(visitor);
                        Result.Append(PythonUtils.EscapeString(Convert.ToString(visitor.Result, CultureInfo.InvariantCulture)));
                        Result.Append("\")");
                        notHandled = true;
                    }
                    break;
                case "variable":
                    // The variable's value is inlined directly, so its argument must not be
                    // serialized as a Python argument list.
                    encapsulateParameters = false;
                    break;
                default:
                    throw new CalculationException("Unsupported function in Spark expression context: " + function.Identifier?.Name);
            }

            if (notHandled)
                return;

            if (encapsulateParameters)
            {
                Result.Append("(");
                // Each argument goes through this visitor, so nested identifiers and functions get
                // the same translation; for example month(col) becomes F.month(F.col("col")).
                for (var i = 0; i < function.Expressions.Length; i++)
                {
                    function.Expressions[i].Accept(this);

                    if (i < function.Expressions.Length - 1)
                        Result.Append(",");
                }

                Result.Append(")");
            }
            else
            {
                // Arguments are taken as their expression text, so the variable name is the
                // argument as written rather than an evaluated value.
                var parameters = function.Expressions.Select(expr => expr.ToString()).ToArray();
                var postfix = "";

                switch (function.Identifier?.Name)
                {
                    case "variable":
                        if (parameters.Length != 1)
                            throw new CalculationException($"Expected 1 argument for Variable-function, got {parameters.Length}");
                        object parameterValue;
                        // A missing variable fails the whole serialization instead of emitting a
                        // placeholder.
                        if (!_context.GetVariable(parameters[0], out parameterValue))
                            throw new CalculationException("Unable to find variable named " + parameters[0]);
                        // Numbers are appended as-is, and booleans are spelled with Python's
                        // capitalized True and False.
                        if (parameterValue.IsNumber())
                            Result.Append(parameterValue);
                        else if (parameterValue is bool)
                            Result.Append((bool)parameterValue ? "True" : "False");
                        else
                            Result.Append(PythonUtils.EscapeString(Convert.ToString(parameterValue, CultureInfo.InvariantCulture)));
                        break;
                }

                Result.Append(postfix);
            }

            OnLogicalExpressionVisited(function);
        }

        public override void Visit(BinaryExpression expression)
        {
            switch (expression.Type)
            {
                case BinaryExpressionType.And:
                    // Operands are parenthesized because Python's & and | bind tighter than
                    // comparisons; a > 1 and b < 2 becomes (a > 1) & (b < 2).
                    Encapsulate(expression.LeftExpression);
                    Result.Append(" & ");
                    break;
                case BinaryExpressionType.Or:
                    Encapsulate(expression.LeftExpression);
                    Result.Append(" | ");
                    break;
                default:
                    // Other operators return here, so the right operand and notification below
                    // only run for And and Or.
                    base.Visit(expression);
                    return;
            }
            Encapsulate(expression.RightExpression);

            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(UnaryExpression expression)
        {
            switch (expression.Type)
            {
                case UnaryExpressionType.Not:
                    // A PySpark column is negated with ~ (Python's not cannot take a column); the
                    // operand is wrapped so it applies to the whole expression.
                    Result.Append("~");
                    break;
                default:
                    base.Visit(expression);
                    return;
            }

            Encapsulate(expression.Expression);

            OnLogicalExpressionVisited(expression);
        }

        private void Encapsulate(LogicalExpression expression)
        {
            Result.Append("(");
            expression.Accept(this);
            Result.Append(")");
        }

        public override void Visit(SparkExpression sparkExpression)
        {
            if (sparkExpression.Statements != null)
            {
                // Statements are appended one after another into the same Result with no
                // separator.
                foreach (var statement in sparkExpression.Statements)
                {
                    statement.Accept(this);
                }
            }
        }
    }
}
