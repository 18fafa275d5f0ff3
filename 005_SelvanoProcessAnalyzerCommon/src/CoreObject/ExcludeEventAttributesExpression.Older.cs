/*
 * Hides chosen event attribute types as a filter rule. The setting "SelectedEventAttributeTypes"
 * holds a comma-separated list of attribute type ids. Evaluate adds those ids to the calculation
 * context's hidden set. Process builds a new event log whose visible attribute list leaves them
 * out. ApplyIdMappingForSettings rewrites the ids through an IdMapper and drops any that have no
 * target.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Serialization;
using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    [System.Runtime.Serialization.DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class ExcludeEventAttributesExpression : FilterRule
    {
        /// <summary>
        /// The base always receives FilterType.HiddenEventAttributes, so every instance built here
        /// is typed as a hidden event attributes filter.
        /// </summary>
        public ExcludeEventAttributesExpression(long? id, ModelViewId ids, long? parentId, int? order, int flags, DateTime createdDate, int createdByUserId, int? sourceAnalysisType)
            : base(FilterType.HiddenEventAttributes, id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType) { }

        protected ExcludeEventAttributesExpression(ICoreInterface core, FilterRule copyFrom, long? parentId, bool copyId)
            : base(core, copyFrom, parentId, copyId) { }

        public override FilterRule MakeCopy(ICoreInterface core, long? parentId = null, bool copyId = false)
        {
            // The protected copy constructor passes the copy to the base, which decides whether
            // the id is kept.
            return new ExcludeEventAttributesExpression(core, this, parentId, copyId);
        }

        public override Selvano.ProcessAnalyzer.Service.Client.ServiceReference.FilterRule ToServiceObject()
        {
            return CopyToServiceObject(new Selvano.ProcessAnalyzer.Service.Client.ServiceReference.ExcludeEventAttributesExpression());
        }

        /// <summary>
        /// Evaluate a filter
        /// </summary>
        /// <param name="context">calculation context</param>
        public override void Evaluate(CalculationContext context)
        {
            // With no such key the context is left unchanged; a present but empty value gives an
            // empty list, so the union also adds nothing.
            if (!Settings.ContainsKey("SelectedEventAttributeTypes"))
            {
                return;
            }
            List<long> selectedEventAttributeTypes = new List<long>();
            if (!string.IsNullOrEmpty(Settings["SelectedEventAttributeTypes"]))
            {
                // For "3,7" this gives [3, 7]; any entry that is not a number makes long.Parse
                // throw.
                selectedEventAttributeTypes = Settings["SelectedEventAttributeTypes"].Split(',').Select(long.Parse).ToList();
            }
            // The ids are merged into whatever the context already holds rather than replacing it.
            context.HiddenEventAttributes.UnionWith(selectedEventAttributeTypes);
        }

        /// <summary>
        /// Checks wether a filter settings key is known to this filter
        /// </summary>
        /// <param name="key">key</param>
        /// <returns>value indicating if the key is known by this filter</returns>
        protected override bool IsValidKey(string key)
        {
            // The key must match exactly, using case-sensitive comparison, unless the base already
            // accepts it.
            return base.IsValidKey(key) ||
                key.Equals("SelectedEventAttributeTypes");
        }

        protected override void ApplyIdMappingForSettings(IdMapper idMapper)
        {
            if (string.IsNullOrEmpty(Settings["SelectedEventAttributeTypes"]))
            {
                return;
            }
            List<long> selectedEventAttributeTypes = Settings["SelectedEventAttributeTypes"].Split(',').Select(long.Parse).ToList();
            // Ids whose mapping is null or 0 are dropped. For example, "3,7" with 3 mapped to 12
            // and 7 unmapped becomes "12".
            Settings["SelectedEventAttributeTypes"] = string.Join(",", selectedEventAttributeTypes.Select(item => idMapper.GetTargetEventAttributes(item) ?? 0).Where(item => item != 0));
        }

        internal override void Process(CalculationContext context, InMemoryCore inMemoryCore, EventLog eventLog, EventLog newEventLog)
        {
            var selectedEventAttributeTypesSetting = Selvano.Utils.Functions.GetParameterValue(Settings, "SelectedEventAttributeTypes", "");
            // An empty setting gives an empty set, so no attribute is removed below.
            var selectedIds = !String.IsNullOrEmpty(selectedEventAttributeTypesSetting) ? new HashSet<long>(selectedEventAttributeTypesSetting.Split(',').Select(long.Parse)) : new HashSet<long>();

            // For visible ids [1, 3, 5] and selected ids {3}, the new log shows [1, 5].
            newEventLog.VisibleEventAttributes = eventLog.VisibleEventAttributes.Where(item => !selectedIds.Contains(item.Id)).ToList();

            // The rows are taken unchanged from the model event log; only attribute visibility
            // differs.
            newEventLog.Contents.Rows = eventLog.ModelEventLog.Contents.Rows;

        }
    }

}
