namespace BrinoRex.Core.Icons;

/// <summary>
/// Describes one icon provider: how it renders, its styles, its icons and its semantic aliases.
/// </summary>
public sealed record SxIconProviderManifest
{
	public string Id { get; init; } = "";
	public string? DisplayName { get; init; }
	public SxIconRenderer Renderer { get; init; }
	public string? BaseCssClass { get; init; }
	public string? IconClassPrefix { get; init; }
	public string? DefaultStyleId { get; init; }
	public bool AllowsUnknownIcons { get; init; }
	public IReadOnlyList<SxIconStyleManifest> Styles { get; init; } = [];
	public IReadOnlyDictionary<string, SxIconDefinition> Icons { get; init; } = new Dictionary<string, SxIconDefinition>();
	public IReadOnlyDictionary<string, string?> Aliases { get; init; } = new Dictionary<string, string?>();
}

/// <summary>
/// One style of a provider, with the asset that serves it and the styles to fall back to.
/// </summary>
public sealed record SxIconStyleManifest
{
	public string Id { get; init; } = "";
	public string? DisplayName { get; init; }
	public string? CssClass { get; init; }
	public string? AssetPath { get; init; }
	public bool IsDefault { get; init; }
	public SxIconLicenseTier LicenseTier { get; init; }
	public IReadOnlyList<string> FallbackStyleIds { get; init; } = [];
}
