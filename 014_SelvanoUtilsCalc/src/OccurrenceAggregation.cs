/*
 * Enumerates five aggregation modes: average, median, sum, maximum and minimum.
 */
namespace Selvano.Utils.Calc
{
    public enum OccurrenceAggregation
    {
        Average,
        Median,
        Sum,
        Max,
        Min
    }
}
