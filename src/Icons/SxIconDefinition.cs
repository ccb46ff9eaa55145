namespace BrinoRex.Core.Icons
{
    public enum SxIconLicenseTier
    {
        Free,
        Pro,
        Custom,
    }

    /// <summary>
    /// Missing is a member of the enum itself, so code that switches on the renderer must handle it
    /// as a case too.
    /// </summary>
    public enum SxIconRenderer
    {
        CssFont,
        Lucide,
        SvgSprite,
        InlineSvg,
        Image,
        Missing,
    }

    /// <summary>
    /// One icon of a provider's catalog and the styles it exists in.
    /// </summary>
    public sealed record SxIconDefinition
    {
        public string Name { get; init; } = "";
        public string? AssetPath { get; init; }
        public IReadOnlyList<string> StyleIds { get; init; } = [];
    }
}
