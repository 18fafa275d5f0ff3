/*
 * A finally-clause node that wraps one statement block. Copies deep-copy the block, and ToString
 * renders through SerializationVisitor.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain {
    public class FinallyStatement : LogicalExpression {
        public LogicalExpression FinallyBlock;

        private FinallyStatement(FinallyStatement copyFrom) : base(copyFrom) {
            // MakeCopy is called without a null check, so copying needs FinallyBlock to be set.
            FinallyBlock = copyFrom.FinallyBlock.MakeCopy();
        }

        public FinallyStatement(
            ParserRuleContext context,
            LogicalExpression statementList
        ) : base(context) {
            FinallyBlock = statementList;
        }

        public override string ToString() {
            var serializationVisitor = new SerializationVisitor();

            Accept(serializationVisitor);

            // Trailing spaces left by the visitor are trimmed. Unlike the base ToString, no
            // semicolon is appended even when SerializeWithSemicolon is set.
            return serializationVisitor.Result.ToString().TrimEnd(' ');
        }

        public override void Accept(LogicalExpressionVisitor visitor) {
            visitor.Visit(this);
        }

        public override LogicalExpression MakeCopy() {
            return new FinallyStatement(this);
        }
    }
}
