/*
 * Describes an expression evaluation request: project, model and filter ids, the session, the
 * context type, the query identifier and a selection filter. ModelViewId packs the three ids
 * together and unpacks them. ToStringDictionary turns the fields into text pairs for passing on as
 * parameters.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selvano.Utils.Calc;
using Newtonsoft.Json;
using Selvano.Utils;

using System;
using System.Data;


namespace Selvano.ProcessAnalyzer.Common.Analysis
{
	[Serializable]
	public class ExpressionConfiguration
	{
		[JsonIgnore]
		public ModelViewId ModelViewId
		{
			get => new ModelViewId(ProjectId, ModelId, FilterId);
			// Assigning null clears all three ids.
			set
			{
				ProjectId = value?.ProjectId;
				ModelId = value?.ModelId;
				FilterId = value?.ViewId;
			}
		}

		public long? ProjectId;

		public long? ModelId;

		public long? FilterId;

		public string? SessionName;

		public CalculationContextType ContextType;
		
		public string? QueryIdentifier;
        public bool CancelEarlierQueriesWithIdentifier;
		
        /// <summary>
        /// If true, the evaluation session context will be created fresh according to the given parameters.
        /// </summary>
        public bool ResetSession;

		/// <summary>
		/// The expression to evaluate.
		/// </summary>
		public string Expression;


        public SelectionConfiguration? Filter;
        public bool ExpressionsEnableFullFunctionality;


        /// <summary>
        /// Serializes to JSON, reads that back as objects, drops null values, and formats the rest
        /// with the invariant culture; for example, ProjectId 5 with no ModelId gives
        /// "ProjectId"="5" and no ModelId entry.
        /// </summary>
        public Dictionary<string, string> ToStringDictionary()
        {
            return JsonConvert.DeserializeObject<Dictionary<string, object>>(
                this.ToJson())
                .Where(item => item.Value != null)
                .ToDictionary(
                item => item.Key,
                item => Convert.ToString(item.Value, CultureInfo.InvariantCulture)!);
        }
    }
}
