/*
 * Wraps an injected IRepository in a generic repository whose synchronous and asynchronous insert,
 * update, delete, count, existence, list and paging methods all run through four small helpers.
 * QueryAction and ExecAction log any exception and rethrow it, while ExecActionAsync and
 * QueryActionAsync log it and hand back default instead. Each helper first applies a shard guard:
 * when a derived class sets IsDBShardStrategy, every one of these methods throws until
 * ChangeFactory(string) has switched the wrapped repository to a concrete database and set
 * IsChangeFactory. Both flags are instance state shared by all calls, so the database switch must
 * come before the first operation on an instance.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using BrabeRio.Core.Database;
using BrabeRio.Core.Database.Extensions;
using BrabeRio.CSDataBase.BaseEntities;
using BrabeRio.CSDataBase.Interface;
using BrabeRio.Log.Manager;


namespace BrabeRio.CSDataBase.Repositories
{
    /// <summary>
    /// 基础仓储接口
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    /// <typeparam name="TDbContextLocator"></typeparam>
    public abstract class BaseRepository<TEntity, TDbContextLocator> : IBaseRepository<TEntity, TDbContextLocator>
        where TEntity : class, IEntity<TDbContextLocator>, new()
        where TDbContextLocator : class, IDbContextLocator
    {
        #region 字段属性



        /// <summary>
        /// 参数为分库key，返回值为具体的数据库标识
        /// </summary>
        protected Func<object, ShardStrategyTypeEnum, string> DbConnectionFunc { get; set; } = default;
        /// <summary>
        /// Wrapped repository that every operation delegates to; ChangeFactory(string) calls
        /// ChangeDatabase on this same object rather than replacing it, so the switch applies to
        /// all later calls on this instance.
        /// </summary>
        protected IRepository<TEntity, TDbContextLocator> _repository { get; set; }

        /// <summary>
        /// Set by derived classes when the entity is marked for database sharding; it blocks
        /// operations until a database has been chosen.
        /// </summary>
        protected bool IsDBShardStrategy = false;
        /// <summary>
        /// Becomes true only in ChangeFactory(string); nothing in this class sets it back, so once
        /// a database has been chosen the shard guard stays open for the rest of this instance's
        /// life.
        /// </summary>
        protected bool IsChangeFactory = false;
        #endregion 字段属性
        #region  构造函数
        /// <summary>
        /// Only stores the repository; both shard flags keep their false defaults until a derived
        /// class or ChangeFactory changes them.
        /// </summary>
        protected BaseRepository(IRepository<TEntity, TDbContextLocator> repository)
        {
            _repository = repository;
        }


        /// <summary>
        /// Hands out the same wrapped repository directly, so calls made through it bypass both the
        /// shard guard and the logging helpers.
        /// </summary>
        public IRepository<TEntity, TDbContextLocator> Repository => _repository;

        #endregion  构造函数
        #region 分表操作
        /// <summary>
        /// 动态切换数据库！
        /// </summary>
        /// <param name="dbStoreKey"></param>
        public void ChangeFactory(string dbStoreKey)
        {
            // The database is switched before the flag is set, so if ChangeDatabase throws,
            // IsChangeFactory stays false and the guard stays closed.
            _repository.ChangeDatabase(dbStoreKey);
            IsChangeFactory = true;
        }
        #endregion

        #region 同步查询
        /// <summary>
        /// Read path: turns tracking off, applies the shard guard, then runs the delegate; any
        /// failure is logged and rethrown by the bare throw with its original stack.
        /// </summary>
        internal virtual void QueryAction(Action doAction)
        {
            try
            {
                _repository.Entities.AsNoTracking();
                // Disable Entity Framework Change Tracking for better performance!
                _repository.ChangeTracker.AutoDetectChangesEnabled = false;
                // Auto-detection and query tracking are set on the repository's change tracker and
                // are not restored here, so they stay in effect for later operations on the same
                // repository, writes included.
                _repository.ChangeTracker.QueryTrackingBehavior = QueryTrackingBehavior.NoTracking;

                // The guard is checked only after the tracking settings are applied, so even a
                // blocked call leaves tracking switched off.
                if (IsDBShardStrategy && !IsChangeFactory)
                    throw new Exception("The sub-database function has been enabled for this table,please use ExecuteByShardStrategyDBIdentity method");

                doAction.Invoke();
            }
            catch (Exception e)
            {

                LogManager.Log.Error(e.Message,e);
                throw;
            }

        }
        /// <summary>
        /// Write path with the same guard and log-and-rethrow handling as QueryAction, but it
        /// leaves the tracking settings as they are.
        /// </summary>
        internal virtual void ExecAction(Action doAction)
        {
            try
            {

                if (IsDBShardStrategy && !IsChangeFactory)
                    throw new Exception("The sub-database function has been enabled for this table,please use ExecuteByShardStrategyDBIdentity method");

                doAction.Invoke();
            }
            catch (Exception e)
            {

                LogManager.Log.Error(e.Message,e);
                throw;
            }
        }


        /// <summary>
        /// 根据分库策略使用指定数据库仓储
        /// </summary>
        /// <typeparam name="TUEntity"></typeparam>
        /// <typeparam name="TUDbContextLocator"></typeparam>
        /// <returns></returns>
        public IRepository<TUEntity, TUDbContextLocator> ChangeFactory<TUEntity, TUDbContextLocator>()
            where TUEntity : class, IEntity<TUDbContextLocator>, new()
            where TUDbContextLocator : class, IDbContextLocator
        {
            // Returns a repository for another entity type and context locator; it does not touch
            // IsChangeFactory, so this instance's own guard is unaffected.
            return _repository.Change<TUEntity, TUDbContextLocator>();
        }

        /// <summary>
        /// Inserts and saves at once inside ExecAction, then returns the same instance that was
        /// passed in.
        /// </summary>
        public TEntity Insert(TEntity model)
        {
            ExecAction(() =>
            {

                _repository.InsertNow(model, true);

            });
            return model;
        }

        /// <summary>
        /// Batch variant: the sequence goes to InsertNow as given and the same reference is
        /// returned to the caller.
        /// </summary>
        public IEnumerable<TEntity> Insert(IEnumerable<TEntity> models)
        {
            ExecAction(() =>
            {

                _repository.InsertNow(models);

            });
            return models;
        }

        public IEnumerable<TEntity> InsertIgnoreNullValues(IEnumerable<TEntity> models)
        {
            ExecAction(() =>
            {
                _repository.InsertNow(models);
            });

            return models;
        }

        public TEntity InsertIgnoreNullValues(TEntity model)
        {
            ExecAction(() =>
            {
                _repository.InsertNow(model, true);

            });
            return model;
        }

        /// <summary>
        /// The result starts at default and is overwritten inside the delegate; because QueryAction
        /// rethrows, a failure never comes back as that default.
        /// </summary>
        public TEntity Get(Expression<Func<TEntity, bool>> predicate)
        {
            TEntity result = default(TEntity);
            QueryAction(() =>
            {
                result = _repository.SingleOrDefault(predicate);
            });
            return result;
        }

        /// <summary>
        /// 更新实体
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public int Update(TEntity entity)
        {
            int result = 0;
            ExecAction(() =>
            {
                // A detached entity is attached and marked Modified first, so the context treats
                // the whole entity as changed even though it never loaded it.
                if (_repository.EntityEntryState(entity) == EntityState.Detached)
                {
                    _repository.Attach(entity);
                    _repository.ChangeEntityState(entity, EntityState.Modified);
                }

                _repository.Update(entity);
                // Saves immediately; the returned number is whatever SaveNow reports for this
                // save.
                result = _repository.SaveNow();
            });
            return result;
        }


        /// <summary>
        /// 更新实体
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public TEntity UpdateNoChange(TEntity entity)
        {
            // Marks the entity for update exactly as Update does but never saves; the change
            // reaches the database only when a later call saves on the same context.
            TEntity result = default(TEntity);
            ExecAction(() =>
            {
                if (_repository.EntityEntryState(entity) == EntityState.Detached)
                {
                    _repository.Attach(entity);
                    _repository.ChangeEntityState(entity, EntityState.Modified);
                }

                result = _repository.Update(entity).Entity;
            });
            return result;
        }

        public int Update(IEnumerable<TEntity> entities)
        {
            int result = 0;
            ExecAction(() =>
            {
                // ToArray enumerates the sequence once, so a lazily built sequence is not
                // re-evaluated while updating.
                _repository.Update(entities.ToArray());
                result = _repository.SaveNow();
            });
            return result;
        }

        public int DeleteByKey(object key)
        {
            int count = 0;
            ExecAction(() =>
            {
                // Deletes by key value and saves in the same delegate; the returned count is
                // SaveNow's result.
                _repository.Delete(key);
                count = _repository.SaveNow();
            });
            return count;
        }

        public int Count(Expression<Func<TEntity, bool>> predicate)
        {
            int count = 0;
            QueryAction(() =>
            {
              count = _repository.Count(predicate);
            });
            return count;
        }

        public bool IsExists(Expression<Func<TEntity, bool>> predicate)
        {
            bool exists = false;
            QueryAction(() =>
            {
                exists = _repository.Any(predicate);
            });
            return exists;
        }

        public IList<TEntity> GetList(Expression<Func<TEntity, bool>> predicate)
        {
            IList<TEntity> results = new List<TEntity>();
            QueryAction(() =>
            {
                // ToList yields an empty list when nothing matches, so callers never receive null
                // here.
                results = _repository.Where(predicate).ToList();
            });
            return results;
        }

        public IList<TEntity> GetListOrderByAsc(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object>> orderBy = null)
        {
            IQueryable<TEntity> query;
            IList<TEntity> results = new List<TEntity>();
            QueryAction(() =>
            {
                query = _repository.Where(predicate);
                // A null orderBy leaves the filtered query unordered, and row order is then left
                // to the database.
                if (orderBy != null)
                    query = query.OrderBy(orderBy);

                results = query.ToList();
            });
            return results;
        }

        public IList<TEntity> GetListOrderByDesc(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object>> orderBy = null)
        {
            IQueryable<TEntity> query;
            IList<TEntity> results = new List<TEntity>();
            QueryAction(() =>
            {
                query = _repository.Where(predicate);

                if (orderBy != null)
                    query = query.OrderByDescending(orderBy);

                results = query.ToList();

            });
            return results;
        }

        public IList<TEntity> GetList(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object[]>> orderBy)
        {
            IList<TEntity> results = new List<TEntity>();

            QueryAction(() =>
            {
                // OrderByEach applies every key in the array in ascending order before the list is
                // materialized.
                results = OrderByEach(_repository.Where(predicate), orderBy).ToList();
            });
            return results;
        }

        /// <summary>
        /// 按数组中的每个字段依次排序（OrderBy，再 ThenBy）
        /// </summary>
        private static IQueryable<TEntity> OrderByEach(IQueryable<TEntity> query, Expression<Func<TEntity, object[]>> orderBy)
        {
            // Stays null until the first key is seen, which decides between OrderBy for the first
            // key and ThenBy for every later one.
            IOrderedQueryable<TEntity> ordered = null;
            // The lambda body must be an array creation; any other body, such as a property of
            // type object[], fails this cast with InvalidCastException.
            foreach (var key in ((NewArrayExpression)orderBy.Body).Expressions)
            {
                // Each array element becomes its own key selector that reuses the original
                // parameter, so x => new object[] { x.Age, x.Name } gives OrderBy(Age) on the
                // first pass and ThenBy(Name) on the second.
                var keySelector = Expression.Lambda<Func<TEntity, object>>(key, orderBy.Parameters);
                ordered = ordered == null ? query.OrderBy(keySelector) : ordered.ThenBy(keySelector);
            }
            // An empty array leaves ordered null, and the filtered query is returned unsorted.
            return ordered ?? query;
        }


        public Task<PagedList<TEntity>> GetPagedListAsync(Expression<Func<TEntity, bool>> predicate, int pageSize, int pageIndex, Expression<Func<TEntity, object>> orderBy)
        {
            Task<PagedList<TEntity>> task = null;

            QueryAction(() =>
            {
                // Only errors raised while building the query reach QueryAction; a null orderBy
                // throws there from Queryable.OrderBy, while faults in the returned task surface
                // only when the caller awaits it. pageIndex is passed before pageSize, the reverse
                // of this method's parameter order.
                task = _repository.Where(predicate).OrderBy(orderBy).ToPagedListAsync(pageIndex, pageSize);
            });
            return task;
        }

        public Task<PagedList<TEntity>> GetPagedListDescAsync(Expression<Func<TEntity, bool>> predicate, int pageSize, int pageIndex, Expression<Func<TEntity, object>> orderBy)
        {
            Task<PagedList<TEntity>> task = null;

            QueryAction(() =>
            {
                // Same as GetPagedListAsync, but sorted descending by orderBy.
                task = _repository.Where(predicate).OrderByDescending(orderBy).ToPagedListAsync(pageIndex, pageSize);
            });
            return task;
        }
        #endregion 同步查询
        #region 异步

        /// <summary>
        /// Unlike ExecAction, this logs and swallows errors and returns default; the shard guard
        /// still throws. For a Task-returning delegate, only errors thrown before its first await
        /// are caught.
        /// </summary>
        internal T ExecActionAsync<T>(Func<T> doAction)
        {
            // The guard sits outside the try, so its exception propagates unlogged instead of
            // being turned into a default result.
            if (IsDBShardStrategy && !IsChangeFactory)
                throw new Exception("The sub-database function has been enabled for this table,please use ExecuteByShardStrategyDBIdentity method");
            try
            {

                return doAction.Invoke();
            }
            catch (Exception e)
            {
                LogManager.Log.Error(e.Message, e);
                return default(T);
            }
        }

        /// <summary>
        /// 指定数据库插入单个实体
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public async Task<TEntity> InsertAsync(TEntity model)
        {
            // With T as Task the wrapper returns the running insert task and this line awaits it,
            // so exceptions thrown after the delegate's first await come out of this await.
            await ExecActionAsync<Task>(async () =>
            {
              
                // A detached model is attached and marked Added before the insert call.
                if (_repository.EntityEntryState(model) == EntityState.Detached)
                {
                    _repository.Attach(model);
                    _repository.ChangeEntityState(model, EntityState.Added);
                }
                await _repository.InsertNowAsync(model, true);
            });
            return model;           
        }

        /// <summary>
        /// 指定数据库插入多个实体
        /// </summary>
        /// <param name="models"></param>
        /// <returns></returns>
        public async Task<IEnumerable<TEntity>> InsertAsync(IEnumerable<TEntity> models)
        {
            await ExecActionAsync<Task>(async () =>
            {
                await _repository.InsertNowAsync(models);
            });
            return models;
        }

        public async Task<IEnumerable<TEntity>> InsertIgnoreNullValuesAsync(IEnumerable<TEntity> models)
        {
            await ExecActionAsync<Task>(async () =>
            {
                await _repository.InsertNowAsync(models);
            });
            return models;
        }

        public async Task<TEntity> InsertIgnoreNullValuesAsync(TEntity model)
        {
            await ExecActionAsync<Task>(async () =>
            {
                if (_repository.EntityEntryState(model) == EntityState.Detached)
                {
                    _repository.Attach(model);
                    _repository.ChangeEntityState(model, EntityState.Added);
                }
                await _repository.InsertNowAsync(model, true);
            });
            return model;
        }



        /// <summary>
        /// Skips the no-tracking settings that QueryAction applies, but not its shard guard.
        /// </summary>
        internal T QueryActionAsync<T>(Func<T> action)
        {
            // Again the guard sits outside the try, so a blocked query throws instead of returning
            // default.
            if (IsDBShardStrategy && !IsChangeFactory)
                throw new Exception("The sub-database function has been enabled for this table,please use ExecuteByShardStrategyDBIdentity method");
            try
            {
                return action.Invoke();
            }
            catch (Exception ex)
            {
                LogManager.Log.Error(ex.Message, ex);
                return default(T);
            }
        }

        public async Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate)
        {
            // QueryActionAsync receives the async lambda's task and this method awaits it, so a
            // database error after the first await propagates to the caller rather than being
            // logged.
            return await QueryActionAsync(async () => await _repository.SingleOrDefaultAsync(predicate));   
        }

        public async Task<int> UpdateAsync(TEntity entity)
        {
            // For a Task<int> delegate ExecActionAsync returns the task itself; awaiting it yields
            // the count reported by SaveNowAsync.
            return  await ExecActionAsync(async () =>
            {
                if (_repository.EntityEntryState(entity) == EntityState.Detached)
                {
                    _repository.Attach(entity);
                    _repository.ChangeEntityState(entity, EntityState.Modified);
                }

                await _repository.UpdateAsync(entity);
                return await _repository.SaveNowAsync();
            });
        }
        /// <summary>
        /// 更新实体
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        public async Task<TEntity> UpdateNoChangeAsync(TEntity entity)
        {
         return await   ExecActionAsync(async () =>
            {
            

                if (_repository.EntityEntryState(entity) == EntityState.Detached)
                {
                    _repository.Attach(entity);
                    _repository.ChangeEntityState(entity, EntityState.Modified);
                }

               // The entity is taken from the entry that UpdateAsync returns; no save follows, as
               // in UpdateNoChange.
               var result= await _repository.UpdateAsync(entity);
                return result.Entity;
            });

        }
        public async Task<int> UpdateAsync(IEnumerable<TEntity> entities)
        {
            return await ExecActionAsync(async () =>
            {
                // The sequence is materialized once with ToArray before the update, then saved in
                // the same delegate.
                await _repository.UpdateAsync(entities.ToArray());
                return await _repository.SaveNowAsync();
            });
           
        }

        public async Task<int> DeleteByKeyAsync(object key)
        {
            return await ExecActionAsync(async () =>
            {
                // Deletion and save run in one delegate, so the returned count reflects this key's
                // removal.
                await _repository.DeleteAsync(key);
                return await _repository.SaveNowAsync();
            });

           
        }



        public async Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return await QueryActionAsync(async () => await _repository.CountAsync(predicate));
        }


        public async Task<bool> IsExistsAsync(Expression<Func<TEntity, bool>> predicate)
        {
            return await QueryActionAsync(async () => await _repository.AnyAsync(predicate));
        }

        public async Task<IList<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate)
        {
            // Filters and materializes with ToListAsync; when nothing matches the result is an
            // empty list.
            return await QueryActionAsync(async () => await _repository.Where(predicate).ToListAsync());
        }

        public async Task<IList<TEntity>> GetListOrderByAscAsync(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object>> orderBy = null)
        {
            return await QueryActionAsync(async () =>
            {
                var query = _repository.Where(predicate);
                if (orderBy != null)
                    query = query.OrderBy(orderBy);

                return await query.ToListAsync();
            });

        }

        public async Task<IList<TEntity>> GetListOrderByDescAsync(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object>> orderBy = null)
        {
            return await QueryActionAsync(async () =>
            {
                var query = _repository.Where(predicate);

                if (orderBy != null)
                    query = query.OrderByDescending(orderBy);

                return await query.ToListAsync();
            });
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="predicate"></param>
        /// <param name="orderBy"></param>
        /// <returns></returns>
        public async Task<IList<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object[]>> orderBy)
        {
            // Uses the same OrderByEach rules as the synchronous overload, then materializes
            // asynchronously.
            return await QueryActionAsync(async () => await OrderByEach(_repository.Where(predicate), orderBy).ToListAsync());
        }
        #endregion
    }
}
