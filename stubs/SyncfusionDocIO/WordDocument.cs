// Replacement for DocIO's WordDocument and sections: opens and saves .docx through DocxPackage; .doc is answered as an unsupported format.
using System;
using System.IO;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Syncfusion.DocIO
{
    public enum FormatType
    {
        Doc,
        Docx
    }
}

namespace Syncfusion.DocIO.DLS
{
    public interface IWordDocument
    {
        BuiltinDocumentProperties BuiltinDocumentProperties { get; }
    }

    public class BuiltinDocumentProperties
    {
        public string Title { get; set; }
    }

    public class WordDocument : IWordDocument
    {
        public WordDocument()
        {
            Sections = new WSectionCollection();
            BuiltinDocumentProperties = new BuiltinDocumentProperties();
        }

        public WordDocument(Stream stream, FormatType formatType) : this()
        {
            Open(stream, formatType);
        }

        /// <summary>The package this document was read from; its parts are copied when entities of it are saved elsewhere.</summary>
        internal WordprocessingDocument Package;

        /// <summary>The document whose styles, numbering, settings and notes the saved document carries.</summary>
        internal WordDocument StyleSource;

        public WSectionCollection Sections { get; }

        public BuiltinDocumentProperties BuiltinDocumentProperties { get; }

        public void OpenReadOnly(string fileName, FormatType formatType)
        {
            using (var file = File.OpenRead(fileName))
            {
                Open(file, formatType);
            }
        }

        public void Save(string fileName, FormatType formatType)
        {
            using (var file = File.Create(fileName))
            {
                Save(file, formatType);
            }
        }

        public void Save(Stream stream, FormatType formatType)
        {
            CheckFormat(formatType);
            DocxPackage.Write(this, stream);
        }

        /// <summary>
        /// Appends a copy of the section with its content; the copy keeps referring to the parts of the section's document.
        /// </summary>
        public void ImportSection(IWSection section)
        {
            var copy = (WSection)section.Clone();
            StyleSource = StyleSource ?? copy.Origin;
            Sections.Add(copy);
        }

        private void Open(Stream stream, FormatType formatType)
        {
            CheckFormat(formatType);
            Sections.Clear();
            StyleSource = this;
            DocxPackage.Read(this, stream);
        }

        private static void CheckFormat(FormatType formatType)
        {
            if (formatType != FormatType.Docx)
            {
                throw new NotSupportedException("Unsupported format: " + formatType + ". Only Docx documents can be read and written.");
            }
        }
    }

    public class WSectionCollection : EntityCollection
    {
        internal WSectionCollection() : base(null)
        {
        }

        public new WSection this[int index] => (WSection)Items[index];
    }

    public interface IWSection : IEntity
    {
        WTextBody Body { get; }
        IWParagraphCollection Paragraphs { get; }
        IWTableCollection Tables { get; }
    }

    public class WSection : Entity, IWSection
    {
        internal WSection()
        {
            Body = new WTextBody();
            new EntityCollection(this).Add(Body);
        }

        /// <summary>Page size, margins, headers and footers (w:sectPr).</summary>
        internal SectionProperties Properties = new SectionProperties();

        public WTextBody Body { get; private set; }

        public IWParagraphCollection Paragraphs => Body.Paragraphs;

        public IWTableCollection Tables => Body.Tables;

        public PageSetup PageSetup => new PageSetup(Properties);

        public override EntityType EntityType => EntityType.Section;

        public IWTable AddTable() => Body.AddTable();

        protected override Entity CloneEntity()
        {
            var copy = new WSection { Properties = (SectionProperties)Properties.CloneNode(true) };
            Body.ChildEntities.CopyTo(copy.Body.ChildEntities);
            return copy;
        }
    }

    public class PageSetup
    {
        private readonly SectionProperties properties;

        internal PageSetup(SectionProperties properties)
        {
            this.properties = properties;
        }

        /// <summary>
        /// Page width less the left and right margins, in points (Word's Letter page and 1 inch margins where the section sets none).
        /// </summary>
        public float ClientWidth
        {
            get
            {
                var size = properties.GetFirstChild<PageSize>();
                var margin = properties.GetFirstChild<PageMargin>();
                double width = size?.Width?.Value ?? 12240;
                double left = margin?.Left?.Value ?? 1440;
                double right = margin?.Right?.Value ?? 1440;
                return (float)((width - left - right) / 20);
            }
        }
    }
}
