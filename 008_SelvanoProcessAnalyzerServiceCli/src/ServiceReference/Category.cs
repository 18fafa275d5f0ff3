namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.SerializableAttribute()]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.Runtime.Serialization.DataContractAttribute(Name="Category", Namespace="http://www.selvano.com/ns/")]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Tuple<long, long>))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Tuple<double, double>))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Tuple<int, int>))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Tuple<ScriptParameterError, Script.InputParameter>[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Tuple<ScriptParameterError, Script.InputParameter>))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.ExtraAttributeType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.PublishMode))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.ClientSideOperationType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.VersionType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.QuotaExceeded.Type))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.PermissionType[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.PermissionType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ScriptParameterError))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ModelType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<string, string>))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(string[][]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(string[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(object[][]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(object[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(long[][]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(long[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<long, string>))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<int, string>))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(int[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<long, Selvano.Utils.PermissionType[]>))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(System.Collections.Generic.Dictionary<long, System.Nullable<long>>))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(RectangleF))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(StringAlignment))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Color))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(PointF))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(PointF[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(AnalysisType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ProcessAnalysisType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ViewFilterType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.Translator))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(GenericAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(GenericAnalysis[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Model))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(GenericModel))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(BaseObject))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(BaseObject.ExtraAttribute[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(BaseObject.ExtraAttribute))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(AttributeType[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(AttributeType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Activity[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Activity))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(AttributeValueStatistics[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(AttributeValueStatistics))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Report[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Report))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(View[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(View))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FilterRule[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FilterRule))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(PayloadObject))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.ModelViewId))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.ProjectIdContainer))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.ObjectCounts))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EventAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(AnalysisRowData))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.SimpleDataTable))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(SimpleDataTableColumnCollection))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.SimpleDataTable.Column))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.ColumnSortMode))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(CaseAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(IntegrationTableAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(OperationLogAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(GraphAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Layout))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Shape[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Shape))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Transition[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Transition))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(DurationAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Duration[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Duration))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ProfilingAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Category[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(VariationAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(VariationChartAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(VariationCore[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(VariationCore))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EventTypeAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EventTypeChartAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(UserRightAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(InfluencerAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ProcessAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ModelAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(IntegrationTable[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(IntegrationTable))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.ObjectIdName[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.ObjectIdName))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Model[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Project[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Project))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Script[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Script))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Script.InputParameter[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Script.InputParameter))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Script.LogEntry[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Script.LogEntry))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(User[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(User))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(User.GroupUserCollection))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(User.GroupUser))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(User.ProjectRole[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(User.ProjectRole))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(PathAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FlowAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EventAttributeType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(CaseAttributeType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EventType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Flow))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Variation))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ActivityCount[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ActivityCount))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Role))]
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
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(UserPermission))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(TextBox))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ActivityBox))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Connector))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(StraightConnector))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(CurvedConnector))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(OperationStatus))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.ProjectTableId))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EtlAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.ErrorContext))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.StreamResult[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.StreamResult))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EtlReportAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EtlReportIdContainer))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.PasqlError))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.CalculationError))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EventObject))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.TimeOutException))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.ClientSideExecution))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ModelReportAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ProjectReportAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(DataTableReportAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ScriptReportAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(IncludeCaseAttributesExpression))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ExcludeCaseAttributesExpression))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(IncludeEventAttributesExpression))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ExcludeEventAttributesExpression))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.TimeGroup.GroupCounts))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FilterReportAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(FilterRuleReportAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ScriptLogReportAnalysis))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.InvalidSession))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.SessionExpired))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.AuthenticationFailed))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.UnsupportedClientType))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.UnsupportedClientVersion))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.DataSourceUnavailable))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.UnsupportedOperation))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.IncompatibleClientVersion))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.RemoteAuthenticationTypes.SessionAuthenticationResult))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.RemoteAuthenticationTypes.SessionStatusResult))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.OperationAborted))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.UnauthorizedAccess))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.UserInputErrorOperation))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(EventObject[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.QuotaExceeded))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.SapError))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(ModelDataExport))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.OperationProgress))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Role[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(OperationStatus[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.ModelViewId[]))]
    [System.Runtime.Serialization.KnownTypeAttribute(typeof(Selvano.Utils.CacheStatus))]
    public partial class Category : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private int CountField;
        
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
        public int Count {
            get {
                return this.CountField;
            }
            set {
                if ((this.CountField.Equals(value) != true)) {
                    this.CountField = value;
                    this.RaisePropertyChanged("Count");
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
