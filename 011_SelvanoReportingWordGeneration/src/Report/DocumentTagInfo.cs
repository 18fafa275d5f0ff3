using Selvano.Reporting.Word.BusinessLogic.Tag;
using Syncfusion.DocIO.DLS;

namespace Selvano.Reporting.Word.Generation.Report
{
    /// <summary>
    /// Gets information about tag in document.
    /// </summary>
    public class DocumentTagInfo
    {
        /// <summary>
        /// Creates an new instance of the DocumentTagInfo class.
        /// </summary>
        internal DocumentTagInfo(ITag tagInstance, WComment comment, WCharacterFormat format)
        {
            // These values are only set here; the properties have private setters.
            this.Tag = tagInstance;
            this.OriginalComment = comment;
            this.TextFormat = format;
        }

        /// <summary>
        /// Gets the tag instance.
        /// </summary>
        public ITag Tag { get; private set; }

        /// <summary>
        /// Gets the original comment.
        /// </summary>
        public WComment OriginalComment { get; private set; }

        /// <summary>
        /// Gets the format of the text.
        /// </summary>
        public WCharacterFormat TextFormat { get; private set; }
    }
}
