/*
 * Base class for the functions in this namespace that builds their built-in function object with
 * the function's name, arguments, body, flags and pre-processing requirements.
 * RequiredPreProcessTypes defaults to None; a subclass overrides it to declare the event log
 * pre-processing it needs.
 */
using Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.Utils.Calc;

using System;
using Selvano.Utils.Calc.Context;
using BaseContext = Selvano.Utils.Calc.Context.BaseContext;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
    abstract class FunctionBase<TContext> : global::Selvano.Utils.Calc.FunctionBase<TContext> where TContext : BaseContext
    {
        public virtual EventLog.PreProcessTypes RequiredPreProcessTypes => EventLog.PreProcessTypes.None;

        protected override global::Selvano.Utils.Calc.BuiltInFunction CreateBuiltInFunction(Func<Selvano.Utils.Calc.Context.BaseContext, FunctionArgs, object> functionBody)
        {
            return new BuiltInFunction(this.Name, Arguments, functionBody, RequiredPreProcessTypes, Flags);
        }
    }
}
