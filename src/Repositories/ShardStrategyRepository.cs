/*
 * Routes repository work to a database shard. Each Execute call first picks a shard name, from
 * DbConnectionFunc when one is set or otherwise from the injected shard strategy chosen by
 * strategy type. It passes that name to ChangeFactory and then runs the caller's callback against
 * this repository.
 */
using System;
namespace BrabeRio.CSDataBase.Repositories
{
    using CSRedis;
    using Interface;
    using BaseEntities;
    using Core.Database;
    using Microsoft.Extensions.Caching.Distributed;
    using Microsoft.Extensions.DependencyInjection;


    public class ShardStrategyRepository<TEntity, TDbContextLocator> : BaseRepository<TEntity, TDbContextLocator>, IShardStrategyRepository<TEntity, TDbContextLocator>
        where TEntity : class, IEntity<TDbContextLocator>, new()
        where TDbContextLocator : class, IDbContextLocator
    {
        protected readonly IShardStrategy HashShardStrategy;


        public ShardStrategyRepository(
            IRepository<TEntity, TDbContextLocator> repository,
            IShardStrategy hashShardStrategy) : base(repository)
        {
            HashShardStrategy = hashShardStrategy;
        }

        public void ExecuteByShardStrategyDBIdentity(object shardStrategyIdentity, ShardStrategyTypeEnum shardStrategyTypeEnum, Action<IBaseRepository<TEntity, TDbContextLocator>> func)
        {

            // The callback runs only after ChangeFactory, so its queries go through the shard
            // picked from shardStrategyIdentity; when DbConnectionFunc is set, the strategy type
            // is only passed to it and GetDbShardNo is not used.
            ChangeFactory(DbConnectionFunc != null ?
                DbConnectionFunc?.Invoke(shardStrategyIdentity, shardStrategyTypeEnum) : GetDbShardNo(shardStrategyIdentity, shardStrategyTypeEnum)
                );
            func.Invoke(this);

        }
        public T ExecuteByShardStrategyDBIdentity<T>(object shardStrategyIdentity, ShardStrategyTypeEnum shardStrategyTypeEnum, Func<IBaseRepository<TEntity, TDbContextLocator>, T> func)
        {

            ChangeFactory(DbConnectionFunc != null ?
                DbConnectionFunc?.Invoke(shardStrategyIdentity, shardStrategyTypeEnum) : GetDbShardNo(shardStrategyIdentity, shardStrategyTypeEnum)
                );
            var result = func.Invoke(this);

            // A null result is returned as is, since default equals null for reference and
            // nullable types.
            if (result != null) return result;
            else
            {
                return default;
            }

        }

        private string GetDbShardNo(object shardStrategyIdentity, ShardStrategyTypeEnum shardStrategyTypeEnum)
        {
            switch (shardStrategyTypeEnum)
            {
                case ShardStrategyTypeEnum.FromMemberId:
                    // MemberId and AdIndex hand the raw object to the strategy, while the other
                    // cases call ToString, which throws NullReferenceException for a null
                    // identity.
                    return HashShardStrategy.GetMemberIdShardNo(shardStrategyIdentity);

                case ShardStrategyTypeEnum.FromLoginCode:
                    {
                        return HashShardStrategy.GetLoginCodeShardNo(shardStrategyIdentity.ToString());
                    }
                case ShardStrategyTypeEnum.FromDbName:
                    {
                        // For FromDbName no hashing happens, and the identity's text is used
                        // directly as the shard name.
                        return shardStrategyIdentity.ToString();
                    }
                case ShardStrategyTypeEnum.FromIemi2:
                    {
                        return HashShardStrategy.GetVisionAdImei2(shardStrategyIdentity.ToString());
                    }
                case ShardStrategyTypeEnum.AdIndex:
                    {
                        return HashShardStrategy.GetVisionAdDataBaseByIndex(shardStrategyIdentity);
                    }
                default:
                    // Any strategy type without a case, including undefined enum values, throws
                    // here before ChangeFactory or the callback runs.
                    throw new ArgumentOutOfRangeException(nameof(shardStrategyTypeEnum));
            }
        }

    }
}
