namespace BrinoRex.Core.Services.Util;

public static class TtsVoiceUtil
{
    /// <summary>
    /// Splits a language tag such as "pt-BR", "zh_Hant_TW" or "EN" into its lower-case base code
    /// and its upper-case region; either is null when the tag has none.
    /// </summary>
    public static (string? BaseCode, string? Region) ParseLangCode(string? langTag)
    {
        var parts = (langTag ?? "").Split(['-', '_'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length == 0)
            return (null, null);

        var region = parts.Skip(1).FirstOrDefault(part =>
            (part.Length == 2 && part.All(char.IsLetter)) || (part.Length == 3 && part.All(char.IsDigit)));
        return (parts[0].ToLowerInvariant(), region?.ToUpperInvariant());
    }
}
