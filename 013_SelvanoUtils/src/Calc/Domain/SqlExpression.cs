using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain;

/// <summary>
/// Main purpose of this class is to enable highlighting SQL source code.
/// 
/// The thinking is that you can add any source code or any other information inside the #sql
/// and then when visiting the expression you can perform syntax highlighting.
/// </summary>
public class SqlExpression : LogicalExpression, ILogicalExpressionSequence
{
    /// <summary>
    /// May be null; serialization and copying both allow for that.
    /// </summary>
    public IList<LogicalExpression> Statements { get; set; }

    private SqlExpression(SqlExpression copyFrom)
        : base(copyFrom)
    {
        // Deep copy: each statement is copied, so edits to the copy leave the source tree
        // unchanged.
        Statements = copyFrom.Statements?.Select(item => item.MakeCopy()).ToList();
    }

    public SqlExpression(ParserRuleContext context, IList<LogicalExpression> statements) : base(context, false)
    {
        Statements = statements;
    }

    public SqlExpression(ParserRuleContext context, ExpressionList statements) : base(context, false)
    {
        // A null list leaves Statements null rather than empty.
        Statements = statements?.Contents;
    }

    /// <summary>
    /// "#sql{...}" closes with its own brace, so no ";" is added after it in a block.
    /// </summary>
    protected override bool GetSerializeWithSemicolon()
    {
        return false;
    }

    public override string ToString()
    {
        var visitor = new SerializationVisitor();
        Accept(visitor);
        // Trailing spaces are removed so the text matches what the parser gives back.
        return visitor.Result.ToString().TrimEnd(' ');
    }

    public override void Accept(LogicalExpressionVisitor visitor)
    {
        visitor.Visit(this);
    }

    public override LogicalExpression MakeCopy()
    {
        return new SqlExpression(this);
    }

    // Child expressions is what Recursing visitors will iterate over.
    public IList<LogicalExpression> ChildExpressions => Statements;
}
