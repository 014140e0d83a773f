// Stand-in for the maker's BrabeRio.Core.Database MongoDB repository, which can't be had: works
// through MongoDB.Driver.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using MongoDB.Driver;

namespace BrabeRio.Core.Database
{
    /// <summary>
    /// <see cref="IMongoDBRepository{TEntity, TKey}"/> on the collection named after
    /// <typeparamref name="TEntity"/> in <c>database</c>.
    /// </summary>
    public class MongoDBRepository<TEntity, TKey> : IMongoDBRepository<TEntity, TKey>
        where TEntity : class, IMongoDBEntity<TKey>, new()
    {
        public MongoDBRepository(IMongoDatabase database)
        {
            Context = database.GetCollection<TEntity>(typeof(TEntity).Name);
        }

        public IMongoCollection<TEntity> Context { get; }

        private static FilterDefinition<TEntity> ByKey(TKey key) => Builders<TEntity>.Filter.Eq("_id", key);

        public void Insert(TEntity entity) => Context.InsertOne(entity);

        public Task InsertAsync(TEntity entity) => Context.InsertOneAsync(entity);

        public void BatchInsert(IEnumerable<TEntity> entities) => Context.InsertMany(entities);

        public Task BatchInsertAsync(IEnumerable<TEntity> entities) => Context.InsertManyAsync(entities);

        public TEntity Get(Expression<Func<TEntity, bool>> predicate) => Context.Find(predicate).FirstOrDefault();

        public Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate) => Context.Find(predicate).FirstOrDefaultAsync();

        public ReplaceOneResult Update(TEntity entity) => Context.ReplaceOne(ByKey(entity.Id), entity);

        public Task<ReplaceOneResult> UpdateAsync(TEntity entity) => Context.ReplaceOneAsync(ByKey(entity.Id), entity);

        public UpdateResult UpdateMany(Expression<Func<TEntity, bool>> predicate, UpdateDefinition<TEntity> update) => Context.UpdateMany(predicate, update);

        public Task<UpdateResult> UpdateManyAsync(Expression<Func<TEntity, bool>> predicate, UpdateDefinition<TEntity> update) => Context.UpdateManyAsync(predicate, update);

        public DeleteResult Delete(TKey key) => Context.DeleteOne(ByKey(key));

        public Task<DeleteResult> DeleteByKeyAsync(TKey key) => Context.DeleteOneAsync(ByKey(key));

        public long Count(Expression<Func<TEntity, bool>> predicate) => Context.CountDocuments(predicate);

        public Task<long> CountAsync(Expression<Func<TEntity, bool>> predicate) => Context.CountDocumentsAsync(predicate);

        public bool Exists(Expression<Func<TEntity, bool>> predicate) => Count(predicate) > 0;

        public async Task<bool> ExistsAsync(Expression<Func<TEntity, bool>> predicate) => await CountAsync(predicate) > 0;

        public IEnumerable<TEntity> AsEnumerable(Expression<Func<TEntity, bool>> predicate) => Context.Find(predicate).ToEnumerable();

        public Task<List<TEntity>> AsAsyncEnumerable(Expression<Func<TEntity, bool>> predicate) => Context.Find(predicate).ToListAsync();

        public List<TEntity> GetList(Expression<Func<TEntity, bool>> predicate, SortDefinition<TEntity> sort) => Context.Find(predicate).Sort(sort).ToList();

        public Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, SortDefinition<TEntity> sort) => Context.Find(predicate).Sort(sort).ToListAsync();
    }
}
