/*
 * Holds a data-table analysis's string parameters and exposes the DataTableId and DataTableName
 * keys as typed TableId and TableName properties. The constructor that takes the in-memory core
 * also fills in missing identifiers. It first finds ProjectId, from the parameters when loading a
 * model or otherwise through SanitizeModelViewId. It then looks up TableId by TableName within
 * that project. HasValidTableSettings reports whether both identifiers are known.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.Utils;


namespace Selvano.ProcessAnalyzer.Common.Analysis
{
	[Serializable]
	public class DataTableAnalysisSettings : AnalysisSettings
	{
		public DataTableAnalysisSettings()
		{
			InitializeDefaultValues();
		}

        public DataTableAnalysisSettings(IEnumerable<KeyValuePair<string, string>> parameters, bool forDefaultSettings = false)
		{
            InitializeDefaultValues();
            InitializeParameters(parameters, forDefaultSettings);
	    }

		/// <summary>
		/// The order matters: defaults first, then the given parameters, then ProjectId, and
		/// TableId last, because the table lookup needs the project.
		/// </summary>
		public DataTableAnalysisSettings(IDictionary<string, string> parameters, InMemoryCore core, bool fromModelLoading)
		{
            InitializeDefaultValues();
            InitializeParameters(parameters);

            // A ProjectId key is only read when loading a model; otherwise the project is derived
            // from the other parameters.
            if (fromModelLoading && parameters.ContainsKey(nameof(ProjectId)))
                ProjectId = parameters.GetParameterValue(nameof(ProjectId), 0L);
            else
            {
                //No project ID, try to find from data table ID alone or data table name
                var mvid = core.SanitizeModelViewId(null, parameters, false, true, false);
                if (mvid != null && mvid.ProjectId.HasValue) ProjectId = mvid.ProjectId;
            }
            
            // The name lookup runs only when a project is known, no table id is stored yet, and a
            // table name is present.
            if (ProjectId.HasValue && !TableId.HasValue && TableName != null)
                TableId = core.DataTableManager.GetTableIdByName(ProjectId.Value, TableName);

        }

        public DataTableAnalysisSettings(AnalysisSettings copyFrom) : base(copyFrom)
        {
        }

        protected sealed override void InitializeDefaultValues()
        {
            base.InitializeDefaultValues();
        }

        public long? TableId 
        {
            get
            {
                // A missing key reads as 0, and 0 is returned as null, so "DataTableId"="0" means
                // no table.
                var val = this.GetParameterValue("DataTableId", 0, true);
                return val != 0 ? val : null;
            }
	        set 
            {
                // Assigning null removes the key instead of storing an empty text.
                if(value.HasValue)
                    this["DataTableId"] = value.Value.ToString(CultureInfo.InvariantCulture);
                else
                    Remove("DataTableId");
            }
        }
        public string? TableName
        {
            get
            {
                // Reads DataTableName with a null default, so a missing key gives null.
                return this.GetParameterValue("DataTableName", (string?)null, true)?.ToString();
            }
            set
            {
                if(value != null)
                    this["DataTableName"] = value;
                else
                    Remove("DataTableName");
            }
        }
        /// <summary>
        /// Requires both identifiers; a table name alone does not count.
        /// </summary>
        public bool HasValidTableSettings => ProjectId != null && TableId != null;
        protected override AnalysisType GetDefaultAnalysisType() => AnalysisType.DataTable;
        protected override string GetAnalysisName() => "Integration Table";
    }
}
