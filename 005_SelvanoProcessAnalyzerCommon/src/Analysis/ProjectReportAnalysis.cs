/*
 * Describes the project report table. The constructors pass their parameters through
 * Functions.GetSafeParameters into the base row-data analysis. InitializeDataTable lays out
 * thirteen localized columns, and MakeShallowCopy clones the analysis through the same
 * constructor.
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
    /// Analysis of the projects in the server.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class ProjectReportAnalysis : AnalysisRowData
    {
        /// <summary>
        /// Every parameter set, including the one that MakeShallowCopy passes, goes through
        /// Functions.GetSafeParameters before the base sees it.
        /// </summary>
        public ProjectReportAnalysis(ICoreInterface core, Translator translator, IDictionary<string, string> parameters, IEnumerable<GenericAnalysis> childAnalyses = null)
            : base(core, translator, AnalysisType.ProjectReport, parameters: Functions.GetSafeParameters(parameters), childAnalyses: childAnalyses) { }

        public ProjectReportAnalysis(ICoreInterface core, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.GenericAnalysis analysis)
            : base(core, analysis) { }

        /// <inheritdoc/>
        public override SimpleDataTable InitializeDataTable(Func<string, string> translate, IDictionary<string, string> parameters)
        {
            // the following values are localized; the order is the order of the cells that
            // Project.WriteRow writes.
            var dataTable = new SimpleDataTable(translate("Project Report"));
            // Name is the only column with SortAscending; all the other columns use None.
            dataTable.AddColumn(translate("Name"), ColumnSortMode.SortAscending, true);
            dataTable.AddColumn(translate("Id"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Description"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Parent Project Id"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Models"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Filters"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Bookmarks"), ColumnSortMode.None);
            // The three date columns (Created On, Last Modified On, Deleted On) are the only ones
            // that pass all five arguments, with the last set to true.
            dataTable.AddColumn(translate("Created On"), ColumnSortMode.None, false, false, true);
            dataTable.AddColumn(translate("Created By"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Last Modified On"), ColumnSortMode.None, false, false, true);
            dataTable.AddColumn(translate("Last Modified By"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Deleted On"), ColumnSortMode.None, false, false, true);
            dataTable.AddColumn(translate("Deleted By"), ColumnSortMode.None, true);
            // Adding, removing or moving a column here without changing the row writer shifts
            // cells under the wrong headings.
            return dataTable;
        }

        /// <inheritdoc/>
        public override GenericAnalysis MakeShallowCopy()
        {
            // The copy is built from the same core, translator and parameters; the base
            // ShallowCopyFrom then copies from this object.
            var ret = new ProjectReportAnalysis(Core, Translator, Parameters);
            ret.ShallowCopyFrom(this);
            return ret;
        }
    }
}
