/*
 * Shared fixtures: a TestDb locator with the Member and ShardedMember entities, and
 * SqliteDatabases mapping each database key to its own SQLite file. It also holds a cache
 * repository wrapper and helpers for the local Redis server. Parallel tests are turned off for the
 * assembly because tests share that server, App.RootServices and the static clients. The static
 * constructor of Redis fills App.RootServices the first time any Redis member is read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BrabeRio.Core.Database;
using BrabeRio.Core.ServiceLocator;
using BrabeRio.CSDataBase;
using BrabeRio.CSDataBase.Base;
using BrabeRio.CSDataBase.BaseEntities;
using BrabeRio.CSDataBase.Repositories;
using BrabeRio.CSRedis;
using BrabeRio.CSRedis.Interface;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrabeRio.CSDataBase.Tests
{
    public class TestDb : IDbContextLocator
    {
    }

    public class Member : IEntity<TestDb>
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }
    }

    /// <summary>
    /// Marks ShardedMember so that its repository needs a shard chosen from a member id before it
    /// will run calls.
    /// </summary>
    [DbShardStrategyIdentity(ShardStrategyTypeEnum = ShardStrategyTypeEnum.FromMemberId)]
    public class ShardedMember : IEntity<TestDb>
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    public class TestDbContext : DbContext
    {
        public TestDbContext(DbContextOptions options) : base(options)
        {
        }

        public DbSet<Member> Members { get; set; }
        public DbSet<ShardedMember> ShardedMembers { get; set; }
    }

    /// <summary>
    /// One SQLite file a database key, in a folder of its own.
    /// </summary>
    public class SqliteDatabases
    {
        /// <summary>
        /// A new temporary folder for each instance, and xUnit makes one per test, so every test
        /// starts with no database files.
        /// </summary>
        public string Folder { get; } = Directory.CreateTempSubdirectory("csdatabase").FullName;

        /// <summary>
        /// Each call returns a new context on the file named after the key. EnsureCreated makes the
        /// file and both tables on first use, and Pooling=False gives every context its own
        /// connection.
        /// </summary>
        public DbContext Open(string dbKey)
        {
            var context = new TestDbContext(new DbContextOptionsBuilder()
                .UseSqlite($"Data Source={Path.Combine(Folder, dbKey + ".db")};Pooling=False").Options);
            context.Database.EnsureCreated();
            return context;
        }

        /// <summary>
        /// The database keys whose Members table has rows.
        /// </summary>
        public IEnumerable<string> KeysWithMembers()
        {
            // Opens each file in the folder and keeps the keys whose Members table has rows,
            // sorted so they compare in a fixed order.
            return Directory.GetFiles(Folder, "*.db").Select(Path.GetFileNameWithoutExtension)
                .Where(key => ((TestDbContext)Open(key)).Members.Any()).OrderBy(key => key);
        }

        /// <summary>
        /// Every call makes a new repository; the default key is the database that unrouted calls
        /// use.
        /// </summary>
        public ShardStrategyRepository<Member, TestDb> MemberRepository(string dbKey = "telvodex_account_0")
        {
            return new ShardStrategyRepository<Member, TestDb>(new EFCoreRepository<Member, TestDb>(Open, dbKey), new HashShardStrategy());
        }
    }

    public class TestCacheRepository<TEntity> : CacheRepository<TEntity, TestDb>
        where TEntity : class, IEntity<TestDb>, new()
    {
        /// <summary>
        /// Binds the cache repository to telvodex_account_0 and the shared Redis distributed cache.
        /// </summary>
        public TestCacheRepository(SqliteDatabases databases, IMemoryCache cache, string baseKey)
            : base(new EFCoreRepository<TEntity, TestDb>(databases.Open, "telvodex_account_0"), new HashShardStrategy(), cache, Redis.Cache, baseKey)
        {
        }
    }

    /// <summary>
    /// The Redis server that stubs/servers.sh starts, and App's root services holding its provider factory.
    /// </summary>
    public static class Redis
    {
        public const string Connection = "127.0.0.1:6379";

        public static readonly IDistributedCache Cache = new RedisCache(Options.Create(new RedisCacheOptions { Configuration = Connection }));

        public static readonly global::CSRedis.CSRedisClient Client = new global::CSRedis.CSRedisClient(Connection);

        static Redis()
        {
            // Registers the Redis provider factory in App.RootServices, which the cache
            // repositories are given.
            App.RootServices = new ServiceCollection()
                .AddSingleton<IRedisProviderFactory>(new CSRedisProviderFactory(Connection))
                .BuildServiceProvider();
        }

        public static MemoryCache NewMemoryCache() => new MemoryCache(new MemoryCacheOptions());

        /// <summary>
        /// Waits up to five seconds for <paramref name="condition"/>, running <paramref name="step"/> between looks.
        /// </summary>
        public static bool Eventually(Func<bool> condition, Action step = null)
        {
            // Fifty tries with 100 ms sleeps come to about five seconds, and one last check runs
            // after the final sleep.
            for (var i = 0; i < 50; i++)
            {
                if (condition())
                    return true;
                step?.Invoke();
                Thread.Sleep(100);
            }
            return condition();
        }

        /// <summary>
        /// Subscribes to CacheKeyChange and returns once the subscription receives messages.
        /// </summary>
        public static ConcurrentQueue<string> ListenToCacheKeyChange()
        {
            var received = new ConcurrentQueue<string>();
            var provider = new CSRedisProviderFactory(Connection).CreateSubscriberProvider();
            provider.Subscribe(CacheRepository<Member, TestDb>.CacheKeyChange, (channel, message) => received.Enqueue(message.Body));
            var probe = "probe_" + Guid.NewGuid();
            // A new subscription may not be live yet when Subscribe returns, so a unique probe is
            // published until it comes back. The returned queue holds the probes as well as later
            // messages.
            Assert.True(Eventually(() => received.Contains(probe), () => provider.Publish(CacheRepository<Member, TestDb>.CacheKeyChange, probe)));
            return received;
        }
    }
}
