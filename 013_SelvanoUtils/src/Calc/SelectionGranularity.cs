/*
 * Enumerates selection granularity: event, event type, case, or not sortable.
 */
namespace Selvano.Utils.Calc
{
	public enum SelectionGranularity
	{
		Event,
		EventType,
		Case,
		NotSortable
	}
}
