namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Role", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class Role : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {

        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int IdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int IntFlagsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? MaxNModelCaseAttributesField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? MaxNModelEventAttributesField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? MaxNModelEventsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? MaxNModelsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string NameField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int[] PermissionsField;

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
        public int Id {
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
        public long? MaxNModelCaseAttributes {
            get {
                return this.MaxNModelCaseAttributesField;
            }
            set {
                if ((this.MaxNModelCaseAttributesField.Equals(value) != true)) {
                    this.MaxNModelCaseAttributesField = value;
                    this.RaisePropertyChanged("MaxNModelCaseAttributes");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long? MaxNModelEventAttributes {
            get {
                return this.MaxNModelEventAttributesField;
            }
            set {
                if ((this.MaxNModelEventAttributesField.Equals(value) != true)) {
                    this.MaxNModelEventAttributesField = value;
                    this.RaisePropertyChanged("MaxNModelEventAttributes");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long? MaxNModelEvents {
            get {
                return this.MaxNModelEventsField;
            }
            set {
                if ((this.MaxNModelEventsField.Equals(value) != true)) {
                    this.MaxNModelEventsField = value;
                    this.RaisePropertyChanged("MaxNModelEvents");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long? MaxNModels {
            get {
                return this.MaxNModelsField;
            }
            set {
                if ((this.MaxNModelsField.Equals(value) != true)) {
                    this.MaxNModelsField = value;
                    this.RaisePropertyChanged("MaxNModels");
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
        public int[] Permissions {
            get {
                return this.PermissionsField;
            }
            set {
                if ((object.ReferenceEquals(this.PermissionsField, value) != true)) {
                    this.PermissionsField = value;
                    this.RaisePropertyChanged("Permissions");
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
