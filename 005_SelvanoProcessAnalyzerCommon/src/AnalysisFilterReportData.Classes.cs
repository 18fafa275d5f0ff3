namespace Selvano.ProcessAnalyzer.Common
{
    /// <summary>
    /// Tarkoitettu filter reports tapauksia varten
    /// </summary>
    public class ServiceFilterReportAnalysis : ServiceAnalysisRowData
    {
        /// <summary>
        /// Adds no members; exists so filter report results get their own type.
        /// </summary>
        public ServiceFilterReportAnalysis() : base() { }
    }
}
