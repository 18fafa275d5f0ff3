/*
 * Declares two ways to generate a report. One takes an in-memory Word document and returns a
 * stream in the requested format. The other takes a template path and writes to a report path.
 */
using System.IO;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;

namespace Selvano.Reporting.Word.Generation.Report
{
    /// <summary>
    /// Report file generator interface
    /// </summary>
    public interface IReportGenerator
    {
        IReportProcessListener ProcessListener { get; set; }

        MemoryStream GenerateReport(WordDocument templateFile, FormatType inputFileFormat, ReportFormat outputReportFormat);

        string GenerateReport(string templateFilePath, string reportFilePath, bool cloneTagsToReport, ReportFormat outputReportFormat);
    }
}
