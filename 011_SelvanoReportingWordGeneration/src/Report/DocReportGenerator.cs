/*
 * Generator for binary .doc templates. It passes the injected tag engine to the base and makes
 * file-path generation read templates as FormatType.Doc.
 */
using Ninject.Core;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Syncfusion.DocIO;

namespace Selvano.Reporting.Word.Generation.Report
{
	/// <summary>
    /// Implementation of the DOC report generator
	/// </summary>
    public class DocReportGenerator : DocReportGeneratorBase
	{
        [Inject]
        public DocReportGenerator(ITagExecutionEngine tagExecutor)
            : base(tagExecutor)
		{
		}

        protected override FormatType ProcessingReportFormat
        {
            get { return FormatType.Doc; }
        }
	}
}
