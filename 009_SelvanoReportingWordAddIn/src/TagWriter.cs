using System.Linq;
using Microsoft.Office.Interop.Word;
using Selvano.Reporting.Word.BusinessLogic.Tag;

namespace Selvano.Reporting.Word.AddIn
{
    /// <summary>
    /// Writes SELVANO tags into a Word document: each tag is a comment by the add-in over its placeholder text.
    /// </summary>
    internal class TagWriter : TagWriterBase
    {
        private const string TagAuthor = "SELVANO AddIn";
        private const string TagInitials = "SELVANO";

        private readonly Document document;

        public TagWriter(Document document)
        {
            this.document = document;
        }

        /// <summary>
        /// A tag can't be written into the placeholder of another tag.
        /// </summary>
        public override bool CurrentLocationWritable
        {
            get
            {
                var selection = Selection;
                return !TagReader.GetTagComments(document).Any(comment => comment.Scope.Start < selection.End && selection.Start < comment.Scope.End);
            }
        }

        private Selection Selection
        {
            get { return document.ActiveWindow.Selection; }
        }

        /// <summary>
        /// Each tag is written with one change of the document, so nothing is held open.
        /// </summary>
        public override void BeginWrite()
        {
        }

        public override void EndWrite()
        {
        }

        public override ITagWriter AppendSeparator()
        {
            Selection.Collapse();
            Selection.TypeText(" ");
            return this;
        }

        /// <summary>
        /// Puts a loop start before the selection and its end after it.
        /// </summary>
        public override void SurroundWithLoopTags(LoopProperties loopProperties, string loopTagText)
        {
            var start = Selection.Start;
            var end = Selection.End;
            InsertTagAt(end, GetTagDefinition(TagType.ForEachEnd, null), "[" + loopTagText + " End]");
            InsertTagAt(start, GetTagDefinition(TagType.ForEach, GetLoopTagOptions(loopProperties)), "[" + loopTagText + "]");
        }

        protected override void InsertCommentTag(string fieldText, string placeholderText)
        {
            var selection = Selection;
            selection.TypeText(placeholderText);
            AddTagComment(document.Range(selection.Start - placeholderText.Length, selection.Start), fieldText);
        }

        /// <summary>
        /// Target index 0 is the start of the document; another index puts the tag in front of that tag.
        /// </summary>
        protected override void InsertCommentTag(int targetIndex, string fieldText, string placeholderText)
        {
            var tagComments = TagReader.GetTagComments(document);
            var position = targetIndex >= 1 && targetIndex <= tagComments.Count ? tagComments[targetIndex - 1].Scope.Start : 0;
            InsertTagAt(position, fieldText, placeholderText);
        }

        protected override void InsertImageTag(string definition, GraphTagType graphType)
        {
            InsertCommentTag(definition, "[Graph: " + graphType + "]");
        }

        protected override void UpdateCommentTag(int index, string definition)
        {
            GetTagComment(index).Range.Text = definition;
        }

        protected override void RemoveCommentTag(int index)
        {
            var comment = GetTagComment(index);
            var placeholder = comment.Scope;
            comment.Delete();
            placeholder.Delete();
        }

        /// <summary>
        /// Removes the text from the start tag's placeholder to the end tag's, and the tags in it.
        /// </summary>
        protected override void RemoveCommentsScope(int startIndex, int endIndex)
        {
            var start = GetTagComment(startIndex).Scope.Start;
            var end = GetTagComment(endIndex).Scope.End;
            document.Range(start, end).Delete();
        }

        private Comment GetTagComment(int index)
        {
            return TagReader.GetTagComments(document)[index - 1];
        }

        private void InsertTagAt(int position, string definition, string placeholderText)
        {
            var range = document.Range(position, position);
            range.Text = placeholderText;
            AddTagComment(range, definition);
        }

        private void AddTagComment(Range range, string definition)
        {
            var comment = document.Comments.Add(range, definition);
            comment.Author = TagAuthor;
            comment.Initial = TagInitials;
        }
    }
}
