using Selvano.Reporting.Word.BusinessLogic;
using Selvano.Reporting.Word.BusinessLogic.WebServiceClient;

namespace Selvano.Reporting.Word.Generation.Report
{
	/// <summary>
	/// Exception handler used when calling web services
	/// </summary>
	public class ConfigurationExceptionHandler : IExceptionHandler
	{
		/// <summary>
		/// Handle web service calling selvanoExceptions
		/// </summary>
		/// <param name="selvanoException">Given Exception</param>
		/// <returns>true-> call to web service method is retried; false-> method throws exception back to caller</returns>
		public bool HandleException(SelvanoWebServiceException selvanoException)
		{
			// Returning true asks the caller to retry every failed web service call instead of
			// rethrowing.
			return true;
		}

		/// <summary>
		/// Gets the new configuration to be used when calling web services.
		/// </summary>
		/// <param name="defaultConfiguration"></param>
		/// <returns></returns>
		public IConfiguration GetNewConfiguration(IConfiguration defaultConfiguration)
		{
			// Null supplies no replacement configuration, so retries keep the configuration
			// already in use.
			return null;
		}
	}
}
