/*
 * Contract for two queries over a flow point and a set of event attribute values. One returns an
 * occurrence count; the other returns a duration aggregated by an OccurrenceAggregation, with an
 * optional BusinessCalendar defaulting to null.
 */
using System.Collections.Generic;

namespace Selvano.Utils.Calc.Domain.Optimizations
{
    public interface IFlowContext
    {
        object GetFlowOccurrenceCountByEventAttributeValue(CountFlowExpression.FlowPoint flowPoint, string eventAttribute, HashSet<string> eventAttributeValues, bool allowNullFromOrTo);

        object GetAggregatedDurationByEventAttributeValue(CountFlowExpression.FlowPoint flowPoint, string eventAttribute, HashSet<string> eventAttributeValues, bool allowNullFromOrTo, OccurrenceAggregation aggregation, BusinessCalendar calendar=null);
    }
}
