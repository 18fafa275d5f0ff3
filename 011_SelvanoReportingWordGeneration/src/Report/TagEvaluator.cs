/*
 * Finds tag definitions stored in Word comments and runs them. A paragraph item is mapped to its
 * comment: directly, through the picture right before it, or through a comment start mark. The
 * comment is accepted only if TagParser.IsSELVANOTag passes on its author initials and name. Its
 * paragraph text is then parsed into an ITag, which Evaluate hands to the execution engine given
 * to the constructor.
 */
using System.Text;
using Selvano.Reporting.Word.BusinessLogic.Tag;
using Syncfusion.DocIO.DLS;

namespace Selvano.Reporting.Word.Generation.Report
{
    public class TagEvaluator : ITagEvaluator
    {
        public TagEvaluator(ITagExecutionEngine executionEngine)
        {
            TagExecutionEngine = executionEngine;
        }

        public ITagExecutionEngine TagExecutionEngine { get; private set; }

        /// <summary>
        /// Returns null, with tagInfo null, when the item carries no tag. Otherwise tagInfo
        /// describes the tag and the engine's result is returned.
        /// </summary>
        public ITagResult Evaluate(IParagraphItem currentItem, out DocumentTagInfo tagInfo)
        {
            if (!this.TryGetSelvanoTag(currentItem, out tagInfo))
            {
                return null;
            }
            return this.TagExecutionEngine.ExecuteTag(tagInfo.Tag);
        }

        /// <summary>
        /// Tries to get the tag from the comment belonging to <paramref name="startItem"/>.
        /// </summary>
        public bool TryGetSelvanoTag(IParagraphItem startItem, out DocumentTagInfo tagInfo)
        {
            tagInfo = null;

            WCommentMark tagStartMark = startItem as WCommentMark;
            WComment tagComment = startItem as WComment;
            WPicture picture = startItem as WPicture;

            WCharacterFormat documentFormat = null;

            // A picture's tag is the comment directly after it, and a WComment passed in is used
            // as is. A comment end mark or any other item finds no comment and yields false.
            if (picture != null)
            {
                tagComment = picture.NextSibling as WComment;
            }
            else if (tagStartMark != null)
            {
                if (tagStartMark.Type == CommentMarkType.CommentStart)
                {
                    // Walks forward to the end mark, since the comment follows that mark. The
                    // first text range inside the commented range gives the character format kept
                    // in tagInfo; it stays null for pictures and bare comments. If the paragraph
                    // ends before an end mark, no comment is found.
                    IEntity sibling = tagStartMark;
                    while (sibling != null)
                    {
                        sibling = sibling.NextSibling;
                        WCommentMark endMark = sibling as WCommentMark;
                        if (endMark != null && endMark.Type == CommentMarkType.CommentEnd)
                        {
                            tagComment = endMark.NextSibling as WComment;
                            break;
                        }
                        WTextRange textRange = sibling as WTextRange;
                        if (documentFormat == null && textRange != null)
                        {
                            documentFormat = textRange.CharacterFormat;
                        }
                    }
                }
            }

            ITag tag = GetTagFromComment(tagComment);

            if (tag != null)
            {
                tagInfo = new DocumentTagInfo(tag, tagComment, documentFormat);
            }

            return tag != null;
        }

        private static ITag GetTagFromComment(WComment commentItem)
        {
            ITag tag = null;
            // Only comments whose author initials and name pass IsSELVANOTag are parsed; all
            // other comments are ordinary document content.
            if (commentItem != null && TagParser.IsSELVANOTag(commentItem.Format.UserInitials, commentItem.Format.User))
            {
                tag = ExtractTagFromComment(commentItem);
            }
            return tag;
        }

        private static ITag ExtractTagFromComment(WComment tagComment)
        {
            ITag commentTag = null;
            // An empty comment body yields null. Paragraph texts are joined with no separator, so
            // lines "A" and "B" are parsed as "AB". An unparsable string also yields null.
            if (tagComment.TextBody.LastParagraph != null)
            {
                StringBuilder tagDefinition = new StringBuilder();

                foreach (IWParagraph paragraph in tagComment.TextBody.Paragraphs)
                {
                    tagDefinition.Append(paragraph.Text);
                }

                if (!TagParser.TryParseTagString(tagDefinition.ToString(), out commentTag))
                {
                    return null;
                }
            }
            return commentTag;
        }
    }
}
