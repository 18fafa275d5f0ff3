/*
 * Turns a LogicalExpression tree into a parallel tree of Node objects and returns it as indented
 * JSON through Result. Each node records the expression's runtime type name, its relation to its
 * parent, optional string parameters and its children in visit order. The visitor keeps a cursor
 * (_currentNode) and the current relation label. Each Visit fills the node under the cursor
 * through AddNode and then descends through AddChildExpression, which creates the child node,
 * switches the label, dispatches Accept and then restores both. Most overloads finish with
 * OnLogicalExpressionVisited, which appends lookup and context-chain children.
 */
#region

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Antlr4.Runtime;
using Newtonsoft.Json;
using Selvano.Utils.Calc.Domain.Optimizations;

#endregion

namespace Selvano.Utils.Calc.Domain {
    public class AstSerializationVisitor : LogicalExpressionVisitor {
        /// <summary>
        /// When set, each optimized expression also gets its pre-optimization expression as an
        /// "original" child.
        /// </summary>
        private readonly bool _includeOriginalsForOptimizations;

        /// <summary>
        /// One output node. The JSON property names fixed here form the shape of the serialized
        /// tree.
        /// </summary>
        private class Node {
            [JsonProperty("type")]
            public string Type;

            [JsonProperty("relation")]
            public string Relation;

            [JsonProperty("parameters")]            
            public Dictionary<string, object> Parameters;

            [JsonProperty("children")]            
            public List<Node> Children = new List<Node>();

            /// <summary>
            /// A node joins its parent's Children as soon as it is constructed, so child order
            /// equals the order of AddChildExpression calls. Only the root is built with a null
            /// parent.
            /// </summary>
            public Node(Node parent) {
                parent?.Children.Add(this);
            }

            public void SetData(string type, string relation, Dictionary<string, object> parameters) {
                Type = type;
                Relation = relation;
                // An empty dictionary is stored as null, so a node with no parameters and one with
                // an empty set serialize alike.
                Parameters = parameters != null && parameters.Any() ? parameters : null;
            }
        }

        private readonly Node _root = new Node(null);
        /// <summary>
        /// The label written into the node being filled. It starts empty, so the root node has
        /// relation "".
        /// </summary>
        private string _relation = "";
        /// <summary>
        /// Always the node the next AddNode call writes to. It starts at the root and returns to
        /// the parent after each child.
        /// </summary>
        private Node _currentNode;

        /// <summary>
        /// Shared by Result and by value serialization, so SimpleDataTable values are written the
        /// same way at every level.
        /// </summary>
        private static readonly JsonConverter[] JsonConverters = {
            new SimpleDataTable.JsonConverter(true, false)
        };

        /// <summary>
        /// Serializes the whole tree again on every read. NaN values are allowed through rather
        /// than rejected.
        /// </summary>
        public object Result =>
            Functions.ToJson(_root, Formatting.Indented, false, allowNaN: true, converters: JsonConverters);

        public AstSerializationVisitor(bool includeOriginalsForOptimizations)
        {
            _currentNode = _root;
            _includeOriginalsForOptimizations = includeOriginalsForOptimizations;
        }

        /// <summary>
        /// Fills the current node rather than creating one. String values are copied into an
        /// object-valued dictionary to match Node.Parameters.
        /// </summary>
        private void AddNode(LogicalExpression expression, IDictionary<string, string> parameters = null) {
            _currentNode.SetData(expression.GetType().Name, _relation, parameters?.ToDictionary(key => key.Key, val => (object) val.Value));
        }

        private void AddChildExpression(LogicalExpression? expression, string relation) {
            // A null child creates no node, yet callers still count it in their indexes. A list
            // [a, null, c] therefore yields children labelled "item #0" and "item #2" only.
            if (expression == null)
                return;
            var previousNode = _currentNode;
            _currentNode = new Node(previousNode);
            var parentRelation = _relation;
            // The finally block restores the parent's label even if Accept throws. Without it,
            // later siblings would inherit the child's relation.
            try {
                _relation = relation;
                expression.Accept(this);
            } finally {
                _relation = parentRelation;
            }

            // Moves the cursor back so the caller's next AddNode or AddChildExpression targets the
            // parent again.
            _currentNode = previousNode;
        }

        public override void Visit(LogicalExpression expression) {
            AddNode(expression);
        }

        public override void Visit(TernaryExpression expression) {
            AddNode(expression);
            AddChildExpression(expression.LeftExpression, "leftOperand");
            AddChildExpression(expression.MiddleExpression, "middleOperand");
            AddChildExpression(expression.RightExpression, "rightOperand");
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(BinaryExpression expression) {
            AddNode(expression, new Dictionary<string, string>{
                {"operator", expression.TypeAsString},
            });
            AddChildExpression(expression.LeftExpression, "lhsOperand");
            AddChildExpression(expression.RightExpression, "rhsOperand");
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(UnaryExpression expression) {
            AddNode(expression, new Dictionary<string, string>
            {
                {"operator", expression.TypeAsString},
            });
            AddChildExpression(expression.Expression, "operand");
            OnLogicalExpressionVisited(expression);
        }

        /// <summary>
        /// The value is stored as its own JSON text, so it appears as a string nested inside the
        /// output JSON.
        /// </summary>
        public override void Visit(ValueExpression expression) {
            AddNode(expression, new Dictionary<string, string>
            {
                {
                    "value", Functions.ToJson(expression.Value, Formatting.None, false, allowNaN: true,
                        converters: JsonConverters)
                }
            });
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(Function function) {
            var parameters = new Dictionary<string, string>();
            // No name parameter is written when Name is null; otherwise OriginalName is preferred
            // and Name is the fallback.
            if(function.Identifier?.Name != null)
                parameters["name"] = function.Identifier.OriginalName ?? function.Identifier.Name;
            AddNode(function, parameters);
            if(function.FunctionDefinition != null)
                AddChildExpression(function.FunctionDefinition, "definition");
            for (var i = 0; i < function.Expressions.Length; ++i) {
                AddChildExpression(function.Expressions[i], $"parameter #{i}");
            }
            OnLogicalExpressionVisited(function);
        }

        public override void Visit(Block statement) => VisitExpressionWithExpressionList(statement, statement.Statements, "statement #");

        public override void Visit(SqlExpression sqlExpression) => VisitExpressionWithExpressionList(sqlExpression, sqlExpression.Statements, "statement #");

        public override void Visit(Identifier parameter) {
            AddNode(parameter, new Dictionary<string, string> {{"name", parameter.OriginalName}});
            OnLogicalExpressionVisited(parameter);
        }

        /// <summary>
        /// The node's type still reads "Property", because AddNode takes the runtime type name, not
        /// the cast type.
        /// </summary>
        public override void Visit(Property parameter) {
            Visit((Identifier) parameter);
        }

        public override void Visit(ArrayExpression arrayExpression) => VisitExpressionWithExpressionList(arrayExpression, arrayExpression.Contents, "item #");

        public override void Visit(DictionaryExpression expression) {
            AddNode(expression);
            if (expression.Contents != null) {
                for (var i = 0; i < expression.Contents.Count; ++i) {
                    // Keys and values are interleaved as siblings: "key #0", "value #0", "key #1"
                    // and so on.
                    AddChildExpression(expression.Contents[i].Item1, $"key #{i}");
                    AddChildExpression(expression.Contents[i].Item2, $"value #{i}");
                }
            }
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(LookupExpression expression) {
            AddNode(expression);
            AddChildExpression(expression.Expression, "expression");
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(FunctionDefinitionExpression expression) {
            // The name falls back from OriginalName to Name to "<anonymous>" when FunctionName is
            // null.
            AddNode(expression, new Dictionary<string, string> {
                {"name", expression.FunctionName?.OriginalName ?? expression.FunctionName?.Name ?? "<anonymous>"},
                {"includeContext", expression.IncludeContext.ToString(CultureInfo.InvariantCulture)}
            });

            AddChildExpression(expression.Body, "body");
            if (expression.Arguments != null) {
                for (var i = 0; i < expression.Arguments.Count; ++i) {
                    AddChildExpression(expression.Arguments[i], $"argument #{i}");
                }
            }

            OnLogicalExpressionVisited(expression);
        }

        /// <summary>
        /// Unlike most overloads, this one and the other statement overloads below skip
        /// OnLogicalExpressionVisited, so no lookup or context children are emitted for them.
        /// </summary>
        public override void Visit(ReturnStatement statement) {
            AddNode(statement);
            AddChildExpression(statement.Expression, "returnValue");
        }

        public override void Visit(IfStatement statement) {
            AddNode(statement);
            AddChildExpression(statement.Condition, "condition");
            AddChildExpression(statement.TrueStatement, "trueStatement");
            AddChildExpression(statement.FalseStatement, "falseStatement");
        }

        public override void Visit(WhileStatement statement) {
            AddNode(statement);
            AddChildExpression(statement.Condition, "condition");
            AddChildExpression(statement.Statement, "statement");
        }

        public override void Visit(AssignmentExpression expression) {
            AddNode(expression, new Dictionary<string,string>{ {"isDeclaration", expression.IsDeclaration.ToString(CultureInfo.InvariantCulture)}});
            // Chained assignments are flattened into one node. Each link adds an l-value and
            // r-value pair, and the post-increment sits in the second label so both share the
            // index: "l-value #0", "r-value #0", then "l-value #1". Each link's lookups and
            // context children are also attached to this one node.
            var current = expression;
            var i = 0;
            while (current != null) {
                AddChildExpression(current.LValue, $"l-value #{i}");
                AddChildExpression(current.RValue, $"r-value #{i++}");
                OnLogicalExpressionVisited(current);
                current = current.Next;
            }
        }

        /// <summary>
        /// Shared by blocks, SQL expressions, arrays and expression lists. A null list still
        /// produces the node itself, just with no list children.
        /// </summary>
        private void VisitExpressionWithExpressionList(LogicalExpression expression, IList<LogicalExpression>? expressions, string relationshipPrefix) {
            AddNode(expression);
            if (expressions != null) {
                for (var i = 0; i < expressions.Count; ++i) {
                    AddChildExpression(expressions[i], $"{relationshipPrefix}{i}");
                }
            }
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(ExpressionList expressionList) => VisitExpressionWithExpressionList(expressionList, expressionList.Contents, "expression #");

        /// <summary>
        /// Runs after the expression's own children, so lookups and chained context come last among
        /// its children. Lookup 0 is labelled "lookup[]0" or "null-conditional lookup[]0". A
        /// chained child is labelled "." for a normal chain and ":" otherwise, prefixed by "?" when
        /// null-conditional, as in "?:".
        /// </summary>
        public override void OnLogicalExpressionVisited(LogicalExpression expression) {
            if(expression.LookupExpressions != null) {
                for (var i = 0; i < expression.LookupExpressions.Count; ++i) {
                    var lookup = expression.LookupExpressions[i];
                    AddChildExpression(lookup, $"{(lookup.NullConditional ? "null-conditional lookup" : "lookup")}[]{i}");
                }
            }
            if (expression.ChildInContext != null) {
                AddChildExpression(expression.ChildInContext, (expression.ChildInContextNullConditional ? "?" : "") + (expression.ChildInContextChainType == ContextChainType.Normal ? "." : ":"));
            }
        }

        public override void Visit(TemplateStringLiteralExpression expr) {
            AddNode(expr);
            var exprs = expr.Expressions;
            if (exprs != null) {
                for (var i = 0; i < exprs.Count; ++i) {
                    AddChildExpression(exprs[i], $"expression #{i}");
                }
            }
            OnLogicalExpressionVisited(expr);
        }

        public override void Visit(OptimizedExpression expr)
        {
            VisitOptimizeExpression(expr);
            // After the node is written, control passes to the expression's own
            // OnLogicalExpressionVisited with this visitor, instead of the visitor's version being
            // called directly.
            expr.OnLogicalExpressionVisited(this);
        }

        private void VisitOptimizeExpression(OptimizedExpression expr, Dictionary<string, string>? parameters = null)
        {
            AddNode(expr, parameters);
            // Without the flag, only the optimized form appears in the output.
            if(_includeOriginalsForOptimizations)
                AddChildExpression(expr.Original, "original");
        }

        public override void Visit(ConstantExpression expr)
        {
            VisitOptimizeExpression(expr, new Dictionary<string, string>
            {
                {"value", Functions.ToJson(expr.Value, Formatting.None, false, allowNaN: true, converters: JsonConverters)},
                {"isMutable", Functions.ToJson(expr.IsMutableValue, Formatting.None, false, allowNaN: false) }
            });
            OnLogicalExpressionVisited(expr);
        }

        public override void Visit(BreakStatement statement) {
            AddNode(statement);
        }

        public override void Visit(ContinueStatement statement) {
            AddNode(statement);
        }

        public override void Visit(SwitchStatement statement) {
            AddNode(statement);
            AddChildExpression(statement.Expression, "switch expression");
            if (statement.CaseClauseStatements != null) {
                for (var i = 0; i < statement.CaseClauseStatements.Count; ++i) {
                    AddChildExpression(statement.CaseClauseStatements[i], $"case clause statement #{i}");
                }
            }

            if (statement.DefaultStatement != null)
            {
                AddChildExpression(statement.DefaultStatement, "default statement");
            }
        }

        public override void Visit(CaseClauseStatement statement) {
            AddNode(statement);
            AddChildExpression(statement.CaseExpression, "case expression");
            AddChildExpression(statement.Statements, "case statements");
        }

        public override void Visit(DefaultStatement statement) {
            AddNode(statement);
            AddChildExpression(statement.Statements, "default statements");
        }
    }
}
