/*
 * Flow analysis result reuses ServiceAnalysisRowData unchanged and adds no members.
 */
namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceFlowAnalysis : ServiceAnalysisRowData
    {
    }
}
