namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="PayloadObject", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FilterRule))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(IncludeEventTypesExpression))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ExcludeEventTypesExpression))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(IncludeCasesExpression))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ExcludeCasesExpression))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(IncludeVariationsExpression))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ExcludeVariationsExpression))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SetHiddenExpression))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ClearFiltersExpression))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(UnionExpression))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(IntersectionExpression))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(NegationExpression))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(IncludeCaseAttributesExpression))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ExcludeCaseAttributesExpression))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(IncludeEventAttributesExpression))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ExcludeEventAttributesExpression))]
    public partial class PayloadObject : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {

        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Collections.Generic.Dictionary<string, string> PayloadField;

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
        public System.Collections.Generic.Dictionary<string, string> Payload {
            get {
                return this.PayloadField;
            }
            set {
                if ((object.ReferenceEquals(this.PayloadField, value) != true)) {
                    this.PayloadField = value;
                    this.RaisePropertyChanged("Payload");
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
    [System.Runtime.Serialization.DataContractAttribute(Name="FilterRule", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class FilterRule : PayloadObject {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private FilterRule[] ChildrenField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int CreatedByUserIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime CreatedDateField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? IdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? InheritedFromIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? InheritedFromViewIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int IntFlagsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int IntTypeField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Selvano.Utils.ModelViewId ModelViewIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int? OrderField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? ParentIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Collections.Generic.Dictionary<string, string> SettingsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int? SourceAnalysisTypeField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int VersionField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public FilterRule[] Children {
            get {
                return this.ChildrenField;
            }
            set {
                if ((object.ReferenceEquals(this.ChildrenField, value) != true)) {
                    this.ChildrenField = value;
                    this.RaisePropertyChanged("Children");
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
        public long? InheritedFromId {
            get {
                return this.InheritedFromIdField;
            }
            set {
                if ((this.InheritedFromIdField.Equals(value) != true)) {
                    this.InheritedFromIdField = value;
                    this.RaisePropertyChanged("InheritedFromId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long? InheritedFromViewId {
            get {
                return this.InheritedFromViewIdField;
            }
            set {
                if ((this.InheritedFromViewIdField.Equals(value) != true)) {
                    this.InheritedFromViewIdField = value;
                    this.RaisePropertyChanged("InheritedFromViewId");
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
        public Selvano.Utils.ModelViewId ModelViewId {
            get {
                return this.ModelViewIdField;
            }
            set {
                if ((object.ReferenceEquals(this.ModelViewIdField, value) != true)) {
                    this.ModelViewIdField = value;
                    this.RaisePropertyChanged("ModelViewId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int? Order {
            get {
                return this.OrderField;
            }
            set {
                if ((this.OrderField.Equals(value) != true)) {
                    this.OrderField = value;
                    this.RaisePropertyChanged("Order");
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
        public System.Collections.Generic.Dictionary<string, string> Settings {
            get {
                return this.SettingsField;
            }
            set {
                if ((object.ReferenceEquals(this.SettingsField, value) != true)) {
                    this.SettingsField = value;
                    this.RaisePropertyChanged("Settings");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int? SourceAnalysisType {
            get {
                return this.SourceAnalysisTypeField;
            }
            set {
                if ((this.SourceAnalysisTypeField.Equals(value) != true)) {
                    this.SourceAnalysisTypeField = value;
                    this.RaisePropertyChanged("SourceAnalysisType");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Version {
            get {
                return this.VersionField;
            }
            set {
                if ((this.VersionField.Equals(value) != true)) {
                    this.VersionField = value;
                    this.RaisePropertyChanged("Version");
                }
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="IncludeEventTypesExpression", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class IncludeEventTypesExpression : FilterRule {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ExcludeEventTypesExpression", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class ExcludeEventTypesExpression : FilterRule {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="IncludeCasesExpression", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class IncludeCasesExpression : FilterRule {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ExcludeCasesExpression", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class ExcludeCasesExpression : FilterRule {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="IncludeVariationsExpression", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class IncludeVariationsExpression : FilterRule {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ExcludeVariationsExpression", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class ExcludeVariationsExpression : FilterRule {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="SetHiddenExpression", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class SetHiddenExpression : FilterRule {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ClearFiltersExpression", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class ClearFiltersExpression : FilterRule {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="UnionExpression", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class UnionExpression : FilterRule {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="IntersectionExpression", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class IntersectionExpression : FilterRule {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="NegationExpression", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class NegationExpression : FilterRule {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="IncludeCaseAttributesExpression", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class IncludeCaseAttributesExpression : FilterRule {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ExcludeCaseAttributesExpression", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class ExcludeCaseAttributesExpression : FilterRule {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="IncludeEventAttributesExpression", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class IncludeEventAttributesExpression : FilterRule {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ExcludeEventAttributesExpression", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class ExcludeEventAttributesExpression : FilterRule {
    }
}
