/*
 * Runs a calculator built-in whose body gets the call arguments plus a direct one-argument
 * delegate it can call instead. Evaluate checks arguments, prepares the context, runs the body and
 * then checks for cancellation; IterateAndEvaluate feeds each array item through Evaluate.
 */
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;
using Selvano.Utils.Calc.Exceptions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selvano.Utils.Calc
{
    public class OptimizedBuiltInFunction : BuiltInFunction
    {
        Func<BaseContext, FunctionArgs, Func<BaseContext, object, object>, object> _body;
        Func<BaseContext, object, object> _optimizedBody;

        public OptimizedBuiltInFunction(Type contextType, string name, IList<FunctionDefinition.ParameterDefinition> parameters, Func<BaseContext, FunctionArgs, Func<BaseContext, object, object>, object> functionBody, Func<BaseContext, object, object> optimizedBody, FunctionDefinition.FlagsType flags = FunctionDefinition.FlagsType.None) 
            : base(contextType, name, parameters, null, flags)
        {

            ContextType = contextType;
            ContextName = Utils.Calc.Functions.FormatContextTypeForCalculationContext(contextType.Name);
            _body = functionBody;
            _optimizedBody = optimizedBody;
        }

        public override object Evaluate(BaseContext context, FunctionArgs args)
        {
            // Bad arguments mark the call as not handled and yield EmptyResult rather than
            // throwing.
            if (!CheckArgs(args))
            {
                args.WasNotHandled = true;
                return EmptyResult.Instance;
            }

            PrepareContextForEvaluation(context);
            var res = _body(context, args, _optimizedBody);

            // Cancellation is checked only after the body has finished.
            if (this.Flags.HasFlag(FunctionDefinition.FlagsType.IsPotentiallyLongRunning))
            {
                Utils.Functions.CheckForCancellation();
            }

            return res;
        }

        /// <summary>
        /// Skips argument checks and context preparation.
        /// </summary>
        public object OptimizedEvaluate(BaseContext context, object arg1)
        {
            return _optimizedBody(context, arg1);
        }

        public override object IterateAndEvaluate(BaseContext context, object[] array)
        {
            // One holder is reused for every item, so each item overwrites Value before its
            // Evaluate; ToArray runs them all before returning.
            var valExpression = new ValueExpression(null);
            FunctionArgs args = new FunctionArgs(1) { Parameters = { [0] = valExpression } };
            return array.Select(item =>
            {
                try
                {

                    valExpression.Value = item;

                    return Evaluate(context, args);
                }
                catch (ReturnException e)
                {
                    return e.ReturnValue;
                }
            }).ToArray();
        }
    }
}
