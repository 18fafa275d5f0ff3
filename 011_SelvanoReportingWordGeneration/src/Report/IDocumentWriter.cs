using System.IO;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;

namespace Selvano.Reporting.Word.Generation.Report
{
    /// <summary>
    /// Interface for creating report documents
    /// </summary>
    public interface IDocumentWriter
    {
        /// <summary>
        /// Read-only to callers; how the writer uses it is up to the implementation.
        /// </summary>
        bool PublishMode { get; }
        /// <summary>
        /// Ignore empty paragraphs (such as paragraphs used for
        /// formatting purposes)
        /// </summary>
        bool IgnoreEmptyParagraphs
        {
            get;
            set;
        }

        /// <summary>
        /// Must be called before any section, paragraph or table is added.
        /// </summary>
        void Initialize(IWordDocument sourceDocument, FormatType format);

        void Save();

        MemoryStream SaveToStream(ReportFormat outputFormat);

        void ActivateSection(int sectionIndex);

        void InitSection(IWSection importSection);

        void AddParagraph(IWParagraph paragraph);

        void AddParagraphItem(IParagraphItem item, bool createClone);

        /// <summary>
        /// Adds the pending paragraph to the current section now instead of with the next paragraph or table.
        /// </summary>
        void SaveCurrentParagraph();

        /// <summary>
        /// Tables nest: each PushTable must be matched by a PopTable, in reverse order.
        /// </summary>
        void PushTable(IWTable table);

        void PopTable();

        void AddTableRow(WTableRow row);

        /// <summary>
        /// The merge value says how the cell joins its neighbours in the output table.
        /// </summary>
        void AddTableCell(WTableCell cell, CellMerge merge);

        void HandleValueResult(IExecutionScope currentScope, ITagResult tagResult, DocumentTagInfo tagInfo, IParagraphItem currentItem, System.Collections.Generic.List<ParameterData> parameters);
    }
}
