using System;
using Selvano.ProcessAnalyzer.Common.Analysis;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
    /// <summary>
    /// Defines an event in a log. Includes the event log, the case and event reference, and some event data to speed up access
    /// (as events are often full scanned, it will not be feasible to retrieve the event with index lookup each time).
    /// 
    /// Relies on an assumption about the order of event data in the event data array:
    /// * eventData[1]: Event id
    /// * eventData[2]: Case id
    /// * eventData[3]: Event type id
    /// * eventData[4]: Timestamp
    /// </summary>
    public class EventWrapper : ICalcObject, IComparable
    {
        /// <summary>
        /// Built from eventData[1], the event id, so two wrappers over the same event get the same
        /// id, e.g. "Event:42".
        /// </summary>
        public string CalcId => $"Event:{this.EventData[1]}";

        /// <summary>
        /// Reference to the event log where this event lives.
        /// </summary>
        public EventLog EventLogInstance { get; set; }

        public object[] EventData { get; private set; }

        public EventWrapper(EventLog eventLog, object[] eventData)
        {
            this.EventLogInstance = eventLog;
            this.EventData = eventData;
        }

        /// <summary>
        /// Compares by calc id.
        /// </summary>
        public int CompareTo(object obj)
        {
            // Non-calc objects always sort before this event, whatever the argument order.
            if (!(obj is ICalcObject))
            {
                return -1;
            }

            // Compares the id strings, not the numbers, so "Event:10" sorts before "Event:9".
            return String.Compare(CalcId, ((ICalcObject)obj).CalcId, StringComparison.InvariantCulture);
        }

        /// <summary>
        /// Used for SELVANO language evaluation in Func/Prop framework.
        /// </summary>
        public override string ToString()
        {
            // The cast throws if eventData[4] is not a DateTime; "s" gives a sortable timestamp
            // such as 2020-01-31T08:00:00.
            return $"{CalcId} {this.EventData[2]} {this.EventData[3]} {((DateTime)this.EventData[4]):s}";
        }

        /// <summary>
        /// If the log has no array slot for the attribute type, the result is null with
        /// attributeExists false, which tells a missing attribute apart from one stored as null.
        /// </summary>
        public object GetEventAttributeValue(long attributeTypeId, out bool attributeExists)
        {
            var idx = this.EventLogInstance.GetArrayIndexOfEventAttribute(attributeTypeId);
            attributeExists = idx.HasValue;

            return idx.HasValue ? this.EventData[idx.Value] : null;
        }

        public object GetEventAttributeValue(string attributeTypeName, out bool attributeExists)
        {
            var idx = this.EventLogInstance.GetArrayIndexOfEventAttribute(attributeTypeName);
            attributeExists = idx.HasValue;

            return idx.HasValue ? this.EventData[idx.Value] : null;
        }
    }
}
