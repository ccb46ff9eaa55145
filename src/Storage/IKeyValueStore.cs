/*
 * String-keyed store offering raw and typed get, set and remove, each in a synchronous and an
 * asynchronous form, plus key enumeration.
 */
namespace BrinoRex.Core.Storage;

public interface IKeyValueStore
{
    string? Get(string key);
    T? Get<T>(string key);
    void Set(string key, string value);
    void Set<T>(string key, T value);
    void Remove(string key);
    IReadOnlyList<string> GetKeys();

    Task<string?> GetAsync(string key);
    Task<T?> GetAsync<T>(string key);
    Task SetAsync(string key, string value);
    Task SetAsync<T>(string key, T value);
    Task RemoveAsync(string key);
}
