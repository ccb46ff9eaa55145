using System.Threading.Tasks;

namespace BrinoRex.Core.Services
{
    /// <summary>
    /// Secure storage interface for encrypted data storage
    /// </summary>
    public interface ISecureStorage
    {
        /// <summary>
        /// Returns null when the key is not stored.
        /// </summary>
        ValueTask<string?> GetAsync(string key);
        ValueTask SetAsync(string key, string value);
        ValueTask RemoveAsync(string key);
    }

    /// <summary>
    /// Shows whether values can be read before a browser context exists.
    /// </summary>
    public interface ISecureStorageContextCapabilities
    {
        bool CanReadWithoutBrowserContext { get; }
    }
}
