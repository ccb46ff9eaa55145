/*
 * Typed asynchronous store for syncable entities: fetch by id, query with an optional expression
 * predicate, save, delete, and an entity change event.
 */
using System.Linq.Expressions;
using BrinoRex.Core.Sync;

namespace BrinoRex.Core.Storage;

public interface ISyncableStore<T> where T : class, ISyncableEntity, new()
{
    Task<T?> GetAsync(string id);
    Task<IReadOnlyList<T>> QueryAsync(Expression<Func<T, bool>>? predicate = null);
    Task SaveAsync(T entity);
    Task DeleteAsync(string id);

    event Action<T>? EntityChanged;
}
