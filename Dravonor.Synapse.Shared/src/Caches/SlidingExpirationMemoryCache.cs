using System;
using System.Runtime.Caching;

namespace Dravonor.Synapse.Shared.Caches
{
    /// <summary>
    /// Entries expire only after going unread for the sliding window. Each Get resets the timer.
    /// </summary>
    public class SlidingExpirationMemoryCache<T> : MemoryCacheBase<T> where T : class
    {
        private readonly CacheItemPolicy _slidingItemPolicy;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="slidingExpiration">Duration of inactivity for which an item can remain untouched in the cache.</param>
        public SlidingExpirationMemoryCache(TimeSpan slidingExpiration) : base(slidingExpiration)
        {
            // One policy instance is shared by all entries because a sliding window is relative
            // and needs no timestamp.
            _slidingItemPolicy = new CacheItemPolicy { SlidingExpiration = slidingExpiration };
        }

        /// <summary>
        /// Puts a new entry in the cache using a key. If an entry already exists with the same key, it will be overwritten.
        /// </summary>
        /// <param name="key">Unique key.</param>
        /// <param name="cacheObject">A serializable object.</param>
        public override void Put(string key, T cacheObject)
        {
            MemoryCache.Set(key, cacheObject, _slidingItemPolicy);
        }

        /// <summary>
        /// Allows Putting objects to the cache whose expirations can be disabled.
        /// </summary>
        /// <param name="key">Unique key.</param>
        /// <param name="cacheObject">A serializable object.</param>
        /// <param name="disableExpiration">Disables the expiration when set to true.</param>
        public override void Put(string key, T cacheObject, bool disableExpiration = false)
        {
            MemoryCache.Set(key, cacheObject ?? default, disableExpiration ? NoExparationPolicy : _slidingItemPolicy);
        }

        /// <summary>
        /// Determines if the cache contains a cached object with the specified key.
        /// </summary>
        /// <param name="key">Unique key.</param>
        /// <returns>True if the object exists, false otherwise.</returns>
        public bool ContainsKey(string key)
        {
            return MemoryCache.Contains(key);
        }

        /// <summary>
        /// Pops the cached object that corresponds to the specified key.
        /// </summary>
        /// <param name="key">Unique key.</param>
        /// <returns>A object type C if existing in the cache or null or default (T) for non-existing object.</returns>
        public T Pop(string key)
        {
            // Remove returns the removed value, so this is an atomic read-and-delete. It yields
            // null when the key is absent.
            return (T)MemoryCache.Remove(key);
        }
    }    
}
