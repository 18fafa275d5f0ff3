namespace Selvano.Reporting.Word.BusinessLogic.WebServiceClient
{
    using System;

    /// <summary>
    /// Categories of exception causes.
    /// </summary>
    [Serializable]
    public enum WebServiceExceptionType
    {
        /// <summary>
        /// An exception caused by invalid input.
        /// </summary>
        UserInputError,

        /// <summary>
        /// An exception caused by an internal server error.
        /// </summary>
        InternalServerError,

        /// <summary>
        /// An exception caused by an communication level problem.
        /// </summary>
        ProtocolError,

        /// <summary>
        /// An unspecified exception.
        /// </summary>
        UnspecifiedError,
    }
}
