/*
 * Holds a duration histogram computed elsewhere and turns it into a table. The result arrives
 * either from parameters or from a service object, whose durations are mapped into Duration rows.
 * ConvertToTabularResult builds the row-data analysis and calls InitializeDataTable, which
 * installs DurationAnalysisSettings and three columns. It then passes the Duration rows to
 * GetTabularAnalysisResult. Duration.WriteRow reads the granularity from those settings, so
 * InitializeDataTable has to run before any row is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Core;
using CS = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    /// <summary>
    /// The duration histogram: for each duration group (group index times the granularity in
    /// seconds) the number of cases, with the average, median and deviation of the durations.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class DurationAnalysis : GenericAnalysis
    {
        /// <summary>
        /// Null when Parameters is not a DurationAnalysisSettings; the service constructor and
        /// ShallowCopyFrom assign one explicitly.
        /// </summary>
        public DurationAnalysisSettings Settings => Parameters as DurationAnalysisSettings;

        [DataMember] public double AverageDuration { get; set; }
        [DataMember] public double MedianDuration { get; set; }
        [DataMember] public double DurationStdDeviation { get; set; }
        /// <summary>
        /// Stays null when the service result carried no durations; ConvertToTabularResult passes
        /// null on as an empty list.
        /// </summary>
        [DataMember] public IList<Duration> Durations { get; set; }

        [DataContract(Name = "Duration", Namespace = "http://www.selvano.com/ns/")]
        public class Duration : IFilterableRowDataObject
        {
            /// <summary>
            /// The index of the duration group.
            /// </summary>
            [DataMember] public long Value { get; private set; }
            [DataMember] public int Count { get; private set; }

            public Duration(long value, int count)
            {
                Value = value;
                Count = count;
            }

            public long Id => Value;
            public object Order => Value;

            public void WriteRow(AnalysisRowData analysis, SimpleDataTable contents)
            {
                // Expects analysis.Settings to hold a DurationAnalysisSettings, which
                // InitializeDataTable installs; any other settings type makes this cast throw.
                var granularity = ((DurationAnalysisSettings)analysis.Settings).Granularity;
                // The cells follow the column order. For example, group 4 with a granularity of
                // 3600 writes 4, then 14400 seconds, then the case count.
                contents.AddRow(Value, Value * granularity, Count);
            }
        }

        public DurationAnalysis(ICoreInterface core, Translator translator, IDictionary<string, string> parameters, IEnumerable<GenericAnalysis> childAnalyses = null)
            : base(core, translator, AnalysisType.Duration, null, CreateParameterContainer(parameters), childAnalyses)
        {
        }

        public DurationAnalysis(ICoreInterface core, CS.GenericAnalysis analysis) : base(core, analysis)
        {
            var result = (CS.DurationAnalysis)analysis;
            Parameters = CreateParameterContainer(result.Parameters);
            AverageDuration = result.AverageDuration;
            MedianDuration = result.MedianDuration;
            DurationStdDeviation = result.DurationStdDeviation;
            Durations = result.Durations?.Select(item => new Duration(item.Value, item.Count)).ToList();
        }

        private static IDictionary<string, string> CreateParameterContainer(IDictionary<string, string> copyFrom = null)
        {
            // With no parameters a fresh settings object is made with the default translator;
            // otherwise the settings are built from the given values.
            return copyFrom != null ? new DurationAnalysisSettings(copyFrom) : new DurationAnalysisSettings(Translator.GetDefaultTranslator());
        }

        /// <summary>
        /// The columns follow Duration.WriteRow: group, duration in seconds, case count.
        /// </summary>
        public override SimpleDataTable InitializeDataTable(AnalysisRowData analysis)
        {
            // Replaces any settings the row-data analysis had, so the rows written afterwards read
            // this analysis's granularity.
            analysis.Settings = new DurationAnalysisSettings(analysis.Parameters);
            var results = new SimpleDataTable(analysis.Translate("Durations"));
            results.AddColumn(analysis.Translate("Duration Group"), databaseType: "BIGINT");
            results.AddColumn(analysis.Translate("Duration Seconds"), databaseType: "BIGINT");
            results.AddColumn(analysis.Translate("Case Count"), databaseType: "INT");
            return results;
        }

        internal override AnalysisRowData ConvertToTabularResult()
        {
            var data = InitializeTabularResult();
            data.Contents = InitializeDataTable(data);
            // Durations is cast to IFilterableRowDataObject; a null list is passed as an empty
            // one, so the call never gets null.
            return GetTabularAnalysisResult(data, (Durations ?? new List<Duration>()).ToList<IFilterableRowDataObject>());
        }

        public override GenericAnalysis MakeShallowCopy()
        {
            // The constructor only wraps the parameters; ShallowCopyFrom then overwrites the
            // figures, the list and the settings.
            var result = new DurationAnalysis(Core, Translator, Parameters);
            result.ShallowCopyFrom(this);
            return result;
        }

        protected override void ShallowCopyFrom(GenericAnalysis other)
        {
            base.ShallowCopyFrom(other);
            var source = (DurationAnalysis)other;
            AverageDuration = source.AverageDuration;
            MedianDuration = source.MedianDuration;
            DurationStdDeviation = source.DurationStdDeviation;
            // The list is shared rather than copied, so a change to it shows in both analyses.
            Durations = source.Durations;
            // The settings, by contrast, are a new object built from the source's parameters.
            Parameters = new DurationAnalysisSettings(source.Parameters);
        }
    }
}
