/*
 * Stores string secrets in MAUI SecureStorage. A Preferences entry under the key prefixed with
 * "_sf_" holds the value only after a secure write has failed. Reads prefer the secure store and
 * use the prefixed entry when it returns null or throws; a successful secure write deletes that
 * entry, and removal clears both.
 */
using Microsoft.Maui.Storage;

namespace BrinoRex.Core.Services;

/// <summary>
/// Wraps MAUI SecureStorage with a Preferences fallback for environments
/// where Keychain is unavailable (e.g. ad-hoc signed Catalyst apps).
/// </summary>
public class MauiSecureStorage : ISecureStorage, ISecureStorageContextCapabilities
{
    public bool CanReadWithoutBrowserContext => false;

    public async ValueTask<string?> GetAsync(string key)
    {
        try
        {
            var val = await SecureStorage.Default.GetAsync(key);
            if (val != null) return val;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex] MauiSecureStorage.GetAsync Keychain failed for '{key}': {ex.Message}");
        }

        // Also reached when the secure store simply has no value, so a value written to the
        // fallback earlier is still found.
        return Preferences.Default.Get<string?>($"_sf_{key}", null);
    }

    public async ValueTask SetAsync(string key, string value)
    {
        try
        {
            await SecureStorage.Default.SetAsync(key, value);
            // Dropping the fallback copy after a successful secure write keeps an older
            // Preferences value from being returned if a later secure read fails.
            Preferences.Default.Remove($"_sf_{key}");
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex] MauiSecureStorage.SetAsync Keychain failed for '{key}': {ex.Message}");
            Preferences.Default.Set($"_sf_{key}", value);
        }
    }

    public ValueTask RemoveAsync(string key)
    {
        // The fallback is removed first and unconditionally, so it is cleared even when the secure
        // removal throws.
        Preferences.Default.Remove($"_sf_{key}");

        try
        {
            SecureStorage.Default.Remove(key);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[BrinoRex] MauiSecureStorage.RemoveAsync Keychain failed for '{key}': {ex.Message}");
        }

        return ValueTask.CompletedTask;
    }
}
