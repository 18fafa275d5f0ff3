/*
 * Turns an exception into a JSON error body holding the request id, an HTTP status code and a
 * wrapped view of the exception. Create picks the variant: a FaultException<ClientSideExecution>
 * gets a subclass that also emits the wrapper's Details, and anything else gets a plain
 * ErrorResult.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selvano.Utils;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace Selvano.ProcessAnalyzer.Service;


public class ExceptionWrapper : Selvano.Utils.ExceptionWrapper
{
    /// <summary>
    /// Hooks the base class's inner-exception step, so wrappers made there are this service's
    /// ExceptionWrapper type too.
    /// </summary>
    protected override ExceptionWrapper CreateForInnerException(Exception exception)
        => CreateFor(exception);
        
    public static ExceptionWrapper CreateFor(Exception exception)
    {
        var wrapper = new ExceptionWrapper();
        wrapper.Initialize(exception);
        return wrapper;
    }
}

public class ErrorResult : IActionResult
{
    /// <summary>
    /// These public fields are what JObject.FromObject serializes into the response body.
    /// </summary>
    public string RequestId;
    public HttpStatusCode StatusCode;
    public ExceptionWrapper Exception;

    private ErrorResult(string requestId, Exception exception)
    {
        RequestId = requestId;
        Exception = ExceptionWrapper.CreateFor(exception);

        // Checked first, so an unauthorized-access fault is always 403. Otherwise an
        // ErrorResultException keeps its own code, and any other exception becomes 500.
        if (exception is FaultException<UnauthorizedAccess>)
        {
            StatusCode = HttpStatusCode.Forbidden;
            return;
        }

        StatusCode = exception is ErrorResultException ale ? ale.StatusCode : HttpStatusCode.InternalServerError;
    }

    public async Task ExecuteResultAsync(ActionContext context)
    {
        context.HttpContext.Response.Headers.Append("Content-Type", "application/json; charset=utf-8");

        // The whole object, including any Details property added by the subclass, is written as
        // one JSON string.
        await context.HttpContext.Response.WriteAsync(JObject.FromObject(this).ToString());
    }

    public static ErrorResult Create(string requestId, Exception exception)
    {
        return exception is FaultException<ClientSideExecution> ? new ScriptLauncherErrorResult(requestId, exception) : new ErrorResult(requestId, exception);
    }

    private class ScriptLauncherErrorResult : ErrorResult
    {
        public ScriptLauncherErrorResult(string requestId, Exception exception) : base(requestId, exception)
        {
        }

        /// <summary>
        /// Needed so Newtonsoft includes this extra member when serializing the subclass.
        /// </summary>
        [JsonProperty]
        public object Details => Exception.Details;
    }
}
