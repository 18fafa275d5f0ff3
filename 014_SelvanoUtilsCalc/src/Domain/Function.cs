/*
 * Represents a call in one of two forms. A named function has its built-in overloads picked from
 * FunctionLibrary by argument count. Any other expression that yields something callable is kept
 * as FunctionDefinition, and Identifier is left null.
 */
using Antlr4.Runtime;
using System.Linq;

namespace Selvano.Utils.Calc.Domain
{
    public class Function : LogicalExpression
    {
        public Identifier Identifier { get; set; }
        public LogicalExpression FunctionDefinition { get; private set; }
        public LogicalExpression[] Expressions { get; set; }
        public BuiltInFunction[] MatchingBuiltInFunctions;

        public Function(ParserRuleContext context, LogicalExpression functionDefinition, LogicalExpression[] expressions) :
            base(context)
        {
            var identifier = functionDefinition as Identifier;
            // An identifier that carries a context chain or lookups is not a plain name, so it
            // takes the expression branch.
            if (identifier != null && !identifier.IsExpressionIdentifier)
            {
                // Normal function with a name
                InitializeIdentifier(expressions, identifier);
            }
            else
            {
                // Some expression in parentheses returning a lambda etc
                FunctionDefinition = functionDefinition;
            }
            Expressions = expressions;
        }

        public Function(LogicalExpression contextSource, Identifier identifier, LogicalExpression[] expressions) : base(contextSource)
        {
            InitializeIdentifier(expressions, identifier);
            Expressions = expressions;
        }

        private void InitializeIdentifier(LogicalExpression[] expressions, Identifier identifier)
        {
            Identifier = identifier;
            var allVariants = FunctionLibrary.Instance.NameToFunction[identifier.Name].ToArray();
            var numParams = expressions.Length;
            var matches = allVariants.Where(f =>
                numParams >= f.MinNumParameters &&
                (f.MaxNumParameters == null || numParams <= f.MaxNumParameters)).ToArray();
            // Keeps the variants whose parameter range admits the argument count, where a null
            // maximum means no upper bound. For example, two arguments against ranges 1..1 and
            // 2..null keep only the second. If none fit, all variants are kept, and null means the
            // name has no variants at all.
            MatchingBuiltInFunctions = matches.Any() ? matches : allVariants.Any() ? allVariants : null;
        }

        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }
    }
}
