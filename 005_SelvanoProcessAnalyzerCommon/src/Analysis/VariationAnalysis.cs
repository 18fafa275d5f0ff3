/*
 * Tabular variation analysis, whose rows hold a case count, an id, a case percentage, a path
 * string, an event type string, and event and event type counts, plus optional extra columns.
 * InitializeDataTable fixes the column order, and GetColumnDatabaseTypes maps columns to SQL types
 * purely by position, so the two must change together. Settings are rebuilt from the string
 * parameters whenever they are needed, and each copy gets its own settings object.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class VariationAnalysis : AnalysisRowData
    {
        /// <summary>
        /// The parameters pass through GetSafeParameters before they reach the base constructor.
        /// </summary>
        public VariationAnalysis(ICoreInterface core, Translator translator, ObjectCounts objectCounts,
            IDictionary<string, string> parameters, IEnumerable<GenericAnalysis> childAnalyses = null)
            : base(core, translator, AnalysisType.Variations, objectCounts, parameters.GetSafeParameters(), childAnalyses)
        {
        }

        public VariationAnalysis(ICoreInterface core, Service.Client.ServiceReference.GenericAnalysis analysis) : base(core, analysis)
        {
        }

        /// <summary>
        /// With no source dictionary, the container holds only the defaults under the default
        /// translator.
        /// </summary>
        public override AnalysisSettings CreateParameterContainer(IDictionary<string, string> copyFrom = null)
        {
            if (copyFrom != null)
            {
                return new VariationAnalysisSettings(copyFrom);
            }
            return new VariationAnalysisSettings(Translator.GetDefaultTranslator());
        }

        /// <summary>
        /// Types are matched to columns by index, so the table must already exist with at least
        /// five columns in Variations mode, or four otherwise.
        /// </summary>
        protected override IList<Tuple<string, string>> GetColumnDatabaseTypes()
        {
            var settings = new VariationAnalysisSettings(Parameters);

            var columns = Contents.Columns;
            int nextIndex = 0;

            // Example: seven standard columns plus two extras give INT, BIGINT, FLOAT,
            // NVARCHAR(MAX) and NVARCHAR(MAX) for indexes 0 to 4, then INT for each of indexes 5
            // to 8.
            if (settings.AnalysisType == AnalysisType.Variations)
            {
                List<Tuple<string, string>> returnValue = new List<Tuple<string, string>>
                {
                    new Tuple<string, string>(columns[nextIndex++].Caption, "INT"),
                    new Tuple<string, string>(columns[nextIndex++].Caption, "BIGINT"),
                    new Tuple<string, string>(columns[nextIndex++].Caption, "FLOAT"),
                    new Tuple<string, string>(columns[nextIndex++].Caption, "NVARCHAR(MAX)"),
                    new Tuple<string, string>(columns[nextIndex++].Caption, "NVARCHAR(MAX)"),
                };

                for (; nextIndex < columns.Count; nextIndex++)
                {
                    returnValue.Add(new Tuple<string, string>(columns[nextIndex].Caption, "INT"));
                }
                return returnValue;
            }
            // These two four-column layouts follow the grouping in the settings, and only the
            // first column's type differs: NVARCHAR(MAX) when grouped by variation, INT when
            // grouped by event count.
            if (settings.GroupBy != VariationAnalysisSettings.GroupByType.EventCount)
            {
                return new[]
                {
                    new Tuple<string, string>(columns[nextIndex++].Caption, "NVARCHAR(MAX)"),
                    new Tuple<string, string>(columns[nextIndex++].Caption, "INT"),
                    new Tuple<string, string>(columns[nextIndex++].Caption, "FLOAT"),
                    new Tuple<string, string>(columns[nextIndex].Caption, "NVARCHAR(MAX)")
                };
            }
            return new[]
            {
                new Tuple<string, string>(columns[nextIndex++].Caption, "INT"),
                new Tuple<string, string>(columns[nextIndex++].Caption, "INT"),
                new Tuple<string, string>(columns[nextIndex++].Caption, "FLOAT"),
                new Tuple<string, string>(columns[nextIndex].Caption, "NVARCHAR(MAX)")
            };
        }

        public override SimpleDataTable InitializeDataTable(AnalysisRowData analysis, List<string> extraColumns)
        {
            SimpleDataTable table = new SimpleDataTable(analysis.Translate("Variations"));

            var settings = new VariationAnalysisSettings(analysis.Parameters);
            // As a side effect, the passed analysis's Settings is replaced by settings parsed from
            // its own parameters.
            analysis.Settings = settings;

            // The first five columns must keep this order, because GetColumnDatabaseTypes assigns
            // their types by position.
            table.AddColumn(analysis.Translate("Case Count"), ColumnSortMode.Descending, false, false, false, null, false, "INT");
            table.AddColumn(analysis.Translate("Id"), ColumnSortMode.NotSorted, false, true, false, null, false, "BIGINT");
            table.AddColumn(analysis.Translate("Case Percentage"), ColumnSortMode.NotSorted, false, false, false, 0, true, "FLOAT");
            table.AddColumn(analysis.Translate("Path String"), ColumnSortMode.NotSorted, false, false, false, null, false, "NVARCHAR(MAX)");
            table.AddColumn(analysis.Translate("Event Type String"), ColumnSortMode.NotSorted, false, false, false, null, false, "NVARCHAR(MAX)");

            table.AddColumn(analysis.Translate("Event Count"), ColumnSortMode.NotSorted, false, false, false, null, false, "INT");
            table.AddColumn(analysis.Translate("Event Type Count"), ColumnSortMode.NotSorted, false, false, false, null, false, "INT");

            // Extra columns are appended after the seven fixed ones, each caption passed through
            // Translate; null means no extras.
            if (extraColumns != null)
            {
                foreach (var col in extraColumns)
                {
                    table.AddColumn(analysis.Translate(col), ColumnSortMode.NotSorted, false, false, false, null, false, "SQL_VARIANT");
                }
            }
            return table;
        }

        public override GenericAnalysis MakeShallowCopy()
        {
            // Parameters given here go through GetSafeParameters, and ShallowCopyFrom then
            // replaces them.
            var copy = new VariationAnalysis(Core, Translator, ObjectCounts, Parameters, null);
            copy.ShallowCopyFrom(this);

            return copy;
        }

        protected override void ShallowCopyFrom(GenericAnalysis other)
        {
            base.ShallowCopyFrom(other);

            var otherAnalysis = (VariationAnalysis)other;
            // A new settings object is built from the other analysis's parameters, so the two
            // analyses do not share one settings instance.
            Parameters = new VariationAnalysisSettings(otherAnalysis.Parameters);
        }
    }
}
