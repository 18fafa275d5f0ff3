/*
 * Generator for .docx templates. It passes the injected tag engine to the base and makes file-path
 * generation read templates as FormatType.Docx.
 */
using Ninject.Core;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Syncfusion.DocIO;

namespace Selvano.Reporting.Word.Generation.Report
{
	/// <summary>
    /// Implementation of the DOCX report generator
	/// </summary>
    public class DocxReportGenerator : DocReportGeneratorBase
	{
        [Inject]
        public DocxReportGenerator(ITagExecutionEngine tagExecutor)
            : base(tagExecutor)
		{
		}

        protected override FormatType ProcessingReportFormat
        {
            get { return FormatType.Docx; }
        }
	}
}
