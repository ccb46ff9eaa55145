/*
 * Declares a presentation coordinator with a start and stop lifecycle, an IsStarted flag and a
 * PresentCurrentAsync call. StopAsync takes no cancellation token, unlike the other two calls.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Core.Notifications;

public interface IBrinoRexNotificationPresentationCoordinator
{
    bool IsStarted { get; }

    Task StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync();

    Task PresentCurrentAsync(CancellationToken cancellationToken = default);
}
