/*
 * Holds the client-credentials secret that token requests are built from, read from a JSON string.
 * Parse deserializes it and enforces the required fields and HTTPS rules, throwing a
 * CalculationException with the unsupported-operation code at the first failure. It also sets
 * TokenEndpointUri, which both the token request and CacheKey rely on. CacheKey reduces the whole
 * credential set to a fixed-length hash that serves as the token cache key.
 */
using Newtonsoft.Json;
using Selvano.Utils;
using Selvano.Utils.Calc;
using System;
using System.Security.Cryptography;
using System.Text;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
    internal sealed class OpenAiOAuth20ClientCredentials
    {
        [JsonProperty("tokenEndpoint")]
        public string TokenEndpoint { get; set; }

        [JsonProperty("clientId")]
        public string ClientId { get; set; }

        [JsonProperty("clientSecret")]
        public string ClientSecret { get; set; }

        [JsonProperty("scope")]
        public string Scope { get; set; }

        [JsonProperty("audience")]
        public string Audience { get; set; }

        [JsonProperty("resource")]
        public string Resource { get; set; }

        [JsonProperty("resourceServerEndpoint")]
        public string ResourceServerEndpoint { get; set; }

        /// <summary>
        /// Never read from JSON; the private setter is used only by Parse, after validation.
        /// </summary>
        [JsonIgnore]
        public Uri TokenEndpointUri { get; private set; }

        /// <summary>
        /// Checks run in this order, and the first failure throws: valid JSON; an object;
        /// tokenEndpoint present and absolute HTTPS; clientId; clientSecret; resourceServerEndpoint
        /// present and absolute HTTPS; and finally not both scope and resource. Audience, scope and
        /// resource are otherwise optional.
        /// </summary>
        public static OpenAiOAuth20ClientCredentials Parse(string serializedCredentials)
        {
            OpenAiOAuth20ClientCredentials credentials;
            try
            {
                credentials = JsonConvert.DeserializeObject<OpenAiOAuth20ClientCredentials>(serializedCredentials);
            }
            catch (JsonException)
            {
                throw CreateConfigurationException("OAuth 2.0 client-credentials secret is not valid JSON.");
            }

            // Input such as the JSON literal null deserializes to no object rather than throwing,
            // so it needs its own check.
            if (credentials == null)
            {
                throw CreateConfigurationException("OAuth 2.0 client-credentials secret must be a JSON object.");
            }

            if (string.IsNullOrWhiteSpace(credentials.TokenEndpoint))
            {
                throw CreateConfigurationException("OAuth 2.0 client-credentials secret is missing 'tokenEndpoint'.");
            }

            // Beyond being absolute, only the scheme is checked; blank values were already
            // rejected above.
            if (!Uri.TryCreate(credentials.TokenEndpoint, UriKind.Absolute, out var tokenEndpointUri)
                || tokenEndpointUri.Scheme != Uri.UriSchemeHttps)
            {
                throw CreateConfigurationException("OAuth 2.0 client-credentials 'tokenEndpoint' must be an absolute HTTPS URL.");
            }

            if (string.IsNullOrWhiteSpace(credentials.ClientId))
            {
                throw CreateConfigurationException("OAuth 2.0 client-credentials secret is missing 'clientId'.");
            }

            if (string.IsNullOrWhiteSpace(credentials.ClientSecret))
            {
                throw CreateConfigurationException("OAuth 2.0 client-credentials secret is missing 'clientSecret'.");
            }

            if (string.IsNullOrWhiteSpace(credentials.ResourceServerEndpoint))
            {
                throw CreateConfigurationException("OAuth 2.0 client-credentials secret is missing 'resourceServerEndpoint'.");
            }

            if (!Uri.TryCreate(credentials.ResourceServerEndpoint, UriKind.Absolute, out var resourceServerEndpointUri)
                || resourceServerEndpointUri.Scheme != Uri.UriSchemeHttps)
            {
                throw CreateConfigurationException("OAuth 2.0 client-credentials 'resourceServerEndpoint' must be an absolute HTTPS URL.");
            }

            // Blank values count as absent, so a secret with an empty scope and a non-empty
            // resource passes.
            if (!string.IsNullOrWhiteSpace(credentials.Scope) && !string.IsNullOrWhiteSpace(credentials.Resource))
            {
                throw CreateConfigurationException("OAuth 2.0 client-credentials secret must not contain both 'scope' and 'resource'.");
            }

            credentials.TokenEndpointUri = tokenEndpointUri;
            return credentials;
        }

        private static CalculationException CreateConfigurationException(string message)
        {
            return new CalculationException(message, ExceptionCodes.UnsupportedOperation);
        }

        internal string CacheKey
        {
            get
            {
                // Every field, including the secret, goes into the key, with the token endpoint
                // normalized through AbsoluteUri. Spellings that normalize to the same URI
                // therefore share a key, while any other differing field gives a new key.
                var value = JsonConvert.SerializeObject(new
                {
                    TokenEndpoint = TokenEndpointUri.AbsoluteUri,
                    ClientId,
                    ClientSecret,
                    Scope,
                    Audience,
                    Resource,
                    ResourceServerEndpoint
                });

                // SHA-256 yields 32 bytes, printed as 64 uppercase hex characters. This needs
                // TokenEndpointUri, so it works only on instances returned by Parse.
                return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
            }
        }
    }
}
