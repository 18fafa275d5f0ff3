namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    using Selvano.ProcessAnalyzer.Common.Core;
    using Selvano.Utils;

    /// <summary>
    /// <see cref="AnalysisType.Flows"/> -parameter object
    /// </summary>
    [Serializable]
    public class FlowAnalysisSettings : GraphAnalysisSettings
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public FlowAnalysisSettings()
        {
            InitializeDefaultValues();
        }

        /// <summary>
        /// Create settings object with a translator
        /// </summary>
        /// <param name="translator"></param>
        public FlowAnalysisSettings(Translator translator)
            : base(translator)
        {
            InitializeDefaultValues();
        }

        /// <summary>
        /// Create the settings object from an existing collection of values
        /// </summary>
        /// <param name="parameters"></param>
        public FlowAnalysisSettings(IEnumerable<KeyValuePair<string, string>> parameters, bool forDefaultSettings = false)
        {
            // Defaults are set first so any key missing from the parameters keeps its default.
            // Reversing the order would wipe supplied values.
            InitializeDefaultValues();
            InitializeParameters(parameters, forDefaultSettings);
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="FlowAnalysisSettings"/> class.
        /// Deserialization constructor for <see cref="FlowAnalysisSettings"/> class.
        /// </summary>
        /// <param name="info">
        /// The info.
        /// </param>
        /// <param name="context">
        /// The context.
        /// </param>
        protected FlowAnalysisSettings(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Sets properties to initial default values.
        /// </summary>
        protected sealed override void InitializeDefaultValues()
        {
            // The base defaults run first, then the two values below replace them for flow tables.
            base.InitializeDefaultValues();
            MinTransitionPercentage = 0;
            BenchmarkCaseAttributeMaximumCount = 100000;
        }

        /// <summary>
        /// Copies all properties that use <see cref="AnalysisSettingNames"/> to <see cref="to"/> as string
        /// </summary>
        /// <param name="to">copy target</param>
        public override void CopyTo(IDictionary<string, string> to)
        {
            base.CopyTo(to);
        }

        /// <summary>
        /// Defines the analysis type for <see cref="GraphAnalysisSettings"/>
        /// </summary>
        /// <returns></returns>
        protected override AnalysisType GetDefaultAnalysisType()
        {
            return AnalysisType.Flows;
        }

        /// <summary>
        /// Define the name of the analysis.
        /// </summary>
        /// <returns></returns>
        protected override string GetAnalysisName()
        {
            return "Flow Table";
        }

        /// <summary>
        /// Create an empty analysis object of <see cref="GenericAnalysis"/> that matches this parameter object
        /// </summary>
        /// <returns></returns>
        protected override GenericAnalysis CreateEmptyAnalysis(ICoreInterface core, IEnumerable<GenericAnalysis> childAnalyses = null)
        {
            // The settings object itself is passed as the parameter dictionary. Object counts are
            // null here, so the base constructor substitutes an empty ObjectCounts.
            return new FlowAnalysis(core, false, Translator, null, this, childAnalyses);
        }
    }
}
