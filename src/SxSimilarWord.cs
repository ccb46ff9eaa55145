/*
 * Pairs a similar word with its short meaning; records compare by value.
 */
namespace BrinoRex.Core;

public record SxSimilarWord(string Word, string ShortMeaning);
