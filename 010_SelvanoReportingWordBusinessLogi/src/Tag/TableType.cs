namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Permitted types in table tags.
    /// </summary>
    public enum TableType
    {
        /// <summary>
        /// Related actions table.
        /// </summary>
        RelatedActions,

        /// <summary>
        /// Value table.
        /// </summary>
        Values,

        /// <summary>
        /// Sub-measure (measure child element) table.
        /// </summary>
        SubMeasure,

        /// <summary>
        /// Values table over the last year, to the end of the current month.
        /// </summary>
        FiveYear,
    }
}
