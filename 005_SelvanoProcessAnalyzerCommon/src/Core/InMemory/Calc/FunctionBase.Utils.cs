using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc
{
    /// <summary>
    /// Base of a built-in function written as a class: its name, arguments and flags, and its body
    /// <see cref="Invoke"/> run on a <typeparamref name="TContext"/>. Registered through
    /// <see cref="BaseContext.Function(IFunctionCreateFactory)"/>; a context other than
    /// <see cref="BaseContext"/> binds the function to that context.
    /// </summary>
    public abstract class FunctionBase<TContext> : IFunctionCreateFactory where TContext : BaseContext
    {
        public abstract string Name { get; }

        public virtual IList<FunctionDefinition.ParameterDefinition> Arguments => new FunctionDefinition.ParameterDefinition[0];

        public virtual FunctionDefinition.FlagsType Flags => FunctionDefinition.FlagsType.None;

        public abstract object Invoke(TContext context, FunctionArgs args);

        public BuiltInFunction Create()
        {
            var function = CreateBuiltInFunction((context, args) => Invoke((TContext)context, args));
            if (typeof(TContext) != typeof(BaseContext))
            {
                function.ContextType = typeof(TContext);
                function.ContextName = Selvano.Utils.Calc.Functions.FormatContextTypeForCalculationContext(typeof(TContext).Name);
            }
            return function;
        }

        protected virtual BuiltInFunction CreateBuiltInFunction(Func<BaseContext, FunctionArgs, object> functionBody)
        {
            return new BuiltInFunction(Name, Arguments, functionBody, Flags);
        }
    }
}
