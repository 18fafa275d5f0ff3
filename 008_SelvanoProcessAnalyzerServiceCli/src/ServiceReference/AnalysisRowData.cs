namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="AnalysisRowData", Namespace="http://www.selvano.com/ns/")]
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
    public class AnalysisRowData : GenericAnalysis {
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Selvano.Utils.SimpleDataTable ContentsField;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Selvano.Utils.SimpleDataTable Contents {
            get {
                return this.ContentsField;
            }
            set {
                if ((object.ReferenceEquals(this.ContentsField, value) != true)) {
                    this.ContentsField = value;
                    this.RaisePropertyChanged("Contents");
                }
            }
        }
    }
}
