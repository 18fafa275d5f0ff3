namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="CaseAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class CaseAnalysis : AnalysisRowData {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="IntegrationTableAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class IntegrationTableAnalysis : AnalysisRowData {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="OperationLogAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class OperationLogAnalysis : AnalysisRowData {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="VariationAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class VariationAnalysis : AnalysisRowData {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="EventTypeAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class EventTypeAnalysis : AnalysisRowData {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="UserRightAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class UserRightAnalysis : AnalysisRowData {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="InfluencerAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class InfluencerAnalysis : AnalysisRowData {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="FlowAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class FlowAnalysis : AnalysisRowData {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="EtlReportAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class EtlReportAnalysis : AnalysisRowData {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ModelReportAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class ModelReportAnalysis : AnalysisRowData {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ProjectReportAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class ProjectReportAnalysis : AnalysisRowData {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DataTableReportAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class DataTableReportAnalysis : AnalysisRowData {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ScriptReportAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class ScriptReportAnalysis : AnalysisRowData {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="FilterReportAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class FilterReportAnalysis : AnalysisRowData {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="FilterRuleReportAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class FilterRuleReportAnalysis : AnalysisRowData {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ScriptLogReportAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class ScriptLogReportAnalysis : AnalysisRowData {
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="GraphAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class GraphAnalysis : GenericAnalysis {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Activity[] ActivitiesByStartCountField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Layout LayoutField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Transition[] TransitionsField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Activity[] ActivitiesByStartCount {
            get {
                return this.ActivitiesByStartCountField;
            }
            set {
                if ((object.ReferenceEquals(this.ActivitiesByStartCountField, value) != true)) {
                    this.ActivitiesByStartCountField = value;
                    this.RaisePropertyChanged("ActivitiesByStartCount");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Layout Layout {
            get {
                return this.LayoutField;
            }
            set {
                if ((object.ReferenceEquals(this.LayoutField, value) != true)) {
                    this.LayoutField = value;
                    this.RaisePropertyChanged("Layout");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Transition[] Transitions {
            get {
                return this.TransitionsField;
            }
            set {
                if ((object.ReferenceEquals(this.TransitionsField, value) != true)) {
                    this.TransitionsField = value;
                    this.RaisePropertyChanged("Transitions");
                }
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ProcessAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class ProcessAnalysis : GraphAnalysis {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double AverageDurationField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double DurationStdDeviationField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double MedianDurationField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double AverageDuration {
            get {
                return this.AverageDurationField;
            }
            set {
                if ((this.AverageDurationField.Equals(value) != true)) {
                    this.AverageDurationField = value;
                    this.RaisePropertyChanged("AverageDuration");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double DurationStdDeviation {
            get {
                return this.DurationStdDeviationField;
            }
            set {
                if ((this.DurationStdDeviationField.Equals(value) != true)) {
                    this.DurationStdDeviationField = value;
                    this.RaisePropertyChanged("DurationStdDeviation");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double MedianDuration {
            get {
                return this.MedianDurationField;
            }
            set {
                if ((this.MedianDurationField.Equals(value) != true)) {
                    this.MedianDurationField = value;
                    this.RaisePropertyChanged("MedianDuration");
                }
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="PathAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class PathAnalysis : GraphAnalysis {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Activity RootActivityField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Activity RootActivity {
            get {
                return this.RootActivityField;
            }
            set {
                if ((object.ReferenceEquals(this.RootActivityField, value) != true)) {
                    this.RootActivityField = value;
                    this.RaisePropertyChanged("RootActivity");
                }
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="DurationAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class DurationAnalysis : GenericAnalysis {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double AverageDurationField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double DurationStdDeviationField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Duration[] DurationsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double MedianDurationField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double AverageDuration {
            get {
                return this.AverageDurationField;
            }
            set {
                if ((this.AverageDurationField.Equals(value) != true)) {
                    this.AverageDurationField = value;
                    this.RaisePropertyChanged("AverageDuration");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double DurationStdDeviation {
            get {
                return this.DurationStdDeviationField;
            }
            set {
                if ((this.DurationStdDeviationField.Equals(value) != true)) {
                    this.DurationStdDeviationField = value;
                    this.RaisePropertyChanged("DurationStdDeviation");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Duration[] Durations {
            get {
                return this.DurationsField;
            }
            set {
                if ((object.ReferenceEquals(this.DurationsField, value) != true)) {
                    this.DurationsField = value;
                    this.RaisePropertyChanged("Durations");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double MedianDuration {
            get {
                return this.MedianDurationField;
            }
            set {
                if ((this.MedianDurationField.Equals(value) != true)) {
                    this.MedianDurationField = value;
                    this.RaisePropertyChanged("MedianDuration");
                }
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ProfilingAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class ProfilingAnalysis : GenericAnalysis {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Category[] CategoriesField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Category[] Categories {
            get {
                return this.CategoriesField;
            }
            set {
                if ((object.ReferenceEquals(this.CategoriesField, value) != true)) {
                    this.CategoriesField = value;
                    this.RaisePropertyChanged("Categories");
                }
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="VariationChartAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class VariationChartAnalysis : GenericAnalysis {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private VariationCore[] VariationsField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public VariationCore[] Variations {
            get {
                return this.VariationsField;
            }
            set {
                if ((object.ReferenceEquals(this.VariationsField, value) != true)) {
                    this.VariationsField = value;
                    this.RaisePropertyChanged("Variations");
                }
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="EventTypeChartAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class EventTypeChartAnalysis : GenericAnalysis {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double AverageDurationField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double DurationStdDeviationField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Activity[] EventTypesField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double MedianDurationField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double AverageDuration {
            get {
                return this.AverageDurationField;
            }
            set {
                if ((this.AverageDurationField.Equals(value) != true)) {
                    this.AverageDurationField = value;
                    this.RaisePropertyChanged("AverageDuration");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double DurationStdDeviation {
            get {
                return this.DurationStdDeviationField;
            }
            set {
                if ((this.DurationStdDeviationField.Equals(value) != true)) {
                    this.DurationStdDeviationField = value;
                    this.RaisePropertyChanged("DurationStdDeviation");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Activity[] EventTypes {
            get {
                return this.EventTypesField;
            }
            set {
                if ((object.ReferenceEquals(this.EventTypesField, value) != true)) {
                    this.EventTypesField = value;
                    this.RaisePropertyChanged("EventTypes");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double MedianDuration {
            get {
                return this.MedianDurationField;
            }
            set {
                if ((this.MedianDurationField.Equals(value) != true)) {
                    this.MedianDurationField = value;
                    this.RaisePropertyChanged("MedianDuration");
                }
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ModelAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class ModelAnalysis : GenericAnalysis {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private IntegrationTable[] IntagrationTablesField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Selvano.Utils.ObjectIdName[] ModelNamesField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Model[] ModelsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Selvano.Utils.ObjectIdName[] ProjectNamesField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Project[] ProjectsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Script[] ScriptsField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private User[] UsersField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private View ViewField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public IntegrationTable[] IntagrationTables {
            get {
                return this.IntagrationTablesField;
            }
            set {
                if ((object.ReferenceEquals(this.IntagrationTablesField, value) != true)) {
                    this.IntagrationTablesField = value;
                    this.RaisePropertyChanged("IntagrationTables");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Selvano.Utils.ObjectIdName[] ModelNames {
            get {
                return this.ModelNamesField;
            }
            set {
                if ((object.ReferenceEquals(this.ModelNamesField, value) != true)) {
                    this.ModelNamesField = value;
                    this.RaisePropertyChanged("ModelNames");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Model[] Models {
            get {
                return this.ModelsField;
            }
            set {
                if ((object.ReferenceEquals(this.ModelsField, value) != true)) {
                    this.ModelsField = value;
                    this.RaisePropertyChanged("Models");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Selvano.Utils.ObjectIdName[] ProjectNames {
            get {
                return this.ProjectNamesField;
            }
            set {
                if ((object.ReferenceEquals(this.ProjectNamesField, value) != true)) {
                    this.ProjectNamesField = value;
                    this.RaisePropertyChanged("ProjectNames");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Project[] Projects {
            get {
                return this.ProjectsField;
            }
            set {
                if ((object.ReferenceEquals(this.ProjectsField, value) != true)) {
                    this.ProjectsField = value;
                    this.RaisePropertyChanged("Projects");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Script[] Scripts {
            get {
                return this.ScriptsField;
            }
            set {
                if ((object.ReferenceEquals(this.ScriptsField, value) != true)) {
                    this.ScriptsField = value;
                    this.RaisePropertyChanged("Scripts");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public User[] Users {
            get {
                return this.UsersField;
            }
            set {
                if ((object.ReferenceEquals(this.UsersField, value) != true)) {
                    this.UsersField = value;
                    this.RaisePropertyChanged("Users");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public View View {
            get {
                return this.ViewField;
            }
            set {
                if ((object.ReferenceEquals(this.ViewField, value) != true)) {
                    this.ViewField = value;
                    this.RaisePropertyChanged("View");
                }
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="EtlAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class EtlAnalysis : GenericAnalysis {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private double? DurationField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime? EndTimeField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Collections.Generic.Dictionary<string, string> ResultField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Selvano.Utils.PasqlError RunTimePasqlErrorField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ScriptField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime? StartTimeField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Selvano.Utils.StreamResult[] StreamResultsField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public double? Duration {
            get {
                return this.DurationField;
            }
            set {
                if ((this.DurationField.Equals(value) != true)) {
                    this.DurationField = value;
                    this.RaisePropertyChanged("Duration");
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
        public System.Collections.Generic.Dictionary<string, string> Result {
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
        public Selvano.Utils.PasqlError RunTimePasqlError {
            get {
                return this.RunTimePasqlErrorField;
            }
            set {
                if ((object.ReferenceEquals(this.RunTimePasqlErrorField, value) != true)) {
                    this.RunTimePasqlErrorField = value;
                    this.RaisePropertyChanged("RunTimePasqlError");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Script {
            get {
                return this.ScriptField;
            }
            set {
                if ((object.ReferenceEquals(this.ScriptField, value) != true)) {
                    this.ScriptField = value;
                    this.RaisePropertyChanged("Script");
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
        public Selvano.Utils.StreamResult[] StreamResults {
            get {
                return this.StreamResultsField;
            }
            set {
                if ((object.ReferenceEquals(this.StreamResultsField, value) != true)) {
                    this.StreamResultsField = value;
                    this.RaisePropertyChanged("StreamResults");
                }
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="IdeaFeedAnalysis", Namespace="http://www.selvano.com/ns/")]
    [System.SerializableAttribute()]
    public partial class IdeaFeedAnalysis : GenericAnalysis {

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private Idea[] IdeasField;

        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private User[] UsersField;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public Idea[] Ideas {
            get {
                return this.IdeasField;
            }
            set {
                if ((object.ReferenceEquals(this.IdeasField, value) != true)) {
                    this.IdeasField = value;
                    this.RaisePropertyChanged("Ideas");
                }
            }
        }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public User[] Users {
            get {
                return this.UsersField;
            }
            set {
                if ((object.ReferenceEquals(this.UsersField, value) != true)) {
                    this.UsersField = value;
                    this.RaisePropertyChanged("Users");
                }
            }
        }
    }
}
