using System;
using BrabeRio.Core.Database;
using BrabeRio.CSDataBase.BaseEntities;

namespace BrabeRio.CSDataBase.Interface
{
    /// <summary>
    /// 切换库的部分功能
    /// </summary>
    /// <typeparam name="TEntity"></typeparam>
    /// <typeparam name="TDbContextLocator"></typeparam>
    public interface IShardStrategyRepository<TEntity, TDbContextLocator>
       : IBaseRepository<TEntity, TDbContextLocator>
         where TEntity : class, IEntity<TDbContextLocator>, new()
         where TDbContextLocator : class, IDbContextLocator
    {
        /// <summary>
        /// 根据 [ShardStrategyTypeEnum] 切换数据库类型分库, 处理对应的数据，做 action
        /// 请先初始化 ApplicationHelper.ServiceProvider.GetService<IShardStrategy>()
        /// </summary>
        /// <param name="shardStrategyIdentity">
        /// 库标识
        /// </param>
        /// <param name="shardStrategyTypeEnum">
        /// 库标识类型
        /// </param>
        /// <param name="func">
        /// 接收分库的回调处理
        /// </param>
        void ExecuteByShardStrategyDBIdentity(object shardStrategyIdentity, ShardStrategyTypeEnum shardStrategyTypeEnum,
         Action<IBaseRepository<TEntity, TDbContextLocator>> func);

        /// <summary>
        /// 根据 [ShardStrategyTypeEnum] 切换数据库类型分库, 处理对应的数据，做 action
        /// 请先初始化 ApplicationHelper.ServiceProvider.GetService<IShardStrategy>()
        /// </summary>
        /// <param name="shardStrategyIdentity">
        /// 库标识
        /// </param>
        /// <param name="shardStrategyTypeEnum">
        /// 库标识类型
        /// </param>
        /// <param name="func">
        /// 接收分库的回调处理
        /// </param>
        T ExecuteByShardStrategyDBIdentity<T>(object shardStrategyIdentity, ShardStrategyTypeEnum shardStrategyTypeEnum,
            Func<IBaseRepository<TEntity, TDbContextLocator>, T> func);
    }
}
