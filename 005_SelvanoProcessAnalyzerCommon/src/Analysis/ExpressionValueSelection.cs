using System.Collections.Generic;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils.Calc;
using BaseContext = Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context.BaseContext;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    /// <summary>
    /// Selections by expression values (<see cref="ObjectSelection.ExpressionValuesConfiguration"/>) on the event
    /// log of a calculation context: the selection is applied to the log as a filter, and the ids kept are returned.
    /// </summary>
    internal static class ExpressionValueSelection
    {
        internal static HashSet<long> SelectCaseIds(this BaseContext context, SelectionConfiguration selection)
            => new HashSet<long>(Select(context, selection, EventAnalysis.PreProcessTypes.Cases).Cases.Keys);

        internal static HashSet<long> SelectEventTypeIds(this BaseContext context, SelectionConfiguration selection)
            => new HashSet<long>(Select(context, selection, EventAnalysis.PreProcessTypes.FlowsAndEventTypes).EventTypes.Keys);

        private static EventLog Select(BaseContext context, SelectionConfiguration selection, EventAnalysis.PreProcessTypes preProcessTypes)
        {
            var rules = View.ExtractFilterRulesFromJson(context.EventLog, selection.ToJsonString(), context.Core.SessionManager.CurrentUserId);
            return View.ProcessFilterRules(rules, null, context.Core, context.EventLog, null, preProcessTypes);
        }
    }
}
