/*
 * Stores the three operand expressions of a conditional expression in left, middle and right
 * order. It dispatches to the visitor's matching Visit overload, and its copy constructor
 * deep-copies all three operands, so none of them may be null.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain {
    public class TernaryExpression : LogicalExpression {
        public LogicalExpression LeftExpression { get; set; }
        public LogicalExpression RightExpression { get; set; }
        public LogicalExpression MiddleExpression { get; set; }

        private TernaryExpression(TernaryExpression copyFrom) : base(copyFrom) {
            LeftExpression = copyFrom.LeftExpression.MakeCopy();
            MiddleExpression = copyFrom.MiddleExpression.MakeCopy();
            RightExpression = copyFrom.RightExpression.MakeCopy();
        }

        public TernaryExpression(ParserRuleContext context, LogicalExpression leftExpression, LogicalExpression middleExpression, LogicalExpression rightExpression) : base(context, false) {
            LeftExpression = leftExpression;
            MiddleExpression = middleExpression;
            RightExpression = rightExpression;
        }

        public override void Accept(LogicalExpressionVisitor visitor) {
            visitor.Visit(this);
        }

        public override LogicalExpression MakeCopy() {
            return new TernaryExpression(this);
        }
    }
}
