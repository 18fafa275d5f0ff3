/*
 * Binary operator node that keeps an operator kind and its left and right operand subtrees, then
 * hands itself to a visitor, which decides how to evaluate or print it.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain
{
    public class BinaryExpression : LogicalExpression
    {
        public BinaryExpression(ParserRuleContext context, BinaryExpressionType type, LogicalExpression leftExpression, LogicalExpression rightExpression) : base(context, false)
        {
            Type = type;
            LeftExpression = leftExpression;
            RightExpression = rightExpression;
        }

        public LogicalExpression LeftExpression { get; set; }

        public LogicalExpression RightExpression { get; set; }

        public BinaryExpressionType Type { get; set; }

        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
