namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Types of the tags.
    /// </summary>
    public enum TagType
    {
        /// <summary>
        /// Property tag.
        /// </summary>
        Property,

        /// <summary>
        /// Parameter tag.
        /// </summary>
        Parameter,

        /// <summary>
        /// Graph tag.
        /// </summary>
        Graph,

        /// <summary>
        /// Table tag.
        /// </summary>
        Table,

        /// <summary>
        /// Value tag.
        /// </summary>
        Value,

        /// <summary>
        /// Loop for each tag.
        /// </summary>
        ForEach,

        /// <summary>
        /// Closing tag for loop for each.
        /// </summary>
        ForEachEnd,
    }
}
