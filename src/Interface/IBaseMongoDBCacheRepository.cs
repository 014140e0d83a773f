using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using System;
using BrabeRio.Core.Database;

namespace BrabeRio.CSDataBase.Interface
{
    /// <summary>
    /// 定义缓存仓储接口，继承自基础仓储接口，提供与缓存交互的操作方法。
    /// </summary>
    /// <typeparam name="TEntity">实体类型，必须实现IEntity接口，并具有无参构造函数。</typeparam>
    /// <typeparam name="TKey"> 唯一编号</typeparam>
    public interface IBaseMongoDBCacheRepository<TEntity, TKey>
          where TEntity : class, IMongoDBEntity<TKey>, new()
    {
        /// <summary>
        /// Base prefix that Redis keys of this repository are built on.
        /// </summary>
        string GetRedisBaseKey();
        /// <summary>
        ///  先从本地缓存查, 没有读取数据库，做本地缓存
        ///  本地缓存可以做 会话缓存(SessionID)缓存
        ///  会话缓存(AuthToken)缓存    
        ///  会话缓存(TOKEN)缓存
        /// </summary>
        T QueryActionToMemoryCache<T>(string key, Func<IBaseMongoDBRepository<TEntity, TKey>, T> func);
        /// <summary>
        /// Runs the action against the repository and affects the memory-cache entry for the key.
        /// The key must match the one used by QueryActionToMemoryCache.
        /// </summary>
        void ExecActionToMemoryCache(string key, Action<IBaseMongoDBRepository<TEntity, TKey>> func = null);
        /// <summary>
        /// Same as the two-argument overload, with caller-supplied entry settings.
        /// </summary>
        T QueryActionToMemoryCache<T>(string key, Func<IBaseMongoDBRepository<TEntity, TKey>, T> func, MemoryCacheEntryOptions options);

        /// <summary>
        /// 先从本地缓存查, 没有读取数据库,做Redis缓存
        /// 本地缓存 》 Redis 》 数据库
        /// 用于 登录名字 的缓存
        /// </summary>
        T QueryActionToRedisCache<T>(string key, Func<IBaseMongoDBRepository<TEntity, TKey>, T> func);

        /// <summary>
        /// Counterpart of QueryActionToRedisCache for writes under the same key.
        /// </summary>
        void ExecActionToRedisCache(string key, Action<IBaseMongoDBRepository<TEntity, TKey>> func = null);

        /// <summary>
        /// 先从本地缓存查, 没有读取数据库,做Redis缓存
        /// 本地缓存 》 Redis 》 数据库
        /// 用于 登录名字 的缓存
        /// </summary>
        T QueryActionToRedisCache<T>(string key, Func<IBaseMongoDBRepository<TEntity, TKey>, T> func, DistributedCacheEntryOptions options);
    }
}
