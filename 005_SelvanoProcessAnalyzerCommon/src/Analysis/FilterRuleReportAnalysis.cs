/*
 * Describes the result table of the filter rule report, whose column set depends on the
 * parameters. It is a row-data analysis whose InitializeDataTable lays out thirteen localized
 * columns, or fifteen when IncludeFullParameters is true, ordered by filter id. It can be built
 * from parameters or from a service result. MakeShallowCopy rebuilds it from the same core,
 * translator and parameters and lets ShallowCopyFrom copy the rest.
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
    /// Analysis of the filter rules of the filters in the accessible models.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class FilterRuleReportAnalysis : AnalysisRowData
    {
        /// <summary>
        /// Parameters pass through Functions.GetSafeParameters, and the analysis type is fixed to
        /// FilterRuleReport.
        /// </summary>
        public FilterRuleReportAnalysis(ICoreInterface core, Translator translator, IDictionary<string, string> parameters, IEnumerable<GenericAnalysis> childAnalyses = null)
            : base(core, translator, AnalysisType.FilterRuleReport, parameters: Functions.GetSafeParameters(parameters), childAnalyses: childAnalyses) { }

        /// <summary>
        /// Built from a service result; the base reads everything, since this class adds no fields.
        /// </summary>
        public FilterRuleReportAnalysis(ICoreInterface core, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.GenericAnalysis analysis)
            : base(core, analysis) { }

        /// <inheritdoc/>
        public override SimpleDataTable InitializeDataTable(Func<string, string> translate, IDictionary<string, string> parameters)
        {
            // the following values are localized; the order is the order of the cells that
            // FilterRule.WriteRow writes, with the two parameter columns only when
            // IncludeFullParameters is set.
            var dataTable = new SimpleDataTable(translate("Filter Rule Report"));
            // Sorted by filter id rather than by name, so rules of the same filter sit next to
            // each other.
            dataTable.AddColumn(translate("Filter Id"), ColumnSortMode.SortAscending);
            dataTable.AddColumn(translate("Id"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Type"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Order"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Expression"), ColumnSortMode.None, true);
            // A missing value counts as false. The same parameters have to reach the row writer,
            // or its cells and these headers disagree in number.
            if (parameters.GetParameterValue("IncludeFullParameters", false))
            {
                dataTable.AddColumn(translate("Parameters"), ColumnSortMode.None, true);
                dataTable.AddColumn(translate("Id Parameters"), ColumnSortMode.None, true);
            }
            // With full parameters, Depth moves from the sixth column to the eighth, and every
            // later column moves two places as well.
            dataTable.AddColumn(translate("Depth"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Parent Id"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Source Analysis"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Created On"), ColumnSortMode.None, false, false, true);
            dataTable.AddColumn(translate("Created By"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Inherited From Filter Id"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Inherited From Filter Name"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Inherited From Filter Description"), ColumnSortMode.None, true);
            return dataTable;
        }

        /// <inheritdoc/>
        public override GenericAnalysis MakeShallowCopy()
        {
            // This constructor sets only core, translator and parameters; ShallowCopyFrom then
            // copies the remaining state, and the copy keeps the same IncludeFullParameters value.
            var ret = new FilterRuleReportAnalysis(Core, Translator, Parameters);
            ret.ShallowCopyFrom(this);
            return ret;
        }
    }
}
