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
    /// <see cref="IRepository{TEntity, TDbContextLocator}"/> over EF Core: <c>contextFactory</c> opens
    /// the context of a database key, and <see cref="ChangeDatabase"/> moves to another key's database.
    /// </summary>
    public class EFCoreRepository<TEntity, TDbContextLocator> : IRepository<TEntity, TDbContextLocator>
        where TEntity : class, IEntity<TDbContextLocator>, new()
        where TDbContextLocator : class, IDbContextLocator
    {
        private readonly Func<string, DbContext> _contextFactory;
        private DbContext _context;

        public EFCoreRepository(Func<string, DbContext> contextFactory, string dbKey)
            : this(contextFactory, contextFactory(dbKey))
        {
        }

        private EFCoreRepository(Func<string, DbContext> contextFactory, DbContext context)
        {
            _contextFactory = contextFactory;
            _context = context;
        }

        public DbSet<TEntity> Entities => _context.Set<TEntity>();

        public ChangeTracker ChangeTracker => _context.ChangeTracker;

        public void ChangeDatabase(string dbKey)
        {
            _context = _contextFactory(dbKey);
        }

        public IRepository<TUEntity, TUDbContextLocator> Change<TUEntity, TUDbContextLocator>()
            where TUEntity : class, IEntity<TUDbContextLocator>, new()
            where TUDbContextLocator : class, IDbContextLocator
        {
            return new EFCoreRepository<TUEntity, TUDbContextLocator>(_contextFactory, _context);
        }

        public void InsertNow(TEntity entity, bool acceptAllChangesOnSuccess)
        {
            Entities.Add(entity);
            _context.SaveChanges(acceptAllChangesOnSuccess);
        }

        public void InsertNow(IEnumerable<TEntity> entities)
        {
            Entities.AddRange(entities);
            _context.SaveChanges();
        }

        public async Task InsertNowAsync(TEntity entity, bool acceptAllChangesOnSuccess)
        {
            Entities.Add(entity);
            await _context.SaveChangesAsync(acceptAllChangesOnSuccess);
        }

        public async Task InsertNowAsync(IEnumerable<TEntity> entities)
        {
            Entities.AddRange(entities);
            await _context.SaveChangesAsync();
        }

        public TEntity SingleOrDefault(Expression<Func<TEntity, bool>> predicate) => Entities.SingleOrDefault(predicate);

        public Task<TEntity> SingleOrDefaultAsync(Expression<Func<TEntity, bool>> predicate) => Entities.SingleOrDefaultAsync(predicate);

        public EntityState EntityEntryState(TEntity entity) => _context.Entry(entity).State;

        public void Attach(TEntity entity) => Entities.Attach(entity);

        public void ChangeEntityState(TEntity entity, EntityState state) => _context.Entry(entity).State = state;

        public EntityEntry<TEntity> Update(TEntity entity) => Entities.Update(entity);

        public void Update(params TEntity[] entities) => Entities.UpdateRange(entities);

        public Task<EntityEntry<TEntity>> UpdateAsync(TEntity entity) => Task.FromResult(Update(entity));

        public Task UpdateAsync(params TEntity[] entities)
        {
            Update(entities);
            return Task.CompletedTask;
        }

        public int SaveNow() => _context.SaveChanges();

        public Task<int> SaveNowAsync() => _context.SaveChangesAsync();

        public void Delete(object key) => Entities.Remove(Entities.Find(key));

        public async Task DeleteAsync(object key) => Entities.Remove(await Entities.FindAsync(key));

        public int Count(Expression<Func<TEntity, bool>> predicate) => Entities.Count(predicate);

        public Task<int> CountAsync(Expression<Func<TEntity, bool>> predicate) => Entities.CountAsync(predicate);

        public bool Any(Expression<Func<TEntity, bool>> predicate) => Entities.Any(predicate);

        public Task<bool> AnyAsync(Expression<Func<TEntity, bool>> predicate) => Entities.AnyAsync(predicate);

        public IQueryable<TEntity> Where(Expression<Func<TEntity, bool>> predicate) => Entities.Where(predicate);
    }
}
