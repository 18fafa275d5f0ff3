/*
 * Statement block node whose statement list also serves as its child sequence through
 * ILogicalExpressionSequence, so code that walks sequences sees the same list.
 */
using System.Collections.Generic;
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain
{
    public class Block : LogicalExpression, ILogicalExpressionSequence
    {
        public IList<LogicalExpression> Statements { get; set; }

        public IList<LogicalExpression> ChildExpressions => Statements;

        public Block(ParserRuleContext context, IList<LogicalExpression> statements) : base(context, false)
        {
            Statements = statements;
        }

        public Block(ParserRuleContext context, ExpressionList statements) : base(context, false)
        {
            // A null ExpressionList leaves Statements null rather than an empty list.
            Statements = statements?.Contents;
        }

        /// <summary>
        /// Returns false so that a block is not followed by a semicolon when it is serialized.
        /// </summary>
        protected override bool GetSerializeWithSemicolon() => false;

        public override string ToString()
        {
            var visitor = new SerializationVisitor();
            Accept(visitor);
            return visitor.Result.ToString().TrimEnd(' ');
        }

        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
