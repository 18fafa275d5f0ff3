/*
 * Marks a continue statement, with nothing beyond the base data. ToString renders it through
 * SerializationVisitor and drops trailing spaces. MakeCopy uses the private copy constructor, so
 * only the class itself can clone it.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain
{
    public class ContinueStatement : LogicalExpression
    {
        private ContinueStatement(ContinueStatement copyFrom) : base(copyFrom)
        {
        }

        public ContinueStatement(ParserRuleContext context) : base(context)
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
            return new ContinueStatement(this);
        }
    }
}
