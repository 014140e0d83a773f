/*
 * Gives a MongoDB collection for one entity type a uniform set of methods to insert, read, update,
 * delete, count, check existence and page through results, each in a synchronous and an
 * asynchronous form. Every public method except the Repository property passes its database call
 * as a delegate to one of the internal virtual QueryAction, QueryActionAsync or ExecAction
 * wrappers. These wrappers rethrow any exception unchanged, so a derived class in the same
 * assembly can override them to change how every operation runs. Most methods defer to the
 * injected repository, while the descending, sorted and paged list queries build Find calls on its
 * Context directly. Write methods return either the caller's own objects or the count of modified
 * or deleted documents.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.Metrics;
using System.Linq;
using System.Security.Principal;
using System.Threading.Tasks;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver.Linq;
using System.Linq.Expressions;
using BrabeRio.CSDataBase.Interface;
using BrabeRio.Core.Database;

namespace BrabeRio.CSDataBase.Repositories.MongoDB
{
    /// <summary>
    /// Entities must be reference types with a parameterless constructor that implement
    /// IMongoDBEntity&lt;TKey&gt;, the same constraints the injected repository interface is
    /// instantiated with.
    /// </summary>
    public class BaseMongoDBRepository<TEntity, TKey> : IBaseMongoDBRepository<TEntity, TKey> where TEntity : class, IMongoDBEntity<TKey>, new()
    {
        /// <summary>
        /// Shared by every method; it is set once in the constructor and is readonly afterwards, so
        /// one inner repository serves the whole lifetime of the instance.
        /// </summary>
        protected readonly IMongoDBRepository<TEntity, TKey> _mongoRepository;

        /// <summary>
        /// Exposes the inner repository itself, so calls made through it skip the QueryAction and
        /// ExecAction wrappers.
        /// </summary>
        public IMongoDBRepository<TEntity, TKey> Repository => _mongoRepository;

        /// <summary>
        /// Protected and not readonly, so derived classes can read or replace the name given to the
        /// constructor.
        /// </summary>
        protected string DbName;
        /// <summary>
        /// Holds the entity type's simple name without its namespace; for example, an entity class
        /// Order gives "Order".
        /// </summary>
        protected string TableName;

        /// <summary>
        /// Protected, so the class can only be created through a derived type that supplies the
        /// repository and the database name.
        /// </summary>
        protected BaseMongoDBRepository(IMongoDBRepository<TEntity, TKey> mongoRepository, string dbName)
        {
            this._mongoRepository = mongoRepository;
            this.DbName = dbName;
            this.TableName = typeof(TEntity).Name;
        }

        #region Insert 新增

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public TEntity Insert(TEntity model)
        {
            // The void wrapper runs the insert, and the method then hands back the same instance
            // it was given rather than a copy read back from the database.
            QueryAction(() =>
            {
                _mongoRepository.Insert(model);
            });
            return model;
        }


        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public async Task<TEntity> InsertAsync(TEntity model)
        {
            // Because the wrapper is awaited, the model is returned only after the inner insert
            // has completed, and any exception from that insert reaches the caller.
            await QueryActionAsync(async () =>
             {
                 await _mongoRepository.InsertAsync(model);
             });
            return model;
        }


        #endregion

        #region *QueryAction* 通用的数据库查询执行方法

        /// <summary>
        /// 执行数据库操作(可重试操作)
        /// </summary>
        /// <param name="doAction"></param>
        /// <returns></returns>
        internal virtual void QueryAction(Action doAction)
        {

            // The catch with a bare throw rethrows the original exception with its stack trace
            // intact, so callers see the same error as a direct call would give; the
            // null-conditional invoke makes a null action do nothing.
            try
            {
                doAction?.Invoke();

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 执行数据库操作(可重试操作)
        /// </summary>
        /// <param name="doAction"></param>
        /// <returns></returns>
        internal virtual T QueryAction<T>(Func<T> doAction)
        {
            // Unlike the void overload there is no null-conditional here, so a null delegate
            // raises NullReferenceException inside the try, and that exception is rethrown.
            try
            {
                return doAction.Invoke();
            }
            catch (Exception)
            {
                throw;
            }
        }



        /// <summary>
        /// 执行数据库操作(可重试操作)
        /// </summary>
        /// <param name="doAction"></param>
        /// <returns></returns>
        internal virtual async Task QueryActionAsync(Func<Task> doAction)
        {
            // The delegate's task is awaited inside the try, so exceptions from the asynchronous
            // work itself pass through this wrapper, not only exceptions from starting it.
            try
            {
                await doAction.Invoke();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// 执行数据库操作(可重试操作)
        /// </summary>
        /// <param name="doAction"></param>
        /// <returns></returns>
        internal virtual async Task<T> QueryActionAsync<T>(Func<Task<T>> doAction)
        {

            // Returns the awaited value unchanged; T is inferred from the lambda unless a caller
            // fixes it, as GetListAsync does with IList<TEntity>.
            try
            {
                return await doAction.Invoke();
            }
            catch (Exception)
            {
                throw;
            }
        }


        /// <summary>
        /// 执行数据库操作(不可重试操作)
        /// </summary>
        /// <param name="doAction"></param>
        internal virtual void ExecAction(Action doAction)
        {
            // Behaves like the void QueryAction but is a separate virtual member, so overriding
            // one does not change calls routed through the other; the synchronous batch Insert is
            // its only caller.
            try
            {
                doAction?.Invoke();

            }
            catch (Exception)
            {
                throw;
            }
        }

        #endregion

        #region Insert 新增

        /// <summary>
        /// 批量新增
        /// </summary>
        /// <param name="models"></param>
        /// <returns></returns>
        public IEnumerable<TEntity> Insert(IEnumerable<TEntity> models)
        {
            // Routed through ExecAction rather than QueryAction, whereas the asynchronous batch
            // insert goes through QueryActionAsync.
            ExecAction(() =>
            {
                _mongoRepository.BatchInsert(models);
            });
            // Returns the same sequence reference that was passed in once the batch insert has
            // finished.
            return models;
        }

        /// <summary>
        /// 批量新增
        /// </summary>
        /// <param name="models"></param>
        /// <returns></returns>
        public async Task<IEnumerable<TEntity>> InsertAsync(IEnumerable<TEntity> models)
        {
            await QueryActionAsync(async () =>
             {
                 await _mongoRepository.BatchInsertAsync(models);
             });
            return models;
        }


        /// <summary>
        /// 批量新增
        /// </summary>
        /// <param name="models"></param>
        /// <returns></returns>
        public IEnumerable<TEntity> InsertIgnoreNullValues(IEnumerable<TEntity> models)
        {
            // Delegates straight to the batch Insert, so it stores exactly what that method stores
            // and takes the ExecAction path.
            return Insert(models);
        }

        /// <summary>
        /// 批量新增
        /// </summary>
        /// <param name="models"></param>
        /// <returns></returns>
        public Task<IEnumerable<TEntity>> InsertIgnoreNullValuesAsync(IEnumerable<TEntity> models)
        {
            // Delegates to the asynchronous batch InsertAsync, so it goes through QueryActionAsync
            // and returns the caller's sequence.
            return InsertAsync(models);
        }

        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public TEntity InsertIgnoreNullValues(TEntity model)
        {
            // Delegates to the single-entity Insert and returns the same instance it was given.
            return Insert(model);
        }
        #endregion

        #region Select 查询

        /// <summary>
        /// 获取实体
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public TEntity Get(Expression<Func<TEntity, bool>> predicate)
        {
            // Returns whatever the inner Get yields for the predicate; the generic QueryAction
            // passes that value back unchanged.
            return QueryAction(() => _mongoRepository.Get(predicate));
        }

        /// <summary>
        /// 获取实体
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public async Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return await QueryActionAsync(async () =>
            {
               return await _mongoRepository.GetAsync(predicate);
            });
        }
        #endregion

        #region Update 更新

        /// <summary>
        /// 更新实体
        /// </summary>
        /// <param name="entity"></param>
        public long Update(TEntity entity)
        {
            return QueryAction(() =>
            {
               // Only the modified count leaves the wrapper; a document that matched but already
               // held the same values does not add to that count.
               var result = _mongoRepository.Update(entity);
               return result.ModifiedCount;
            });
        }

        /// <summary>
        /// 异步更新实体
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public async Task<long> UpdateAsync(TEntity entity)
        {
            return await QueryActionAsync(async () =>
            {
                var result = await _mongoRepository.UpdateAsync(entity);
                return result.ModifiedCount;
            });
        }

        /// <summary>
        /// 更新
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="update"></param>
        /// <returns></returns>
        public long Update(Expression<Func<TEntity, bool>> expression, UpdateDefinition<TEntity> update)
        {
            return QueryAction(() =>
            {
                // Applies one update definition to every document the expression matches; for
                // example, three matches of which one already holds the new values give a result
                // of 2.
                var result = _mongoRepository.UpdateMany(expression, update);
                return result.ModifiedCount;
            });
        }

        /// <summary>
        /// 更新
        /// </summary>
        /// <param name="expression"></param>
        /// <param name="update"></param>
        /// <returns></returns>
        public async Task<long> UpdateAsync(Expression<Func<TEntity, bool>> expression, UpdateDefinition<TEntity> update)
        {
            return await QueryActionAsync(async () =>
            {
                // Asynchronous counterpart that awaits UpdateManyAsync inside the wrapper before
                // reading the modified count.
                var result = await _mongoRepository.UpdateManyAsync(expression, update);
                return result.ModifiedCount;
            });
        }
        #endregion

        #region Delete 删除


        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public long DeleteByKey(TKey key)
        {

            return QueryAction(() =>
            {
                // Only the deleted count from the inner repository's result is returned to the
                // caller.
                var result = _mongoRepository.Delete(key);
                return result.DeletedCount;
            });
        }




        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public async Task<long> DeleteByKeyAsync(TKey key)
        {
            return await QueryActionAsync(async () =>
            {

                // The asynchronous path calls DeleteByKeyAsync on the inner repository, while the
                // synchronous path calls Delete.
                var result = await _mongoRepository.DeleteByKeyAsync(key);
                return result.DeletedCount;
            });
        }


        #endregion

        #region private protected
        /// <summary>
        /// 获取数据库表名称
        /// </summary>
        /// <returns></returns>
        private string GetTableName()
        {
            // Returns the value set from typeof(TEntity).Name at construction, or whatever a
            // derived class assigned to the field afterwards.
            return TableName;
        }
        #endregion

        #region 公共方法
        /// <summary>
        /// 统计
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public long Count(Expression<Func<TEntity, bool>> predicate)
        {

            // The count runs through the generic QueryAction and comes back as the long the inner
            // Count yields.
            return QueryAction(() => _mongoRepository.Count(predicate));
        }

        /// <summary>
        /// 统计
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public async Task<long> CountAsync(Expression<Func<TEntity, bool>> predicate)
        {

            return await QueryActionAsync(async () => await _mongoRepository.CountAsync(predicate));
        }

        /// <summary>
        /// 判断是否存在
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public bool IsExists(Expression<Func<TEntity, bool>> predicate)
        {

            // Existence is answered by the inner Exists call for the predicate, passed back
            // through the generic wrapper.
            return QueryAction(() => _mongoRepository.Exists(predicate));
        }

        /// <summary>
        /// 判断是否存在
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public async Task<bool> IsExistsAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return await QueryActionAsync(async () => await _mongoRepository.ExistsAsync(predicate));
        }

        /// <summary>
        /// 查询数据列表
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public IList<TEntity> GetList(Expression<Func<TEntity, bool>> predicate)
        {

            // ToList runs inside the wrapper, so the whole result is read before QueryAction
            // returns, and any read error surfaces here rather than during later enumeration.
            return QueryAction(() => _mongoRepository.AsEnumerable(predicate).ToList());
        }

        /// <summary>
        /// 查询数据列表
        /// </summary>
        /// <param name="predicate"></param>
        /// <returns></returns>
        public async Task<IList<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate)
        {
            // The explicit IList<TEntity> type argument fixes the wrapper's result type, so the
            // awaited inner result is returned as that interface.
            return await QueryActionAsync<IList<TEntity>>(async () =>
            {

                return await _mongoRepository.AsAsyncEnumerable(predicate);
            });
        }

        /// <summary>
        /// 查询数据列表
        /// </summary>
        /// <param name="predicate">查询条件</param>
        /// <param name="orderBy">默认按Id排序</param>
        /// <returns></returns>
        public IList<TEntity> GetListOrderByAsc(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object>>? orderBy = null)
        {
            return QueryAction<IList<TEntity>>(() =>
            {
                // Without orderBy the sort falls back to the _id field by name; for example,
                // GetListOrderByAsc(x => true) returns every document in ascending _id order.
                var sort = orderBy != null ? Builders<TEntity>.Sort.Ascending(orderBy) : Builders<TEntity>.Sort.Ascending("_id");
                return _mongoRepository.GetList(predicate, sort);
            });
        }

        /// <summary>
        ///  查询数据列表
        /// <para>按Id排序</para>
        /// </summary>
        /// <param name="predicate">查询条件</param>
        /// <param name="orderBy">默认按Id排序</param>
        /// <returns></returns>
        public async Task<IList<TEntity>> GetListOrderByAscAsync(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object>>? orderBy = null)
        {
            return await QueryActionAsync<IList<TEntity>>(async () =>
            {
                var sort = orderBy != null ? Builders<TEntity>.Sort.Ascending(orderBy) : Builders<TEntity>.Sort.Ascending("_id");
                // Builds the same sort as the synchronous overload and passes it to the inner
                // repository's GetListAsync.
                return await _mongoRepository.GetListAsync(predicate, sort);
            });
        }

        /// <summary>
        /// 查询数据列表
        /// </summary>
        /// <param name="predicate">查询条件</param>
        /// <param name="orderBy">倒序排序字段(为空时不排序)</param>
        /// <returns></returns>
        public IList<TEntity> GetListOrderByDesc(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object>> orderBy)
        {
            return QueryAction<IList<TEntity>>(() =>
            {
                // Builds the Find directly on Context rather than through an inner list method, so
                // the sort can be left off entirely.
                var find = _mongoRepository.Context.Find(predicate);
                // A null orderBy leaves the query unsorted, so documents come back in whatever
                // order the server returns them.
                if (orderBy != null)
                {
                    find = find.Sort(Builders<TEntity>.Sort.Descending(orderBy));
                }
                return find.ToList();
            });
        }


        /// <summary>
        ///  查询数据列表
        /// </summary>
        /// <param name="predicate">查询条件</param>
        /// <param name="orderBy">倒序排序字段(为空时不排序)</param>
        /// <returns></returns>
        public async Task<IList<TEntity>> GetListOrderByDescAsync(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object>> orderBy)
        {
            return await QueryActionAsync<IList<TEntity>>(async () =>
            {
                // Same query shape as the synchronous overload; only the final read uses
                // ToListAsync.
                var find = _mongoRepository.Context.Find(predicate);
                if (orderBy != null)
                {
                    find = find.Sort(Builders<TEntity>.Sort.Descending(orderBy));
                }
                return await find.ToListAsync();
            });
        }

        /// <summary>
        /// 查询数据列表
        /// </summary>
        /// <param name="predicate"></param>
        /// <param name="sort"></param>
        /// <returns></returns>
        public IList<TEntity> GetList(Expression<Func<TEntity, bool>> predicate, SortDefinition<TEntity> sort)
        {
            return QueryAction<IList<TEntity>>(() =>
            {
                // The caller's SortDefinition is applied as given, with no default _id order
                // added.
                return _mongoRepository.Context.Find(predicate).Sort(sort).ToList();
            });
        }

        /// <summary>
        /// 查询数据列表
        /// </summary>
        /// <param name="predicate"></param>
        /// <param name="sort"></param>
        /// <returns></returns>
        public async Task<IList<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, SortDefinition<TEntity> sort)
        {
            return await QueryActionAsync<IList<TEntity>>(async () =>
            {
                return await _mongoRepository.Context.Find(predicate).Sort(sort).ToListAsync();
            });
        }

        /// <summary>
        /// 分页查询列表
        /// </summary>
        /// <param name="predicate"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageIndex"></param>
        /// <param name="sort"></param>
        /// <returns></returns>
        public List<TEntity> GetPagedList(Expression<Func<TEntity, bool>> predicate, int pageSize, int pageIndex, SortDefinition<TEntity> sort)
        {
            return QueryAction(() =>
            { 
                // pageIndex is one-based: pageIndex 3 with pageSize 20 skips (3 - 1) * 20 = 40
                // documents and limits the result to 20, giving the 41st to 60th in sort order. A
                // pageSize of 0 gives Skip 0 and Limit 0, which MongoDB treats as no limit.
                return _mongoRepository.Context.Find(predicate).Sort(sort).Skip((pageIndex - 1) * pageSize).Limit(pageSize).ToList();
            });
        }

        /// <summary>
        /// 分页查询异步列表
        /// </summary>
        /// <param name="predicate"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageIndex"></param>
        /// <param name="sort"></param>
        /// <returns></returns>
        public async Task<List<TEntity>> GetPagedListAsync(Expression<Func<TEntity, bool>> predicate, int pageSize, int pageIndex, SortDefinition<TEntity> sort)
        {
            return await QueryActionAsync(async () =>
            { 
                // Uses the same arithmetic as the synchronous overload; pageIndex 1 skips 0
                // documents and returns the first pageSize matches.
                return await _mongoRepository.Context.Find(predicate).Sort(sort).Skip((pageIndex - 1) * pageSize).Limit(pageSize).ToListAsync();
            });
        }

 
        /// <summary>
        /// 分页查询列表
        /// <para>可指定查询列</para>
        /// </summary>
        /// <param name="predicate"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageIndex"></param>
        /// <param name="sort"></param>
        /// <returns></returns>
        public List<NewEntity> GetPagedList<NewEntity>(Expression<Func<TEntity, bool>> predicate, int pageSize, int pageIndex, SortDefinition<TEntity> sort, Expression<Func<TEntity, NewEntity>> projectionDefinition)
        {
            return QueryAction(() =>
            { 
                // Project comes after Sort, Skip and Limit, so the selector shapes only the
                // documents of the chosen page, and the sort can use fields that the projection
                // drops.
                return _mongoRepository.Context.Find(predicate).Sort(sort).Skip((pageIndex - 1) * pageSize).Limit(pageSize).Project(projectionDefinition).ToList();
            });
        }

        /// <summary>
        /// 分页查询列表
        /// <para>可指定查询列</para>
        /// </summary>
        /// <param name="predicate"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageIndex"></param>
        /// <param name="sort"></param>
        /// <returns></returns>
        public async Task<List<NewEntity>> GetPagedListAsync<NewEntity>(Expression<Func<TEntity, bool>> predicate, int pageSize, int pageIndex, SortDefinition<TEntity> sort, Expression<Func<TEntity, NewEntity>> projectionDefinition)
        {
            return await QueryActionAsync(async () =>
            { 
                // Asynchronous form of the projected page; the results arrive as a List<NewEntity>
                // in the same sort order.
                return await _mongoRepository.Context.Find(predicate).Sort(sort).Skip((pageIndex - 1) * pageSize).Limit(pageSize).Project(projectionDefinition).ToListAsync();
            });
        }

        #endregion
    }
}
