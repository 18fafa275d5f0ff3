/*
 * Declares flow queries over events whose given attribute takes one of the listed values: how
 * often a flow point occurs, and its aggregated duration. Null endpoints can be allowed, and the
 * duration query takes an optional business calendar.
 */
using System.Collections.Generic;

namespace Selvano.Utils.Calc.Domain.Optimizations
{
	public interface IFlowContext
	{
		public object GetFlowOccurrenceCountByEventAttributeValue(CountFlowExpression.FlowPoint flowPoint, string eventAttribute, HashSet<string> eventAttributeValues, bool allowNullFromOrTo);
		public object GetAggregatedDurationByEventAttributeValue(CountFlowExpression.FlowPoint flowPoint, string eventAttribute, HashSet<string> eventAttributeValues, bool allowNullFromOrTo, OccurrenceAggregation aggregation, BusinessCalendar calendar = null);
	}
}
