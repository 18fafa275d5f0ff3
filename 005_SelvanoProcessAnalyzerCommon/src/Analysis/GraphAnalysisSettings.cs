/*
 * Typed, persisted settings for graph analyses, stored as culture-invariant strings in the keyed
 * parameter store inherited from AnalysisSettings. Each property getter reads its key with a
 * fallback, and each setter writes the key back, so dictionaries produced by CopyTo can be read by
 * the same properties. Shown event and case attribute ids are held as comma-separated lists.
 * ApplyIdMapping and ValidateFor rewrite those lists: the first when ids are remapped, the second
 * when they are checked against a model view. AddViewSpecificShapeParameters builds a
 * semicolon-separated parameter string from the model and view ids, the caller's parameters and
 * any selected case attribute values.
 */
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    /// <summary>
    /// Settings used mainly when creating graphs.
    /// </summary>
    [Serializable]
    public class GraphAnalysisSettings : AnalysisSettings
    {
        /// <summary>
        /// Stored as its integer value under the key "DurationType", so Median is saved as "0" and
        /// Arithmetic as "1".
        /// </summary>
        public enum DurationType
        {
            Median = 0,
            Arithmetic
        }

        /// <summary>
        /// Stored as its integer value under "CostType"; Total (0) is the fallback when the key is
        /// missing.
        /// </summary>
        public enum CostType
        {
            Total = 0,
            Average
        }

        /// <summary>
        /// Persisted by integer value, so reordering members changes what saved settings mean; for
        /// example, a stored "3" reads back as CustomTransitions.
        /// </summary>
        public enum TransitionTypeType
        {
            UniqueTransitions = 0,
            AllTransitionsConsolidated,
            AllTransitionsSeparately,
            CustomTransitions
        }

        /// <summary>
        /// Bool settings are stored through bool.ToString, giving "True" or "False". A missing key
        /// reads as false here, although InitializeDefaultValues writes true for this setting.
        /// </summary>
        public bool IncludeDurations
        {
            get { return this.GetParameterValueAsBool("IncludeDurations", false); }
            set { this["IncludeDurations"] = value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        }

        public bool DontShowAttributes
        {
            get { return this.GetParameterValueAsBool("DontShowAttributes", false); }
            set { this["DontShowAttributes"] = value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// The storage key is "DurationType", not the property name. The stored int is cast
        /// straight to the enum, and a C# enum cast does not check range, so an unknown number
        /// reads back without error.
        /// </summary>
        public DurationType Duration
        {
            get { return (DurationType)this.GetParameterValue<int>("DurationType", (int)DurationType.Median, true); }
            set {  this["DurationType"] = ((int)value).ToString(System.Globalization.CultureInfo.InvariantCulture); }
        }

        public bool DurationWeightedByCost
        {
            get { return this.GetParameterValue("DurationWeightedByCost", false, true); }
            set { this["DurationWeightedByCost"] = value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        }

        public CostType Cost
        {
            get { return (CostType)this.GetParameterValue<int>("CostType", (int)CostType.Total, true); }
            set { this["CostType"] = ((int)value).ToString(System.Globalization.CultureInfo.InvariantCulture); }
        }

        public bool ShowCostForFlow
        {
            get { return this.GetParameterValue("ShowCostForFlow", false, true); }
            set { this["ShowCostForFlow"] = value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        }

        public bool ShowCostForEventType
        {
            get { return this.GetParameterValue("ShowCostForEventType", false, true); }
            set { this["ShowCostForEventType"] = value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        }

        public bool ShowAmountForFlow
        {
            get { return this.GetParameterValue("ShowAmountForFlow", true, true); }
            set { this["ShowAmountForFlow"] = value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        }

        public bool ShowAmountForEventType
        {
            get { return this.GetParameterValue("ShowAmountForEventType", true, true); }
            set { this["ShowAmountForEventType"] = value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Stored under "MinTransitionUsagePercentage". The invariant culture keeps 0.05 as "0.05"
        /// rather than "0,05" under comma-decimal cultures, so the value parses back the same way
        /// on any machine.
        /// </summary>
        public double MinTransitionPercentage
        {
            get { return this.GetParameterValue("MinTransitionUsagePercentage", 0.05d, true); }
            set { this["MinTransitionUsagePercentage"] = value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        }

        public TransitionTypeType TransitionType
        {
            get { return (TransitionTypeType)this.GetParameterValue<int>("TransitionType", (int)TransitionTypeType.UniqueTransitions, true); }
            set {  this["TransitionType"] = ((int)value).ToString(System.Globalization.CultureInfo.InvariantCulture); }
        }

        public bool IncludeLayout
        {
            get { return this.GetParameterValue("IncludeLayout", false, true); }
            set { this["IncludeLayout"] = value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// The key holds a comma-separated id list. A missing key gives null and a blank value
        /// gives an empty sequence. "12, 34" yields 12 and 34 because each item is trimmed.
        /// long.Parse runs lazily, so a non-numeric item throws FormatException only when the
        /// sequence is enumerated.
        /// </summary>
        public IEnumerable<long> ShownEventAttributes
        {
            get
            {
                string value = this.GetParameterValue("ShownEventAttributes", (string)null, true);
                return (value != null) ? String.IsNullOrWhiteSpace(value) ? Enumerable.Empty<long>() : value.Split(',').Select(item => long.Parse(item.Trim())) : null;
            }

            set
            {
                // A null or empty list removes the key instead of storing "", so the getter
                // afterwards returns null.
                if (value == null || !value.Any())
                {
                    Remove("ShownEventAttributes");
                    return;
                }

                // string.Join enumerates the sequence here, so {12, 34} is stored as "12,34".
                this["ShownEventAttributes"] = string.Join(",", value);
            }
        }

        public IEnumerable<long> ShownCaseAttributes
        {
            get
            {
                // The fallback here is "", so a missing key yields an empty sequence rather than
                // null, unlike ShownEventAttributes.
                string value = this.GetParameterValue("ShownCaseAttributes", "", true);
                return (value != null) ? String.IsNullOrWhiteSpace(value) ? Enumerable.Empty<long>() : value.Split(',').Select(item => long.Parse(item.Trim())) : null;
            }

            set
            {
                if (value == null || !value.Any())
                {
                    Remove("ShownCaseAttributes");
                    return;
                }

                this["ShownCaseAttributes"] = string.Join(",", value);
            }
        }

        /// <summary>
        /// Stored under "ShownAttributeMaximumRowCount"; it reads as 3 when the key is absent.
        /// </summary>
        public int ShowAttributeMaxRowCount
        {
            get { return this.GetParameterValue<int>("ShownAttributeMaximumRowCount", 3, true); }
            set { this["ShownAttributeMaximumRowCount"] = value.ToString(System.Globalization.CultureInfo.InvariantCulture); }
        }

        #region Constructors
        
        public GraphAnalysisSettings()
            :base()
        {
        }

        public GraphAnalysisSettings(Translator translator = null)
            :base(translator)
        {
        }

        public GraphAnalysisSettings(long viewId)
            :base(viewId)
        {
        }

        /// <summary>
        /// After the base copy, each scalar setting is read through the source's getters and
        /// written through the setters. A key missing on the source therefore becomes an explicit
        /// entry holding the getter's fallback value on the copy.
        /// </summary>
        public GraphAnalysisSettings(GraphAnalysisSettings copyFrom)
            :base(copyFrom)
        {
            IncludeDurations = copyFrom.IncludeDurations;
            Duration = copyFrom.Duration;
            DurationWeightedByCost = copyFrom.DurationWeightedByCost;

            Cost = copyFrom.Cost;
            ShowCostForFlow = copyFrom.ShowCostForFlow;
            ShowCostForEventType = copyFrom.ShowCostForEventType;
            ShowAmountForFlow = copyFrom.ShowAmountForFlow;
            ShowAmountForEventType = copyFrom.ShowAmountForEventType;

            MinTransitionPercentage = copyFrom.MinTransitionPercentage;
            TransitionType = copyFrom.TransitionType;

            IncludeLayout = copyFrom.IncludeLayout;
        }

        protected GraphAnalysisSettings(SerializationInfo info, StreamingContext context)
            :base(info, context)
        {
        }

        #endregion

        /// <summary>
        /// Runs the base defaults first, then writes explicit values for every scalar graph setting
        /// so each key is present in the store.
        /// </summary>
        protected override void InitializeDefaultValues()
        {
            base.InitializeDefaultValues();

            IncludeDurations = true;
            Duration = DurationType.Median;
            DurationWeightedByCost = false;

            Cost = CostType.Total;
            ShowCostForFlow = false;
            ShowCostForEventType = false;
            ShowAmountForFlow = true;
            ShowAmountForEventType = true;

            MinTransitionPercentage = 0.05d;
            TransitionType = TransitionTypeType.UniqueTransitions;

            IncludeLayout = false;
        }

        protected override string GetAnalysisName()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Writes the model and view ids, AnalysisType as an int, and the scalar graph settings
        /// under the same keys the getters read. Effective values are written, so fallbacks become
        /// explicit entries in the target dictionary, and existing keys are overwritten.
        /// </summary>
        public virtual void CopyTo(IDictionary<String, String> to)
        {
            ModelViewId.AddIdsToParameterContainer(to);

            to["AnalysisType"] = ((int)AnalysisType).ToString(System.Globalization.CultureInfo.InvariantCulture);

            to["IncludeDurations"] = IncludeDurations.ToString(System.Globalization.CultureInfo.InvariantCulture);
            to["DurationType"] = ((int)Duration).ToString(System.Globalization.CultureInfo.InvariantCulture);
            to["DurationWeightedByCost"] = DurationWeightedByCost.ToString(System.Globalization.CultureInfo.InvariantCulture);

            to["CostType"] = ((int)Cost).ToString(System.Globalization.CultureInfo.InvariantCulture);
            to["ShowCostForFlow"] = ShowCostForFlow.ToString(System.Globalization.CultureInfo.InvariantCulture);
            to["ShowCostForEventType"] = ShowCostForEventType.ToString(System.Globalization.CultureInfo.InvariantCulture);
            to["ShowAmountForFlow"] = ShowAmountForFlow.ToString(System.Globalization.CultureInfo.InvariantCulture);
            to["ShowAmountForEventType"] = ShowAmountForEventType.ToString(System.Globalization.CultureInfo.InvariantCulture);

            to["MinTransitionUsagePercentage"] = MinTransitionPercentage.ToString(System.Globalization.CultureInfo.InvariantCulture);
            to["TransitionType"] = ((int)TransitionType).ToString(System.Globalization.CultureInfo.InvariantCulture);

            to["IncludeLayout"] = IncludeLayout.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Starts with "m=&lt;ModelId&gt;;v=&lt;ViewId&gt;". It then appends the caller's
        /// parameters and, when the key SelectedCaseAttributeValues is present, its formatted
        /// values. IfNotEmptyReturn(";") decides whether a separator goes before each appended
        /// part.
        /// </summary>
        public virtual string AddViewSpecificShapeParameters(string parameters)
        {
            string newParameters = (string.Concat("m", '=', ModelId, ';', "v", '=', ViewId) + parameters.IfNotEmptyReturn(";") + parameters);

            string attributeValues = "";

            if (this.ContainsKey("SelectedCaseAttributeValues"))
            {
                // attributeValues is still empty at this point, so the conditional prefix
                // evaluates to "" and only the stored SelectedCaseAttributeValues string is
                // formatted, tagged as a case attribute parameter.
                attributeValues += Common.Utils.AttributeValuesWithKeyToString((string.IsNullOrEmpty(attributeValues) ? "" : ';'.ToString(System.Globalization.CultureInfo.InvariantCulture)) + this["SelectedCaseAttributeValues"], AttributeValueParameter.Case);
            }

            return newParameters + attributeValues.IfNotEmptyReturn(";") + attributeValues;
        }


        /// <summary>
        /// Remaps each shown attribute id through idMapper. Ids with no target (null) become 0, so
        /// a list keeps its length: with a single mapping 12 to 40, {12, 99} becomes {40, 0}. The
        /// projection is lazy, but the setter's string.Join enumerates it at once, so mapping
        /// happens during the assignment.
        /// </summary>
        public override void ApplyIdMapping(Serialization.IdMapper idMapper)
        {
            base.ApplyIdMapping(idMapper);

            if(ShownEventAttributes != null)
            {
                this.ShownEventAttributes = ShownEventAttributes.Select(item => idMapper.GetTargetEventAttributes(item) ?? 0);
            }

            if(ShownCaseAttributes != null)
            {
                this.ShownCaseAttributes = ShownCaseAttributes.Select(item => idMapper.GetTargetCaseAttributes(item) ?? 0);
            }
        }

        /// <summary>
        /// Checks that every shown id exists among the view's attribute names fetched from
        /// ObjectCache.Instance. If even one id is unknown, the whole list is cleared: with only 12
        /// known, {12, 99} is removed entirely, not trimmed to {12}. Clearing goes through the
        /// setter, so the key is removed.
        /// </summary>
        public override void ValidateFor(CoreObject.Model model, ModelViewId ids, ObjectCache cache)
        {
            base.ValidateFor(model, ids, cache);

            if (ShownEventAttributes != null && ShownEventAttributes.Any())
            {
                var names = ObjectCache.Instance.GetAttributeNames(ids, ExtraAttributeType.Event);
                // The keys are copied to an array once, so the All check below looks them up
                // without re-reading the names dictionary per item.
                var keys = names.Keys.ToArray();

                if (!ShownEventAttributes.All(item => keys.Contains(item)))
                {
                    ShownEventAttributes = null;
                }
            }

            if (ShownCaseAttributes != null && ShownCaseAttributes.Any())
            {
                var names = ObjectCache.Instance.GetAttributeNames(ids, ExtraAttributeType.Case);
                var keys = names.Keys.ToArray();

                if (!ShownCaseAttributes.All(item => keys.Contains(item)))
                {
                    ShownCaseAttributes = null;
                }
            }
        }
    }
}
