/*
 * Enumerates view filter operations. They include or exclude selected items, events, event types,
 * cases, or case and event attributes, and they can also recalculate, remove filter rules or apply
 * a JSON filter.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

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
		JsonFilter,
		ExcludeSelectedEvents,
		IncludeOnlySelectedEvents,
	}
}
