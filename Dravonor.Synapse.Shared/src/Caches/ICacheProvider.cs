using System.Collections.Generic;

namespace Dravonor.Synapse.Shared.Caches
{
    /// <summary>
    /// Providing an generic interface for cache services
    /// </summary>
    public interface ICacheProvider<T> where T : class
    {
        /// <summary>
        /// Returns the cached object with the given key. Returns null if not found.
        /// </summary>
        T GetOrNull(string key);
       
        /// <summary>
        /// Inserts the given object to the cache. Overrides if already exists.
        /// </summary>
        void Put(string key, T cacheObject);

        /// <summary>
        /// Removes the cached object from the given key.
        /// </summary>
        void Remove(string key);

        /// <summary>
        /// Returns a finite generic enumerator that iterates through the cache.
        /// </summary>
        IEnumerable<T> Values { get; }

        /// <summary>
        /// Returns a finite string of the keys in the cache.
        /// </summary>
        IEnumerable<string> Keys { get; }
        
        /// <summary>
        /// Returns the total number of objects in the cache.
        /// </summary>
        long Count { get; }
    }
}
