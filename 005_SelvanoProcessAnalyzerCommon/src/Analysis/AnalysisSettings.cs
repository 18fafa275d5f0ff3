namespace Selvano.ProcessAnalyzer.Common.Analysis {
    using Selvano.ProcessAnalyzer.Common.Core;
    using Selvano.Utils;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Security.Permissions;
    using System.Globalization;
    using Selvano.ProcessAnalyzer.Common.Serialization;
    using Selvano.ProcessAnalyzer.Common.CoreObject;

    /// <summary>
    /// Provides settings for controlling the analysis generation operation.
    /// </summary>
    /// <remarks>
    /// Instance is constructed from key-value pair collection. 
    /// Any unknown values must not cause any errors.
    /// Class contains specific public virtual (settable) properties.
    /// Derivatives must be careful with the constructors. 
    /// 
    /// Note: Unknown parameters should no cause any errors.
    /// </remarks>
    [Serializable]
    public class AnalysisSettings : Dictionary<string, string> {
        /// <summary>
        /// Gets the translator instance
        /// </summary>
        public Translator Translator { get; private set; }

        #region Benchmark settings
        /// <summary>
        /// Gets or sets the benchmarking settings
        /// </summary>
        public IEnumerable<Dictionary<string, string>> BenchmarkSettings {
            get {
                string str;
                // A missing or empty entry yields an empty sequence. The setter removes the key
                // for null or empty input, so BenchmarkingEnabled becomes false.
                if(!this.TryGetValue("BenchmarkSettings", out str) || string.IsNullOrEmpty(str)) return Enumerable.Empty<Dictionary<string, string>>();
                return str.ToStringList().Select(item => item.ToStringDictionary());
            }
            set {
                if(value == null || !value.Any()) this.Remove("BenchmarkSettings");
                else {
                    // Each benchmark entry is encoded on its own, and the list of encoded strings
                    // is then encoded again. The getter reverses this with ToStringList followed
                    // by ToStringDictionary.
                    this["BenchmarkSettings"] = value.Select(item => item.ToStringWithEncodedContent(int.MaxValue, false)).ToList().ToStringWithEncodedContent();
                }
            }
        }
        /// <summary>
        /// Gets the inline benchmarking settings
        /// </summary>
        public IDictionary<string, string> BenchmarkInlineAttributes {
            get {
                string str;
                // A new empty dictionary is returned when the key is absent. Changes to it are not
                // stored unless it is assigned back through the setter.
                if(!this.TryGetValue("InlineBenchmarkAttributes", out str) || string.IsNullOrEmpty(str)) return new Dictionary<string, string>();
                return str.ToStringDictionary();
            }
            set {
                // Assigning null or an empty dictionary removes the key, which also makes
                // IsUsingInlineBenchmarking false.
                if(value == null || !value.Any()) this.Remove("InlineBenchmarkAttributes");
                else {
                    this["InlineBenchmarkAttributes"] = value.ToStringWithEncodedContent(int.MaxValue, false);
                }
            }
        }
        /// <summary>
        /// Gets if benchmarking is enabled
        /// </summary>
        public bool BenchmarkingEnabled {
            // Any stored entry enables benchmarking, whatever keys that entry holds.
            get { return this.BenchmarkSettings.Any(); }
        }
        /// <summary>
        /// Gets if benchmarking case attributes is enabled
        /// </summary>
        public bool BenchmarkingCaseAttributes {
            get { return this.SelectedBenchmarkCaseAttributes.Any(); }
        }
        /// <summary>
        /// Gets if benchmarking event attributes is enabled
        /// </summary>
        public bool BenchmarkingEventAttributes {
            get { return this.SelectedBenchmarkEventAttributes.Any(); }
        }
        /// <summary>
        /// Gets if benchmarking end event attributes is enabled
        /// </summary>
        public bool BenchmarkingEndEventAttributes {
            get { return this.SelectedBenchmarkEndEventAttributes.Any(); }
        }
        /// <summary>
        /// Gets if benchmarking views is enabled
        /// </summary>
        public bool BenchmarkingViews {
            get { return this.SelectedBenchmarkViews.Any(); }
        }
        /// <summary>
        /// Gets selected benchmarking events
        /// </summary>
        public IEnumerable<long> SelectedBenchmarkEventAttributes {
            get {
                string value;
                // When the inline attributes contain "ave", that list replaces the one built from
                // BenchmarkSettings entries. The two sources are never merged.
                if(this.BenchmarkInlineAttributes.TryGetValue("ave", out value)) return value.Split(',').Select(item => item.ParseSelectedBenchmarkSettingId("Event Attribute Value (ave)"));
                // Each entry may hold a comma-separated list. All lists are flattened in entry
                // order.
                return this.BenchmarkSettings.Where(item => item.ContainsKey("SelectedEventAttributeType")).SelectMany(item => item["SelectedEventAttributeType"].Split(',').Select(itemId => itemId.ParseSelectedBenchmarkSettingId("SelectedEventAttributeType")));
            }
        }
        /// <summary>
        /// Gets selected benchmarking start events
        /// </summary>
        public IEnumerable<long> SelectedBenchmarkStartEventAttributes {
            get {
                // Start event attributes are the same ids as the event attributes. There is no
                // separate key for them.
                return this.SelectedBenchmarkEventAttributes;
            }
        }
        /// <summary>
        /// Gets selected benchmarking end events
        /// </summary>
        public IEnumerable<long> SelectedBenchmarkEndEventAttributes {
            get {
                string value;
                // "avee" takes precedence over the SelectedEndEventAttributeType entries in the
                // same way "ave" does for event attributes.
                if(this.BenchmarkInlineAttributes.TryGetValue("avee", out value)) return value.Split(',').Select(item => item.ParseSelectedBenchmarkSettingId("End Event Attribute Value (avee)"));
                return this.BenchmarkSettings.Where(item => item.ContainsKey("SelectedEndEventAttributeType")).SelectMany(item => item["SelectedEndEventAttributeType"].Split(',').Select(itemId => itemId.ParseSelectedBenchmarkSettingId("SelectedEndEventAttributeType")));
            }
        }
        /// <summary>
        /// Gets selected benchmarking case attributes
        /// </summary>
        public IEnumerable<long> SelectedBenchmarkCaseAttributes {
            get {
                string value;
                // "avc" takes precedence over the SelectedAttributeType entries.
                if(this.BenchmarkInlineAttributes.TryGetValue("avc", out value)) return value.Split(',').Select(item => item.ParseSelectedBenchmarkSettingId("Case Attribute Value (avc)"));
                return this.BenchmarkSettings.Where(item => item.ContainsKey("SelectedAttributeType")).SelectMany(item => item["SelectedAttributeType"].Split(',').Select(itemId => itemId.ParseSelectedBenchmarkSettingId("SelectedAttributeType")));
            }
        }
        /// <summary>
        /// Gets if using inline benchmarking
        /// </summary>
        public bool IsUsingInlineBenchmarking { get { return this.ContainsKey("InlineBenchmarkAttributes"); } }
        /// <summary>
        /// Gets selected benchmarking views
        /// </summary>
        public IEnumerable<long> SelectedBenchmarkViews {
            get {
                // Within benchmark entries, FilterId holds view ids. AddBenchmarkSettings writes
                // -2 for a view without an id.
                return this.BenchmarkSettings.Where(item => item.ContainsKey("FilterId")).SelectMany(item => item["FilterId"].Split(',').Select(itemId => itemId.ParseSelectedBenchmarkSettingId("FilterId")));
            }
        }
        /// <summary>
        /// Gets or sets if benchmarking data include totals
        /// </summary>
        public bool BenchmarkIncludeTotals {
            get { return this.GetParameterValue("IncludeTotals", false); }
            set { this["IncludeTotals"] = value.ToString(CultureInfo.InvariantCulture); }
        }
        /// <summary>
        /// Gets or sets if comparison should be done when running benchmarks
        /// </summary>
        public bool ComparisonBenchmark {
            get { return this.GetParameterValue("ComparisonBenchmark", true); }
            set { this["ComparisonBenchmark"] = value.ToString(CultureInfo.InvariantCulture); }
        }
        /// <summary>
        /// Gets or sets the maximum number of benchmarked case attributes
        /// </summary>
        public int BenchmarkCaseAttributeMaximumCount {
            // When the key is absent the limit is 5. A value of 0 means show all.
            get { return this.GetParameterValue("CaseAttributeMaximumCount", 5); }
            set { this["CaseAttributeMaximumCount"] = value.ToString(CultureInfo.InvariantCulture); }
        }
        /// <summary>
        /// Gets or sets if benchmarked case attributes show all
        /// </summary>
        public bool BenchmarkCaseAttributesShowAll {
            // Only 0 counts as show all, so any stored positive limit reads as false.
            get { return this.BenchmarkCaseAttributeMaximumCount == 0; }
            set { if(this.BenchmarkCaseAttributesShowAll != value) {
                    // Turning show all off always restores 5, not any earlier custom limit.
                    this.BenchmarkCaseAttributeMaximumCount = value ? 0 : 5;
                }
            }
        }
        /// <summary>
        /// Gets the flow comparison mode
        /// </summary>
        public FlowchartComparisonMode FlowchartComparisonMode {
            get {
                // The checks run in order. Runtime comparison wins before any benchmark mode is
                // considered.
                if(!this.ComparisonEnabled) return FlowchartComparisonMode.None;
                if(this.RuntimeComparisonEnabled) return FlowchartComparisonMode.Runtime;
                // BenchmarkComparisonEnabled requires case attributes or views. Because of that,
                // the final return is reached only when both are benchmarked and totals are
                // included.
                if(this.BenchmarkingCaseAttributes && !this.BenchmarkingViews && !BenchmarkIncludeTotals) return FlowchartComparisonMode.CaseAttribute;
                if(this.BenchmarkingCaseAttributes && !this.BenchmarkingViews && BenchmarkIncludeTotals) return FlowchartComparisonMode.CaseAttributeWithTotals;
                if(this.BenchmarkingViews && !this.BenchmarkingCaseAttributes) return FlowchartComparisonMode.View;
                if(this.BenchmarkingViews && this.BenchmarkingCaseAttributes && !BenchmarkIncludeTotals) return FlowchartComparisonMode.ViewAndCaseAttribute;
                return FlowchartComparisonMode.ViewAndCaseAttributeWithTotals;
            }
        }
        /// <summary>
        /// Gets or sets if runtime comparison is enabled
        /// </summary>
        public bool RuntimeComparison {
            get {
                return this.GetParameterValueAsBool("RuntimeComparison");
            }
            set {
                this["RuntimeComparison"] = value.ToString();
            }
        }
        /// <summary>
        /// Gets if benchmark comparison is enabled
        /// </summary>
        public bool BenchmarkComparisonEnabled {
            get {
                // Benchmark comparison applies only to Process analyses. It also needs
                // ComparisonBenchmark, which defaults to true, and at least one case attribute or
                // view.
                return this.ComparisonBenchmark && this.BenchmarkingEnabled && this.AnalysisType == AnalysisType.Process && (this.BenchmarkingCaseAttributes || this.BenchmarkingViews);
            }
        }
        /// <summary>
        /// Gets if runtime comparison is enabled
        /// </summary>
        public bool RuntimeComparisonEnabled {
            get {
                // Runtime comparison is ignored whenever any benchmark entry exists. It also needs
                // selected objects or a non-empty Comparison filter.
                return this.RuntimeComparison && !this.BenchmarkingEnabled && this.AnalysisType == AnalysisType.Process && (!this.SelectedObjects.IsEmpty() || !string.IsNullOrEmpty(this.Comparison));
            }
        }
        /// <summary>
        /// Gets if comparison is enabled
        /// </summary>
        public bool ComparisonEnabled {
            get {
                return this.BenchmarkComparisonEnabled || this.RuntimeComparisonEnabled;
            }
        }
        #endregion
        /// <summary>
        /// Gets and sets the View Id
        /// </summary>
        public long? ViewId {
            get {
                // -2 marks "no view". A stored "0" still reads back as view 0.
                var result = this.GetParameterValue("FilterId", -2L);
                if(result != -2) return result;
                else return null;
            }
            set {
                // Setting null or -2 removes the key. Any other value, including 0, is stored.
                if((value ?? -2) == -2) Remove("FilterId");
                else this["FilterId"] = value.Value.ToString();
            }
        }
        /// <summary>
        /// Gets and sets the Model id
        /// </summary>
        public long? ModelId {
            get {
                // -1 marks "no model". Setting null or -1 removes the key.
                var result = this.GetParameterValue("ModelId", -1L);
                if(result != -1) return result;
                else return null;
            }
            set {
                if((value ?? -1) == -1) Remove("ModelId");
                else this["ModelId"] = value.Value.ToString();
            }
        }
        /// <summary>
        /// Gets and sets the Project id
        /// </summary>
        public long? ProjectId {
            get {
                // -1 marks "no project", as for ModelId.
                var result = this.GetParameterValue("ProjectId", -1L);
                if(result != -1) return result;
                else return null;
            }
            set {
                if((value ?? -1) == -1) Remove("ProjectId");
                else this["ProjectId"] = (value ?? -1).ToString();
            }
        }
        /// <summary>
        /// Gets and sets the model view ids object containing the Project, Model and View id as a single struct instance
        /// </summary>
        public ModelViewId ModelViewId {
            get {
                // A new instance is built on each read, so changing it has no effect on the
                // settings.
                return new ModelViewId(this.ProjectId, this.ModelId, this.ViewId);
            }
            set {
                // Assigning null clears project, model and view together.
                this.ProjectId = value?.ProjectId;
                this.ModelId = value?.ModelId;
                this.ViewId = value?.ViewId;
            }
        }
        /// <summary>
        /// Gets and sets the Report id
        /// </summary>
        public long? ReportId {
            get {
                // 0 reads as null. Setting 0 stores "0", which also reads back as null.
                var result = this.GetParameterValue("ReportId", 0);
                if(result != 0) return result;
                else return null;
            }
            set {
                if(!value.HasValue) Remove("ReportId");
                else this["ReportId"] = value.Value.ToString(CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Gets and sets the main analysis type used to control result generation
        /// </summary>
        public AnalysisType AnalysisType {
            get {
                // When the key is absent, the default comes from the virtual
                // GetDefaultAnalysisType, so subclasses may differ.
                return this.GetAnalysisTypeFromParameters(this.GetDefaultAnalysisType());
            }
            set {
                // The type is stored as its integer value.
                this["AnalysisType"] = ((int)value).ToString(CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Gets the attribute value last added when creating benchmarking by attributes
        /// </summary>
        public string BenchmarkCaseAttributeValue {
            get {
                return this.GetParameterValue("BenchmarkCaseAttributeValue", "");
            }
        }
        /// <summary>
        /// Gets the benchmarking case attribute name
        /// </summary>
        public string BenchmarkCaseAttributeTypeName {
            get {
                // The fallback name is translated on every read, so it depends on Translator being
                // set.
                return this.GetParameterValue("BenchmarkCaseAttributeTypeName", this.Translator.Translate("Case Attribute"));
            }
        }
        /// <summary>
        /// Gets the attribute value last added when creating benchmarking by attributes
        /// </summary>
        public string BenchmarkEventAttributeValue {
            get {
                return this.GetParameterValue("BenchmarkEventAttributeValue", "");
            }
        }
        /// <summary>
        /// Gets the benchmarking event attribute name
        /// </summary>
        public string BenchmarkEventAttributeTypeName {
            get {
                return this.GetParameterValue("BenchmarkEventAttributeTypeName", this.Translator.Translate("Event Attribute"));
            }
        }
        /// <summary>
        /// Gets the event attribute last added when creating benchmarking by attributes
        /// </summary>
        public string BenchmarkEndEventAttributeValue {
            get {
                return this.GetParameterValue("BenchmarkEndEventAttributeValue", "");
            }
        }
        /// <summary>
        /// Gets the benchmarking End event attribute name
        /// </summary>
        public string BenchmarkEndEventAttributeTypeName {
            get {
                return this.GetParameterValue("BenchmarkEndEventAttributeTypeName", this.Translator.Translate("End Event Attribute"));
            }
        }
        /// <summary>
        /// Gets or sets selected objects based from id's
        /// </summary>
        public ObjectSelection SelectedObjects {
            get {
                // A new selection view over this dictionary is built on each read. Changes must be
                // assigned back through the setter to be copied in.
                return new ObjectSelection(this, null);
            }
            set {
                value.CopyTo(this);
            }
        }
        /// <summary>
        /// Gets the name of analysis
        /// </summary>
        public string AnalysisName {
            get {
                return this.GetAnalysisName();
            }
        }
        /// <summary>
        /// Gets or sets the maximum number of rows included in data
        /// </summary>
        public int MaximumCount {
            get {
                // When the key is absent, the virtual default is used (1000 in this class).
                return this.GetParameterValue("MaximumCount", this.GetDefaultMaximumCount());
            }
            set {
                this["MaximumCount"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Gets the actual maximum row count including ShowAll behaviour
        /// </summary>
        public int RealMaximumCount {
            // Show all maps to int.MaxValue so callers can use the value as an upper bound.
            get { return this.ShowAll ? int.MaxValue : this.MaximumCount; }
        }
        /// <summary>
        /// Gets or sets if results should show all
        /// </summary>
        public bool ShowAll {
            get { return this.MaximumCount == 0; }
            set {
                if(this.ShowAll != value) {
                    // Turning show all off restores the virtual default, not any earlier custom
                    // limit.
                    this.MaximumCount = value ? 0 : this.GetDefaultMaximumCount();
                }
            }
        }
        /// <summary>
        /// Gets or sets the starting time filter applied for the data
        /// </summary>
        public string MinStartTime {
            get {
                return this.GetParameterValue("MinStartTime", default(string));
            }
            set {
                // Calling ToString on a null string throws NullReferenceException. Use Remove to
                // clear the filter.
                this["MinStartTime"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Gets and sets the ending time filter applied for the data
        /// </summary>
        public string MaxStartTime {
            get {
                return this.GetParameterValue("MaxStartTime", default(string));
            }
            set {
                // As with MinStartTime, a null value throws rather than clearing the key.
                this["MaxStartTime"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Gets and sets if "Others" group should be shown
        /// </summary>
        public bool ShowOthersGroup {
            get {
                // When the key is absent the Others group is shown.
                return this.GetParameterValueAsBool("ShowOthersGroup", true);
            }
            set {
                this["ShowOthersGroup"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Gets and sets if created result should be saved as Report
        /// </summary>
        public bool SaveAsReport {
            get {
                return this.GetParameterValueAsBool("SaveAsReport");
            }
            set {
                this["SaveAsReport"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Gets if the settings are for Report View
        /// </summary>
        public bool IsReportView {
            get { return Common.Utils.IsReportViewSettings(this); }
        }
        /// <summary>
        /// Gets the custom sheet name if any
        /// </summary>
        public string SheetName {
            get {
                return Common.Utils.GetSheetName(this.GetDefaultSheetName(), this);
            }
        }
        /// <summary>
        /// Gets the custom title name for reports
        /// </summary>
        public string Title {
            get {
                return this.GetParameterValue("Title", "Report");
            }
            set {
                this["Title"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Preprocessing the caller asks for on top of what the analysis needs (flags of
        /// EventAnalysis.PreProcessTypes); null when not given.
        /// </summary>
        public EventAnalysis.PreProcessTypes? MinimumPreProcessTypes {
            get {
                return ContainsKey("MinimumPreProcessTypes") ? (EventAnalysis.PreProcessTypes)this.GetParameterValue("MinimumPreProcessTypes", 0L) : null;
            }
        }
        /// <summary>
        /// Gets or sets the force analysis result type
        /// </summary>
        public AnalysisResultType ForceAnalysisResultType {
            get {
                return (AnalysisResultType)this.GetParameterValue("ForceAnalysisResultType", 0);
            }
            set {
                this["ForceAnalysisResultType"] = ((int)value).ToString();
            }
        }
        /// <summary>
        /// Property to indicate flowcharts we may not want to cache the x and y coordinates. 
        /// This is because of the false flow loops that are generated for making acyclic flow diagram from a finite state machine is only a few layouts instead of infinite number of layouts
        /// Or by changing whether events are also used as process states causes changes to what kind of layout can be gemerated.
        /// </summary>
        public bool IncludeModelInformation {
            get {
                return this.GetParameterValue("IncludeModelInformation", false);
            }
            set {
                this["IncludeModelInformation"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Gets or sets if event types artificial events are used in flowchart and expanded events
        /// </summary>
        public bool IncludeEventTypes {
            get {
                return this.GetParameterValue("IncludeEventTypes", false);
            }
            set {
                this["IncludeEventTypes"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Gets or sets should case variation relations be included (Case table, variation table)
        /// </summary>
        public bool IncludeCaseVariationRelations {
            get {
                return this.GetParameterValueAsBool("IncludeCaseVariationRelations");
            }
            set {
                this["IncludeCaseVariationRelations"] = value.ToString();
            }
        }
        /// <summary>
        /// Gets or sets should case attribute values be used in analysis
        /// </summary>
        public bool IncludeCaseAttributeValues {
            get {
                return this.GetParameterValueAsBool("IncludeCaseAttributeValues");
            }
            set {
                this["IncludeCaseAttributeValues"] = value.ToString();
            }
        }
        /// <summary>
        /// Gets if result caching should be used
        /// </summary>
        public bool EnableResultCaching {
            get {
                // Result caching is on unless it is explicitly stored as false.
                return this.GetParameterValueAsBool("EnableResultCaching", true);
            }
            set {
                this["EnableResultCaching"] = value.ToString();
            }
        }
        /// <summary>
        /// Gets or sets the filter string applied for the data
        /// </summary>
        public string Filter {
            get {
                return this.GetParameterValue("Filter", default(string));
            }
            set {
                // A null value throws NullReferenceException. Remove the key to clear the filter.
                this["Filter"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Gets or sets the filter string applied for the data using running comparison
        /// </summary>
        public string Comparison {
            get {
                // An empty default keeps RuntimeComparisonEnabled false when no comparison filter
                // is set.
                return this.GetParameterValue("Comparison", "");
            }
            set {
                this["Comparison"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Gets or sets if event log inheritance of "event log calculation" is enabled
        /// </summary>
        public bool DisableEventLogPreProcessingInheritance {
            get {
                return this.GetParameterValue("DisableEventLogPreProcessingInheritance", false);
            }
            set {
                this["DisableEventLogPreProcessingInheritance"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Gets or sets if event log "event log calculation" caching is enabled
        /// </summary>
        public bool DisableEventLogCaching {
            get {
                return this.GetParameterValue("DisableEventLogCaching", false);
            }
            set {
                this["DisableEventLogCaching"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Gets or sets the query identifier
        /// </summary>
        public string QueryIdentifier {
            get {
                return this.GetParameterValue("QueryIdentifier", default(string));
            }
            set {
                this["QueryIdentifier"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }
        /// <summary>
        /// Gets or sets if earlier queries with Identifier are cancelled
        /// </summary>
        public bool CancelEarlierQueriesWithIdentifier {
            get {
                return this.GetParameterValue("CancelEarlierQueriesWithIdentifier", false);
            }
            set {
                this["CancelEarlierQueriesWithIdentifier"] = value.ToString(CultureInfo.InvariantCulture);
            }
        }
        #region Constructors
        /// <summary>
        /// Constructs a new instance using the default translator.
        /// </summary>
        public AnalysisSettings() {
            // Only the translator is set. No keys are written, so every property reads its
            // default.
            this.Translator = Translator.GetDefaultTranslator();
        }
        /// <summary>
        /// Constructs a new instance based on analysis type and optional view id.
        /// </summary>
        /// <param name="analysisType">The analysis type to be generated.</param>
        /// <param name="viewId">The view id of the analysis.</param>
        public AnalysisSettings(AnalysisType analysisType, long viewId = 0L) {
            this.Translator = Translator.GetDefaultTranslator();
            this.AnalysisType = analysisType;
            // 0 means "no view" here, and the FilterId key is left unset.
            if(viewId != 0) this.ViewId = viewId;
        }
        /// <summary>
        /// Constructs a new instance based on view id.
        /// </summary>
        /// <param name="viewId">The view id of the analysis.</param>
        public AnalysisSettings(long viewId) {
            this.Translator = Translator.GetDefaultTranslator();
            // A viewId of 0 leaves FilterId unset, so ViewId reads null.
            if(viewId != 0) this.ViewId = viewId;
        }
        public AnalysisSettings(Translator translator = null) {
            // A null translator falls back to the default translator.
            this.Translator = translator ?? Translator.GetDefaultTranslator();
        }
        /// <summary>
        /// Constructs a new instance based on key-value pair collection.
        /// </summary>
        /// <param name="parameters">The collection of parameters.</param>
        public AnalysisSettings(IEnumerable<KeyValuePair<string, string>> parameters, bool forDefaultSettings = false) {
            this.Translator = Translator.GetDefaultTranslator();
            // Keys are copied as given. Unknown keys are kept and do not cause errors.
            this.InitializeParameters(parameters, forDefaultSettings);
        }
        /// <summary>
        /// Constructs a copy of given instance
        /// </summary>
        public AnalysisSettings(AnalysisSettings copyFrom) : base(copyFrom) {
            // The base constructor copies the key-value pairs. The translator instance is shared
            // between the copies.
            this.Translator = copyFrom.Translator;
        }
        /// <summary>
        /// Translator is set to the default translator after binary deserialization.
        /// </summary>
        protected AnalysisSettings(SerializationInfo info, StreamingContext context)
            : base(info, context) {
            this.Translator = Translator.GetDefaultTranslator();
        }
        /// <summary>
        /// Serializes the settings to binary serialization info
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context) {
            base.GetObjectData(info, context);
        }
        #endregion

        /// <summary>
        /// Gets the default analysis type for this generator type
        /// </summary>
        protected virtual AnalysisType GetDefaultAnalysisType() {
            return AnalysisType.Process;
        }
        /// <summary>
        /// Initializes the default values
        /// </summary>
        protected virtual void InitializeDefaultValues() {
            // Writes only the analysis type. All other settings keep their absent-key defaults.
            this.AnalysisType = this.GetDefaultAnalysisType();
        }
        /// <summary>
        /// Initializes parameters from given set
        /// </summary>
        protected void InitializeParameters(IEnumerable<KeyValuePair<string, string>> parameters, bool forDefaultSettings = false) {
            // Null parameters leave the instance unchanged.
            if(parameters == null) { return; }
            foreach(var kvp in parameters) {
                // The indexer overwrites, so a later duplicate key wins over an earlier one.
                this[kvp.Key] = kvp.Value;
            }
            if(forDefaultSettings) {
                // When building default settings, the object selection and the per-result keys are
                // stripped after copying, so they never become defaults.
                ObjectSelection.RemoveSelection(this, false, false, true);
                this.RemoveResponseFields();
            }
        }
        /// <summary>
        /// Removes keys that describe one produced result, such as ReportId, SaveAsReport and
        /// SheetName, so reused settings do not carry them forward.
        /// </summary>
        public void RemoveResponseFields() {
            this.Remove("BenchmarkCaseAttributeValue");
            this.Remove("BenchmarkCaseAttributeTypeName");
            this.Remove("BenchmarkEventAttributeTypeName");
            this.Remove("BenchmarkEventAttributeValue");
            this.Remove("BenchmarkEndEventAttributeTypeName");
            this.Remove("BenchmarkEndEventAttributeValue");
            this.Remove("FlowchartDetails");
            this.Remove("SaveAsReport");
            this.Remove("TotalCaseCount");
            this.Remove("PrettySelection");
            this.Remove("SavedReportId");
            this.Remove("ReportId");
            this.Remove("SheetName");
            this.Remove("AttributeName");
            this.Remove("RequestId");
            this.Remove("AnalysisResultId");
            this.Remove("OperationId");
            this.Remove("PivotSheetName");
            this.Remove("PivotSheet");
        }
        #region Common methods for derivative classes
        /// <summary>
        /// Shortcut for translation
        /// </summary>
        public string Translate(string nativeText) {
            return this.Translator.Translate(nativeText);
        }
        /// <summary>
        /// Returns simple string dictionary of the parameters
        /// </summary>
        public IDictionary<string, string> ToDictionary() {
            // Returns a shallow copy of the key-value pairs without the translator.
            return new Dictionary<string, string>(this);
        }
        /// <summary>
        /// Gets the model view ids or given default, if this.ModelViewId is empty
        /// </summary>
        public ModelViewId GetModelViewIdOrDefault(ModelViewId defaultIds) {
            var ids = this.ModelViewId;
            // The stored ids are used whenever any of them is set. Only empty ids fall back to the
            // default.
            if(!ids.IsEmpty) return ids;
            return defaultIds;
        }
        #region Parameter handling
        /// <summary>
        /// Gets the parameter from data as selected id's
        /// </summary>
        protected IEnumerable<long> GetSelectedIds(string parameterName, string defaultValue) {
            return GetSelectedIds(this.GetParameterValue(parameterName, defaultValue));
        }
        protected static IEnumerable<long> GetSelectedIds(string val) {
            // "*" means all ids and is returned as null, not as an empty set. Callers must check
            // for null.
            if("*".Equals(val)) return null;
            // A missing or empty value means no ids are selected.
            if(string.IsNullOrEmpty(val)) return Enumerable.Empty<long>();
            // Items are trimmed before parsing. A non-numeric item throws FormatException when the
            // sequence is enumerated.
            return val.Split(',').Select(item => long.Parse(item.Trim()));
        }

        /// <summary>
        /// Sets the parameter to data as selected id's
        /// </summary>
        protected void SetSelectedIds(string parameterName, IEnumerable<long> value) {
            // Null is written as "*", so it reads back as null through GetSelectedIds.
            var val = value == null ? "*" : string.Join(",", value);
            this[parameterName] = val;
        }
        #endregion
        #endregion
        #region Arg methods
        /// <summary>
        /// Adds the benchmark settings for benchmark analysis
        /// </summary>
        public void AddBenchmarkSettings(IEnumerable<ModelViewId> viewIdsEnum, IEnumerable<long> caseAttributeTypeIds, IEnumerable<long> startEventAttributeTypeIds, IEnumerable<long> endEventAttributeTypeIds) {
            var settings = new List<Dictionary<string, string>>();

            // When all arguments are null, benchmarking is cleared. The setter removes the key
            // because the list is empty.
            if(viewIdsEnum == null && caseAttributeTypeIds == null && startEventAttributeTypeIds == null && endEventAttributeTypeIds == null) {
                this.BenchmarkSettings = settings;
                return;
            }

            // Each id gets its own single-key entry. For example, two views and one case attribute
            // give three entries. A view without an id is written as -2.
            if(viewIdsEnum != null) viewIdsEnum.Each(view => settings.Add(new Dictionary<string, string>() { { "FilterId", (view.ViewId ?? -2L).ToString(CultureInfo.InvariantCulture) } }));
            if(caseAttributeTypeIds != null) caseAttributeTypeIds.Each(caseAttribute => settings.Add(new Dictionary<string, string>() { { "SelectedAttributeType", caseAttribute.ToString(CultureInfo.InvariantCulture) } }));
            if(startEventAttributeTypeIds != null) startEventAttributeTypeIds.Each(eventAttribute => settings.Add(new Dictionary<string, string>() { { "SelectedEventAttributeType", eventAttribute.ToString(CultureInfo.InvariantCulture) } }));
            if(endEventAttributeTypeIds != null) endEventAttributeTypeIds.Each(eventAttribute => settings.Add(new Dictionary<string, string>() { { "SelectedEndEventAttributeType", eventAttribute.ToString(CultureInfo.InvariantCulture) } }));

            this.BenchmarkSettings = settings;
        }
        /// <summary>
        /// Should provide comprehensible title for the result
        /// </summary>
        protected virtual string GetAnalysisName() {
            // These names also serve as the default sheet names through GetDefaultSheetName.
            switch(this.AnalysisType) {
                case AnalysisType.Process: return "Flowchart Analysis";
                case AnalysisType.Duration: return "Duration Analysis - Chart";
                case AnalysisType.Profiling: return "Profiling Analysis - Cases - Chart";
                case AnalysisType.Path: return "Path Analysis";
                case AnalysisType.Influencers: return "Influence Analysis - Case Attributes";
                case AnalysisType.Cases: return "Case Table";
                case AnalysisType.Variations: return "Variation Table";
                case AnalysisType.VariationsChart: return "Variation Analysis";
                case AnalysisType.Events: return "Events";
                case AnalysisType.EventTypes: return "Event Type Analysis - Table";
                case AnalysisType.EventTypesChart: return "Event Type Analysis - Chart";
                case AnalysisType.Flows: return "Flow Table";
                case AnalysisType.UserPermissions: return "User Rights";
                case AnalysisType.OperationLog: return "Operation Log";
                case AnalysisType.ModelReport: return "Model Report";
                case AnalysisType.ProjectReport: return "Project Report";
                case AnalysisType.DataTableReport: return "Data Table Report";
                case AnalysisType.ScriptReport: return "Script Report";
                case AnalysisType.DurationInfluence: return "Duration Analysis - Influence";
                case AnalysisType.FilterReport: return "Filter Report";
                case AnalysisType.FilterRuleReport: return "Filter Rule Report";
                case AnalysisType.ScriptLogReport: return "Script Log Report";
                case AnalysisType.KPI:
                    return "KPI Analysis";
                // An unlisted type gives an empty name, and therefore an empty default sheet name.
                default: return "";
            }
        }
        /// <summary>
        /// Cleans the parameters of "benchmark settings"
        /// </summary>
        public static void RemoveBenchmarkSettings(Dictionary<string, string> parameters) {
            // Only the case-attribute response keys are removed here. The event-attribute keys are
            // left in place.
            parameters.Remove("BenchmarkSettings");
            parameters.Remove("IncludeTotals");
            parameters.Remove("CaseAttributeMaximumCount");
            parameters.Remove("BenchmarkCaseAttributeValue");
            parameters.Remove("BenchmarkCaseAttributeTypeName");
        }
        /// <summary>
        /// Gets the default maximum count of results
        /// </summary>
        public virtual int GetDefaultMaximumCount() {
            // This default is also what ShowAll restores when it is turned off.
            return 1000;
        }
        /// <summary>
        /// Gets the default sheet name
        /// </summary>
        protected virtual string GetDefaultSheetName() {
            return this.AnalysisName;
        }
        /// <summary>
        /// Applies the id mapping
        /// </summary>
        public virtual void ApplyIdMapping(IdMapper idMapper) {
            string tmp;
            // The view is remapped only when FilterId is present. An unmapped view is stored as 0,
            // not removed.
            if(this.ContainsKey("FilterId")) this.ViewId = idMapper.GetTargetView(ViewId) ?? 0L;
            var targetViewIds = idMapper.TargetModelViewId;
            // The model and project are moved to the target only when the model is the mapper's
            // source model. Otherwise both are cleared.
            if(this.ModelId.HasValue && this.ModelId.Value == idMapper.SourceModelId) {
                this.ModelId = targetViewIds.ModelId;
                this.ProjectId = targetViewIds.ProjectId;
            } else {
                this.ModelId = null;
                this.ProjectId = null;
            }

            if(idMapper.ApplyIdMappingForDataObjects) {
                var selection = this.SelectedObjects;
                // The selection is written back only when mapping reports a change.
                if(selection.ApplyIdMapping(idMapper)) this.SelectedObjects = selection;
            }

            var av = this.BenchmarkSettings;
            av = av.Select(bs => {

                // Non-numeric items are dropped. Views with no target map to 0 and are removed
                // from the list, so "5,x,7" with only 5 mapped to 9 becomes "9".
                if(bs.TryGetValue("FilterId", out tmp)) bs["FilterId"] = string.Join(",", tmp.Split(',').Where(item => long.TryParse(item, out long result)).Select(long.Parse).Select(item => idMapper.GetTargetView(item) ?? 0L).Where(item => item != 0).Select(item => item.ToString(CultureInfo.InvariantCulture)));
                if(!idMapper.ApplyIdMappingForDataObjects) return bs;

                // *** Attributes
                if(bs.TryGetValue("SelectedEventAttributeType", out tmp)) bs["SelectedEventAttributeType"] = string.Join(",", tmp.Split(',').Where(item => long.TryParse(item, out long result)).Select(long.Parse).Select(item => idMapper.GetTargetEventAttributes(item) ?? 0L).Where(item => item != 0).Select(item => item.ToString(CultureInfo.InvariantCulture)));
                if(bs.TryGetValue("SelectedEndEventAttributeType", out tmp)) bs["SelectedEndEventAttributeType"] = string.Join(",", tmp.Split(',').Where(item => long.TryParse(item, out long result)).Select(long.Parse).Select(item => idMapper.GetTargetEventAttributes(item) ?? 0L).Where(item => item != 0).Select(item => item.ToString(CultureInfo.InvariantCulture)));
                // Case attribute ids are mapped through the case-attribute mapping, not the event
                // one.
                if(bs.TryGetValue("SelectedAttributeType", out tmp)) bs["SelectedAttributeType"] = string.Join(",", tmp.Split(',').Where(item => long.TryParse(item, out long result)).Select(long.Parse).Select(item => idMapper.GetTargetCaseAttributes(item) ?? 0L).Where(item => item != 0).Select(item => item.ToString(CultureInfo.InvariantCulture)));

                return bs;
            }).ToList();
            this.BenchmarkSettings = av;
            if(!idMapper.ApplyIdMappingForDataObjects) return;

            var ia = this.BenchmarkInlineAttributes;
            // Inline lists are parsed without a numeric check, unlike the benchmark entries above.
            if(ia.TryGetValue("ave", out tmp) && !string.IsNullOrEmpty(tmp)) ia["ave"] = string.Join(",", tmp.Split(',').Select(long.Parse).Select(item => idMapper.GetTargetEventAttributes(item) ?? 0L).Where(item => item != 0).Select(item => item.ToString(CultureInfo.InvariantCulture)));
            if(ia.TryGetValue("avee", out tmp) && !string.IsNullOrEmpty(tmp)) ia["avee"] = string.Join(",", tmp.Split(',').Select(long.Parse).Select(item => idMapper.GetTargetEventAttributes(item) ?? 0L).Where(item => item != 0).Select(item => item.ToString(CultureInfo.InvariantCulture)));
            if(ia.TryGetValue("avc", out tmp) && !string.IsNullOrEmpty(tmp)) ia["avc"] = string.Join(",", tmp.Split(',').Select(long.Parse).Select(item => idMapper.GetTargetCaseAttributes(item) ?? 0L).Where(item => item != 0).Select(item => item.ToString(CultureInfo.InvariantCulture)));
            // Assigning back is required because BenchmarkInlineAttributes returns a decoded copy.
            this.BenchmarkInlineAttributes = ia;

            // The top-level SelectedAttributeType holds a single id. An unmapped id is stored as
            // "0".
            if(this.TryGetValue("SelectedAttributeType", out tmp)) this["SelectedAttributeType"] = (idMapper.GetTargetAttributes(System.Convert.ToInt64(tmp)) ?? 0L).ToString(CultureInfo.InvariantCulture);
        }
        public virtual IEnumerable<long> GetAnalysisRootEventTypeIds() {
            return null;
        }

        /// <summary>
        /// Creates the benchmark analysis if supported
        /// </summary>
        public virtual GenericAnalysis CreateBenchmarkAnalysis(ICoreInterface core, System.Collections.Generic.ICollection<GenericAnalysis> childAnalyses) {
            // A combined result is built only when the first child is row data. Otherwise the
            // virtual empty analysis is returned, which is null in this class.
            if(!childAnalyses.Any() || !(childAnalyses.First() is AnalysisRowData)) return this.CreateEmptyAnalysis(core, childAnalyses);
            return this.CreateCombinedAnalysis(childAnalyses);
        }

        /// <summary>
        /// Returns null in this class. Subclasses may return a placeholder result.
        /// </summary>
        protected virtual GenericAnalysis CreateEmptyAnalysis(ICoreInterface core, IEnumerable<GenericAnalysis> childAnalyses = null) {
            return null;
        }

        /// <summary>
        /// When generating benchmarks, create a combined analysis based on given analyses
        /// </summary>
        private AnalysisRowData CreateCombinedAnalysis(ICollection<GenericAnalysis> childAnalyses) {
            // The first child is reused as the result. Its table receives the rows of the other
            // children, so that child is modified.
            var main = (AnalysisRowData)childAnalyses.First();
            SimpleDataTable data = main.Contents;
            foreach(var next in childAnalyses.Skip(1).Cast<AnalysisRowData>()) {
                if(data == null) {
                    // If the first child has no table, the first non-null table found is adopted
                    // and later rows are appended to it.
                    data = next.Contents;
                } else if(next.Contents != null) {
                    data.AddRows(next.Contents.Rows);
                }
            }
            main.Contents = data;
            return main;
        }
        /// <summary>
        /// If any selected case attribute, event attribute or view is missing from the model, all
        /// benchmark settings are removed, not just the missing ids.
        /// </summary>
        public virtual void ValidateFor(Model model, ModelViewId ids, ObjectCache cache) {
            if(this.BenchmarkingEnabled) {
                bool validState = true;
                if(this.SelectedBenchmarkCaseAttributes.Any()) {
                    var attributes = Common.ObjectCache.Instance.GetAttributeNames(ids, ExtraAttributeType.Case).Keys.ToArray();
                    validState = SelectedBenchmarkCaseAttributes.All(item => attributes.Contains(item));
                }
                if(validState) {
                    // Start and end attributes are checked against the same event attribute names.
                    if(this.SelectedBenchmarkStartEventAttributes.Any() || this.SelectedBenchmarkEndEventAttributes.Any()) {
                        var attributes = Common.ObjectCache.Instance.GetAttributeNames(ids, ExtraAttributeType.Event).Keys.ToArray();
                        validState = SelectedBenchmarkStartEventAttributes.All(item => attributes.Contains(item)) && SelectedBenchmarkEndEventAttributes.All(item => attributes.Contains(item));
                    }
                }
                // Views are checked only when the attribute checks passed.
                if(validState && this.SelectedBenchmarkViews.Any()) {
                    var views = model.Views.Select(item => item.Id).ToArray();
                    validState = SelectedBenchmarkViews.All(item => views.Contains(item));
                }
                if(!validState) {
                    this.BenchmarkSettings = null;
                }
            }
        }
        #endregion
        /// <summary>
        /// Maps each analysis type to a settings class and its generator callbacks. Several types
        /// share one settings class.
        /// </summary>
        public static class Factory {
            private static readonly Dictionary<AnalysisType, RegisteredSettings> RegisteredSettingTypes;
            static Factory() {
                RegisteredSettingTypes = new Dictionary<AnalysisType, RegisteredSettings>();
                RegisterAnalysisSettingsType<ProcessAnalysisSettings>(AnalysisType.Process);
                RegisterAnalysisSettingsType<VariationAnalysisSettings>(AnalysisType.VariationsChart);
                RegisterAnalysisSettingsType<PathAnalysisSettings>(AnalysisType.Path);
                RegisterAnalysisSettingsType<EventTypeAnalysisSettings>(AnalysisType.EventTypesChart);
                RegisterAnalysisSettingsType<CaseAnalysisSettings>(AnalysisType.Cases);
                RegisterAnalysisSettingsType<EventAnalysisSettings>(AnalysisType.Events);
                RegisterAnalysisSettingsType<EventTypeAnalysisSettings>(AnalysisType.EventTypes);
                RegisterAnalysisSettingsType<VariationAnalysisSettings>(AnalysisType.Variations);
                RegisterAnalysisSettingsType<DurationAnalysisSettings>(AnalysisType.Duration);
                RegisterAnalysisSettingsType<ProfilingAnalysisSettings>(AnalysisType.Profiling);
                RegisterAnalysisSettingsType<AnalysisSettings>(AnalysisType.UserPermissions);
                RegisterAnalysisSettingsType<OperationLogAnalysisSettings>(AnalysisType.OperationLog);
                RegisterAnalysisSettingsType<FlowAnalysisSettings>(AnalysisType.Flows);
                RegisterAnalysisSettingsType<InfluencerAnalysisSettings>(AnalysisType.Influencers);
                RegisterAnalysisSettingsType<InfluencerAnalysisSettings>(AnalysisType.DurationInfluence);
            }
            private static void RegisterAnalysisSettingsType<T>(AnalysisType analysisType) where T : AnalysisSettings, new() {
                // Registering a type again replaces its entry, including any generators already
                // attached to it.
                RegisteredSettingTypes[analysisType] = new RegisteredSettings(
                    settings => {
                        // Built through the parameterless constructor and then filled without
                        // forDefaultSettings, so selection and response keys are kept.
                        var s = new T();
                        s.InitializeParameters(settings);
                        return s;
                    });
            }
            public static void RegisterAnalysisGeneratorActions(AnalysisType analysisType, Action<AnalysisSettings, bool> generator, Func<AnalysisSettings, GenericAnalysis, object> resultGenerator) {
                // The type must already be registered by the static constructor. Otherwise the
                // indexer throws KeyNotFoundException.
                var s = RegisteredSettingTypes[analysisType];
                s.Generator = generator;
                s.ResultGenerator = resultGenerator;
            }
            public static AnalysisSettings CreateFrom(IDictionary<string, string> settings) {
                // The type is read before GetSafeParameters. An absent type means Process. An
                // unregistered type throws KeyNotFoundException.
                var type = settings.GetAnalysisTypeFromParameters(AnalysisType.Process);
                settings = settings.GetSafeParameters();
                return RegisteredSettingTypes[type].Constructor(settings);
            }
            /// <summary>
            /// Checks if report settings creates a known report type (even if it would be empty)
            /// Report can be actually generated, but might not have any generators available
            /// </summary>
            public static bool IsReportTypeSupported(Dictionary<string, string> settings) {
                // Without an explicit AnalysisType the report is reported as unsupported, even
                // though other methods default to Process.
                if(!settings.ContainsKey("AnalysisType")) return false;
                var type = settings.GetAnalysisTypeFromParameters(AnalysisType.Process);
                settings = settings.GetSafeParameters();
                if(!RegisteredSettingTypes.ContainsKey(type)) return false;
                var rs = RegisteredSettingTypes[type];
                // A type without a registered generator counts as unsupported, even though
                // settings for it can be built.
                if(rs == null || rs.Constructor == null || rs.Generator == null) return false;
                // Builds an instance only to check that construction succeeds.
                if(rs.Constructor(settings) == null) return false;
                return true;
            }
            public static void Generate(Dictionary<string, string> settings, bool redraw = false) {
                var type = settings.GetAnalysisTypeFromParameters(AnalysisType.Process);
                settings = settings.GetSafeParameters();
                // An unregistered type throws KeyNotFoundException here, before the null checks
                // run.
                var rs = RegisteredSettingTypes[type];
                if(rs == null || rs.Constructor == null || rs.Generator == null) throw new ApplicationException("Unsupported report type!");
                var s = rs.Constructor(settings);
                if(s == null) throw new ApplicationException("Unsupported report type!");
                // The redraw flag is passed through to the registered generator unchanged.
                rs.Generator(s, redraw);
            }
            public static object GenerateAnalysisResult(GenericAnalysis result) {
                var type = result.Parameters.GetAnalysisTypeFromParameters(AnalysisType.Process);
                var rs = RegisteredSettingTypes[type];
                if(rs == null || rs.ResultGenerator == null) throw new ApplicationException("Unsupported report type!");
                // The result's parameters are passed to the constructor without GetSafeParameters.
                var s = rs.Constructor(result.Parameters);
                return rs.ResultGenerator(s, result);
            }
            private class RegisteredSettings {
                public Func<IDictionary<string, string>, AnalysisSettings> Constructor { get; private set; }
                public Action<AnalysisSettings, bool> Generator { get; set; }
                public Func<AnalysisSettings, GenericAnalysis, object> ResultGenerator { get; set; }
                public RegisteredSettings(Func<IDictionary<string, string>, AnalysisSettings> constructor) {
                    this.Constructor = constructor;
                }
            }
        }
    }
}
