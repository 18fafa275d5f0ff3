namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Model", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class Model : GenericModel {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ConfigurationJsonField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int FlagsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int IntTypeField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int? LastImportByUserIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime? LastImportDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ReplacedByModelField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? ReplacedByModelIdField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ConfigurationJson {
            get {
                return this.ConfigurationJsonField;
            }
            set {
                if ((object.ReferenceEquals(this.ConfigurationJsonField, value) != true)) {
                    this.ConfigurationJsonField = value;
                    this.RaisePropertyChanged("ConfigurationJson");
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
        public int IntType {
            get {
                return this.IntTypeField;
            }
            set {
                if ((this.IntTypeField.Equals(value) != true)) {
                    this.IntTypeField = value;
                    this.RaisePropertyChanged("IntType");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int? LastImportByUserId {
            get {
                return this.LastImportByUserIdField;
            }
            set {
                if ((this.LastImportByUserIdField.Equals(value) != true)) {
                    this.LastImportByUserIdField = value;
                    this.RaisePropertyChanged("LastImportByUserId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime? LastImportDate {
            get {
                return this.LastImportDateField;
            }
            set {
                if ((this.LastImportDateField.Equals(value) != true)) {
                    this.LastImportDateField = value;
                    this.RaisePropertyChanged("LastImportDate");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ReplacedByModel {
            get {
                return this.ReplacedByModelField;
            }
            set {
                if ((object.ReferenceEquals(this.ReplacedByModelField, value) != true)) {
                    this.ReplacedByModelField = value;
                    this.RaisePropertyChanged("ReplacedByModel");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long? ReplacedByModelId {
            get {
                return this.ReplacedByModelIdField;
            }
            set {
                if ((this.ReplacedByModelIdField.Equals(value) != true)) {
                    this.ReplacedByModelIdField = value;
                    this.RaisePropertyChanged("ReplacedByModelId");
                }
            }
        }
    }
}
