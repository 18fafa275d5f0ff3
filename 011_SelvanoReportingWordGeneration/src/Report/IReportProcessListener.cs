namespace Selvano.Reporting.Word.Generation.Report
{
    /// <summary>
    /// Report process listener interface
    /// </summary>
    public interface IReportProcessListener
    {
        /// <summary>
        /// Polled during generation so a caller can stop a running report.
        /// </summary>
        bool IsCancelPending { get; }

        void ProcessUpdated(ReportGenerationStatus status);
    }
}
