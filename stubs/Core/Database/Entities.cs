// Stand-in for the maker's BrabeRio.Core.Database entity markers, which can't be had.

namespace BrabeRio.Core.Database
{
    /// <summary>
    /// Marks the type that names a database context.
    /// </summary>
    public interface IDbContextLocator
    {
    }

    /// <summary>
    /// Marks an entity stored through the context that <typeparamref name="TDbContextLocator"/> names.
    /// </summary>
    public interface IEntity<TDbContextLocator>
        where TDbContextLocator : class, IDbContextLocator
    {
    }

    /// <summary>
    /// A MongoDB document whose key is stored as _id.
    /// </summary>
    public interface IMongoDBEntity<TKey>
    {
        TKey Id { get; set; }
    }
}
