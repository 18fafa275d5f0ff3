/*
 * Adapts an expression-evaluation context whose root is a dictionary with object keys and values,
 * sending property, function and lookup evaluation to the matching static helpers in
 * Selvano.Utils.Calc, each given ConvertToMostPreciseType.
 */
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;
using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
	public class DictionaryCalculationContext : BaseContext
	{
		public static void RegisterToFunctionLibrary() => Selvano.Utils.Calc.Context.DictionaryCalculationContext.RegisterDictionaryTypeToFunctionLibrary<DictionaryCalculationContext, object>(Selvano.Utils.Calc.Functions.ConvertToMostPreciseType);

		/// <summary>
		/// Root must be an IDictionary&lt;object, object&gt;; otherwise this cast throws
		/// InvalidCastException on every access.
		/// </summary>
		private IDictionary<object, object> Dictionary => (IDictionary<object, object>)base.Root;

		public DictionaryCalculationContext(BaseContext parent) : base(parent)
		{
		}

		/// <summary>
		/// Through short-circuiting, the dictionary is consulted only when the base context fails,
		/// so base properties shadow keys of the same name.
		/// </summary>
		public override bool EvaluateProperty(string name, out object result) => base.EvaluateProperty(name, out result) || Selvano.Utils.Calc.Context.DictionaryCalculationContext.EvaluateCustomProperty<object>(this, Dictionary, name, Selvano.Utils.Calc.Functions.ConvertToMostPreciseType, out result);

		public override bool EvaluateFunction(string name, Selvano.Utils.Calc.FunctionArgs args, out object result) => base.EvaluateFunction(name, args, out result) || Selvano.Utils.Calc.Context.DictionaryCalculationContext.EvaluateCustomFunction<object>(this, Dictionary, name, args, Selvano.Utils.Calc.Functions.ConvertToMostPreciseType, out result);

		/// <summary>
		/// Unlike the two evaluators above, lookup never tries the base implementation first.
		/// </summary>
		public override object PerformLookup(object value, object lookupObject) => Selvano.Utils.Calc.Context.DictionaryCalculationContext.PerformLookup<object>(this, value, lookupObject, Dictionary, Selvano.Utils.Calc.Functions.ConvertToMostPreciseType);
	}
}
