/*
 * Turns a parsed calculation expression tree into SQL text, appending to the inherited Result
 * builder as each node is visited. Quoting, literals, most functions and division are handed to
 * the SqlDialect, and column names pass through an optional resolver before they are written.
 * Every column written for a column() call or an event-log property is added to UsedColumns, so
 * callers can see which columns the SQL reads. The _disableCastsFor field marks one expression
 * whose literal is written with GetLiteral instead of GetLiteralForValueExpression. It is set
 * around object keys and lookup targets, and each visit restores the previous value in a finally
 * block, so nested visits unwind correctly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Dialect;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Sql;

namespace Selvano.Utils.Calc.Domain {
    public class SqlSerializationVisitor : SerializationVisitor {
        private readonly BaseContext _context;
        private readonly SqlDialect _dialect;
        /// <summary>
        /// Gives the real column name for each ColumnRole used by AddColumnReference. When the map
        /// is null, the enum member name is used. When the map is not null but lacks a role, the
        /// Dictionary indexer throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<ColumnRole, string> _columnRoleMappings;

        /// <summary>
        /// Compared by reference in Visit(ValueExpression); only the exact instance stored here
        /// gets the plain literal form.
        /// </summary>
        private LogicalExpression _disableCastsFor = null;

        /// <summary>
        /// Optional hook that may rewrite a column reference, for example to attach a table name.
        /// When it is null, names are used as written.
        /// </summary>
        private readonly Func<ColumnReference, ColumnReference> _columnNameResolver;

        /// <summary>
        /// Saved before each function visit and restored afterwards, so a value set while one
        /// function is serialized does not leak into sibling expressions.
        /// </summary>
        public string CurrentDatePart { get; set; }

        private StringComparer ColumnNameComparer => _dialect.ColumnNameComparer;

        /// <summary>
        /// Holds references from column() calls and role properties only; plain identifiers written
        /// by Visit(Identifier) are not added here.
        /// </summary>
        public readonly HashSet<ColumnReference> UsedColumns = new HashSet<ColumnReference>();

        public SqlSerializationVisitor(BaseContext context, SqlDialect dialect, Dictionary<ColumnRole, string> columnRoleMappings = null, Func<ColumnReference, ColumnReference> columnNameResolver = null) {
            _context = context;
            _dialect = dialect;
            _columnRoleMappings = columnRoleMappings;
            _columnNameResolver = columnNameResolver;
        }

        public override void Visit(Identifier parameter) {
            var colRef = ResolveColumnName(parameter.OriginalName);
            // Writes "table.column" only when the resolver supplied a table; otherwise only the
            // encoded column label.
            Result.Append(colRef.HasTableDefined ? _dialect.EncodeTableName(colRef.TableName) + "." + _dialect.EncodeColumnLabel(colRef.ColumnName) : _dialect.EncodeColumnLabel(colRef.ColumnName));
        }

        /// <summary>
        /// Always starts from a reference with no table and the dialect's name comparer; the
        /// resolver, if any, decides the final form.
        /// </summary>
        private ColumnReference ResolveColumnName(string columnName) {
            if (_columnNameResolver == null)
                return new ColumnReference(columnName, null, ColumnNameComparer);
            else
                return _columnNameResolver(new ColumnReference(columnName, null, ColumnNameComparer));
        }

        public override void Visit(Function function) {
            var prevDatePart = CurrentDatePart;
            try {
                // For column(...), each argument is evaluated by the context, turned into an
                // invariant-culture string, resolved, recorded and written. Commas go between
                // arguments, so column("a","b") yields two references separated by ",".
                if (function.Identifier?.Name == "column") {
                    for (var i = 0; i < function.Expressions.Length; i++) {
                        var columnName = Convert.ToString(_context.EvaluateChildExpression(function.Expressions[i]), CultureInfo.InvariantCulture);
                        var valRef = ResolveColumnName(columnName);
                        UsedColumns.Add(valRef);
                        Result.Append(valRef.ToString(_dialect));
                        if (i < function.Expressions.Length - 1) Result.Append(",");
                    }
                }
                else _dialect.AcceptSqlFunction(this, function);

                OnLogicalExpressionVisited(function);
            } finally {
                CurrentDatePart = prevDatePart;
            }
        }

        /// <summary>
        /// Writes the left operand and the operator here, then the shared step after the switch
        /// writes the right operand. The default branch hands the whole node to the base class and
        /// returns early, so the right side is not written twice.
        /// </summary>
        public override void Visit(BinaryExpression expression) {
            var leftOperand = expression.LeftExpression;
            var rightOperand = expression.RightExpression;
            var type = expression.Type;

            switch (type) {
                case BinaryExpressionType.And:
                    EncapsulateNoValue(leftOperand);
                    Result.Append(" and ");
                    break;
                case BinaryExpressionType.Or:
                    EncapsulateNoValue(leftOperand);
                    Result.Append(" or ");
                    break;
                case BinaryExpressionType.Equal:
                    // A null literal on the left is swapped to the right, so "null == x" becomes
                    // "x is null". In SQL, "= null" never matches.
                    if (leftOperand is ValueExpression valueExpression && valueExpression.Value == null) {
                        var temp = rightOperand;
                        rightOperand = leftOperand;
                        leftOperand = temp;
                    }

                    EncapsulateNoValue(leftOperand);
                    if (rightOperand is ValueExpression valueExpression2 && valueExpression2.Value == null) Result.Append(" is ");
                    else Result.Append(" = ");

                    break;
                case BinaryExpressionType.NotEqual:
                    if (leftOperand is ValueExpression valueExpression1 && valueExpression1.Value == null) {
                        var temp = rightOperand;
                        rightOperand = leftOperand;
                        leftOperand = temp;
                    }

                    EncapsulateNoValue(leftOperand);
                    if (rightOperand is ValueExpression valueExpression3 && valueExpression3.Value == null) Result.Append(" is not ");
                    else Result.Append(" <> ");

                    break;
                // The dialect writes the left operand of a division. The right operand is still
                // written by the shared step below.
                case BinaryExpressionType.Div:
                    _dialect.SerializeLeftOperandOfDivision(this, leftOperand);
                    break;
                default:
                    base.Visit(expression);
                    return;
            }

            EncapsulateNoValue(rightOperand);

            OnLogicalExpressionVisited(expression);
        }

        /// <summary>
        /// Only "not" gets SQL-specific output; every other unary type goes wholly to the base
        /// class.
        /// </summary>
        public override void Visit(UnaryExpression expression) {
            var type = expression.Type;
            switch (type) {
                case UnaryExpressionType.Not:
                    Result.Append(" not ");
                    break;
                default:
                    base.Visit(expression);
                    return;
            }

            EncapsulateNoValue(expression.Expression);

            OnLogicalExpressionVisited(expression);
        }

        /// <summary>
        /// Statements are serialized in order with no separator between them.
        /// </summary>
        public override void Visit(SqlExpression sqlExpression) {
            if (sqlExpression.Statements != null) {
                foreach (var expression in sqlExpression.Statements) {
                    expression.Accept(this);
                }
            }
        }

        /// <summary>
        /// Maps event-log property names to role columns, with "From" or "To" prefixed for the pair
        /// variants. With no role map, "fromtimestamp" resolves the name "FromTimeStamp". Any other
        /// name throws CalculationException.
        /// </summary>
        public override void Visit(Property property) {
            switch (property.Name) {
                case "caseid":
                    AddColumnReference(ColumnRole.CaseId);
                    break;
                case "eventtype":
                    AddColumnReference(ColumnRole.EventType);
                    break;
                case "fromeventtype":
                    AddColumnReference(ColumnRole.EventType, "From");
                    break;
                case "toeventtype":
                    AddColumnReference(ColumnRole.EventType, "To");
                    break;
                case "timestamp":
                    AddColumnReference(ColumnRole.TimeStamp);
                    break;
                case "fromtimestamp":
                    AddColumnReference(ColumnRole.TimeStamp, "From");
                    break;
                case "totimestamp":
                    AddColumnReference(ColumnRole.TimeStamp, "To");
                    break;
                default: throw new CalculationException("Unsupported property used in SQL expression: " + property.Name, ExceptionCodes.CalculationException);
            }
        }

        /// <summary>
        /// Typed SQL objects are first turned into dictionaries. Dictionaries are written as
        /// {key:value} and other collections as [...]. The IDictionary check must come before
        /// ICollection, because a dictionary is also a collection.
        /// </summary>
        public override void Visit(ValueExpression expression) {
            var val = expression.Value;
            if (val is ITypedSqlObject typedSqlObject) val = typedSqlObject.ToDictionaryForSqlSerialization();
            if (val is IDictionary dict) {
                Result.Append("{");
                // One scratch ValueExpression is re-initialized and reused for every key and
                // value, which avoids allocating a new expression per item.
                var keyExpr = new ValueExpression(null, false);
                var first = true;
                foreach (var key in dict.Keys) {
                    if (first) first = false;
                    else Result.Append(",");
                    keyExpr.InitializeForValue(Convert.ToString(key, CultureInfo.InvariantCulture));
                    var prev = _disableCastsFor;
                    // Casts are disabled only while the key is written. The field is restored
                    // before the same scratch object is re-initialized with the value, so values
                    // still get the cast form.
                    _disableCastsFor = keyExpr;
                    try {
                        Visit(keyExpr);
                    } finally {
                        _disableCastsFor = prev;
                    }
                    Result.Append(":");
                    keyExpr.InitializeForValue(dict[key]);
                    Visit(keyExpr);
                }
                Result.Append("}");
            } else if (val is ICollection collection) {
                Result.Append("[");
                var valueExpr = new ValueExpression(null, false);
                var first = true;
                foreach (var subval in collection) {
                    if (first) first = false;
                    else Result.Append(",");
                    valueExpr.InitializeForValue(subval);
                    Visit(valueExpr);
                }
                Result.Append("]");
            } else {
                // A data frame becomes its full SQL script and a table becomes its name in the
                // data source; both are typed as String. Any other value uses the expression's own
                // value and type.
                var literal = val is Sql.SqlDataFrame sqlDataFrame
                    ? (object) sqlDataFrame.GetFullScript()
                    : val is IDataTable tableFrame ? tableFrame.GetNameInDataSource(_context) : expression.Value;
                var colType = val is Sql.SqlDataFrame ? ColumnDataType.String : val is IDataTable ? ColumnDataType.String : expression.TypeAsColumnDataType;
                var literalStr = _disableCastsFor == expression
                    ? _dialect.GetLiteral(literal, new ColumnDataTypeConfiguration(colType))
                    : _dialect.GetLiteralForValueExpression(literal, new ColumnDataTypeConfiguration(colType));
                Result.Append(literalStr);
            }
        }

        /// <summary>
        /// The looked-up inner expression is written with casts disabled for that node only, then
        /// the previous marker is restored.
        /// </summary>
        public override void Visit(LookupExpression expression) {
            var prev = _disableCastsFor;
            _disableCastsFor = expression.Expression;
            try {
                expression.Expression.Accept(this);
            } finally {
                _disableCastsFor = prev;
            }
            OnLogicalExpressionVisited(expression);
        }

        /// <summary>
        /// Object literals need a dialect with variant support. Keys are written without casts and
        /// values with them.
        /// </summary>
        public override void Visit(DictionaryExpression expression) {
            if (!_dialect.SupportsVariantDataType) throw new CalculationException("Object expressions are not supported in SQL expressions for "+ _dialect.Name + " SQL dialect.", ExceptionCodes.CalculationException);
            Result.Append("{");
            var first = true;
            foreach (var keyValue in expression.Contents) {
                if (!first) Result.Append(",");
                else first = false;
                var prev = _disableCastsFor;
                _disableCastsFor = keyValue.Item1;
                try {
                    keyValue.Item1.Accept(this);
                } finally {
                    _disableCastsFor = prev;
                }
                Result.Append(":");
                keyValue.Item2.Accept(this);
            }
            Result.Append("}");
            OnLogicalExpressionVisited(expression);
        }

        /// <summary>
        /// Array literals also need variant support. Each element is serialized in order, separated
        /// by commas.
        /// </summary>
        public override void Visit(ArrayExpression arrayExpression) {
            if (!_dialect.SupportsVariantDataType) throw new CalculationException("Array expressions are not supported in SQL expressions for " + _dialect.Name + " SQL dialect.", ExceptionCodes.CalculationException);
            Result.Append("[");
            var first = true;
            foreach (var expr in arrayExpression.Contents) {
                if (first) first = false;
                else Result.Append(",");
                expr.Accept(this);
            }
            Result.Append("]");
            OnLogicalExpressionVisited(arrayExpression);
        }

        /// <summary>
        /// Lets dialect code evaluate a subexpression to a concrete value through the same context.
        /// </summary>
        public object Evaluate(LogicalExpression expr) {
            return _context.EvaluateChildExpression(expr);
        }

        /// <summary>
        /// Builds a throwaway visitor with no role map or resolver, and returns the SQL literal
        /// text for a single value.
        /// </summary>
        public static string SerializeValue(BaseContext context, SqlDialect sqlDialect, object value) {
            var valueExpression = new ValueExpression(value);
            var w = new SqlSerializationVisitor(context, sqlDialect);
            w.Visit(valueExpression);
            return w.Result.ToString();
        }


        /// <summary>
        /// The role's column name gets the optional prefix, is resolved, recorded in UsedColumns
        /// and written in dialect form.
        /// </summary>
        private void AddColumnReference(ColumnRole columnRole, string prefix = "") {
            string columnName;
            if (_columnRoleMappings != null) columnName = _columnRoleMappings[columnRole];
            else columnName = columnRole.ToString();
            var resolved = ResolveColumnName(prefix + columnName);
            UsedColumns.Add(resolved);
            Result.Append(resolved.ToString(_dialect));
        }
    }
}
