/*
 * Performs one HTTP call described by a string dictionary and reports its status code, body and
 * headers. ReadWebServiceCallParameters pulls out the method, address, body, content type, timeout
 * and encoding, and turns every other entry into a request header. CallWebService sends the
 * request and polls the pending tasks once a second so an aborted operation is noticed. It maps
 * HTTP failures to a false result instead of an exception.
 */
using System;
using System.Text;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Selvano.Utils.Integration
{
	public class WebService
	{
		public static System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, string>> ReadWebServiceCallParameters(System.Collections.Generic.IDictionary<string, string> parameters, out string method, out string address, out string body, out string contentType, out int timeout, out System.Text.Encoding encoding)
		{
			method = Functions.GetParameterValue(parameters, "Method", "GET", optional: true);
			address = Functions.GetParameterValue(parameters, "Address", "", optional: true);
			body = Functions.GetParameterValue(parameters, "Body", "", optional: true);
			contentType = Functions.GetParameterValue(parameters, "Content-Type", "", optional: true);
			// Content-Type wins over ContentType; application/json applies only when both are
			// empty or absent.
			if (string.IsNullOrEmpty(contentType))
			{
				contentType = Functions.GetParameterValue(parameters, "ContentType", "application/json", optional: true);
			}
			// Timeout is in milliseconds: the default 60000 is one minute.
			timeout = Functions.GetParameterValue<int>(parameters, "Timeout", 60000, optional: true);
			encoding = System.Text.Encoding.GetEncoding(Functions.GetParameterValue(parameters, "Encoding", "UTF-8", optional: true));
			// Keys are compared exactly, case included, so "method" is not reserved and is sent as
			// a header.
			var reservedKeys = new[] { "Method", "Address", "Body", "Timeout", "ContentType", "Content-Type", "ExecuteInClientSide", "CatchOperationExceptions" };
			var additionalParameters = parameters
				.Where(item => !reservedKeys.Any(key => key.Equals(item.Key)))
				.ToDictionary(key => key.Key, val  => val.Value);
			return additionalParameters;
		}
		/// <summary>Calls a web service with the given parameters returning true, if the call was successful and the status code is in the success range (2xx).
		/// The response text is returned in the out parameter responseText. If the web service request fails, the responseText will contain the exception text.</summary>
		public static bool CallWebService(out int statusCode, out string responseText, System.Collections.Generic.IDictionary<string, string> parameters, bool allowForwardingNetworkCredentials)
		{
			// Discards the headers returned by the fuller overload.
			return CallWebService(out statusCode, out responseText, out _, parameters, allowForwardingNetworkCredentials);
		}

		/// <summary>As above, also giving the headers of the response (content headers included, values joined by ", "); null when there was no response.</summary>
		public static bool CallWebService(out int statusCode, out string responseText, out System.Collections.Generic.Dictionary<string, string> responseHeaders, System.Collections.Generic.IDictionary<string, string> parameters, bool allowForwardingNetworkCredentials = false)
		{
			responseText = null;
			responseHeaders = null;
			statusCode = -1;
			bool success;
			var additionalParameters = ReadWebServiceCallParameters(parameters, out var method, out var address, out var body, out var contentType, out var timeout, out var encoding);

			using (var handler = new System.Net.Http.HttpClientHandler())
			{
				// Forwarding the process's default network credentials is opt-in per call and also
				// needs allowForwardingNetworkCredentials; without it the call throws.
				if (Functions.StringToBool(Functions.GetParameterValue(parameters, "DefaultNetworkCredentials", "False", true)))
				{
					if (!allowForwardingNetworkCredentials)
						throw UnsupportedOperation.Make("Using default network credentials is not allowed in this service configuration");

					handler.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
				}
				// The server certificate is accepted only when validation found no SSL policy
				// error.
				handler.ServerCertificateCustomValidationCallback =
					(request, certificate, chain, certErrors) => certErrors == System.Net.Security.SslPolicyErrors.None;
				var client = new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromMilliseconds(timeout) };
				try
				{
					var uri = new System.Uri(address);
					additionalParameters.Each(item => client.DefaultRequestHeaders.Add(item.Key, item.Value));
					Task<HttpResponseMessage> task;
					// Only GET, POST, PUT and DELETE are supported, matched case-sensitively; a
					// body and content type are sent only with POST and PUT.
					switch (method)
					{
						case "GET":
							task = client.GetAsync(uri);
							break;
						case "POST":
							task = client.PostAsync(uri, new System.Net.Http.StringContent(body, encoding, contentType));
							break;
						case "PUT":
							task = client.PutAsync(uri, new System.Net.Http.StringContent(body, encoding, contentType));
							break;
						case "DELETE":
							task = client.DeleteAsync(uri);
							break;
						default:
							throw UnsupportedOperation.Make("Unsupported HTTP method: " + method);
					}
					HttpResponseMessage webResponse = null;
					try
					{
						// Waiting in one-second slices lets ProgressHelper.CheckOperationAborted
						// run while the request is pending.
						while (!task.Wait(1000))
						{
							ProgressHelper.CheckOperationAborted();
						}
						webResponse = task.Result;
						statusCode = (int)webResponse.StatusCode;
						responseHeaders = webResponse.Headers.Concat(webResponse.Content.Headers)
							.ToDictionary(header => header.Key, header => string.Join(", ", header.Value), StringComparer.OrdinalIgnoreCase);
						success = webResponse.IsSuccessStatusCode;

						var task2 = webResponse.Content.ReadAsStringAsync();
						while (!task2.Wait(1000))
						{
							ProgressHelper.CheckOperationAborted();
						}
						responseText = task2.Result;
						// This runs after the body is read. For a 404 with body "not found", the
						// HttpRequestException handler below keeps statusCode 404, responseText
						// "not found" and the headers, and the method returns false.
						webResponse.EnsureSuccessStatusCode(); // Throws if not succeeded.
					}
					catch (System.Net.WebException ex)
					{
						statusCode = (int)((System.Net.HttpWebResponse)ex.Response).StatusCode;
						responseText = ex.ToString();
						success = false;
					}
					catch (System.Net.Http.HttpRequestException ex)
					{
						// webResponse is null when the request itself failed, which gives -1.
						statusCode = (webResponse != null) ? (int)webResponse.StatusCode : -1;
						responseText = responseText ?? ex.ToString();
						success = false;
					}
					catch (AggregateException aex)
					{
						// Task.Wait wraps failures in AggregateException; only HTTP and web
						// exceptions count as handled, and Handle rethrows any other inner
						// exception, such as the cancellation from a timeout.
						aex.Handle(ex => ex is HttpRequestException || ex is System.Net.WebException);
						statusCode = (webResponse != null) ? (int)webResponse.StatusCode : -1;
						responseText = aex.ToString();
						success = false;
					}
				}
				finally
				{
					client?.Dispose();
				}
			}
			return success;
		}
	}
}
