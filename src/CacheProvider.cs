/*
 * Holds the state that every S3 cache provider of one type T shares: the S3 clients, one per
 * server URL, and the JSON options used to decode values.
 */
using System.Collections.Generic;
using System.Text.Json;
using Amazon.S3;

namespace Mirinex.Cache.AWS_S3
{
    public class CacheProvider<T>
    {
        public static Dictionary<string, AmazonS3Client> SharedConnections = new Dictionary<string, AmazonS3Client>();

        public static JsonSerializerOptions jSerOptions = new JsonSerializerOptions();
    }
}
