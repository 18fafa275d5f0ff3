/*
 * Generates Word reports in two ways: from an in-memory WordDocument returned as a stream, or from
 * a template file written to a report file. Both paths build a TemplateReader with ProcessListener
 * and the formats, plus a DocumentWriter and a TagEvaluator that wraps the injected engine. The
 * reader then evaluates the template into the writer. ProcessListener should be set before
 * generating, because it is read when the reader is built. The file overload reads the template in
 * the subclass's ProcessingReportFormat, while the stream overload uses the caller's
 * inputFileFormat.
 */
using System;
using System.IO;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;

namespace Selvano.Reporting.Word.Generation.Report
{
	/// <summary>
    /// Report generator implementation for Doc or Docx processing
	/// </summary>
    public abstract class DocReportGeneratorBase : IReportGenerator
	{
		private readonly ITagExecutionEngine tagExecutor;

        /// <inheritdoc />
		public IReportProcessListener ProcessListener { get; set; }

        protected abstract FormatType ProcessingReportFormat { get; }

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="tagExecutorInstance"></param>
        protected DocReportGeneratorBase(ITagExecutionEngine tagExecutorInstance)
		{
			this.tagExecutor = tagExecutorInstance;
		}

        /// <inheritdoc />
        public MemoryStream GenerateReport(WordDocument templateFile, FormatType inputFileFormat, ReportFormat outputReportFormat)
        {
            if (templateFile == null)
            {
                throw new ArgumentNullException("templateFile");
            }

            // An empty path always yields a temp file name. The writer gets false, so it runs in
            // publish mode and leaves tag comments out of the report.
            var reportFilePath = GetReportFilePath(string.Empty, false, outputReportFormat);
            TemplateReader parser = new TemplateReader(ProcessListener, inputFileFormat, outputReportFormat); 
            return parser.EvaluateTemplate(templateFile, new DocumentWriter(false, reportFilePath), new TagEvaluator(this.tagExecutor));
        }

        /// <inheritdoc />
		public string GenerateReport(string templateFilePath, string reportFilePath, bool cloneTagsToReport, ReportFormat outputReportFormat)
		{
			if (string.IsNullOrEmpty(templateFilePath))
			{
				throw new ArgumentNullException("templateFilePath");
			}

			string doc = templateFilePath.Trim();
			// When cloneTagsToReport is true or reportFilePath is empty, the caller's path is
			// replaced with a temp file, so the returned path can differ from the one passed in.
			var docReportFilePath = this.GetReportFilePath(reportFilePath, cloneTagsToReport, outputReportFormat);
			if (!File.Exists(doc))
			{
				throw new ArgumentException("File not found: " + templateFilePath, "templateFilePath");
			}

			// Compares the trimmed paths ignoring case, so the report can never overwrite its own
			// template.
			if (doc.Equals(docReportFilePath, StringComparison.OrdinalIgnoreCase))
			{
				throw new ArgumentException("Template and report file names are same.");
			}

			var parser = new TemplateReader(this.ProcessListener, this.ProcessingReportFormat, outputReportFormat);
			parser.EvaluateTemplate(doc, new DocumentWriter(cloneTagsToReport, docReportFilePath), new TagEvaluator(this.tagExecutor));
			return docReportFilePath;
		}

        private string GetReportFilePath(string reportFilePath, bool cloneTagsToReport, ReportFormat outputReportFormat)
		{
			// Old version. Creates temp file to %Temp%
			if (string.IsNullOrEmpty(reportFilePath) || cloneTagsToReport)
			{
				// The extension is the enum name. For example, ReportFormat.Docx gives a random
				// name such as "x1y2z3a4.b5c" followed by ".Docx".
				reportFilePath = Path.GetTempPath() + Path.DirectorySeparatorChar + Path.GetRandomFileName() + "." + outputReportFormat;
			}

			return reportFilePath.Trim();
		}
	}
}
