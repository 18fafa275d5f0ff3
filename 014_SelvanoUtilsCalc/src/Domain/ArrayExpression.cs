/*
 * Array literal node in the expression tree: an ordered list of element expressions that visitors
 * reach through Accept.
 */
using Antlr4.Runtime;
using System.Collections.Generic;

namespace Selvano.Utils.Calc.Domain
{
    public class ArrayExpression : LogicalExpression
    {
        public List<LogicalExpression> Contents { get; set; }

        public ArrayExpression(ParserRuleContext context) : base(context, false)
        {
            // Starts empty, so elements can be appended without a null check.
            Contents = new List<LogicalExpression>();
        }

        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
