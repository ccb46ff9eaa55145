/*
 * Declares a notification presenter named by PresenterId. Both permission calls return a
 * BrinoRexNotificationPermissionState, so a caller can check or request permission before calling
 * PresentAsync with a request.
 */
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Core.Notifications;

public interface IBrinoRexNotificationPresenter
{
    string PresenterId { get; }

    Task<BrinoRexNotificationPermissionState> GetPermissionStateAsync(CancellationToken cancellationToken = default);

    Task<BrinoRexNotificationPermissionState> RequestPermissionAsync(CancellationToken cancellationToken = default);

    Task PresentAsync(
        BrinoRexNotificationPresentationRequest request,
        CancellationToken cancellationToken = default);
}
