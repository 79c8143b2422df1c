/*
 * Runs every job of the library against an S3-compatible server and prints what comes back.
 * The endpoint is the first argument, or S3_ENDPOINT: dotnet run --project example -- http://127.0.0.1:5000
 * The library's own log lines go to standard error.
 */
using System;
using System.Threading.Tasks;
using Mirinex.Cache.AWS_S3;

// The ?? binds only to the environment lookup, so the throw happens only when there is no argument
// and S3_ENDPOINT is unset; an argument always wins over the variable.
string endpoint = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("S3_ENDPOINT")
    ?? throw new ArgumentException("Give the S3 endpoint as an argument or in S3_ENDPOINT");
string[] servers = { endpoint };
const string bucket = "My_Cache.1";

var users = new CacheProviderAsync<User>(servers, bucket, "test", "test", TimeSpan.FromHours(1));
// Init comes before any insert or read; the tests expect it to create the bucket and start the
// cleaning timer that Dispose stops at the end.
users.Init();
Console.WriteLine($"Init: bucket {bucket} is {users.Bucket}");

// The tests expect a key such as "User 42" to be stored under the object key "user_42".
await users.InsertAsync("User 42", new User("Ada", 36), TimeSpan.FromHours(1));
await users.InsertAsync("User 43", new User("Linus", 28), TimeSpan.FromHours(1));
foreach (string key in new[] { "User 42", "User 43" })
    Console.WriteLine($"{key}: exists {await users.ExistsAsync(key)}, get {await users.GetAsync(key)}");

// This provider shares the bucket with the users provider; the tests expect byte arrays to be
// stored as raw bytes rather than JSON, so the read gives back "1,2,3,255".
var files = new CacheProviderAsync<byte[]>(servers, bucket, "test", "test", TimeSpan.FromHours(1));
files.Init();
await files.InsertAsync("logo.bin", new byte[] { 1, 2, 3, 255 }, TimeSpan.FromHours(1));
Console.WriteLine($"logo.bin: exists {await files.ExistsAsync("logo.bin")}, get [{string.Join(",", await files.GetAsync("logo.bin"))}]");

// The entry expires after 1 ms and the delay waits 50 ms, so it is past its expiry; the tests
// expect ExistsAsync to report false and delete such an entry.
await users.InsertAsync("brief", new User("Brief", 1), TimeSpan.FromMilliseconds(1));
await Task.Delay(50);
Console.WriteLine($"brief, 50 ms after a 1 ms expiration: exists {await users.ExistsAsync("brief")}");

await users.RemoveAsync("User 42");
Console.WriteLine($"User 42 after RemoveAsync: exists {await users.ExistsAsync("User 42")}");

var permanent = new CacheProviderAsync<User>(servers, bucket, "test", "test", TimeSpan.Zero);
permanent.Init();
await permanent.InsertAsync("User 43", new User("Grace", 85), TimeSpan.Zero);
Console.WriteLine($"permanent User 43: exists {await permanent.ExistsAsync("User 43")}, get {await permanent.GetAsync("User 43")}; the hourly provider still gets {await users.GetAsync("User 43")}");

// Only ArgumentNullException is caught, the type the tests expect for an empty key; any other
// failure ends the program.
try
{
    await users.ExistsAsync("");
}
catch (ArgumentNullException e)
{
    Console.WriteLine($"empty key: {e.GetType().Name}: {e.Message}");
}

// The tests find the entry for an id under the manager's name followed by the id, here "users1"
// and "users2". A run repeated within the minute finds them in the bucket, and then no loader line
// is printed.
var manager = Manager<User, int>.GetSafeInstance("users", id =>
{
    Console.WriteLine($"  loader runs for {id}");
    return new User("Loaded " + id, id);
}, TimeSpan.FromMinutes(1), servers, bucket, "test", "test");
foreach (int id in new[] { 1, 2, 1, 2 })
    Console.WriteLine($"Manager Get({id}): {manager.Get(id)}");

var managerAsync = ManagerAsync<User, int>.GetSafeInstance("usersasync", id =>
{
    Console.WriteLine($"  async loader runs for {id}");
    return Task.FromResult(new User("Loaded async " + id, id));
}, TimeSpan.FromMinutes(1), servers, bucket, "test", "test");
foreach (int id in new[] { 1, 2, 1, 2 })
    Console.WriteLine($"ManagerAsync GetAsync({id}): {await managerAsync.GetAsync(id)}");

users.Dispose();
files.Dispose();
permanent.Dispose();
Console.WriteLine("Disposed");

record User(string Name, int Age);
