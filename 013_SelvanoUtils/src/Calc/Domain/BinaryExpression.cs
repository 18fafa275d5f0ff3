/*
 * Holds a two-operand operator node: its kind as a BinaryExpressionType plus the left and right
 * operand trees. TypeAsString turns the kind into its written symbol, which
 * AstSerializationVisitor records as the operator parameter. MakeCopy clones both operands through
 * the private copy constructor.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain
{
    public class BinaryExpression : LogicalExpression
    {
        private BinaryExpression(BinaryExpression copyFrom) : base(copyFrom)
        {
            // Operands are copied with MakeCopy, so the copy shares no subtrees with the original
            // and the two can be changed independently.
            LeftExpression = copyFrom.LeftExpression.MakeCopy();
            RightExpression = copyFrom.RightExpression.MakeCopy();
            Type = copyFrom.Type;
        }

        public BinaryExpression(ParserRuleContext context, BinaryExpressionType type, LogicalExpression leftExpression, LogicalExpression rightExpression) :
            base(context)
        {
            Type = type;
            LeftExpression = leftExpression;
            RightExpression = rightExpression;
        }

        public LogicalExpression LeftExpression { get; set; }
        public LogicalExpression RightExpression { get; set; }
        /// <summary>
        /// Settable, so the operator kind can change after construction; TypeAsString reads it
        /// again on each call.
        /// </summary>
        public BinaryExpressionType Type { get; set; }
        /// <summary>
        /// Maps each operator kind to the symbol it is written with; for example, Modulo gives %
        /// and NullCoalescing gives ??.
        /// </summary>
        public string TypeAsString
        {
            get
            {
                switch (Type)
                {
                    case BinaryExpressionType.And:
                        return "&&";
                    case BinaryExpressionType.Or:
                        return "||";
                    case BinaryExpressionType.Div:
                        return "/";
                    case BinaryExpressionType.Equal:
                        return "==";
                    case BinaryExpressionType.Greater:
                        return ">";
                    case BinaryExpressionType.GreaterOrEqual:
                        return ">=";
                    case BinaryExpressionType.Lesser:
                        return "<";
                    case BinaryExpressionType.LesserOrEqual:
                        return "<=";
                    case BinaryExpressionType.Minus:
                        return "-";
                    case BinaryExpressionType.Modulo:
                        return "%";
                    case BinaryExpressionType.NotEqual:
                        return "!=";
                    case BinaryExpressionType.Plus:
                        return "+";
                    case BinaryExpressionType.Times:
                        return "*";
                    case BinaryExpressionType.BitwiseAnd:
                        return "&";
                    case BinaryExpressionType.BitwiseOr:
                        return "|";
                    case BinaryExpressionType.BitwiseXOr:
                        return "^";
                    case BinaryExpressionType.LeftShift:
                        return "<<";
                    case BinaryExpressionType.RightShift:
                        return ">>";
                    case BinaryExpressionType.NullCoalescing:
                        return "??";
                        
                    // Any kind without a case here serializes as NA, so a kind needs a case in
                    // this switch to show a readable operator in output.
                    default:
                        return "NA";
                }
            }
        }

        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }

        public override LogicalExpression MakeCopy()
        {
            return new BinaryExpression(this);
        }
    }
}
