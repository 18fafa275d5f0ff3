namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
    /// <summary>
    /// Positions of the elements of an event data row (object[]) of the event log.
    /// </summary>
    public enum EventDataElement
    {
        Timestamp = 4
    }
}
