/*
 * Talks to OpenAI-style chat endpoints and to OAuth 2.0 token endpoints, each call using its own
 * HttpClient from the injected factory. AcquireOAuth20AccessToken posts a client-credentials form
 * and returns the access token, or throws a CalculationException. SendChatCompletion validates the
 * endpoint address, derives the SDK base endpoint from it and sends the caller's raw body. It
 * returns HTTP error responses and transport failures as an OpenAiHttpResponse instead of
 * throwing. IsOAuthAccessTokenExpired inspects such a response and reports whether it looks like a
 * rejected or expired token.
 */
using System;
using System.ClientModel;
using System.ClientModel.Primitives;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using OpenAI;
using OpenAI.Chat;
using Selvano.Utils;
using Selvano.Utils.Calc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
    internal sealed class OpenAiChatCompletionClient
    {
        private readonly IOpenAiHttpClientFactory _httpClientFactory;

        public OpenAiChatCompletionClient(IOpenAiHttpClientFactory httpClientFactory)
        {
            _httpClientFactory = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        }

        /// <summary>
        /// Parsing happens before any request, so a malformed secret fails with the configuration
        /// errors from Parse and never reaches the network.
        /// </summary>
        internal string AcquireOAuth20AccessToken(string serializedCredentials)
        {
            return AcquireOAuth20AccessToken(OpenAiOAuth20ClientCredentials.Parse(serializedCredentials));
        }

        internal string AcquireOAuth20AccessToken(OpenAiOAuth20ClientCredentials credentials)
        {
            var formContent = new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = credentials.ClientId,
                ["client_secret"] = credentials.ClientSecret
            };

            // When both values are present, resource takes precedence over scope, but Parse
            // rejects secrets that set both, so normally at most one is present.
            if (!string.IsNullOrWhiteSpace(credentials.Resource))
            {
                formContent["resource"] = credentials.Resource;
            }
            else if (!string.IsNullOrWhiteSpace(credentials.Scope))
            {
                formContent["scope"] = credentials.Scope;
            }

            using (var httpClient = _httpClientFactory.CreateClient())
            using (var request = new HttpRequestMessage(HttpMethod.Post, credentials.TokenEndpointUri))
            {
                request.Content = new FormUrlEncodedContent(formContent);

                HttpResponseMessage response;
                try
                {
                    // The send blocks on the async call. Network failures and cancellations, which
                    // HttpClient also raises on timeout, become CalculationExceptions with the
                    // external-exception code.
                    response = httpClient.SendAsync(request).GetAwaiter().GetResult();
                }
                catch (HttpRequestException)
                {
                    throw new CalculationException("OAuth 2.0 client-credentials token request failed.", ExceptionCodes.ExternalException);
                }
                catch (OperationCanceledException)
                {
                    throw new CalculationException("OAuth 2.0 client-credentials token request timed out.", ExceptionCodes.ExternalException);
                }

                using (response)
                {
                    // The body is read before the status check, but on failure the exception
                    // carries only the numeric status under "StatusCode".
                    var responseText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                    if (!response.IsSuccessStatusCode)
                    {
                        throw new CalculationException(
                            $"OAuth 2.0 client-credentials token request failed with status code {(int)response.StatusCode}.",
                            ExceptionCodes.ExternalException,
                            new Dictionary<string, object> { ["StatusCode"] = (int)response.StatusCode });
                    }

                    JObject document;
                    try
                    {
                        document = JObject.Parse(responseText);
                    }
                    catch (JsonException)
                    {
                        throw new CalculationException("OAuth 2.0 client-credentials token response was not valid JSON.", ExceptionCodes.ExternalException);
                    }

                    // An absent, null or blank "access_token" is an error; otherwise the token is
                    // returned as given, and no expiry is read from the response.
                    var accessToken = document["access_token"]?.Value<string>();

                    if (string.IsNullOrWhiteSpace(accessToken))
                    {
                        throw new CalculationException("OAuth 2.0 client-credentials token response did not contain an access token.", ExceptionCodes.ExternalException);
                    }

                    return accessToken;
                }
            }
        }

        /// <summary>
        /// Only validation failures throw. A server error comes back with its real status, and a
        /// failure with no HTTP response comes back with status -1, so callers must check
        /// StatusCode.
        /// </summary>
        public OpenAiHttpResponse SendChatCompletion(string address, string apiKey, string body, string trustedAddress)
        {
            if (!Uri.TryCreate(address, UriKind.Absolute, out var endpointUri)
                || endpointUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new CalculationException("OpenAI URL must be an absolute HTTPS URL.", ExceptionCodes.UnsupportedOperation);
            }

            // A null trustedAddress skips this check; otherwise it must itself parse as an
            // absolute HTTPS URI equal to the endpoint.
            if (trustedAddress != null)
            {
                if (!Uri.TryCreate(trustedAddress, UriKind.Absolute, out var trustedUri)
                    || trustedUri.Scheme != Uri.UriSchemeHttps
                    || !endpointUri.Equals(trustedUri))
                {
                    throw new CalculationException("OpenAI URL does not match the trusted endpoint.", ExceptionCodes.UnsupportedOperation);
                }
            }

            // The client and transport are disposed at the end of each call, so nothing is kept
            // between calls.
            using (var httpClient = _httpClientFactory.CreateClient())
            using (var transport = new HttpClientPipelineTransport(httpClient))
            {
                var options = new OpenAIClientOptions
                {
                    Endpoint = GetOpenAiEndpoint(endpointUri),
                    Transport = transport
                };

                // The model name given to ChatClient is fixed. The body string is passed as raw
                // binary content to the protocol-level call, and the raw pipeline response is what
                // gets converted.
                var client = new ChatClient("gpt-5.4", new ApiKeyCredential(apiKey), options);

                try
                {
                    using (var content = BinaryContent.Create(BinaryData.FromString(body)))
                    {
                        var result = client.CompleteChatAsync(content).GetAwaiter().GetResult();
                        return CreateHttpResponse(result.GetRawResponse());
                    }
                }
                catch (ClientResultException exception)
                {
                    // A ClientResultException raised for a non-success status carries the raw
                    // response, so the caller sees that status and body; without one, the status
                    // is -1 and the text is the exception.
                    var response = exception.GetRawResponse();
                    return response == null ? new OpenAiHttpResponse(-1, exception.ToString(), null) : CreateHttpResponse(response);
                }
                catch (HttpRequestException exception)
                {
                    // Status -1 with a null ContentType marks a failure that produced no HTTP
                    // response.
                    return new OpenAiHttpResponse(-1, exception.ToString(), null);
                }
                catch (OperationCanceledException exception)
                {
                    return new OpenAiHttpResponse(-1, exception.ToString(), null);
                }
            }
        }

        /// <summary>
        /// Example: the path "/v1/chat/completions/" is trimmed to "/v1/chat/completions", and the
        /// 17-character suffix is cut to leave "/v1". UriBuilder keeps the scheme, host, port and
        /// query of the input, and the suffix match ignores case.
        /// </summary>
        private static Uri GetOpenAiEndpoint(Uri chatCompletionUri)
        {
            var path = chatCompletionUri.AbsolutePath.TrimEnd('/');
            const string suffix = "/chat/completions";

            if (!path.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                throw new CalculationException("OpenAI URL must end with '/chat/completions'.", ExceptionCodes.UnsupportedOperation);

            var builder = new UriBuilder(chatCompletionUri);
            builder.Path = path[..^suffix.Length];
            return builder.Uri;
        }

        private static OpenAiHttpResponse CreateHttpResponse(PipelineResponse response)
        {
            // A missing Content-Type header leaves contentType null, and the TryGetValue result is
            // not checked.
            response.Headers.TryGetValue("Content-Type", out var contentType);
            return new OpenAiHttpResponse(response.Status, response.Content.ToString(), contentType);
        }

        /// <summary>
        /// A null response gives false, and an empty or non-JSON body is decided by status 401
        /// alone. A JSON body gives true when an error-like property holds, at any depth below it,
        /// a string naming an invalid or expired token, whatever the status; otherwise 401 decides.
        /// Example: a 400 with {"error":{"code":"invalid_token"}} gives true.
        /// </summary>
        internal static bool IsOAuthAccessTokenExpired(OpenAiHttpResponse response)
        {
            if (response == null)
                return false;
            if (string.IsNullOrWhiteSpace(response.ResponseText))
                return response.StatusCode == 401;

            JToken document;
            try
            {
                document = JToken.Parse(response.ResponseText);
            }
            catch (JsonException)
            {
                return response.StatusCode == 401;
            }

            // Every property at any depth of the document is examined, not only those at the top
            // level.
            foreach (var property in EnumerateTokens(document).OfType<JProperty>())
            {
                if (IsOAuthErrorProperty(property.Name) &&
                    EnumerateTokens(property.Value).Any(token => token.Type == JTokenType.String && IsOAuthTokenExpirationError(token.Value<string>())))
                {
                    return true;
                }
            }

            return response.StatusCode == 401;
        }

        /// <summary>
        /// Depth-first pre-order traversal that yields the token itself before its descendants, so
        /// a property's direct string value is tested too.
        /// </summary>
        private static IEnumerable<JToken> EnumerateTokens(JToken token)
        {
            yield return token;
            foreach (var child in token.Children())
            {
                foreach (var result in EnumerateTokens(child)) yield return result;
            }
        }

        private static bool IsOAuthTokenExpirationError(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return false;

            // Example: "Token-Expired" becomes "Token_Expired", which contains "token_expired".
            // "The access token has expired" matches the last clause, because && binds tighter
            // than || and the text contains both "token" and "expir".
            var normalized = value.Replace('-', '_').Replace(' ', '_').Replace('.', '_');

            return normalized.Equals("invalid_token", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("token_expired", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("expired_token", StringComparison.OrdinalIgnoreCase)
                || normalized.Contains("token", StringComparison.OrdinalIgnoreCase) && normalized.Contains("expir", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The "error" prefix matches names such as "error", "errors" and "error_description",
        /// while "code" must match exactly, ignoring case.
        /// </summary>
        private static bool IsOAuthErrorProperty(string propertyName)
        {
            return propertyName.StartsWith("error", StringComparison.OrdinalIgnoreCase)
                || propertyName.StartsWith("oauth", StringComparison.OrdinalIgnoreCase)
                || propertyName.Equals("code", StringComparison.OrdinalIgnoreCase);
        }
    }

    internal sealed record OpenAiHttpResponse(int StatusCode, string ResponseText, string ContentType);
}
