/*
 * Adds two cache layers over the sharded repository. Reads are memoized in an in-process
 * IMemoryCache or in an IDistributedCache under keys built from a prefix, the entity type name and
 * a caller key. Writes evict those keys both before and after running the caller's action. Every
 * helper hands the repository itself to the caller's delegate. For the memory layer each eviction
 * is also published on the CacheKeyChange topic through a Redis subscriber provider so other
 * subscribers can drop their copies, while the distributed layer publishes nothing. The
 * constructor turns on the shard guard when TEntity carries DbShardStrategyIdentityAttribute.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using VeldeNex.DataBase.Interface;
using System;
using System.Reflection;
using BrabeRio.Core.Database;
using BrabeRio.Core.ServiceLocator;
using BrabeRio.CSDataBase.Base;
using BrabeRio.CSDataBase.Interface;
using BrabeRio.CSRedis.Extent;
using BrabeRio.CSRedis.Interface;

namespace BrabeRio.CSDataBase.Repositories
{
    /// <summary>
    /// 缓存仓储类
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    /// <typeparam name="TDbContextLocator"></typeparam>
    public abstract class CacheRepository<TEntity, TDbContextLocator> : ShardStrategyRepository<TEntity, TDbContextLocator>, ICacheRepository<TEntity, TDbContextLocator>
              where TEntity : class, IEntity<TDbContextLocator>, new()
        where TDbContextLocator : class, IDbContextLocator
    {

        /// <summary>
        /// 内存缓存
        /// </summary>
        private IMemoryCache _memoryCache;

        /// <summary>
        /// 控制是否在缓存失效时进行活跃数据滑动过期推迟
        /// </summary>
        protected TimeSpan? MemorySlidingExpiration { get; set; }
        /// <summary>
        /// 控制是否在缓存失效时进行活跃数据滑动过期推迟
        /// </summary>
        protected TimeSpan? RedisSlidingExpiration { get; set; }

        /// <summary>
        /// Cap on entry lifetime counted from creation: with the constructor defaults, an entry
        /// read every hour still expires one day after it was created, while one left unread
        /// expires after five hours.
        /// </summary>
        protected TimeSpan AbsoluteExpirationRelativeToNow { get; set; }

        /// <summary>
        /// 实体名称
        /// </summary>
        private readonly string _entityName;

        /// <summary>
        /// 内存缓存Key的事件主题，订阅者需要订阅该事件，并相应移除指定缓存Key
        /// </summary>
        public const string CacheKeyChange = nameof(CacheKeyChange);

        /// <summary>
        /// Prefix for distributed keys; the constructor appends baseKey, so with the default value
        /// it becomes TelvodexNetCore_Redis_CacheRepository_.
        /// </summary>
        protected string _redisCacheKey = "TelvodexNetCore_Redis_";
        /// <summary>
        /// The memory prefix gets no baseKey, so repositories for the same entity type that use the
        /// same IMemoryCache share entries even when their baseKey values differ.
        /// </summary>
        protected string _memoryCacheKey = "TelvodexNetCore_Memory_";
        #region 构造函数

        /// <summary>
        /// Sets defaults of five hours sliding and one day absolute; derived classes may overwrite
        /// them after this constructor runs.
        /// </summary>
        public CacheRepository(IRepository<TEntity, TDbContextLocator> repository, IShardStrategy hashShardStrategy, IMemoryCache cache,IDistributedCache redisCache, string baseKey = "CacheRepository") : base(repository, hashShardStrategy)
        {
            _redisCacheKey = _redisCacheKey + $"{baseKey}_";
            _memoryCache = cache;
            _entityName = typeof(TEntity).Name;
            // The attribute lookup decides the shard guard once per instance: an attributed entity
            // blocks every base operation until ChangeFactory picks a database.
            IsDBShardStrategy = typeof(TEntity).GetCustomAttribute(typeof(DbShardStrategyIdentityAttribute)) == null ? false : true;
            MemorySlidingExpiration = TimeSpan.FromHours(5);
            RedisSlidingExpiration = TimeSpan.FromHours(5);
            AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(1);
            _redisCache = redisCache;
        }
        #endregion

        private IDistributedCache _redisCache;
        /// <summary>
        /// Returns the prefix with baseKey already included, for example
        /// TelvodexNetCore_Redis_CacheRepository_.
        /// </summary>
        public virtual string GetRedisBaseKey()
        {
            return _redisCacheKey;
        }

        /// <summary>
        /// 内部方法：用于根据传入的key生成Redis使用的缓存 
        /// </summary>
        /// <param name="key">应用程序唯一标识符</param>
        /// <returns>处理标识后的Key</returns>
        protected virtual string SetRedisKey(string key)
        {
            return _redisCacheKey + key;
        }

        protected virtual string SetMemoryKey(string key)
        {
            return _memoryCacheKey + key;
        }

        /// <summary>
        /// 查询操作并通过内存缓存缓存执行结果
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key">query应用程序唯一标识符</param>
        /// <param name="func"><see cref="IRepository{TEntity, TDbContextLocator}"/></param>
        /// <returns></returns>
        public virtual T QueryActionToMemoryCache<T>(string key, Func<IShardStrategyRepository<TEntity, TDbContextLocator>, T> func)
        {
            // For entity User and key 42 this yields TelvodexNetCore_Memory_User_42.
            var newKey = SetMemoryKey(_entityName + "_" + key);
            return _memoryCache.GetOrCreate(newKey, entry =>
            {
                // Reading .Value throws InvalidOperationException if a derived class has set
                // MemorySlidingExpiration to null.
                entry.SetSlidingExpiration(MemorySlidingExpiration.Value);

                entry.AbsoluteExpirationRelativeToNow = AbsoluteExpirationRelativeToNow;

                //缓存的不为空再缓存
                var result = func.Invoke(this);
                // Both branches return the result unchanged, so a null from func is stored by
                // GetOrCreate just like any other value.
                if (result != null)
                    return result;

                return default(T);


            });
        }

        /// <summary>
        /// 查询操作并通过内存缓存缓存执行结果
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key">query应用程序唯一标识符</param>
        /// <param name="func"><see cref="IRepository{TEntity, TDbContextLocator}"/></param>
        /// <param name="options">使用自定义配置</param>
        /// <returns></returns>
        public virtual T QueryActionToMemoryCache<T>(string key, Func<IShardStrategyRepository<TEntity, TDbContextLocator>, T> func, MemoryCacheEntryOptions options)
        {
            // Null options are rejected before the cache is touched.
            if (options == null)
                throw new ArgumentNullException(nameof(options));


            var newKey = SetMemoryKey(_entityName + "_" + key);
            return _memoryCache.GetOrCreate(newKey, entry =>
            {
                if (entry == null)
                    throw new ArgumentNullException(nameof(entry));

                // Only these three expiration settings are copied from options; its other settings
                // never reach the entry.
                entry.AbsoluteExpiration = options.AbsoluteExpiration;
                entry.AbsoluteExpirationRelativeToNow = options.AbsoluteExpirationRelativeToNow;
                entry.SlidingExpiration = options.SlidingExpiration;

                //缓存的不为空再缓存
                var result = func.Invoke(this);
                if (result != null)
                    return result;

                return default(T);


            });
        }

        /// <summary>
        /// 执行操作，动作执行前先移除缓存
        /// </summary>
        /// <param name="key">应用程序唯一标识符</param>
        /// <param name="func"><see cref="IRepository{TEntity, TDbContextLocator}"/></param>
        public virtual void ExecActionToMemoryCache(string key, Action<IShardStrategyRepository<TEntity, TDbContextLocator>> func = null)
        {
            //指定移除
            var newKey = SetMemoryKey(_entityName + "_" + key);

            // The first removal and publish happen even when func is null, so a call with only a
            // key acts as a plain eviction.
            _memoryCache.Remove(newKey);

            // The factory is resolved through the service locator on every call, and a new
            // subscriber provider is created each time.
            var bus = App.GetService<IRedisProviderFactory>().CreateSubscriberProvider();
            // Subscribers receive the full prefixed key, so they must remove exactly that string
            // from their own memory cache.
            bus.Publish(CacheKeyChange, newKey);
            if (func == null)
                return;

            // The entry is dropped again once the action has run, so a read that raced with it
            // does not keep the old value.
            func.Invoke(this);
            _memoryCache.Remove(newKey);
            bus.Publish(CacheKeyChange, newKey);

        }


        /// <summary>
        /// Same eviction sequence as the void overload; it returns func's result, or default when
        /// func is null.
        /// </summary>
        public virtual T ExecActionToMemoryCache<T>(string key, Func<IShardStrategyRepository<TEntity, TDbContextLocator>, T> func = null)
        {
            var newKey = SetMemoryKey(_entityName + "_" + key);

            _memoryCache.Remove(newKey);
            var bus = App.GetService<IRedisProviderFactory>().CreateSubscriberProvider();
            bus.Publish(CacheKeyChange, newKey);
            if (func == null)
                return default(T);
            var result = func.Invoke(this);
            _memoryCache.Remove(newKey);
            bus.Publish(CacheKeyChange, newKey);
            if (result != null)
                return result;

            return default(T);
        }

        /// <summary>
        /// 执行查询操作并通过Redis缓存缓存执行结果
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key">query应用程序唯一标识符</param>
        /// <param name="func">查询操作</param>
        /// <returns></returns>
        public virtual T QueryActionToRedisCache<T>(string key, Func<IShardStrategyRepository<TEntity, TDbContextLocator>, T> func)
        {
            // With the default baseKey, entity User and key 42 give
            // TelvodexNetCore_Redis_CacheRepository_User_42.
            var newKey= SetRedisKey(_entityName + "_" + key);

            // On a miss the lambda sets the entry's expirations and then runs func with this
            // repository.
            return _redisCache.RedisGetOrCreate(newKey, entry =>
            {
                // Reading .Value throws InvalidOperationException if RedisSlidingExpiration has
                // been set to null.
                entry.SetSlidingExpiration(RedisSlidingExpiration.Value);

                entry.AbsoluteExpirationRelativeToNow = AbsoluteExpirationRelativeToNow;

                //缓存的不为空再缓存
                var result = func.Invoke(this);
                if (result != null)
                    return result;

                return default(T);


            });
        }

        /// <summary>
        /// 执行操作，有动作执行前先移除缓存
        /// </summary>
        /// <param name="key">command应用程序唯一标识符</param>
        /// <param name="func">执行操作<see cref="IRepository{TEntity, TDbContextLocator}"/></param>
        public virtual void ExecActionToRedisCache(string key , Action<IShardStrategyRepository<TEntity, TDbContextLocator>> func = null)
        {
            var newKey = SetRedisKey(_entityName + "_" + key);

            // Unlike the memory path, nothing is published on CacheKeyChange; the key is removed
            // from the distributed store directly.
            _redisCache.Remove(newKey);

            if (func == null)
                return;

            // The action runs between the two removals, so a value cached while it was running is
            // dropped afterward.
            func.Invoke(this);
            _redisCache.Remove(newKey);

        }

        public virtual T ExecActionToRedisCache<T>(string key, Func<IShardStrategyRepository<TEntity, TDbContextLocator>, T> func = null)
        {
            var newKey = SetRedisKey(_entityName + "_" + key);

            _redisCache.Remove(newKey );
            if (func != null)
            {
                var result = func.Invoke(this);
                _redisCache.Remove(newKey);

                // When func is null, the method falls through to default after the single removal.
                if (result != null)
                    return result;
            }
            return default(T);
        }
        /// <summary>
        /// 执行查询操作并通过Redis缓存缓存执行结果
        /// </summary> 
        /// <param name="key">query应用程序唯一标识符</param>
        /// <param name="func">查询操作<see cref="IRepository{TEntity, TDbContextLocator}"/></param>
        /// <param name="options">使用自定义配置</param>
        /// <returns></returns>
        public virtual T QueryActionToRedisCache<T>(string key, Func<IShardStrategyRepository<TEntity, TDbContextLocator>, T> func, DistributedCacheEntryOptions options)
        {
            // Null options are rejected before any key is built or read.
            if (options == null)
                throw new ArgumentNullException(nameof(options));

            var newKey = SetRedisKey(_entityName + "_" + key);

            return _redisCache.RedisGetOrCreate(newKey, entry =>
            {
                if (entry == null)
                    throw new ArgumentNullException(nameof(entry));

                // As in the memory overload, only the three expiration settings are taken from
                // options.
                entry.AbsoluteExpiration = options.AbsoluteExpiration;
                entry.AbsoluteExpirationRelativeToNow = options.AbsoluteExpirationRelativeToNow;
                entry.SlidingExpiration = options.SlidingExpiration;

                //缓存的不为空再缓存
                var result = func.Invoke(this);
                if (result != null)
                    return result;

                return default(T);


            });
        }
    }
}
