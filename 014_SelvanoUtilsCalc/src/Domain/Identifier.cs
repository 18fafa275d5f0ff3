/*
 * Names a variable or function. It keeps the source spelling in OriginalName and a lowercased Name
 * used for lookups, so Events and events match alike. A null name throws at ToLower.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain
{
    public class Identifier : LogicalExpression
    {
        public string Name { get; set; }
        public string OriginalName { get; set; }
        public Identifier(ParserRuleContext context, string name) : base(context)
        {
            OriginalName = name;
            Name = name.ToLower();
        }

        public Identifier(LogicalExpression contextSource, string name) : base(contextSource)
        {
            OriginalName = name;
            Name = name.ToLower();
        }

        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
