/*
 * Wraps a MongoDB repository with two read-through caches, an in-process memory cache and a
 * distributed cache, plus methods that invalidate them. Each query method builds a key from a
 * prefix, the entity type name and the caller's key. It returns the cached value when one is
 * present, and otherwise runs the caller's function against this repository and stores the result.
 * The exec methods remove the key before and after running a write action; the memory variant also
 * publishes the removed key on the CacheKeyChange channel when a Redis provider factory is
 * registered. The expiration defaults set in the constructor apply unless an options overload is
 * used.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace BrabeRio.CSDataBase.Repositories.MongoDB
{
    using CSRedis.Interface;
    using CSRedis.Extent;
    using Interface;
    using Core.Database;
    using Microsoft.Extensions.Caching.Distributed;
    using Microsoft.Extensions.Caching.Memory;
    using Microsoft.Extensions.DependencyInjection;
    using System.Linq.Expressions;

    public class BaseMongoDBCacheRepository<TEntity, TKey> : BaseMongoDBRepository<TEntity, TKey>, IBaseMongoDBCacheRepository<TEntity, TKey> where TEntity : class, IMongoDBEntity<TKey>, new()

    {

        private IMemoryCache _memoryCache;
        private readonly string _entityName;







        public BaseMongoDBCacheRepository(IMongoDBRepository<TEntity, TKey> mongoRepository, string dbName, IMemoryCache cache, IDistributedCache redisCache, IServiceProvider serviceProvider, string baseKey = "BaseMongoDBCacheRepository")
            : base(mongoRepository, dbName)
        {

            // The base key is appended to the redis prefix, so with the default the prefix becomes
            // "TelvodexNetCore_Redis_BaseMongoDBCacheRepository_". The memory prefix does not get
            // it.
            _redisCacheKey = _redisCacheKey + baseKey + "_";



            _memoryCache = cache;

            // The entity type name is part of every cache key, so repositories for different
            // entities can use the same caller key without sharing an entry.
            _entityName = typeof(TEntity).Name;
           
            MemorySlidingExpiration = TimeSpan.FromDays(7);
           
            RedisSlidingExpiration = TimeSpan.FromDays(7);

          
            // With these defaults, an entry is dropped after 7 days without a read, or 10 days
            // after it was created, whichever comes first; an entry read every day still expires
            // on day 10.
            AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(10);

            _redisCache = redisCache;
            _serviceProvider = serviceProvider;

        }

        #region memory

        protected TimeSpan? MemorySlidingExpiration { get; set; }
        protected TimeSpan? RedisSlidingExpiration { get; set; }
        protected TimeSpan AbsoluteExpirationRelativeToNow { get; set; }

        /// <summary>
        /// Channel name on which ExecActionToMemoryCache publishes each removed memory key.
        /// </summary>
        public const string CacheKeyChange = "CacheKeyChange";

        /// <summary>
        /// Field initializers run before the constructor body, so this value is already in place
        /// when the constructor appends the base key to it.
        /// </summary>
        protected string _redisCacheKey = "TelvodexNetCore_Redis_";

        /// <summary>
        /// The memory prefix never gets the base key, so memory keys from different instances
        /// differ only by entity name and caller key.
        /// </summary>
        protected string _memoryCacheKey = "TelvodexNetCore_Memory_";

        public virtual string GetRedisBaseKey()
        {
            return _redisCacheKey;
        }
        protected virtual string SetRedisKey(string key)
        {
            return _redisCacheKey + key;
        }

        protected virtual string SetMemoryKey(string key)
        {
            return _memoryCacheKey + key;
        }


        /// <summary>
        /// 启用内存缓存
        /// </summary>
        /// <param name="key"></param>
        /// <param name="func"></param>
        /// <returns></returns>
        public virtual T QueryActionToMemoryCache<T>(string key, Func<IBaseMongoDBRepository<TEntity, TKey>, T> func)
        {
            // The full key is the memory prefix, the entity name, "_" and the caller's key; for
            // example "TelvodexNetCore_Memory_User_42" for entity User and key "42".
            var key_ = SetMemoryKey(_entityName + "_" + key);



            // GetOrCreate returns the stored value on a hit and runs the factory only on a miss,
            // so func reaches the database only when the key is absent or expired.
            return _memoryCache.GetOrCreate(key_, entry =>
            {
                // MemorySlidingExpiration must hold a value here, because .Value throws
                // InvalidOperationException when a derived class has set it to null.
                entry.SetSlidingExpiration(MemorySlidingExpiration.Value);

                entry.AbsoluteExpirationRelativeToNow = AbsoluteExpirationRelativeToNow;

                var result = func.Invoke(this);

                // Both branches return the same value for a null result, and the null is stored as
                // the entry, so later reads get null from the cache without calling func again
                // until the entry expires.
                if (result != null) return result;
                else
                {
                    return default;
                }


            });
        }
        /// <summary>
        /// 启用内存缓存
        /// </summary>
        /// <param name="key"></param>
        /// <param name="func"></param>
        /// <returns></returns>
        public virtual T QueryActionToMemoryCache<T>(string key, Func<IBaseMongoDBRepository<TEntity, TKey>, T> func, MemoryCacheEntryOptions options)
        {

            // Options are checked before the cache lookup, so null options throw even when the key
            // is already cached.
            if (options == null) throw new ArgumentNullException(nameof(options));

            var key_ = SetMemoryKey(_entityName + "_" + key);



            return _memoryCache.GetOrCreate(key_, entry =>
            {
                if (entry == null) throw new ArgumentNullException(nameof(entry));
                // Only the two absolute expirations, the sliding expiration and the priority are
                // copied; other settings on options, such as size or expiration tokens, do not
                // reach the entry.
                entry.AbsoluteExpiration = options.AbsoluteExpiration;
                entry.AbsoluteExpirationRelativeToNow = options.AbsoluteExpirationRelativeToNow;
                entry.SlidingExpiration = options.SlidingExpiration;
                entry.Priority = options.Priority;
                var result = func.Invoke(this);

                if (result != null) return result;
                else
                {
                    return default;
                }

            });
        }
        /// <summary>
        /// 执行内存缓存
        /// </summary>
        /// <param name="key"></param>
        /// <param name="func"></param>
        /// <returns></returns>
        public virtual void ExecActionToMemoryCache(string key, Action<IBaseMongoDBRepository<TEntity, TKey>> func = null)
        {
            var key_ = SetMemoryKey(_entityName + "_" + key);

            // The removal happens even when func is null, so calling this with only a key simply
            // invalidates that entry.
            _memoryCache.Remove(key_);
            // GetService returns null when no IRedisProviderFactory is registered, and the
            // null-conditional calls then skip publishing.
            var provider = _serviceProvider.GetService<IRedisProviderFactory>();
            provider?.CreateSubscriberProvider().Publish(CacheKeyChange, key_);

            // The cache is cleared before func runs, so a failure in func still leaves the entry
            // removed; it is cleared again after func, so a read that raced with func does not keep
            // the old value.
            if (func == null) return;

            func.Invoke(this);
            _memoryCache.Remove(key_);
            provider?.CreateSubscriberProvider().Publish(CacheKeyChange, key_);

        }
        #endregion



        #region  redis

        private IDistributedCache _redisCache;
        private readonly IServiceProvider _serviceProvider;


        /// <summary>
        /// 启用redis  缓存
        /// </summary>    
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="func"></param>
        /// <returns></returns>
        public virtual T QueryActionToRedisCache<T>(string key, Func<IBaseMongoDBRepository<TEntity, TKey>, T> func)
        {
            var key_ = SetRedisKey(_entityName + "_" + key);



            return _redisCache.RedisGetOrCreate(key_, entry =>
            {
                // RedisSlidingExpiration is assigned without .Value, so unlike the memory path a
                // null setting does not throw here.
                entry.SlidingExpiration = RedisSlidingExpiration;

                entry.AbsoluteExpirationRelativeToNow = AbsoluteExpirationRelativeToNow;

                var result = func.Invoke(this);

                if (result != null) return result;
                else
                {
                    return default;
                }

            });
        }


        /// <summary>
        /// 清除 redis  缓存
        /// </summary>      
        /// <param name="key"></param>
        /// <param name="func"></param>
        /// <returns></returns>
        public virtual void ExecActionToRedisCache(string key, Action<IBaseMongoDBRepository<TEntity, TKey>> func = null)
        {
            var key_ = SetRedisKey(_entityName + "_" + key);


            // Same remove, run, remove order as the memory version, but nothing is published on
            // CacheKeyChange.
            _redisCache.Remove(key_);
            if (func == null) return;

            func.Invoke(this);
            _redisCache.Remove(key_);
        }

        /// <summary>
        /// 启用redis  缓存
        /// </summary>    
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="func"></param>
        /// <returns></returns>
        public virtual T QueryActionToRedisCache<T>(string key, Func<IBaseMongoDBRepository<TEntity, TKey>, T> func, DistributedCacheEntryOptions options)
        {

            // As in the memory overload, null options throw before any lookup, and only the
            // absolute and sliding expirations are copied to the entry.
            if (options == null) throw new ArgumentNullException(nameof(options));

            var key_ = SetRedisKey(_entityName + "_" + key);



            return _redisCache.RedisGetOrCreate(key_, entry =>
            {

                if (entry == null) throw new ArgumentNullException(nameof(entry));
                entry.AbsoluteExpiration = options.AbsoluteExpiration;
                entry.AbsoluteExpirationRelativeToNow = options.AbsoluteExpirationRelativeToNow;
                entry.SlidingExpiration = options.SlidingExpiration;

                var result = func.Invoke(this);

                if (result != null) return result;
                else
                {
                    return default;
                }

            });
        }


        #endregion





        /// <summary>
        /// 重置缓存
        /// </summary>
        protected void ResetMemoryCache()
        {
            ((MemoryCache)_memoryCache).Compact(1.0);
        }

    }
}
