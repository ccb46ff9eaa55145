/*
 * Raises a parameterless event, so subscribers learn only that user state changed.
 */
namespace BrinoRex.Core.Sync;

public interface ICurrentUserStateNotifier
{
    event Action? UserStateChanged;
}
