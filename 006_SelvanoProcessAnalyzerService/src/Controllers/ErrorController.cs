/*
 * Builds an error result for the /error route from the exception the exception handler middleware
 * recorded, tagged with the current trace id.
 */
using System;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Mvc;

namespace Selvano.ProcessAnalyzer.Service.Controllers
{
  [ApiController]
  public class ErrorController : ControllerBase
  {
    /// <summary>
    /// Global Handler
    /// </summary>
    [Route("/error")]
    public IActionResult Error()
    {
      var exceptionFeature = this.HttpContext.Features.Get<IExceptionHandlerFeature>();
      var exception = exceptionFeature?.Error;
      // With no current Activity, the empty Guid string serves as the request id.
      var requestId = System.Diagnostics.Activity.Current?.Id ?? Guid.Empty.ToString();
      var apiResult = ErrorResult.Create(requestId, exception);
      // Only a status other than 500 is copied to the response; a 500 result leaves the response
      // status unchanged.
      if (apiResult.StatusCode != System.Net.HttpStatusCode.InternalServerError) Response.StatusCode = (int)apiResult.StatusCode;
      return apiResult;
    }
  }
}
