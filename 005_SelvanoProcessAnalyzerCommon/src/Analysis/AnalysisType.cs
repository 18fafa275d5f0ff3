namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    /// <summary>
    /// Values are explicit and not in declaration order; they may be stored or sent as numbers, so
    /// existing values should not be renumbered. Gaps such as 15, 16, 26-28 are unused here.
    /// </summary>
    public enum AnalysisType
    {
        KPI = 33,
        Process = 0,
        VariationsChart = 1,
        EventTypesChart = 4,
        Path = 3,
        Variations = 8,
        Cases = 5,
        Events = 6,
        EventTypes = 7,
        Duration = 9,
        Profiling = 10,
        UserPermissions = 11,
        OperationLog = 12,
        Timeline = 2,
        Flows = 13,
        Influencers = 14,
        Models = 17,
        IntegrationTable = 18,
        Etl = 19,
        EtlReport = 20,
        ModelReport = 21,
        ProjectReport = 22,
        DataTableReport = 23,
        ScriptReport = 24,
        RunScript = 25,
        FilterReport = 30,
        FilterRuleReport = 31,
        ScriptLogReport = 32,

        DurationInfluence = 29
    }
}
