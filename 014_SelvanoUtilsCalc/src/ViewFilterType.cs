/*
 * Enumerates thirteen filter actions: include or exclude for selections, event types, cases, case
 * attributes and event attributes, plus Recalculate, RemoveFilterRules and JsonFilter.
 */
namespace Selvano.Utils.Calc
{
    public enum ViewFilterType
    {
        ExcludeSelected,
        IncludeOnlySelected,
        ExcludeSelectedEventTypes,
        IncludeOnlySelectedEventTypes,
        ExcludeSelectedCases,
        IncludeOnlySelectedCases,

        Recalculate,
        IncludeOnlySelectedCaseAttributes,
        ExcludeSelectedCaseAttributes,
        IncludeOnlySelectedEventAttributes,
        ExcludeSelectedEventAttributes,
        RemoveFilterRules,
        JsonFilter
    }
}
