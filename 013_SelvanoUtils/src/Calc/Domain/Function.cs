/*
 * A call node. A bare named callee is kept as Identifier and matched against built-in functions at
 * construction; any other callee expression is stored in FunctionDefinition. Argument expressions
 * are kept in order, and copies share the cached built-in match array.
 */
using Antlr4.Runtime;

namespace Selvano.Utils.Calc.Domain {
    public class Function : LogicalExpression {
        /// <summary>
        /// For optimization, we only cache matching builtin functions.
        /// </summary>
        public BuiltInFunction[]? MatchingBuiltInFunctions;

        public Identifier? Identifier { get; set; }

        public LogicalExpression? FunctionDefinition { get; set; }
        
        public LogicalExpression[] Expressions { get; set; }

        public Function(
            ParserRuleContext? context,
            LogicalExpression functionDefinition,
            LogicalExpression[] expressions
        ) : base(context) {
            // Only a bare identifier, with no lookups or chained members, is treated as a name.
            // Otherwise Identifier stays null and the callee is stored as FunctionDefinition.
            if (functionDefinition is Identifier { IsExpressionIdentifier: false } identifier) {
                InitializeIdentifier(expressions, identifier);
            } else {
                FunctionDefinition = functionDefinition;
            }

            Expressions = expressions;
        }

        public Function(Function from) : base(from) {
            Identifier = (Identifier) from.Identifier?.MakeCopy();
            FunctionDefinition = from.FunctionDefinition?.MakeCopy();
            Expressions = from.Expressions.Select(expr => expr.MakeCopy()).ToArray();
            // The match array is shared rather than copied. It was computed from the name and
            // argument count, and the copy keeps both.
            MatchingBuiltInFunctions = from.MatchingBuiltInFunctions;
        }

        private void InitializeIdentifier(LogicalExpression[] expressions, Identifier identifier) {
            Identifier = identifier;
            // The lookup uses the lower-cased Name.
            var matchingFunctions = FunctionLibrary.Instance.NameToFunction[identifier.Name].ToArray();
            var numParams = expressions.Length;
            // Keeps the overloads whose parameter range admits the argument count, where a null
            // maximum means no upper limit. For example, with 2 arguments, a function taking 1 to
            // 3 parameters matches, but one taking exactly 3 does not.
            var allMatchingFunctions =
                matchingFunctions.Where(f => numParams >= f.MinNumParameters && (f.MaxNumParameters == null || numParams <= f.MaxNumParameters))
                    .ToArray();
            // If none fit the count, this falls back to all functions with the same name, and to
            // null if the name has none. A wrong argument count therefore does not by itself clear
            // the match.
            MatchingBuiltInFunctions = allMatchingFunctions.Any() ? allMatchingFunctions :
                matchingFunctions.Any() ? matchingFunctions : null;
        }
        
        public override void Accept(LogicalExpressionVisitor visitor) {
            visitor.Visit(this);
        }

        public override LogicalExpression MakeCopy() {
            return new Function(this);
        }
    }
}
