/*
 * Immutable record describing a pack: ordinal, names, kbook counts, install flag, Kbiid.
 */
namespace BrinoRex.Core;

public record SxKpackModel(
    int Pkiid,
    int Ordinal,
    string Name,
    string Initial,
    int KbookCount,
    int SubKbookCount,
    bool IsInstalled,
    int Kbiid);
