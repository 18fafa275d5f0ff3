/*
 * Keeps visible only the event attributes whose ids are listed, comma separated, in the
 * SelectedEventAttributeTypes setting, and hides the rest. Evaluate adds every known event
 * attribute id outside the selection to the context's hidden set. Process keeps only selected
 * attributes in the new event log and takes the model log's rows. ApplyIdMappingForSettings
 * translates the stored ids into another model. The setting is parsed with long.Parse throughout,
 * so an entry that is not a number throws.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.Serialization;
using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;
using Selvano.Utils;

#endregion

#pragma warning disable 1591

namespace Selvano.ProcessAnalyzer.Common.CoreObject
{
    /// <summary>
    /// FilterRule for including selected activity attributes.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class IncludeEventAttributesExpression : FilterRule
    {
        /// <summary>
        /// Tags the base FilterRule with the IncludeEventAttributesExpression object type; the
        /// other arguments go to the base unchanged.
        /// </summary>
        public IncludeEventAttributesExpression(long? id, ModelViewId ids, long? parentId, int? order, int flags, DateTime createdDate, int createdByUserId, int? sourceAnalysisType) : base((int)ObjectTypeEnum.IncludeEventAttributesExpression, id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType)
        {
        }

        protected IncludeEventAttributesExpression(ICoreInterface core, FilterRule copyFrom, long? parentId, bool copyId) : base(core, copyFrom, parentId, copyId)
        {
        }

        /// <summary>
        /// Creates a copy of this filter
        /// </summary>
        /// <param name="core"></param>
        /// <param name="parentId">Id of the parent object if known</param>
        /// <param name="copyId">Should id of this object be copied?</param>
        /// <returns></returns>
        public override FilterRule MakeCopy(ICoreInterface core, long? parentId = null, bool copyId = false)
        {
            // The protected copy constructor leaves the copying to the base while keeping this
            // subclass as the result type.
            return new IncludeEventAttributesExpression(core, this, parentId, copyId);
        }

        public override Service.Client.ServiceReference.FilterRule ToServiceObject()
        {
            var res = new Service.Client.ServiceReference.IncludeEventAttributesExpression();
            return CopyToServiceObject(res);
        }

        /// <summary>
        /// Evaluates filter settings (again) and sets hidden lists in the CalculationContext.
        /// </summary>
        /// <param name="context"></param>
        public override void Evaluate(CalculationContext context)
        {
            // A missing key makes the rule a no-op. An empty value instead leads below to every
            // event attribute being hidden.
            if (!Settings.ContainsKey("SelectedEventAttributeTypes")) {
                return;
            }

            List<long> selected = new List<long>();
            if (!string.IsNullOrEmpty(Settings["SelectedEventAttributeTypes"]))
            {
                selected = Settings["SelectedEventAttributeTypes"].Split(',').Select(long.Parse).ToList();
            }
            // Hides the complement of the selection. With AllEventAttributes {4,5,6} and the
            // setting "4,6", only 5 is added. An empty setting adds all three.
            context.HiddenEventAttributes.UnionWith(context.AllEventAttributes.Except(selected));
        }

        protected override bool IsValidKey(string key)
        {
            // Accepts the base class keys plus this rule's single setting key.
            return base.IsValidKey(key) || key.Equals("SelectedEventAttributeTypes");
        }

        protected override void ApplyIdMappingForSettings(IdMapper idMapper)
        {  
            if (string.IsNullOrEmpty(Settings["SelectedEventAttributeTypes"]))
            {
                return;
            }

            var eventAttributes = Settings["SelectedEventAttributeTypes"].Split(',').Select(long.Parse).ToList();
            // Unmapped ids turn into 0 and are removed. For example "4,6" with 4 mapped to 40 and
            // 6 unmapped is saved as "40".
            Settings["SelectedEventAttributeTypes"] = string.Join(",", eventAttributes.Select(item => idMapper.GetTargetEventAttributes(item) ?? 0).Where(item => item != 0));
        }

        internal override void Process(CalculationContext context, InMemoryCore inMemoryCore, EventLog eventLog, EventLog newEventLog)
        {
            string selectedIdsStr = Functions.GetParameterValue(Settings, "SelectedEventAttributeTypes", "", true);
            var selectedIds = !string.IsNullOrEmpty(selectedIdsStr) ? new HashSet<long>(selectedIdsStr.Split(',').Select(long.Parse)) : new HashSet<long>();
            // The filtered list is materialized with ToList. An empty selection leaves no event
            // attribute visible. Event rows are taken unchanged from the model log.
            newEventLog.VisibleEventAttributes = eventLog.VisibleEventAttributes.Where(item => selectedIds.Contains(item.Id)).ToList();
            newEventLog.Contents.Rows = eventLog.ModelEventLog.Contents.Rows;
        }
    }
}
