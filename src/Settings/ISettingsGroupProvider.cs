/*
 * Supplies a list of settings group definitions together with an integer Order value.
 */
namespace BrinoRex.Core.Settings;

public interface ISettingsGroupProvider
{
    int Order { get; }
    IReadOnlyList<SettingsGroupDefinition> GetGroups();
}
