namespace BrabeRio.CSDataBase.BaseEntities
{
    /// <summary>
    /// Identifies which kind of value a shard lookup is keyed on. Members take implicit values in
    /// declaration order, starting at 0, so inserting or reordering members changes the numbers of
    /// stored or serialized values.
    /// </summary>
    public enum ShardStrategyTypeEnum
    {
        /// <summary>
        /// 会员ID
        /// </summary>
        FromMemberId,

        /// <summary>
        /// 数据库名
        /// </summary>
        FromDbName,

        /// <summary>
        /// 登录码
        /// </summary>
        FromLoginCode,

        /// <summary>
        /// 登录邮箱
        /// </summary>
        FromEmail,

        /// <summary>
        /// 会员号
        /// </summary>
        FromMemberNumber,

        /// <summary>
        /// vpos账户号
        /// </summary>
        FromAccountNumber,

        /// <summary>
        /// hash 分库
        /// </summary>
        FromHashToMod,

        /// <summary>
        /// 年分库
        /// </summary>
        FromDateToYear,

        /// <summary>
        /// 时间月分库
        /// </summary>
        FromDateToMonth,

        /// <summary>
        /// 时间日分库
        /// </summary>
        FromDateToDay,

        /// <summary>
        /// Vision-ad 的 iemi2 号
        /// </summary>
        FromIemi2,

        /// <summary>
        /// 广告数据库号
        /// </summary>
        AdIndex,

        /// <summary>
        /// 用户数据库号
        /// </summary>
        UserIndex,
  
        /// <summary>
        /// 任务数据库号
        /// </summary>
        DataIndex,
    }
}
