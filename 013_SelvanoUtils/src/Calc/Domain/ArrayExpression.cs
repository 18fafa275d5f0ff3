/*
 * Represents an array node in a logical expression tree as a list of child expressions. It passes
 * itself to a visitor through Accept, and MakeCopy builds a new node holding a copy of each child.
 */
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain
{
    /// <summary>
    /// Represents an array expression.
    /// </summary>
    public class ArrayExpression : LogicalExpression
    {
        public List<LogicalExpression> Contents { get; set; }

        private ArrayExpression(ArrayExpression copyFrom) : base(copyFrom)
        {
            // Builds a new list of copied children, so adding or removing items on the copy leaves
            // the source's list unchanged.
            Contents = copyFrom.Contents.Select((item) => item.MakeCopy()).ToList();
        }

        public ArrayExpression(ParserRuleContext context) : base(context)
        {
            // Starts empty, so callers fill Contents after construction.
            Contents = new List<LogicalExpression>();
        }

        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }

        public override LogicalExpression MakeCopy()
        {
            return new ArrayExpression(this);
        }
    }
}
