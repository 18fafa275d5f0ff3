/*
 * Describes the script log report table. The first two constructors mirror the other row-data
 * analyses. The third also builds the empty eleven-column table at once with the default
 * translator, so rows can be added straight away. InitializeDataTable fixes the column layout that
 * every row must follow.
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
    /// Analysis of the runs of scripts.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class ScriptLogReportAnalysis : AnalysisRowData
    {
        /// <summary>
        /// Parameters pass through Functions.GetSafeParameters before the base stores them.
        /// </summary>
        public ScriptLogReportAnalysis(ICoreInterface core, Translator translator, IDictionary<string, string> parameters, IEnumerable<GenericAnalysis> childAnalyses = null)
            : base(core, translator, AnalysisType.ScriptLogReport, parameters: Functions.GetSafeParameters(parameters), childAnalyses: childAnalyses) { }

        public ScriptLogReportAnalysis(ICoreInterface core, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.GenericAnalysis analysis)
            : base(core, analysis) { }

        /// <summary>
        /// An analysis whose table is ready for the rows (Script.WriteScriptLogReportRows).
        /// </summary>
        public ScriptLogReportAnalysis(ICoreInterface core, IDictionary<string, string> parameters)
            : this(core, Translator.GetDefaultTranslator(), parameters)
        {
            // Translate and Parameters belong to the base and are already set by the chained
            // constructor, so the column titles use the default translator.
            Contents = InitializeDataTable(Translate, Parameters);
        }

        /// <inheritdoc/>
        public override SimpleDataTable InitializeDataTable(Func<string, string> translate, IDictionary<string, string> parameters)
        {
            // the following values are localized; the order is the order of the cells that
            // Script.LogEntry.WriteRow writes.
            var dataTable = new SimpleDataTable(translate("Script Log Report"));
            // Id is the only column with SortAscending; every other column uses None.
            dataTable.AddColumn(translate("Id"), ColumnSortMode.SortAscending);
            dataTable.AddColumn(translate("Script Id"), ColumnSortMode.None);
            // Start Time and End Time are the only columns that pass true as the fifth argument.
            dataTable.AddColumn(translate("Start Time"), ColumnSortMode.None, false, false, true);
            dataTable.AddColumn(translate("End Time"), ColumnSortMode.None, false, false, true);
            dataTable.AddColumn(translate("User"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Type"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Flags"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Result"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Log"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Additional Data"), ColumnSortMode.None, true);
            // Operation Id is the last cell of a row; adding a column means changing the row
            // writer too.
            dataTable.AddColumn(translate("Operation Id"), ColumnSortMode.None);
            return dataTable;
        }

        /// <inheritdoc/>
        public override GenericAnalysis MakeShallowCopy()
        {
            // Uses the constructor that does not build a table; the base ShallowCopyFrom then
            // copies from this object.
            var ret = new ScriptLogReportAnalysis(Core, Translator, Parameters);
            ret.ShallowCopyFrom(this);
            return ret;
        }
    }
}
