/*
 * Begins an email verification flow or an email change flow. Each takes an optional return URL and
 * returns an action result.
 */
namespace BrinoRex.Core.Sync;

public interface ISyncEmailActionService
{
    Task<SyncEmailActionResult> BeginVerifyEmailAsync(
        string? returnUrl = null,
        CancellationToken cancellationToken = default);

    Task<SyncEmailActionResult> BeginChangeEmailAsync(
        string? returnUrl = null,
        CancellationToken cancellationToken = default);
}
