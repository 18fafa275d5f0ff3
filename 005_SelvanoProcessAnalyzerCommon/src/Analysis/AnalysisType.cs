namespace Selvano.ProcessAnalyzer.Common.Analysis
{
    /// <summary>
    /// Values are explicit and not in declaration order; they may be stored or sent as numbers, so
    /// existing values should not be renumbered. 28 is unused.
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
        IdeaFeed = 15,
        EventTypeTrends = 16,
        ProfilingTrends = 26,
        DataTable = 27,

        DurationInfluence = 29
    }
}
