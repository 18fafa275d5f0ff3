namespace Selvano.Reporting.Word.Generation.Report
{
	/// <summary>
	/// Holds report generation status value
	/// </summary>
	public class ReportGenerationStatus
	{
        /// <summary>
        /// All progress counters start at zero.
        /// </summary>
        public ReportGenerationStatus()
        {
            CurrentLoopStatus = 0;
            CurrentLoopMaximum = 0;
            CompleteProcessStatus = 0;
            CompleteProcessMaximum = 0;
        }

        /// <summary>
        /// Maximum for the current process item
        /// </summary>
        public int CurrentLoopMaximum { get; set; }

        /// <summary>
        /// Status of the current item process
        /// </summary>
        public int CurrentLoopStatus { get; set; }

        /// <summary>
        /// Maximum value for the complete report process
        /// </summary>
        public int CompleteProcessMaximum { get; set; }

        /// <summary>
        /// Current status of the complete report process
        /// </summary>
        public int CompleteProcessStatus { get; set; }
	}
}
