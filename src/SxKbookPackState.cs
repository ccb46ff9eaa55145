/*
 * Immutable record of a pack's identity, authorization, install flags, status, stage and progress.
 */
namespace BrinoRex.Core;

public record SxKbookPackState(
    int Pkiid,
    string Name,
    bool IsAuthorized,
    bool IsInstalled,
    bool IsUpToDate,
    string InstallStatus,
    string Stage,
    double StageProgress);
