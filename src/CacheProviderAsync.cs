/*
 * Stores cache entries as objects in an S3-compatible bucket, one object per key, with creation
 * and expiry ticks kept as object metadata. Init must run first: it builds or reuses an S3 client
 * shared per first server URL, creates the bucket if the listing shows it missing, and starts an
 * hourly timer. InsertAsync uploads values as raw bytes for byte[] or as JSON otherwise.
 * ExistsAsync reads only metadata and deletes entries that are expired or lack the expiry tag,
 * while GetAsync downloads and decodes without checking expiry. Every key passes through fixKey,
 * so the permanent prefix and normalization apply the same way to every operation.
 */
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using Mirinex.Log;
using Timer = System.Timers.Timer;

namespace Mirinex.Cache.AWS_S3
{
	public class CacheProviderAsync<T> : ICacheProviderAsync<T>, IDisposable where T : class
    {
		/// <summary>
		/// Prefix S3 puts in front of user metadata names; ExistsAsync also looks for the expiry
		/// tag under this prefix in lowercase.
		/// </summary>
		const string _xAmzPrefix = "x-amz-meta-";
        const string _createdMetaTag = "created";
        public const string _expiresAtMetaTag = "expiresAt";

        /// <summary>
        /// Added to every key when the provider's Expiration is zero, which keeps such items under
        /// their own folder in the bucket.
        /// </summary>
        public const string PERMANENT_ITEM_PREFIX = "permanent/";

        public CacheProviderAsync(string[] aWS_S3Servers, string bucketName, string accessKey, string secretKey
            ,TimeSpan expiration, string region = "", string providerId = "")
        {
            AWS_S3Servers = aWS_S3Servers.Select(m => m.StartsWith("http") ? m : "http://" + m).ToArray();
            // Lowercases the name and strips everything but a-z, 0-9 and hyphen, so "My_Cache.1"
            // becomes "mycache1".
            Bucket = Regex.Replace(bucketName.ToLower(), "[^a-z0-9\\-]", "");
            AccessKey = accessKey;
            SecretKey = secretKey;
            Expiration = expiration;
            Region = region;
            ProviderId = providerId;
        }


        /// <summary>
        /// Must be called before any other member, because client stays null until it runs; once
        /// client is set, a further call does nothing.
        /// </summary>
        public void Init()
        {
            ESTraceLogger.Debug("AWS_S3CacheProvider Init: Starting");
            if (client == null)
            {
                lock (_lockconnections)
                {
                    // One client per first server URL is shared through
                    // CacheProvider<T>.SharedConnections, and the lock stops two providers from
                    // creating a client for the same URL at once; only the first server is ever
                    // used. The client is kept only once its bucket is known to exist, so a
                    // failed Init can be called again.
                    AmazonS3Client s3Client;
                    if (CacheProvider<T>.SharedConnections.ContainsKey(AWS_S3Servers.First()))
                        s3Client = CacheProvider<T>.SharedConnections[AWS_S3Servers.First()];
                    else
                    {
                        s3Client = new AmazonS3Client(AccessKey, SecretKey, new AmazonS3Config
                        {
                            AuthenticationRegion = Region,
							ServiceURL = AWS_S3Servers.First(),
                            ForcePathStyle = true,
							Timeout = TimeSpan.FromSeconds(90)
                        });

                        CacheProvider<T>.SharedConnections.Add(AWS_S3Servers.First(), s3Client);
                    }


                    // Blocks until the listing returns. Creation runs when the listing has no
                    // bucket of that name, a null or empty list included, for a shared client
                    // as well as a new one.
                    if (s3Client.ListBucketsAsync().Result?.Buckets?.Any(m => m.BucketName == Bucket) != true)
                    {
                        ESTraceLogger.Debug($"AWS_S3CacheProvider Init: Bucket {AWS_S3Servers.First()} / {Bucket} doesn't exist. Creating new one");
                        try
                        {
                            s3Client.PutBucketAsync(Bucket).Wait();
                        }
                        catch (Exception e)
                        {

                            ESTraceLogger.Fatal("AWS_S3CacheProvider: Created db error " + e.Message, e);

                            // A failed creation is logged as fatal and then thrown as
                            // ApplicationException, so Init fails for the caller.
                            throw new ApplicationException("Cannot created AWS_S3  " + AWS_S3Servers.First() + " / " + Bucket);
                        }
                    }

                    client = s3Client;

                    ESTraceLogger.Debug($"AWS_S3CacheProvider Init: Bucket {AWS_S3Servers.First()} / {Bucket} is live.");

                    // The timer is hooked up and started only on the path where this instance had
                    // no client; Dispose unhooks it.
                    cleaning.Elapsed += Cleaning_Elapsed;
                    cleaning.Start();


                }
            }
        }


        private void Cleaning_Elapsed(object sender, ElapsedEventArgs e)
        {
        }



		public async Task RemoveAsync(string key)
        {
            try
            {
                await client.DeleteObjectAsync(Bucket, fixKey(key));
            }
            catch (Exception ex)
            {
                ESTraceLogger.Error("AWS_S3CacheProvider: remove record " + fixKey(key) + " error " + ex.Message, ex);
            }
        }

		/// <summary>
		/// The expiration is set per call. Zero stores expiresAt as 0, meaning the entry never
		/// expires; otherwise the UTC tick count at which it lapses is stored, so 10 minutes stores
		/// now plus 6,000,000,000 ticks. The permanent prefix depends on the provider's Expiration,
		/// not on this argument.
		/// </summary>
		public async Task InsertAsync(string key ,T value, TimeSpan expiration)
        {
            if (value != null)
            {
                long expirationTime = expiration != TimeSpan.Zero ? DateTime.UtcNow.Add(expiration).Ticks : 0;

                long creationTime = DateTime.UtcNow.Ticks;

                try
                {
                    using (MemoryStream ms = new MemoryStream())
                    using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions()))
                    {
                        // byte[] values are copied verbatim so GetAsync can return them without
                        // JSON; any other value is written as JSON through the writer into the
                        // same stream.
                        if (value is byte[] bytes)
                        {
                            await ms.WriteAsync(bytes, 0, bytes.Length);//write the byte array onto a memory stream
                        }
                        else
                            JsonSerializer.Serialize<T>(writer, value);
                        // The flush pushes buffered JSON into the stream, and the rewind makes the
                        // upload start at byte 0; without them an empty or partial body would be
                        // sent.
                        await writer.FlushAsync();
                        ms.Seek(0L, SeekOrigin.Begin);

                        // AutoCloseStream is off because the using block owns the stream and
                        // disposes it.
                        PutObjectRequest poRequest = new PutObjectRequest()
                        {
                            BucketName = Bucket,
                            Key = fixKey(key),
                            InputStream = ms,
                            AutoCloseStream = false,
                            ContentType = "application/octet-stream"
                        };
                        // Both tick counts are stored as decimal strings, and ExistsAsync parses
                        // expiresAt back with Convert.ToInt64.
                        poRequest.Metadata.Add(_createdMetaTag, creationTime.ToString());
                        poRequest.Metadata.Add(_expiresAtMetaTag, expirationTime.ToString());

                        await client.PutObjectAsync(poRequest);
                    }
                }
                catch (Exception ex)
                {
                    // Upload errors are only logged, so the caller gets a completed task with no
                    // sign of failure.
                    ESTraceLogger.Error("AWS_S3CacheProvider: insert record " + fixKey(key) + " error " + ex.Message, ex);
                }
            }
            else ESTraceLogger.Warning(new LogMessage().SetMessage("AWS_S3CacheProvider> null value").SetLevel(PriorityLevel.Warning)
                .SetCustomKeyValue("objectType", typeof(T).ToString())
                .SetCustomKeyValue("cache key", key));
        }

        /// <summary>
        /// Returns true for a live or non-expiring entry. An expired entry, or one without the
        /// expiry tag, is deleted and reported as false. For example, an entry inserted with a
        /// 10-minute expiration and checked 11 minutes later fails the tick comparison, is removed
        /// and yields false.
        /// </summary>
        public async Task<bool> ExistsAsync(string key)
        {
            try
            {                  
                GetObjectMetadataResponse response =
                    await client.GetObjectMetadataAsync(Bucket, fixKey(key));

                MetadataCollection m = response?.Metadata;
                
                // The tag may come back under its bare name or as the lowercase prefixed form, so
                // both are tried, and the two branches apply the same rule.
                if (m.Keys?.Contains(_expiresAtMetaTag) == true)
                {                   
                    long expireDateTicks = System.Convert.ToInt64(m[_expiresAtMetaTag]);
                    // Zero is the value InsertAsync writes when there is no expiration.
                    if (expireDateTicks == 0)
                        return true;
                    else if(new DateTime(expireDateTicks) < DateTime.UtcNow)
                    {
                        await this.RemoveAsync(key);
                        return false;
                    }
                    else return true;
                }
                else if (m.Keys?.Contains(_xAmzPrefix + _expiresAtMetaTag.ToLower()) == true)
                {
                    long expireDateTicks = System.Convert.ToInt64(m[_xAmzPrefix + _expiresAtMetaTag.ToLower()]);
                    if (expireDateTicks == 0)
                        return true;
                    else if (new DateTime(expireDateTicks) < DateTime.UtcNow)
                    {
                        await this.RemoveAsync(key);
                        return false;
                    }
                    else return true;
                }

                else
                {
					//if mising metadata remove (wrong upload)
					await this.RemoveAsync(key);
                    return false;
                }


            }
			catch (AmazonS3Exception)
			{
				// Service errors, such as the object not existing, count as absent and are not
				// logged.
				return false;
			}
            catch (AmazonClientException ex) 
            { 
                ESTraceLogger.Error("AWS_S3CacheProvider: exists record " + fixKey(key) + " error " + ex.Message, ex);

                return false;
            }
            catch (AggregateException ex)
            {
				if (ex != null)
				{
					if (ex.InnerExceptions?.Count > 0)
					{
						foreach (Exception e in ex.InnerExceptions)
						{
							// Only an exact AmazonS3Exception with status 404 ends the loop early;
							// other inner errors are logged, and the result is still false.
							if (e.GetType() == typeof(AmazonS3Exception) && ((AmazonS3Exception)e).StatusCode == HttpStatusCode.NotFound) return false;
							else ESTraceLogger.Error("AWS_S3CacheProvider: exists record " + fixKey(key) + " error " + e.Message, e);
						}
					}
					else if (ex.InnerException != null)
					{
                        ESTraceLogger.Error("AWS_S3CacheProvider: exists record " + fixKey(key) + " error " + ex.InnerException.Message, ex.InnerException);
                    }
					else
					{
                        ESTraceLogger.Error("AWS_S3CacheProvider: exists record " + fixKey(key) + " error " + ex.Message, ex);
                    }
				}
				return false;

			}
            catch (Exception ex) 
            {
                ESTraceLogger.Error("AWS_S3CacheProvider: exists record " + fixKey(key) + " error " + ex.Message, ex);
                return false;
            }
        }

        /// <summary>
        /// Reads the whole object into memory and never checks expiry, so an expired entry that
        /// ExistsAsync has not yet removed is still returned. byte[] comes back raw; other types
        /// are parsed from UTF-8 JSON using CacheProvider&lt;T&gt;.jSerOptions. Any failure,
        /// including a missing key, is logged and yields null.
        /// </summary>
        public async Task<T> GetAsync(string key)
        {
            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    using var s3Obj = await client.GetObjectAsync(Bucket, fixKey(key));
                    await s3Obj.ResponseStream.CopyToAsync(ms);

                    if (typeof(T) == typeof(byte[]))
                        return ms.ToArray() as T;

                    return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(ms.ToArray()), CacheProvider<T>.jSerOptions);
                }
            }
            catch (Exception ex)
            {
                ESTraceLogger.Error("AWS_S3CacheProvider: get record " + fixKey(key) + " error " + ex.Message, ex);

                return default(T);
            }
        }


        public string[] AWS_S3Servers
        {
            get;
            private set;
        }

        public string Bucket
        {
            get;
            private set;
        }

        public string AccessKey
        {
            get;
            private set;
        }

        public string SecretKey
        {
            get;
            private set;
        }
        
        public TimeSpan Expiration
        {
            get;
        }

        /// <summary>
        /// Maps a caller key to the stored object key for every operation, so an entry is found
        /// only by a provider whose Expiration is zero in the same way. A null or empty key throws
        /// ArgumentNullException.
        /// </summary>
        private string fixKey(string key)
        {
            if (string.IsNullOrEmpty(key))
                throw new ArgumentNullException("key");

			// With a zero provider Expiration, "user42" becomes "permanent/user42" before
			// normalization.
			if (this.Expiration == TimeSpan.Zero)
				key = PERMANENT_ITEM_PREFIX + key;
			
            // Normalization gets the allowed set from Const, which includes "/" alongside a-z,
            // 0-9, ".", "-" and "_", with "_" as the replacement.
            key = TextUtil.NormalizeToPureTextLower(key, Const.DefaultAllowedCharsRegexForNormalizedIdentifierForAWS, "_");

            return key;
        }

        /// <summary>
        /// Static in a generic class, so there is one lock per closed type T, the same scope as
        /// CacheProvider&lt;T&gt;.SharedConnections.
        /// </summary>
        private static object _lockconnections = new object();
        /// <summary>
        /// 60 * 60 * 1000 ms is one hour.
        /// </summary>
        private Timer cleaning = new Timer(60 * 60 * 1000);
        private AmazonS3Client client;

        public string Region { get; private set; }
		public string ProviderId { get; private set; }

		public static Logger ESTraceLogger = Logger.CreateLogger("Mirinex.CacheAsync.AWS_S3.Trace");

        #region IDisposable Support
        private bool disposedValue = false; // Pour détecter les appels redondants

        /// <summary>
        /// Only the timer is released; the S3 client stays open because it sits in the shared
        /// connection table, where other providers can reach it.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    cleaning.Stop();
                    cleaning.Elapsed -= Cleaning_Elapsed;
                    cleaning.Dispose();

                }
                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
