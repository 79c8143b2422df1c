/*
 * Tests for Manager and ManagerAsync against S3. Each test counts loader calls, changes a stored
 * entry behind the manager's back, and then reads the entry with a fresh cache whose loader
 * throws. Together these show that a key is loaded once, and that every later get reads the bucket
 * rather than a copy in memory. The last test checks that GetSafeInstance hands back one manager
 * per name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xunit;

namespace Mirinex.Cache.AWS_S3.Tests
{
    public class ManagerTests
    {
        // A name of its own each run, so that entries left by an earlier run are not found.
        static readonly string run = Guid.NewGuid().ToString("N").Substring(0, 8);

        [Fact]
        public async Task ManagerLoadsEachKeyOnceThenServesItFromS3()
        {
            string name = "manager" + run;
            var loads = new List<int>();
            // The run-specific name acts as the key prefix, and loads records every id the loader
            // is called for.
            var manager = Manager<Item, int>.GetSafeInstance(name, id => { loads.Add(id); return new Item { Name = "loaded " + id }; },
                TimeSpan.FromHours(1), S3.Servers, S3.BucketName, "test", "test");

            Assert.Equal("loaded 1", manager.Get(1).Name);
            Assert.Equal("loaded 2", manager.Get(2).Name);
            // This writes the object the manager uses for id 1, the name followed by "1", through
            // a separate provider over the same bucket.
            await S3.Provider<Item>(TimeSpan.FromHours(1)).InsertAsync(name + "1", new Item { Name = "changed in S3" }, TimeSpan.FromHours(1));
            // The changed value comes back, so Get reads S3 on each call instead of keeping the
            // first loaded value.
            Assert.Equal("changed in S3", manager.Get(1).Name);
            // The loader ran once for each key, and the third Get did not call it.
            Assert.Equal(new[] { 1, 2 }, loads);

            // Because this loader throws, the test passes only if Get finds "loaded 2" in the
            // bucket, stored there by the manager.
            var fresh = new Cache<Item>(S3.Servers, S3.BucketName, "test", "test", TimeSpan.FromHours(1), name + "2", k => throw new InvalidOperationException());
            Assert.Equal("loaded 2", fresh.Get().Name);
        }

        [Fact]
        public async Task ManagerAsyncLoadsEachKeyOnceThenServesItFromS3()
        {
            string name = "managerasync" + run;
            var loads = new List<int>();
            var manager = ManagerAsync<Item, int>.GetSafeInstance(name, id => { loads.Add(id); return Task.FromResult(new Item { Name = "loaded " + id }); },
                TimeSpan.FromHours(1), S3.Servers, S3.BucketName, "test", "test");

            Assert.Equal("loaded 1", (await manager.GetAsync(1)).Name);
            Assert.Equal("loaded 2", (await manager.GetAsync(2)).Name);
            await S3.Provider<Item>(TimeSpan.FromHours(1)).InsertAsync(name + "1", new Item { Name = "changed in S3" }, TimeSpan.FromHours(1));
            Assert.Equal("changed in S3", (await manager.GetAsync(1)).Name);
            Assert.Equal(new[] { 1, 2 }, loads);

            // This checks the same thing for the async path: only a value stored by ManagerAsync
            // lets this throwing loader go unused.
            var fresh = new CacheAsync<Item>(S3.Servers, S3.BucketName, "test", "test", TimeSpan.FromHours(1), name + "2", k => throw new InvalidOperationException());
            Assert.Equal("loaded 2", (await fresh.GetAsync()).Name);
        }

        [Fact]
        public void GetSafeInstanceKeepsOneManagerPerNameAndTypes()
        {
            Func<int, Item> load = id => new Item();
            Func<int, Task<Item>> loadAsync = id => Task.FromResult(new Item());
            var first = Manager<Item, int>.GetSafeInstance("same", load, TimeSpan.Zero, S3.Servers, S3.BucketName, "test", "test");

            // The second call gives a different expiration and bucket yet returns the first
            // manager, so every argument after the name is ignored once that name is registered.
            Assert.Same(first, Manager<Item, int>.GetSafeInstance("same", load, TimeSpan.FromHours(1), S3.Servers, "other", "test", "test"));
            Assert.NotSame(first, Manager<Item, int>.GetSafeInstance("other", load, TimeSpan.Zero, S3.Servers, S3.BucketName, "test", "test"));
            // Repeated ManagerAsync calls with the name "same" likewise return one instance.
            Assert.Same(ManagerAsync<Item, int>.GetSafeInstance("same", loadAsync, TimeSpan.Zero, S3.Servers, S3.BucketName, "test", "test"),
                ManagerAsync<Item, int>.GetSafeInstance("same", loadAsync, TimeSpan.FromHours(1), S3.Servers, "other", "test", "test"));
        }
    }
}
