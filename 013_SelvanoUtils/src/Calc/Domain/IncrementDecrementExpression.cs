/*
 * A ++ or -- node on a single identifier, in prefix or postfix form. SetVariable performs the step
 * against an evaluation context: it reads the current value, adds or subtracts one through
 * Numbers, and writes the result back. It returns the old value for postfix and the new value for
 * prefix.
 */
using Antlr4.Runtime;
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc.Domain {
    public class IncrementDecrementExpression : LogicalExpression {
        public Identifier Identifier { get; }
        public bool IsDecrement { get; }
        public bool IsPostfix { get; }
        public string Operator { get; }

        private IncrementDecrementExpression(IncrementDecrementExpression copyFrom) : base(copyFrom) {
            Identifier = (Identifier) copyFrom.Identifier.MakeCopy();
            IsDecrement = copyFrom.IsDecrement;
            IsPostfix = copyFrom.IsPostfix;
            // Operator is derived from IsDecrement rather than copied, so it always agrees with
            // the flag.
            Operator = IsDecrement ? "--" : "++";
        }

        public IncrementDecrementExpression(
            ParserRuleContext context,
            Identifier identifier,
            bool isDecrement,
            bool isPostfix
        ) : base(context) {
            Identifier = identifier;
            IsDecrement = isDecrement;
            IsPostfix = isPostfix;
            Operator = isDecrement ? "--" : "++";
        }
        
        public override string ToString() {
            var serializationVisitor = new SerializationVisitor();

            Accept(serializationVisitor);

            return serializationVisitor.Result.ToString().TrimEnd(' ');
        }

        public override void Accept(LogicalExpressionVisitor visitor) {
            visitor.Visit(this);
        }

        public override LogicalExpression MakeCopy() {
            return new IncrementDecrementExpression(this);
        }

        public object SetVariable(BaseContext context) {
            // The lookup uses the lower-cased Name, while the error message shows the name as
            // written. An unset variable throws before anything is changed.
            if (!context.GetVariable(Identifier.Name, out var origValue))
                throw new CalculationException("Unknown identifier: " + Identifier.OriginalName,
                    ExceptionCodes.CalculationException);

            // Example: with x = 5, x++ stores 6 and returns 5, while --x stores 4 and returns 4.
            var value = IsDecrement ? Numbers.Subtract(origValue, 1) : Numbers.Add(origValue, 1);
            var name = Identifier.Name;
            context.SetVariable(name, value);

            return IsPostfix ? origValue : value;
        }
    }
}
