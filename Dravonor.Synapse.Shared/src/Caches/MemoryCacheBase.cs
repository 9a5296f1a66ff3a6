using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;

namespace Dravonor.Synapse.Shared.Caches
{
    /// <summary>
    /// Base for the typed caches. Each instance owns a separate MemoryCache, so keys never collide
    /// between caches.
    /// </summary>
    public abstract class MemoryCacheBase<T> : IEnumerable<KeyValuePair<string, T>>, ICacheProvider<T> where T : class
    {
        protected readonly MemoryCache MemoryCache;
        protected readonly TimeSpan ExpirationTimeSpan;
        protected readonly CacheItemPolicy NoExparationPolicy;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="expirationTimeSpan">Duration it takes for a cache item to expire.</param>
        public MemoryCacheBase(TimeSpan expirationTimeSpan)
        {
            ExpirationTimeSpan = expirationTimeSpan;
            // A GUID name gives every instance its own named store.
            MemoryCache = new MemoryCache(Guid.NewGuid().ToString());
            // A default policy has no expiry, but the entry can still be evicted under memory
            // pressure.
            NoExparationPolicy = new CacheItemPolicy();
        }

        /// <summary>
        /// Puts a new entry in the cache using a key. If an entry already exists with the same key, it will be overwritten.
        /// </summary>
        /// <param name="key">Unique key.</param>
        /// <param name="cacheObject">A serializable object.</param>
        public abstract void Put(string key, T cacheObject);

        /// <summary>
        /// Allows Putting objects to the cache whose expirations can be disabled.
        /// </summary>
        /// <param name="key">Unique key.</param>
        /// <param name="cacheObject">A serializable object.</param>
        /// <param name="disableExpiration">Disables the expiration when set to true.</param>
        public abstract void Put(string key, T cacheObject, bool disableExpiration = false);

        /// <summary>
        /// Returns an item from cache using the key if it exists, or null/default value of object T.
        /// </summary>
        /// <param name="key">Unique key.</param>
        /// <returns>Cached object or null.</returns>
        public T GetOrNull(string key)
        {
            // The direct cast throws if an entry is not a T, and returns null for a missing or
            // expired key.
            return (T)MemoryCache.Get(key);
        }

        /// <summary>
        /// Removes an item from cache using a key.
        /// </summary>
        /// <param name="key">Unique key.</param>
        public void Remove(string key)
        {
            MemoryCache.Remove(key);
        }

        /// <summary>
        /// Obtains an enumerable object for all the values currently available in the cache.
        /// </summary>
        public IEnumerable<T> Values => MemoryCache.AsEnumerable().Select(kv => (T)kv.Value);

        /// <summary>
        /// Obtains an enumerable object for all the keys currently available in the cache.
        /// </summary>
        public IEnumerable<string> Keys => MemoryCache.AsEnumerable().Select(kv => kv.Key);

        /// <summary>
        /// Returns the count of items in the cache.
        /// </summary>
        public long Count => MemoryCache.GetCount();

        /// <summary>
        /// Allows enumeration over all the cached elements.
        /// </summary>
        /// <returns>Items in the cache represented as a key-value pair.</returns>
        public IEnumerator<KeyValuePair<string, T>> GetEnumerator()
        {
            return MemoryCache.AsEnumerable().Select(kv => new KeyValuePair<string, T>(kv.Key, (T)kv.Value)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
