/*
 * Defines one filter condition: the columns or expression to test, the allowed values, a
 * comparison and rounding settings. InitializeHashSetValues turns the allowed values into a
 * HashSet of comparable forms, optionally passing them through ValueConversionExpression first,
 * using the normalisation in ConvertValueToComparableValue.
 */
using LazyCache;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
#pragma warning disable CS1591
namespace Selvano.Utils.Calc
{
	public class SelectionExpression: ISupportRounding
	{
		public List<Value> Columns;
		public string Expression;
		public List<object> Values;
		public List<string> StringifiedValues; // if Values is not in use, then we use these values
		/// <summary>
		/// LowercaseNamingStrategy makes the enum value be written and read in lowercase.
		/// </summary>
		[JsonConverter(typeof(StringEnumConverter), typeof(LowercaseNamingStrategy))]
		public ComparisonType? Comparison;
		// the rounding precision for decimal number types
		public int? NumberPrecision
		{ get; set; }
		// Accepted rounding values: null/Day/Hour/Minute/Second
		public string DatetimeTruncation
		{ get; set; }
		// Accepted rounding values: null/Day/Hour/Minute/Second
		public string TimespanPrecision
		{ get; set; }
		public object AdditionalInfo
		{ get; set; }
		public string ValueConversionExpression;
		// converts values into invariant format and applies rounding if defined using lambda
		[JsonIgnore]
		public Func<object, object> RoundingFunction
		{ get; set; }

		HashSet<object> _hsValues;
		public HashSet<object> HashSetValues
		{
			get
			{
				return _hsValues;
			}
		}

		/// <summary>
		/// Does its work only while _hsValues is null, so later calls keep the first set even if
		/// Values changes.
		/// </summary>
		public void InitializeHashSetValues(BaseContext context)
		{
			if (_hsValues == null)
			{
				ColumnDefinition.SetRoundingFunction(this);
				// When StringifiedValues is set, its decoded objects replace Values entirely.
				if (StringifiedValues != null)
				{
					Values = new List<object>(StringifiedValues.Count);
					foreach (var val in StringifiedValues)
					{
						Values.Add(SimpleDataTable.GetObjectFromSerializableCellValue(val));
					}
				}

				if (string.IsNullOrEmpty(ValueConversionExpression))
				{
					_hsValues = new HashSet<object>(Values.Select(val => ConvertValueToComparableValue(val, NumberPrecision)));
				} else
				{
					// The conversion expression is evaluated with the Values list as its root and
					// must yield an IEnumerable<object>; a null result throws.
					var valueContext = context.CreateChildContextForPrimitiveObject(Values);
					CalculationException.WrapException(() =>
					{
						var valObj = valueContext.EvaluateExpression(ValueConversionExpression);
						if (valObj == null)
							throw new CalculationException("ValueConversionExpression of a filter did not yield any result", ExceptionCodes.CalculationException);
						_hsValues = new HashSet<object>(((IEnumerable<object>)valObj).Select(val => ConvertValueToComparableValue(val, NumberPrecision)));
					}, () => $"value conversion expression '{ValueConversionExpression}' for values '{string.Join(", ", Values)}'");
				}
			}
		}

		public static object ConvertValueToComparableValue(object val, int? numberPrecision = null)
		{
			// Non-string collections are reduced to their stringified form so a HashSet compares
			// them by value.
			if (!(val is string) && val is System.Collections.IEnumerable)
			{
				return SimpleDataTable.GetStringifiedValue(val);
			}
			if (val.IsNumber())
			{
				if (!numberPrecision.HasValue)
				{
					// Without a precision every number becomes a double, so a boxed int 1 and a
					// double 1.0 are equal keys.
					return Convert.ToDouble(val);
				} else if (numberPrecision.Value <= 0)
				{
					var intValue = Convert.ToInt64(val);
					return intValue;
				}
				// Scales to a fixed-point integer: with precision 2, 3.14159 becomes 314.159 and
				// then 314.
				var longValue = Convert.ToInt64(Convert.ToDouble(val) * Math.Pow(10, numberPrecision.Value));
				return longValue;
			} else
				return val;
		}

		public object RoundValues(object value)
		{
			// RoundingFunction is invoked unchecked, so it must be assigned before a non-null
			// value arrives.
			if (value == null)
				return null;
			return this.RoundingFunction.Invoke(value);
		}

	}

}
#pragma warning restore CA1822
#pragma warning restore CS3005
#pragma warning restore CA1050
