using System.Collections.Generic;

namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceEventAnalysis : ServiceAnalysisRowData
    {
        /// <summary>
        /// Each inner array is one case's attribute values, laid out like the event log's case
        /// attribute rows.
        /// </summary>
        public object[][] CaseAttributeValues;
        /// <summary>
        /// .Key = case Id
        /// .Value = variation Id
        /// </summary>
        public long[][] CaseIdToVariationIdMap;
        public Dictionary<long, string> EventTypeNames;
    }
}
