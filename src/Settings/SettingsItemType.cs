/*
 * Enumerates the kinds of settings items, from toggles through to custom entries.
 */
namespace BrinoRex.Core.Settings;

public enum SettingsItemType
{
    Toggle,
    Action,
    Select,
    Navigation,
    Custom
}
