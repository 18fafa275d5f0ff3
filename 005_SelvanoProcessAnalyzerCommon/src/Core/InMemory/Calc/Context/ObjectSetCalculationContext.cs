/*
 * Exposes the context's root object to expressions under the property name "_". Every other
 * property or function lookup coming from a child context is handed straight to the parent
 * context, and is reported as not found when there is no parent.
 */
using Selvano.Utils.Calc.Context;
using Selvano.ProcessAnalyzer.Common.Analysis;
using static Selvano.ProcessAnalyzer.Common.Analysis.EventAnalysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils.Calc;
using static Selvano.Utils.Calc.FunctionDefinition;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
	public class ObjectSetCalculationContext : BaseContext
	{
		#region FunctionLibrary Registrations

		public static new void RegisterToFunctionLibrary()
		{
			FunctionLibrary.Instance.RegisterProperties(new[] { new BuiltInProperty(typeof(ObjectSetCalculationContext), "_",
				context => context.Root, null, PreProcessTypes.None) });
		}

		#endregion
		
		public ObjectSetCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent)
			: base(parent)
		{ }

		public override bool EvaluatePropertyFromChildContext(Selvano.Utils.Calc.Context.BaseContext childContext, string name, out object result)
		{
			result = null;
			// Because result is cleared first, a missing parent leaves result null and returns
			// false; the same holds for functions below.
			return ParentContext?.EvaluatePropertyFromChildContext(childContext, name, out result) ?? false;
		}

		public override bool EvaluateFunctionFromChildContext(Selvano.Utils.Calc.Context.BaseContext childContext, string name, FunctionArgs args,
			out object result)
		{
			result = null;
			return ParentContext?.EvaluateFunctionFromChildContext(childContext, name, args, out result) ?? false;
		}
	}
}
