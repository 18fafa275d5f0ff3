using Selvano.ProcessAnalyzer.Common.Core.InMemory.Analysis;
using System.Collections.Generic;
using System;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    /// <summary>
    /// Variation instance and Type instance share this interface. The aim is to be able handle both common variation analysis 
    /// and diagonal type analysis avoiding extra code.
    /// </summary>
    public interface IVariation
    {
        /// <summary>
        /// Variation id.
        /// </summary>
        long Id { get; }

        /// <summary>
        /// Case count.
        /// </summary>
        long CaseCount { get; }

        /// <summary>
        /// Path string consisting of event type names in order separated by a setting.
        /// </summary>
        string PathString { get; }

        /// <summary>
        /// Invert order value for the path.
        /// </summary>
        /// <param name="order"></param>
        /// <returns></returns>
        int InvertOrder(int order);

        /// <summary>
        /// Event type id collection. Event type ids in order in this collection excluding 
        /// Gate types, start types and end type.
        /// </summary>
        IList<long> EventTypeIds { get; }

        /// <summary>
        /// Create event type string.
        /// </summary>
        /// <param name="eventLog"></param>
        /// <param name="eventTypeNames"></param>
        /// <returns></returns>
        string GetEventTypeString(EventLog eventLog, IEnumerable<string> eventTypeNames = null);

        /// <summary>
        /// Inverts paths.
        /// </summary>
        void InvertPath();

        /// <summary>
        /// Create another instance that has content like this copy.
        /// </summary>
        /// <returns></returns>
        IVariation CreateCopy();

        /// <summary>
        /// Event log instance.
        /// </summary>
        EventLog EventLogInstance { get; }
    }
}
