namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Runtime.Serialization;

    using Selvano.ProcessAnalyzer.Common.Core;
    using Selvano.ProcessAnalyzer.Common.CoreObject;
    using Selvano.Utils;
    using Selvano.ProcessAnalyzer.Common.Sql;

    using ServiceReference = Selvano.ProcessAnalyzer.Service.Client.ServiceReference;

    /// <summary>
    /// Result of any <see cref="AnalysisType"/> extends this
    /// </summary>
    [DataContract(Namespace = "http://www.analytics-vendor.example/ns/")]
    public abstract class GenericAnalysis
    {
        /// <summary>
        /// Constructor that has required parameters
        /// </summary>
        /// <param name="core"></param>
        /// <param name="translator"></param>
        /// <param name="type"></param>
        /// <param name="objectCounts"></param>
        ///  <param name="parameters"></param>
        /// <param name="childAnalyses"></param>
        protected GenericAnalysis(ICoreInterface core, Translator translator, AnalysisType type,
            ObjectCounts objectCounts = null,
             IDictionary<string, string> parameters = null, IEnumerable<GenericAnalysis> childAnalyses = null)
        {
            Core = core;
            Type = type;
            // A null dictionary becomes an empty one, so later indexed writes such as the
            // processing log have a target.
            Parameters = parameters ?? new Dictionary<string, string>();
            ChildAnalyses = childAnalyses;
            Translator = translator ?? Translator.GetDefaultTranslator();
            ObjectCounts = objectCounts ?? new ObjectCounts();
        }

        /// <summary>
        /// Create an empty <see cref="GenericAnalysis"/> by <see cref="AnalysisType"/> from a <see cref="ServiceReference.GenericAnalysis"/> object
        /// </summary>
        /// <param name="analysis">
        /// The analysis.
        /// </param>
        protected GenericAnalysis(ICoreInterface core, ServiceReference.GenericAnalysis analysis)
        {
            Core = core;
            Id = analysis.Id;
            Type = (AnalysisType)analysis.Type;
            // Children are converted recursively through the same factory. A child of an unmatched
            // type becomes a null entry.
            ChildAnalyses = analysis.ChildAnalyses == null ? null : analysis.ChildAnalyses.Select(item => CreateFromServiceObject(core, item)).ToList();
            Translator = analysis.Translator ?? Translator.GetDefaultTranslator();
            // Counts are taken as given and not replaced with an empty instance, unlike the other
            // constructor.
            ObjectCounts = analysis.ObjectCounts;
            if (analysis.ModelInformation != null)
            {
                ModelInformation = Model.CreateFromServiceObject(core, analysis.ModelInformation);
            }
        }


        /// <summary>
        /// Show the result in human readable format
        /// </summary>
        /// <param name="translate">
        /// The translate.
        /// </param>
        /// <param name="parameters">
        /// parameters to show.
        /// </param>
        /// <returns>
        /// The <see cref="SimpleTable"/>.
        /// </returns>
        public virtual SimpleDataTable InitializeDataTable(Func<string, string> translate, IDictionary<string, string> parameters)
        {
            throw UnsupportedOperation.Make("Not Implemented (translate,parameter).", "Unsupported operation.");
        }

        /// <summary>
        /// Show the result in a table format
        /// </summary>
        /// <param name="analysis">Analysis that holds the effect data.</param>
        /// <param name="extraColumns">.Should return always the same size array for all requests.</param>
        /// <returns>
        /// The <see cref="SimpleTable"/>.
        /// </returns>
        public virtual SimpleDataTable InitializeDataTable(AnalysisRowData analysis, List<string> extraColumns)
        {
            throw UnsupportedOperation.Make("Not Implemented (analysis,extraColumns).", "Unsupported operation.");
        }

        /// <summary>
        /// Show the result in a table format
        /// </summary>
        /// <param name="analysis">
        /// The analysis.
        /// </param>
        /// <returns>
        /// The <see cref="SimpleTable"/>.
        /// </returns>
        public virtual SimpleDataTable InitializeDataTable(AnalysisRowData analysis)
        {
            throw UnsupportedOperation.Make("Not Implemented (analysis).", "Unsupported operation.");
        }

        /// <summary>
        /// Create an empty <see cref="GenericAnalysis"/> by <see cref="AnalysisType"/> from a <see cref="ServiceReference.GenericAnalysis"/> object
        /// </summary>
        /// <param name="core"></param>
        /// <param name="analysis">
        /// The analysis.
        /// </param>
        /// <returns>
        /// The <see cref="GenericAnalysis"/>.
        /// </returns>
        public static GenericAnalysis CreateFromServiceObject(ICoreInterface core, ServiceReference.GenericAnalysis analysis)
        {
            if(analysis == null)
            {
                return null;
            }
            // Without ForceAnalysisResultType, the chart-style types below come back as
            // AnalysisRowData. Only an explicit non-table value yields the specific analysis
            // class.
            var type = (AnalysisResultType)analysis.Parameters.GetParameterValue("ForceAnalysisResultType", (int)AnalysisResultType.ResultInTableFormat, true);
            switch (analysis.Type)
            {
                case ServiceReference.AnalysisType.Process:
                    return type == AnalysisResultType.ResultInTableFormat ? (GenericAnalysis)new AnalysisRowData(core, analysis) : new ProcessAnalysis(core, analysis);
                case ServiceReference.AnalysisType.Events:
                    return new EventAnalysis(core, analysis);
                case ServiceReference.AnalysisType.Duration:
                    return type == AnalysisResultType.ResultInTableFormat ? (GenericAnalysis)new AnalysisRowData(core, analysis) : new DurationAnalysis(core, analysis);
                case ServiceReference.AnalysisType.Profiling:
                    return type == AnalysisResultType.ResultInTableFormat ? (GenericAnalysis)new AnalysisRowData(core, analysis) : new ProfilingAnalysis(core, analysis);
                case ServiceReference.AnalysisType.Path:
                    return type == AnalysisResultType.ResultInTableFormat ? (GenericAnalysis)new AnalysisRowData(core, analysis) : new PathAnalysis(core, analysis);
                case ServiceReference.AnalysisType.VariationsChart:
                    return type == AnalysisResultType.ResultInTableFormat ? (GenericAnalysis)new AnalysisRowData(core, analysis) : new VariationChartAnalysis(core, analysis);
                case ServiceReference.AnalysisType.EventTypesChart:
                    return type == AnalysisResultType.ResultInTableFormat ? (GenericAnalysis)new AnalysisRowData(core, analysis) : new EventTypeChartAnalysis(core, analysis);
                case ServiceReference.AnalysisType.Influencers:
                case ServiceReference.AnalysisType.DurationInfluence:
                    return new InfluencerAnalysis(core, analysis);
                case ServiceReference.AnalysisType.Flows:
                    return new FlowAnalysis(core, analysis);
                case ServiceReference.AnalysisType.Models:
                    return new ModelAnalysis(core, analysis);
                case ServiceReference.AnalysisType.Etl:
                    return new EtlAnalysis(core, analysis);
                case ServiceReference.AnalysisType.ModelReport:
                    return new ModelReportAnalysis(core, analysis);
                case ServiceReference.AnalysisType.ProjectReport:
                    return new ProjectReportAnalysis(core, analysis);
                case ServiceReference.AnalysisType.DataTableReport:
                    return new DataTableReportAnalysis(core, analysis);
                case ServiceReference.AnalysisType.ScriptReport:
                    return new ScriptReportAnalysis(core, analysis);
                case ServiceReference.AnalysisType.FilterReport:
                    return new FilterReportAnalysis(core, analysis);
                case ServiceReference.AnalysisType.FilterRuleReport:
                    return new FilterRuleReportAnalysis(core, analysis);
                case ServiceReference.AnalysisType.ScriptLogReport:
                    return new ScriptLogReportAnalysis(core, analysis);
            }

            // This is the fallback for types the switch does not list. Row-data service objects
            // still become a table and anything else returns null.
            if (analysis is ServiceReference.AnalysisRowData)
            {
                return new AnalysisRowData(core, analysis);
            }

            return null;
        }

        /// <summary>
        /// The add processing log.
        /// </summary>
        /// <param name="duration">
        /// The duration.
        /// </param>
        /// <param name="ids">
        /// The ids.
        /// </param>
        /// <param name="model">
        /// The model.
        /// </param>
        /// <param name="projectId"></param>
        /// <param name="projectName"></param>
        /// <param name="objectCounts"></param>
        /// <param name="userId"></param>
        /// <param name="userName"></param>
        public void AddProcessingLog(double duration, ModelViewId ids, Model model, long? projectId, string projectName, ObjectCounts objectCounts, long userId, string userName)
        {
            // A view is looked up only when both a view id and the model's views exist. Otherwise
            // it stays null and the filter section falls back to the ids.
            var view = (ids?.ViewId.HasValue == true && model?.Views != null) ? model.Views.FirstOrDefault(item => item.Id == ids.ViewId.Value) : null;
            // Each call replaces any earlier log. The duration has three decimals under invariant
            // culture, so 1.5 becomes "1.500".
            Parameters["ProcessingLog"] = string.Format(CultureInfo.InvariantCulture, "Processing time (core): {0:0.000} seconds\r\nCreated: {1}\r\nUser: {2}  (Id={3})", duration, DateTime.Now, userName, userId);
            
            if (projectId.HasValue)
            {
                Parameters["ProcessingLog"] += ProcessingLogProject(projectId, projectName);
            }
            // Model, filter and count sections are written only with a model, even when ids or
            // counts are given.
            if (model != null)
            {
                Parameters["ProcessingLog"] += this.ProcessingLogModel(model);
                Parameters["ProcessingLog"] += ProcessingLogFilter(ids, view);
                Parameters["ProcessingLog"] += ProcessingLogObjectCounts(objectCounts);
            }
        }

        private static string ProcessingLogFilter(ModelViewId ids, View view)
        {
            var result = "";
            if (view != null)
            {
                result = string.IsNullOrEmpty(view.Name) ? $"\r\nFilter id: {view.Id}" : $"\r\nFilter: {view.Name} (Id={view.Id})";
                // Top-level rules are listed in reverse sequence order and nested rules follow
                // their parent.
                result += GetChildFilterRule("", view.Rules.Reverse());
            } else if (ids != null)
            {
                if (ids.ModelId.HasValue)
                {
                    // A model id without a view means the all-cases filter. This line has no
                    // leading line break, unlike the view branch.
                    result = "Filter: " + Common.Constants.ALL_CASES_FILTER_NAME;
                }
                else
                {
                    result = "";
                }
            }

            return result;
        }

        private static string GetChildFilterRule(string parentHierarchicalFilterRuleOrderNumber, IEnumerable<FilterRule> rules)
        {
            var result = "";
            foreach (var rule in rules)
            {
                // The number is built from the parent path plus this rule's Order. For example,
                // parent "2" and Order 1 give "2.1", and an empty parent gives "1".
                var hierarchicalOrderNumber = (!string.IsNullOrEmpty(parentHierarchicalFilterRuleOrderNumber) ? parentHierarchicalFilterRuleOrderNumber + "." : "") + rule.Order.ToString();
                result += "\r\nFilter rule " + hierarchicalOrderNumber + ": " + rule.TypeName + ", " + rule.PrettyExpressionParameters;
                // Recursion ends at rules with null or empty Children.
                if (rule.Children != null && rule.Children.Any())
                {
                    result += GetChildFilterRule(hierarchicalOrderNumber, rule.Children.Reverse());
                }
            }

            return result;
        }

        private string ProcessingLogModel(Model model)
        {
            return string.Format(" \r\nModel: {1} (Id={0})\r\nModel created: {2}", model.Id, model.Name, model.CreatedDate);
        }

        private string ProcessingLogProject(long? projectId, string name)
        {
            return string.Format(" \r\nProject: {1} (Id={0})", projectId, name);
        }

        private string ProcessingLogObjectCounts(ObjectCounts objectCounts)
        {
            // Placeholder numbers do not follow the text order, and the argument comments below
            // map each one. N0 adds group separators under the current culture, so 12345 prints as
            // "12,345" in English cultures.
            const string logContent =
                          "\r\n# Cases: {0:N0} Total, {9:N0} After Filter Rules, {6:N0} Sampled, {1:N0} Visible" +
                          "\r\n# Events: {2:N0} Total, {7:N0} Sampled, {3:N0} Visible" +
                          "\r\n# Event Types: {4:N0} Total, {8:N0} Sampled, {5:N0} Visible";

            // With null counts every figure prints as 0.
            return string.Format(logContent,
                                 objectCounts?.NTotalCases ?? 0L, // 0
                                 objectCounts?.NVisibleCases ?? 0L, // 1
                                 objectCounts?.NTotalEvents ?? 0L, // 2
                                 objectCounts?.NVisibleEvents ?? 0L, // 3
                                 objectCounts?.NTotalEventTypes ?? 0L, // 4
                                 objectCounts?.NVisibleActivities ?? 0L, // 5
                                 objectCounts?.NSampledCases ?? 0L, // 6
                                 objectCounts?.NVisibleEvents ?? 0L, // 7
                                 objectCounts?.NSampledEventTypes ?? 0L, // 8
                                 objectCounts?.NValidCases ?? 0L);
        }

        /// <summary>
        /// Any additional handling required, fetches the saved report again when the result refers to one.
        /// </summary>
        public void PostCreateAnalysis(GenericAnalysis result)
        {
            // A SavedReportId of 0 or a missing one means no saved report, so nothing is fetched.
            var saveId = result.Parameters.GetParameterValue<long>("SavedReportId", 0L, true);
            if (saveId != 0)
            {
                CoreInterface.Instance.GetReports(new[] { saveId }, null);
            }
        }

        /// <summary>
        /// Get the type of the result
        /// </summary>
        [DataMember]
        public AnalysisType Type { get; protected set; }

        /// <summary>
        /// Translate the text natively written in English to into a target language
        /// </summary>
        /// <param name="nativeText">natively in English.</param>
        /// <returns></returns>
        public string Translate(string nativeText)
        {
            return Translator.Translate(nativeText);
        }

        private IDictionary<string, string> _parameters;

        /// <summary>
        /// Get the set of parameters that were used for this analysis. Obsolete in relation to translate functionality
        /// </summary>
        [DataMember]
        public IDictionary<string, string> Parameters
        {
            get
            {
                return this._parameters;
            }

            protected set
            {
                this._parameters = value;
            }
        }

        /// <summary>
        /// Get snapshot information from Model and View (if applicable)
        /// </summary>
        [DataMember]
        public Model ModelInformation { get; internal set; }

        /// <summary>
        /// Internal core interface
        /// </summary>
        public ICoreInterface Core { get; private set; }

        /// <summary>
        /// A list of child analyses, if they exist
        /// </summary>
        [DataMember]
        public IEnumerable<GenericAnalysis> ChildAnalyses { get; internal set; }

        /// <summary>
        /// Get the amount of visible cases in this analysis
        /// </summary>
        public long VisibleNumberOfCases => ObjectCounts.NVisibleCases.GetValueOrDefault();

        /// <summary>
        /// Get the amount of visible events in this analysis
        /// </summary>
        public long VisibleNumberOfEvents => ObjectCounts.NVisibleEvents.GetValueOrDefault();

        /// <summary>
        /// Object counts
        /// </summary>
        [DataMember]
        public ObjectCounts ObjectCounts { get; set; }

        /// <summary>
        /// Get the amount of cases that this analysis compared against, i.e. Item1/Item2
        /// </summary>
        [DataMember]
        public Tuple<long, long> ComparedCaseCounts { get; set; }

        /// <summary>
        /// Name-Value pairs that contain information on Pretty Selection
        /// </summary>
        public string PrettySelection
        {
            get
            {
                return Parameters.GetParameterValue("PrettySelection", "", true);
            }

            set
            {
                // Null or empty removes the key rather than storing an empty value. The getter
                // returns "" when the key is absent.
                if (string.IsNullOrEmpty(value))
                {
                    Parameters.Remove("PrettySelection");
                }
                else
                {
                    Parameters["PrettySelection"] = value;
                }
            }
        }

        /// <summary>
        /// Analysis id, provided by the server during processing
        /// </summary>
        [DataMember]
        public Guid Id { get; private set; } = Guid.NewGuid();

        /// <summary>
        /// Gets the translator
        /// </summary>
        [DataMember]
        public Translator Translator { get; private set; }

        /// <summary>
        /// When this result was calculated; cached results older than their data tables are dropped.
        /// </summary>
        public DateTime AnalysisTime { get; } = DateTime.Now;

        /// <summary>
        /// Makes a shallow copy of the object, i.e. reference members are references to the source object
        /// </summary>
        /// <returns>Copy of the analysis</returns>
        public abstract GenericAnalysis MakeShallowCopy();

        /// <summary>
        /// Write the contents into the database
        /// </summary>
        public virtual void WriteToDatabase(SqlDatabaseOperation operation, bool allowNonTemporaryTables = false,
            bool useSqlVariants = true)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Convert the results of this analysis to be in table format.
        /// </summary>
        /// <returns></returns>
        /// <exception cref="UnsupportedOperation"></exception>
        internal virtual AnalysisRowData ConvertToTabularResult()
        {
            string description;
            // The message names the enum value when the stored text parses, and otherwise repeats
            // the raw text.
            if (_parameters.ContainsKey("AnalysisType"))
            {
                var validType = Enum.TryParse(_parameters["AnalysisType"], out AnalysisType analysisType);
                description = "Analysis type '" + (validType ? analysisType.ToString() : _parameters["AnalysisType"]) +
                              "' does not support tabular format";
            }
            else
            {
                description = "Specified analysis does not support tabular format";
            }

            throw UnsupportedOperation.Make(description, description);
        }

        protected AnalysisRowData InitializeTabularResult()
        {
            // Passing null counts gives the new result its own ObjectCounts, which is then filled
            // from this analysis rather than sharing the instance.
            var result = new AnalysisRowData(Core, Translator, Type, null, _parameters);
            result.ObjectCounts.OverrideWithValuesFrom(ObjectCounts);
            return result;
        }

        protected AnalysisRowData GetTabularAnalysisResult(AnalysisRowData result, IList<IFilterableRowDataObject> objects)
        {
            // Initialize a header row if not previously done so.
            if (result.Contents == null)
            {
                // The header and data types are set only once. Later calls on the same result only
                // append rows.
                result.Contents = result.InitializeDataTable(result);
                result.InitializeDataTypes(result.Contents);
            }

            // Add new information
            foreach (var bj in objects.ToList())
            {
                result.Add(bj);
            }

            return result;
        }

        /// <summary>
        /// Copy values from <see cref="other"/> object, does not change this objects id.
        /// </summary>
        /// <param name="other">
        /// The other.
        /// </param>
        protected virtual void ShallowCopyFrom(GenericAnalysis other)
        {
            // The id is copied too, so the copy reports the same Id as its source.
            Id = other.Id;
            Core = other.Core;
            Type = other.Type;
            ModelInformation = other.ModelInformation;
            // Parameters get a new dictionary so edits on the copy leave the source intact.
            // ModelInformation, ObjectCounts and ComparedCaseCounts stay shared references.
            Parameters = new Dictionary<string, string>(other.Parameters);
            // Select is lazy, so children are shallow-copied again each time ChildAnalyses is
            // enumerated.
            ChildAnalyses = other.ChildAnalyses?.Select(item => item.MakeShallowCopy());
            ComparedCaseCounts = other.ComparedCaseCounts;
            ObjectCounts = other.ObjectCounts;
            // This must come after Parameters, because the setter writes into that dictionary.
            PrettySelection = other.PrettySelection;
            Translator = other.Translator;
        }
    }
}
