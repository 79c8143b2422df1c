/*
 * Keeps one cache per key, made on first use by the derived manager, and the registry of managers
 * that GetSafeInstance fills.
 */
using System;
using System.Collections.Generic;

namespace Mirinex.Cache.AWS_S3
{
    public abstract class ManagerBase<T, Key, TCache> where T : class where TCache : Cache<T>
    {
        protected static object instancesLock = new object();
        protected static Dictionary<string, ManagerBase<T, Key, TCache>> instances = new Dictionary<string, ManagerBase<T, Key, TCache>>();

        protected string keyPrefix;
        /// <summary>
        /// Turns a key into the text of its cache name; key.ToString() when none is given.
        /// </summary>
        protected Func<Key, string> keyValueSelector;

        private Func<Key, T> func;
        private TimeSpan expiration;
        private Dictionary<Key, TCache> caches = new Dictionary<Key, TCache>();

        protected ManagerBase(string keyPrefix, Func<Key, T> func, TimeSpan expiration, Func<Key, string> keyValueSelector)
        {
            this.keyPrefix = keyPrefix;
            this.func = func;
            this.expiration = expiration;
            this.keyValueSelector = keyValueSelector ?? (k => k.ToString());
        }

        protected abstract TCache getNewTCacheInstance(Key key, TimeSpan expiration, Func<Key, T> contentFunc);

        public T Get(Key key)
        {
            TCache cache;
            lock (caches)
            {
                if (!caches.TryGetValue(key, out cache))
                    caches[key] = cache = getNewTCacheInstance(key, expiration, func);
            }
            return cache.Get();
        }
    }
}
