/*
 * Supplies the user id used for sync, which may be null.
 */
namespace BrinoRex.Core.Sync;

public interface ISyncUserIdProvider
{
    string? SyncUserId { get; }
}
