namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="EtlReportIdContainer", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class EtlReportIdContainer : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {

        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private EtlAnalysis EtlAnalysisField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Selvano.Utils.ProjectIdContainer ProjectIdContainerField;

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
        public EtlAnalysis EtlAnalysis {
            get {
                return this.EtlAnalysisField;
            }
            set {
                if ((object.ReferenceEquals(this.EtlAnalysisField, value) != true)) {
                    this.EtlAnalysisField = value;
                    this.RaisePropertyChanged("EtlAnalysis");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Selvano.Utils.ProjectIdContainer ProjectIdContainer {
            get {
                return this.ProjectIdContainerField;
            }
            set {
                if ((object.ReferenceEquals(this.ProjectIdContainerField, value) != true)) {
                    this.ProjectIdContainerField = value;
                    this.RaisePropertyChanged("ProjectIdContainer");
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
