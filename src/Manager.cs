/*
 * Creates synchronous S3-backed caches on demand, one per key, and keeps a single manager per
 * instance name and type pair. The connection settings are stored once and passed unchanged to
 * every Cache<T> it builds.
 */
using System;

namespace Mirinex.Cache.AWS_S3
{
    public class Manager<T, Key> : ManagerBase<T, Key,Cache<T>> where T : class
    {

        private string[] serversUrl;
        private string bucketName = "";
        private string accessKey = "";
        private string secretKey = "";

        public Manager(string keyPrefix, Func<Key, T> func, TimeSpan expiration, string[] serversUrl, string bucket, string accessKey, string secretKey, Func<Key, string> keyValueSelector = null) : base(keyPrefix, func, expiration, keyValueSelector)
        {
            this.bucketName = bucket;
            this.serversUrl = serversUrl;
            this.accessKey = accessKey;
            this.secretKey = secretKey;
        }

        /// <summary>
        /// Each key gets its own Cache, named by the manager prefix plus keyValueSelector(key); the
        /// loader ignores its argument and calls contentFunc with the captured key.
        /// </summary>
        protected override Cache<T> getNewTCacheInstance(Key key, TimeSpan expiration, Func<Key, T> contentFunc)
        {
            return new Cache<T>(serversUrl, bucketName, accessKey, secretKey, expiration, (keyPrefix + keyValueSelector(key)), (o) => contentFunc(key));
        }

        public static Manager<T, Key> GetSafeInstance(string instanceName, Func<Key, T> func, TimeSpan expiration, string[] serversUrl, string bucketName, string accessKey, string secretKey, Func<Key, string> keyValueSelector = null)
        {
            lock (instancesLock)
            {
                // The registry key joins the name and both type names, e.g.
                // "users|System.String|System.Int32". The first call's settings and name, used as
                // keyPrefix, win, and later calls with the same triple get that manager whatever
                // they pass.
                string registryKey = instanceName + "|" + typeof(T).ToString() + "|" + typeof(Key).ToString();

                if (!instances.ContainsKey(registryKey))
                    instances[registryKey] = new Manager<T, Key>(instanceName, func, expiration, serversUrl, bucketName, accessKey, secretKey, keyValueSelector);

                return (Manager<T, Key>)instances[registryKey];
            }
        }
    }
}
