/*
 * Represents a lookup attached to another expression through AddLookupExpression. It holds the
 * inner key expression and whether the lookup is null-conditional.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain
{
    public class LookupExpression : LogicalExpression
    {
        public LogicalExpression Expression;
        public bool NullConditional { get; private set; }

        public LookupExpression(ParserRuleContext context, LogicalExpression expression, bool nullConditional) : base(context)
        {
            Expression = expression;
            NullConditional = nullConditional;
        }

        /// <summary>
        /// Serializes without the semicolon that the base ToString may append.
        /// </summary>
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
    }
}
