/*
 * Holds a flow-table result: an AnalysisRowData of type Flows whose table has one row per
 * transition, with start and end, benchmark attribute values, counts, probabilities, durations and
 * costs. The first constructor builds from core parameters and can build the empty column layout
 * from FlowAnalysisSettings. The second rebuilds the result from a service object.
 * GetColumnDatabaseTypes maps columns to SQL types by position, so it depends on the column order
 * set in InitializeDataTable. MakeShallowCopy makes a copy without content, then fills it through
 * ShallowCopyFrom.
 */
namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;

    using Selvano.ProcessAnalyzer.Common.Core;
    using Selvano.ProcessAnalyzer.Common.CoreObject;
    using Selvano.Utils;
    using Selvano.ProcessAnalyzer.Common.Sql;

    using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;

    /// <summary>
    /// The flow analysis.
    /// </summary>
    [DataContract(Namespace = "http://www.analytics-vendor.example/ns/")]
    public class FlowAnalysis : AnalysisRowData
    {
        public FlowAnalysis(
            ICoreInterface core,
            bool initializeContent,
            Translator translator,
            ObjectCounts objectCounts,
            IDictionary<string, string> parameters,
            IEnumerable<GenericAnalysis> childAnalyses = null)
            : base(core, translator, AnalysisType.Flows, objectCounts, parameters.GetSafeParameters(), childAnalyses)
        {
            // When false, Contents is left unset; MakeShallowCopy passes false because
            // ShallowCopyFrom fills in the copy's state.
            if (initializeContent)
            {
                Contents = this.InitializeDataTable();
            }
        }

        /// <summary>
        /// The constructor from the service
        /// </summary>
        /// <param name="analysis">
        /// The analysis.
        /// </param>
        public FlowAnalysis(ICoreInterface core, ServiceReference.GenericAnalysis analysis)
            : base(core, analysis)
        {
        }

        /// <summary>
        /// Create the settings object
        /// </summary>
        /// <param name="copyFrom"></param>
        /// <returns></returns>
        public override AnalysisSettings CreateParameterContainer(IDictionary<string, string> copyFrom = null)
        {   
            // With a source dictionary, the settings are parsed from its values; otherwise
            // defaults are used with the default translator rather than this analysis's
            // Translator.
            return copyFrom != null ? new FlowAnalysisSettings(copyFrom) : new FlowAnalysisSettings(Translator.GetDefaultTranslator());
        }

        /// <summary>
        /// Gets the column types as SQL.
        /// </summary>
        /// <returns>The column types.</returns>
        protected override IList<Tuple<string, string>> GetColumnDatabaseTypes()
        {
            // Types are assigned by column position, not by caption, so reordering columns in
            // InitializeDataTable changes which SQL type each column gets.
            var columns = Contents.Columns;
            var index = 0;

            // Each index++ moves one column forward, so this list covers the first nine columns,
            // Start through Count, in order.
            var result = new List<Tuple<string, string>>
                             {
                                 new Tuple<string, string>(columns[index++].Caption, "NVARCHAR(440)"),
                                 new Tuple<string, string>(columns[index++].Caption, "NVARCHAR(440)"),
                                 new Tuple<string, string>(columns[index++].Caption, "NVARCHAR(MAX)"),
                                 new Tuple<string, string>(columns[index++].Caption, "NVARCHAR(440)"),
                                 new Tuple<string, string>(columns[index++].Caption, "INT"),
                                 new Tuple<string, string>(columns[index++].Caption, "SQL_VARIANT"),
                                 new Tuple<string, string>(columns[index++].Caption, "SQL_VARIANT"),
                                 new Tuple<string, string>(columns[index++].Caption, "SQL_VARIANT"),
                                 new Tuple<string, string>(columns[index++].Caption, "INT")
                             };

            // Every column after the first nine becomes FLOAT; with the nineteen columns built in
            // InitializeDataTable, the ten probability, duration and cost columns get FLOAT.
            for (; index < columns.Count; index++)
            {
                result.Add(new Tuple<string, string>(columns[index].Caption, "FLOAT"));
            }

            return result;
        }

        /// <summary>
        /// The initialize data table.
        /// </summary>
        /// <returns>
        /// The <see cref="SimpleDataTable"/>.
        /// </returns>
        private SimpleDataTable InitializeDataTable()
        {
            // Parameters is the dictionary the constructor passed through GetSafeParameters; the
            // benchmarking flags and transition type parsed from it set the captions and flags of
            // the columns below.
            var settings = new FlowAnalysisSettings(Parameters);
            // Settings is assigned here so that later code sees the same parsed values that built
            // the columns.
            Settings = settings;

            var table = new SimpleDataTable(Translate("Flows"));
            table.AddColumn(Translate("Start"), ColumnSortMode.Alphabetic, false, false, false, null, false, "NVARCHAR(440)");
            table.AddColumn(Translate("End"), ColumnSortMode.Alphabetic, false, false, false, null, false, "NVARCHAR(440)");
            table.AddColumn(Translate("Id"), ColumnSortMode.ByParsingLong, false, true, false, null, false, "BIGINT");
            // The fourth argument is true only when view benchmarking is off.
            table.AddColumn(Translate("View"), ColumnSortMode.Alphabetic, false, !settings.BenchmarkingViews, false, null, false, "NVARCHAR(440)");
            // The fourth argument is true unless the transition type is
            // AllTransitionsConsolidated.
            table.AddColumn(Translate("Occurrence"), ColumnSortMode.Alphabetic, false, settings.TransitionType != GraphAnalysisSettings.TransitionTypeType.AllTransitionsConsolidated, false, null, false, "SQL_VARIANT");
            // When case attributes are benchmarked, the caption is the benchmark attribute type
            // name instead of the translated default. The next two columns follow the same rule
            // for event and end-event attributes.
            table.AddColumn(settings.BenchmarkingCaseAttributes ? settings.BenchmarkCaseAttributeTypeName : Translate("Case Attribute"), ColumnSortMode.Alphabetic, false, settings.BenchmarkingCaseAttributes == false, false, null, false, "NVARCHAR(440)");
            table.AddColumn(settings.BenchmarkingEventAttributes ? settings.BenchmarkEventAttributeTypeName : Translate("Event Attribute"), ColumnSortMode.Alphabetic, false, settings.BenchmarkingEventAttributes == false, false, null, false, "SQL_VARIANT");
            table.AddColumn(settings.BenchmarkingEndEventAttributes ? settings.BenchmarkEndEventAttributeTypeName : Translate("End Event Attribute"), ColumnSortMode.Alphabetic, false, settings.BenchmarkingEndEventAttributes == false, false, null, false, "SQL_VARIANT");
            table.AddColumn(Translate("Count"), ColumnSortMode.Alphabetic, false, false, false, null, false, "INT");
            // Both probability columns set the fourth argument when event or end-event attributes
            // are benchmarked. They also pass 2 and true where most other columns pass null and
            // false.
            table.AddColumn(Translate("Successor Probability"), ColumnSortMode.Alphabetic, false, settings.BenchmarkingEventAttributes || settings.BenchmarkingEndEventAttributes, false, 2, true, "FLOAT");
            table.AddColumn(Translate("Predecessor Probability"), ColumnSortMode.Alphabetic, false, settings.BenchmarkingEventAttributes || settings.BenchmarkingEndEventAttributes, false, 2, true, "FLOAT");
            // The duration columns pass 3 in the argument where the probability columns pass 2;
            // the cost columns after them pass null.
            table.AddColumn(Translate("Median Duration"), ColumnSortMode.Alphabetic, false, false, false, 3, false, "FLOAT");
            table.AddColumn(Translate("Average Duration"), ColumnSortMode.Alphabetic, false, false, false, 3, false, "FLOAT");
            table.AddColumn(Translate("Duration Std. Deviation"), ColumnSortMode.Alphabetic, false, false, false, 3, false, "FLOAT");
            table.AddColumn(Translate("Average Weighted Duration"), ColumnSortMode.Alphabetic, false, false, false, 3, false, "FLOAT");
            table.AddColumn(Translate("Cost for Events"), ColumnSortMode.Alphabetic, false, false, false, null, false, "FLOAT");
            table.AddColumn(Translate("Cost for Start Events"), ColumnSortMode.Alphabetic, false, false, false, null, false, "FLOAT");
            table.AddColumn(Translate("Cost for End Events"), ColumnSortMode.Alphabetic, false, false, false, null, false, "FLOAT");
            table.AddColumn(Translate("Cost for Cases"), ColumnSortMode.Alphabetic, false, false, false, null, false, "FLOAT");

            return table;
        }

        /// <summary>
        /// The make shallow copy.
        /// </summary>
        /// <returns> <see cref="FlowAnalysis"/>. </returns>
        public override GenericAnalysis MakeShallowCopy()
        {
            // The Core, Translator, ObjectCounts and Parameters given here are then replaced by
            // ShallowCopyFrom.
            var copy = new FlowAnalysis(Core, false, Translator, ObjectCounts, Parameters);
            copy.ShallowCopyFrom(this);
            return copy;
        }

        /// <summary>
        /// Copy values from <see cref="other"/> object, does not change this objects id.
        /// </summary>
        /// <param name="other">
        /// The other.
        /// </param>
        protected override void ShallowCopyFrom(GenericAnalysis other)
        {
            // The base call copies Id, references, counts and translator, and creates a plain
            // dictionary copy of Parameters.
            base.ShallowCopyFrom(other);
            // The cast throws InvalidCastException if other is not a FlowAnalysis.
            var analysis = (FlowAnalysis)other;
            // This replaces the plain dictionary from the base call with a new
            // FlowAnalysisSettings built from the source's parameters. The copy then holds its own
            // settings object and does not share the source's.
            this.Parameters = new FlowAnalysisSettings(analysis.Parameters);
        }
    }
}
