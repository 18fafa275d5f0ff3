/*
 * Holds rounding settings for numbers, date-times and timespans. The rounding function itself is
 * left out of JSON serialization.
 */
using Newtonsoft.Json;
using System;

namespace Selvano.Utils.Calc
{
	public interface ISupportRounding
	{
		int? NumberPrecision { get; set; }
		string DatetimeTruncation { get; set; }
		string TimespanPrecision { get; set; }

		[JsonIgnore]
		Func<object, object> RoundingFunction { get; set; }
	}
}
