/*
 * A lookup step applied after an expression, holding the lookup's own expression and whether it is
 * null-conditional. Nodes collect these in LogicalExpression.LookupExpressions, and ToString
 * renders through SerializationVisitor without a trailing semicolon.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain {
    public class LookupExpression : LogicalExpression {
        /// <summary>
        /// May be null. The copy keeps null in that case instead of calling MakeCopy.
        /// </summary>
        public LogicalExpression? Expression;
        public bool NullConditional { get; }

        public LookupExpression(
            ParserRuleContext context,
            LogicalExpression? expression,
            bool nullConditional
        ) : base(context) {
            Expression = expression;
            NullConditional = nullConditional;
        }

        private LookupExpression(LookupExpression from) : base(from) {
            Expression = from.Expression?.MakeCopy();
            NullConditional = from.NullConditional;
        }
        
        public override string ToString() {
            var serializationVisitor = new SerializationVisitor();

            Accept(serializationVisitor);

            return serializationVisitor.Result.ToString().TrimEnd(' ');
        }

        public override void Accept(LogicalExpressionVisitor visitor) {
            visitor.Visit(this);
        }

        public override LogicalExpression MakeCopy() {
            return new LookupExpression(this);
        }
    }
}
