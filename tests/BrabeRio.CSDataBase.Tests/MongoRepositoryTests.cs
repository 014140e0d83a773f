/*
 * Defines the Article entity and a Mongo helper, then checks BaseMongoDBRepository insert, get,
 * update, delete, count, ordering and paging, sync and async, against a local MongoDB. Each
 * repository gets a new database named by a GUID. Tests therefore start empty and cannot see each
 * other's documents. Article and Mongo are also used by the cache tests.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using BrabeRio.Core.Database;
using BrabeRio.CSDataBase.Repositories.MongoDB;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace BrabeRio.CSDataBase.Tests
{
    public class Article : IMongoDBEntity<ObjectId>
    {
        public ObjectId Id { get; set; }
        public string Title { get; set; }
        public int Rank { get; set; }
    }

    public static class Mongo
    {
        /// <summary>
        /// One client serves every test; serverMonitoringMode is a MongoDB connection string
        /// option.
        /// </summary>
        public static readonly MongoClient Client = new MongoClient("mongodb://127.0.0.1:27017/?serverMonitoringMode=poll");

        /// <summary>
        /// Each call picks a new database, so counts and orderings below start from no documents.
        /// </summary>
        public static IMongoDBRepository<Article, ObjectId> NewArticles() => new MongoDBRepository<Article, ObjectId>(Client.GetDatabase("test_" + Guid.NewGuid().ToString("N")));
    }

    public class MongoRepositoryTests
    {
        private class ArticleRepository : BaseMongoDBRepository<Article, ObjectId>
        {
            public ArticleRepository() : base(Mongo.NewArticles(), "articles")
            {
            }
        }

        /// <summary>
        /// Built once per test by xUnit, so each test gets its own database.
        /// </summary>
        private readonly ArticleRepository _repository = new ArticleRepository();

        /// <summary>
        /// Titles follow the rank, e.g. rank 3 gives "a3", so projected pages can be checked by
        /// title.
        /// </summary>
        private void InsertRanks(params int[] ranks) => _repository.Insert(ranks.Select(rank => new Article { Title = "a" + rank, Rank = rank }).ToList());

        [Fact]
        public void InsertGetUpdateDelete()
        {
            var first = _repository.Insert(new Article { Title = "first", Rank = 1 });
            InsertRanks(2, 3);

            Assert.Equal(1, _repository.Get(a => a.Id == first.Id).Rank);
            first.Rank = 10;
            // After first moves to rank 10, the filter Rank < 5 matches only ranks 2 and 3, so the
            // bulk update reports 2.
            Assert.Equal(1, _repository.Update(first));
            Assert.Equal(2, _repository.Update(a => a.Rank < 5, Builders<Article>.Update.Set(a => a.Title, "low")));
            Assert.Equal(2, _repository.Count(a => a.Title == "low"));
            Assert.True(_repository.IsExists(a => a.Rank == 10));
            Assert.Equal(1, _repository.DeleteByKey(first.Id));
            Assert.False(_repository.IsExists(a => a.Id == first.Id));
        }

        [Fact]
        public void ListsAndPages()
        {
            InsertRanks(3, 1, 4, 2, 5);

            Assert.Equal(5, _repository.GetList(a => true).Count);
            Assert.Equal(new[] { 1, 2, 3 }, _repository.GetListOrderByAsc(a => a.Rank < 4, a => a.Rank).Select(a => a.Rank));
            // With no sort key the test expects insertion order, so from 3, 1, 4, 2, 5 the filter
            // Rank < 4 keeps 3, 1, 2.
            Assert.Equal(new[] { 3, 1, 2 }, _repository.GetListOrderByAsc(a => a.Rank < 4).Select(a => a.Rank));
            Assert.Equal(new[] { 5, 4, 3 }, _repository.GetListOrderByDesc(a => a.Rank > 2, a => a.Rank).Select(a => a.Rank));
            Assert.Equal(new[] { 5, 4 }, _repository.GetList(a => a.Rank > 3, Builders<Article>.Sort.Descending(a => a.Rank)).Select(a => a.Rank));

            var sort = Builders<Article>.Sort.Ascending(a => a.Rank);
            // With page and size both 2 and ranks 1 to 5 ascending, the result is 3 and 4, so
            // pages count from 1.
            Assert.Equal(new[] { 3, 4 }, _repository.GetPagedList(a => true, 2, 2, sort).Select(a => a.Rank));
            // The overload with a projection returns the selected field, here titles, rather than
            // entities.
            Assert.Equal(new[] { "a3", "a4" }, _repository.GetPagedList(a => true, 2, 2, sort, a => a.Title));
        }

        [Fact]
        public async Task AsyncTwins()
        {
            var first = await _repository.InsertAsync(new Article { Title = "first", Rank = 1 });
            await _repository.InsertAsync(new[] { new Article { Title = "a2", Rank = 2 }, new Article { Title = "a3", Rank = 3 } });

            Assert.Equal("first", (await _repository.GetAsync(a => a.Id == first.Id)).Title);
            first.Rank = 4;
            Assert.Equal(1, await _repository.UpdateAsync(first));
            // Ranks are now 4, 2 and 3, so Rank < 4 renames the two inserted later and leaves
            // "first" alone.
            Assert.Equal(2, await _repository.UpdateAsync(a => a.Rank < 4, Builders<Article>.Update.Set(a => a.Title, "low")));
            Assert.Equal(2, await _repository.CountAsync(a => a.Title == "low"));
            Assert.True(await _repository.IsExistsAsync(a => a.Rank == 4));
            Assert.Equal(3, (await _repository.GetListAsync(a => true)).Count);
            Assert.Equal(new[] { 2, 3, 4 }, (await _repository.GetListOrderByAscAsync(a => true, a => a.Rank)).Select(a => a.Rank));
            Assert.Equal(new[] { 4, 3, 2 }, (await _repository.GetListOrderByDescAsync(a => true, a => a.Rank)).Select(a => a.Rank));
            Assert.Equal(new[] { 4 }, (await _repository.GetListAsync(a => a.Rank > 3, Builders<Article>.Sort.Ascending(a => a.Rank))).Select(a => a.Rank));
            var sort = Builders<Article>.Sort.Ascending(a => a.Rank);
            Assert.Equal(new[] { 4 }, (await _repository.GetPagedListAsync(a => true, 2, 2, sort)).Select(a => a.Rank));
            // The only document on page 2 is the rank 4 one, which kept its title "first".
            Assert.Equal(new[] { "first" }, await _repository.GetPagedListAsync(a => true, 2, 2, sort, a => a.Title));
            Assert.Equal(1, await _repository.DeleteByKeyAsync(first.Id));
        }
    }
}
