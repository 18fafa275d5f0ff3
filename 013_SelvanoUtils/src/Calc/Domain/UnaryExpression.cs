/*
 * Models a prefix operator applied to one operand, with a symbol for each of the three operator
 * kinds and copying that includes the operand.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain;

public enum UnaryExpressionType
{
    Not,
    Negate,
    BitwiseNot
}

public class UnaryExpression : LogicalExpression
{
    public LogicalExpression Expression { get; set; }
    public UnaryExpressionType Type { get; set; }

    /// <summary>
    /// Any value outside the three named members, such as one cast from an integer, yields "NA".
    /// </summary>
    public string TypeAsString =>
        Type switch
        {
            UnaryExpressionType.Not => "!",
            UnaryExpressionType.Negate => "-",
            UnaryExpressionType.BitwiseNot => "~",
            _ => "NA"
        };

    public UnaryExpression(UnaryExpression copyFrom)
        : base(copyFrom)
    {
        Type = copyFrom.Type;
        // The operand is copied with MakeCopy, so the new node holds its own operand object.
        Expression = copyFrom.Expression.MakeCopy();
    }

    public UnaryExpression(ParserRuleContext context, UnaryExpressionType type, LogicalExpression expression)
        : base(context, false)
    {
        Type = type;
        Expression = expression;
    }

    public override void Accept(LogicalExpressionVisitor visitor)
    {
        visitor.Visit(this);
    }

    public override LogicalExpression MakeCopy()
    {
        return new UnaryExpression(this);
    }
}
