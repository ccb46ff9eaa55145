/*
 * Immutable record for a language pack with display text and install flags.
 */
namespace BrinoRex.Core;

public record SxLangPackModel(
    string Lang,
    int Ordinal,
    string Name,
    string Initial,
    string Subtitle,
    bool IsInstalled,
    bool IsUpToDate,
    bool IsInstalling);
