using System;
using System.Linq;
using Microsoft.Practices.EnterpriseLibrary.Caching;
using Microsoft.Practices.EnterpriseLibrary.Caching.Expirations;
using Ninject.Core;

namespace Selvano.Reporting.Word.BusinessLogic.WebServiceClient
{
    /// <summary>
    /// Implementation of <see cref="IWebServiceResultCache"/> to cache web-service class query results.
    /// </summary>
    public class WebServiceResultCache : IWebServiceResultCache
    {
        /// <summary>
        /// Caches query results, property values and images under keys built from string parts.
        /// </summary>
        private readonly ICacheManager cacheManager;

        /// <summary>
        /// Initializes a new instance of the <see cref="WebServiceResultCache"/> class.
        /// </summary>
        /// <param name="cacheInstance">Microsoft cache instance to be used in caching.</param>
        [Inject]
        public WebServiceResultCache(ICacheManager cacheInstance)
        {
            cacheManager = cacheInstance;
        }

        /// <summary>
        /// Adds an object to cache.
        /// </summary>
        /// <param name="value">The object to be added.</param>
        /// <param name="cacheIdParts">Parts for generating the cache id for the object.</param>
        public void Add(object value, params string[] cacheIdParts)
        {
            var id = GenerateCacheId(cacheIdParts);
            // Uses a 30-second sliding expiration, so an entry stays while it is read at least
            // once every 30 seconds.
            cacheManager.Add(id, value, CacheItemPriority.Normal, null, new SlidingTime(TimeSpan.FromSeconds(30)));
        }

        /// <summary>
        /// Retrieves an object from cache or returns <code>null</code>.
        /// </summary>
        /// <typeparam name="T">The common type of the cached object.</typeparam>
        /// <param name="cacheIdParts">Parts for the cache id.</param>
        /// <returns>Desired object or <code>null</code>.</returns>
        public T GetValue<T>(params string[] cacheIdParts)
        {
            string id = GenerateCacheId(cacheIdParts);
            if (cacheManager.Contains(id))
            {
                object value = cacheManager[id];
                // An entry of another type counts as a miss and gives default(T), which is null
                // for reference types.
                if (value is T)
                {
                    return (T)value;
                }
            }

            return default(T);
        }

        /// <summary>
        /// Concatenates the given parts to a cache id.
        /// </summary>
        /// <param name="idParts">The array of string parts.</param>
        /// <returns>Cache id string.</returns>
        private static string GenerateCacheId(params string[] idParts)
        {
            // Parts are joined with "::" and the key is upper-cased, so keys ignore case;
            // ("s1","q","a") gives "S1::Q::A".
            return idParts.Aggregate(string.Empty, (accu, next) =>
                {
                    // While the key is still empty, leading null or empty parts are dropped, so an
                    // empty session id does not add a separator.
                    if (!string.IsNullOrEmpty(accu))
                    {
                        return accu + "::" + (next ?? string.Empty);
                    }
                    return next;
                }).ToUpperInvariant();
        }
    }
}
