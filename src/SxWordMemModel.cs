namespace BrinoRex.Core;

/// <summary>
/// 本页所需单词信息
/// </summary>
public record SxWordMemModel(string Word, string PhoneticIpa, string PartOfSpeech, string Lemma,
    string ShortMeaning, SxBilingualText Meaning, SxBilingualText Origin,
    SxBilingualText Sample, SxWordMemoInfo Mnemonics, List<SxSimilarWord> SimilarWords)
{

}
