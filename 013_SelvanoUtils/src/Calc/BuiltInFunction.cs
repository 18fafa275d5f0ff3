/*
 * Wraps delegates as calculation functions. BuiltInFunction checks arguments with CheckArgs,
 * prepares the context, runs its delegate and, when flagged long-running, checks for cancellation
 * afterwards. OptimizedBuiltInFunction follows the same steps but also hands its general delegate
 * a single-argument delegate, which OptimizedEvaluate and IterateAndEvaluate also use.
 */
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Calc;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Selvano.Utils.Calc
{
    [JsonConverter(typeof(FunctionDefinition.JsonConverter))]
    public class BuiltInFunction : FunctionDefinition
    {
        private Func<BaseContext, FunctionArgs, object> _body;
        public Type ContextType { get; set; }
        public string ContextName { get; set; }

        /// <summary>
        /// contextType must not be null, because its Name is read to derive ContextName, which
        /// GetContextTypeName then reports.
        /// </summary>
        public BuiltInFunction(Type contextType, string name, IList<ParameterDefinition> parameters, Func<BaseContext, FunctionArgs, object> functionBody, FlagsType flags = FlagsType.None) : base(name, parameters, flags)
        {
            ContextType = contextType;
            ContextName = Functions.FormatContextTypeForCalculationContext(contextType.Name);
            _body = functionBody;
        }

        /// <summary>
        /// Leaves ContextType and ContextName null, so GetContextTypeName falls back to the base
        /// implementation.
        /// </summary>
        public BuiltInFunction(string name, IList<ParameterDefinition> parameters, Func<BaseContext, FunctionArgs, object> functionBody, FlagsType flags = FlagsType.None) : base(name, parameters, flags)
        {
            _body = functionBody;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();

            // With a captured context the function prints in arrow form, name(params)=><built-in>;
            // otherwise it prints as function name(params) <built-in>. A null Name prints as
            // empty.
            if (HasCapturedContext)
            {
                sb.Append($"{Name ?? ""}({GetParametersAsString()})=>{"<built-in>"}");
            }
            else
            {
                sb.Append($"function {Name ?? ""}({GetParametersAsString()}) {"<built-in>"}");
            }

            return sb.ToString();
        }

        protected override string GetContextTypeName()
        {
            return ContextName ?? base.GetContextTypeName();
        }

        protected override object EvaluateInternal(BaseContext context, FunctionArgs args)
        {
            // When CheckArgs rejects the arguments, they are flagged as not handled and
            // EmptyResult.Instance is returned without running the body.
            if (!CheckArgs(args))
            {
                args.WasNotHandled = true;
                return EmptyResult.Instance;
            }

            PrepareContextForEvaluation(context);

            var result = _body(context, args);

            // The check runs only after the body returns, so a cancellation is noticed once the
            // call finishes, not while it runs.
            if (this.Flags.HasFlag(FlagsType.IsPotentiallyLongRunning))
            {
                context.CheckForCancellation();
            }

            return result;
        }
    }

    public class OptimizedBuiltInFunction : BuiltInFunction
    {
        private Func<BaseContext, FunctionArgs, Func<BaseContext, object, object>, object> _body;
        private Func<BaseContext, object, object> _optimizedBody;

        /// <summary>
        /// The base gets a null delegate, and this class's EvaluateInternal override calls its own
        /// _body instead.
        /// </summary>
        public OptimizedBuiltInFunction(Type contextType, string name, IList<ParameterDefinition> parameters, Func<BaseContext, FunctionArgs, Func<BaseContext, object, object>, object> functionBody, Func<BaseContext, object, object> optimizedBody, FlagsType flags = FlagsType.None) : base(contextType, name, parameters, null, flags)
        {
            ContextType = contextType;
            ContextName = Functions.FormatContextTypeForCalculationContext(contextType.Name);
            _body = functionBody;
            _optimizedBody = optimizedBody;
        }

        public OptimizedBuiltInFunction(string name, IList<ParameterDefinition> parameters, Func<BaseContext, FunctionArgs, Func<BaseContext, object, object>, object> functionBody, Func<BaseContext, object, object> optimizedBody, FlagsType flags = FlagsType.None) : base(name, parameters, null, flags)
        {
            _body = functionBody;
            _optimizedBody = optimizedBody;
        }

        protected override object EvaluateInternal(BaseContext context, FunctionArgs args)
        {
            if (!CheckArgs(args))
            {
                args.WasNotHandled = true;
                return EmptyResult.Instance;
            }

            PrepareContextForEvaluation(context);

            // The general body also receives the single-argument delegate, so it can take that
            // path itself.
            var result = _body(context, args, _optimizedBody);

            if (this.Flags.HasFlag(FlagsType.IsPotentiallyLongRunning))
            {
                context.CheckForCancellation();
            }

            return result;
        }

        /// <summary>
        /// Calls the single-argument delegate directly, without CheckArgs, context preparation or
        /// the cancellation check.
        /// </summary>
        public object OptimizedEvaluate(BaseContext context, object arg1)
        {
            return _optimizedBody(context, arg1);
        }

        public override object IterateAndEvaluate(BaseContext context, object[] array)
        {
            // One value expression and one argument list are reused for every item, and each item
            // is written into Value just before its Evaluate call.
            var valExpression = new Domain.ValueExpression(null, false);
            var args = new FunctionArgs(1)
            {
                Parameters = { [0] = valExpression }
            };
            // ToArray runs the lazy Select at once, so items are evaluated one by one in array
            // order.
            return array.Select(item =>
            {
                try
                {
                    valExpression.Value = item;
                    return Evaluate(context, args);
                }
                catch (ReturnException ex)
                {
                    // A ReturnException ends only the current item. Its ReturnValue becomes that
                    // item's result, and the next item is still evaluated.
                    return ex.ReturnValue;
                }
            }).ToArray();
        }
    }
}
