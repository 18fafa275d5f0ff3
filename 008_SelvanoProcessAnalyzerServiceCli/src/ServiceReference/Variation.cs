namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="VariationCore", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class VariationCore : BaseObject {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long CaseCountField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long[] EventTypeIdsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] EventTypesField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PathStringField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long CaseCount {
            get {
                return this.CaseCountField;
            }
            set {
                if ((this.CaseCountField.Equals(value) != true)) {
                    this.CaseCountField = value;
                    this.RaisePropertyChanged("CaseCount");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long[] EventTypeIds {
            get {
                return this.EventTypeIdsField;
            }
            set {
                if ((object.ReferenceEquals(this.EventTypeIdsField, value) != true)) {
                    this.EventTypeIdsField = value;
                    this.RaisePropertyChanged("EventTypeIds");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] EventTypes {
            get {
                return this.EventTypesField;
            }
            set {
                if ((object.ReferenceEquals(this.EventTypesField, value) != true)) {
                    this.EventTypesField = value;
                    this.RaisePropertyChanged("EventTypes");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PathString {
            get {
                return this.PathStringField;
            }
            set {
                if ((object.ReferenceEquals(this.PathStringField, value) != true)) {
                    this.PathStringField = value;
                    this.RaisePropertyChanged("PathString");
                }
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Variation", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class Variation : VariationCore {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int ActivityCountField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private ActivityCount[] ActivityCountsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double CasePercentageField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int UniqueActivityCountField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ActivityCount {
            get {
                return this.ActivityCountField;
            }
            set {
                if ((this.ActivityCountField.Equals(value) != true)) {
                    this.ActivityCountField = value;
                    this.RaisePropertyChanged("ActivityCount");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public ActivityCount[] ActivityCounts {
            get {
                return this.ActivityCountsField;
            }
            set {
                if ((object.ReferenceEquals(this.ActivityCountsField, value) != true)) {
                    this.ActivityCountsField = value;
                    this.RaisePropertyChanged("ActivityCounts");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double CasePercentage {
            get {
                return this.CasePercentageField;
            }
            set {
                if ((this.CasePercentageField.Equals(value) != true)) {
                    this.CasePercentageField = value;
                    this.RaisePropertyChanged("CasePercentage");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int UniqueActivityCount {
            get {
                return this.UniqueActivityCountField;
            }
            set {
                if ((this.UniqueActivityCountField.Equals(value) != true)) {
                    this.UniqueActivityCountField = value;
                    this.RaisePropertyChanged("UniqueActivityCount");
                }
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ActivityCount", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class ActivityCount : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {

        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long ActivityIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int CountField;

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
        public long ActivityId {
            get {
                return this.ActivityIdField;
            }
            set {
                if ((this.ActivityIdField.Equals(value) != true)) {
                    this.ActivityIdField = value;
                    this.RaisePropertyChanged("ActivityId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Count {
            get {
                return this.CountField;
            }
            set {
                if ((this.CountField.Equals(value) != true)) {
                    this.CountField = value;
                    this.RaisePropertyChanged("Count");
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
