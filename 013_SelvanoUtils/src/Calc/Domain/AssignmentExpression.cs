/*
 * Represents an assignment or declaration node in which LValue receives the value of RValue. Next
 * links further assignments into a chain that visitors walk as a single node. SetVariable
 * evaluates the right side through the supplied context and writes the result into it. MakeCopy
 * deep-copies the whole chain, following Next recursively.
 */
using System;
using Antlr4.Runtime;
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc.Domain
{
    public class AssignmentExpression : LogicalExpression
    {
        public Identifier LValue;
        public LogicalExpression RValue;
        public bool IsDeclaration;
        /// <summary>
        /// This is the following assignment in the same chain. The public constructor leaves it
        /// null, and AstSerializationVisitor follows it to flatten the chain into one node.
        /// </summary>
        public AssignmentExpression Next;

        private AssignmentExpression(AssignmentExpression copyFrom) : base (copyFrom)
        {
            LValue = (Identifier)copyFrom.LValue.MakeCopy();
            RValue = copyFrom.RValue?.MakeCopy();
            Next = (AssignmentExpression)copyFrom.Next?.MakeCopy();
            IsDeclaration = copyFrom.IsDeclaration;
        }

        public AssignmentExpression(ParserRuleContext context, Identifier lValue, LogicalExpression rValue, bool isDeclaration) : 
            base (context)
        {
            LValue = lValue;
            RValue = rValue;
            IsDeclaration = isDeclaration;
        }

        public override string ToString()
        {
            var serializer = new SerializationVisitor();
            Accept(serializer);
            return serializer.Result.ToString().TrimEnd(' ');
        }

        public override void Accept(LogicalExpressionVisitor visitor)
        {
            visitor.Visit(this);
        }

        public override LogicalExpression MakeCopy()
        {
            return new AssignmentExpression(this);
        }

        public object SetVariable(BaseContext context)
        {
            // A missing RValue yields EmptyResult.Instance rather than null, so a bare declaration
            // still stores and returns a value. Only this node is assigned here; Next is not
            // visited.
            var val = RValue != null ? context.EvaluateChildExpression(RValue, null) : EmptyResult.Instance;

            if (IsDeclaration)
            {
                var name = LValue.OriginalName; //beware the casing!
                context.CreateVariable(name, val, true);
            }
            else
            {
                var name = LValue.Name; //beware the casing!
                context.SetVariable(name, val);
            }

            return val;
        }
    }
}
