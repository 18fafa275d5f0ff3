/*
 * Holds the case, start-event and end-event attribute values of one grouped row; ProcessFlow turns
 * them into row columns and hash-key parts, and they are set only in the constructor.
 */
namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Analysis
{
    internal partial class FlowAnalysis
    {
        private class BenchmarkValues
        {
            public readonly object CaseAttribute;
            public readonly object StartEventAttribute;
            public readonly object EndEventAttribute;
            public BenchmarkValues(object keyCaseAttribute, object keyEventAttribute, object keyEndEventAttribute, int keyOccurence)
            {
                CaseAttribute = keyCaseAttribute;
                StartEventAttribute = keyEventAttribute;
                EndEventAttribute = keyEndEventAttribute;
            }
        }
    }
}
