using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;
using BrabeRio.Core.Database;

namespace BrabeRio.CSDataBase.Interface
{
    /// <summary>
    /// 定义基础仓储接口，提供一系列操作数据库的方法，包括增删改查等。
    /// </summary>
    /// <typeparam name="TEntity">实体类型，必须实现IEntity<TDbContextLocator>接口，并具有无参构造函数。</typeparam>
    /// <typeparam name="TDbContextLocator">数据库上下文定位器类型，用于标识数据库上下文。</typeparam>
    public interface IBaseRepository<TEntity, TDbContextLocator>
        where TEntity : class, IEntity<TDbContextLocator>, new()
        where TDbContextLocator : class, IDbContextLocator
    {
        #region 切库
        /// <summary>
        /// 根据切库规则策略, 确定连接数据库字符串
        /// </summary>
        /// <param name="dbStoreKey"></param>
        void ChangeFactory(string dbStoreKey);

        /// <summary>
        /// 根据切库规则策略,使用一个表
        /// 管理其他表,实现数据库切库
        /// </summary>
        /// <typeparam name="TUEntity"></typeparam>
        /// <typeparam name="TUDbContextLocator"></typeparam>
        /// <returns></returns>
        IRepository<TUEntity, TUDbContextLocator> ChangeFactory<TUEntity, TUDbContextLocator>()
           where TUEntity : class, IEntity<TUDbContextLocator>, new()
           where TUDbContextLocator : class, IDbContextLocator;
        #endregion
        /// <summary>
        /// 获取当前正在使用的数据库仓储实例。
        /// </summary>
        IRepository<TEntity, TDbContextLocator> Repository { get; }

        #region 新增
        /// <summary>
        /// 新增一个实体对象。
        /// </summary>
        /// <param name="model">要插入的实体对象。</param>
        /// <returns>插入成功后返回的实体对象。</returns>
        TEntity Insert(TEntity model);

        /// <summary>
        /// 批量新增实体对象集合。
        /// </summary>
        /// <param name="models">要插入的实体对象集合。</param>
        /// <returns>插入成功后返回的实体对象集合。</returns>
        IEnumerable<TEntity> Insert(IEnumerable<TEntity> models);

        /// <summary>
        /// 更新实体对象, 保留更新时间
        /// </summary>
        /// <param name="entity">要更新的实体对象。</param>
        /// <returns>更新操作的影响行数。</returns>
        TEntity UpdateNoChange(TEntity entity);

        /// <summary>
        /// 批量新增实体对象集合，不插入 null 的值。
        /// </summary>
        /// <param name="models">要插入的实体对象集合。</param>
        /// <returns>插入成功后返回的实体对象集合。</returns>
        IEnumerable<TEntity> InsertIgnoreNullValues(IEnumerable<TEntity> models);

        /// <summary>
        /// 新增一个实体对象, 除去 null 的值 。
        /// </summary>
        /// <param name="model">要插入的实体对象。</param>
        /// <returns>插入成功后返回的实体对象。</returns>
        TEntity InsertIgnoreNullValues(TEntity model);
        #endregion

        #region 查询
        /// <summary>
        /// 根据条件查询单个实体对象。
        /// </summary>
        /// <param name="predicate">查询条件的谓词表达式。</param>
        /// <returns>匹配条件的单个实体对象。</returns>
        TEntity Get(Expression<Func<TEntity, bool>> predicate);
        #endregion

        #region 修改
        /// <summary>
        /// 更新实体对象。
        /// </summary>
        /// <param name="entity">要更新的实体对象。</param>
        /// <returns>更新操作的影响行数。</returns>
        int Update(TEntity entity);

        /// <summary>
        /// 更新实体对象。
        /// </summary>
        /// <param name="entities">要更新的实体对象。</param>
        /// <returns>更新操作的影响行数。</returns>
        int Update(IEnumerable<TEntity> entities);
        #endregion

        #region 删除
        /// <summary>
        /// 根据主键硬删除实体对象。
        /// </summary>
        /// <param name="key">要删除的实体对象的主键值。</param>
        /// <returns>删除操作的影响行数。</returns>
        int DeleteByKey(object key);
        #endregion

        #region 
        /// <summary>
        /// 获取符合条件的实体数量。
        /// </summary>
        /// <param name="predicate">查询条件的谓词表达式。</param>
        /// <returns>符合条件的实体数量。</returns>
        int Count(Expression<Func<TEntity, bool>> predicate);

        /// <summary>
        /// 判断是否存在符合条件的实体。
        /// </summary>
        /// <param name="predicate">查询条件的谓词表达式。</param>
        /// <returns>如果存在符合条件的实体则返回true，否则返回false。</returns>
        bool IsExists(Expression<Func<TEntity, bool>> predicate);
        #endregion

        #region 查询列表
        /// <summary>
        /// 获取符合条件的实体列表。
        /// </summary>
        /// <param name="predicate">查询条件的谓词表达式。</param>
        /// <returns>符合条件的实体列表。</returns>
        IList<TEntity> GetList(Expression<Func<TEntity, bool>> predicate);

        /// <summary>
        /// 获取符合条件的实体列表，并按指定字段升序排序。
        /// </summary>
        /// <param name="predicate">查询条件的谓词表达式。</param>
        /// <param name="orderBy">排序字段的谓词表达式。</param>
        /// <returns>符合条件的实体列表。</returns>
        IList<TEntity> GetListOrderByAsc(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object>> orderBy = null);

        /// <summary>
        /// 获取符合条件的实体列表，并按指定字段降序排序。
        /// </summary>
        /// <param name="predicate">查询条件的谓词表达式。</param>
        /// <param name="orderBy">排序字段的谓词表达式。</param>
        /// <returns>符合条件的实体列表。</returns>
        IList<TEntity> GetListOrderByDesc(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object>> orderBy = null);

        /// <summary>
        /// 获取符合条件的实体列表，并按自定义排序规则排序。
        /// </summary>
        /// <param name="predicate">查询条件的谓词表达式。</param>
        /// <param name="orderBy">排序规则的定义。</param>
        /// <returns>符合条件的实体列表。</returns>
        IList<TEntity> GetList(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object[]>> orderBy);
        #endregion

        #region 分页
        /// <summary>
        /// 异步根据条件进行按字段分页查询并升序排序。
        /// </summary>
        /// <param name="predicate">查询条件的谓词表达式。</param>
        /// <param name="pageSize">每页显示的记录数。</param>
        /// <param name="pageIndex">当前页码。</param>
        /// <param name="orderBy">排序字段。</param>
        /// <returns>分页后的实体列表的任务。</returns>
        Task<PagedList<TEntity>> GetPagedListAsync(Expression<Func<TEntity, bool>> predicate, int pageSize, int pageIndex, Expression<Func<TEntity, object>> orderBy);

        /// <summary>
        /// 异步根据条件进行按字段分页查询并降序排序。
        /// </summary>
        /// <param name="predicate"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageIndex"></param>
        /// <param name="orderBy"></param>
        /// <returns></returns>
        Task<PagedList<TEntity>> GetPagedListDescAsync(Expression<Func<TEntity, bool>> predicate, int pageSize, int pageIndex, Expression<Func<TEntity, object>> orderBy);
        #endregion

        #region 异步新增输出
        /// <summary>
        /// 异步新增一个实体对象。
        /// </summary>
        /// <param name="model">要插入的实体对象。</param>
        /// <returns>插入成功后返回的实体对象。</returns>
        Task<TEntity> InsertAsync(TEntity model);

        /// <summary>
        /// 异步批量新增实体对象集合。
        /// </summary>
        /// <param name="models">要插入的实体对象集合。</param>
        /// <returns>插入成功后返回的实体对象集合。</returns>
        Task<IEnumerable<TEntity>> InsertAsync(IEnumerable<TEntity> models);

        /// <summary>
        /// 异步批量新增实体对象集合，不插入 null 的值。
        /// </summary>
        /// <param name="models">要插入的实体对象集合。</param>
        /// <returns>插入成功后返回的实体对象集合。</returns>
        Task<IEnumerable<TEntity>> InsertIgnoreNullValuesAsync(IEnumerable<TEntity> models);

        /// <summary>
        /// 异步新增一个实体对象, 除去 null 的值 。
        /// </summary>
        /// <param name="model">要插入的实体对象。</param>
        /// <returns>插入成功后返回的实体对象。</returns>
        Task<TEntity> InsertIgnoreNullValuesAsync(TEntity model);
        #endregion

        #region 异步查询列表
        /// <summary>
        /// 异步根据条件查询单个实体对象。
        /// </summary>
        /// <param name="predicate">查询条件的谓词表达式。</param>
        /// <returns>匹配条件的单个实体对象的任务。</returns>
        Task<TEntity> GetAsync(Expression<Func<TEntity, bool>> predicate);
        #endregion

        #region 异步修改
        /// <summary>
        /// 异步更新实体对象。
        /// </summary>
        /// <param name="entity">要更新的实体对象。</param>
        /// <returns>更新操作的影响行数的任务。</returns>
        Task<int> UpdateAsync(TEntity entity);

        /// <summary>
        /// 异步更新实体对象, 保留更新时间
        /// </summary>
        /// <param name="entity">要更新的实体对象。</param>
        /// <returns>更新操作的影响行数。</returns>
        Task<TEntity> UpdateNoChangeAsync(TEntity entity);

        /// <summary>
        /// 异步更新实体对象。
        /// </summary>
        /// <param name="entities">要更新的实体对象。</param>
        /// <returns>更新操作的影响行数的任务。</returns>
        Task<int> UpdateAsync(IEnumerable<TEntity> entities);
        #endregion

        #region 异步删除
        /// <summary>
        /// 异步根据主键硬删除实体对象。
        /// </summary>
        /// <param name="key">要删除的实体对象的主键值。</param>
        /// <returns>删除操作的影响行数的任务。</returns>
        Task<int> DeleteByKeyAsync(object key);
        #endregion

        #region 异步查询
        /// <summary>
        /// 异步获取符合条件的实体数量。
        /// </summary>
        /// <param name="predicate">查询条件的谓词表达式。</param>
        /// <returns>符合条件的实体数量的任务。</returns>
        Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate);

        /// <summary>
        /// 异步判断是否存在符合条件的实体。
        /// </summary>
        /// <param name="predicate">查询条件的谓词表达式。</param>
        /// <returns>如果存在符合条件的实体则返回true的任务，否则返回false的任务。</returns>
        Task<bool> IsExistsAsync(Expression<Func<TEntity, bool>> predicate);

        /// <summary>
        /// 异步获取符合条件的实体列表。
        /// </summary>
        /// <param name="predicate">查询条件的谓词表达式。</param>
        /// <returns>符合条件的实体列表的任务。</returns>
        Task<IList<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate);

        /// <summary>
        /// 异步获取符合条件的实体列表，并按指定字段升序排序。
        /// </summary>
        /// <param name="predicate">查询条件的谓词表达式。</param>
        /// <param name="orderBy">排序字段的谓词表达式。</param>
        /// <returns>符合条件的实体列表的任务。</returns>
        Task<IList<TEntity>> GetListOrderByAscAsync(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object>> orderBy = null);

        /// <summary>
        /// 异步获取符合条件的实体列表，并按指定字段降序排序。
        /// </summary>
        /// <param name="predicate">查询条件的谓词表达式。</param>
        /// <param name="orderBy">排序字段的谓词表达式。</param>
        /// <returns>符合条件的实体列表的任务。</returns>
        Task<IList<TEntity>> GetListOrderByDescAsync(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object>> orderBy = null);

        /// <summary>
        /// 异步获取符合条件的实体列表，并按自定义排序规则排序。
        /// </summary>
        /// <param name="predicate">查询条件的谓词表达式。</param>
        /// <param name="orderBy">排序规则的定义。</param>
        /// <returns>符合条件的实体列表的任务。</returns>
        Task<IList<TEntity>> GetListAsync(Expression<Func<TEntity, bool>> predicate, Expression<Func<TEntity, object[]>> orderBy);
        #endregion
    }
}
