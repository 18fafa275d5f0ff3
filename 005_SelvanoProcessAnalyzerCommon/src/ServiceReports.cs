/*
 * Declares five report analysis types that add no members, so each keeps the
 * ServiceAnalysisRowData shape unchanged and differs only by type name.
 */
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Common
{
    public class ServiceModelReportAnalysis : ServiceAnalysisRowData
    {
    }
    public class ServiceProjectReportAnalysis : ServiceAnalysisRowData
    {
    }
    public class ServiceDataTableReportAnalysis : ServiceAnalysisRowData
    {
    }
    public class ServiceScriptReportAnalysis : ServiceAnalysisRowData
    {
    }
    public class ServiceFilterRuleReportAnalysis : ServiceAnalysisRowData
    {
    }
}
