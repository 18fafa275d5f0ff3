namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Idea", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class Idea : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {

        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int? CreatedByUserIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime CreatedDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? FeedIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string HeaderField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int HierarchyDepthField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? IdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int IntFlagsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int IntRuntimeFlagsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int IntTypeField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int? LastModifiedByUserIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime LastModifiedDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? ModelIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? ParentIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? ProjectIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int? RelatedToObjectCreatedByUserIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime? RelatedToObjectCreatedDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? RelatedToObjectIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int? RelatedToObjectIntTypeField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string RelatedToObjectNameField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string TextField;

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
        public int? CreatedByUserId {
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
        public long? FeedId {
            get {
                return this.FeedIdField;
            }
            set {
                if ((this.FeedIdField.Equals(value) != true)) {
                    this.FeedIdField = value;
                    this.RaisePropertyChanged("FeedId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Header {
            get {
                return this.HeaderField;
            }
            set {
                if ((object.ReferenceEquals(this.HeaderField, value) != true)) {
                    this.HeaderField = value;
                    this.RaisePropertyChanged("Header");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int HierarchyDepth {
            get {
                return this.HierarchyDepthField;
            }
            set {
                if ((this.HierarchyDepthField.Equals(value) != true)) {
                    this.HierarchyDepthField = value;
                    this.RaisePropertyChanged("HierarchyDepth");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long? Id {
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
        public int IntRuntimeFlags {
            get {
                return this.IntRuntimeFlagsField;
            }
            set {
                if ((this.IntRuntimeFlagsField.Equals(value) != true)) {
                    this.IntRuntimeFlagsField = value;
                    this.RaisePropertyChanged("IntRuntimeFlags");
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
        public int? LastModifiedByUserId {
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
        public long? ModelId {
            get {
                return this.ModelIdField;
            }
            set {
                if ((this.ModelIdField.Equals(value) != true)) {
                    this.ModelIdField = value;
                    this.RaisePropertyChanged("ModelId");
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
        public long? ProjectId {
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
        public int? RelatedToObjectCreatedByUserId {
            get {
                return this.RelatedToObjectCreatedByUserIdField;
            }
            set {
                if ((this.RelatedToObjectCreatedByUserIdField.Equals(value) != true)) {
                    this.RelatedToObjectCreatedByUserIdField = value;
                    this.RaisePropertyChanged("RelatedToObjectCreatedByUserId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime? RelatedToObjectCreatedDate {
            get {
                return this.RelatedToObjectCreatedDateField;
            }
            set {
                if ((this.RelatedToObjectCreatedDateField.Equals(value) != true)) {
                    this.RelatedToObjectCreatedDateField = value;
                    this.RaisePropertyChanged("RelatedToObjectCreatedDate");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long? RelatedToObjectId {
            get {
                return this.RelatedToObjectIdField;
            }
            set {
                if ((this.RelatedToObjectIdField.Equals(value) != true)) {
                    this.RelatedToObjectIdField = value;
                    this.RaisePropertyChanged("RelatedToObjectId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int? RelatedToObjectIntType {
            get {
                return this.RelatedToObjectIntTypeField;
            }
            set {
                if ((this.RelatedToObjectIntTypeField.Equals(value) != true)) {
                    this.RelatedToObjectIntTypeField = value;
                    this.RaisePropertyChanged("RelatedToObjectIntType");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RelatedToObjectName {
            get {
                return this.RelatedToObjectNameField;
            }
            set {
                if ((object.ReferenceEquals(this.RelatedToObjectNameField, value) != true)) {
                    this.RelatedToObjectNameField = value;
                    this.RaisePropertyChanged("RelatedToObjectName");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Text {
            get {
                return this.TextField;
            }
            set {
                if ((object.ReferenceEquals(this.TextField, value) != true)) {
                    this.TextField = value;
                    this.RaisePropertyChanged("Text");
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
