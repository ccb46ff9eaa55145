/*
 * Pairs a source text with its target text; records compare by value.
 */
namespace BrinoRex.Core;

public record SxBilingualText(string SourceText, string TargetText);
