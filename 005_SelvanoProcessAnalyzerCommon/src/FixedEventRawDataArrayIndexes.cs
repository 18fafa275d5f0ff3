namespace Selvano.ProcessAnalyzer.Common;

/// <summary>
/// Positions in a raw event row; the fixed fields occupy the first four slots, so FixedColumnCount
/// is where further columns start.
/// </summary>
public enum FixedEventRawDataArrayIndexes
{
    /// <summary>
    /// Enumerable / list with all event attributes.
    /// </summary>
    EventArrayIndex = 0,

    /// <summary>
    /// Index for case ID in the event data enumerable / list.
    /// </summary>
    CaseId = 1,

    /// <summary>
    /// Index for event type ID in the event data enumerable / list.
    /// </summary>
    EventTypeId = 2,

    /// <summary>
    /// Index for timestamp in the event data enumerable / list.
    /// </summary>
    TimeStamp = 3,

    /// <summary>
    /// Count of fixed columns in the event data enumerable / list.
    /// </summary>
    FixedColumnCount = 4,
}
