namespace BrinoRex.Core;

/// <summary>
/// SX-specific localization service.
/// </summary>
public interface ISxLocalizationService
{
    /// <summary>
    /// Gets the localized string for the specified key.
    /// </summary>
    /// <param name="key">The localization key.</param>
    /// <returns>The localized string.</returns>
    string GetString(string key);
    
    /// <summary>
    /// Gets the localized string for the specified key with argument formatting.
    /// </summary>
    /// <param name="key">The localization key.</param>
    /// <param name="args">Arguments to format into the localized string.</param>
    /// <returns>The formatted localized string.</returns>
    string GetString(string key, params object[] args);
}
