/*
 * An identifier resolved against built-in properties by its lowercased name.
 * MatchingBuiltInProperties is null when no property has that name.
 */
using Antlr4.Runtime;
using System.Linq;

namespace Selvano.Utils.Calc.Domain
{
    public class Property : Identifier
    {
        public BuiltInProperty[] MatchingBuiltInProperties;
        public Property(ParserRuleContext context, string name) : base(context, name)
        {
            var allVariants = FunctionLibrary.Instance.NameToProperty[Name].ToArray();
            MatchingBuiltInProperties = allVariants.Any() ? allVariants : null;
        }

        /// <summary>
        /// Needed so visitors receive Visit(Property); the inherited Accept would dispatch to
        /// Visit(Identifier).
        /// </summary>
        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
