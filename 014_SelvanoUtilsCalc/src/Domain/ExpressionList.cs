/*
 * Holds an ordered list of child expressions, used for parenthesized groups and statement
 * sequences. It exposes that same list through ILogicalExpressionSequence, so code such as
 * ExpressionOptimizer can read and replace children in place.
 */
using Antlr4.Runtime;
using System.Collections.Generic;

namespace Selvano.Utils.Calc.Domain
{
    public class ExpressionList : LogicalExpression, ILogicalExpressionSequence
    {
        public List<LogicalExpression> Contents { get; }

        public bool HasParentheses { get; }
        public bool HasStatements { get; }

        /// <summary>
        /// Returns the live Contents list rather than a copy, so writes through this property
        /// change Contents.
        /// </summary>
        public IList<LogicalExpression> ChildExpressions
        {
            get { return Contents; }
        }

        public ExpressionList(ParserRuleContext context, bool hasParentheses = false,
            bool serializeWithSemicolon = false, bool hasStatements = false)
            : base(context, serializeWithSemicolon)
        {
            Contents = new List<LogicalExpression>();
            HasParentheses = hasParentheses;
            HasStatements = hasStatements;
        }

        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }

        public void Add(LogicalExpression expression)
        {
            Contents.Add(expression);
        }
    }
}
