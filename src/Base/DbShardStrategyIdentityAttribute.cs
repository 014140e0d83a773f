/*
 * Marks a class, once and inherited by subclasses, with the shard strategy kind that picks its
 * database.
 */
using System;
using BrabeRio.CSDataBase.BaseEntities;

namespace BrabeRio.CSDataBase.Base
{
    /// <summary>
    /// 数据分库标识策略特性。
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class DbShardStrategyIdentityAttribute : Attribute
    {
        public ShardStrategyTypeEnum ShardStrategyTypeEnum { get; set; }
    }
}
