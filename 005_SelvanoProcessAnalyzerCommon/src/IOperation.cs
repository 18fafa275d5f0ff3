/*
 * Enumerations for import modes, thread states, test types and script types. Each ImportMode alias
 * shares its value with one of the first three members, so the two compare equal and converting
 * the value to text may give either name.
 */
namespace Selvano.ProcessAnalyzer.Common
{
    public enum ImportMode
    {
        Events,
        CaseData,
        Table,
        // the names the service's import calls use for the same modes
        Append = Events,
        AppendCaseColumns = CaseData,
        AppendDataTable = Table
    }

    public enum ThreadState
    {
        Running,
        Stopped,
        StartExecutionInClientSide,
        ExecutionInClientSide,
        Aborted
    }

    public enum TestType
    {
        Latency,
        ReadPerformance,
        WritePerformance,
        Maximum
    }

    public enum ScriptType
    {
        ModelLoadScript,
        Object
    }
}
