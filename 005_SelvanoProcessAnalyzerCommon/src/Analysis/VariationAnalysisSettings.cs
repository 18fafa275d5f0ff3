/*
 * Settings shared by the variation table and the variation chart, stored as string parameters.
 * InitializeDefaultValues sets the table type, grouping by variation, at most 10 rows with an
 * others group, and case-count values. The analysis type then decides the display name and whether
 * CreateEmptyAnalysis builds a VariationAnalysis or a VariationChartAnalysis. Grouping and value
 * kind are kept as integer strings under "GroupBy" and "Values".
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    [Serializable]
    public class VariationAnalysisSettings : AnalysisSettings
    {
        public VariationAnalysisSettings()
        {
            InitializeDefaultValues();
        }

        public VariationAnalysisSettings(Translator translator = null) : base(translator)
        {
            InitializeDefaultValues();
        }

        public VariationAnalysisSettings(IEnumerable<KeyValuePair<string, string>> parameters, bool forDefaultSettings = false)
        {
            // Defaults are set first and the passed parameters second, so a supplied key is
            // applied after its default.
            InitializeDefaultValues();
            InitializeParameters(parameters, forDefaultSettings);
        }

        /// <summary>
        /// Does not call InitializeDefaultValues, and neither does the deserialization constructor;
        /// values come only from the source.
        /// </summary>
        public VariationAnalysisSettings(VariationAnalysisSettings copyFrom) : base(copyFrom)
        {
        }

        protected VariationAnalysisSettings(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        protected sealed override void InitializeDefaultValues()
        {
            base.InitializeDefaultValues();

            AnalysisType = AnalysisType.Variations;
            GroupBy = GroupByType.Variation;
            // Matches what GetDefaultMaximumCount returns.
            MaximumCount = 10;
            ShowAll = false;
            ShowOthersGroup = true;

            VariationValues = ValuesType.CaseCount;
        }

        protected override string GetAnalysisName()
        {
            // Any type other than the two variation types yields an empty name.
            switch (AnalysisType)
            {
                case AnalysisType.VariationsChart:
                    return "Variation Analysis";
                case AnalysisType.Variations:
                    return "Variation Table";
            }
            return "";
        }

        protected override AnalysisType GetDefaultAnalysisType()
        {
            return AnalysisType.Variations;
        }

        public override int GetDefaultMaximumCount()
        {
            return 10;
        }

        protected override GenericAnalysis CreateEmptyAnalysis(ICoreInterface core, IEnumerable<GenericAnalysis> childAnalyses = null)
        {
            // Every type except VariationsChart gets the table analysis, including types unrelated
            // to variations.
            return AnalysisType != AnalysisType.VariationsChart
                    ? (GenericAnalysis)new VariationAnalysis(core, Translator, null, this, childAnalyses)
                    : new VariationChartAnalysis(core, AnalysisType, Translator, null, this, childAnalyses);
        }

        /// <summary>
        /// These values are persisted as integers, so the explicit numbers must not change.
        /// </summary>
        public enum GroupByType
        {
            EventCount = 1,
            Variation = 0
        }

        public enum ValuesType
        {
            CaseCount = 0,
            CaseCountPercentage = 1
        }

        public GroupByType GroupBy
        {
            get
            {
                // An absent key reads as Variation (0); for example, a stored "1" reads as
                // EventCount.
                return (GroupByType) this.GetParameterValue("GroupBy", (int) GroupByType.Variation, true);
            }
            
            set
            {
                this["GroupBy"] = ((int) value).ToString();
            }
        }

        public ValuesType VariationValues
        {
            get
            {
                return (ValuesType) this.GetParameterValue("Values", (int) ValuesType.CaseCount, true);
            }

            set
            {
                // The key is "Values", not the property name.
                this["Values"] = ((int) value).ToString();
            }
        }
    }
}
