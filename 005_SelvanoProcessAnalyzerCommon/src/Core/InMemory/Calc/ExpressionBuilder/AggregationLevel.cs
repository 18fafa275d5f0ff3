/*
 * Names the aggregation levels the expression builder can use, from Custom through single from/to
 * events.
 */
namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.ExpressionBuilder;
public enum AggregationLevel
{
	Custom,
	Events,
	Cases,
	Flows,
	FlowOccurrences,
	Variations,
    EventTypes,
    Model,
    FromEventType,
    ToEventType,
    FromEvent,
    ToEvent
}
