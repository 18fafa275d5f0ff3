using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Serialization;
using Selvano.Utils;
using Selvano.ProcessAnalyzer.Common.Core;
namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    /// <summary>
    /// Settings used for model analysis.
    /// Non-public one is used for serialization / deserialization.
    /// </summary>
    [Serializable]
    public class ModelAnalysisSettings : AnalysisSettings
    {
        /// <summary>
        /// Include models deleted to recycle bin.
        /// Default true.
        /// </summary>
        public bool IncludeDeletedModels
        {
            // The stored key is "DeletedModelsOnly", not the property name, so a parameter
            // dictionary must use that key to set this flag.
            get { return Functions.GetParameterValue(this, "DeletedModelsOnly", true); }
            set { this["DeletedModelsOnly"] = value.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Include models not deleted to recycle bin.
        /// Default true.
        /// </summary>
        public bool IncludeNonDeletedModels
        {
            // The stored key is "NonDeletedModelsOnly", not the property name.
            get { return Functions.GetParameterValue(this, "NonDeletedModelsOnly", true); }
            set { this["NonDeletedModelsOnly"] = value.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Include models of projects deleted to recycle bin.
        /// Default true.
        /// </summary>
        public bool IncludeDeletedProjects
        {
            // The key is the property name via nameof, so renaming the property also renames the
            // parameter key that clients send.
            get { return Functions.GetParameterValue(this, nameof(IncludeDeletedProjects), true); }
            set { this[nameof(IncludeDeletedProjects)] = value.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Include models of projects not deleted to recycle bin.
        /// Default true.
        /// </summary>
        public bool IncludeNonDeletedProjects
        {
            get { return Functions.GetParameterValue(this, nameof(IncludeNonDeletedProjects), true); }
            set { this[nameof(IncludeNonDeletedProjects)] = value.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Exclude flags that indicate that the model is not standard object, e.g. SelvanoLogs.
        /// Default true.
        /// </summary>
        public bool ModelObjectsOnly
        {
            get { return Functions.GetParameterValue(this, nameof(ModelObjectsOnly), true); }
            set { this[nameof(ModelObjectsOnly)] = value.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Include scripts.
        /// Default true.
        /// </summary>
        public bool IncludeScripts
        {
            get { return Functions.GetParameterValue(this, nameof(IncludeScripts), true); }
            set { this[nameof(IncludeScripts)] = value.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Include projects.
        /// Default true.
        /// </summary>
        public bool IncludeProjects
        {
            get { return Functions.GetParameterValue(this, nameof(IncludeProjects), true); }
            set { this[nameof(IncludeProjects)] = value.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Include a list of every project id, name and flags in the server.
        /// If <see cref="IncludeProjects"/> is checked, the actual project list is used.
        /// Default false.
        /// </summary>
        public bool IncludeAllProjectNames
        {
            // Default false: the name list is sent only when asked for.
            get { return Functions.GetParameterValue(this, nameof(IncludeAllProjectNames), false); }
            set { this[nameof(IncludeAllProjectNames)] = value.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Include a list of every model id, name and flags in the server.
        /// The list is limited according to project selection.
        /// Default false.
        /// </summary>
        public bool IncludeAllModelNames
        {
            get { return Functions.GetParameterValue(this, nameof(IncludeAllModelNames), false); }
            set { this[nameof(IncludeAllModelNames)] = value.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Include users.
        /// Default true.
        /// </summary>
        public bool IncludeUsers
        {
            get { return Functions.GetParameterValue(this, nameof(IncludeUsers), true); }
            set { this[nameof(IncludeUsers)] = value.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Include data tables.
        /// Default true.
        /// </summary>
        public bool IncludeDataTables
        {
            // InitializeDefaultValues does not write this key, so true comes from the fallback
            // here whenever the key is absent.
            get { return Functions.GetParameterValue(this, nameof(IncludeDataTables), true); }
            set { this[nameof(IncludeDataTables)] = value.ToString(CultureInfo.InvariantCulture); }
        }

        /// <summary>
        /// Create modifiable settings object with default values.
        /// </summary>
        public ModelAnalysisSettings(ModelViewId ids = null)
        {
            // Defaults are written before the ids are assigned.
            InitializeDefaultValues();
            ModelViewId = ids;
        }

        /// <summary>
        /// Create modifiable settings with default values.
        /// Non-localized and not for server use.
        /// </summary>
        public ModelAnalysisSettings(Translator translator)
            : base(translator)
        {
            InitializeDefaultValues();
        }

        /// <summary>
        /// Create settings object from parameters. Only used settings are passed forward.
        /// </summary>
        /// <param name="parameters">Mandatory settings dictionary. Can be empty.</param>
        /// <param name="forDefaultSettings">When true a special handling is done to make sure that the created object is for
        /// default settings only!</param>
        public ModelAnalysisSettings(IEnumerable<KeyValuePair<string, string>> parameters, bool forDefaultSettings = false)
        {
            // Defaults are written first, so the given parameters overwrite them and any missing
            // key keeps its default. An empty dictionary gives pure defaults.
            InitializeDefaultValues();
            InitializeParameters(parameters, forDefaultSettings);
        }

        /// <summary>
        /// Copy constructor for serialization.
        /// </summary>
        protected ModelAnalysisSettings(SerializationInfo info, StreamingContext context)
            : base(info, context) { }

        /// <inheritdoc/>
        protected sealed override void InitializeDefaultValues()
        {
            // The base defaults go first so the values below are written after them.
            base.InitializeDefaultValues();
            IncludeDeletedModels = true;
            IncludeNonDeletedModels = true;
            IncludeDeletedProjects = true;
            IncludeNonDeletedProjects = true;
            ModelObjectsOnly = true;
            IncludeProjects = true;
            IncludeUsers = true;
            IncludeScripts = true;
            // The two name lists default to false, unlike the other Include flags.
            IncludeAllProjectNames = false;
            IncludeAllModelNames = false;
        }

        /// <inheritdoc/>
        protected override AnalysisType GetDefaultAnalysisType() => AnalysisType.Models;

        /// <inheritdoc/>
        protected override string GetAnalysisName() => "Models";

        /// <inheritdoc/>
        protected override GenericAnalysis CreateEmptyAnalysis(ICoreInterface core, IEnumerable<GenericAnalysis> childAnalyses = null)
            => new ModelAnalysis(core, Translator, this, childAnalyses: childAnalyses);
    }
}
