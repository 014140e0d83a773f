// Stand-in for the maker's BrabeRio.Core.Database repository over EF Core, which can't be had.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace BrabeRio.Core.Database
{
    /// <summary>
    /// Repository of one entity type on a database context that can be moved to another database.
    /// </summary>
    public interface IRepository<TEntity, TDbContextLocator>
        where TEntity : class, IEntity<TDbContextLocator>, new()
        where TDbContextLocator : class, IDbContextLocator
    {
        DbSet<TEntity> Entities { get; }

        ChangeTracker ChangeTracker { get; }

        void ChangeDatabase(string dbKey);

        IRepository<TUEntity, TUDbContextLocator> Change<TUEntity, TUDbContextLocator>()
            where TUEntity : class, IEntity<TUDbContextLocator>, new()
            where TUDbContextLocator : class, IDbContextLocator;

        void InsertNow(TEntity entity, bool acceptAllChangesOnSuccess);

        void InsertNow(IEnumerable<TEntity> entities);

        Task InsertNowAsync(TEntity entity, bool acceptAllChangesOnSuccess);

        Task InsertNowAsync(IEnumerable<TEntity> entities);

        TEntity SingleOrDefault(Expression<Func<TEntity, bool>> predicate);

        Task<TEntity> SingleOrDefaultAsync(Expression<Func<TEntity, bool>> predicate);

        EntityState EntityEntryState(TEntity entity);

        void Attach(TEntity entity);

        void ChangeEntityState(TEntity entity, EntityState state);

        EntityEntry<TEntity> Update(TEntity entity);

        void Update(params TEntity[] entities);

        Task<EntityEntry<TEntity>> UpdateAsync(TEntity entity);

        Task UpdateAsync(params TEntity[] entities);

        int SaveNow();

        Task<int> SaveNowAsync();

        void Delete(object key);

        Task DeleteAsync(object key);

        int Count(Expression<Func<TEntity, bool>> predicate);

        Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate);

        bool Any(Expression<Func<TEntity, bool>> predicate);

        Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate);

        IQueryable<TEntity> Where(Expression<Func<TEntity, bool>> predicate);
    }
}
