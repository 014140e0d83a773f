// Stand-in for the maker's BrabeRio.Core.Database MongoDB repository, which can't be had.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using MongoDB.Driver;

namespace BrabeRio.Core.Database
{
    /// <summary>
    /// Repository of one document type on its MongoDB collection, <see cref="Context"/>.
    /// </summary>
    public interface IMongoDBRepository<TEntity, TKey>
        where TEntity : class, IMongoDBEntity<TKey>, new()
    {
        IMongoCollection<TEntity> Context { get; }

        void Insert(TEntity entity);

        Task InsertAsync(TEntity entity);

        void BatchInsert(IEnumerable<TEntity> entities);

        Task BatchInsertAsync(IEnumerable<TEntity> entities);

        TEntity Get(Expression<Func<TEntity, bool>> predicate);

        Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate);

        ReplaceOneResult Update(TEntity entity);

        Task<ReplaceOneResult> UpdateAsync(TEntity entity);

        UpdateResult UpdateMany(Expression<Func<TEntity, bool>> predicate, UpdateDefinition<TEntity> update);

        Task<UpdateResult> UpdateManyAsync(Expression<Func<TEntity, bool>> predicate, UpdateDefinition<TEntity> update);

        DeleteResult Delete(TKey key);

        Task<DeleteResult> DeleteByKeyAsync(TKey key);

        long Count(Expression<Func<TEntity, bool>> predicate);

        Task<long> CountAsync(Expression<Func<TEntity, bool>> predicate);

        bool Exists(Expression<Func<TEntity, bool>> predicate);

        Task<bool> ExistsAsync(Expression<Func<TEntity, bool>> predicate);

        IEnumerable<TEntity> AsEnumerable(Expression<Func<TEntity, bool>> predicate);

        Task<List<TEntity>> AsAsyncEnumerable(Expression<Func<TEntity, bool>> predicate);

        List<TEntity> GetList(Expression<Func<TEntity, bool>> predicate, SortDefinition<TEntity> sort);

        Task<List<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, SortDefinition<TEntity> sort);
    }
}
