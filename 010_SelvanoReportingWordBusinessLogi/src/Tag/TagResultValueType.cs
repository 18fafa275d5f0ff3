namespace Selvano.Reporting.Word.BusinessLogic.Tag
{
    /// <summary>
    /// Type of the tag result.
    /// </summary>
    public enum TagResultValueType
    {
        /// <summary>
        /// There is no result value.
        /// </summary>
        NoResultValue,

        /// <summary>
        /// Result value is text.
        /// </summary>
        Text,

        /// <summary>
        /// Result value is an image.
        /// </summary>
        Image,

        /// <summary>
        /// Result value is table data.
        /// </summary>
        TabularData,

        /// <summary>
        /// Result value is a parameter.
        /// </summary>
        Parameter
    }
}
