using Selvano.Utils.Calc;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder;

/// <summary>
/// One selection item as a filter of a builder's rows: the event type column it reads and the
/// filter expression it adds.
/// </summary>
internal class SelectionItemFilter
{
    private readonly SelectionItem _selectionItem;

    public SelectionItemFilter(SelectionItem selectionItem, string eventTypeColumn)
    {
        _selectionItem = selectionItem;
        EventTypeColumn = eventTypeColumn;
    }

    /// <summary>
    /// The event type column of the item's own event data when it maps one, else the builder's.
    /// </summary>
    public string EventTypeColumn { get; }

    /// <summary>
    /// The filter to chain onto the rows; a disabled item keeps every row.
    /// </summary>
    public string GenerateFilterExpression(string filterExpression) => _selectionItem.Disabled ? "{_}" : filterExpression;
}

internal static class SelectionItemFilterBuilder
{
    public static SelectionItemFilter Create(ExpressionBuilder builder, SelectionItem selectionItem)
    {
        return new SelectionItemFilter(selectionItem, selectionItem.SourceData?.Events?.Columns?.GetValueOrDefault(ExpressionBuilder.DEFAULT_EVENT_TYPE_COLUMN) ?? builder.EventEventTypeColumn);
    }
}
