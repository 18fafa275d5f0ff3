namespace Selvano.ProcessAnalyzer.Service.Client.ServiceReference {
    /// <summary>
    /// Defines different analysis types.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="AnalysisType", Namespace="http://schemas.datacontract.org/2004/07/Selvano.ProcessAnalyzer.Comm" +
        "on.Analysis")]
    public enum AnalysisType : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Process = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        VariationsChart = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Timeline = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Path = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EventTypesChart = 4,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Cases = 5,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Events = 6,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EventTypes = 7,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Variations = 8,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Duration = 9,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Profiling = 10,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        UserPermissions = 11,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        OperationLog = 12,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Flows = 13,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Influencers = 14,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Models = 17,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        IntegrationTable = 18,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Etl = 19,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EtlReport = 20,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ModelReport = 21,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ProjectReport = 22,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DataTableReport = 23,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ScriptReport = 24,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        RunScript = 25,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DurationInfluence = 29,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FilterReport = 30,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        FilterRuleReport = 31,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        ScriptLogReport = 32,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        KPI = 33,
    }
}
