/*
 * Asynchronous counterpart of ManagerBase: one CacheAsync per key, made on first use by the
 * derived manager, with loaders that return tasks, and the registry GetSafeInstance fills.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Mirinex.Cache.AWS_S3
{
    public abstract class ManagerBaseAsync<T, Key, TCache> where T : class where TCache : CacheAsync<T>
    {
        protected static object instancesLock = new object();
        protected static Dictionary<string, ManagerBaseAsync<T, Key, TCache>> instances = new Dictionary<string, ManagerBaseAsync<T, Key, TCache>>();

        protected string keyPrefix;
        /// <summary>
        /// Turns a key into the text of its cache name; key.ToString() when none is given.
        /// </summary>
        protected Func<Key, string> keyValueSelector;

        private Func<Key, Task<T>> func;
        private TimeSpan expiration;
        private Dictionary<Key, TCache> caches = new Dictionary<Key, TCache>();

        protected ManagerBaseAsync(string keyPrefix, Func<Key, Task<T>> func, TimeSpan expiration, Func<Key, string> keyValueSelector)
        {
            this.keyPrefix = keyPrefix;
            this.func = func;
            this.expiration = expiration;
            this.keyValueSelector = keyValueSelector ?? (k => k.ToString());
        }

        protected abstract TCache getNewTCacheInstance(Key key, TimeSpan expiration, Func<Key, Task<T>> contentFunc);

        public Task<T> GetAsync(Key key)
        {
            TCache cache;
            lock (caches)
            {
                if (!caches.TryGetValue(key, out cache))
                    caches[key] = cache = getNewTCacheInstance(key, expiration, func);
            }
            return cache.GetAsync();
        }
    }
}
