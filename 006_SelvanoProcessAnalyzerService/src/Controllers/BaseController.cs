using System.Linq;
using System.Net;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Logging;
using Selvano.ProcessAnalyzer.Common.Session;
using Selvano.Utils;

namespace Selvano.ProcessAnalyzer.Service.Controllers
{
    /// <summary>
    /// Base controller class.
    /// </summary>
    public class BaseController : Controller
    {
        /// <summary>
        /// 400 Bad Request
        /// </summary>
        /// <param name="modelState">The model state.</param>
        /// <returns>Never returns; throws an error result with the first model validation error message.</returns>
		public override BadRequestObjectResult BadRequest(ModelStateDictionary modelState)
		{
			// Skips entries whose message is empty, so the reply carries the first readable
			// message, or "Bad request" when none exists.
			var firstError = modelState.Values.SelectMany(e => e.Errors).FirstOrDefault(e => !string.IsNullOrEmpty(e.ErrorMessage));

			// Code 400 = Bad request, message is readable from Errors.ErrorMessage
			throw new ErrorResultException(HttpStatusCode.BadRequest, firstError?.ErrorMessage ?? "Bad request");
		}

		public override BadRequestObjectResult BadRequest(object message)
		{
			// Throws on a null message, since ToString is called on it directly.
			throw new ErrorResultException(HttpStatusCode.BadRequest, message.ToString());
		}

		public override BadRequestResult BadRequest()
		{
			throw new ErrorResultException(HttpStatusCode.BadRequest, "Bad request");
		}

		/// <summary>
		/// 404 Not Found, with its error for the client (the controllers joined from 007 answer a missing object so).
		/// </summary>
		public override NotFoundResult NotFound()
		{
			throw new ErrorResultException(HttpStatusCode.NotFound, "Not found");
		}

		public override UnauthorizedResult Unauthorized()
		{
			throw new ErrorResultException(HttpStatusCode.Unauthorized, "Unauthorized");
        }

		/// <summary>
		/// Always throws, so callers can write "return Forbidden()" and nothing after it runs; a
		/// null message passes through unchanged.
		/// </summary>
		protected IActionResult Forbidden(string message = null)
		{
			throw new ErrorResultException(HttpStatusCode.Forbidden, message);
        }

		protected T AccessCoreUsingSession<T>(System.Func<T> func)
		{
			// The session comes from the current request, so this only works inside a request.
			Session session = Utils.GetSessionForCoreUsage(HttpContext.Request);
            return Utils.AccessCoreUsingSession(session, func);
        }
	}
}
