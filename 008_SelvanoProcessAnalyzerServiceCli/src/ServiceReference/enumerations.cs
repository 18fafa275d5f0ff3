#pragma warning disable 1591

namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ModelType", Namespace="http://schemas.datacontract.org/2004/07/Selvano.ProcessAnalyzer.Common.CoreOb" +
        "ject")]
    public enum ModelType : int {
        
        [System.Runtime.Serialization.EnumMember()]
        BaseModel = 0,
        
        [System.Runtime.Serialization.EnumMember()]
        View = 1,
        
        [System.Runtime.Serialization.EnumMember()]
        Project = 2,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/Selvano.ProcessAnalyzer.Common.Analysis")]
    public enum ProcessAnalysisType : int {
        
        [System.Runtime.Serialization.EnumMember()]
        Undefined = 0,
        
        [System.Runtime.Serialization.EnumMember()]
        OrganizationUnits = 1,
        
        [System.Runtime.Serialization.EnumMember()]
        Boxed = 2,
        
        [System.Runtime.Serialization.EnumMember()]
        Diagonal = 3,
        
        [System.Runtime.Serialization.EnumMember()]
        Forward = 4,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ScriptParameterError", Namespace="http://schemas.datacontract.org/2004/07/Selvano.ProcessAnalyzer.Common.CoreOb" +
        "ject")]
    public enum ScriptParameterError : int {
        
        [System.Runtime.Serialization.EnumMember()]
        NoError = 0,
        
        [System.Runtime.Serialization.EnumMember()]
        ParameterMissing = 1,
        
        [System.Runtime.Serialization.EnumMember()]
        InvalidValue = 2,
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Namespace="http://schemas.datacontract.org/2004/07/Selvano.ProcessAnalyzer.Common.Analysis")]
    public enum ViewFilterType : int {
        
        [System.Runtime.Serialization.EnumMember()]
        ExcludeSelected = 0,
        
        [System.Runtime.Serialization.EnumMember()]
        IncludeOnlySelected = 1,
        
        [System.Runtime.Serialization.EnumMember()]
        ExcludeSelectedEventTypes = 2,
        
        [System.Runtime.Serialization.EnumMember()]
        IncludeOnlySelectedEventTypes = 3,
        
        [System.Runtime.Serialization.EnumMember()]
        ExcludeSelectedCases = 4,
        
        [System.Runtime.Serialization.EnumMember()]
        IncludeOnlySelectedCases = 5,
        
        [System.Runtime.Serialization.EnumMember()]
        Recalculate = 6,
        
        [System.Runtime.Serialization.EnumMember()]
        IncludeOnlySelectedCaseAttributes = 7,
        
        [System.Runtime.Serialization.EnumMember()]
        ExcludeSelectedCaseAttributes = 8,
        
        [System.Runtime.Serialization.EnumMember()]
        IncludeOnlySelectedEventAttributes = 9,
        
        [System.Runtime.Serialization.EnumMember()]
        ExcludeSelectedEventAttributes = 10,
        
        [System.Runtime.Serialization.EnumMember()]
        RemoveFilterRules = 11,
        
        [System.Runtime.Serialization.EnumMember()]
        JsonFilter = 12,
    }
}

#pragma warning restore 1591
