using Selvano.Utils;
using Selvano.Utils.WebApi.Attributes;
using System;
using System.ComponentModel;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    #region VIEW TYPES

    /// <summary>
    /// Available view filters.
    /// </summary>
    [JsonVariableObject]
    public enum ViewFilterType
    {
        /// <summary>
        /// Exclude selected activities.
        /// </summary>
        [Description("Retain only cases excluding the ones where given activity has started or finished.")]
        [JsonVariableType("Activity", 1.0)]
        ExcludeSelected,
        /// <summary>
        /// Include only selected activities.
        /// </summary>
        [Description("Retain only cases where given activity has started or finished.")]
        [JsonVariableType("Activity", 1.0)]
        IncludeOnlySelected,
        /// <summary>
        /// Exclude selected event types.
        /// </summary>
        [Description("Retain only cases excluding the ones where given activity has occurred.")]
        [JsonVariableType("EventType", 10100.0)]
        ExcludeSelectedEventTypes,
        /// <summary>
        /// Include only selected event types.
        /// </summary>
        [Description("Retain only cases where given activity has occurred.")]
        [JsonVariableType("EventType", 10100.0)]
        IncludeOnlySelectedEventTypes,
        /// <summary>
        /// Exclude selected cases.
        /// </summary>
        [Description("Retain cases excluding cases with the selected ids.")]
        [JsonVariableType("Case", 1010.0)]
        ExcludeSelectedCases,
        /// <summary>
        /// Include only selected cases.
        /// </summary>
        [Description("Retain cases with the selected ids only.")]
        [JsonVariableType("Case", 1010.0)]
        IncludeOnlySelectedCases,
        /// <summary>
        /// Recalculate.
        /// </summary>
        [Description("Recalculate analysis with the current analysis settings.")]
        [JsonVariableType("Analysis", 101100.0)]
        Recalculate,
        /// <summary>
        /// Include only selected cases that have the selected case attribute values.
        /// </summary>
        [Description("Only retain cases that the selected case attributes and value combination.")]
        [JsonVariableType("CaseAttributeValues", 1110.0)]
        IncludeOnlySelectedCaseAttributes,
        /// <summary>
        /// Exclude IDs filtering from selected cases that have the selected case attribute values.
        /// </summary>
        [Description("Filter out any cases that have the selected case attributes and value combination.")]
        [JsonVariableType("CaseAttributeValues", 1110.0)]
        ExcludeSelectedCaseAttributes,
        /// <summary>
        /// Include only IDs from selected cases that have the selected event attribute values.
        /// </summary>
        [Description("Only retain cases that the selected event attributes and value combination.")]
        [JsonVariableType("EventAttributeValues", 11110.0)]
        IncludeOnlySelectedEventAttributes,
        /// <summary>
        /// Exclude IDs filtering from selected cases that have the selected event attribute values.
        /// </summary>
        [Description("Filter out any cases that have the selected event attributes and value combination.")]
        [JsonVariableType("EventAttributeValues", 11110.0)]
        ExcludeSelectedEventAttributes,
        /// <summary>
        /// Remove filter rules.
        /// </summary>
        [Description("Remove all filtering rules.")]
        [JsonVariableType("")]
        RemoveFilterRules,
        /// <summary>
        /// Json format filter.
        /// </summary>
        [Description("Apply using json format filter. You need to have full schema to do this correctly.")]
        [JsonVariableType("FilteringRuleSet", 11011100.0)]
        JsonFilter,
    }

    /// <summary>
    /// Available path analysis path types.
    /// </summary>
    public enum PathAnalysisPathType
    { 
        /// <summary>
        /// Only the first path is returned.
        /// </summary>
        FirstOnly,
        /// <summary>
        /// Return all paths.
        /// </summary>
        All
    }
    /// <summary>
    /// Path analysis direction types.
    /// </summary>
    public enum PathAnalysisDirectionType
    {
        /// <summary>
        /// Predecessors.
        /// </summary>
        Predecessors,
        /// <summary>
        /// Successors.
        /// </summary>
        Successors
    }

    #endregion VIEW TYPES

    /// <summary>
    /// Selection types.
    /// </summary>
    public enum SelectionType
    {
        /// <summary>
        /// Empty.
        /// </summary>
        Empty,
        /// <summary>
        /// Mixed.
        /// </summary>
        Mixed,
        /// <summary>
        /// Activity.
        /// </summary>
        Activity,
        /// <summary>
        /// Activities.
        /// </summary>
        Activities,
        /// <summary>
        /// Activities and transitions.
        /// </summary>
        ActivitiesAndTransitions = 5,
        /// <summary>
        /// Activity path.
        /// </summary>
        ActivityPath,
        /// <summary>
        /// Activity paths.
        /// </summary>
        ActivityPaths,
        /// <summary>
        /// Attribute value.
        /// </summary>
        AttributeValue,
        /// <summary>
        /// Attribute values.
        /// </summary>
        AttributeValues,
        /// <summary>
        /// Case.
        /// </summary>
        Case,
        /// <summary>
        /// Cases.
        /// </summary>
        Cases,
        /// <summary>
        /// Count.
        /// </summary>
        Count,
        /// <summary>
        /// Counts.
        /// </summary>
        Counts,
        /// <summary>
        /// Duration.
        /// </summary>
        Duration,
        /// <summary>
        /// Durations.
        /// </summary>
        Durations,
        /// <summary>
        /// Transition.
        /// </summary>
        Transition,
        /// <summary>
        /// Transitions.
        /// </summary>
        Transitions,
        /// <summary>
        /// Variation.
        /// </summary>
        Variation,
        /// <summary>
        /// Variations.
        /// </summary>
        Variations,
        /// <summary>
        /// Event type trends.
        /// </summary>
        EventTypeTrends,
        /// <summary>
        /// Case attribute trends.
        /// </summary>
        CaseAttributeTrends,
        /// <summary>
        /// Event attribute trends.
        /// </summary>
        EventAttributeTrends,
        /// <summary>
        /// Expression values.
        /// </summary>
        ExpressionValues,
    };

    #region ANALYSISTYPES

    /// <summary>
    /// Process analysis try at diagonal analysis and found problems. 
    /// Especially, too much information in the client side.
    /// </summary>
    public enum ProcessAnalysisType
    {
        /// <summary>
        /// Undefined type.
        /// </summary>
        Undefined = 0,
        /// <summary>
        /// Organization units.
        /// </summary>
        OrganizationUnits = 1,
        /// <summary>
        /// Boxed.
        /// </summary>
        Boxed = 2,
        /// <summary>
        /// Diagonal.
        /// </summary>
        Diagonal = 3,
        /// <summary>
        /// Forward.
        /// </summary>
        Forward = 4,
    }

    /// <summary>
    /// Attribute value sources.
    /// </summary>
    public enum AttributeValueParameter
    {
        /// <summary>
        /// Case.
        /// </summary>
        Case = 0,
        /// <summary>
        /// Event.
        /// </summary>
        Event = 1,
        /// <summary>
        /// End event.
        /// </summary>
        EndEvent = 2,
    }
    #endregion ANALYSISTYPES
}
