/*
 * Reports whether remote email verification is required, plus an optional verification URL and an
 * optional change URL.
 */
namespace BrinoRex.Core.Sync;

public interface ISyncEmailVerificationStateProvider
{
    bool RequiresRemoteEmailVerification { get; }
    string? RemoteEmailVerificationUrl { get; }
    string? RemoteEmailChangeUrl { get; }
}
