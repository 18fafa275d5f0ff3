/*
 * Resolves named properties of a flow occurrence during calculation. EvaluateProperty maps each
 * recognised name to data from the occurrence, its flow or the event log, and passes any other
 * name to the base context.
 */
using Selvano.ProcessAnalyzer.Common.Analysis;
using static Selvano.ProcessAnalyzer.Common.CoreObject.Flow;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;
using System;
using System.Linq;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
	public class FlowOccurrencyCalculationContext : BaseContext
	{
		/// <summary>
		/// The cast throws if Root is not a FlowOccurrence.
		/// </summary>
		private FlowOccurrence FlowOccurrency => (FlowOccurrence)Root;

		public FlowOccurrencyCalculationContext(Selvano.Utils.Calc.Context.BaseContext parent)
		: base(parent)
		{}
		
		public override bool EvaluateProperty(string name, out object result)
		{
			switch (name)
			{
				case "id":
					result = FlowOccurrency.Flow.Key;
					return true;
				case "name":
					// For example, flow "Approve", occurrence 2, case 17 gives "Approve.2.17".
					result = String.Format("{0}.{1}.{2}", FlowOccurrency.Flow.Name, FlowOccurrency.Occurrence, FlowOccurrency.CaseId);
					return true;
				case "occurrenceindex":
					result = FlowOccurrency.Occurrence;
					return true;
				case "flow":
					result = FlowOccurrency.Flow;
					return true;
				case "case":
					result = EventLog.Cases[FlowOccurrency.CaseId];
					return true;
				case "from":
					// Null when the occurrence has no start event; "to" behaves the same way.
					result = FlowOccurrency.From != null ? new EventWrapper(EventLog, FlowOccurrency.From) : null;
					return true;
				case "to":
					result = FlowOccurrency.To != null ? new EventWrapper(EventLog, FlowOccurrency.To) : null;
					return true;
				case "duration":
					// Subtracts the start event's item 4 from the end event's, both cast to
					// DateTime; null unless both ends exist.
					result = FlowOccurrency.From != null && FlowOccurrency.To != null ? (TimeSpan?)((DateTime)FlowOccurrency.To[4] - (DateTime)FlowOccurrency.From[4]) : null;
					return true;
				default:
					return base.EvaluateProperty(name, out result);
			}
		}
	}
}
