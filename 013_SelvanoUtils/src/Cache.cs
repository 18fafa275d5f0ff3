using System.Text.RegularExpressions;
using Microsoft.Extensions.Caching.Memory;

namespace Selvano.Utils
{
    /// <summary>
    /// In-memory cache of loaded objects by key, with sliding expiration and priority. A value is
    /// loaded once: readers of a key that is being loaded wait for it (or, when they ask not to
    /// block, get nothing).
    /// </summary>
    public class Cache
    {
        private readonly MemoryCache _cache = new MemoryCache(new MemoryCacheOptions());

        private static MemoryCacheEntryOptions Options(TimeSpan slidingExpiration, CacheItemPriority priority)
        {
            return new MemoryCacheEntryOptions { SlidingExpiration = slidingExpiration, Priority = priority };
        }

        /// <summary>
        /// The cached value of the key; when there is none, getDataFunc loads it and it is cached.
        /// A load that fails is not cached.
        /// </summary>
        public T Get<T>(string cacheKey, Func<T> getDataFunc, TimeSpan slidingExpiration, CacheItemPriority priority) where T : class
        {
            Lazy<object> entry;
            lock (_cache)
            {
                if (!_cache.TryGetValue(cacheKey, out entry))
                {
                    entry = new Lazy<object>(() => getDataFunc(), LazyThreadSafetyMode.ExecutionAndPublication);
                    _cache.Set(cacheKey, entry, Options(slidingExpiration, priority));
                }
            }

            try
            {
                return entry.Value as T;
            }
            catch
            {
                lock (_cache)
                {
                    if (_cache.TryGetValue(cacheKey, out Lazy<object> current) && ReferenceEquals(current, entry)) _cache.Remove(cacheKey);
                }

                throw;
            }
        }

        /// <summary>
        /// The cached value of the key, or null. A value still being loaded is waited for when
        /// blockIfLoading, else null is returned.
        /// </summary>
        public T GetIfAvailable<T>(string cacheKey, bool blockIfLoading = true) where T : class
        {
            if (!_cache.TryGetValue(cacheKey, out Lazy<object> entry)) return null;
            if (!entry.IsValueCreated && !blockIfLoading) return null;
            try
            {
                return entry.Value as T;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The same with a System.Runtime.Caching priority: NotRemovable entries are never removed.
        /// </summary>
        public T Get<T>(string cacheKey, Func<T> getDataFunc, TimeSpan slidingExpiration, System.Runtime.Caching.CacheItemPriority priority) where T : class
        {
            return Get(cacheKey, getDataFunc, slidingExpiration, ToPriority(priority));
        }

        public void SetValue<T>(string cacheKey, T value, TimeSpan slidingExpiration, System.Runtime.Caching.CacheItemPriority priority)
        {
            SetValue(cacheKey, value, slidingExpiration, ToPriority(priority));
        }

        private static CacheItemPriority ToPriority(System.Runtime.Caching.CacheItemPriority priority)
        {
            return priority == System.Runtime.Caching.CacheItemPriority.NotRemovable ? CacheItemPriority.NeverRemove : CacheItemPriority.Normal;
        }

        public void SetValue<T>(string cacheKey, T value, TimeSpan slidingExpiration, CacheItemPriority priority = CacheItemPriority.Normal)
        {
            lock (_cache)
            {
                _cache.Set(cacheKey, new Lazy<object>(value), Options(slidingExpiration, priority));
            }
        }

        public bool CacheIsLoadingObjectWithKey<T>(string cacheKey) where T : class
        {
            return _cache.TryGetValue(cacheKey, out Lazy<object> entry) && !entry.IsValueCreated;
        }

        /// <summary>
        /// Restarts the sliding expiration of the key.
        /// </summary>
        public void Touch<T>(string cacheKey)
        {
            _cache.TryGetValue(cacheKey, out _);
        }

        public void RemoveCachedItem(string cacheKey)
        {
            _cache.Remove(cacheKey);
        }

        public IEnumerable<string> GetCachedKeys()
        {
            return _cache.Keys.OfType<string>().ToList();
        }

        public void RemoveCachedDataMatchingRegexp(Regex regexp)
        {
            foreach (var key in GetCachedKeys().Where(key => regexp.IsMatch(key)))
            {
                _cache.Remove(key);
            }
        }

        public int CountCachedDataMatchingRegexp(Regex regexp)
        {
            return GetCachedKeys().Count(key => regexp.IsMatch(key));
        }

        /// <summary>
        /// Removes every entry, of every priority.
        /// </summary>
        public void ClearInMemoryCache(bool clearAll = true)
        {
            _cache.Clear();
        }

        /// <summary>
        /// Removes the expired entries and, unless expiredOnly, all entries that may be removed
        /// (every priority but NeverRemove).
        /// </summary>
        public void Trim(bool expiredOnly)
        {
            _cache.Compact(expiredOnly ? 0 : 1);
        }
    }
}
