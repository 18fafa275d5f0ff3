/*
 * Holds a user function definition: its name, argument identifiers, body and IncludeContext flag.
 * DefineFunction registers it on a BaseContext by wrapping the body in an Expression.
 */
using System.Collections.Generic;
using System.Linq;
using Antlr4.Runtime;
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc.Domain
{
    public class FunctionDefinitionExpression : LogicalExpression
    {
        public Identifier FunctionName;
        public List<Identifier> Arguments;
        public LogicalExpression Body;
        public bool IncludeContext;

        public FunctionDefinitionExpression(ParserRuleContext context, Identifier functionName,
            List<Identifier> arguments, LogicalExpression body, bool includeContext)
            : base(context)
        {
            FunctionName = functionName;
            Arguments = arguments;
            Body = body;
            IncludeContext = includeContext;
        }

        /// <summary>
        /// Only trims trailing spaces from the serialized text and, unlike the base ToString, never
        /// appends a semicolon.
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

        internal FunctionDefinition DefineFunction(BaseContext context)
        {
            var bodyExpressionInner = new Expression(Body);
            // Registers under the names as spelled in the source. A null name becomes an empty
            // string, and null arguments become an empty list.
            return context.SetFunction(FunctionName?.OriginalName ?? "",
                (Arguments?.Select(arg => arg.OriginalName) 
	        ?? Enumerable.Empty<string>()).ToList(), bodyExpressionInner, IncludeContext);
        }
    }
}
