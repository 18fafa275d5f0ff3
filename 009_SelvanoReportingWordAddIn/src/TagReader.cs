/*
 * The tag comments of a Word document are offered as a list numbered from 1, with a cursor that
 * NextTag and PreviousTag move. Every query reads the comments again and parses their text again,
 * so results follow edits made since construction, at the cost of walking the whole comment list
 * on each call. A comment that doesn't parse stays as a null entry. The loop-pairing and
 * variable-scope methods skip these entries while counting ForEach against ForEachEnd.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Word;
using Selvano.Reporting.Word.BusinessLogic.Tag;

namespace Selvano.Reporting.Word.AddIn
{
    /// <summary>
    /// Reads the SELVANO tags of a Word document: its comments written by the add-in, numbered from 1 in
    /// document order.
    /// </summary>
    internal class TagReader : ITagReader
    {
        private readonly Document document;
        private int currentTagIndex;

        /// <summary>
        /// The current tag is the first one that ends at or after the selection, or the last one when the
        /// selection is past every tag.
        /// </summary>
        public TagReader(Document document, Selection selection)
        {
            this.document = document;
            var tagComments = GetTagComments(document);
            // If no tag ends at or after the selection, the index is the tag count. With no tags
            // at all it is 0, and CurrentTag then returns null.
            currentTagIndex = tagComments.Count;
            for (var i = 0; i < tagComments.Count; i++)
            {
                // Example: tags ending at 10, 25 and 40 with the selection starting at 20 give
                // index 2.
                if (tagComments[i].Scope.End >= selection.Start)
                {
                    currentTagIndex = i + 1;
                    break;
                }
            }
        }

        public IList<string> VariableNames
        {
            get
            {
                // The loops opened and not yet closed before the current tag.
                var openLoops = new List<string>();
                var tags = GetTags();
                // Only tags before the current one count, so a loop opened by the current tag
                // itself is not in scope. Example: ForEach a, ForEach b, ForEachEnd, then the
                // current tag gives [a]. An end with no open loop is ignored.
                for (var i = 0; i < currentTagIndex - 1 && i < tags.Count; i++)
                {
                    if (tags[i] == null)
                    {
                        continue;
                    }
                    if (tags[i].TagType == TagType.ForEach)
                    {
                        openLoops.Add(tags[i].GetParameterValue(TagDefinitionOptionType.VariableName));
                    }
                    else if (tags[i].TagType == TagType.ForEachEnd && openLoops.Count > 0)
                    {
                        openLoops.RemoveAt(openLoops.Count - 1);
                    }
                }
                return openLoops;
            }
        }

        public IList<string> ParameterNames
        {
            // This covers every parameter tag in the document, not just those before the current
            // tag, and duplicate names are kept.
            get { return GetTagsOfType<ParameterTag>().Select(tag => tag.GetParameterValue(TagDefinitionOptionType.ParameterName)).ToList(); }
        }

        public int CurrentTagIndex
        {
            get { return currentTagIndex; }
        }

        public ITag CurrentTag
        {
            get
            {
                var tags = GetTags();
                // The bounds check turns index 0, or an index left past the end after comments
                // were removed, into null instead of an exception.
                return currentTagIndex >= 1 && currentTagIndex <= tags.Count ? tags[currentTagIndex - 1] : null;
            }
        }

        public ITag NextTag
        {
            get
            {
                // NextTag and PreviousTag move the cursor as a side effect of being read. At
                // either end they return null and leave the cursor where it was. The tag they
                // return may itself be null when its comment doesn't parse.
                if (currentTagIndex >= GetTagComments(document).Count)
                {
                    return null;
                }
                currentTagIndex++;
                return CurrentTag;
            }
        }

        public ITag PreviousTag
        {
            get
            {
                if (currentTagIndex <= 1)
                {
                    return null;
                }
                currentTagIndex--;
                return CurrentTag;
            }
        }

        public List<T> GetTagsOfType<T>()
        {
            return GetTags().OfType<T>().ToList();
        }

        public int? GetLastEditableTagsIndex()
        {
            var tags = GetTags();
            for (var i = tags.Count - 1; i >= 0; i--)
            {
                if (IsEditable(tags[i]))
                {
                    // This returns the 1-based number used everywhere else, not the list position.
                    return i + 1;
                }
            }
            return null;
        }

        public int? GetFirstEditableTagsIndex()
        {
            var tags = GetTags();
            for (var i = 0; i < tags.Count; i++)
            {
                if (IsEditable(tags[i]))
                {
                    return i + 1;
                }
            }
            return null;
        }

        public int? GetPairedEndTagsIndex(int openerTagId)
        {
            var tags = GetTags();
            var depth = 0;
            // openerTagId is 1-based, so starting the loop at that value begins with the tag after
            // the opener. Example: tags ForEach, ForEach, End, End with opener 1: depth rises to 1
            // at slot 1, drops to 0 at slot 2, and slot 3 matches, so the result is 4.
            for (var i = openerTagId; i < tags.Count; i++)
            {
                if (tags[i] == null)
                {
                    continue;
                }
                if (tags[i].TagType == TagType.ForEach)
                {
                    depth++;
                }
                else if (tags[i].TagType == TagType.ForEachEnd && depth-- == 0)
                {
                    return i + 1;
                }
            }
            return null;
        }

        public int? GetPairedStartTagsIndex(int closerTagId)
        {
            var tags = GetTags();
            var depth = 0;
            // closerTagId - 2 is the zero-based slot just before the closer. From there the search
            // mirrors the forward one, with ForEachEnd raising the depth.
            for (var i = closerTagId - 2; i >= 0; i--)
            {
                if (tags[i] == null)
                {
                    continue;
                }
                if (tags[i].TagType == TagType.ForEachEnd)
                {
                    depth++;
                }
                else if (tags[i].TagType == TagType.ForEach && depth-- == 0)
                {
                    return i + 1;
                }
            }
            return null;
        }

        /// <summary>
        /// The document's comments that are SELVANO tags, in document order.
        /// </summary>
        internal static IList<Comment> GetTagComments(Document document)
        {
            // Only comments whose initials and author TagParser accepts are counted. Other
            // comments in the document therefore don't shift the numbering.
            return document.Comments.Where(comment => TagParser.IsSELVANOTag(comment.Initial, comment.Author)).ToList();
        }

        /// <summary>
        /// An end of loop is the only tag that can't be edited by itself.
        /// </summary>
        private static bool IsEditable(ITag tag)
        {
            return tag != null && tag.TagType != TagType.ForEachEnd;
        }

        /// <summary>
        /// The parsed tags in document order; a comment that doesn't parse stays as null to keep the numbering.
        /// </summary>
        private IList<ITag> GetTags()
        {
            var tagComments = GetTagComments(document);
            var tags = new List<ITag>(tagComments.Count);
            for (var i = 0; i < tagComments.Count; i++)
            {
                var tag = TagParser.ParseTagString(tagComments[i].Range.Text);
                if (tag != null)
                {
                    // TagIndex is set to the same 1-based number that CurrentTagIndex and the
                    // pairing methods use.
                    tag.TagIndex = i + 1;
                }
                tags.Add(tag);
            }
            return tags;
        }
    }
}
