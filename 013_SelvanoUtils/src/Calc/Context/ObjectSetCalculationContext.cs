/*
 * Defines a context that adds no names of its own and passes property and function lookups from
 * its children straight to its parent.
 */
namespace Selvano.Utils.Calc.Context
{
    public class ObjectSetCalculationContext : BaseContext
    {
        public ObjectSetCalculationContext(BaseContext parent) : base(parent) { }

        public static BaseContext Create(BaseContext parent) => new ObjectSetCalculationContext(parent);

        /// <summary>
        /// Forwards the original child context to the parent, so names resolve as if this level
        /// were absent. With no parent, the result is null and false.
        /// </summary>
        public override bool EvaluatePropertyFromChildContext(BaseContext childContext, string name, out object result)
        {
            result = null;
            return ParentContext?.EvaluatePropertyFromChildContext(childContext, name, out result) ?? false;
        }

        /// <summary>
        /// Function lookups follow the same rule as properties: they are delegated unchanged, or
        /// yield false when there is no parent.
        /// </summary>
        public override bool EvaluateFunctionFromChildContext(BaseContext childContext, string name, FunctionArgs args, out object result)
        {
            result = null;
            return ParentContext?.EvaluateFunctionFromChildContext(childContext, name, args, out result) ?? false;
        }
    }
}
