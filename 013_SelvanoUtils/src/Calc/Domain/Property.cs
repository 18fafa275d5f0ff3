/*
 * An identifier that also caches the built-in properties sharing its lower-cased name. They are
 * looked up once at construction, and copies share that cached array.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain {
    public class Property : Identifier {
        /// <summary>
        /// For optimization, we only cache matching builtin properties.
        /// </summary>
        public BuiltInProperty[]? MatchingBuiltInProperties;

        public Property(
            ParserRuleContext context,
            string name
        ) : base(context, name) {
            var properties = FunctionLibrary.Instance.NameToProperty[Name].ToArray();
            // An empty match is stored as null rather than as an empty array, so a null check
            // tells whether any built-in property has this name.
            MatchingBuiltInProperties = properties.Any() ? properties : null;
        }

        public Property(Property from) : base(from) {
            MatchingBuiltInProperties = from.MatchingBuiltInProperties;
        }

        public override void Accept(LogicalExpressionVisitor visitor) {
            visitor.Visit(this);
        }

        public override LogicalExpression MakeCopy() {
            return new Property(this);
        }
    }
}
