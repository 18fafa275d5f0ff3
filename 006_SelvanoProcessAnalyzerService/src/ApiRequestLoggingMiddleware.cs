using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Selvano.ProcessAnalyzer.Common;
using Selvano.Utils;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Selvano.ProcessAnalyzer.Service;

/// <summary>
/// Logs each request on arrival and completion and turns unhandled exceptions into an error page
/// response. The middleware is built once, so the counters are shared by all concurrent requests.
/// </summary>
public class ApiRequestLoggingMiddleware(RequestDelegate next)
{
	/// <summary>
	/// Started minus finished gives the number of requests in flight. Both are only changed through
	/// Interlocked.
	/// </summary>
	private int _requestsStartedCounter;
	private int _requestsFinishedCounter;

	readonly RequestDelegate _next = next;

	public async Task Invoke(HttpContext context)
	{
		#region Start of method
		var functionName = MethodBase.GetCurrentMethod()!.GetMethodNameForLogging();
		// Falls back to an all-zero GUID string when no activity is current, so the id is never
		// null.
		var requestId = Activity.Current?.Id ?? Guid.Empty.ToString();
		var sw = new DebugTimer();
		sw.Start();

		string? reasonPhrase = null;

		// Incremented before the try so that the finally block's increment always has a matching
		// start.
		Interlocked.Increment(ref _requestsStartedCounter);

		try
		{
			Log.WriteLogEntry($"Received {requestId}: {context.Connection.RemoteIpAddress} {context.Request.Method} {context.Request.GetDisplayUrl()}. # Requests being served: {_requestsStartedCounter - _requestsFinishedCounter} ({_requestsStartedCounter}).", ErrorCode.Debug, functionName: functionName);

			// Items.Add throws if the key is already present, so this must run once per request.
			context.Items.Add(Selvano.ProcessAnalyzer.Common.Constants.EnvironmentPropertyRequestId, requestId);

			await _next(context);
		}
		catch (TaskCanceledException)
		{
			// A TaskCanceledException is only logged; no error response is produced for it.
			reasonPhrase = "Task was canceled";
			Log.WriteLogEntry(reasonPhrase, ErrorCode.TaskCanceledException, functionName: functionName);
		}
		catch (OperationCanceledException ex)
		{
			reasonPhrase = "Task was aborted";
			Log.WriteLogEntry(reasonPhrase, ErrorCode.OperationCanceledException, functionName: functionName);

			// The handled result is ignored here, so a cancellation that arrives after the
			// response has started is swallowed rather than rethrown.
			await HandleException(functionName, ex, context, requestId);
		}
		catch (Exception ex)
		{
			reasonPhrase = ex.Message;

			// Returns false when the response has already started. Rethrowing in that case lets
			// the server abort the partly written response.
			var isHandled = await HandleException(functionName, ex, context, requestId);
			if (!isHandled)
				throw;
        }
		finally
		{
			// Runs on success, handled failure and rethrow alike, so the in-flight count cannot
			// drift upward.
			Interlocked.Increment(ref _requestsFinishedCounter);

			var response = context.Response;

			Log.WriteLogEntry($"Processed {requestId}: {context.Connection.RemoteIpAddress} {context.Request.Method} {context.Request.GetDisplayUrl()}: {response.StatusCode} {reasonPhrase} {sw.GetElapsedTimeString()}. # Requests still being processed: {_requestsStartedCounter - _requestsFinishedCounter}  ({_requestsStartedCounter}).", ErrorCode.Debug, functionName: functionName);
		}
		#endregion
	}

	/// <summary>
	/// Reruns the rest of the pipeline against "/error" with the exception features set. Returns
	/// true when an error response was produced.
	/// </summary>
	private async Task<bool> HandleException(string functionName, Exception ex, HttpContext context, string requestId)
	{
        #region HandleException

		Log.WriteLogEntryForException(ex, null, null, functionName: functionName, additionalMessage: "Exception occurred while processing request " + requestId);

		// Intercept exception and execute ExceptionHandler middleware.
		// What we do here is essentially the same thing that happens when the ExceptionHandler receives an exception
		// (i.e. the exception is thrown within it) except that we don't re-throw so process propagation doesn't stop.

		// If the response has already started, we have to re-throw the exception so that response is ended.
		if (context.Response.HasStarted)
			return false;

        // Captured before the rewrite so that both the feature path and the final restore see the
        // caller's path.
        var originalPath = context.Request.Path;
		try
		{
			// Set the path to the error page (just as the exception handler middleware does):
			context.Request.Path = "/error";

			// Clear any response, it will be overwritten (just as the exception handler middleware does):
			context.Response.Clear();
			// Clear the endpoint chosen for the original path, so that routing selects the error page (just as the exception handler middleware does):
			context.SetEndpoint(null);

			// Set the exception path feature (used by the error page):
			var feature = new ExceptionHandlerFeature()
			{
                Error = ex,
                Path = originalPath.Value ?? ""
            };
			// Set under both interfaces because error pages may query either one.
			context.Features.Set<IExceptionHandlerFeature>(feature);
			context.Features.Set<IExceptionHandlerPathFeature>(feature);

			// Ensure error status code is 500:
			context.Response.StatusCode = 500;
			// Any exception thrown while rendering the error page propagates out of Invoke.
			await _next(context);
		}
		finally
			{ context.Request.Path = originalPath; }

        return true;
        #endregion
    }

}
