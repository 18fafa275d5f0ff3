namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="GenericAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(AnalysisRowData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EventAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(CaseAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(IntegrationTableAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(OperationLogAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(VariationAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EventTypeAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(UserRightAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(InfluencerAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FlowAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EtlReportAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ModelReportAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ProjectReportAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(DataTableReportAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ScriptReportAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FilterReportAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FilterRuleReportAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ScriptLogReportAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(GraphAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ProcessAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(PathAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(DurationAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ProfilingAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(VariationChartAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EventTypeChartAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ModelAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EtlAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(IdeaFeedAnalysis))]
    public partial class GenericAnalysis : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {

        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private GenericAnalysis[] ChildAnalysesField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Tuple<long, long> ComparedCaseCountsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Guid IdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Model ModelInformationField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Selvano.Utils.ObjectCounts ObjectCountsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Collections.Generic.Dictionary<string, string> ParametersField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Selvano.Utils.Translator TranslatorField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private AnalysisType TypeField;

        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public GenericAnalysis[] ChildAnalyses {
            get {
                return this.ChildAnalysesField;
            }
            set {
                if ((object.ReferenceEquals(this.ChildAnalysesField, value) != true)) {
                    this.ChildAnalysesField = value;
                    this.RaisePropertyChanged("ChildAnalyses");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Tuple<long, long> ComparedCaseCounts {
            get {
                return this.ComparedCaseCountsField;
            }
            set {
                if ((object.ReferenceEquals(this.ComparedCaseCountsField, value) != true)) {
                    this.ComparedCaseCountsField = value;
                    this.RaisePropertyChanged("ComparedCaseCounts");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid Id {
            get {
                return this.IdField;
            }
            set {
                if ((this.IdField.Equals(value) != true)) {
                    this.IdField = value;
                    this.RaisePropertyChanged("Id");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Model ModelInformation {
            get {
                return this.ModelInformationField;
            }
            set {
                if ((object.ReferenceEquals(this.ModelInformationField, value) != true)) {
                    this.ModelInformationField = value;
                    this.RaisePropertyChanged("ModelInformation");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Selvano.Utils.ObjectCounts ObjectCounts {
            get {
                return this.ObjectCountsField;
            }
            set {
                if ((object.ReferenceEquals(this.ObjectCountsField, value) != true)) {
                    this.ObjectCountsField = value;
                    this.RaisePropertyChanged("ObjectCounts");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.Dictionary<string, string> Parameters {
            get {
                return this.ParametersField;
            }
            set {
                if ((object.ReferenceEquals(this.ParametersField, value) != true)) {
                    this.ParametersField = value;
                    this.RaisePropertyChanged("Parameters");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Selvano.Utils.Translator Translator {
            get {
                return this.TranslatorField;
            }
            set {
                if ((object.ReferenceEquals(this.TranslatorField, value) != true)) {
                    this.TranslatorField = value;
                    this.RaisePropertyChanged("Translator");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public AnalysisType Type {
            get {
                return this.TypeField;
            }
            set {
                if ((this.TypeField.Equals(value) != true)) {
                    this.TypeField = value;
                    this.RaisePropertyChanged("Type");
                }
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
