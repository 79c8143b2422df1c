/*
 * What the tests share: the S3 endpoint from S3_ENDPOINT (a missing one fails every test), the
 * SDK's own client to look into the bucket, and providers over the test bucket.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Amazon.S3;
using Mirinex.Cache.AWS_S3;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Mirinex.Cache.AWS_S3.Tests
{
    /// <summary>
    /// Serialized with its single property as {"Name":...}, the body the insert test expects.
    /// </summary>
    public class Item
    {
        public string Name { get; set; }
    }

    static class S3
    {
        /// <summary>
        /// The throw happens in the static initializer, so every first use of S3 fails with
        /// TypeInitializationException.
        /// </summary>
        public static readonly string[] Servers = { Environment.GetEnvironmentVariable("S3_ENDPOINT")
            ?? throw new InvalidOperationException("S3_ENDPOINT is not set: start moto_server and point S3_ENDPOINT at it") };
        public const string BucketName = "Cache_Tests";
        /// <summary>
        /// This is the normalized form of BucketName that the provider is expected to create. The
        /// raw client reads from it, so it must change whenever BucketName does.
        /// </summary>
        public const string Bucket = "cachetests";
        /// <summary>
        /// Path-style addressing puts the bucket in the URL path instead of the host name, which an
        /// endpoint given as an IP address and port requires.
        /// </summary>
        public static readonly AmazonS3Client Client = new AmazonS3Client("test", "test", new AmazonS3Config { ServiceURL = Servers[0], ForcePathStyle = true });

        public static CacheProviderAsync<T> Provider<T>(TimeSpan expiration, string bucketName = BucketName) where T : class
        {
            // Each call builds and initializes a new provider, so Init runs once per call.
            var provider = new CacheProviderAsync<T>(Servers, bucketName, "test", "test", expiration);
            provider.Init();
            return provider;
        }

        /// <summary>
        /// A metadata request is enough to tell whether the object exists; only NotFound becomes
        /// false, and any other S3 error propagates.
        /// </summary>
        public static async Task<bool> Stored(string objectKey)
        {
            try
            {
                await Client.GetObjectMetadataAsync(Bucket, objectKey);
                return true;
            }
            catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
        }
    }
}
