/*
 * Immutable history entry: word, definition, status color, creation time and LinkKrid.
 */
namespace BrinoRex.Core;

public record SxDictHistoryItem(string Word, string Definition, string StatusColor,
    DateTime CreatedTs, string LinkKrid);
