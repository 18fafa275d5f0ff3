/*
 * Gives the flowchart analysis its settings type. Every constructor except the deserializing one
 * lays down the defaults, and the overrides tie the settings to the process analysis type, its
 * name and a fresh ProcessAnalysis.
 */
namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Selvano.ProcessAnalyzer.Common.Core;
    using Selvano.Utils;

    /// <summary>
    /// Settings of the process flowchart analysis; all its options are the graph settings.
    /// </summary>
    [Serializable]
    public class ProcessAnalysisSettings : GraphAnalysisSettings
    {
        public ProcessAnalysisSettings()
        {
            InitializeDefaultValues();
        }

        public ProcessAnalysisSettings(Translator translator)
            : base(translator)
        {
            InitializeDefaultValues();
        }

        public ProcessAnalysisSettings(IEnumerable<KeyValuePair<string, string>> parameters, bool forDefaultSettings = false)
        {
            // Defaults first, so the given parameters override them.
            InitializeDefaultValues();
            InitializeParameters(parameters, forDefaultSettings);
        }

        /// <summary>
        /// Restores the stored state through the base and does not call InitializeDefaultValues.
        /// </summary>
        protected ProcessAnalysisSettings(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        protected override AnalysisType GetDefaultAnalysisType()
        {
            return AnalysisType.Process;
        }

        protected override string GetAnalysisName()
        {
            return "Flowchart Analysis";
        }

        protected override GenericAnalysis CreateEmptyAnalysis(ICoreInterface core, IEnumerable<GenericAnalysis> childAnalyses = null)
        {
            // The new analysis wraps these settings in its own ProcessAnalysisSettings, so it does
            // not share this instance.
            return new ProcessAnalysis(core, Translator, this, childAnalyses);
        }
    }
}
