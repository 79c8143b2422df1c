/*
 * xUnit tests that drive CacheProviderAsync against a live S3 server. Each test builds and
 * initializes providers through S3.Provider, acts through the provider, and then inspects the
 * bucket directly with the SDK client to check object keys, bodies and metadata. Most tests use
 * their own object keys in the shared test bucket. timerOf reaches the provider's private timer by
 * reflection so that Init and Dispose can be checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using Amazon.S3.Model;
using Xunit;

namespace Mirinex.Cache.AWS_S3.Tests
{
    /// <summary>
    /// These empty types serve only as T, so the providers in these two tests are closed generic
    /// types distinct from the Item ones, and any static state kept per closed type is not shared
    /// with them.
    /// </summary>
    public class InitProbe { }
    public class DisposeProbe { }

    public class CacheProviderAsyncTests
    {
        /// <summary>
        /// The field is looked up by the name "cleaning". If that field is renamed, GetField
        /// returns null and the call throws NullReferenceException instead of returning a timer.
        /// </summary>
        static Timer timerOf<T>(CacheProviderAsync<T> provider) where T : class =>
            (Timer)typeof(CacheProviderAsync<T>).GetField("cleaning", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(provider);

        [Fact]
        public async Task InitCreatesTheNormalizedBucketAndStartsTheTimer()
        {
            // "ab" is below the three-character minimum that S3 sets for bucket names, so Init is
            // expected to throw. The second call checks that a failed Init fails the same way
            // again.
            var invalid = new CacheProviderAsync<InitProbe>(S3.Servers, "ab", "test", "test", TimeSpan.FromHours(1));
            Assert.Throws<ApplicationException>(() => invalid.Init());
            Assert.Throws<ApplicationException>(() => invalid.Init());

            // The dot is legal in S3 bucket names but is still expected to be dropped along with
            // the underscore and the capitals.
            var provider = S3.Provider<InitProbe>(TimeSpan.FromHours(1), "My_Cache.1");
            S3.Provider<InitProbe>(TimeSpan.FromHours(1), "Other_Cache");
            var buckets = (await S3.Client.ListBucketsAsync()).Buckets;

            Assert.Equal("mycache1", provider.Bucket);
            Assert.Contains(buckets, b => b.BucketName == "mycache1");
            Assert.Contains(buckets, b => b.BucketName == "othercache");
            Assert.True(timerOf(provider).Enabled);
        }

        [Fact]
        public void DisposeStopsTheTimer()
        {
            var provider = S3.Provider<DisposeProbe>(TimeSpan.FromHours(1));
            provider.Dispose();

            Assert.False(timerOf(provider).Enabled);
        }

        [Fact]
        public async Task InsertStoresJsonWithCreatedAndExpiryMetadata()
        {
            var provider = S3.Provider<Item>(TimeSpan.FromHours(1));
            // Ticks are read before the insert, so the created metadata must fall between this
            // value and the ticks read after it.
            long before = DateTime.UtcNow.Ticks;
            await provider.InsertAsync("insert", new Item { Name = "a" }, TimeSpan.FromMinutes(10));

            var stored = await S3.Client.GetObjectAsync(S3.Bucket, "insert");
            // With default serializer options, the property name keeps its declared case.
            Assert.Equal("{\"Name\":\"a\"}", new StreamReader(stored.ResponseStream).ReadToEnd());
            Assert.InRange(long.Parse(stored.Metadata["created"]), before, DateTime.UtcNow.Ticks);
            // expiresAt minus the ticks read before the insert must be at least the 10 minutes
            // given; the extra minute is slack for the time the insert itself takes.
            Assert.InRange(long.Parse(stored.Metadata["expiresAt"]) - before, TimeSpan.FromMinutes(10).Ticks, TimeSpan.FromMinutes(11).Ticks);
        }

        [Fact]
        public async Task InsertOfNullStoresNothing()
        {
            var provider = S3.Provider<Item>(TimeSpan.FromHours(1));
            await provider.InsertAsync("nothing", null, TimeSpan.FromHours(1));

            Assert.False(await S3.Stored("nothing"));
        }

        [Fact]
        public async Task ExistsIsTrueForLiveAndNeverExpiringEntriesFalseForMissing()
        {
            var provider = S3.Provider<Item>(TimeSpan.FromHours(1));
            await provider.InsertAsync("live", new Item { Name = "l" }, TimeSpan.FromHours(1));
            // TimeSpan.Zero is passed as the entry's expiration, and the entry must still count as
            // existing.
            await provider.InsertAsync("forever", new Item { Name = "f" }, TimeSpan.Zero);

            Assert.True(await provider.ExistsAsync("live"));
            Assert.True(await provider.ExistsAsync("forever"));
            Assert.False(await provider.ExistsAsync("missing"));
        }

        [Fact]
        public async Task ExistsDeletesExpiredAndUntaggedEntries()
        {
            var provider = S3.Provider<Item>(TimeSpan.FromHours(1));
            await provider.InsertAsync("expired", new Item { Name = "e" }, TimeSpan.FromMilliseconds(1));
            // Written with the SDK client and without the provider's metadata, so this object has
            // no created or expiresAt values.
            await S3.Client.PutObjectAsync(new PutObjectRequest { BucketName = S3.Bucket, Key = "untagged", ContentBody = "{}" });
            // 20 ms is well past the 1 ms expiry of "expired".
            await Task.Delay(20);

            Assert.False(await provider.ExistsAsync("expired"));
            Assert.False(await provider.ExistsAsync("untagged"));
            // These checks must come after the ExistsAsync calls, because those calls are expected
            // to delete the two objects as a side effect.
            Assert.False(await S3.Stored("expired"));
            Assert.False(await S3.Stored("untagged"));
        }

        [Fact]
        public async Task GetReturnsTheStoredValueAndNullForMissing()
        {
            var provider = S3.Provider<Item>(TimeSpan.FromHours(1));
            await provider.InsertAsync("get", new Item { Name = "g" }, TimeSpan.FromHours(1));

            Assert.Equal("g", (await provider.GetAsync("get")).Name);
            // A missing key gives null, not an exception.
            Assert.Null(await provider.GetAsync("get missing"));
        }

        [Fact]
        public async Task ByteArraysRoundTripRaw()
        {
            var provider = S3.Provider<byte[]>(TimeSpan.FromHours(1));
            byte[] bytes = { 0, 1, 2, 255 };
            await provider.InsertAsync("bytes", bytes, TimeSpan.FromHours(1));

            var stored = new MemoryStream();
            (await S3.Client.GetObjectAsync(S3.Bucket, "bytes")).ResponseStream.CopyTo(stored);
            // The stored body is exactly the four bytes, not JSON text.
            Assert.Equal(bytes, stored.ToArray());
            Assert.Equal(bytes, await provider.GetAsync("bytes"));
        }

        [Fact]
        public async Task RemoveDeletesTheEntry()
        {
            var provider = S3.Provider<Item>(TimeSpan.FromHours(1));
            await provider.InsertAsync("remove", new Item { Name = "r" }, TimeSpan.FromHours(1));
            await provider.RemoveAsync("remove");

            Assert.False(await S3.Stored("remove"));
        }

        [Fact]
        public async Task KeysAreNormalizedAndPermanentProvidersUseTheirOwnFolder()
        {
            var provider = S3.Provider<Item>(TimeSpan.FromHours(1));
            var permanent = S3.Provider<Item>(TimeSpan.Zero);
            await provider.InsertAsync("User 42", new Item { Name = "u" }, TimeSpan.FromHours(1));
            await provider.InsertAsync("Élan Vital", new Item { Name = "e" }, TimeSpan.FromHours(1));
            await permanent.InsertAsync("User 42", new Item { Name = "p" }, TimeSpan.Zero);

            Assert.True(await S3.Stored("user_42"));
            Assert.True(await S3.Stored("elan_vital"));
            // The permanent provider writes to the same bucket but under the "permanent/" folder,
            // so its "User 42" does not overwrite the hourly one.
            Assert.True(await S3.Stored("permanent/user_42"));
            Assert.Equal("u", (await provider.GetAsync("User 42")).Name);
            Assert.Equal("p", (await permanent.GetAsync("User 42")).Name);
            await Assert.ThrowsAsync<ArgumentNullException>(() => provider.ExistsAsync(""));
            // A null key is expected to fail with the same exception type as an empty key.
            await Assert.ThrowsAsync<ArgumentNullException>(() => provider.InsertAsync(null, new Item(), TimeSpan.Zero));
        }
    }
}
