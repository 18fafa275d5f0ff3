/*
 * A node for a named or anonymous function definition, with its parameter names and body.
 * DefineFunction registers it in an evaluation context through SetFunction. Copying deep-copies
 * the name, the arguments and the body.
 */
using Antlr4.Runtime;
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc.Domain {
    public class FunctionDefinitionExpression : LogicalExpression {
        public Identifier? FunctionName;
        public List<Identifier>? Arguments;
        public LogicalExpression Body;
        public bool IncludeContext;

        /// <summary>
        /// A definition is anonymous when it has no name identifier at all. DefineFunction then
        /// passes the name to SetFunction as an empty string.
        /// </summary>
        public bool IsAnonymous => FunctionName == null;

        private FunctionDefinitionExpression(FunctionDefinitionExpression copyFrom) : base(copyFrom) {
            FunctionName = (Identifier)copyFrom.FunctionName?.MakeCopy();
            // A null argument list stays null in the copy, and an empty list stays empty.
            Arguments = copyFrom.Arguments?.Select(item => (Identifier) item.MakeCopy()).ToList();
            Body = copyFrom.Body.MakeCopy();
            IncludeContext = copyFrom.IncludeContext;
        }

        public FunctionDefinitionExpression(
            ParserRuleContext? context,
            Identifier? functionName,
            List<Identifier>? arguments,
            LogicalExpression body,
            bool includeContext
        ) : base(context) {
            FunctionName = functionName;
            Arguments = arguments;
            Body = body;
            IncludeContext = includeContext;
        }

        public override string ToString() {
            var serializationVisitor = new SerializationVisitor();

            Accept(serializationVisitor);

            return serializationVisitor.Result.ToString().TrimEnd(' ');
        }

        public override void Accept(LogicalExpressionVisitor visitor) {
            visitor.Visit(this);
        }

        /// <summary>
        /// Returns whatever SetFunction returns for this definition. The Body node itself is
        /// passed, not a copy.
        /// </summary>
        internal FunctionDefinition DefineFunction(BaseContext context) {
            return context.SetFunction(
                FunctionName?.OriginalName ?? "",
                (Arguments?.Select(arg => arg.OriginalName) ?? Enumerable.Empty<string>()).ToList(),
                Body,
                IncludeContext
            );
        }

        public override LogicalExpression MakeCopy() {
            return new FunctionDefinitionExpression(this);
        }
    }
}
