namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="BaseObject", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Activity))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EventType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EventObject))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(GenericModel))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Model))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(View))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Project))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(VariationCore))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Variation))]
    public partial class BaseObject : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {

        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long IdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long? ModelIdField;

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

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        [System.Diagnostics.DebuggerStepThroughAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
        [System.Runtime.Serialization.DataContractAttribute(Name="BaseObject.ExtraAttribute", Namespace="http://www.selvano.com/ns/")]
        [System.SerializableAttribute()]
        public partial class ExtraAttribute : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {

            [System.NonSerializedAttribute()]
            private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private long AttributeTypeIdField;

            [System.Runtime.Serialization.OptionalFieldAttribute()]
            private object ValueField;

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
            public long AttributeTypeId {
                get {
                    return this.AttributeTypeIdField;
                }
                set {
                    if ((this.AttributeTypeIdField.Equals(value) != true)) {
                        this.AttributeTypeIdField = value;
                        this.RaisePropertyChanged("AttributeTypeId");
                    }
                }
            }

            [System.Runtime.Serialization.DataMemberAttribute()]
            public object Value {
                get {
                    return this.ValueField;
                }
                set {
                    if ((object.ReferenceEquals(this.ValueField, value) != true)) {
                        this.ValueField = value;
                        this.RaisePropertyChanged("Value");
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
