/*
 * Holds the settings and table analysis for two analysis kinds, keeping every option as a string
 * in the key/value store inherited from AnalysisSettings and exposing typed properties over it.
 * Each settings class builds its analysis in CreateEmptyAnalysis and passes itself in as the
 * parameter set. IntegrationTableAnalysis wraps incoming parameter dictionaries in
 * IntegrationTableAnalysisSettings through one static helper and maps its result columns to SQL
 * column types by position. One IntegrationTableAnalysisSettings constructor works out the project
 * id, and from a stored table name also the table id, with the help of a SqlCore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Selvano.Utils;
using System.ServiceModel;
using Selvano.ProcessAnalyzer.Common;
using Selvano.ProcessAnalyzer.Common.Core;
using Selvano.ProcessAnalyzer.Common.CoreObject;

namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    [Serializable]
    public class InfluencerAnalysisSettings : AnalysisSettings
    {
        /// <summary>
        /// Reads -1 when the key is absent. The setter writes with the invariant culture so the
        /// stored text parses the same under any locale. ValidateFor and ApplyIdMapping treat -1
        /// and 0 as values that select no attribute.
        /// </summary>
        public long SelectedAttributeTypeId { get { return this.GetParameterValueAs64bit("SelectedAttributeType", -1L); } set { this["SelectedAttributeType"] = value.ToString(System.Globalization.CultureInfo.InvariantCulture); } }
        /// <summary>
        /// The getter reads an int with a default of 999 and clamps it to the range 1 to 1000000,
        /// so a stored 0 reads as 1 and 5000000 reads as 1000000. The setter stores the value
        /// without clamping.
        /// </summary>
        public long NumberOfSubsets { get { var ns = this.GetParameterValue<int>("NumberOfSubsets", 999); return ns < 1 ? 1 : ns > 1000000 ? 1000000 : ns; } set { this["NumberOfSubsets"] = value.ToString(System.Globalization.CultureInfo.InvariantCulture); } }
        public bool WeightedByCost { get { return this.GetParameterValueAsBool("WeightedByCost", false); } set { this["WeightedByCost"] = value.ToString(System.Globalization.CultureInfo.InvariantCulture); } }
        /// <summary>
        /// Returns null when the key is not set, and the setter stores the text as given.
        /// </summary>
        public string CaseAttributeTypes { get { return this.GetParameterValue("CaseAttributeTypes", (string)null); } set { this["CaseAttributeTypes"] = value; } }

        public InfluencerAnalysisSettings()
            : base()
        {
            // Defaults are applied before anything else, so later parameter values can override
            // them.
            InitializeDefaultValues();
        }
        public InfluencerAnalysisSettings(Translator translator)
            : base(translator)
        {
            InitializeDefaultValues();
        }
        public InfluencerAnalysisSettings(IEnumerable<KeyValuePair<string, string>> parameters, bool forDefaultSettings = false)
            : base()
        {
            InitializeDefaultValues();
            // The order matters: the defaults go in first and the supplied parameters then
            // overwrite them. Reversing the two calls would reset the caller's values.
            InitializeParameters(parameters, forDefaultSettings);
        }

        /// <summary>
        /// The copy constructor and the deserialization constructor skip InitializeDefaultValues,
        /// so every value comes from the source.
        /// </summary>
        public InfluencerAnalysisSettings(AnalysisSettings copyFrom)
            : base(copyFrom)
        {
        }

        protected InfluencerAnalysisSettings(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Runs after the base defaults, so MaximumCount 100 and ShowAll false replace whatever the
        /// base set.
        /// </summary>
        protected sealed override void InitializeDefaultValues()
        {
            base.InitializeDefaultValues();
            MaximumCount = 100;
            ShowAll = false;
        }

        protected override AnalysisType GetDefaultAnalysisType()
        {
            return AnalysisType.Influencers;
        }

        protected override string GetAnalysisName()
        {
            // The name follows the current AnalysisType, which may be DurationInfluence as well as
            // Influencers. Any other type gives an empty name.
            switch (AnalysisType)
            {
                case AnalysisType.Influencers: return "Influence Analysis - Case Attributes";
                case AnalysisType.DurationInfluence: return "Duration Analysis - Influence";
            }
            return "";
        }

        public override void ApplyIdMapping(Serialization.IdMapper idMapper)
        {
            base.ApplyIdMapping(idMapper);
            // Only a nonzero id is remapped. When the mapper returns null for it, 0 is stored.
            var atId = SelectedAttributeTypeId;
            if(atId != 0)
                SelectedAttributeTypeId = idMapper.GetTargetAttributes(atId) ?? 0;
        }

        protected override GenericAnalysis CreateEmptyAnalysis(ICoreInterface core, IEnumerable<GenericAnalysis> childAnalyses = null)
        {
            return new InfluencerAnalysis(core, AnalysisType, false, Translator, objectCounts: null, parameters: this, childAnalyses : childAnalyses);
        }

        public override int GetDefaultMaximumCount()
        {
            return 100;
        }

        public override void ValidateFor(Model model, ModelViewId ids, ObjectCache cache)
        {
            base.ValidateFor(model, ids, cache);

            // A selected id other than 0 or -1 is kept only when it is among the case attribute
            // ids that the shared ObjectCache instance lists for this model view. Otherwise the
            // selection falls back to -1.
            if ((SelectedAttributeTypeId != 0 && SelectedAttributeTypeId != -1 && !ObjectCache.Instance.GetAttributeNames(ids, ExtraAttributeType.CaseAttribute).Keys.ToArray().Contains(SelectedAttributeTypeId)))
            {
                SelectedAttributeTypeId = -1;
            }
        }

        protected override string GetDefaultSheetName()
        {
            switch (AnalysisType)
            {
                case AnalysisType.Influencers: return "Influence - Case Attributes";
                case AnalysisType.DurationInfluence: return "Duration - Influence";
            }
            return "";
        }
    }

    [DataContract(Namespace = "http://www.analytics-vendor.example/ns/")]
    public class IntegrationTableAnalysis : AnalysisRowData
    {
        /// <summary>
        /// The dictionary is turned into IntegrationTableAnalysisSettings before the base
        /// constructor runs. A null dictionary gives default settings with the default translator.
        /// </summary>
        public IntegrationTableAnalysis(ICoreInterface core, Translator translator, IDictionary<string, string> parameters = null, IEnumerable<GenericAnalysis> childAnalyses = null) : base(core, translator, AnalysisType.IntegrationTable, parameters: CreateParameterContainerStatic(parameters), childAnalyses: childAnalyses)
        {
        }
        public IntegrationTableAnalysis(ICoreInterface core, Selvano.ProcessAnalyzer.Service.Client.ServiceReference.GenericAnalysis analysis) : base(core, analysis)
        {
            // Replaces the parameters set up by the base constructor with a settings object built
            // from the parameters of the service analysis.
            Parameters = CreateParameterContainerStatic(analysis.Parameters);
        }

        /// <summary>
        /// Static so that the constructor initializer can call it before the instance exists.
        /// </summary>
        private static AnalysisSettings CreateParameterContainerStatic(IDictionary<string, string> copyFrom = null)
        {
            return copyFrom != null ? new IntegrationTableAnalysisSettings(copyFrom) : new IntegrationTableAnalysisSettings(Translator.GetDefaultTranslator());
        }

        public override AnalysisSettings CreateParameterContainer(IDictionary<string, string> copyFrom = null)
        {
            return CreateParameterContainerStatic(copyFrom);
        }
        /// <summary>
        /// Assigns SQL types by column position and needs at least nine columns. The first nine get
        /// fixed types and every later column becomes FLOAT, so a table with 12 columns ends with
        /// three FLOAT entries.
        /// </summary>
        protected override IList<Tuple<string, string>> GetColumnDatabaseTypes()
        {
            var cols = Contents.Columns;
            int index = 0;
            var l = new List<Tuple<string, string>>()
            {
                new Tuple<string, string>(cols[index++].Caption, "NVARCHAR(440)"),
                new Tuple<string, string>(cols[index++].Caption, "NVARCHAR(440)"),
                new Tuple<string, string>(cols[index++].Caption, "NVARCHAR(MAX)"),
                new Tuple<string, string>(cols[index++].Caption, "NVARCHAR(440)"),
                new Tuple<string, string>(cols[index++].Caption, "INT"),
                new Tuple<string, string>(cols[index++].Caption, "SQL_VARIANT"),
                new Tuple<string, string>(cols[index++].Caption, "SQL_VARIANT"),
                new Tuple<string, string>(cols[index++].Caption, "SQL_VARIANT"),
                new Tuple<string, string>(cols[index++].Caption, "INT")
            };
            while (index < cols.Count)
            {
                l.Add(new Tuple<string, string>(cols[index].Caption, "FLOAT"));
                index++;
            }
            return l;
        }

        public override GenericAnalysis MakeShallowCopy()
        {
            // The copy receives the same Parameters object. ShallowCopyFrom then brings over the
            // rest of the state.
            var analysis = new IntegrationTableAnalysis(Core, Translator, parameters: Parameters);
            analysis.ShallowCopyFrom(this);
            return analysis;
        }
    }
    [Serializable]
    public class IntegrationTableAnalysisSettings : AnalysisSettings
    {
        /// <summary>
        /// Read as an int under the key "DataTableId", where 0 or a missing key gives null. Setting
        /// null removes the key rather than storing a value.
        /// </summary>
        public long? TableId { get { var val = this.GetParameterValue<int>("DataTableId", 0); return val != 0 ? (long?)val : null; } set { if (value.HasValue) this["DataTableId"] = value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture); else Remove("DataTableId"); } }
        /// <summary>
        /// Setting null removes the key, so a cleared name reads back as null.
        /// </summary>
        public string TableName { get { return this.GetParameterValue("DataTableName", (string)null); } set { if (value != null) this["DataTableName"] = value; else Remove("DataTableName"); } }
        /// <summary>
        /// Valid only when both the project and the table are known.
        /// </summary>
        public bool HasValidTableSettings { get { return ProjectId.HasValue && TableId.HasValue; } }

        public IntegrationTableAnalysisSettings()
            : base()
        {
            InitializeDefaultValues();
        }
        public IntegrationTableAnalysisSettings(Translator translator)
            : base(translator)
        {
            InitializeDefaultValues();
        }
        public IntegrationTableAnalysisSettings(IEnumerable<KeyValuePair<string, string>> parameters, bool forDefaultSettings = false)
            : base()
        {
            InitializeDefaultValues();
            InitializeParameters(parameters, forDefaultSettings);
        }
        public IntegrationTableAnalysisSettings(IDictionary<string, string> parameters, Selvano.ProcessAnalyzer.Common.Core.SqlCore core, bool fromStartupModelLoading)
        {
            InitializeDefaultValues();
            InitializeParameters(parameters, forDefaultSettings: false);

            // During startup model loading the project id is read straight from the parameters,
            // defaulting to 0. Otherwise it is resolved by SanitizeModelViewId without looking up
            // the model and without throwing, and a null result leaves ProjectId unchanged.
            if (fromStartupModelLoading && parameters.ContainsKey("ProjectId"))
            {
                ProjectId = parameters.GetParameterValue("ProjectId", 0L);
            }
            else
            {
                var ids = core.SanitizeModelViewId(null, parameters, tryToFindModelAndExpandDefaults: false, throwIfInvalid: false);

                if (ids != null)
                {
                    if (ids.ProjectId.HasValue)
                        ProjectId = ids.ProjectId;
                }
            }

            if (ProjectId.HasValue)
            {
                // The id is looked up by name only when a project is known, no table id is stored
                // and a name is present. An id stored in the parameters always takes precedence.
                if (!TableId.HasValue && TableName != null)
                {
                    //read table id
                    TableId = (core.Integration as Integration.SqlCore).GetTableIdByName(ProjectId.Value, TableName);
                }
            }
        }

        public IntegrationTableAnalysisSettings(AnalysisSettings copyFrom)
            : base(copyFrom)
        {
        }

        protected IntegrationTableAnalysisSettings(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        protected sealed override void InitializeDefaultValues()
        {
            // Adds no defaults of its own beyond the base ones.
            base.InitializeDefaultValues();
        }

        protected override AnalysisType GetDefaultAnalysisType()
        {
            return AnalysisType.IntegrationTable;
        }

        protected override string GetAnalysisName()
        {
            return "Integration Table";
        }

        protected override GenericAnalysis CreateEmptyAnalysis(ICoreInterface core, IEnumerable<GenericAnalysis> childAnalyses = null)
        {
            // The settings object passes itself as the parameters, so the new analysis starts from
            // these values.
            return new IntegrationTableAnalysis(core, Translator, parameters: this, childAnalyses: childAnalyses);
        }
    }
}
