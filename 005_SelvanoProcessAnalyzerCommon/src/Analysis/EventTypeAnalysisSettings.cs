namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Runtime.Serialization;

    using Selvano.Utils;

    /// <summary>
    /// Settings of the event type analysis (table and chart).
    /// </summary>
    [Serializable]
    public class EventTypeAnalysisSettings : AnalysisSettings
    {
        /// <summary>
        /// Adds the relative start of each event type (and its deviation) to the table.
        /// </summary>
        public bool ShowRelativeStart
        {
            get => this.GetParameterValueAsBool(nameof(ShowRelativeStart));
            set => this[nameof(ShowRelativeStart)] = value.ToString();
        }

        /// <summary>
        /// Confidence level, in percent, of the start band drawn in the chart; see
        /// EventTypeChartAnalysis.ConfidenceTable.
        /// </summary>
        public int ConfidencePercentage
        {
            get => Functions.GetParameterValue(this, nameof(ConfidencePercentage), 50);
            set => this[nameof(ConfidencePercentage)] = value.ToString(CultureInfo.InvariantCulture);
        }

        public EventTypeAnalysisSettings()
        {
            InitializeDefaultValues();
        }

        public EventTypeAnalysisSettings(Translator translator) : base(translator)
        {
            InitializeDefaultValues();
        }

        public EventTypeAnalysisSettings(IEnumerable<KeyValuePair<string, string>> parameters, bool forDefaultSettings = false)
        {
            // Defaults first, so the given parameters override them.
            InitializeDefaultValues();
            InitializeParameters(parameters, forDefaultSettings);
        }

        public EventTypeAnalysisSettings(AnalysisSettings copyFrom) : base(copyFrom)
        {
        }

        protected EventTypeAnalysisSettings(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        protected override AnalysisType GetDefaultAnalysisType()
        {
            return AnalysisType.EventTypes;
        }
    }
}
