// Stand-in for Enterprise Library Caching: a cache manager over System.Runtime.Caching.MemoryCache with sliding expirations.
using System;
using System.Linq;
using System.Runtime.Caching;
using Microsoft.Practices.EnterpriseLibrary.Caching.Expirations;

namespace Microsoft.Practices.EnterpriseLibrary.Caching
{
    /// <summary>
    /// Priority of a cached item.
    /// </summary>
    public enum CacheItemPriority
    {
        Normal
    }

    /// <summary>
    /// Called when a cached item is removed (none is passed here).
    /// </summary>
    public interface ICacheItemRefreshAction
    {
    }

    /// <summary>
    /// A cache of objects by key.
    /// </summary>
    public interface ICacheManager
    {
        void Add(string key, object value, CacheItemPriority scavengingPriority, ICacheItemRefreshAction refreshAction, params ICacheItemExpiration[] expirations);

        bool Contains(string key);

        object this[string key] { get; }
    }

    /// <summary>
    /// Gives the cache manager.
    /// </summary>
    public static class CacheFactory
    {
        public static ICacheManager GetCacheManager()
        {
            return new CacheManager(MemoryCache.Default);
        }
    }

    internal class CacheManager : ICacheManager
    {
        private readonly MemoryCache cache;

        public CacheManager(MemoryCache cache)
        {
            this.cache = cache;
        }

        public void Add(string key, object value, CacheItemPriority scavengingPriority, ICacheItemRefreshAction refreshAction, params ICacheItemExpiration[] expirations)
        {
            var policy = new CacheItemPolicy();
            var sliding = expirations.OfType<SlidingTime>().FirstOrDefault();
            if (sliding != null)
                policy.SlidingExpiration = sliding.ItemSlidingExpiration;

            // MemoryCache holds no null values: adding null leaves the key empty.
            if (value == null)
                cache.Remove(key);
            else
                cache.Set(key, value, policy);
        }

        public bool Contains(string key)
        {
            return cache.Contains(key);
        }

        public object this[string key]
        {
            get { return cache.Get(key); }
        }
    }
}

namespace Microsoft.Practices.EnterpriseLibrary.Caching.Expirations
{
    /// <summary>
    /// When a cached item expires.
    /// </summary>
    public interface ICacheItemExpiration
    {
    }

    /// <summary>
    /// Expires an item that has not been read for the given time.
    /// </summary>
    public class SlidingTime : ICacheItemExpiration
    {
        public SlidingTime(TimeSpan slidingExpiration)
        {
            ItemSlidingExpiration = slidingExpiration;
        }

        public TimeSpan ItemSlidingExpiration { get; private set; }
    }
}
