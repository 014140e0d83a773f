// The library's example: does the host's part for DataBaseStartUp, then routes members into their
// shard databases (SQLite files), reads one through the memory and Redis caches, publishes its key
// change, and stores and pages a few MongoDB documents. Run `bash stubs/servers.sh` first.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using BrabeRio.Core.Database;
using BrabeRio.Core.ServiceLocator;
using BrabeRio.CSDataBase;
using BrabeRio.CSDataBase.BaseEntities;
using BrabeRio.CSDataBase.Repositories;
using BrabeRio.CSDataBase.Repositories.MongoDB;
using BrabeRio.CSRedis;
using BrabeRio.CSRedis.Interface;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using MongoDB.Bson;
using MongoDB.Driver;

// Both the distributed cache and the pub/sub factory use this one Redis endpoint, so a key change
// published here reaches the host's listener.
const string redis = "127.0.0.1:6379";
// A new temporary folder each run means every shard's SQLite file starts empty, so the fixed ids
// inserted below never meet rows from an earlier run.
var dataFolder = Directory.CreateTempSubdirectory("csdatabase-example").FullName;

using var host = new HostBuilder().ConfigureServices(services =>
{
    new DataBaseStartUp().ConfigureServices(services);
    services.AddMemoryCache();
    services.AddStackExchangeRedisCache(options => options.Configuration = redis);
    // Registering IRedisProviderFactory is what gives the started host its key-change listener;
    // CacheKeyRemoveTests shows that a host without this registration ignores published keys.
    services.AddSingleton<IRedisProviderFactory>(_ => new CSRedisProviderFactory(redis));
}).Build();
App.RootServices = host.Services;
await host.StartAsync();
var memoryCache = host.Services.GetRequiredService<IMemoryCache>();
var redisCache = host.Services.GetRequiredService<IDistributedCache>();

// Members, each in the shard database of its id.
var members = new MemberRepository(new EFCoreRepository<Member, ExampleDb>(OpenDatabase, "telvodex_account_0"), memoryCache, redisCache);
// The insert and the read both pass the id with FromMemberId, so the read is routed to the same
// shard database that received the insert. The printed shard number comes from a separate
// HashShardStrategy, the strategy that MemberRepository is built with.
foreach (var id in new[] { 1234, 5678, 42 })
{
    members.ExecuteByShardStrategyDBIdentity(id, ShardStrategyTypeEnum.FromMemberId, r => r.Insert(new Member { Id = id, Name = $"member {id}" }));
    var stored = members.ExecuteByShardStrategyDBIdentity(id, ShardStrategyTypeEnum.FromMemberId, r => r.Get(m => m.Id == id));
    Console.WriteLine($"{stored.Name} is stored in {new HashShardStrategy().GetMemberIdShardNo(id)}");
}

// One member through the memory cache, then the Redis cache: the database is read once each.
Member ReadMember1234(string cache) => members.ExecuteByShardStrategyDBIdentity(1234, ShardStrategyTypeEnum.FromMemberId, r =>
{
    // This line prints only when a cache misses and the lambda runs, so the output shows how many
    // database reads each cache needed.
    Console.WriteLine($"  {cache}: read from the database");
    return r.Get(m => m.Id == 1234);
});
for (var i = 0; i < 2; i++)
    Console.WriteLine($"memory cache: {members.QueryActionToMemoryCache("member_1234", _ => ReadMember1234("memory cache")).Name}");
for (var i = 0; i < 2; i++)
    Console.WriteLine($"Redis cache: {members.QueryActionToRedisCache("member_1234", _ => ReadMember1234("Redis cache")).Name}");
members.ExecActionToRedisCache("member_1234");
Console.WriteLine("Redis cache: entry dropped");

// Another process announces the key change; this host's listener drops the memory entry.
const string memoryKey = "TelvodexNetCore_Memory_Member_member_1234";
// A second factory with its own client plays the other process.
var publisher = new CSRedisProviderFactory(redis).CreateSubscriberProvider();
// The key is built from the prefix, the entity type name and the caller's key, so "member_1234"
// becomes this key. The message is published again every 100 ms, up to 50 times (about 5 s), until
// the entry is gone. Redis pub/sub drops messages that arrive before the listener has subscribed,
// so a single publish could be lost.
for (var i = 0; i < 50 && memoryCache.TryGetValue(memoryKey, out _); i++)
{
    publisher.Publish(CacheRepository<Member, ExampleDb>.CacheKeyChange, memoryKey);
    Thread.Sleep(100);
}
// This prints False once the listener has removed the entry, and True if all 50 publishes went
// unheard.
Console.WriteLine($"after the key change, memory cache holds {memoryKey}: {memoryCache.TryGetValue(memoryKey, out _)}");

// A few MongoDB documents, and their second page of two.
var articles = new BaseMongoDBCacheRepository<Article, ObjectId>(
    new MongoDBRepository<Article, ObjectId>(new MongoClient("mongodb://127.0.0.1:27017/?serverMonitoringMode=poll").GetDatabase("example_" + Guid.NewGuid().ToString("N"))),
    "example", memoryCache, redisCache, host.Services);
// The database name is fresh on each run, so the collection holds exactly these five documents.
// MongoDB assigns each document an ObjectId because Id is left at its default.
articles.Insert(Enumerable.Range(1, 5).Select(rank => new Article { Title = $"article {rank}", Rank = rank }).ToList());
// The ranks are sorted ascending (1 to 5) and the pages hold two items each, counting from page 1.
// Page 2 therefore holds ranks 3 and 4: "article 3, article 4".
var page = articles.GetPagedList(a => true, 2, 2, Builders<Article>.Sort.Ascending(a => a.Rank));
Console.WriteLine($"{articles.Count(a => true)} articles; page 2: {string.Join(", ", page.Select(a => a.Title))}");

await host.StopAsync();

DbContext OpenDatabase(string dbKey)
{
    // Each database key gets its own file in the temporary folder, so "telvodex_account_0" opens
    // telvodex_account_0.db there.
    var context = new ExampleDbContext(new DbContextOptionsBuilder().UseSqlite($"Data Source={Path.Combine(dataFolder, dbKey + ".db")}").Options);
    // EnsureCreated builds the Members table in a new file; without it, the first insert into a
    // shard would find no table.
    context.Database.EnsureCreated();
    return context;
}

/// <summary>
/// This is an empty marker type that ties Member and the repositories to one context.
/// </summary>
public class ExampleDb : IDbContextLocator
{
}

public class Member : IEntity<ExampleDb>
{
    public int Id { get; set; }
    public string Name { get; set; }
}

public class ExampleDbContext : DbContext
{
    public ExampleDbContext(DbContextOptions options) : base(options)
    {
    }

    /// <summary>
    /// This DbSet puts Member into the model, which the repository's Set&lt;Member&gt;() needs.
    /// </summary>
    public DbSet<Member> Members { get; set; }
}

public class MemberRepository : CacheRepository<Member, ExampleDb>
{
    /// <summary>
    /// The constructor fixes the hash shard strategy and "Example" as this repository's part of the
    /// cache keys.
    /// </summary>
    public MemberRepository(IRepository<Member, ExampleDb> repository, IMemoryCache cache, IDistributedCache redisCache)
        : base(repository, new HashShardStrategy(), cache, redisCache, "Example")
    {
    }
}

public class Article : IMongoDBEntity<ObjectId>
{
    public ObjectId Id { get; set; }
    public string Title { get; set; }
    public int Rank { get; set; }
}
