/*
 * Represents a while loop as a condition plus a body statement. Copying copies both parts through
 * MakeCopy, and ToString serializes through SerializationVisitor with trailing spaces removed.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain;

public class WhileStatement : LogicalExpression
{
    public LogicalExpression Condition;
    public LogicalExpression Statement;

    private WhileStatement(WhileStatement copyFrom)
        : base(copyFrom)
    {
        // Both condition and body are copied with MakeCopy, and neither is checked for null first.
        Condition = copyFrom.Condition.MakeCopy();
        Statement = copyFrom.Statement.MakeCopy();
    }

    public WhileStatement(ParserRuleContext context, LogicalExpression condition, LogicalExpression statement)
        : base(context, false)
    {
        Condition = condition;
        Statement = statement;
    }

    public override string ToString()
    {
        var visitor = new SerializationVisitor();
        Accept(visitor);
        return visitor.Result.ToString().TrimEnd(' ');
    }

    public override void Accept(LogicalExpressionVisitor visitor)
    {
        visitor.Visit(this);
    }

    public override LogicalExpression MakeCopy()
    {
        return new WhileStatement(this);
    }
}
