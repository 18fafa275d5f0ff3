using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Newtonsoft.Json;
using Selvano.Utils.Calc;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    [Serializable]
	public class ExpressionQueryConfiguration : AnalysisConfiguration
    {
        

        public long? ModelId;

        public long? FilterId;

        /// <summary>
        /// If true, allows the formulae to create cache tables, which can speed
        /// up performance for queries that use aggregated event data. 
        /// </summary>
        [DefaultValue(false)]
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
        public bool AllowCreatingCacheTables { get; set; }
        public CalculationContextType ContextType;
        public bool RuntimeComparison;
        public SelectionConfiguration? Comparison;
        public string? QueryIdentifier;
        public long? DashboardId;
        public bool CancelEarlierQueriesWithIdentifier;
        public bool ExplainQuery;
        public bool? EnableFilteredEventDataCaching;

        /// <summary>
        /// Whether the result is collected into memory; sub-queries of a union set it themselves.
        /// </summary>
        public bool IncludeCollect = true;

        /// <summary>
        /// Left null unless the caller supplies query parameters.
        /// </summary>
        public Dictionary<string, object>? Parameters = null;

        /// <summary>
        /// Result caching defaults to on, and the attribute keeps serialization defaults in step
        /// with that.
        /// </summary>
        [DefaultValue(true)]
        public override bool EnableResultCaching { get; set; } = true;

        /// <summary>
        /// The fields as texts, as <see cref="ExpressionConfiguration.ToStringDictionary"/> gives them.
        /// </summary>
        public Dictionary<string, string> ToStringDictionary()
        {
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(this.ToJson())
                .Where(item => item.Value != null)
                .ToDictionary(item => item.Key, item => Convert.ToString(item.Value, System.Globalization.CultureInfo.InvariantCulture));
        }

	    /// <summary>
	    /// Two configurations with no values and no dimensions on either side never count as the
	    /// same columns.
	    /// </summary>
	    public bool HasSameColumns(ExpressionQueryConfiguration other)
        {
            var hasColumnsA = Values is not null || Dimensions is not null;
            var hasColumnsB = other.Values is not null || other.Dimensions is not null;
            if (!hasColumnsA && !hasColumnsB) return false;
            // When either side lacks values, they match only if both lack them; dimensions are not
            // compared past this point.
            if (Values is null || other.Values is null) return Values == other.Values;
            // Values must match in order, since SequenceEqual is order-sensitive.
            return Root == other.Root &&
                AggregateOthers == other.AggregateOthers &&
                Values.SequenceEqual(other.Values);
        }
    }
}
