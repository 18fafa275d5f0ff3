/*
 * Caches OAuth access tokens per credential set, keyed by the hash from
 * OpenAiOAuth20ClientCredentials.CacheKey, and lets concurrent callers share one fetch.
 * GetOrCreate returns an entry holding the token together with the exact Lazy that produced it.
 * Invalidate later removes the cached token only while that same Lazy is still stored, so an old
 * entry cannot evict a token fetched after it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace Selvano.ProcessAnalyzer.Common.Core.InMemory.Calc
{
    internal sealed class OpenAiOAuth20AccessTokenCache
    {
        private readonly ConcurrentDictionary<string, Lazy<string>> _accessTokens
            = new ConcurrentDictionary<string, Lazy<string>>(StringComparer.Ordinal);

        public OpenAiOAuth20AccessTokenCacheEntry GetOrCreate(string serializedCredentials, Func<OpenAiOAuth20ClientCredentials, string> accessTokenFactory)
        {
            if (accessTokenFactory == null)
                throw new ArgumentNullException(nameof(accessTokenFactory));

            var credentials = OpenAiOAuth20ClientCredentials.Parse(serializedCredentials);
            var cacheKey = credentials.CacheKey;
            // With ExecutionAndPublication, each stored Lazy runs the factory at most once.
            // GetOrAdd may build spare Lazy wrappers in a race, but only the stored one is
            // returned and evaluated.
            var lazyAccessToken = _accessTokens.GetOrAdd(
                cacheKey,
                _ => new Lazy<string>(() => accessTokenFactory(credentials), LazyThreadSafetyMode.ExecutionAndPublication));

            try
            {
                return new OpenAiOAuth20AccessTokenCacheEntry(cacheKey, lazyAccessToken, lazyAccessToken.Value, credentials.ResourceServerEndpoint);
            }
            catch
            {
                // A Lazy in this mode keeps rethrowing the exception from its first run, so the
                // failed Lazy is removed and the next call can retry.
                Remove(cacheKey, lazyAccessToken);
                throw;
            }
        }

        public void Invalidate(OpenAiOAuth20AccessTokenCacheEntry entry)
        {
            if (entry != null)
            {
                Remove(entry.CacheKey, entry.LazyAccessToken);
            }
        }

        public void Clear()
        {
            _accessTokens.Clear();
        }

        /// <summary>
        /// The key/value-pair Remove on the ICollection interface deletes the entry only when both
        /// key and value match, unlike removal by key alone.
        /// </summary>
        private void Remove(string cacheKey, Lazy<string> lazyAccessToken)
        {
            ((ICollection<System.Collections.Generic.KeyValuePair<string, Lazy<string>>>)_accessTokens)
                .Remove(new System.Collections.Generic.KeyValuePair<string, Lazy<string>>(cacheKey, lazyAccessToken));
        }
    }

    internal sealed class OpenAiOAuth20AccessTokenCacheEntry
    {
        public OpenAiOAuth20AccessTokenCacheEntry(
            string cacheKey,
            Lazy<string> lazyAccessToken,
            string accessToken,
            string resourceServerEndpoint)
        {
            CacheKey = cacheKey;
            LazyAccessToken = lazyAccessToken;
            AccessToken = accessToken;
            ResourceServerEndpoint = resourceServerEndpoint;
        }

        public string AccessToken { get; }
        public string ResourceServerEndpoint { get; }
        internal string CacheKey { get; }
        /// <summary>
        /// Kept so that Invalidate can target this exact cached Lazy rather than whatever is under
        /// the key now.
        /// </summary>
        internal Lazy<string> LazyAccessToken { get; }
    }
}
