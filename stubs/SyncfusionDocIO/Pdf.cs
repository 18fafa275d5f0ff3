// Replacement for Syncfusion Pdf and DocToPDFConverter: no served package converts Word documents to PDF, so PDF output answers as an unsupported format.
using System;
using System.IO;
using Syncfusion.DocIO.DLS;
using Syncfusion.Pdf;

namespace Syncfusion.Pdf
{
    public class PdfDocument
    {
        internal PdfDocument()
        {
        }

        public void Save(Stream stream)
        {
            throw DocToPDFConverter.DocToPDFConverter.Unsupported();
        }
    }
}

namespace Syncfusion.DocToPDFConverter
{
    public class DocToPDFConverter
    {
        public PdfDocument ConvertToPDF(WordDocument document)
        {
            throw Unsupported();
        }

        internal static NotSupportedException Unsupported()
        {
            return new NotSupportedException("Unsupported format: Pdf. Only Docx documents can be written.");
        }
    }
}
