/*
 * Describes the tabular model report. InitializeDataTable defines 22 localized columns, and
 * GetColumnDatabaseTypes pairs each column caption with a SQL type purely by position.
 * MakeShallowCopy rebuilds the analysis from the same core, translator and parameters. Because
 * types are matched by index, the column order in InitializeDataTable and the type list must stay
 * aligned.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Selvano.ProcessAnalyzer.Common.Core;
using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;
using Selvano.Utils;
namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    /// <summary>
    /// Analysis to manage all the models in the server.
    /// </summary>
    [DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class ModelReportAnalysis : AnalysisRowData
    {
        /// <summary>
        /// Create model analysis object for the core by copying the parameters. If not valid project quid, all projects are listed.
        /// Only one of either project and model guid names are mandatory but they must be consistent with the core data connection.
        /// </summary>
        public ModelReportAnalysis(ICoreInterface core, Translator translator, IDictionary<string, string> parameters, IEnumerable<GenericAnalysis> childAnalyses = null)
            : base(core, translator, AnalysisType.ModelReport, parameters: Functions.GetSafeParameters(parameters), childAnalyses: childAnalyses) { }

        /// <summary>
        /// Create a model analysis object from a communication analysis object.
        /// The same constructor should be used as the server for parameters etc. which are loaded from server code.
        /// </summary>
        public ModelReportAnalysis(ICoreInterface core, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.GenericAnalysis analysis)
            : base(core, analysis) { }

        /// <inheritdoc/>
        public override SimpleDataTable InitializeDataTable(Func<string, string> translate, IDictionary<string, string> parameters)
        {
            // the following values are localized
            var dataTable = new SimpleDataTable(translate("Model Report"));
            // Name is the only column given an initial sort (ascending). Text-valued columns such
            // as Name, Project Name and the user columns pass true as the third argument.
            dataTable.AddColumn(translate("Name"), ColumnSortMode.SortAscending, true);
            dataTable.AddColumn(translate("Id"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Project Name"), ColumnSortMode.None, true);
            // The three date columns (Created On, Last Modified On, Deleted On) all pass false,
            // false, true as their extra arguments; the matching database type for each is
            // DATETIME.
            dataTable.AddColumn(translate("Created On"), ColumnSortMode.None, false, false, true);
            dataTable.AddColumn(translate("Created By"), ColumnSortMode.None, true);
            // Filters through Opens are eight count columns; each maps to BIGINT at indexes 5 to
            // 12 in GetColumnDatabaseTypes.
            dataTable.AddColumn(translate("Filters"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Bookmarks"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Events"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Cases"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Event Types"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Case Attributes"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Event Attributes"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Opens"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Last Modified On"), ColumnSortMode.None, false, false, true);
            dataTable.AddColumn(translate("Last Modified By"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Deleted On"), ColumnSortMode.None, false, false, true);
            dataTable.AddColumn(translate("Deleted By"), ColumnSortMode.None, true);
            // Project Id, Replaced With Id and Compatibility Version map to BIGINT, while
            // Configuration, the last column, is the only NVARCHAR(MAX).
            dataTable.AddColumn(translate("Project Id"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Replaced With"), ColumnSortMode.None, true);
            dataTable.AddColumn(translate("Replaced With Id"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Compatibility Version"), ColumnSortMode.None);
            dataTable.AddColumn(translate("Configuration"), ColumnSortMode.None);
            return dataTable;
        }

        /// <inheritdoc/>
        protected override IList<Tuple<string, string>> GetColumnDatabaseTypes()
        {
            // Captions are read from Contents.Columns, so this relies on Contents having been
            // built from InitializeDataTable. Each i++ walks the columns in order: for example,
            // index 0 Name maps to NVARCHAR(440), 3 Created On to DATETIME, and 21 Configuration
            // to NVARCHAR(MAX). Inserting a column without a matching tuple at the same position
            // shifts every later type onto the wrong caption.
            var cols = Contents.Columns;
            int i = 0;
            return new List<Tuple<string, string>>
            {
                Tuple.Create(cols[i++].Caption, "NVARCHAR(440)"),
                Tuple.Create(cols[i++].Caption, "BIGINT"),
                Tuple.Create(cols[i++].Caption, "NVARCHAR(440)"),
                Tuple.Create(cols[i++].Caption, "DATETIME"),
                Tuple.Create(cols[i++].Caption, "NVARCHAR(440)"),
                Tuple.Create(cols[i++].Caption, "BIGINT"),
                Tuple.Create(cols[i++].Caption, "BIGINT"),
                Tuple.Create(cols[i++].Caption, "BIGINT"),
                Tuple.Create(cols[i++].Caption, "BIGINT"),
                Tuple.Create(cols[i++].Caption, "BIGINT"),
                Tuple.Create(cols[i++].Caption, "BIGINT"),
                Tuple.Create(cols[i++].Caption, "BIGINT"),
                Tuple.Create(cols[i++].Caption, "BIGINT"),
                Tuple.Create(cols[i++].Caption, "DATETIME"),
                Tuple.Create(cols[i++].Caption, "NVARCHAR(440)"),
                Tuple.Create(cols[i++].Caption, "DATETIME"),
                Tuple.Create(cols[i++].Caption, "NVARCHAR(440)"),
                Tuple.Create(cols[i++].Caption, "BIGINT"),
                Tuple.Create(cols[i++].Caption, "NVARCHAR(440)"),
                Tuple.Create(cols[i++].Caption, "BIGINT"),
                Tuple.Create(cols[i++].Caption, "BIGINT"),
                Tuple.Create(cols[i++].Caption, "NVARCHAR(MAX)"),
            };
        }

        /// <inheritdoc/>
        public override GenericAnalysis MakeShallowCopy()
        {
            // Passing Parameters through the public constructor runs them through
            // GetSafeParameters again before ShallowCopyFrom copies the remaining base state.
            var ret = new ModelReportAnalysis(Core, Translator, Parameters);
            ret.ShallowCopyFrom(this);
            return ret;
        }
    }
}
