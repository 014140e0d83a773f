/*
 * These tests cover the cached queries of a repository over SQLite shards. A query runs its action
 * only on a cache miss. An Exec runs a write and drops the entry so that the next query reads
 * again, and the memory Exec also publishes the entry's key. Each test gets its own Guid-based
 * key, so Redis entries from other tests or runs don't match, and CountMembers counts the actual
 * database reads.
 */
using System;
using System.Linq;
using BrabeRio.CSDataBase.Interface;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Xunit;

namespace BrabeRio.CSDataBase.Tests
{
    public class CacheRepositoryTests
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test starts with fresh databases
        /// that all of its repositories share.
        /// </summary>
        private readonly SqliteDatabases _databases = new SqliteDatabases();
        private readonly string _baseKey = "CacheRepositoryTests_" + Guid.NewGuid().ToString("N");
        private int _calls;

        /// <summary>
        /// Each repository gets its own memory cache but shares the databases and base key, so
        /// separate instances share only the SQLite data and the Redis entries.
        /// </summary>
        private TestCacheRepository<Member> NewRepository() => new TestCacheRepository<Member>(_databases, Redis.NewMemoryCache(), _baseKey);

        private int CountMembers(IShardStrategyRepository<Member, TestDb> repository)
        {
            _calls++;
            return repository.Count(m => true);
        }

        [Fact]
        public void MemoryCacheServesTheSecondCall()
        {
            var repository = NewRepository();
            repository.Insert(new Member { Name = "Ann" });

            Assert.Equal(1, repository.QueryActionToMemoryCache("count", CountMembers));
            repository.Insert(new Member { Name = "Bob" });
            // Bob is already in the database, yet the cached count of 1 comes back, and _calls
            // stays at 1.
            Assert.Equal(1, repository.QueryActionToMemoryCache("count", CountMembers));
            Assert.Equal(1, _calls);
        }

        [Fact]
        public void MemoryCacheTakesTheExpiryOfItsOptions()
        {
            var repository = NewRepository();
            var options = new MemoryCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMilliseconds(300) };

            repository.QueryActionToMemoryCache("expiring", CountMembers, options);
            repository.QueryActionToMemoryCache("expiring", CountMembers, options);
            Assert.Equal(1, _calls);
            // Nothing is ever inserted, so both the cached and the fresh count are 0. Only _calls
            // reaching 2 shows that the entry expired after 300 ms and was read again.
            Assert.True(Redis.Eventually(() => repository.QueryActionToMemoryCache("expiring", CountMembers, options) == 0 && _calls == 2));
            Assert.Throws<ArgumentNullException>(() => repository.QueryActionToMemoryCache("expiring", CountMembers, null));
        }

        [Fact]
        public void MemoryExecDropsTheEntryAndPublishesItsKey()
        {
            // Listening starts before any call, so the messages from the calls below are
            // collected.
            var changes = Redis.ListenToCacheKeyChange();
            var repository = NewRepository();

            repository.QueryActionToMemoryCache("exec", CountMembers);
            repository.ExecActionToMemoryCache("exec", r => r.Insert(new Member { Name = "Ann" }));
            Assert.Equal(1, repository.QueryActionToMemoryCache("exec", CountMembers));
            Assert.Equal("Bob", repository.ExecActionToMemoryCache("exec", r => r.Insert(new Member { Name = "Bob" }).Name));
            Assert.Equal(2, repository.QueryActionToMemoryCache("exec", CountMembers));

            Assert.Equal(3, _calls);
            // The memory key for the caller key "exec" is the prefix, then "Member_", then "exec".
            // The database is read three times: once at the start and once after each Exec.
            Assert.True(Redis.Eventually(() => changes.Count(key => key == "TelvodexNetCore_Memory_Member_exec") == 4));
        }

        [Fact]
        public void AReadDuringTheExecActionDoesNotKeepTheOldValue()
        {
            var repository = NewRepository();

            // The read inside the action caches a count of 0 before the insert happens. The query
            // afterwards must give 1, so that value must not outlast the Exec; the Redis half
            // repeats this with Bob and expects 2.
            repository.ExecActionToMemoryCache("race", r => { repository.QueryActionToMemoryCache("race", CountMembers); r.Insert(new Member { Name = "Ann" }); });
            Assert.Equal(1, repository.QueryActionToMemoryCache("race", CountMembers));
            repository.ExecActionToRedisCache("race", r => { repository.QueryActionToRedisCache("race", CountMembers); return r.Insert(new Member { Name = "Bob" }); });
            Assert.Equal(2, repository.QueryActionToRedisCache("race", CountMembers));
        }

        [Fact]
        public void RedisCacheServesAnotherInstance()
        {
            NewRepository().Insert(new Member { Name = "Ann", Age = 30 });

            // Each new repository has an empty memory cache, so the second read can only come from
            // Redis, and _calls staying at 1 proves it. Age 30 survives the round trip through the
            // stored entry.
            Assert.Equal(30, NewRepository().QueryActionToRedisCache("ann", r => { _calls++; return r.Get(m => m.Name == "Ann"); }).Age);
            Assert.Equal(30, NewRepository().QueryActionToRedisCache("ann", r => { _calls++; return r.Get(m => m.Name == "Ann"); }).Age);
            Assert.Equal(1, _calls);
        }

        [Fact]
        public void RedisEntryTakesTheExpiryOfItsOptions()
        {
            var repository = NewRepository();

            repository.QueryActionToRedisCache("ttl", CountMembers, new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(1) });

            Assert.Contains(_baseKey, repository.GetRedisBaseKey());
            // The Redis key is the base key, then "Member_", then the caller key. A TTL between 1
            // and 60 seconds shows the one-minute option was applied.
            Assert.InRange(Redis.Client.Ttl(repository.GetRedisBaseKey() + "Member_ttl"), 1, 60);
            Assert.Throws<ArgumentNullException>(() => repository.QueryActionToRedisCache("ttl", CountMembers, null));
        }

        [Fact]
        public void RedisExecDropsTheEntry()
        {
            var repository = NewRepository();

            repository.QueryActionToRedisCache("exec", CountMembers);
            repository.ExecActionToRedisCache("exec", r => r.Insert(new Member { Name = "Ann" }));
            // A new instance reads straight from Redis, so a count of 1 shows the Exec dropped the
            // Redis entry itself.
            Assert.Equal(1, NewRepository().QueryActionToRedisCache("exec", CountMembers));
            Assert.Equal("Bob", repository.ExecActionToRedisCache("exec", r => r.Insert(new Member { Name = "Bob" }).Name));
            Assert.Equal(2, NewRepository().QueryActionToRedisCache("exec", CountMembers));
            Assert.Equal(3, _calls);
        }
    }
}
