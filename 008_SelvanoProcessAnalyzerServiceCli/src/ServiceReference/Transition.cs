namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Transition", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class Transition : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {

        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double CaseCostField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Tuple<double, double> ComparisonDurationField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Tuple<double, double> ComparisonMedianDurationField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Tuple<double, double> ComparisonTotalCostField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Tuple<int, int> ComparisonTotalCountField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Tuple<double, double> ComparisonTotalCountPercentageField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Tuple<double, double> ComparisonUniqueCostField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Tuple<int, int> ComparisonUniqueCountField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Tuple<double, double> ComparisonUniqueCountPercentageField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Tuple<double, double> ComparisonUniqueDurationField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Tuple<double, double> ComparisonUniqueMedianDurationField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Tuple<double, double> ComparisonUniqueWeightedDurationField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Tuple<double, double> ComparisonWeightedDurationField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double DurationField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double DurationStdDeviationField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double EventCostField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double FromEventCostField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long FromIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int FromTotalCountField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int IntFlagsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double MedianDurationField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int OccurrenceField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double ToEventCostField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long ToIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int ToTotalCountField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double? TotalCostField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int TotalCountField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double? UniqueCostField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int UniqueCountField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double UniqueDurationField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double UniqueMedianDurationField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double UniqueWeightedDurationField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double UsageField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double WeightedDurationField;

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
        public System.Tuple<double, double> ComparisonDuration {
            get {
                return this.ComparisonDurationField;
            }
            set {
                if ((object.ReferenceEquals(this.ComparisonDurationField, value) != true)) {
                    this.ComparisonDurationField = value;
                    this.RaisePropertyChanged("ComparisonDuration");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Tuple<double, double> ComparisonMedianDuration {
            get {
                return this.ComparisonMedianDurationField;
            }
            set {
                if ((object.ReferenceEquals(this.ComparisonMedianDurationField, value) != true)) {
                    this.ComparisonMedianDurationField = value;
                    this.RaisePropertyChanged("ComparisonMedianDuration");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Tuple<double, double> ComparisonTotalCost {
            get {
                return this.ComparisonTotalCostField;
            }
            set {
                if ((object.ReferenceEquals(this.ComparisonTotalCostField, value) != true)) {
                    this.ComparisonTotalCostField = value;
                    this.RaisePropertyChanged("ComparisonTotalCost");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Tuple<int, int> ComparisonTotalCount {
            get {
                return this.ComparisonTotalCountField;
            }
            set {
                if ((object.ReferenceEquals(this.ComparisonTotalCountField, value) != true)) {
                    this.ComparisonTotalCountField = value;
                    this.RaisePropertyChanged("ComparisonTotalCount");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Tuple<double, double> ComparisonTotalCountPercentage {
            get {
                return this.ComparisonTotalCountPercentageField;
            }
            set {
                if ((object.ReferenceEquals(this.ComparisonTotalCountPercentageField, value) != true)) {
                    this.ComparisonTotalCountPercentageField = value;
                    this.RaisePropertyChanged("ComparisonTotalCountPercentage");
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
        public System.Tuple<double, double> ComparisonUniqueDuration {
            get {
                return this.ComparisonUniqueDurationField;
            }
            set {
                if ((object.ReferenceEquals(this.ComparisonUniqueDurationField, value) != true)) {
                    this.ComparisonUniqueDurationField = value;
                    this.RaisePropertyChanged("ComparisonUniqueDuration");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Tuple<double, double> ComparisonUniqueMedianDuration {
            get {
                return this.ComparisonUniqueMedianDurationField;
            }
            set {
                if ((object.ReferenceEquals(this.ComparisonUniqueMedianDurationField, value) != true)) {
                    this.ComparisonUniqueMedianDurationField = value;
                    this.RaisePropertyChanged("ComparisonUniqueMedianDuration");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Tuple<double, double> ComparisonUniqueWeightedDuration {
            get {
                return this.ComparisonUniqueWeightedDurationField;
            }
            set {
                if ((object.ReferenceEquals(this.ComparisonUniqueWeightedDurationField, value) != true)) {
                    this.ComparisonUniqueWeightedDurationField = value;
                    this.RaisePropertyChanged("ComparisonUniqueWeightedDuration");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Tuple<double, double> ComparisonWeightedDuration {
            get {
                return this.ComparisonWeightedDurationField;
            }
            set {
                if ((object.ReferenceEquals(this.ComparisonWeightedDurationField, value) != true)) {
                    this.ComparisonWeightedDurationField = value;
                    this.RaisePropertyChanged("ComparisonWeightedDuration");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double Duration {
            get {
                return this.DurationField;
            }
            set {
                if ((this.DurationField.Equals(value) != true)) {
                    this.DurationField = value;
                    this.RaisePropertyChanged("Duration");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double DurationStdDeviation {
            get {
                return this.DurationStdDeviationField;
            }
            set {
                if ((this.DurationStdDeviationField.Equals(value) != true)) {
                    this.DurationStdDeviationField = value;
                    this.RaisePropertyChanged("DurationStdDeviation");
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
        public double FromEventCost {
            get {
                return this.FromEventCostField;
            }
            set {
                if ((this.FromEventCostField.Equals(value) != true)) {
                    this.FromEventCostField = value;
                    this.RaisePropertyChanged("FromEventCost");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long FromId {
            get {
                return this.FromIdField;
            }
            set {
                if ((this.FromIdField.Equals(value) != true)) {
                    this.FromIdField = value;
                    this.RaisePropertyChanged("FromId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int FromTotalCount {
            get {
                return this.FromTotalCountField;
            }
            set {
                if ((this.FromTotalCountField.Equals(value) != true)) {
                    this.FromTotalCountField = value;
                    this.RaisePropertyChanged("FromTotalCount");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int IntFlags {
            get {
                return this.IntFlagsField;
            }
            set {
                if ((this.IntFlagsField.Equals(value) != true)) {
                    this.IntFlagsField = value;
                    this.RaisePropertyChanged("IntFlags");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double MedianDuration {
            get {
                return this.MedianDurationField;
            }
            set {
                if ((this.MedianDurationField.Equals(value) != true)) {
                    this.MedianDurationField = value;
                    this.RaisePropertyChanged("MedianDuration");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Occurrence {
            get {
                return this.OccurrenceField;
            }
            set {
                if ((this.OccurrenceField.Equals(value) != true)) {
                    this.OccurrenceField = value;
                    this.RaisePropertyChanged("Occurrence");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double ToEventCost {
            get {
                return this.ToEventCostField;
            }
            set {
                if ((this.ToEventCostField.Equals(value) != true)) {
                    this.ToEventCostField = value;
                    this.RaisePropertyChanged("ToEventCost");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long ToId {
            get {
                return this.ToIdField;
            }
            set {
                if ((this.ToIdField.Equals(value) != true)) {
                    this.ToIdField = value;
                    this.RaisePropertyChanged("ToId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ToTotalCount {
            get {
                return this.ToTotalCountField;
            }
            set {
                if ((this.ToTotalCountField.Equals(value) != true)) {
                    this.ToTotalCountField = value;
                    this.RaisePropertyChanged("ToTotalCount");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double? TotalCost {
            get {
                return this.TotalCostField;
            }
            set {
                if ((this.TotalCostField.Equals(value) != true)) {
                    this.TotalCostField = value;
                    this.RaisePropertyChanged("TotalCost");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int TotalCount {
            get {
                return this.TotalCountField;
            }
            set {
                if ((this.TotalCountField.Equals(value) != true)) {
                    this.TotalCountField = value;
                    this.RaisePropertyChanged("TotalCount");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double? UniqueCost {
            get {
                return this.UniqueCostField;
            }
            set {
                if ((this.UniqueCostField.Equals(value) != true)) {
                    this.UniqueCostField = value;
                    this.RaisePropertyChanged("UniqueCost");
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
        public double UniqueDuration {
            get {
                return this.UniqueDurationField;
            }
            set {
                if ((this.UniqueDurationField.Equals(value) != true)) {
                    this.UniqueDurationField = value;
                    this.RaisePropertyChanged("UniqueDuration");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double UniqueMedianDuration {
            get {
                return this.UniqueMedianDurationField;
            }
            set {
                if ((this.UniqueMedianDurationField.Equals(value) != true)) {
                    this.UniqueMedianDurationField = value;
                    this.RaisePropertyChanged("UniqueMedianDuration");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double UniqueWeightedDuration {
            get {
                return this.UniqueWeightedDurationField;
            }
            set {
                if ((this.UniqueWeightedDurationField.Equals(value) != true)) {
                    this.UniqueWeightedDurationField = value;
                    this.RaisePropertyChanged("UniqueWeightedDuration");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double Usage {
            get {
                return this.UsageField;
            }
            set {
                if ((this.UsageField.Equals(value) != true)) {
                    this.UsageField = value;
                    this.RaisePropertyChanged("Usage");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double WeightedDuration {
            get {
                return this.WeightedDurationField;
            }
            set {
                if ((this.WeightedDurationField.Equals(value) != true)) {
                    this.WeightedDurationField = value;
                    this.RaisePropertyChanged("WeightedDuration");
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
