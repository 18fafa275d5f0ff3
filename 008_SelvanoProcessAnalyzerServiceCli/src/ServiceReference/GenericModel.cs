namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="GenericModel", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class GenericModel : BaseObject {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int CreatedByUserIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime CreatedDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? DefaultViewIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int? DeletedByUserIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime? DeletedDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DescriptionField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int LastModifiedByUserIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime LastModifiedDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long NAnalysesField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? NCaseAttributesField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? NCasesField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? NEventAttributesField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? NEventTypesField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? NEventsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long NModelsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long NViewsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string NameField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? ParentProjectIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long ProjectIdField;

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
        public long? DefaultViewId {
            get {
                return this.DefaultViewIdField;
            }
            set {
                if ((this.DefaultViewIdField.Equals(value) != true)) {
                    this.DefaultViewIdField = value;
                    this.RaisePropertyChanged("DefaultViewId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int? DeletedByUserId {
            get {
                return this.DeletedByUserIdField;
            }
            set {
                if ((this.DeletedByUserIdField.Equals(value) != true)) {
                    this.DeletedByUserIdField = value;
                    this.RaisePropertyChanged("DeletedByUserId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime? DeletedDate {
            get {
                return this.DeletedDateField;
            }
            set {
                if ((this.DeletedDateField.Equals(value) != true)) {
                    this.DeletedDateField = value;
                    this.RaisePropertyChanged("DeletedDate");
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
        public long NAnalyses {
            get {
                return this.NAnalysesField;
            }
            set {
                if ((this.NAnalysesField.Equals(value) != true)) {
                    this.NAnalysesField = value;
                    this.RaisePropertyChanged("NAnalyses");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long? NCaseAttributes {
            get {
                return this.NCaseAttributesField;
            }
            set {
                if ((this.NCaseAttributesField.Equals(value) != true)) {
                    this.NCaseAttributesField = value;
                    this.RaisePropertyChanged("NCaseAttributes");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long? NCases {
            get {
                return this.NCasesField;
            }
            set {
                if ((this.NCasesField.Equals(value) != true)) {
                    this.NCasesField = value;
                    this.RaisePropertyChanged("NCases");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long? NEventAttributes {
            get {
                return this.NEventAttributesField;
            }
            set {
                if ((this.NEventAttributesField.Equals(value) != true)) {
                    this.NEventAttributesField = value;
                    this.RaisePropertyChanged("NEventAttributes");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long? NEventTypes {
            get {
                return this.NEventTypesField;
            }
            set {
                if ((this.NEventTypesField.Equals(value) != true)) {
                    this.NEventTypesField = value;
                    this.RaisePropertyChanged("NEventTypes");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long? NEvents {
            get {
                return this.NEventsField;
            }
            set {
                if ((this.NEventsField.Equals(value) != true)) {
                    this.NEventsField = value;
                    this.RaisePropertyChanged("NEvents");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long NModels {
            get {
                return this.NModelsField;
            }
            set {
                if ((this.NModelsField.Equals(value) != true)) {
                    this.NModelsField = value;
                    this.RaisePropertyChanged("NModels");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long NViews {
            get {
                return this.NViewsField;
            }
            set {
                if ((this.NViewsField.Equals(value) != true)) {
                    this.NViewsField = value;
                    this.RaisePropertyChanged("NViews");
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
        public long? ParentProjectId {
            get {
                return this.ParentProjectIdField;
            }
            set {
                if ((this.ParentProjectIdField.Equals(value) != true)) {
                    this.ParentProjectIdField = value;
                    this.RaisePropertyChanged("ParentProjectId");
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
    }
}
