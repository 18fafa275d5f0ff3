namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="User", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class User : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {

        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string DescriptionField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string EMailField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string FullNameField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private User.GroupUserCollection GroupMembersField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long IdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private User.GroupUserCollection InUserGroupsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string InactiveAccountMessageField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int IntFlagsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string[] JoinToGroupTokensField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Collections.Generic.Dictionary<int, string> JoinTokensField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string LogOnMessageField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string NameField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private User.ProjectRole[] RolesField;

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
        public string EMail {
            get {
                return this.EMailField;
            }
            set {
                if ((object.ReferenceEquals(this.EMailField, value) != true)) {
                    this.EMailField = value;
                    this.RaisePropertyChanged("EMail");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FullName {
            get {
                return this.FullNameField;
            }
            set {
                if ((object.ReferenceEquals(this.FullNameField, value) != true)) {
                    this.FullNameField = value;
                    this.RaisePropertyChanged("FullName");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public User.GroupUserCollection GroupMembers {
            get {
                return this.GroupMembersField;
            }
            set {
                if ((object.ReferenceEquals(this.GroupMembersField, value) != true)) {
                    this.GroupMembersField = value;
                    this.RaisePropertyChanged("GroupMembers");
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
        public User.GroupUserCollection InUserGroups {
            get {
                return this.InUserGroupsField;
            }
            set {
                if ((object.ReferenceEquals(this.InUserGroupsField, value) != true)) {
                    this.InUserGroupsField = value;
                    this.RaisePropertyChanged("InUserGroups");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string InactiveAccountMessage {
            get {
                return this.InactiveAccountMessageField;
            }
            set {
                if ((object.ReferenceEquals(this.InactiveAccountMessageField, value) != true)) {
                    this.InactiveAccountMessageField = value;
                    this.RaisePropertyChanged("InactiveAccountMessage");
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
        public string[] JoinToGroupTokens {
            get {
                return this.JoinToGroupTokensField;
            }
            set {
                if ((object.ReferenceEquals(this.JoinToGroupTokensField, value) != true)) {
                    this.JoinToGroupTokensField = value;
                    this.RaisePropertyChanged("JoinToGroupTokens");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.Dictionary<int, string> JoinTokens {
            get {
                return this.JoinTokensField;
            }
            set {
                if ((object.ReferenceEquals(this.JoinTokensField, value) != true)) {
                    this.JoinTokensField = value;
                    this.RaisePropertyChanged("JoinTokens");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LogOnMessage {
            get {
                return this.LogOnMessageField;
            }
            set {
                if ((object.ReferenceEquals(this.LogOnMessageField, value) != true)) {
                    this.LogOnMessageField = value;
                    this.RaisePropertyChanged("LogOnMessage");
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
        public User.ProjectRole[] Roles {
            get {
                return this.RolesField;
            }
            set {
                if ((object.ReferenceEquals(this.RolesField, value) != true)) {
                    this.RolesField = value;
                    this.RaisePropertyChanged("Roles");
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
        [System.Runtime.Serialization.CollectionDataContractAttribute(Name="User.GroupUserCollection", Namespace="http://www.selvano.com/ns/", ItemName="User.GroupUser")]
        [System.SerializableAttribute()]
        public class GroupUserCollection : System.Collections.Generic.List<User.GroupUser> {
        }

        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
        [System.Runtime.Serialization.DataContractAttribute(Name="User.GroupUser", Namespace="http://www.selvano.com/ns/")]
        [System.SerializableAttribute()]
        public partial class GroupUser : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {

            [System.NonSerializedAttribute()]
            private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private int RoleIdField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private int UserIdField;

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
            public int RoleId {
                get {
                    return this.RoleIdField;
                }
                set {
                    if ((this.RoleIdField.Equals(value) != true)) {
                        this.RoleIdField = value;
                        this.RaisePropertyChanged("RoleId");
                    }
                }
            }

            [System.Runtime.Serialization.DataMemberAttribute()]
            public int UserId {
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

        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
        [System.Runtime.Serialization.DataContractAttribute(Name="User.ProjectRole", Namespace="http://www.selvano.com/ns/")]
        [System.SerializableAttribute()]
        public partial class ProjectRole : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {

            [System.NonSerializedAttribute()]
            private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private int IdField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private long ProjectIdField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private int RoleIdField;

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
            public int RoleId {
                get {
                    return this.RoleIdField;
                }
                set {
                    if ((this.RoleIdField.Equals(value) != true)) {
                        this.RoleIdField = value;
                        this.RaisePropertyChanged("RoleId");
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
}
