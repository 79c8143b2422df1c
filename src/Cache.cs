/*
 * One cached value kept under one key in an S3 bucket. Get returns the stored value when the
 * provider says it exists, otherwise it runs the loader, stores the result with the expiration and
 * returns it. Synchronous: it waits on the provider's tasks.
 */
using System;

namespace Mirinex.Cache.AWS_S3
{
    public class Cache<T> where T : class
    {
        private ICacheProviderAsync<T> provider;
        private TimeSpan expiration;
        private string key;
        private Func<string, T> loader;

        public Cache(string[] serversUrl, string bucketName, string accessKey, string secretKey, TimeSpan expiration, string key, Func<string, T> loader)
        {
            this.expiration = expiration;
            this.key = key;
            this.loader = loader;
            provider = new CacheProviderAsync<T>(serversUrl, bucketName, accessKey, secretKey, expiration);
            provider.Init();
        }

        public T Get()
        {
            if (provider.ExistsAsync(key).Result)
                return provider.GetAsync(key).Result;

            T value = loader(key);
            provider.InsertAsync(key, value, expiration).Wait();
            return value;
        }
    }
}
