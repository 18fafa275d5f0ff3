/*
 * Maps ReportFormat.Doc and ReportFormat.Docx to the matching DocIO FormatType. Any other value,
 * such as Pdf, throws ArgumentOutOfRangeException.
 */
using System;
using Syncfusion.DocIO;

namespace Selvano.Reporting.Word.Generation.Report
{
    public static class ReportFormatExtensions
    {
        public static FormatType ToFormatType(this ReportFormat value)
        {
            switch (value)
            {
                case ReportFormat.Doc:
                    return FormatType.Doc;
                case ReportFormat.Docx:
                    return FormatType.Docx;
                default :
                    throw new ArgumentOutOfRangeException("value");
            }
        }
    }
}
