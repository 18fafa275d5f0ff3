/*
 * Describes the script report table. The constructors route parameters through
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
    /// Analysis of the scripts in the server.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class ScriptReportAnalysis : AnalysisRowData
    {
        /// <summary>
        /// Every parameter set, copies included, passes through Functions.GetSafeParameters before
        /// the base stores it.
        /// </summary>
        public ScriptReportAnalysis(ICoreInterface core, Translator translator, IDictionary<string, string> parameters, IEnumerable<GenericAnalysis> childAnalyses = null)
            : base(core, translator, AnalysisType.ScriptReport, parameters: Functions.GetSafeParameters(parameters), childAnalyses: childAnalyses) { }

        public ScriptReportAnalysis(ICoreInterface core, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.GenericAnalysis analysis)
            : base(core, analysis) { }

        /// <inheritdoc/>
        public override SimpleDataTable InitializeDataTable(Func<string, string> translate, IDictionary<string, string> parameters)
        {
            // the following values are localized; the order is the order of the cells that
            // Script.WriteRow writes.
            var dataTable = new SimpleDataTable(translate("Script Report"));
            // Title is the only column with SortAscending; all the others use None.
            dataTable.AddColumn(translate("Title"), ColumnSortMode.SortAscending, true);
            dataTable.AddColumn(translate("Id"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Group"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Tags"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Project"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Model"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Language"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("MCP Primitive"), ColumnSortMode.None, true);
            // Created On and Last Modified On are the only columns that pass true as the fifth
            // argument. Description sits last here, not third as in the project report.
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
            // The copy is built from the same core, translator and parameters; the base
            // ShallowCopyFrom then copies from this object.
            var ret = new ScriptReportAnalysis(Core, Translator, Parameters);
            ret.ShallowCopyFrom(this);
            return ret;
        }
    }
}
