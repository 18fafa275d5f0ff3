/*
 * Marks a break statement, with nothing beyond what the base holds. ToString renders it through
 * SerializationVisitor and trims trailing spaces, and MakeCopy clones it through the public copy
 * constructor.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain
{
    public class BreakStatement : LogicalExpression
    {
        public BreakStatement(BreakStatement copyFrom) : base(copyFrom)
        {
        }

        public BreakStatement(ParserRuleContext context) : base(context)
        {
        }

        public override string ToString()
        {
            var serializer = new SerializationVisitor();
            Accept(serializer);
            return serializer.Result.ToString().TrimEnd(' ');
        }

        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }

        public override LogicalExpression MakeCopy()
        {
            return new BreakStatement(this);
        }
    }
}
