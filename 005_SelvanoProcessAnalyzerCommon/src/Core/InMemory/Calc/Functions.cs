using System.Collections.Generic;
using System.Linq;
using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils.Calc;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
    /// <summary>
    /// Functions for the SELVANO language, that are implemented on .NET directly.
    /// </summary>
    public static class Functions
    {
        /// <summary>
        /// Coerce an object to case IDs, such that IDs are returned for case related objects. Intended as a utility function
        /// for .NET implemented "extension methods" for the SelvaNo language.
        /// </summary>
        public static IEnumerable<long> CoerceToCaseId(object root)
        {
            // The argument is first reduced to an atomic value, so the type checks below see the
            // underlying object.
            var rootVal = Selvano.Utils.Calc.Functions.CoerceToAtomicPrimitive(root);

            if (rootVal is EventLog.Case)
            {
                return new[] { ((EventLog.Case)rootVal).Id };
            }
            else if (rootVal is EventWrapper)
            {
                // Relies on eventData[2] holding the case id boxed as a long; a boxed value of
                // another type makes the unboxing cast throw.
                return new[] { (long)((EventWrapper)rootVal).EventData[2] };
            }
            else if (rootVal is EventLog.Variation)
            {
                long variationId = ((EventLog.Variation)rootVal).Id;
                // The indexer throws if the variation id has no entry in the map.
                return ((EventLog.Variation)rootVal).EventLogInstance.VariationIdToCaseIds[variationId];
            }
            else if (rootVal is Flow)
            {
                return ((Flow)rootVal).CaseIds;
            }
            else if (rootVal is Flow.FlowOccurrence)
            {
                return new[] { ((Flow.FlowOccurrence)rootVal).CaseId };
            }
            else if (rootVal is EventType)
            {
                return ((EventType)rootVal).CaseIds;
            }
            else
            {
                // Unrecognised objects yield no ids instead of failing, so callers can pass any
                // value.
                return Enumerable.Empty<long>();
            }
        }

        public static IEnumerable<long> CoerceToEventTypeId(object root)
        {
            var rootVal = Selvano.Utils.Calc.Functions.CoerceToAtomicPrimitive(root);

            if (rootVal is EventType)
            {
                return new[] { ((EventType)rootVal).Id };
            }
            else if (rootVal is EventWrapper)
            {
                // eventData[3] is the event type id and must be boxed as a long for this cast.
                return new[] { (long)((EventWrapper)rootVal).EventData[3] };
            }
            else
            {
                return Enumerable.Empty<long>();
            }
        }
    }
}
