/*
 * Holds a word's sound, structure and mental story, used as SxWordMemModel's Mnemonics.
 */
namespace BrinoRex.Core;

public record SxWordMemoInfo(string Sound, string Structure, string MentalStory);
