/*
 * Registers six calculation functions that each send one JSON POST to a remote web service and
 * turn its reply into a calculation value. Each function evaluates its arguments to
 * invariant-culture strings, then hands a callback to WrapMeaWsCall. That wrapper reads the
 * connection settings, authenticates to get a session id, and runs the callback with the session
 * id, base URL and HTTP client. It then logs off and disposes the client. Replies are JSON objects
 * whose "d" property holds the result, and id lists are passed as comma-joined strings.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Selvano.Utils.Calc.Context;
using Selvano.Utils.Calc.Domain;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using ParameterDefinition = Selvano.Utils.Calc.FunctionDefinition.ParameterDefinition;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc.Context
{
	/// <summary>
	/// The function lambdas and WrapMeaWsCall cast to this type and to a MeaConnection root, so the
	/// functions only work in a context of this class under such a root.
	/// </summary>
	public class MeaConnectionCalculationContext : BaseContext
	{
		/// <summary>
		/// The four functions that write data carry CalculationPrivate. GetAttribute, GetGraphImage
		/// and QueryObjects carry LibraryShared and CalculationIndependent instead.
		/// </summary>
		public static void RegisterToFunctionLibrary()
		{
			FunctionLibrary.Instance.RegisterFunctions<MeaConnectionCalculationContext>(new Selvano.Utils.Calc.BuiltInFunction[]
			{
				Function("GetAttribute", new[] { new ParameterDefinition("objectId", true), new ParameterDefinition("attribute", true), new ParameterDefinition("options") },
					(Selvano.Utils.Calc.Context.BaseContext ctx, FunctionArgs args) =>
				{
					var context = (MeaConnectionCalculationContext)ctx;
					// Convert.ToString turns a null result into an empty string, so a null
					// objectId is sent as "" rather than JSON null.
					string objectId = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0], null), CultureInfo.InvariantCulture);
					string attribute = Convert.ToString(context.EvaluateChildExpression(args.Parameters[1], null), CultureInfo.InvariantCulture);
					// An omitted optional argument stays null and is serialized as JSON null,
					// unlike a required argument that evaluates to null.
					string options = args.Parameters.Length > 2 ? Convert.ToString(context.EvaluateChildExpression(args.Parameters[2], null), CultureInfo.InvariantCulture) : null;
					return context.WrapMeaWsCall((sessionId, meaUrl, client) =>
					{
						// The anonymous type's property names become the JSON keys, so renaming
						// these locals changes the request body the service receives.
						var c = new StringContent(JsonConvert.SerializeObject(new
						{
							sessionId,
							objectId,
							attribute,
							options
						}), Encoding.UTF8, "application/json");
						// The HTTP status is not checked here; a failed reply surfaces when its
						// body is parsed, and any exception is wrapped by WrapMeaWsCall.
						var response = client.PostAsync(meaUrl + "GetAttributeAsString", c);
						// The reply's "d" property is converted to text; if it is missing, the
						// function returns null.
						string s = JObject.Parse(response.Result.Content.ReadAsStringAsync().Result)["d"]?.ToString();
						return s;
					});
				}, FunctionDefinition.FlagsType.LibraryShared | FunctionDefinition.FlagsType.CalculationShared | FunctionDefinition.FlagsType.CalculationIndependent),
				Function("GetGraphImage", new[] { new ParameterDefinition("objectId", true), new ParameterDefinition("options") },
					(Selvano.Utils.Calc.Context.BaseContext ctx, FunctionArgs args) =>
				{
					var context = (MeaConnectionCalculationContext)ctx;
					string objectId = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0], null), CultureInfo.InvariantCulture);
					string options = args.Parameters.Length > 1 ? Convert.ToString(context.EvaluateChildExpression(args.Parameters[1], null), CultureInfo.InvariantCulture) : null;
					return context.WrapMeaWsCall((sessionId, meaUrl, client) =>
					{
						var c = new StringContent(JsonConvert.SerializeObject(new
						{
							sessionId,
							objectId,
							attribute = "graph",
							options
						}), Encoding.UTF8, "application/json");
						var response = client.PostAsync(meaUrl + "GetBinaryData", c);
						var o = JObject.Parse(response.Result.Content.ReadAsStringAsync().Result)["d"];
						// "Content" is read as an array of numbers, each converted to a byte; for
						// example [1,2,3] becomes "AQID" in Base64. A number above 255 throws an
						// OverflowException, which the wrapper converts to an interface error.
						byte[] data = o?["Content"]?.Select(Convert.ToByte).ToArray();
						return data != null ? Convert.ToBase64String(data) : null;
					});
				}, FunctionDefinition.FlagsType.LibraryShared | FunctionDefinition.FlagsType.CalculationShared | FunctionDefinition.FlagsType.CalculationIndependent),
				Function("SetAttribute",
					new[] { new ParameterDefinition("objectIds", true), new ParameterDefinition("attribute", true), new ParameterDefinition("value", true), new ParameterDefinition("options") },
					(Selvano.Utils.Calc.Context.BaseContext ctx, FunctionArgs args) =>
				{
					var context = (MeaConnectionCalculationContext)ctx;
					// Accepts a single id or an array of ids, which GetObjectIdsParameter joins
					// with commas.
					string objectIds = GetObjectIdsParameter(context, args, 0);
					string attribute = Convert.ToString(context.EvaluateChildExpression(args.Parameters[1], null), CultureInfo.InvariantCulture);
					string value = Convert.ToString(context.EvaluateChildExpression(args.Parameters[2], null), CultureInfo.InvariantCulture);
					string options = args.Parameters.Length > 3 ? Convert.ToString(context.EvaluateChildExpression(args.Parameters[3], null), CultureInfo.InvariantCulture) : null;
					return context.WrapMeaWsCall((sessionId, meaUrl, client) =>
					{
						var c = new StringContent(JsonConvert.SerializeObject(new
						{
							sessionId,
							objectIds,
							attribute,
							value,
							options
						}), Encoding.UTF8, "application/json");
						var response = client.PostAsync(meaUrl + "SetAttribute", c);
						string s = JObject.Parse(response.Result.Content.ReadAsStringAsync().Result)["d"]?.ToString();
						return s;
					});
				}, FunctionDefinition.FlagsType.CalculationShared | FunctionDefinition.FlagsType.CalculationPrivate),
				Function("QueryObjects",
					new[] { new ParameterDefinition("query", true), new ParameterDefinition("attributes", true), new ParameterDefinition("sortBy"), new ParameterDefinition("criteria"), new ParameterDefinition("options") },
					(Selvano.Utils.Calc.Context.BaseContext ctx, FunctionArgs args) =>
				{
					var context = (MeaConnectionCalculationContext)ctx;
					string query = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0], null), CultureInfo.InvariantCulture);
					string attributes = Convert.ToString(context.EvaluateChildExpression(args.Parameters[1], null), CultureInfo.InvariantCulture);
					string sortBy = args.Parameters.Length > 2 ? Convert.ToString(context.EvaluateChildExpression(args.Parameters[2], null), CultureInfo.InvariantCulture) : null;
					string criteria = args.Parameters.Length > 3 ? Convert.ToString(context.EvaluateChildExpression(args.Parameters[3], null), CultureInfo.InvariantCulture) : null;
					string options = args.Parameters.Length > 4 ? Convert.ToString(context.EvaluateChildExpression(args.Parameters[4], null), CultureInfo.InvariantCulture) : null;
					return context.WrapMeaWsCall((sessionId, meaUrl, client) =>
					{
						var c = new StringContent(JsonConvert.SerializeObject(new
						{
							sessionId,
							query,
							attributes,
							sortBy,
							criteria,
							options
						}), Encoding.UTF8, "application/json");
						var response = client.PostAsync(meaUrl + "QueryObjects", c);
						// The reply is converted into plain dictionaries and arrays, so callers
						// never receive JSON token types for objects or arrays.
						return UnifyDataStructure(JObject.Parse(response.Result.Content.ReadAsStringAsync().Result)["d"]);
					});
				}, FunctionDefinition.FlagsType.LibraryShared | FunctionDefinition.FlagsType.CalculationShared | FunctionDefinition.FlagsType.CalculationIndependent),
				Function("CreateObject",
					new[] { new ParameterDefinition("namespaceId", true), new ParameterDefinition("objectTypeName", true), new ParameterDefinition("name", true), new ParameterDefinition("parentIds", true), new ParameterDefinition("attributes", true), new ParameterDefinition("options") },
					(Selvano.Utils.Calc.Context.BaseContext ctx, FunctionArgs args) =>
				{
					var context = (MeaConnectionCalculationContext)ctx;
					string namespaceId = Convert.ToString(context.EvaluateChildExpression(args.Parameters[0], null), CultureInfo.InvariantCulture);
					string objectTypeName = Convert.ToString(context.EvaluateChildExpression(args.Parameters[1], null), CultureInfo.InvariantCulture);
					string name = Convert.ToString(context.EvaluateChildExpression(args.Parameters[2], null), CultureInfo.InvariantCulture);
					string parentIds = GetObjectIdsParameter(context, args, 3);
					// Attributes are evaluated as an object, not a string, so a dictionary-like
					// value can be converted; null becomes an empty dictionary.
					object attributesObject = context.EvaluateChildExpression(args.Parameters[4], null);
					var attributesDict = attributesObject != null
						? Selvano.Utils.Calc.Functions.ConvertToDictionary(attributesObject, true)
						: new Dictionary<string, string>();
					string options = args.Parameters.Length > 5 ? Convert.ToString(context.EvaluateChildExpression(args.Parameters[5], null), CultureInfo.InvariantCulture) : null;
					return context.WrapMeaWsCall((sessionId, meaUrl, client) =>
					{
						var c = new StringContent(JsonConvert.SerializeObject(new
						{
							sessionId,
							namespaceId,
							objectTypeName,
							name,
							parentIds,
							attributes = attributesDict.Select(kvp => new object[] { kvp.Key, kvp.Value }).ToArray(),
							options,
						}), Encoding.UTF8, "application/json");
						var response = client.PostAsync(meaUrl + "CreateObject", c);
						string s = JObject.Parse(response.Result.Content.ReadAsStringAsync().Result)["d"]?.ToString();
						return s;
					});
				}, FunctionDefinition.FlagsType.CalculationShared | FunctionDefinition.FlagsType.CalculationPrivate),
				Function("DeleteObject", new[] { new ParameterDefinition("objectIds", true), new ParameterDefinition("options") },
					(Selvano.Utils.Calc.Context.BaseContext ctx, FunctionArgs args) =>
				{
					var context = (MeaConnectionCalculationContext)ctx;
					string objectIds = GetObjectIdsParameter(context, args, 0);
					string options = args.Parameters.Length > 1 ? Convert.ToString(context.EvaluateChildExpression(args.Parameters[1], null), CultureInfo.InvariantCulture) : null;
					// The type argument is given explicitly because the callback returns
					// EmptyResult rather than a string.
					return context.WrapMeaWsCall<object>((sessionId, meaUrl, client) =>
					{
						var c = new StringContent(JsonConvert.SerializeObject(new
						{
							sessionId,
							objectIds,
							options,
						}), Encoding.UTF8, "application/json");
						var response = client.PostAsync(meaUrl + "DeleteObject", c);
						// The reply is parsed only so that a non-JSON body throws; its content is
						// discarded.
						JObject.Parse(response.Result.Content.ReadAsStringAsync().Result);
						return EmptyResult.Instance;
					});
				}, FunctionDefinition.FlagsType.CalculationShared | FunctionDefinition.FlagsType.CalculationPrivate),
			});
		}

		public MeaConnectionCalculationContext(BaseContext parent) : base(parent)
		{
		}

		/// <summary>
		/// Do a HttpClient call to MEA using a Callback function that uses the client call.
		/// This shares the initialization and disposal code among all of the SELVANO MEA API calls.
		/// </summary>
		/// <typeparam name="T">Return type of the call.</typeparam>
		/// <param name="meaWsCallingFunc">sessionId, meaUrl, HttpClient</param>
		/// <returns>Return value from the given callback.</returns>
		private T WrapMeaWsCall<T>(Func<string, string, HttpClient, T> meaWsCallingFunc)
		{
			// Throws InvalidCastException if the root context is not a MeaConnection.
			var me = ((MeaConnection)Root);
			// With a key, the JSON settings come from secure storage for the project, or project 0
			// if ProjectId is null. Without a key, the default connection string is used.
			string connectionStringJson = me.ConnectionStringKey != null
				? Core.SecureValueStorage.GetSecureValue(SecureValueStorage.ItemType.SelvanoMea, me.ProjectId.GetValueOrDefault(), me.ConnectionStringKey, false)
				: GetDefaultMeaConnectionString();
			// Both null and empty count as "not found", and the error message names the key and
			// project that were tried.
			if (string.IsNullOrEmpty(connectionStringJson))
			{
				string keyDescription = me.ConnectionStringKey != null ? ($"key {me.ConnectionStringKey} in project {me.ProjectId}") : "default connection string";
				throw MeaInterfaceError.Make("SELVANO MEA connection string not found for " + keyDescription, null);
			}
			MeaConnectionSettings settings;
			// Parse connection string into object
			try
			{
				// Only a JsonException is reported as an invalid connection string; the checks
				// below throw their own messages for missing url, logOnName or password.
				settings = JsonConvert.DeserializeObject<MeaConnectionSettings>(connectionStringJson);
				if (settings == null) throw MeaInterfaceError.Make("Deserialized SELVANO MEA connection parameters are null", null);
				if (string.IsNullOrEmpty(settings.Url?.ToString())) throw MeaInterfaceError.Make("SELVANO MEA connection string property \"url\" is null or empty", null);
				if (string.IsNullOrEmpty(settings.LogOnName)) throw MeaInterfaceError.Make("SELVANO MEA connection string property \"logOnName\" is null or empty", null);
				if (string.IsNullOrEmpty(settings.Password)) throw MeaInterfaceError.Make("SELVANO MEA connection string property \"password\" is null or empty", null);
			}
			catch (JsonException rr)
			{
				throw MeaInterfaceError.Make("Invalid SELVANO MEA connection string", rr);
			}
			// Do Web Service authentication
			var c = new HttpClient();
			// The client is created before this try, so the finally disposes it on every path
			// after creation, including authentication failures.
			try
			{
				// Every endpoint name is appended directly to this base URL, for example url +
				// "Authenticate".
				var url = settings.GetUrlEndingWithSlash();
				HttpResponseMessage httpResp;
				try
				{
					// Blocking on Result throws any network failure, wrapped in an
					// AggregateException; the catch below reports it as an initialization error.
					httpResp = c.PostAsync(url + "Authenticate", settings.AuthenticationRequestContent()).Result;
				}
				catch (Exception ee)
				{
					throw MeaInterfaceError.Make("Error occurred in initializing SELVANO MEA communication", ee);
				}
				// A non-success status, an empty body, a missing or empty "d", or a non-JSON body
				// all give the same "authentication failed" error.
				if (!httpResp.IsSuccessStatusCode)
				{
					throw MeaInterfaceError.Make("SELVANO MEA authentication failed", null);
				}
				string contentStr = httpResp.Content.ReadAsStringAsync().Result;
				if (string.IsNullOrEmpty(contentStr))
				{
					throw MeaInterfaceError.Make("SELVANO MEA authentication failed", null);
				}
				string sessionId;
				try
				{
					var json = JObject.Parse(contentStr);
					// The session id is the text of "d"; it is passed to the callback and used
					// again for log off.
					sessionId = json["d"]?.ToString();
					if (string.IsNullOrEmpty(sessionId))
					{
						throw MeaInterfaceError.Make("SELVANO MEA authentication failed", null);
					}
				}
				catch (JsonException)
				{
					throw MeaInterfaceError.Make("SELVANO MEA authentication failed", null);
				}
				// Now it's all setup for the actual call
				try
				{
					// The inner finally logs off whether the callback returns or throws. The outer
					// catch wraps any exception from either one, so a log-off failure replaces a
					// successful result with an error.
					try
					{
						return meaWsCallingFunc(sessionId, url, c);
					}
					finally
					{
						// Finally clause handles the log off
						var logOffUri = new UriBuilder(url + "LogOff")
						{
							Query = "sessionId=%22" + sessionId + "%22"
						};
						httpResp = c.GetAsync(logOffUri.Uri).Result;
						// The log-off reply body is read to completion and discarded.
						_ = httpResp.Content.ReadAsStringAsync().Result;
					}
				}
				catch (Exception ex)
				{
					throw MeaInterfaceError.Make("Error occurred in using SELVANO MEA communication", ex);
				}
			}
			finally
			{
				c?.Dispose();
			}
		}

		/// <summary>
		/// Throws InvalidCastException if the context is not a MeaConnectionCalculationContext.
		/// </summary>
		internal static MeaConnectionCalculationContext AsMeaConnectionContext(BaseContext context) => (MeaConnectionCalculationContext)context;

		/// <summary>
		/// Evaluates the argument at parameterIndex. If it converts to an array, for example [12,
		/// 34], the result is "12,34"; otherwise a single value such as 5 becomes "5".
		/// </summary>
		internal static string GetObjectIdsParameter(BaseContext context, FunctionArgs args, int parameterIndex)
		{
			object value = context.EvaluateChildExpression(args.Parameters[parameterIndex], null);
			if (global::Selvano.Utils.Calc.Functions.TryConvertToArray(value, out object[] idObjects, false))
				return string.Join(",", idObjects.Select(id => Convert.ToString(id, CultureInfo.InvariantCulture)));
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		internal static object UnifyDataStructure(object o)
		{
			if (o is JObject jObject)
			{
				// Nested JSON objects are converted recursively, so {"a":{"b":[1,2]}} becomes a
				// dictionary whose "a" entry is a dictionary whose "b" entry is an object array.
				return jObject.ToObject<IDictionary<string, object>>().ToDictionary(k => k.Key, v => UnifyDataStructure(v.Value));
			}
			else if (o is JArray jArray)
			{
				// Array elements go through the same recursion, so objects inside arrays also
				// become dictionaries.
				return jArray.ToObject<List<object>>().Select(UnifyDataStructure).ToArray();
			}
			else
			{
				// Any other value, including null and a top-level JValue, is returned as it is.
				return o;
			}
		}
	}
}
