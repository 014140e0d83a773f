/*
 * Exercises the two cache levels of BaseMongoDBCacheRepository over a fresh MongoDB database.
 * Query results are kept in a per-instance memory cache and in Redis under a per-test base key.
 * CountArticles counts the real queries in _calls, which shows when a cached value is served and
 * when an Exec call or a reset forces a reload. One test also listens on the Redis change channel
 * for the message an exec sends about the memory key.
 */
using System;
using System.Linq;
using BrabeRio.Core.ServiceLocator;
using BrabeRio.CSDataBase.Interface;
using BrabeRio.CSDataBase.Repositories.MongoDB;
using MongoDB.Bson;
using Xunit;

namespace BrabeRio.CSDataBase.Tests
{
    public class MongoCacheRepositoryTests
    {
        /// <summary>
        /// Exposes the protected ResetMemoryCache. Each instance gets its own MemoryCache but
        /// shares the Redis cache and App.RootServices.
        /// </summary>
        private class ArticleCacheRepository : BaseMongoDBCacheRepository<Article, ObjectId>
        {
            public ArticleCacheRepository(BrabeRio.Core.Database.IMongoDBRepository<Article, ObjectId> articles, string baseKey)
                : base(articles, "articles", Redis.NewMemoryCache(), Redis.Cache, App.RootServices, baseKey)
            {
            }

            public void Reset() => ResetMemoryCache();
        }

        private readonly BrabeRio.Core.Database.IMongoDBRepository<Article, ObjectId> _articles = Mongo.NewArticles();
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets its own key and cannot
        /// read another run's Redis entries as cached counts.
        /// </summary>
        private readonly string _baseKey = "MongoCacheRepositoryTests_" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Rises once for each real count query, that is, once per cache miss.
        /// </summary>
        private int _calls;

        private long CountArticles(IBaseMongoDBRepository<Article, ObjectId> repository)
        {
            _calls++;
            return repository.Count(a => true);
        }

        [Fact]
        public void MemoryCacheQueryExecAndReset()
        {
            var changes = Redis.ListenToCacheKeyChange();
            var repository = new ArticleCacheRepository(_articles, _baseKey);

            Assert.Equal(0, repository.QueryActionToMemoryCache("count", CountArticles));
            repository.Insert(new Article { Title = "a" });
            // Insert goes straight to MongoDB and leaves the cached 0 in place; only an Exec or a
            // Reset makes the next query reload, so the queries before these asserts run 3 times
            // (first, third and fourth).
            Assert.Equal(0, repository.QueryActionToMemoryCache("count", CountArticles));
            repository.ExecActionToMemoryCache("count", r => r.Insert(new Article { Title = "b" }));
            Assert.Equal(2, repository.QueryActionToMemoryCache("count", CountArticles));
            repository.Insert(new Article { Title = "c" });
            repository.Reset();
            Assert.Equal(3, repository.QueryActionToMemoryCache("count", CountArticles));

            Assert.Equal(3, _calls);
            // The change message comes back through Redis pub/sub on another thread, so the check
            // polls instead of reading once.
            Assert.True(Redis.Eventually(() => changes.Contains("TelvodexNetCore_Memory_Article_count")));
        }

        [Fact]
        public void AReadDuringTheExecActionDoesNotKeepTheOldValue()
        {
            var repository = new ArticleCacheRepository(_articles, _baseKey);

            // The read inside the action runs before the insert and would cache 0; the later read
            // getting 1 shows a value loaded during the exec is not kept after it.
            repository.ExecActionToMemoryCache("race", r => { repository.QueryActionToMemoryCache("race", CountArticles); r.Insert(new Article { Title = "a" }); });
            Assert.Equal(1, repository.QueryActionToMemoryCache("race", CountArticles));
            repository.ExecActionToRedisCache("race", r => { repository.QueryActionToRedisCache("race", CountArticles); r.Insert(new Article { Title = "b" }); });
            Assert.Equal(2, repository.QueryActionToRedisCache("race", CountArticles));
        }

        [Fact]
        public void RedisCacheServesAnotherInstanceUntilExec()
        {
            new ArticleCacheRepository(_articles, _baseKey).Insert(new Article { Title = "a" });

            // Every step builds a new instance, so only Redis, shared through _baseKey, can carry
            // the count between them. It still reads 1 after the second insert, until
            // ExecActionToRedisCache with just the key drops the entry.
            Assert.Equal(1, new ArticleCacheRepository(_articles, _baseKey).QueryActionToRedisCache("count", CountArticles));
            new ArticleCacheRepository(_articles, _baseKey).Insert(new Article { Title = "b" });
            Assert.Equal(1, new ArticleCacheRepository(_articles, _baseKey).QueryActionToRedisCache("count", CountArticles));
            new ArticleCacheRepository(_articles, _baseKey).ExecActionToRedisCache("count");
            Assert.Equal(2, new ArticleCacheRepository(_articles, _baseKey).QueryActionToRedisCache("count", CountArticles));
            Assert.Equal(2, _calls);
        }
    }
}
