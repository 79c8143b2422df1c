/*
 * The cache provider as the caches see it: Init first, then insert, check and read entries by key.
 */
using System;
using System.Threading.Tasks;

namespace Mirinex.Cache.AWS_S3
{
    public interface ICacheProviderAsync<T> where T : class
    {
        void Init();

        Task InsertAsync(string key, T value, TimeSpan expiration);

        Task<bool> ExistsAsync(string key);

        Task<T> GetAsync(string key);
    }
}
