/*
 * Turns an expression tree into a tree of Node objects and renders it as indented JSON through
 * Result. Each Visit fills the current node with the expression's runtime type name, its relation
 * to the parent and string parameters. AddChildExpression then makes a child node and points
 * _currentNode and _relation at it while the child visits, then restores both.
 * OnLogicalExpressionVisited runs after a node's own children, so lookups and context chains come
 * after its operands.
 */
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using Selvano.Utils.Calc.Domain.Optimizations;

namespace Selvano.Utils.Calc.Domain
{
    public class AstSerializationVisitor : LogicalExpressionVisitor
    {
        /// <summary>
        /// This is the JSON shape of one tree entry: its type, its relation to the parent, optional
        /// parameters and ordered children.
        /// </summary>
        private class Node
        {
            [JsonProperty("type")]
            public string Type;

            [JsonProperty("relation")]
            public string Relation;

            [JsonProperty("parameters")]
            public Dictionary<string, object> Parameters;

            [JsonProperty("children")]
            public List<Node> Children = new List<Node>();

            public Node(Node parent)
            {
                // Attaching in the constructor means children appear in the order
                // AddChildExpression is called, before the child has visited and set its own data.
                parent?.Children.Add(this);
            }

            public void SetData(string type, string relation, Dictionary<string, object> parameters)
            {
                Type = type;
                Relation = relation;
                // An empty dictionary is stored as null, so nodes without parameters carry no
                // empty parameters object.
                Parameters = (parameters != null && parameters.Any()) ? parameters : null;
            }
        }

        private static readonly JsonConverter[] JsonConverters = { new SimpleDataTable.JsonConverter(true, false) };
        /// <summary>
        /// Holds the relation label for the node being filled. It is empty for the root and is
        /// swapped for each child by AddChildExpression.
        /// </summary>
        private string _relation = "";
        private readonly Node _root = new Node(null);
        /// <summary>
        /// Points to the node that the next AddNode fills. It starts at _root and moves down and
        /// back up as children are visited.
        /// </summary>
        private Node _currentNode;
        /// <summary>
        /// When true, optimized nodes also carry the expression they replaced as an original child.
        /// </summary>
        private readonly bool _includeOriginalsForOptimizations;

        public AstSerializationVisitor(bool includeOriginalsForOptimizations)
        {
            _currentNode = _root;
            _includeOriginalsForOptimizations = includeOriginalsForOptimizations;
        }

        public object Result
        {
            // Serializes the whole tree from the root each time it is read, so read it after
            // Accept has finished.
            get { return Functions.ToJson(_root, Formatting.Indented, false, true, JsonConverters); }
        }

        private void AddNode(LogicalExpression expression, IDictionary<string, string> parameters = null)
        {
            // Overwrites the current node's data rather than creating a node; that node was made
            // by AddChildExpression, or it is the root. The string-to-string parameters are
            // widened to object values for Node.
            _currentNode.SetData(
                expression.GetType().Name,
                _relation,
                parameters?.ToDictionary<KeyValuePair<string, string>, string, object>(key => key.Key, val => val.Value));
        }

        private void AddChildExpression(LogicalExpression expression, string relation)
        {
            // Null children are skipped entirely, so an absent optional part, such as a missing
            // false branch, produces no node.
            if (expression == null)
            {
                return;
            }
            var parentNode = _currentNode;
            // The new node is attached to the parent at once, so a child whose Visit never calls
            // AddNode still leaves an entry with no type.
            _currentNode = new Node(parent: parentNode);
            var oldRelation = _relation;
            try
            {
                _relation = relation;
                expression.Accept(this);
            }
            finally
            {
                // Restoring in finally keeps the parent's relation label intact even if the
                // child's visit throws.
                _relation = oldRelation;
            }
            _currentNode = parentNode;
        }

        /// <summary>
        /// This is the fallback for expression kinds without a dedicated overload. It records only
        /// the type name and relation, with no children.
        /// </summary>
        public override void Visit(LogicalExpression expression)
        {
            AddNode(expression);
        }

        public override void Visit(TernaryExpression expression)
        {
            AddNode(expression);
            AddChildExpression(expression.LeftExpression, "leftOperand");
            AddChildExpression(expression.MiddleExpression, "middleOperand");
            AddChildExpression(expression.RightExpression, "rightOperand");
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(BinaryExpression expression)
        {
            // For example, a + b gives a node of type BinaryExpression with parameter operator "+"
            // and children lhsOperand and rhsOperand, followed by any lookups on the sum.
            AddNode(expression, new Dictionary<string, string> { { "operator", expression.TypeAsString } });
            AddChildExpression(expression.LeftExpression, "lhsOperand");
            AddChildExpression(expression.RightExpression, "rhsOperand");
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(UnaryExpression expression)
        {
            AddNode(expression, new Dictionary<string, string> { { "operator", expression.TypeAsString } });
            AddChildExpression(expression.Expression, "operand");
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(ValueExpression expression)
        {
            // The value is rendered to compact JSON text and stored as a string parameter, so the
            // outer document carries that text rather than a nested object.
            AddNode(expression, new Dictionary<string, string> { { "value", Functions.ToJson(expression.Value, Formatting.None, false, true, JsonConverters) } });
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(Function function)
        {
            var parameters = new Dictionary<string, string>();
            // A name is written only when Name is set. OriginalName is preferred, to keep the
            // casing used for lookup.
            if (function.Identifier?.Name != null)
            {
                parameters["name"] = function.Identifier.OriginalName ?? function.Identifier.Name; //case-sensitivity when looking up functions
            }
            AddNode(function, parameters);
            if (function.FunctionDefinition != null)
            {
                AddChildExpression(function.FunctionDefinition, "definition");
            }
            // Arguments are labelled by position (parameter #0, parameter #1 and so on) and come
            // after any definition child.
            for (var n = 0; n < function.Expressions.Length; n++)
            {
                AddChildExpression(function.Expressions[n], $"parameter #{n}");
            }
            OnLogicalExpressionVisited(function);
        }

        public override void Visit(Block statement)
        {
            VisitExpressionWithExpressionList(statement, statement.Statements, "statement #");
        }

        public override void Visit(SqlExpression sqlExpression)
        {
            VisitExpressionWithExpressionList(sqlExpression, sqlExpression.Statements, "statement #");
        }

        public override void Visit(Identifier parameter)
        {
            AddNode(parameter, new Dictionary<string, string> { { "name", parameter.OriginalName }});
            OnLogicalExpressionVisited(parameter);
        }

        public override void Visit(Property parameter)
        {
            // Delegates to the Identifier overload, but the recorded type is still Property
            // because AddNode uses the runtime type.
            Visit((Identifier)parameter);
        }

        public override void Visit(ArrayExpression arrayExpression)
        {
            VisitExpressionWithExpressionList(arrayExpression, arrayExpression.Contents, "item #");
        }

        public override void Visit(DictionaryExpression expression)
        {
            AddNode(expression);
            if (expression.Contents != null)
            {
                for (var n = 0; n < expression.Contents.Count; n++)
                {
                    // Each entry yields two adjacent children sharing an index; for example, the
                    // second pair becomes key #1 and then value #1.
                    AddChildExpression(expression.Contents[n].Item1, $"key #{n}");
                    AddChildExpression(expression.Contents[n].Item2, $"value #{n}");
                }
            }
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(LookupExpression expression)
        {
            AddNode(expression);
            AddChildExpression(expression.Expression, "expression");
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(FunctionDefinitionExpression expression)
        {
            // An unnamed definition is labelled <anonymous>. includeContext is written as True or
            // False through bool's invariant formatting.
            AddNode(expression, new Dictionary<string, string> { 
                { "name", expression.FunctionName?.OriginalName ?? expression.FunctionName?.Name ?? "<anonymous>" },
                { "includeContext", expression.IncludeContext.ToString(CultureInfo.InvariantCulture) },
            });
            AddChildExpression(expression.Body, "body");
            if (expression.Arguments != null)
            {
                for (var n = 0; n < expression.Arguments.Count; n++)
                {
                    AddChildExpression(expression.Arguments[n], $"argument #{n}");
                }
            }
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(IncrementDecrementExpression expression)
        {
            // postfix becomes "True" or "False", while operator holds the expression's Operator
            // string unchanged.
            AddNode(expression, new Dictionary<string, string> { { "operator", expression.Operator }, { "postfix", expression.IsPostfix.ToString(CultureInfo.InvariantCulture) } });
            AddChildExpression(expression.Identifier, "variable");
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(ReturnStatement statement)
        {
            AddNode(statement);
            AddChildExpression(statement.Expression, "returnValue");
        }

        public override void Visit(IfStatement statement)
        {
            AddNode(statement);
            AddChildExpression(statement.Condition, "condition");
            AddChildExpression(statement.TrueStatement, "trueStatement");
            AddChildExpression(statement.FalseStatement, "falseStatement");
        }

        public override void Visit(WhileStatement statement)
        {
            AddNode(statement);
            AddChildExpression(statement.Condition, "condition");
            AddChildExpression(statement.Statement, "statement");
        }

        public override void Visit(ForStatement statement)
        {
            AddNode(statement);
            // Any of the four parts may be null and is then omitted, so a loop with no update
            // clause has no variableUpdation child.
            AddChildExpression(statement.VariableInitialization, "variableInitialization");
            AddChildExpression(statement.Condition, "condition");
            AddChildExpression(statement.Statement, "statement");
            AddChildExpression(statement.VariableUpdation, "variableUpdation");
        }

        public override void Visit(AssignmentExpression expression)
        {
            // One node stands for the whole chain, and isDeclaration comes from the head only.
            // Each link adds an l-value #k and r-value #k pair, so a two-link chain gives l-value
            // #0, r-value #0, l-value #1, r-value #1. Lookups of each link follow its own pair.
            AddNode(expression, new Dictionary<string, string> { { "isDeclaration", expression.IsDeclaration.ToString(CultureInfo.InvariantCulture) } });
            var curExpr = expression;
            var counter = 0;
            while (curExpr != null)
            {
                AddChildExpression(curExpr.LValue, $"l-value #{counter}");
                var rValueExpr = curExpr.RValue;
                // counter advances only after the r-value, so both halves of a link share one
                // index; a null RValue leaves its l-value without a partner.
                AddChildExpression(rValueExpr, $"r-value #{counter++}");
                OnLogicalExpressionVisited(curExpr);

                curExpr = curExpr.Next;
            }
        }

        /// <summary>
        /// Shared by Block, SqlExpression, ArrayExpression and ExpressionList. A null list gives a
        /// node with no children, and each item is labelled with the prefix plus its index, such as
        /// statement #2.
        /// </summary>
        private void VisitExpressionWithExpressionList(LogicalExpression expression, IList<LogicalExpression> expressions, string relationshipPrefix)
        {
            AddNode(expression);
            if (expressions != null)
            {
                for (var n = 0; n < expressions.Count; n++)
                {
                    AddChildExpression(expressions[n], $"{relationshipPrefix}{n}");
                }
            }
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(ExpressionList expressionList)
        {
            VisitExpressionWithExpressionList(expressionList, expressionList.Contents, "expression #");
        }

        /// <summary>
        /// Called after a node's own children, so lookups and the context-chain child are listed
        /// after them.
        /// </summary>
        public override void OnLogicalExpressionVisited(LogicalExpression expression)
        {
            if (expression.LookupExpressions != null)
            {
                for (var n = 0; n < expression.LookupExpressions.Count; n++)
                {
                    var lookupExpression = expression.LookupExpressions[n];
                    // Relations read lookup[]0 or null-conditional lookup[]0, where the index
                    // counts lookups on this expression.
                    AddChildExpression(lookupExpression, $"{(lookupExpression.NullConditional ? "null-conditional lookup" : "lookup")}[]{n}");
                }
            }
            if (expression.ChildInContext != null)
            {
                // The chained child's relation is . for a normal chain and : for any other chain
                // type, prefixed with ? when null-conditional, for example ?. or ?:.
                AddChildExpression(expression.ChildInContext, $"{((expression.ChildInContextNullConditional) ? "?" : "")}{((expression.ChildInContextChainType == ContextChainType.Normal) ? "." : ":")}");
            }
        }

        public override void Visit(TemplateStringLiteralExpression expr)
        {
            AddNode(expr);
            var expressions = expr.Expressions;
            if (expressions != null)
            {
                for (var n = 0; n < expressions.Count; n++)
                {
                    AddChildExpression(expressions[n], $"expression #{n}");
                }
            }
            OnLogicalExpressionVisited(expr);
        }

        public override void Visit(OptimizedExpression expr)
        {
            VisitOptimizeExpression(expr);
            expr.OnLogicalExpressionVisited(this);
        }

        private void VisitOptimizeExpression(OptimizedExpression expr, Dictionary<string, string> parameters = null)
        {
            AddNode(expr, parameters);
            // Without the flag, the replaced subtree is left out and only the optimized node
            // appears.
            if (_includeOriginalsForOptimizations)
            {
                AddChildExpression(expr.Original, "original");
            }
        }

        public override void Visit(ConstantExpression expr)
        {
            // isMutable goes through ToJson like value, so it is also a JSON-text string
            // parameter.
            VisitOptimizeExpression(expr, new Dictionary<string, string>
            {
                { "value", Functions.ToJson(expr.Value, Formatting.None, false, true, JsonConverters) },
                { "isMutable", Functions.ToJson(expr.IsMutableValue, Formatting.None, false, false) },
            });
            OnLogicalExpressionVisited(expr);
        }

        public override void Visit(BreakStatement statement)
        {
            // Break and continue have no children; only their type and relation are recorded.
            AddNode(statement);
        }

        public override void Visit(ContinueStatement statement)
        {
            AddNode(statement);
        }

        public override void Visit(SwitchStatement statement)
        {
            AddNode(statement);
            AddChildExpression(statement.Expression, "switch expression");
            if (statement.CaseClauseStatements != null)
            {
                for (var n = 0; n < statement.CaseClauseStatements.Count; n++)
                {
                    AddChildExpression(statement.CaseClauseStatements[n], $"case clause statement #{n}");
                }
            }
            // The default child is always added after all case clauses.
            if (statement.DefaultStatement != null)
            {
                AddChildExpression(statement.DefaultStatement, "default statement");
            }
        }

        public override void Visit(CaseClauseStatement statement)
        {
            AddNode(statement);
            AddChildExpression(statement.CaseExpression, "case expression");
            AddChildExpression(statement.Statements, "case statements");
        }

        public override void Visit(DefaultStatement statement)
        {
            AddNode(statement);
            AddChildExpression(statement.Statements, "default statements");
        }

        public override void Visit(TryStatement statement)
        {
            AddNode(statement);
            AddChildExpression(statement.TryBlock, "try statement");
            // Catch and finally are optional, so a try with only one of them gets only that child.
            if (statement.CatchClauseStatement != null)
            {
                AddChildExpression(statement.CatchClauseStatement, "catch clause statement");
            }
            if (statement.FinallyStatement != null)
            {
                AddChildExpression(statement.FinallyStatement, "finally statement");
            }
        }

        public override void Visit(CatchClauseStatement statement)
        {
            AddNode(statement);
            AddChildExpression(statement.ExceptionVariable, "exception variable");
            AddChildExpression(statement.CatchClauseBlock, "catch clause statements");
        }

        public override void Visit(FinallyStatement statement)
        {
            AddNode(statement);
            AddChildExpression(statement.FinallyBlock, "finally statements");
        }

        public override void Visit(ThrowStatement statement)
        {
            AddNode(statement);
            AddChildExpression(statement.Expression, "throw object");
        }
    }
}
