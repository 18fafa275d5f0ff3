/*
 * Contract for rounding settings: number precision, datetime truncation, timespan precision, and a
 * rounding delegate excluded from JSON.
 */
using System;
using Newtonsoft.Json;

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
