using System;
using System.Runtime.Caching;

namespace Dravonor.Synapse.Shared.Caches
{
    /// <summary>
    /// Each entry expires a fixed time after its own Put, no matter how often it is read.
    /// </summary>
    public class AbsoluteExpirationMemoryCache<T> : MemoryCacheBase<T> where T : class
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="absoluteTimeSpan">Duration it takes for a cache item to expire.</param>
        public AbsoluteExpirationMemoryCache(TimeSpan absoluteTimeSpan) : base(absoluteTimeSpan) {}

        /// <summary>
        /// Prepares and returns a MemoryCache.CacheItemPolicy object that instructs Windows to automatically remove an item from the cache after
        /// the specified duration between adds unless disableExpiration is set to true when adding.
        /// </summary>
        /// <returns>Cache Item Policy.</returns>
        private CacheItemPolicy CreateAbsolutePolicy()
        {
            // The expiry is computed on each call, so overwriting a key restarts its lifetime.
            return new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.Now.Add(ExpirationTimeSpan) };
        }

        /// <summary>
        /// Puts a new entry in the cache using a key. If an entry already exists with the same key, it will be overwritten.
        /// </summary>
        /// <param name="key">Unique key.</param>
        /// <param name="cacheObject">A serializable object.</param>
        public override void Put(string key, T cacheObject)
        {
            MemoryCache.Set(key, cacheObject, CreateAbsolutePolicy());
        }

        /// <summary>
        /// Allows Putting objects to the cache whose expirations can be disabled.
        /// </summary>
        /// <param name="key">Unique key.</param>
        /// <param name="cacheObject">A serializable object.</param>
        /// <param name="disableExpiration">Disables the expiration when set to true.</param>
        public override void Put(string key, T cacheObject, bool disableExpiration = false)
        {
            MemoryCache.Set(key, cacheObject ?? default, disableExpiration ? NoExparationPolicy : CreateAbsolutePolicy());
        }

        /// <summary>
        /// Puts a new entry in the cache using a key and forced expiration date. If an entry already exists with the same key, it will be overwritten.
        /// </summary>
        /// <param name="key">Unique key.</param>
        /// <param name="cacheObject">A serializable object.</param>
        /// <param name="absoluteExpiration">Forced expiration date.</param>
        public void Put(string key, T cacheObject, DateTimeOffset absoluteExpiration)
        {
            // Caller supplies the exact expiry time; ExpirationTimeSpan is ignored.
            MemoryCache.Set(key, cacheObject, new CacheItemPolicy { AbsoluteExpiration = absoluteExpiration } );
        }

        /// <summary>
        /// Removes a cached object from the cache.
        /// </summary>
        /// <param name="key">Unique key.</param>
        /// <param name="cacheObject">A cached object.</param>
        public void Remove(string key, T cacheObject)
        {
            MemoryCache.Remove(key);
        }
    }
}
