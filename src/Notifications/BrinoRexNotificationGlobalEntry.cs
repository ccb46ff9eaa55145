/*
 * Declares contracts for a global notification entry. A coordinator has a start, stop and refresh
 * lifecycle and an IsStarted flag, and presenters identified by EntryId receive state through
 * UpdateAsync.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Core.Notifications;

public interface IBrinoRexNotificationGlobalEntryCoordinator
{
    bool IsStarted { get; }

    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync();

    Task RefreshAsync(CancellationToken cancellationToken = default);
}

public interface IBrinoRexNotificationGlobalEntryPresenter
{
    string EntryId { get; }

    Task UpdateAsync(
        BrinoRexNotificationGlobalEntryState state,
        CancellationToken cancellationToken = default);
}
