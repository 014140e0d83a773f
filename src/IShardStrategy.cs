using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using System;

namespace BrabeRio.CSDataBase
{
    /// <summary>
    /// 策略模式的属性接口
    /// 数据库切换策略抽象类
    /// </summary>
    public interface IShardStrategy
    {
        /// <summary>
        /// 获取DB址
        /// </summary>
        /// <param name="shardObject"></param>
        /// <returns></returns>
        string GetDbShardNo(object shardObject);

        /// <summary>
        /// 指定表名数据集分表 获取表名
        /// 使用 hash 散表处理， 表名以 tableName + "_1000000000" 结尾
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="shardObject"></param>
        /// <returns></returns>
        string GetTableShardNo(string tableName, object shardObject);

        /// <summary>
        /// 按年分区表
        /// 分区表: 时间年 hash 分区表名 TablePartitionNo YYYY
        /// </summary>
        /// <param name="tableName"></param>
        /// <param name="shardObject"></param>
        /// <param name="partitionObject">
        /// 分区表 条件参数
        /// 按年分区表:  DateTime
        /// </param>
        /// <returns></returns>
        string GetTablePartitionNo(string tableName, object shardObject, object partitionObject);

        /// <summary>
        /// 登录码获取表名
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        string GetLoginCodeShardNo(string code);

        /// <summary>
        /// 获取MemberId 表名
        /// 使用 hash 散表处理， 表名以 tableName + "_1000000000" 结尾
        /// </summary>
        /// <param name="shardObject"></param>
        /// <returns></returns>
        string GetMemberIdShardNo(object shardObject);

        /// <summary>
        /// 获取vision ad数据库
        /// </summary>
        /// <param name="shardObject"></param>
        /// <returns></returns>
        string GetVisionAdImei2(object shardObject);

        /// <summary>
        /// 获取真实数据库名
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        string GetVisionAdDataBaseByIndex(object index);
    }
}
