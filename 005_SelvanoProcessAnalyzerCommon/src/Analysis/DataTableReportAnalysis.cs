/*
 * Describes the result table of the data table report. It is a row-data analysis whose
 * InitializeDataTable lays out thirteen localized columns in the order that
 * IntegrationTable.WriteRow fills them. It can be built from parameters or from an analysis
 * received from the service. MakeShallowCopy rebuilds it from the same core, translator and
 * parameters and then copies the rest over.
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
    /// Analysis of the data tables in the server.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class DataTableReportAnalysis : AnalysisRowData
    {
        /// <summary>
        /// Parameters pass through Functions.GetSafeParameters before the base sees them, and the
        /// analysis type is fixed to DataTableReport.
        /// </summary>
        public DataTableReportAnalysis(ICoreInterface core, Translator translator, IDictionary<string, string> parameters, IEnumerable<GenericAnalysis> childAnalyses = null)
            : base(core, translator, AnalysisType.DataTableReport, parameters: Functions.GetSafeParameters(parameters), childAnalyses: childAnalyses) { }

        /// <summary>
        /// Built from a service result; the base constructor takes everything over, since this
        /// class has no fields of its own to read.
        /// </summary>
        public DataTableReportAnalysis(ICoreInterface core, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.GenericAnalysis analysis)
            : base(core, analysis) { }

        /// <inheritdoc/>
        public override SimpleDataTable InitializeDataTable(Func<string, string> translate, IDictionary<string, string> parameters)
        {
            // the following values are localized; the order is the order of the cells that
            // IntegrationTable.WriteRow writes.
            var dataTable = new SimpleDataTable(translate("Data Table Report"));
            // Only this first column starts sorted ascending, so the report opens ordered by name.
            // A column added or moved here must be matched in the row writer, or cells land under
            // the wrong header.
            dataTable.AddColumn(translate("Name"), ColumnSortMode.SortAscending, true);
            dataTable.AddColumn(translate("Id"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Project Name"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Project Id"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Created On"), ColumnSortMode.None, false, false, true);
            dataTable.AddColumn(translate("Created By"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Columns"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Rows"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Imports"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Last Modified On"), ColumnSortMode.None, false, false, true);
            dataTable.AddColumn(translate("Last Modified By"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Last Import On"), ColumnSortMode.None, false, false, true);
            dataTable.AddColumn(translate("Last Import By"), ColumnSortMode.None, true);
            return dataTable;
        }

        /// <inheritdoc/>
        public override GenericAnalysis MakeShallowCopy()
        {
            // This constructor sets only core, translator and parameters; ShallowCopyFrom then
            // copies the remaining state from this instance.
            var ret = new DataTableReportAnalysis(Core, Translator, Parameters);
            ret.ShallowCopyFrom(this);
            return ret;
        }
    }
}
