namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="EventObject", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class EventObject : BaseObject {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long ActivityIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ActivityNameField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double CaseCostField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long CaseIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string CaseNameField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double CostField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private BaseObject.ExtraAttribute[] ExtraAttributesField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime StartTimeField;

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
        public string ActivityName {
            get {
                return this.ActivityNameField;
            }
            set {
                if ((object.ReferenceEquals(this.ActivityNameField, value) != true)) {
                    this.ActivityNameField = value;
                    this.RaisePropertyChanged("ActivityName");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double CaseCost {
            get {
                return this.CaseCostField;
            }
            set {
                if ((this.CaseCostField.Equals(value) != true)) {
                    this.CaseCostField = value;
                    this.RaisePropertyChanged("CaseCost");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long CaseId {
            get {
                return this.CaseIdField;
            }
            set {
                if ((this.CaseIdField.Equals(value) != true)) {
                    this.CaseIdField = value;
                    this.RaisePropertyChanged("CaseId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CaseName {
            get {
                return this.CaseNameField;
            }
            set {
                if ((object.ReferenceEquals(this.CaseNameField, value) != true)) {
                    this.CaseNameField = value;
                    this.RaisePropertyChanged("CaseName");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double Cost {
            get {
                return this.CostField;
            }
            set {
                if ((this.CostField.Equals(value) != true)) {
                    this.CostField = value;
                    this.RaisePropertyChanged("Cost");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public BaseObject.ExtraAttribute[] ExtraAttributes {
            get {
                return this.ExtraAttributesField;
            }
            set {
                if ((object.ReferenceEquals(this.ExtraAttributesField, value) != true)) {
                    this.ExtraAttributesField = value;
                    this.RaisePropertyChanged("ExtraAttributes");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime StartTime {
            get {
                return this.StartTimeField;
            }
            set {
                if ((this.StartTimeField.Equals(value) != true)) {
                    this.StartTimeField = value;
                    this.RaisePropertyChanged("StartTime");
                }
            }
        }
    }
}
