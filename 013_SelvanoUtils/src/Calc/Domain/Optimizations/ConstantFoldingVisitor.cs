/*
 * Rewrites an expression tree in place so that parts whose value does not depend on runtime input
 * are computed once and replaced by ConstantExpression nodes. While walking, it tracks per level
 * whether the node itself (body) and what is chained after it (tail) are constant. PushState and
 * PopState give each nested level fresh flags and restore the caller's afterwards. Visit methods
 * decide constancy per node type. When a node cannot be folded as a whole, its constant parts are
 * folded one by one through ConvertToFoldedExpression, which evaluates them against a private
 * child context and keeps the original on any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;

namespace Selvano.Utils.Calc.Domain.Optimizations
{
    public class ConstantFoldingVisitor : SimpleRecursingVisitor
    {
        private EvaluationVisitor _evaluationVisitor;
        private readonly BaseContext _evaluationContext;

        /// <summary>
        /// Flags for one level of the walk; a node can be replaced as a whole only when both body
        /// and tail are set.
        /// </summary>
        class State
        {
            public bool IsConstantBody = true;
            public bool IsConstantTail = true;
            public bool IsConstant
            {
                get => IsConstantBody && IsConstantTail;
                // Setting true resets both flags, but setting false clears only the body. So after
                // IsConstant = false the tail can still read as constant, and the chained children
                // can still be folded on their own.
                set
                {
                    if (value == true)
                    {
                        this.IsConstantBody = IsConstantTail = value;
                    }
                    else
                    {
                        this.IsConstantBody = false;
                    }
                }
            }
        }

        /// <summary>
        /// The new level starts with both flags set. Callers must read what they need before
        /// PopState, which discards the nested level.
        /// </summary>
        private void PushState()
        {
            _states.Push(_currentState);
            _currentState = new State();
        }
        private void PopState()
        {
            _currentState = _states.Pop();
        }

        private bool IsConstantBody => _currentState.IsConstantBody;
        private bool IsConstantTail { get => _currentState.IsConstantTail; set => _currentState.IsConstantTail = value; }
        private bool IsConstant { get => _currentState.IsConstant; set => _currentState.IsConstant = value; }
        private Stack<State> _states = new Stack<State>();
        private State _currentState = new State();

        public ConstantFoldingVisitor(BaseContext evaluationContext)
        {
            _evaluationContext = evaluationContext.CreateChildContext(null, false); // Use a copy of the evaluation context for optimization, so that it will not contain any mutated values due to volatile function calls.
        }

        /// <summary>
        /// Runs after a node's own Visit: lookups and the child chain are checked in a nested
        /// level. Only their combined result is fed into the caller's tail flag; the body flag
        /// stays as the Visit method left it.
        /// </summary>
        public override void OnLogicalExpressionVisited(LogicalExpression expression)
        {
            PushState();

            expression.LookupExpressions?.Each(expr =>
            {
                expr.Accept(this);
            });

            // When chaining recursion is not allowed, the lookups' result is dropped and the
            // caller's flags are unchanged.
            if (!AllowChainingRecursion(expression))
            {
                PopState();
                return;
            }

            if (expression.ChildInContext != null)
            {
                var chain = new List<LogicalExpression>();
                for (var tail = expression.ChildInContext; tail != null; tail = tail.ChildInContext)
                {
                    chain.Add(tail);
                }

                bool? prevConstantnessOfChildrenInContext = null;

                // Children are checked from the deepest outwards, each in its own level, so each
                // node's deeper neighbour has already been judged.
                foreach (var tail in chain.Reverse<LogicalExpression>())
                {
                    PushState();
                    RecurseOneLevelOfChainingToChildExpression(tail, (expr) => expr.Accept(this));
                    var isConstant = this.IsConstant;
                    PopState();

                    // A constant run at the end of the chain is folded below the first
                    // non-constant node above it. For x.a.b with b constant and a not, b is
                    // replaced by a constant hung under a.
                    if (prevConstantnessOfChildrenInContext == true && !isConstant)
                    {
                        tail.ChildInContext = this.ConvertToFoldedExpression(tail.ChildInContext, true);
                    }
                    prevConstantnessOfChildrenInContext = isConstant;
                }
                var lookupsAreConstant = IsConstant;
                PopState();

                // The caller's tail stays constant only if its lookups and its first child were
                // both found constant.
                this.IsConstantTail &= lookupsAreConstant && prevConstantnessOfChildrenInContext.GetValueOrDefault();
                // A non-constant node whose whole chain is constant keeps itself, and the chain
                // becomes one constant.
                if (!IsConstantBody && IsConstantTail)
                {
                    expression.ChildInContext = this.ConvertToFoldedExpression(expression.ChildInContext, true);
                }
            }
            else if (expression.ChildInContext == null)
            {
                var tmp = IsConstant;
                PopState();
                this.IsConstantTail &= tmp;
            }
            else
            {
                PopState();
            }
        }

        /// <summary>
        /// Folds only when the current body is constant, and includes the tail only when that is
        /// constant too.
        /// </summary>
        public LogicalExpression ConvertToFoldedExpressionIfNeeded(LogicalExpression expr)
        {
            if (IsConstantBody)
            {
                return ConvertToFoldedExpression(expr, IsConstant);
            }
            return expr;
        }

        public LogicalExpression ConvertToFoldedExpression(LogicalExpression expr, bool convertTailToo)
        {
            // Nulls and plain literal values come back unchanged, so optional parts can be passed
            // without checks.
            if (expr == null || expr is ValueExpression)
            {
                return expr;
            }
            // Created on first use and reused; it always evaluates against the copied context.
            _evaluationVisitor = _evaluationVisitor ?? new EvaluationVisitor(_evaluationContext, true);

            object result;
            if (convertTailToo)
            {
                try
                {
                    // Any exception during this trial evaluation leaves the expression unfolded,
                    // to be evaluated at run time as written.
                    result = _evaluationVisitor.Evaluate(expr, _evaluationContext.Root, ContextChainType.Normal, false, false);
                }
                catch (Exception e)
                {
                    return expr;
                }
                // The result's context type lets the ConstantExpression pick up a cloner for
                // mutable values.
                var ctxType = _evaluationContext.GetCalculationContextTypeForObject(result);
                return new ConstantExpression(expr, result, ctxType);
            }
            else
            {
                // The replacement node is created before evaluation and dropped if evaluation
                // throws. On success it receives the value through InitializeForValue.
                var newExpr = expr.CreateConstantFoldedExpressionWithSameTail();

                try
                {
                    result = _evaluationVisitor.Evaluate(expr, _evaluationContext.Root, ContextChainType.Normal, false, false);
                }
                catch (Exception e)
                {
                    return expr;
                }
                var ctxType = _evaluationContext.GetCalculationContextTypeForObject(result);
                newExpr.InitializeForValue(result, ctxType);
                return newExpr;
            }
        }

        /// <summary>
        /// Checks sibling expressions in one nested level. If all are constant nothing changes, so
        /// the parent can later be folded whole. Otherwise each entry with a constant body is
        /// folded on its own, and the caller is marked non-constant. Null entries count as constant
        /// and stay null.
        /// </summary>
        private void ConvertToNonConstantExpressionListIfNeeded(IList<LogicalExpression> expressions)
        {
            if (expressions == null || expressions.Count == 0)
            {
                return;
            }
            var isNotConstant = false;
            var isConstants = new bool[expressions.Count];
            var isConstantBodys = new bool[expressions.Count];

            PushState();

            for (int i = 0; i < expressions.Count; i++)
            {
                var expr = expressions[i];
                // Each entry starts from fresh flags, so a non-constant sibling does not affect
                // the next one.
                IsConstant = true;
                expr?.Accept(this);
                isNotConstant |= !(isConstants[i] = IsConstant);
                isConstantBodys[i] = IsConstantBody;
            }
            PopState();

            if (isNotConstant)
            {
                for (int i = 0; i < expressions.Count; i++)
                {
                    if (isConstantBodys[i])
                    {
                        expressions[i] = this.ConvertToFoldedExpression(expressions[i], isConstants[i]);
                    }
                }
                // Only the caller's body flag is cleared here; its tail flag is kept.
                IsConstant = false;
            }
        }
        // BEGIN - Expressions

        public override void Visit(Function function)
        {
            if ((function.MatchingBuiltInFunctions?.Length ?? 0) == 0)
            {
                // With no matching built-ins, the call counts as constant only when it has a
                // FunctionDefinition.
                IsConstant = function.FunctionDefinition != null;
                ConvertToNonConstantExpressionListIfNeeded(function.Expressions);
            }
            else if (!(function.MatchingBuiltInFunctions.Any(bif => bif.ContextName == null) && function.MatchingBuiltInFunctions.All(func => func.Flags.HasFlag(FunctionDefinition.FlagsType.IsConstantFoldable))))
            {
                // For a non-foldable call, each argument with a constant body is folded
                // separately, even when all of them are, because the call itself is never
                // replaced.
                if (function.Expressions.OrEmptyIfNull().Any())
                {
                    PushState();
                    for (int i = 0; i < function.Expressions.Length; i++)
                    {
                        var expr = function.Expressions[i];
                        IsConstant = true;
                        expr.Accept(this);
                        if (IsConstantBody)
                        {
                            function.Expressions[i] = this.ConvertToFoldedExpression(expr, IsConstant);
                        }
                    }
                    PopState();
                }
                IsConstant = false;

                OnLogicalExpressionVisited(function);
                return;
            }
            else
            {
                ConvertToNonConstantExpressionListIfNeeded(function.Expressions);

                function.FunctionDefinition?.Accept(this);

                OnLogicalExpressionVisited(function);
            }
        }

        public override void Visit(ArrayExpression expression)
        {
            ConvertToNonConstantExpressionListIfNeeded(expression.Contents);
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(DictionaryExpression expression)
        {
            // Works like the list check but keeps key and value flags apart. A pair is rebuilt as
            // a new tuple when either side has a constant body, and the other side is kept as it
            // was.
            if ((expression.Contents?.Count ?? 0) > 0)
            {
                var isNotConstant = false;
                var isConstants = new bool[expression.Contents.Count, 2];
                var isConstantBodys = new bool[expression.Contents.Count, 2];
                PushState();
                for (int i = 0; i < expression.Contents.Count; i++)
                {
                    var content = expression.Contents[i];
                    IsConstant = true;
                    content.Item1?.Accept(this);
                    isNotConstant |= !(isConstants[i, 0] = IsConstant);
                    isConstantBodys[i, 0] = IsConstantBody;
                    IsConstant = true;
                    content.Item2?.Accept(this);
                    isNotConstant |= !(isConstants[i, 1] = IsConstant);
                    isConstantBodys[i, 1] = IsConstantBody;
                }
                PopState();
                if (isNotConstant)
                {
                    for (int i = 0; i < expression.Contents.Count; i++)
                    {
                        if (isConstantBodys[i, 0] || isConstantBodys[i, 1])
                        {
                            var content = expression.Contents[i];
                            var newKey = isConstantBodys[i, 0] ? this.ConvertToFoldedExpression(content.Item1, isConstants[i, 0]) : content.Item1;
                            var newContent = isConstantBodys[i, 1] ? this.ConvertToFoldedExpression(content.Item2, isConstants[i, 1]) : content.Item2;
                            expression.Contents[i] = new Tuple<LogicalExpression, LogicalExpression>(newKey, newContent);
                        }
                    }
                    IsConstant = false;
                }
            }

            OnLogicalExpressionVisited(expression);
        }
        public override void Visit(ExpressionList expressionList)
        {
            ConvertToNonConstantExpressionListIfNeeded(expressionList.Contents);
            OnLogicalExpressionVisited(expressionList);
        }

        public override void Visit(Block statement)
        {
            ConvertToNonConstantExpressionListIfNeeded(statement.ChildExpressions);
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(TemplateStringLiteralExpression expr)
        {
            ConvertToNonConstantExpressionListIfNeeded(expr.Expressions);
            OnLogicalExpressionVisited(expr);
        }

        public override void Visit(BreakStatement statement)
        {
            // Break and continue are never folded.
            IsConstant = false;
            OnLogicalExpressionVisited(statement);
        }
        public override void Visit(ContinueStatement statement)
        {
            IsConstant = false;
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(Property property)
        {
            if ((property.MatchingBuiltInProperties?.Length ?? 0) == 0)
            {
                // A property without a matching built-in is never constant.
                IsConstant = false;
            }
            else
            {
                var containsCtxNullInImplementation = property.MatchingBuiltInProperties.Any(bif => bif.ContextName == null);
                // This ANDs into the current flags instead of resetting them, so a property met
                // after a non-constant part stays non-constant.
                IsConstant &= containsCtxNullInImplementation && property.MatchingBuiltInProperties.All(func => func.Flags.HasFlag(FunctionDefinition.FlagsType.IsConstantFoldable));
            }
            OnLogicalExpressionVisited(property);
        }

        public override void Visit(SqlExpression sqlExpression)
        {
            IsConstant = false;
            OnLogicalExpressionVisited(sqlExpression);
        }

        public override void Visit(WhileStatement statement)
        {
            // Condition and body are folded separately, while the loop itself is always marked
            // non-constant.
            IsConstant = true;
            statement.Condition.Accept(this);
            if (IsConstantBody)
            {
                statement.Condition = this.ConvertToFoldedExpression(statement.Condition, IsConstant);
            }
            if (statement.Statement != null)
            {
                IsConstant = true;
                statement.Statement.Accept(this);
                if (IsConstantBody)
                {
                    statement.Statement = this.ConvertToFoldedExpression(statement.Statement, IsConstant);
                }
            }
            IsConstant = false;
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(ForStatement statement)
        {
            IsConstant = true;
            statement.VariableInitialization?.Accept(this);
            if (IsConstantBody)
            {
                // A missing part stays null, since ConvertToFoldedExpression returns null
                // unchanged.
                statement.VariableInitialization = this.ConvertToFoldedExpression(statement.VariableInitialization, IsConstant);
            }
            IsConstant = true;
            statement.Condition?.Accept(this);
            if (IsConstantBody)
            {
                statement.Condition = this.ConvertToFoldedExpression(statement.Condition, IsConstant);
            }

            if (statement.Statement != null)
            {
                IsConstant = true;
                statement.Statement.Accept(this);
                if (IsConstantBody)
                {
                    statement.Statement = this.ConvertToFoldedExpression(statement.Statement, IsConstant);
                }
            }

            IsConstant = true;
            statement.VariableUpdation?.Accept(this);
            if (IsConstantBody)
            {
                statement.VariableUpdation = this.ConvertToFoldedExpression(statement.VariableUpdation, IsConstant);
            }

            IsConstant = false;
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(IncrementDecrementExpression expression)
        {
            // Increments and decrements are never constant.
            IsConstant = false;
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(ReturnStatement statement)
        {
            // The returned expression can be folded, but the return statement itself is marked
            // non-constant.
            if (statement.Expression != null)
            {
                IsConstant = true;
                statement.Expression.Accept(this);
                if (IsConstantBody)
                {
                    statement.Expression = this.ConvertToFoldedExpression(statement.Expression, IsConstant);
                }
            }

            IsConstant = false;
            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(FunctionDefinitionExpression expression)
        {
            // The body is visited without resetting the flags, so a definition met in a
            // non-constant context does not fold its body.
            var oldIsConstant = IsConstant;
            expression.Body?.Accept(this);
            if (oldIsConstant && IsConstant)
            {
                if (!expression.IsAnonymous)
                {
                    expression.Body = this.ConvertToFoldedExpression(expression.Body, true);
                }
            }

            expression.Arguments?.Each(arg =>
            {
                arg.Accept(this);
            });
            expression.FunctionName?.Accept(this);
            // A named definition is never constant. An anonymous one keeps the constancy it
            // reached, so it can itself be folded as a value.
            IsConstant &= expression.IsAnonymous; // If it is fold-able

            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(AssignmentExpression expression)
        {
            // The right side is folded, tail included, only when fully constant under the
            // inherited flags; the assignment is always kept.
            expression.RValue?.Accept(this);
            if (IsConstant)
            {
                expression.RValue = this.ConvertToFoldedExpression(expression.RValue, true);
            }
            IsConstant = false;

            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(TernaryExpression expression)
        {
            // The parts go through a temporary list because the list check may replace entries,
            // and the results are written back afterwards.
            var dummyArray = new List<LogicalExpression>
            {
                expression.LeftExpression,
                expression.MiddleExpression,
                expression.RightExpression
            };
            ConvertToNonConstantExpressionListIfNeeded(dummyArray);
            expression.LeftExpression = dummyArray[0];
            expression.MiddleExpression = dummyArray[1];
            expression.RightExpression = dummyArray[2];
            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(BinaryExpression expression)
        {
            var dummyArray = new List<LogicalExpression>
            {
                expression.LeftExpression,
                expression.RightExpression
            };

            ConvertToNonConstantExpressionListIfNeeded(dummyArray);
            expression.LeftExpression = dummyArray[0];
            expression.RightExpression = dummyArray[1];

            OnLogicalExpressionVisited(expression);
        }

        public override void Visit(IfStatement statement)
        {
            var dummyArray = new List<LogicalExpression>
            {
                statement.Condition,
                statement.TrueStatement,
                statement.FalseStatement,
            };
            ConvertToNonConstantExpressionListIfNeeded(dummyArray);
            statement.Condition = dummyArray[0];
            statement.TrueStatement = dummyArray[1];
            statement.FalseStatement = dummyArray[2];
            OnLogicalExpressionVisited(statement);
        }
        public override void Visit(SwitchStatement statement)
        {
            // The selector, every case clause and the default can each lower the flags, and the
            // saved outer value is ANDed back at the end.
            var oldIsConst = IsConstant;
            IsConstant = true;
            statement.Expression.Accept(this);
            if (IsConstantBody)
            {
                statement.Expression = this.ConvertToFoldedExpression(statement.Expression, IsConstant);
            }
            statement.CaseClauseStatements.Each(ccSt =>
            {
                ccSt.Accept(this);
            });
            statement.DefaultStatement?.Accept(this);
            IsConstant &= oldIsConst;

            OnLogicalExpressionVisited(statement);
        }

        public override void Visit(CaseClauseStatement statement)
        {
            var oldIsConst = IsConstant;
            IsConstant = true;
            statement.CaseExpression.Accept(this);
            if (IsConstantBody)
            {
                statement.CaseExpression = this.ConvertToFoldedExpression(statement.CaseExpression, IsConstant);
            }
            else
            {
                // A case whose expression or statements are not constant makes the clause
                // non-constant for the enclosing switch.
                oldIsConst = false;
            }
            if (statement.Statements != null)
            {
                IsConstant = true;
                statement.Statements.Accept(this);
                if (IsConstantBody)
                {
                    statement.Statements = this.ConvertToFoldedExpression(statement.Statements, IsConstant);
                }
                else
                {
                    oldIsConst = false;
                }
            }
            // This is an assignment, not an AND, so a true value here also resets the tail flag.
            IsConstant = oldIsConst;
        }

        public override void Visit(DefaultStatement statement)
        {
            if (statement.Statements != null)
            {
                var oldIsConst = IsConstant;
                IsConstant = true;
                statement.Statements.Accept(this);
                if (IsConstantBody)
                {
                    statement.Statements = this.ConvertToFoldedExpression(statement.Statements, IsConstant);
                }
                IsConstant &= oldIsConst;
            }
        }

        public override void Visit(TryStatement statement)
        {
            var oldIsConst = IsConstant;
            IsConstant = true;

            // Tracks the try block alone, because the catch clause's result is overwritten before
            // the finally block is checked.
            var tmpIsConst = true;
            statement.TryBlock.Accept(this);
            if (IsConstantBody)
            {
                statement.TryBlock = this.ConvertToFoldedExpression(statement.TryBlock, IsConstant);
            }
            else
            {
                tmpIsConst = false;
            }
            statement.CatchClauseStatement?.Accept(this);
            IsConstant = tmpIsConst;
            statement.FinallyStatement?.Accept(this);

            IsConstant &= oldIsConst;
            OnLogicalExpressionVisited(statement);
        }
        public override void Visit(CatchClauseStatement statement)
        {
            var oldIsConst = IsConstant;
            IsConstant = true;
            // The exception variable is visited, but its result is discarded when the flags are
            // reassigned below.
            statement.ExceptionVariable?.Accept(this);
            if (statement.CatchClauseBlock != null)
            {
                IsConstant = true;
                statement.CatchClauseBlock.Accept(this);
                if (IsConstantBody)
                {
                    statement.CatchClauseBlock = this.ConvertToFoldedExpression(statement.CatchClauseBlock, IsConstant);
                }
                else
                {
                    oldIsConst = false;
                }
            }
            IsConstant = oldIsConst;
        }

        public override void Visit(FinallyStatement statement)
        {
            if (statement.FinallyBlock != null)
            {
                var oldIsConst = IsConstant;
                IsConstant = true;
                statement.FinallyBlock.Accept(this);
                if (IsConstantBody)
                {
                    statement.FinallyBlock = this.ConvertToFoldedExpression(statement.FinallyBlock, IsConstant);
                }
                IsConstant &= oldIsConst;
            }
        }

        public override void Visit(ThrowStatement statement)
        {
            if (statement.Expression != null)
            {
                IsConstant = true;
                statement.Expression.Accept(this);
                if (IsConstantBody)
                {
                    statement.Expression = this.ConvertToFoldedExpression(statement.Expression, IsConstant);
                }
            }

            // A throw is always marked non-constant; only its expression can be folded.
            IsConstant = false;
            OnLogicalExpressionVisited(statement);
        }
    }
}
