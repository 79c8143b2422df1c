/*
 * Asynchronous counterpart of Cache: one value kept under one key in an S3 bucket, read from the
 * bucket when there, else produced by a loader that returns a task, stored and returned.
 */
using System;
using System.Threading.Tasks;

namespace Mirinex.Cache.AWS_S3
{
    public class CacheAsync<T> where T : class
    {
        private ICacheProviderAsync<T> provider;
        private TimeSpan expiration;
        private string key;
        private Func<string, Task<T>> loader;

        public CacheAsync(string[] serversUrl, string bucketName, string accessKey, string secretKey, TimeSpan expiration, string key, Func<string, Task<T>> loader)
        {
            this.expiration = expiration;
            this.key = key;
            this.loader = loader;
            provider = new CacheProviderAsync<T>(serversUrl, bucketName, accessKey, secretKey, expiration);
            provider.Init();
        }

        public async Task<T> GetAsync()
        {
            if (await provider.ExistsAsync(key))
                return await provider.GetAsync(key);

            T value = await loader(key);
            await provider.InsertAsync(key, value, expiration);
            return value;
        }
    }
}
