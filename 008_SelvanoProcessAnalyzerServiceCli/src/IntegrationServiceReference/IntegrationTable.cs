namespace Selvano.ProcessAnalyzer.Service.Client.IntegrationServiceReference {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="IntegrationTable", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class IntegrationTable : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {

        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? ColumnsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int CreatedByUserIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime CreatedDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DescriptionField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int FlagsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long IdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? ImportsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int LastImportByUserIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime? LastImportDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int LastModifiedByUserIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime LastModifiedDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string LogField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string NameField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long ProjectIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? RowsField;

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
        public long? Columns {
            get {
                return this.ColumnsField;
            }
            set {
                if ((this.ColumnsField.Equals(value) != true)) {
                    this.ColumnsField = value;
                    this.RaisePropertyChanged("Columns");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int CreatedByUserId {
            get {
                return this.CreatedByUserIdField;
            }
            set {
                if ((this.CreatedByUserIdField.Equals(value) != true)) {
                    this.CreatedByUserIdField = value;
                    this.RaisePropertyChanged("CreatedByUserId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime CreatedDate {
            get {
                return this.CreatedDateField;
            }
            set {
                if ((this.CreatedDateField.Equals(value) != true)) {
                    this.CreatedDateField = value;
                    this.RaisePropertyChanged("CreatedDate");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Description {
            get {
                return this.DescriptionField;
            }
            set {
                if ((object.ReferenceEquals(this.DescriptionField, value) != true)) {
                    this.DescriptionField = value;
                    this.RaisePropertyChanged("Description");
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
        public long Id {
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
        public long? Imports {
            get {
                return this.ImportsField;
            }
            set {
                if ((this.ImportsField.Equals(value) != true)) {
                    this.ImportsField = value;
                    this.RaisePropertyChanged("Imports");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int LastImportByUserId {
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
        public int LastModifiedByUserId {
            get {
                return this.LastModifiedByUserIdField;
            }
            set {
                if ((this.LastModifiedByUserIdField.Equals(value) != true)) {
                    this.LastModifiedByUserIdField = value;
                    this.RaisePropertyChanged("LastModifiedByUserId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime LastModifiedDate {
            get {
                return this.LastModifiedDateField;
            }
            set {
                if ((this.LastModifiedDateField.Equals(value) != true)) {
                    this.LastModifiedDateField = value;
                    this.RaisePropertyChanged("LastModifiedDate");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Log {
            get {
                return this.LogField;
            }
            set {
                if ((object.ReferenceEquals(this.LogField, value) != true)) {
                    this.LogField = value;
                    this.RaisePropertyChanged("Log");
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
        public long ProjectId {
            get {
                return this.ProjectIdField;
            }
            set {
                if ((this.ProjectIdField.Equals(value) != true)) {
                    this.ProjectIdField = value;
                    this.RaisePropertyChanged("ProjectId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long? Rows {
            get {
                return this.RowsField;
            }
            set {
                if ((this.RowsField.Equals(value) != true)) {
                    this.RowsField = value;
                    this.RaisePropertyChanged("Rows");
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
