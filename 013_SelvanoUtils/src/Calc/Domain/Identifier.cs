/*
 * A name node that keeps the name as written in OriginalName and a lower-cased Name used for
 * matching.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain {
    public class Identifier : LogicalExpression {
        public string Name { get; set; }
        public string OriginalName { get; set; }

        public Identifier(
            ParserRuleContext context,
            string name
        ) : base(context) {
            OriginalName = name;
            // ToLower uses the current culture, so the lower-cased form can differ between
            // cultures.
            Name = name.ToLower();
        }
        
        public Identifier(Identifier from) : base(from) {
            OriginalName = from.OriginalName;
            // Name is rebuilt from OriginalName, so a Name changed on the source through its
            // setter is not carried into the copy.
            Name = from.OriginalName.ToLower();
        }

        public override void Accept(LogicalExpressionVisitor visitor) {
            visitor.Visit(this);
        }

        public override LogicalExpression MakeCopy() {
            return new Identifier(this);
        }
    }
}
