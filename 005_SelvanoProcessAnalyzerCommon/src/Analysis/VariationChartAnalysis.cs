/*
 * Chart form of the variation analysis, holding a list of VariationCore items with
 * VariationAnalysisSettings parameters. ApplyMaximumCount trims the list to the configured size
 * and can fold the trimmed tail into an others group. ConvertToTabularResult turns the list into a
 * four-column table whose first column is either the event count or the event type string,
 * depending on the grouping. Copies share the list but get their own settings object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.CoreObject;
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common;
using Selvano.ProcessAnalyzer.Common.Core;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class VariationChartAnalysis : GenericAnalysis
    {
        [DataMember]
        public IList<VariationCore> Variations { get; internal set; }

        /// <summary>
        /// Null when Parameters holds some other dictionary type.
        /// </summary>
        public VariationAnalysisSettings Settings
        {
            get { return Parameters as VariationAnalysisSettings; }
        }

        /// <summary>
        /// Any parameter dictionary passed in is rewrapped as a new VariationAnalysisSettings
        /// before it reaches the base; null gives the defaults.
        /// </summary>
        public VariationChartAnalysis(ICoreInterface core, AnalysisType analysisType, Translator translator, ObjectCounts objectCounts, IDictionary<string, string> parameters,
            IEnumerable<GenericAnalysis> childAnalyses = null) : base(core, translator, analysisType, objectCounts, CreateParameterContainer(parameters), childAnalyses)
        {
        }

        public override SimpleDataTable InitializeDataTable(AnalysisRowData analysis)
        {
            SimpleDataTable table = new SimpleDataTable(analysis.Translate("Variations"));

            var settings = new VariationAnalysisSettings(analysis.Parameters);
            // As a side effect, this replaces the target analysis's Settings.
            analysis.Settings = settings;

            if (settings.GroupBy == VariationAnalysisSettings.GroupByType.EventCount)
            {
                table.AddColumn(analysis.Translate("Event Count"), ColumnSortMode.NotSorted, false, false, false, null, false, "SQL_VARIANT");
                table.AddColumn(analysis.Translate("Count"), ColumnSortMode.NotSorted, false, false, false, null, false, "INT");
                table.AddColumn(analysis.Translate("Count Percentage"), ColumnSortMode.NotSorted, false, false, false, 0, true, "FLOAT");
                table.AddColumn(analysis.Translate("Id"), ColumnSortMode.NotSorted, false, false, false, null, false, "NVARCHAR(MAX)");
            }
            else
            {
                table.AddColumn(analysis.Translate("Event Type String"), ColumnSortMode.NotSorted, false, false, false, null, false, "NVARCHAR(MAX)");
                table.AddColumn(analysis.Translate("Count"), ColumnSortMode.NotSorted, false, false, false, null, false, "INT");
                table.AddColumn(analysis.Translate("Count Percentage"), ColumnSortMode.NotSorted, false, false, false, 0, true, "FLOAT");
                table.AddColumn(analysis.Translate("Id"), ColumnSortMode.NotSorted, false, false, false, null, false, "NVARCHAR(MAX)");
            }

            return table;
        }

        /// <summary>
        /// Needs Variations to be set. With ShowAll on, or with no more items than MaximumCount,
        /// the list is left unchanged.
        /// </summary>
        internal void ApplyMaximumCount(bool groupByEventCount)
        {
            if (!Settings.ShowAll && Settings.MaximumCount < Variations.Count)
            {
                if (Settings.ShowOthersGroup)
                {
                    // Example: with MaximumCount 10 and 15 items, item 10 becomes the others
                    // group, items 10 to 14 go into its order string with their case counts summed
                    // (the group's own item included), and the first 11 items are kept.
                    var othersGroup = Variations[Settings.MaximumCount];
                    var removed = Variations.Skip(Settings.MaximumCount).ToArray();
                    // When grouped by event count, the order string lists activity counts, which
                    // needs every trimmed item to be a Variation; otherwise it lists ids.
                    var orderString = groupByEventCount
                        ? string.Join(",", removed.Select(item => ((Variation) item).ActivityCount))
                        : string.Join(",", removed.Select(item => item.Id));
                    othersGroup.ConvertToOthersGroup(orderString, removed.Sum(item => item.CaseCount));
                    Variations = Variations.Take(Settings.MaximumCount + 1).ToList();
                }
                else
                {
                    // Without an others group, exactly MaximumCount items remain.
                    Variations = Variations.Take(Settings.MaximumCount).ToList();
                }
            }
        }

        public VariationChartAnalysis(ICoreInterface core, Service.Client.ServiceReference.GenericAnalysis analysis)
            : base(core, analysis)
        {
            var variationAnalysis = (Service.Client.ServiceReference.VariationChartAnalysis)analysis;
            // When the service object has no variations, Variations stays unset.
            if (variationAnalysis.Variations != null)
            {
                Variations = variationAnalysis.Variations.Select(VariationCore.CreateFromServiceObject).ToList();
            }
            // Parameters are rebuilt after base construction so that they hold a
            // VariationAnalysisSettings.
            Parameters = CreateParameterContainer(analysis.Parameters);
        }

        private static IDictionary<string, string> CreateParameterContainer(IDictionary<string, string> copyFrom = null)
        {
            if (copyFrom != null)
            {
                return new VariationAnalysisSettings(copyFrom);
            }
            return new VariationAnalysisSettings(Translator.GetDefaultTranslator());
        }

        internal override AnalysisRowData ConvertToTabularResult()
        {
            var result = InitializeTabularResult();
            // The table layout is created first from the result's own parameters, and the result
            // is then handed to GetTabularAnalysisResult together with the variations as
            // filterable row objects.
            result.Contents = InitializeDataTable(result);

            return GetTabularAnalysisResult(result, Variations.ToList<IFilterableRowDataObject>());
        }

        public override GenericAnalysis MakeShallowCopy()
        {
            var copy = new VariationChartAnalysis(Core, Type, Translator, ObjectCounts, Parameters, null);
            copy.ShallowCopyFrom(this);

            return copy;
        }

        protected override void ShallowCopyFrom(GenericAnalysis other)
        {
            base.ShallowCopyFrom(other);

            var otherAnalysis = (VariationChartAnalysis) other;
            // The copy holds the same list instance, so changes made to its items, such as by
            // ConvertToOthersGroup, show in both; ApplyMaximumCount replaces the list rather than
            // editing it.
            Variations = otherAnalysis.Variations;
            Parameters = new VariationAnalysisSettings(otherAnalysis.Parameters);
        }
    }
}
