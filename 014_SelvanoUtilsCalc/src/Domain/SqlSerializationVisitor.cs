/*
 * Serialises an expression tree into SQL text for a given dialect, appending to the shared Result
 * builder as it visits. Functions are rendered through dialect templates that receive each
 * argument as separately serialised SQL, with two exceptions: column(...) evaluates its arguments
 * into encoded column labels, and variable(...) inlines a context variable as a literal.
 * Comparisons with a null literal become "is" or "is not", and "and", "or" and "not" are written
 * explicitly. Special property names for case, event type and timestamp map to columns through the
 * role mapping, with From or To prefixes. Other expression kinds fall through to the base
 * serializer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Antlr4.Runtime;
using Microsoft.VisualBasic;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Dialect;

namespace Selvano.Utils.Calc.Domain
{
    public class SqlSerializationVisitor : SerializationVisitor
    {
        private readonly BaseContext _context;
        private readonly SqlDialect _dialect;
        /// <summary>
        /// Maps column roles to column names; when the map is null, the role's enum name is used as
        /// the column name.
        /// </summary>
        private readonly Dictionary<ColumnRole, string> _columnRoleMappings;
        /// <summary>
        /// Scoped to each function call: Visit(Function) saves the value on entry and restores it
        /// in finally, so any value set while rendering one function does not reach its siblings.
        /// </summary>
        public string CurrentDatePart { set; get; }

        public SqlSerializationVisitor(BaseContext context, SqlDialect dialect, 
            Dictionary<ColumnRole, string> columnRoleMappings)
        {
            _context = context;
            _dialect = dialect;
            _columnRoleMappings = columnRoleMappings;
        }

        #region Expressions (alphabetical ordering)

        public override void Visit(Identifier parameter)
        {
            Result.Append(_dialect.EncodeColumnLabel(parameter.OriginalName));
        }

        public override void Visit(Function function)
        {
            var prevDatePart = CurrentDatePart;

            try
            {
                var evaluateParameters = true;
                var parameterIsColumnLabel = false;
                string template = null;

                switch (function.Identifier?.Name)
                {
                    case "column":
                        parameterIsColumnLabel = true;
                        break;
                    case "variable":
                        evaluateParameters = false;
                        break;
                    default:
                        // The dialect receives this visitor and returns a format template whose
                        // numbered placeholders take the serialised arguments; a false return
                        // aborts serialisation with an exception.
                        if (!_dialect.AppendFunction(this, function.Identifier?.Name, function, out template))
                        {
                            throw new CalculationException("Unsupported function in SQL generating expression context: " + function.Identifier?.Name,
                                ExceptionCodes.EvaluationTypeError);
                        }
                        break;
                }

                if (evaluateParameters)
                {
                    if (parameterIsColumnLabel)
                    {
                        // column(...) arguments are evaluated as values rather than serialised,
                        // and each one is emitted as an encoded label, with commas between them:
                        // column("a","b") gives label(a),label(b).
                        for (var i = 0; i < function.Expressions.Length; i++)
                        {
                            var val = _context.EvaluateChildExpression(function.Expressions[i]);

                            Result.Append(_dialect.EncodeColumnLabel(Convert.ToString(val, CultureInfo.InvariantCulture)));
                            if (i < function.Expressions.Length - 1)
                                Result.Append(",");
                        }
                    }
                    else
                    {
                        // Each argument is serialised into a fresh builder so its SQL can be
                        // captured as a separate string, then the outer builder is restored and
                        // the template filled; a template "upper({0})" with argument x gives
                        // upper(x).
                        var currResult = Result;
                        Result = new StringBuilder();
                        var lst = new List<object>();

                        foreach (var expr in function.Expressions)
                        {
                            expr.Accept(this);
                            lst.Add(Result.ToString());
                            Result.Clear();
                        }
                        Result = currResult;
                        Result.Append(string.Format(template, lst.ToArray()));
                    }
                }
                else
                {
                    // These strings are used only for the argument count and the error message;
                    // the key itself is evaluated below.
                    var parameters = function.Expressions.Select(expr => expr.ToString()).ToArray();
                    
                    var commaSeparated = "";

                    switch (function.Identifier?.Name)
                    {
                        case "variable":
                            if (parameters.Length != 1)
                                throw new CalculationException(
                                    $"Expected 1 argument for Variable-function, got {parameters.Length}",
                                    ExceptionCodes.EvaluationTypeError);
                            var key = Convert.ToString(_context.EvaluateChildExpression(function.Expressions[0]),
                                CultureInfo.InvariantCulture);
                            // The variable is resolved while serialising, so the SQL contains its
                            // value rather than a reference to it.
                            if (!_context.GetVariable(key, out var value))
                            {
                                throw new CalculationException("Unable to find variable named " + parameters[0], ExceptionCodes.EvaluationTypeError);
                            }

                            // Numbers use the invariant culture, so 1.5 is written as 1.5 and
                            // never as 1,5. Booleans become cast(1 or 0 as the boolean type),
                            // DateTimes a round-trip ISO 8601 string cast to the timestamp type,
                            // and anything else a quoted string escaped by Functions.EscapeString.
                            if (value.IsNumber())
                            {
                                Result.Append(Convert.ToString(value, CultureInfo.InvariantCulture));
                            }
                            else if (value is bool boolValue)
                            {
                                Result.Append("cast(" + (boolValue ? "1" : "0") +
                                              " as " + _dialect.GetColumnTypeAsString(ColumnDataType.Boolean) + ")");
                            }
                            else if (value is DateTime dateTime)
                            {
                                Result.Append($"cast('{dateTime:O}' as {_dialect.GetColumnTypeAsString(ColumnDataType.Timestamp)})");
                            }
                            else
                            {
                                Result.Append("'" + Functions.EscapeString(Convert.ToString(value, CultureInfo.InvariantCulture)) + "'");
                            }
                            break;
                    }

                    Result.Append(commaSeparated);
                }

                OnLogicalExpressionVisited(function);
            }
            finally
            {
                CurrentDatePart = prevDatePart;
            }
        }

        public override void Visit(BinaryExpression expression)
        {
            var left = expression.LeftExpression;
            var right = expression.RightExpression;
            switch (expression.Type)
            {
                case BinaryExpressionType.And:
                    EncapsulateNoValue(left);
                    Result.Append(" and ");
                    break;

                case BinaryExpressionType.Or:
                    EncapsulateNoValue(left);
                    Result.Append(" or ");
                    break;

                case BinaryExpressionType.Equal:

                    // A null literal on the left is swapped to the right, so null == a is written
                    // as a is null.
                    if (left is ValueExpression l && l.Value == null)
                    {
                        var tmp = right;
                        right = left;
                        left = tmp;
                    }

                    EncapsulateNoValue(left);

                    // In SQL, = NULL never yields true, so a null right side uses "is" instead: a
                    // == null becomes a is null.
                    if (right is ValueExpression r && r.Value == null)
                    {
                        Result.Append(" is ");
                    } else
                    { 
                        Result.Append(" = ");
                    }

                    break;

                case BinaryExpressionType.NotEqual:

                    // Same swap for inequality: null != a becomes a is not null.
                    if (left is ValueExpression l1 && l1.Value == null)
                    {
                        var tmp = right;
                        right = left;
                        left = tmp;
                    }

                    EncapsulateNoValue(left);

                    if (right is ValueExpression r1 && r1.Value == null)
                    {
                        Result.Append(" is not ");
                    } else
                    {
                        Result.Append(" <> ");
                    }
                        

                    break;

                // Other binary operators are handled entirely by the base visitor, which is why
                // this branch returns before the shared right-operand and notification steps.
                default:

                    base.Visit(expression);

                    return;
            }

            EncapsulateNoValue(right);
            
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(UnaryExpression expression)
        {
            switch (expression.Type)
            {
                case UnaryExpressionType.Not:
                    // Only negation is handled here; it is written as " not " followed by the
                    // operand.
                    Result.Append(" not ");
                    break;

                default:
                    base.Visit(expression);
                    return;
            }

            EncapsulateNoValue(expression.Expression);
            
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(SqlExpression sqlExpression)
        {
            // Statements are serialised one after another, with no separator between them.
            if (sqlExpression.Statements != null)
            {
                foreach (var expr in sqlExpression.Statements)
                {
                    expr.Accept(this);
                }
            }
        }

        public override void Visit(Property property)
        {
            // Names other than the ones listed append nothing.
            switch (property.Name)
            {
                case "caseid":
                    ProcessMappedColumn(ColumnRole.Case, "");
                    break;
                case "eventtype":
                    ProcessMappedColumn(ColumnRole.EventType, "");
                    break;
                case "fromeventtype":
                    ProcessMappedColumn(ColumnRole.EventType, "From");
                    break;
                case "toeventtype":
                    ProcessMappedColumn(ColumnRole.EventType, "To");
                    break;
                case "timestamp":
                    ProcessMappedColumn(ColumnRole.Timestamp, "");
                    break;
                case "fromtimestamp":
                    ProcessMappedColumn(ColumnRole.Timestamp, "From");
                    break;
                case "totimestamp":
                    ProcessMappedColumn(ColumnRole.Timestamp, "To");
                    break;
            }

            void ProcessMappedColumn(ColumnRole columnRole, string prefix)
            {
                string columnName;
                if (_columnRoleMappings != null)
                {
                    // If a non-null mapping lacks the role, the dictionary indexer throws
                    // KeyNotFoundException.
                    columnName = _columnRoleMappings[columnRole];
                }
                else
                {
                    columnName = columnRole.ToString();
                }

                // The prefix is added before encoding: totimestamp with Timestamp mapped to "ts"
                // yields the encoded label "Tots".
                Result.Append(_dialect.EncodeColumnLabel(Convert.ToString("" + prefix + columnName,
                    CultureInfo.InvariantCulture)));
            }
        }

        public override void Visit(ValueExpression expression)
        {
            // Literal formatting is left to the dialect, which uses the expression's value and its
            // column data type.
            Result.Append(_dialect.GetLiteralForValueExpression(expression.Value, expression.TypeAsColumnDataType));
        }

        #endregion
    }
}
