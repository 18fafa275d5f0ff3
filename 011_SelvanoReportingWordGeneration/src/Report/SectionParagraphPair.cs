/*
 * Immutable pair of a paragraph item and the section holding it, used as a stored position to jump
 * back to.
 */
using Syncfusion.DocIO.DLS;

namespace Selvano.Reporting.Word.Generation.Report
{
    public class SectionParagraphPair
    {
        public IParagraphItem ParagraphItem { get; private set; }
        public IWSection Section { get; private set; }

        public SectionParagraphPair(IParagraphItem paragraph, IWSection section)
        {
            ParagraphItem = paragraph;
            Section = section;
        }
    }
}
