namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Activity", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class Activity : BaseObject {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private AttributeValueStatistics[] AttributeStatisticsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double CaseCostField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Tuple<double, double> ComparisonCostField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Tuple<int, int> ComparisonCountField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Tuple<double, double> ComparisonCountPercentageField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Tuple<double, double> ComparisonUniqueCostField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Tuple<int, int> ComparisonUniqueCountField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Tuple<double, double> ComparisonUniqueCountPercentageField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int CountField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double EventCostField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string NameField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PathIdentifierField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string PathStringField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double RelativeStartField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int StartCountField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double StdDeviationRelativeStartField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double UniqueCaseCostField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int UniqueCountField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double UniqueEventCostField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public AttributeValueStatistics[] AttributeStatistics {
            get {
                return this.AttributeStatisticsField;
            }
            set {
                if ((object.ReferenceEquals(this.AttributeStatisticsField, value) != true)) {
                    this.AttributeStatisticsField = value;
                    this.RaisePropertyChanged("AttributeStatistics");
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
        public System.Tuple<double, double> ComparisonCost {
            get {
                return this.ComparisonCostField;
            }
            set {
                if ((object.ReferenceEquals(this.ComparisonCostField, value) != true)) {
                    this.ComparisonCostField = value;
                    this.RaisePropertyChanged("ComparisonCost");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Tuple<int, int> ComparisonCount {
            get {
                return this.ComparisonCountField;
            }
            set {
                if ((object.ReferenceEquals(this.ComparisonCountField, value) != true)) {
                    this.ComparisonCountField = value;
                    this.RaisePropertyChanged("ComparisonCount");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Tuple<double, double> ComparisonCountPercentage {
            get {
                return this.ComparisonCountPercentageField;
            }
            set {
                if ((object.ReferenceEquals(this.ComparisonCountPercentageField, value) != true)) {
                    this.ComparisonCountPercentageField = value;
                    this.RaisePropertyChanged("ComparisonCountPercentage");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Tuple<double, double> ComparisonUniqueCost {
            get {
                return this.ComparisonUniqueCostField;
            }
            set {
                if ((object.ReferenceEquals(this.ComparisonUniqueCostField, value) != true)) {
                    this.ComparisonUniqueCostField = value;
                    this.RaisePropertyChanged("ComparisonUniqueCost");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Tuple<int, int> ComparisonUniqueCount {
            get {
                return this.ComparisonUniqueCountField;
            }
            set {
                if ((object.ReferenceEquals(this.ComparisonUniqueCountField, value) != true)) {
                    this.ComparisonUniqueCountField = value;
                    this.RaisePropertyChanged("ComparisonUniqueCount");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Tuple<double, double> ComparisonUniqueCountPercentage {
            get {
                return this.ComparisonUniqueCountPercentageField;
            }
            set {
                if ((object.ReferenceEquals(this.ComparisonUniqueCountPercentageField, value) != true)) {
                    this.ComparisonUniqueCountPercentageField = value;
                    this.RaisePropertyChanged("ComparisonUniqueCountPercentage");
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

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double EventCost {
            get {
                return this.EventCostField;
            }
            set {
                if ((this.EventCostField.Equals(value) != true)) {
                    this.EventCostField = value;
                    this.RaisePropertyChanged("EventCost");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Name {
            get {
                return this.NameField;
            }
            set {
                if ((object.ReferenceEquals(this.NameField, value) != true)) {
                    this.NameField = value;
                    this.RaisePropertyChanged("Name");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string PathIdentifier {
            get {
                return this.PathIdentifierField;
            }
            set {
                if ((object.ReferenceEquals(this.PathIdentifierField, value) != true)) {
                    this.PathIdentifierField = value;
                    this.RaisePropertyChanged("PathIdentifier");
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

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double RelativeStart {
            get {
                return this.RelativeStartField;
            }
            set {
                if ((this.RelativeStartField.Equals(value) != true)) {
                    this.RelativeStartField = value;
                    this.RaisePropertyChanged("RelativeStart");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int StartCount {
            get {
                return this.StartCountField;
            }
            set {
                if ((this.StartCountField.Equals(value) != true)) {
                    this.StartCountField = value;
                    this.RaisePropertyChanged("StartCount");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double StdDeviationRelativeStart {
            get {
                return this.StdDeviationRelativeStartField;
            }
            set {
                if ((this.StdDeviationRelativeStartField.Equals(value) != true)) {
                    this.StdDeviationRelativeStartField = value;
                    this.RaisePropertyChanged("StdDeviationRelativeStart");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double UniqueCaseCost {
            get {
                return this.UniqueCaseCostField;
            }
            set {
                if ((this.UniqueCaseCostField.Equals(value) != true)) {
                    this.UniqueCaseCostField = value;
                    this.RaisePropertyChanged("UniqueCaseCost");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int UniqueCount {
            get {
                return this.UniqueCountField;
            }
            set {
                if ((this.UniqueCountField.Equals(value) != true)) {
                    this.UniqueCountField = value;
                    this.RaisePropertyChanged("UniqueCount");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double UniqueEventCost {
            get {
                return this.UniqueEventCostField;
            }
            set {
                if ((this.UniqueEventCostField.Equals(value) != true)) {
                    this.UniqueEventCostField = value;
                    this.RaisePropertyChanged("UniqueEventCost");
                }
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="EventType", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class EventType : Activity {
    }
}
