namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="View", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class View : GenericModel {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private bool AreFiltersUpToDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long CaseSampleSizeField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int FlagsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int IntRecalculationModeField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime? LastRecalculationDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int NFilterRulesField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? ParentIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Selvano.Utils.PublishMode PublishModeField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string RulesJsonField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool AreFiltersUpToDate {
            get {
                return this.AreFiltersUpToDateField;
            }
            set {
                if ((this.AreFiltersUpToDateField.Equals(value) != true)) {
                    this.AreFiltersUpToDateField = value;
                    this.RaisePropertyChanged("AreFiltersUpToDate");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long CaseSampleSize {
            get {
                return this.CaseSampleSizeField;
            }
            set {
                if ((this.CaseSampleSizeField.Equals(value) != true)) {
                    this.CaseSampleSizeField = value;
                    this.RaisePropertyChanged("CaseSampleSize");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Flags {
            get {
                return this.FlagsField;
            }
            set {
                if ((this.FlagsField.Equals(value) != true)) {
                    this.FlagsField = value;
                    this.RaisePropertyChanged("Flags");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int IntRecalculationMode {
            get {
                return this.IntRecalculationModeField;
            }
            set {
                if ((this.IntRecalculationModeField.Equals(value) != true)) {
                    this.IntRecalculationModeField = value;
                    this.RaisePropertyChanged("IntRecalculationMode");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime? LastRecalculationDate {
            get {
                return this.LastRecalculationDateField;
            }
            set {
                if ((this.LastRecalculationDateField.Equals(value) != true)) {
                    this.LastRecalculationDateField = value;
                    this.RaisePropertyChanged("LastRecalculationDate");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int NFilterRules {
            get {
                return this.NFilterRulesField;
            }
            set {
                if ((this.NFilterRulesField.Equals(value) != true)) {
                    this.NFilterRulesField = value;
                    this.RaisePropertyChanged("NFilterRules");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long? ParentId {
            get {
                return this.ParentIdField;
            }
            set {
                if ((this.ParentIdField.Equals(value) != true)) {
                    this.ParentIdField = value;
                    this.RaisePropertyChanged("ParentId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Selvano.Utils.PublishMode PublishMode {
            get {
                return this.PublishModeField;
            }
            set {
                if ((this.PublishModeField.Equals(value) != true)) {
                    this.PublishModeField = value;
                    this.RaisePropertyChanged("PublishMode");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RulesJson {
            get {
                return this.RulesJsonField;
            }
            set {
                if ((object.ReferenceEquals(this.RulesJsonField, value) != true)) {
                    this.RulesJsonField = value;
                    this.RaisePropertyChanged("RulesJson");
                }
            }
        }
    }
}
