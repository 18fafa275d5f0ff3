/*
 * Picks array elements by index and rounds numbers or dates for the shared expression context.
 * PerformLookup turns the value into an array and returns one element, or an array of elements
 * when the single index is itself an array. Round handles DateTime values separately from numeric
 * ones.
 */
using Antlr4.Runtime;
using Selvano.Utils.Calc.Integration;
using Selvano.Utils.Calc.Service;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;

namespace Selvano.Utils.Calc.Context
{
	public abstract partial class BaseContext : IEvaluator
	{
		/// <summary>
		/// A unique object instance, so it can be told apart from every other value by reference.
		/// </summary>
		public static readonly object _nullValue = new object();
		private static readonly Dictionary<Type, CalculationType> ContextTypes = new Dictionary<Type, CalculationType>();
		public static object EmptyAttributeValue = null;

		private static List<EvaluateFunctionHandler> _externalFunctionEvaluators = new List<EvaluateFunctionHandler>();
		private static List<EvaluatePropertyHandler> _externalPropertyEvaluators = new List<EvaluatePropertyHandler>();
		private static List<CalculationType> _externalTypes = new List<CalculationType>();

		public virtual object PerformLookup(object value, object lookupObject)
		{
			var resultArray = value.ConvertToArray(false, false);
			var lookupArray = lookupObject.GetContextArray();
			// More than one index is rejected.
			if (lookupArray == null || lookupArray.Length < 0 || lookupArray.Length > 1)
				throw new CalculationException($"Unsupported indexing for an array {lookupObject}");
			var lookupIndexArray = lookupArray[0].GetContextArray();
			// A nested index array picks several elements, e.g. value [a,b,c] with index [2,0]
			// yields [c,a].
			if (lookupIndexArray != null)
				return lookupIndexArray.Select(item =>
				{
					var index = Convert.ToInt32(item);
					if (index < 0 || index >= resultArray.Length)
						throw new CalculationIndexOutOfBoundsException();
					return resultArray[index];
				}).ToArray();
			var i = Convert.ToInt32(lookupArray[0]);
			if (i < 0 || i >= resultArray.Length)
				throw new CalculationIndexOutOfBoundsException();
			return resultArray[i];
		}

		private static object Round(BaseContext context, object valueToRound, object precisionIn)
		{
			if (valueToRound is DateTime)
			{
				// Precision is either a TimeSpan or a whole number of seconds, e.g. 30 becomes 30
				// seconds.
				var timeSpanPrecision = precisionIn as TimeSpan?;
				var finalPrecision = timeSpanPrecision != null
					? (TimeSpan) timeSpanPrecision
					: TimeSpan.FromSeconds(Convert.ToInt32(precisionIn));
				return ((DateTime) valueToRound).Round(finalPrecision);
			}
			else
			{
				// The value is converted with the invariant culture, so text numbers parse the
				// same on every machine.
				var precision = Convert.ToInt32(precisionIn);
				var dValueToRound = Convert.ToDouble(valueToRound, CultureInfo.InvariantCulture);

				if (precision >= 0)
					return Math.Round(dValueToRound, precision, MidpointRounding.AwayFromZero);

				// A negative precision rounds to the left of the decimal point, e.g. 1234 with -2:
				// 1234*0.01=12.34, rounds to 12, 12/0.01=1200.
				var deviderInv = Math.Pow(10, precision);
				return Math.Round(dValueToRound*deviderInv, 0, MidpointRounding.AwayFromZero)/deviderInv;
			}
		}
	}
}
