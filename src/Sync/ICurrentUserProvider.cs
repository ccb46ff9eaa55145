/*
 * Read-only view of the current user's identity, server configuration, local mode and network
 * availability.
 */
namespace BrinoRex.Core.Sync;

public interface ICurrentUserProvider
{
    bool IsGuest { get; }
    bool IsAuthenticated { get; }
    string? UserId { get; }
    bool HasServerConfigured { get; }
    bool IsLocalMode { get; }
    bool IsNetworkAvailable { get; }
}
