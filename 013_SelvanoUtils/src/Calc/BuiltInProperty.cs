/*
 * Exposes a read-only value (a property) as a built-in that the expression language can evaluate
 * against a context. It holds one of two delegates, one that gets only the context and one that
 * also gets the arguments, and runs it through the shared evaluation path of FunctionDefinition.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Selvano.Utils.Calc.Context;

namespace Selvano.Utils.Calc
{
    [JsonConverter(typeof(FunctionDefinition.JsonConverter))]
    public class BuiltInProperty : FunctionDefinition
    {
        public Type ContextType;
        public string ContextName;
        private Func<BaseContext, object> _body;
        private Func<BaseContext, FunctionArgs, object> _bodyWithArgs;

        public BuiltInProperty(Type contextType, string name, Func<BaseContext, object> functionBody, Func<BaseContext, FunctionArgs, object> functionBodyWithArgs = null, FlagsType flags = 0) 
            : base(name, null, flags)
        {
            ContextType = contextType;
            // Only this constructor sets the context fields; a property built with the other
            // constructor gets them from FunctionLibrary.RegisterProperties<T>, or else reports
            // the base "Base" name.
            ContextName = Functions.FormatContextTypeForCalculationContext(contextType.Name); 
            _body = functionBody;
            _bodyWithArgs = functionBodyWithArgs;
        }

        public BuiltInProperty(string name, Func<BaseContext, object> functionBody, Func<BaseContext, FunctionArgs, object> functionBodyWithArgs = null, FlagsType flags = 0)
            : base(name, null, flags)
        {
            _body = functionBody;
            _bodyWithArgs = functionBodyWithArgs;
        }

        public override string ToString()
        {
            return "property " + Name + " <built-in>";
        }

        protected override string GetContextTypeName()
        {
            // A property built without a context type keeps ContextName null, so it falls back to
            // the base name.
            return ContextName ?? base.GetContextTypeName();
        }

        protected override object EvaluateInternal(BaseContext context, FunctionArgs args)
        {
            // A null argument list or an empty one is allowed; any supplied parameter means the
            // property was called like a function.
            if (args != null && args.Parameters.Any())
            {
                throw new CalculationException("Attempted to evaluate a property as a function taking parameters", ExceptionCodes.CalculationException);
            }

            PrepareContextForEvaluation(context);
            // The context-only delegate wins when both are set.
            var result = _body != null
                ? _body(context)
                : _bodyWithArgs(context, args);

            // The cancellation check runs only after the body has returned, so a long-running body
            // still finishes its work first.
            if (Flags.HasFlag(FlagsType.IsPotentiallyLongRunning))
            {
                context.CheckForCancellation();
            }

            return result;
        }
    }
}
