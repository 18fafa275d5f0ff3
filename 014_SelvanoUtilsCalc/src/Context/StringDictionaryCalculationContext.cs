/*
 * Exposes a string-keyed dictionary as a calculation context. Properties and functions are
 * resolved first by the base context and, failing that, by the shared DictionaryCalculationContext
 * helpers, with every key converted by Convert.ToString using the invariant culture. Lookups go
 * straight to those helpers. The nested CalculationType builds this context and picks it for
 * objects that implement IDictionary<string, object>.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Selvano.Utils.Calc.Context
{
	public class StringDictionaryCalculationContext : BaseContext
	{
		public static void RegisterToFunctionLibrary()
		{
			DictionaryCalculationContext.RegisterDictionaryTypeToFunctionLibrary<string>(typeof(StringDictionaryCalculationContext), key => Convert.ToString(key, CultureInfo.InvariantCulture));
		}

		public StringDictionaryCalculationContext(BaseContext parent) : base(parent)
		{
		}

		/// <summary>
		/// The cast throws InvalidCastException when Root is not an IDictionary&lt;string,
		/// object&gt;.
		/// </summary>
		private IDictionary<string, object> Dictionary => (IDictionary<string, object>)Root;

		public override bool EvaluateProperty(string name, out object result)
		{
			// When the base context resolves a name, the dictionary is never consulted for it.
			if (!base.EvaluateProperty(name, out result))
			{
				return DictionaryCalculationContext.EvaluateCustomProperty<string>(this, Dictionary, name, key => Convert.ToString(key, CultureInfo.InvariantCulture), out result);
			}
			return true;
		}

		public override bool EvaluateFunction(string name, FunctionArgs args, out object result)
		{
			if (!base.EvaluateFunction(name, args, out result))
			{
				return DictionaryCalculationContext.EvaluateCustomFunction<string>(this, Dictionary, name, args, key => Convert.ToString(key, CultureInfo.InvariantCulture), out result);
			}
			return true;
		}

		public override object PerformLookup(object value, object lookupObject)
		{
			return DictionaryCalculationContext.PerformLookup<string>(this, value, lookupObject, Dictionary, key => Convert.ToString(key, CultureInfo.InvariantCulture));
		}

		public class CalculationType : Calc.CalculationType
		{
			protected override Type GetContextType()
			{
				return typeof(StringDictionaryCalculationContext);
			}

			public override BaseContext Constructor(BaseContext parent)
			{
				return new StringDictionaryCalculationContext(parent);
			}

			public override Type GetContextTypeForObject(object obj)
			{
				// Returns null for any other object, including dictionaries with other key or
				// value types.
				if (obj is IDictionary<string, object>)
				{
					return typeof(StringDictionaryCalculationContext);
				}

				return null;
			}
		}
	}
}
