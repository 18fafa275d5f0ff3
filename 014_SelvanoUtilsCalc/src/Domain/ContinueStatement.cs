/*
 * Defines a node with no operands that only dispatches to its visitor overload. ToString renders
 * it through SerializationVisitor, and MakeCopy yields null.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain {
    public class ContinueStatement : LogicalExpression {
        public ContinueStatement(ParserRuleContext context) : base(context, false) {
        }

        public override string ToString() {
            var ser = new SerializationVisitor();
            Accept(ser);
            // Trailing spaces left by the serializer are trimmed. Leading spaces are kept.
            return ser.Result.ToString().TrimEnd(' ');
        }

        public override void Accept(LogicalExpressionVisitor visitor) => visitor.Visit(this);

        public override LogicalExpression? MakeCopy() => null;
    }
}
