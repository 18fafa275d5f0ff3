/*
 * Describes the result table of the filter report. It is a row-data analysis whose
 * InitializeDataTable lays out thirteen localized columns, starting sorted ascending by filter
 * name. It can be built from parameters or from a service result. MakeShallowCopy rebuilds it from
 * the same core, translator and parameters and lets ShallowCopyFrom copy the rest.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Service.Client.ServiceReference;
using Selvano.Utils;
namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    /// <summary>
    /// Analysis of the filters in the accessible models.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class FilterReportAnalysis : AnalysisRowData
    {
        /// <summary>
        /// Parameters pass through Functions.GetSafeParameters, and the analysis type is fixed to
        /// FilterReport.
        /// </summary>
        public FilterReportAnalysis(ICoreInterface core, Translator translator, IDictionary<string, string> parameters, IEnumerable<GenericAnalysis> childAnalyses = null)
            : base(core, translator, AnalysisType.FilterReport, parameters: Functions.GetSafeParameters(parameters), childAnalyses: childAnalyses) { }

        /// <summary>
        /// Built from a service result; the base reads everything, since this class adds no fields.
        /// </summary>
        public FilterReportAnalysis(ICoreInterface core, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.GenericAnalysis analysis)
            : base(core, analysis) { }

        /// <inheritdoc/>
        public override SimpleDataTable InitializeDataTable(Func<string, string> translate, IDictionary<string, string> parameters)
        {
            // the following values are localized; the order is the order of the cells that
            // View.WriteRow writes.
            var dataTable = new SimpleDataTable(translate("Filter Report"));
            // Headers go through translate, so they follow the translator's language. Only this
            // column is sorted; a column added or moved here needs the same change in
            // View.WriteRow, or the cells shift under the wrong headers.
            dataTable.AddColumn(translate("Name"), ColumnSortMode.SortAscending, true);
            dataTable.AddColumn(translate("Id"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Model"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Project"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Parent Id"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Publish Mode"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Filter Rules"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Case Sample Size"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Created On"), ColumnSortMode.None, false, false, true);
            dataTable.AddColumn(translate("Created By"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Last Modified On"), ColumnSortMode.None, false, false, true);
            dataTable.AddColumn(translate("Last Modified By"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Description"), ColumnSortMode.None, true);
            return dataTable;
        }

        /// <inheritdoc/>
        public override GenericAnalysis MakeShallowCopy()
        {
            // This constructor sets only core, translator and parameters; ShallowCopyFrom fills in
            // the remaining state from this instance.
            var ret = new FilterReportAnalysis(Core, Translator, Parameters);
            ret.ShallowCopyFrom(this);
            return ret;
        }
    }
}
