namespace Selvano.Reporting.Word.BusinessLogic.WebServiceClient
{
    /// <summary>
    /// Interface for handling exceptions.
    /// </summary>
    public interface IExceptionHandler
    {
        /// <summary>
        /// Handles the exception.
        /// </summary>
        /// <param name="selvanoException">Exception that was thrown.</param>
        /// <returns>Whether execution should be continued.</returns>
        bool HandleException(SelvanoWebServiceException selvanoException);

        /// <summary>
        /// Gets a new configuration for configuring the service before trying the request again.
        /// </summary>
        /// <param name="defaultConfiguration">Default configuration for SELVANO webservice.</param>
        /// <returns>New configuration to try.</returns>
        IConfiguration GetNewConfiguration(IConfiguration defaultConfiguration);
    }
}
