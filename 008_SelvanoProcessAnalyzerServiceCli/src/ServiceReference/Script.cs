namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Script", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class Script : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {

        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int? CreatedByUserIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime? CreatedDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DescriptionField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Guid? GlobalIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string GroupField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? IdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Script.InputParameter[] InputParametersField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int IntFlagsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Script.ScriptLanguage LanguageField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int? LastModifiedByUserIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime? LastModifiedDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Script.LogEntry[] LogField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? ModelIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? ProjectIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ScriptTextField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int ScriptingVersionField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string SupportUrlField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string TagsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string TitleField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? UserIdField;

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
        public System.DateTime? CreatedDate {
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
        public System.Guid? GlobalId {
            get {
                return this.GlobalIdField;
            }
            set {
                if ((this.GlobalIdField.Equals(value) != true)) {
                    this.GlobalIdField = value;
                    this.RaisePropertyChanged("GlobalId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Group {
            get {
                return this.GroupField;
            }
            set {
                if ((object.ReferenceEquals(this.GroupField, value) != true)) {
                    this.GroupField = value;
                    this.RaisePropertyChanged("Group");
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
        public Script.InputParameter[] InputParameters {
            get {
                return this.InputParametersField;
            }
            set {
                if ((object.ReferenceEquals(this.InputParametersField, value) != true)) {
                    this.InputParametersField = value;
                    this.RaisePropertyChanged("InputParameters");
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
        public Script.ScriptLanguage Language {
            get {
                return this.LanguageField;
            }
            set {
                if ((this.LanguageField.Equals(value) != true)) {
                    this.LanguageField = value;
                    this.RaisePropertyChanged("Language");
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
        public System.DateTime? LastModifiedDate {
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
        public Script.LogEntry[] Log {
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
        public string ScriptText {
            get {
                return this.ScriptTextField;
            }
            set {
                if ((object.ReferenceEquals(this.ScriptTextField, value) != true)) {
                    this.ScriptTextField = value;
                    this.RaisePropertyChanged("ScriptText");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int ScriptingVersion {
            get {
                return this.ScriptingVersionField;
            }
            set {
                if ((this.ScriptingVersionField.Equals(value) != true)) {
                    this.ScriptingVersionField = value;
                    this.RaisePropertyChanged("ScriptingVersion");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SupportUrl {
            get {
                return this.SupportUrlField;
            }
            set {
                if ((object.ReferenceEquals(this.SupportUrlField, value) != true)) {
                    this.SupportUrlField = value;
                    this.RaisePropertyChanged("SupportUrl");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Tags {
            get {
                return this.TagsField;
            }
            set {
                if ((object.ReferenceEquals(this.TagsField, value) != true)) {
                    this.TagsField = value;
                    this.RaisePropertyChanged("Tags");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Title {
            get {
                return this.TitleField;
            }
            set {
                if ((object.ReferenceEquals(this.TitleField, value) != true)) {
                    this.TitleField = value;
                    this.RaisePropertyChanged("Title");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long? UserId {
            get {
                return this.UserIdField;
            }
            set {
                if ((this.UserIdField.Equals(value) != true)) {
                    this.UserIdField = value;
                    this.RaisePropertyChanged("UserId");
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

        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
        [System.Runtime.Serialization.DataContractAttribute(Name="Script.InputParameter", Namespace="http://www.selvano.com/ns/")]
        [System.SerializableAttribute()]
        public partial class InputParameter : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {

            [System.NonSerializedAttribute()]
            private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private string DescriptionField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private long? IdField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private int IntFlagsField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private int IntTypeField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private string NameField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private long? ScriptIdField;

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
            public long? ScriptId {
                get {
                    return this.ScriptIdField;
                }
                set {
                    if ((this.ScriptIdField.Equals(value) != true)) {
                        this.ScriptIdField = value;
                        this.RaisePropertyChanged("ScriptId");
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

        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
        [System.Runtime.Serialization.DataContractAttribute(Name="Script.LogEntry", Namespace="http://www.selvano.com/ns/")]
        [System.SerializableAttribute()]
        public partial class LogEntry : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {

            [System.NonSerializedAttribute()]
            private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private string AdditionalDataField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private System.DateTime? EndTimeField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private long? IdField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private int IntFlagsField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private int IntTypeField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private string LogField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private string ResultField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private long? ScriptIdField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private System.DateTime? StartTimeField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private int? UserIdField;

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
            public string AdditionalData {
                get {
                    return this.AdditionalDataField;
                }
                set {
                    if ((object.ReferenceEquals(this.AdditionalDataField, value) != true)) {
                        this.AdditionalDataField = value;
                        this.RaisePropertyChanged("AdditionalData");
                    }
                }
            }

            [System.Runtime.Serialization.DataMemberAttribute()]
            public System.DateTime? EndTime {
                get {
                    return this.EndTimeField;
                }
                set {
                    if ((this.EndTimeField.Equals(value) != true)) {
                        this.EndTimeField = value;
                        this.RaisePropertyChanged("EndTime");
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
            public string Result {
                get {
                    return this.ResultField;
                }
                set {
                    if ((object.ReferenceEquals(this.ResultField, value) != true)) {
                        this.ResultField = value;
                        this.RaisePropertyChanged("Result");
                    }
                }
            }

            [System.Runtime.Serialization.DataMemberAttribute()]
            public long? ScriptId {
                get {
                    return this.ScriptIdField;
                }
                set {
                    if ((this.ScriptIdField.Equals(value) != true)) {
                        this.ScriptIdField = value;
                        this.RaisePropertyChanged("ScriptId");
                    }
                }
            }

            [System.Runtime.Serialization.DataMemberAttribute()]
            public System.DateTime? StartTime {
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

            [System.Runtime.Serialization.DataMemberAttribute()]
            public int? UserId {
                get {
                    return this.UserIdField;
                }
                set {
                    if ((this.UserIdField.Equals(value) != true)) {
                        this.UserIdField = value;
                        this.RaisePropertyChanged("UserId");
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

        [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
        [System.Runtime.Serialization.DataContractAttribute(Name="Script.ScriptLanguage", Namespace="http://www.selvano.com/ns/")]
        public enum ScriptLanguage : int {
            
            [System.Runtime.Serialization.EnumMemberAttribute()]
            SQL = 0,
            
            [System.Runtime.Serialization.EnumMemberAttribute()]
            Expression = 1,
        }
    }
}
