using System.Collections.Generic;

namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Provides functions to read SELVANO Reporting tags in a document.
    /// </summary>
    public interface ITagReader
    {
        /// <summary>
        /// Gets the names of all the variables in scope at the current tag index.
        /// </summary>
        IList<string> VariableNames { get; }

        /// <summary>
        /// Gets the names of all the parameters in the document.
        /// </summary>
        IList<string> ParameterNames { get; }

        /// <summary>
        /// Gets the current index of a tag in the sequence of tags.
        /// </summary>
        int CurrentTagIndex { get; }

        /// <summary>
        /// Gets the tag at the current location in the document.
        /// </summary>
        ITag CurrentTag { get; }

        /// <summary>
        /// Gets the next tag in sequence from the current tag.
        /// </summary>
        ITag NextTag { get; }

        /// <summary>
        /// Gets the previous tag in sequence from the current tag.
        /// </summary>
        ITag PreviousTag { get; }

        /// <summary>
        /// Gets tags of a given type from the document.
        /// </summary>
        List<T> GetTagsOfType<T>();

        /// <summary>
        /// Gets the index of the last tag that can currently be modified in the document.
        /// </summary>
        /// <returns>The index of the last editable tag in the current scope.</returns>
        int? GetLastEditableTagsIndex();

        /// <summary>
        /// Gets the index of the first tag that can currently be modified in the document.
        /// </summary>
        /// <returns>The index of the first editable tag in the current scope.</returns>
        int? GetFirstEditableTagsIndex();

        /// <summary>
        /// Gets the index of the paired closing tag for an opening tag.
        /// </summary>
        /// <param name="openerTagId">The index of the opening tag.</param>
        /// <returns>The index of the paired closing tag.</returns>
        int? GetPairedEndTagsIndex(int openerTagId);

        /// <summary>
        /// Gets the index of the paired opening tag for a closing tag.
        /// </summary>
        /// <param name="closerTagId">The index of the closing tag.</param>
        /// <returns>The index of the paired opening tag.</returns>
        int? GetPairedStartTagsIndex(int closerTagId);
    }
}
