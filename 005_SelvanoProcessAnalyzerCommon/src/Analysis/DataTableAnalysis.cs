/*
 * Wraps a data-table analysis around the core and keeps its parameters in a
 * DataTableAnalysisSettings container. Both constructors build that container through
 * CreateParameterContainerStatic: one from an optional dictionary, the other from a service-side
 * analysis's parameters. GetColumnDatabaseTypes maps the Contents columns to SQL types: nine
 * leading columns get fixed types and every later column gets FLOAT.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Selvano.ProcessAnalyzer.Common;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.Utils;
using static Selvano.Utils.SimpleDataTable;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    [System.Runtime.Serialization.DataContract(Namespace = "http://www.selvano.com/ns/")]
    public class DataTableAnalysis : AnalysisRowData
	{
		public DataTableAnalysis(ICoreInterface core, 
            IDictionary<string, string>? parameters = null, 
            IEnumerable<GenericAnalysis>? childAnalyses = null) : base(core, null, AnalysisType.DataTable, null, 
                CreateParameterContainerStatic(parameters), childAnalyses)
        {
        }

	    public DataTableAnalysis(ICoreInterface core, 
            Service.Client.ServiceReference.GenericAnalysis analysis) : base(core, analysis)
	    {
            // Replaces whatever Parameters the base constructor set, so the container is always a
            // DataTableAnalysisSettings built from the service analysis's parameters.
            Parameters = CreateParameterContainerStatic(analysis.Parameters);
	    }

        /// <summary>
        /// A null source gives a container holding only defaults; otherwise the given pairs are
        /// copied into a new container.
        /// </summary>
        static AnalysisSettings CreateParameterContainerStatic(
			IDictionary<string, string>? copyFrom = null)
			=> copyFrom == null ? new DataTableAnalysisSettings() : new DataTableAnalysisSettings(copyFrom);

        public override AnalysisSettings CreateParameterContainer(
            IDictionary<string, string>? copyFrom = null) => CreateParameterContainerStatic(copyFrom);

        protected override IList<Tuple<string, string>> GetColumnDatabaseTypes()
        {
            // Contents must have at least nine columns, because the first nine indexes are read
            // unconditionally.
            var definedColumns = Contents.Columns;
            var columnIndex = 0;

            var definedTypes = new List<Tuple<string, string>>
            {
                new(definedColumns[columnIndex++].Caption, "NVARCHAR(440)"),
                new(definedColumns[columnIndex++].Caption, "NVARCHAR(440)"), 
                new(definedColumns[columnIndex++].Caption, "NVARCHAR(MAX)"), 
                new(definedColumns[columnIndex++].Caption, "NVARCHAR(440)"),               
                new(definedColumns[columnIndex++].Caption, $"INT"),
                new(definedColumns[columnIndex++].Caption, $"SQL_VARIANT"),
                new(definedColumns[columnIndex++].Caption, $"SQL_VARIANT"),
                new(definedColumns[columnIndex++].Caption, $"SQL_VARIANT"),
                new(definedColumns[columnIndex++].Caption, $"INT")
            };

            // Continues from index 9, so a table with 12 columns yields nine fixed types plus
            // three FLOAT entries.
            for(;columnIndex<definedColumns.Count;columnIndex++)
            {
                definedTypes.Add(new Tuple<string, string>(definedColumns[columnIndex].Caption, $"FLOAT"));
            }

            return definedTypes;
        }

		public override GenericAnalysis MakeShallowCopy()
		{
			// The copy gets its own settings container copied from this one's Parameters, and then
			// ShallowCopyFrom copies the remaining state.
			DataTableAnalysis temp = new DataTableAnalysis(Core, Parameters);
			temp.ShallowCopyFrom(this);
			return temp;
		}
	}
}
