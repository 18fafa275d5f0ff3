/*
 * Carries the event type chart result: a list of event types plus three duration figures. These
 * are filled from a SQL query, from a service object, or through AddEventTypes and SetDurations.
 * Every path gets EventTypeAnalysisSettings whose analysis type is forced to EventTypesChart,
 * because those settings otherwise report EventTypes. ConvertToTabularResult turns the event types
 * into a four-column table. ConfidenceTable maps the ConfidencePercentage setting, which defaults
 * to 50, to a deviation multiplier; for example 95 gives 1.960 and 68 gives exactly 1.0.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.ProcessAnalyzer.Common.Sql;
using Selvano.Utils;
using Activity = Selvano.ProcessAnalyzer.Common.CoreObject.Activity;
using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    /// <summary>
    /// The event type chart: each event type with the band where it usually starts within the
    /// cases (relative start minus the deviation scaled for the chosen confidence), and the
    /// duration figures (days) of the log.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class EventTypeChartAnalysis : GenericAnalysis
    {
        /// <summary>
        /// Multiplier of the standard deviation for a confidence level in percent: the two-sided
        /// quantile of the normal distribution.
        /// </summary>
        public static readonly IReadOnlyDictionary<int, double> ConfidenceTable = new Dictionary<int, double>
        {
            { 50, 0.674 },
            { 60, 0.842 },
            { 68, 1.0 },
            { 70, 1.036 },
            { 80, 1.282 },
            { 90, 1.645 },
            { 95, 1.960 },
            { 98, 2.326 },
            { 99, 2.576 }
        };

        /// <summary>
        /// Starts empty, so the SQL constructor and AddEventTypes can append to it at once; the
        /// service constructor replaces it with a new list.
        /// </summary>
        [DataMember] public IList<Activity> EventTypes { get; private set; } = new List<Activity>();
        /// <summary>
        /// Within this class all three figures are set together through SetDurations.
        /// </summary>
        [DataMember] public double AverageDuration { get; private set; }
        [DataMember] public double MedianDuration { get; private set; }
        [DataMember] public double DurationStdDeviation { get; private set; }

        /// <summary>
        /// Null when Parameters is not an EventTypeAnalysisSettings; CreateParameterContainer
        /// always yields one.
        /// </summary>
        public EventTypeAnalysisSettings Settings => Parameters as EventTypeAnalysisSettings;

        public EventTypeChartAnalysis(ICoreInterface core, Translator translator, IDictionary<string, string> parameters, IEnumerable<GenericAnalysis> childAnalyses = null)
            : base(core, translator, AnalysisType.EventTypesChart, null, CreateParameterContainer(parameters), childAnalyses)
        {
        }

        /// <summary>
        /// Unlike the other parameter constructor, this one takes object counts and no child
        /// analyses; the SQL constructor chains here, so the settings exist before any rows are
        /// read.
        /// </summary>
        public EventTypeChartAnalysis(ICoreInterface core, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters)
            : base(core, translator, AnalysisType.EventTypesChart, objectCounts, CreateParameterContainer(parameters))
        {
        }

        /// <summary>
        /// Reads the event types from the prepared query of the SQL core, one per row.
        /// </summary>
        public EventTypeChartAnalysis(SqlCore core, DbCommand command, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters)
            : this(core, translator, objectCounts, parameters)
        {
            // The reader is disposed when the loop ends or an exception leaves it.
            using (var reader = new SqlDataStackReader(command.ExecuteReader()))
            {
                Activity activity;
                // Activity.CreateFromDatabase returning null ends the list. An empty result set
                // leaves EventTypes empty, and duplicates are kept as read.
                while ((activity = Activity.CreateFromDatabase(core, reader, AnalysisType.EventTypesChart, false)) != null)
                    EventTypes.Add(activity);
            }
        }

        public EventTypeChartAnalysis(ICoreInterface core, ServiceReference.GenericAnalysis analysis) : base(core, analysis)
        {
            var chart = (ServiceReference.EventTypeChartAnalysis)analysis;
            Parameters = CreateParameterContainer(chart.Parameters);
            // A null list from the service becomes an empty one, so EventTypes is not null after
            // this constructor.
            EventTypes = chart.EventTypes?.Select(item => Activity.CreateFromServiceObject(core, item)).ToList() ?? new List<Activity>();
            SetDurations(chart.AverageDuration, chart.MedianDuration, chart.DurationStdDeviation);
        }

        private static IDictionary<string, string> CreateParameterContainer(IDictionary<string, string> copyFrom = null)
        {
            var settings = copyFrom != null ? new EventTypeAnalysisSettings(copyFrom) : new EventTypeAnalysisSettings(Translator.GetDefaultTranslator());
            // EventTypeAnalysisSettings defaults to EventTypes; setting the type here makes the
            // parameters describe the chart instead.
            settings.AnalysisType = AnalysisType.EventTypesChart;
            return settings;
        }

        public void AddEventTypes(IEnumerable<Activity> eventTypes)
        {
            // Appends without checking for duplicates. A null argument throws once foreach starts
            // to enumerate it.
            foreach (var eventType in eventTypes) EventTypes.Add(eventType);
        }

        public void SetDurations(double averageDuration, double medianDuration, double durationStdDeviation)
        {
            AverageDuration = averageDuration;
            MedianDuration = medianDuration;
            DurationStdDeviation = durationStdDeviation;
        }

        /// <summary>
        /// The columns follow the cells Activity.WriteRow writes for the chart: name, start of the
        /// band, width of the band, id.
        /// </summary>
        public override SimpleDataTable InitializeDataTable(AnalysisRowData analysis)
        {
            // Settings are forced to the chart type for the same reason as in
            // CreateParameterContainer, and they replace any settings the row-data analysis had.
            analysis.Settings = new EventTypeAnalysisSettings(analysis.Parameters) { AnalysisType = AnalysisType.EventTypesChart };
            var table = new SimpleDataTable(analysis.Translate("Activities"));
            table.AddColumn(analysis.Translate("Name"), ColumnSortMode.NotSorted, false, false, false, null, false, "NVARCHAR(440)");
            table.AddColumn(analysis.Translate("Start"), ColumnSortMode.NotSorted, false, false, false, 3, true, "FLOAT");
            table.AddColumn(analysis.Translate("Confidence"), ColumnSortMode.NotSorted, false, false, false, 3, true, "FLOAT");
            table.AddColumn(analysis.Translate("Id"), ColumnSortMode.NotSorted, false, true, false, null, false, "BIGINT");
            return table;
        }

        internal override AnalysisRowData ConvertToTabularResult()
        {
            var result = InitializeTabularResult();
            result.Contents = InitializeDataTable(result);
            // Rows come from EventTypes in list order; no column here requests sorting.
            return GetTabularAnalysisResult(result, EventTypes.ToList<IFilterableRowDataObject>());
        }

        public override GenericAnalysis MakeShallowCopy()
        {
            var copy = new EventTypeChartAnalysis(Core, Translator, ObjectCounts, Parameters);
            copy.ShallowCopyFrom(this);
            return copy;
        }

        protected override void ShallowCopyFrom(GenericAnalysis other)
        {
            base.ShallowCopyFrom(other);
            var source = (EventTypeChartAnalysis)other;
            // The list is shared rather than copied, so AddEventTypes on either analysis shows in
            // both.
            EventTypes = source.EventTypes;
            SetDurations(source.AverageDuration, source.MedianDuration, source.DurationStdDeviation);
            // Settings are rebuilt from the source's parameters with the type reset to
            // EventTypesChart.
            Parameters = CreateParameterContainer(source.Parameters);
        }
    }
}
