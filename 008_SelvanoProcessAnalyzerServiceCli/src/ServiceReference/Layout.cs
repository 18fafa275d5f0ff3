namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Layout", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class Layout : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {

        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private RectangleF ExtentsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Shape[] ShapesField;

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
        public RectangleF Extents {
            get {
                return this.ExtentsField;
            }
            set {
                if ((this.ExtentsField.Equals(value) != true)) {
                    this.ExtentsField = value;
                    this.RaisePropertyChanged("Extents");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Shape[] Shapes {
            get {
                return this.ShapesField;
            }
            set {
                if ((object.ReferenceEquals(this.ShapesField, value) != true)) {
                    this.ShapesField = value;
                    this.RaisePropertyChanged("Shapes");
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
    [System.Runtime.Serialization.DataContractAttribute(Name="Shape", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(TextBox))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ActivityBox))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Connector))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(StraightConnector))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(CurvedConnector))]
    public partial class Shape : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {

        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Shape[] ChildShapesField;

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
        public Shape[] ChildShapes {
            get {
                return this.ChildShapesField;
            }
            set {
                if ((object.ReferenceEquals(this.ChildShapesField, value) != true)) {
                    this.ChildShapesField = value;
                    this.RaisePropertyChanged("ChildShapes");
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
    [System.Runtime.Serialization.DataContractAttribute(Name="TextBox", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class TextBox : Shape {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private StringAlignment AlignmentField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Color BackgroundColorField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private float FontSizeField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Color ForegroundColorField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private float LineWeightField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private RectangleF RectangleField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string TextField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long VAlignmentField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public StringAlignment Alignment {
            get {
                return this.AlignmentField;
            }
            set {
                if ((this.AlignmentField.Equals(value) != true)) {
                    this.AlignmentField = value;
                    this.RaisePropertyChanged("Alignment");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Color BackgroundColor {
            get {
                return this.BackgroundColorField;
            }
            set {
                if ((this.BackgroundColorField.Equals(value) != true)) {
                    this.BackgroundColorField = value;
                    this.RaisePropertyChanged("BackgroundColor");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public float FontSize {
            get {
                return this.FontSizeField;
            }
            set {
                if ((this.FontSizeField.Equals(value) != true)) {
                    this.FontSizeField = value;
                    this.RaisePropertyChanged("FontSize");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Color ForegroundColor {
            get {
                return this.ForegroundColorField;
            }
            set {
                if ((this.ForegroundColorField.Equals(value) != true)) {
                    this.ForegroundColorField = value;
                    this.RaisePropertyChanged("ForegroundColor");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public float LineWeight {
            get {
                return this.LineWeightField;
            }
            set {
                if ((this.LineWeightField.Equals(value) != true)) {
                    this.LineWeightField = value;
                    this.RaisePropertyChanged("LineWeight");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public RectangleF Rectangle {
            get {
                return this.RectangleField;
            }
            set {
                if ((this.RectangleField.Equals(value) != true)) {
                    this.RectangleField = value;
                    this.RaisePropertyChanged("Rectangle");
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

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long VAlignment {
            get {
                return this.VAlignmentField;
            }
            set {
                if ((this.VAlignmentField.Equals(value) != true)) {
                    this.VAlignmentField = value;
                    this.RaisePropertyChanged("VAlignment");
                }
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ActivityBox", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class ActivityBox : TextBox {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long IdField;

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
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Connector", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class Connector : Shape {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Color ForegroundColorField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long FromIdField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private float LineWeightField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private long ToIdField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Color ForegroundColor {
            get {
                return this.ForegroundColorField;
            }
            set {
                if ((this.ForegroundColorField.Equals(value) != true)) {
                    this.ForegroundColorField = value;
                    this.RaisePropertyChanged("ForegroundColor");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long FromId {
            get {
                return this.FromIdField;
            }
            set {
                if ((this.FromIdField.Equals(value) != true)) {
                    this.FromIdField = value;
                    this.RaisePropertyChanged("FromId");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public float LineWeight {
            get {
                return this.LineWeightField;
            }
            set {
                if ((this.LineWeightField.Equals(value) != true)) {
                    this.LineWeightField = value;
                    this.RaisePropertyChanged("LineWeight");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public long ToId {
            get {
                return this.ToIdField;
            }
            set {
                if ((this.ToIdField.Equals(value) != true)) {
                    this.ToIdField = value;
                    this.RaisePropertyChanged("ToId");
                }
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="StraightConnector", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class StraightConnector : Connector {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private PointF FromField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private PointF ToField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public PointF From {
            get {
                return this.FromField;
            }
            set {
                if ((this.FromField.Equals(value) != true)) {
                    this.FromField = value;
                    this.RaisePropertyChanged("From");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public PointF To {
            get {
                return this.ToField;
            }
            set {
                if ((this.ToField.Equals(value) != true)) {
                    this.ToField = value;
                    this.RaisePropertyChanged("To");
                }
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="CurvedConnector", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class CurvedConnector : Connector {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private PointF[] PointsField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public PointF[] Points {
            get {
                return this.PointsField;
            }
            set {
                if ((object.ReferenceEquals(this.PointsField, value) != true)) {
                    this.PointsField = value;
                    this.RaisePropertyChanged("Points");
                }
            }
        }
    }
}
