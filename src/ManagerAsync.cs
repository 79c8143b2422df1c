/*
 * Asynchronous counterpart of the synchronous manager: it creates S3-backed CacheAsync instances
 * on demand, one per key, and keeps a single manager per instance name and type pair. Stored
 * connection settings are passed unchanged to each cache, and loaders return tasks.
 */
using System;
using System.Threading.Tasks;

namespace Mirinex.Cache.AWS_S3
{
    public class ManagerAsync<T, Key> : ManagerBaseAsync<T, Key, CacheAsync<T>> where T : class
    {

        private string[] serversUrl;
        private string bucketName = "";
        private string accessKey = "";
        private string secretKey = "";

        public ManagerAsync(string keyPrefix, Func<Key, Task<T>> func, TimeSpan expiration, string[] serversUrl, string bucket, string accessKey, string secretKey, Func<Key, string> keyValueSelector = null) : base(keyPrefix, func, expiration, keyValueSelector)
        {
            this.bucketName = bucket;
            this.serversUrl = serversUrl;
            this.accessKey = accessKey;
            this.secretKey = secretKey;
        }

        /// <summary>
        /// Each key gets its own CacheAsync, named by the manager prefix plus
        /// keyValueSelector(key); the loader ignores its argument and returns the task from
        /// contentFunc with the captured key.
        /// </summary>
        protected override CacheAsync<T> getNewTCacheInstance(Key key, TimeSpan expiration, Func<Key, Task<T>> contentFunc)
        {
            return new CacheAsync<T>(serversUrl, bucketName, accessKey, secretKey, expiration, (keyPrefix + keyValueSelector(key)), (o) => contentFunc(key));
        }

        public static ManagerAsync<T, Key> GetSafeInstance(string instanceName, Func<Key, Task<T>> func, TimeSpan expiration, string[] serversUrl, string bucketName, string accessKey, string secretKey, Func<Key, string> keyValueSelector = null)
        {
            lock (instancesLock)
            {
                // The registry key joins the name and both type names, e.g.
                // "users|System.String|System.Int32". The first call's settings and name, used as
                // keyPrefix, win, and later calls with the same triple get that manager whatever
                // they pass.
                string registryKey = instanceName + "|" + typeof(T).ToString() + "|" + typeof(Key).ToString();

                if (!instances.ContainsKey(registryKey))
                    instances[registryKey] = new ManagerAsync<T, Key>(instanceName, func, expiration, serversUrl, bucketName, accessKey, secretKey, keyValueSelector);

                return (ManagerAsync<T, Key>)instances[registryKey];
            }
        }
    }
}
