/*
 * Keeps visible only the case attributes whose ids are listed, comma separated, in the
 * SelectedCaseAttributeTypes setting, and hides all others. Evaluate hides every case attribute
 * the context knows that is not selected. Process keeps only the selected attributes in the new
 * event log's visible list and takes the model log's rows. ApplyIdMappingForSettings translates
 * the stored ids when the rule is mapped to another model. Each of these parses the setting with
 * long.Parse, so non-numeric entries throw.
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
    /// FilterRule for including selected case attributes.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class IncludeCaseAttributesExpression : FilterRule
    {
        /// <summary>
        /// Tags the base FilterRule with the IncludeCaseAttributesExpression object type; all other
        /// arguments pass through to the base.
        /// </summary>
        public IncludeCaseAttributesExpression(long? id, ModelViewId ids, long? parentId, int? order, int flags, DateTime createdDate, int createdByUserId, int? sourceAnalysisType) : base((int)ObjectTypeEnum.IncludeCaseAttributesExpression, id, ids, parentId, order, flags, createdDate, createdByUserId, sourceAnalysisType)
        {
        }

        protected IncludeCaseAttributesExpression(ICoreInterface core, FilterRule copyFrom, long? parentId, bool copyId) : base(core, copyFrom, parentId, copyId)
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
            // Copying goes through the protected constructor, so the base does the work and the
            // copy remains this subclass.
            return new IncludeCaseAttributesExpression(core, this, parentId, copyId);
        }

        public override Service.Client.ServiceReference.FilterRule ToServiceObject()
        {
            var res = new Service.Client.ServiceReference.IncludeCaseAttributesExpression();
            return CopyToServiceObject(res);
        }

        /// <summary>
        /// Evaluates filter settings (again) and sets hidden lists in the CalculationContext.
        /// </summary>
        /// <param name="context"></param>
        public override void Evaluate(CalculationContext context)
        {
            // Only a missing key skips the rule. A present but empty value still runs the code
            // below and then hides every case attribute.
            if (!Settings.ContainsKey("SelectedCaseAttributeTypes")) {
                return;
            }

            List<long> selected = new List<long>();
            if (!string.IsNullOrEmpty(Settings["SelectedCaseAttributeTypes"]))
            {
                selected = Settings["SelectedCaseAttributeTypes"].Split(',').Select(long.Parse).ToList();
            }
            // Hides the complement of the selection. With AllCaseAttributes {1,2,3} and the
            // setting "2", ids 1 and 3 are added. With an empty setting, all three are added.
            context.HiddenCaseAttributes.UnionWith(context.AllCaseAttributes.Except(selected));
        }

        protected override bool IsValidKey(string key)
        {
            // Accepts the base class keys plus this rule's one setting key.
            return base.IsValidKey(key) || key.Equals("SelectedCaseAttributeTypes");
        }

        protected override void ApplyIdMappingForSettings(IdMapper idMapper)
        {  
            if (string.IsNullOrEmpty(Settings["SelectedCaseAttributeTypes"]))
            {
                return;
            }

            var caseAttributes = Settings["SelectedCaseAttributeTypes"].Split(',').Select(long.Parse).ToList();
            // Ids without a target become 0 and are dropped. For example "2,6" with only 2 mapped
            // to 20 becomes "20", which now includes fewer attributes.
            Settings["SelectedCaseAttributeTypes"] = string.Join(",", caseAttributes.Select(item => idMapper.GetTargetCaseAttributes(item) ?? 0).Where(item => item != 0));
        }

        internal override void Process(CalculationContext context, InMemoryCore inMemoryCore, EventLog eventLog, EventLog newEventLog)
        {
            string selectedIdsStr = Functions.GetParameterValue(Settings, "SelectedCaseAttributeTypes", "", true);
            var selectedIds = !string.IsNullOrEmpty(selectedIdsStr) ? new HashSet<long>(selectedIdsStr.Split(',').Select(long.Parse)) : new HashSet<long>();
            // Keeps only the selected attributes, so an empty setting leaves no case attribute
            // visible. Event rows still come unchanged from the model log.
            newEventLog.VisibleCaseAttributes = eventLog.VisibleCaseAttributes.Where(item => selectedIds.Contains(item.Id));
            newEventLog.Contents.Rows = eventLog.ModelEventLog.Contents.Rows;
        }
    }
}
