/*
 * Storage contract that registers syncable entity tables by namespace and initializes. It hands
 * out typed stores or key-value stores per namespace, and is disposed asynchronously.
 */
using BrinoRex.Core.Sync;

namespace BrinoRex.Core.Storage;

public interface IDataStore : IAsyncDisposable
{
    void RegisterTable<T>(string ns, TableOptions? options = null)
        where T : class, ISyncableEntity, new();

    Task InitializeAsync();

    ISyncableStore<T> GetStore<T>()
        where T : class, ISyncableEntity, new();

    IKeyValueStore GetKeyValue(string ns);

    bool IsInitialized { get; }
}
