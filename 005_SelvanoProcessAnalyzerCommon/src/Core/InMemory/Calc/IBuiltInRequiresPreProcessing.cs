using Selvano.ProcessAnalyzer.Common.Analysis;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using Selvano.Utils.Calc;
using System;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
    /// <summary>
    /// Interface for pre-processing types needed for event trends.
    /// </summary>
    public interface IBuiltInRequiresPreProcessing
    {
        /// <summary>
        /// Data types.
        /// </summary>
        Common.Analysis.EventAnalysis.PreProcessTypes RequiredPreProcessTypes { get; }
    }

    /// <summary>
    /// Interface for CalcObject.
    /// </summary>
    public interface ICalcObject : global::Selvano.Utils.ICalcObject, IComparable
    {
        /// <summary>
        /// Event log instance.
        /// </summary>
        EventLog EventLogInstance { get; }
    }
}
