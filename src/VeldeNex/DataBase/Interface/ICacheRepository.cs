/*
 * Declares the caching layer over a shard-aware relational repository. Each operation takes a
 * cache key and a callback that receives the repository, so the caller supplies the database work
 * and the implementation decides when to run it. The memory-cache and Redis-cache members mirror
 * each other, and some overloads accept entry options.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using System;
using BrabeRio.Core.Database;
using BrabeRio.CSDataBase.Interface;

namespace VeldeNex.DataBase.Interface
{
    /// <summary>
    /// 定义缓存仓储接口，继承自基础仓储接口，提供与缓存交互的操作方法。
    /// </summary>
    /// <typeparam name="TEntity">实体类型，必须实现IEntity接口，并具有无参构造函数。</typeparam>
    /// <typeparam name="TDbContextLocator">数据库上下文定位器类型，用于标识数据库上下文。</typeparam>
    public interface ICacheRepository<TEntity, TDbContextLocator> : IShardStrategyRepository<TEntity, TDbContextLocator> 
        where TEntity : class, IEntity<TDbContextLocator>, new()
        where TDbContextLocator : class, IDbContextLocator
    {
        string GetRedisBaseKey();
        /// <summary>
        ///  先从本地缓存查, 没有读取数据库，做本地缓存
        ///  本地缓存可以做 会话缓存(SessionID)缓存
        ///  会话缓存(AuthToken)缓存    
        ///  会话缓存(TOKEN)缓存
        /// </summary>
        T QueryActionToMemoryCache<T>(string key, Func<IShardStrategyRepository<TEntity, TDbContextLocator>, T> func);
        /// <summary>
        /// The callback defaults to null, so a caller may pass only the key; what happens then
        /// depends on the implementation.
        /// </summary>
        void ExecActionToMemoryCache(string key, Action<IShardStrategyRepository<TEntity, TDbContextLocator>> func = null);
        /// <summary>
        /// Works like the two-argument overload but lets the caller set expiry and other
        /// memory-cache entry settings.
        /// </summary>
        T QueryActionToMemoryCache<T>(string key, Func<IShardStrategyRepository<TEntity, TDbContextLocator>, T> func, MemoryCacheEntryOptions options);

        /// <summary>
        /// 先从本地缓存查, 没有读取数据库,做Redis缓存
        /// 本地缓存 》 Redis 》 数据库
        /// 用于 登录名字 的缓存
        /// </summary>
        T QueryActionToRedisCache<T>(string key, Func<IShardStrategyRepository<TEntity, TDbContextLocator>, T> func);

        /// <summary>
        /// Mirrors the memory-cache action for the Redis layer, with the same optional null
        /// callback.
        /// </summary>
        void ExecActionToRedisCache(string key, Action<IShardStrategyRepository<TEntity, TDbContextLocator>> func = null);

        /// <summary>
        /// 先从本地缓存查, 没有读取数据库,做Redis缓存
        /// 本地缓存 》 Redis 》 数据库
        /// 用于 登录名字 的缓存
        /// </summary>
        T QueryActionToRedisCache<T>(string key, Func<IShardStrategyRepository<TEntity, TDbContextLocator>, T> func, DistributedCacheEntryOptions options);

        /// <summary>
        /// Unlike the void overload, this returns the callback's result of type T. Its callback
        /// also defaults to null.
        /// </summary>
        T ExecActionToRedisCache<T>(string key, Func<IShardStrategyRepository<TEntity, TDbContextLocator>, T> func = null);
    }
}
