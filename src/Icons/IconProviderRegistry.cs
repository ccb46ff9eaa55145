using System.Collections.Concurrent;

namespace BrinoRex.Core.Icons;

/// <summary>
/// A case-insensitive implementation of <see cref="IIconProviderRegistry"/> that maps 
/// provider IDs to their <see cref="SxIconProviderManifest"/> blueprints.
/// It can be initialized empty (for fully isolated testing) or pre-seeded with BrinoRex's built-in 
/// icon providers (FontAwesome, Bootstrap, and Lucide).
/// </summary>
public sealed class IconProviderRegistry : IIconProviderRegistry {

	// Storage mapping the normalized Provider ID to its manifest.
	private readonly Dictionary<string, SxIconProviderManifest> _providers = new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Initializes a new instance of the <see cref="IconProviderRegistry"/> class.
	/// </summary>
	/// <param name="registerBuiltIns">
	/// If <c>true</c>, the registry is automatically populated with BrinoRex's default icon manifests, 
	/// configuring aliases, fallback styles, and cataloging out-of-the-box icons for all three built-in providers.
	/// Set to <c>false</c> to create an empty registry for custom or isolated configurations.
	/// </param>
	public IconProviderRegistry(bool registerBuiltIns = true) {
		// Built-ins go through Register, so they get the same normalization as caller manifests.
		// They can be replaced later by registering the same id.
		if (registerBuiltIns)
			RegisterBuiltIns();
	}

	/// <inheritdoc />
	/// <remarks>
	/// The returned list is a snapshot ordered alphabetically by the provider's 
	/// <see cref="SxIconProviderManifest.DisplayName"/> using a case-insensitive comparison.
	/// </remarks>
	public IReadOnlyList<SxIconProviderManifest> Providers => [.. _providers.Values.OrderBy(provider => provider.DisplayName, StringComparer.OrdinalIgnoreCase)];

	/// <inheritdoc />
	public void Register(SxIconProviderManifest manifest) {
		ArgumentNullException.ThrowIfNull(manifest);
		// Normalization runs before the dictionary is touched. A manifest that throws therefore
		// leaves any existing entry with that id in place.
		SxIconProviderManifest normalized = NormalizeManifest(manifest);
		// The indexer replaces an existing provider whose id matches case-insensitively, so the
		// last registration wins. Built-ins can be overridden this way.
		_providers[normalized.Id] = normalized;
	}

	/// <inheritdoc />
	/// <remarks>
	/// The <paramref name="providerId"/> lookup is case-insensitive. If the provider is not found, 
	/// <paramref name="manifest"/> is set to <c>null</c> and the method returns <c>false</c>.
	/// </remarks>
	public bool TryGetProvider(string providerId, out SxIconProviderManifest? manifest) =>
		_providers.TryGetValue(NormalizeId(providerId), out manifest);

	/// <summary>
	/// Pre-populates the registry with BrinoRex's built-in icon providers.
	/// Defines metadata, file assets, and semantic aliases for FontAwesome, Bootstrap, and Lucide.
	/// </summary>
	private void RegisterBuiltIns() {

		// Pre-register the FontAwesome manifest.
		Register(new SxIconProviderManifest {
			Id = "fontawesome",
			DisplayName = "Font Awesome",
			Renderer = SxIconRenderer.CssFont,
			IconClassPrefix = "fa-",
			DefaultStyleId = "regular",
			Styles = [
				new() {
					// Each fallback list starts with the style's own id, followed by the styles to
					// try in order. The order is kept through normalization; only blanks and
					// repeats are removed.
					Id = "regular",
					DisplayName = "Regular",
					CssClass = "fa-regular",
					AssetPath = "fontawesome/css/regular.min.css",
					IsDefault = true,
					FallbackStyleIds = FallbackStyles("regular", "solid", "brands", "outline")
				},
				new() {
					Id = "solid",
					DisplayName = "Solid",
					CssClass = "fa-solid",
					AssetPath = "fontawesome/css/solid.min.css",
					FallbackStyleIds = FallbackStyles("solid", "regular", "outline")
				},
				new() {
					Id = "brands",
					DisplayName = "Brands",
					CssClass = "fa-brands",
					AssetPath = "fontawesome/css/brands.min.css",
					FallbackStyleIds = FallbackStyles("brands", "regular", "outline")
				},
				new() {
					Id = "light",
					DisplayName = "Light",
					CssClass = "fa-light",
					AssetPath = "fontawesome/css/light.min.css",
					LicenseTier = SxIconLicenseTier.Pro,
					FallbackStyleIds = FallbackStyles("light", "regular", "outline")
				},
				new() {
					Id = "thin",
					DisplayName = "Thin",
					CssClass = "fa-thin",
					AssetPath = "fontawesome/css/thin.min.css",
					LicenseTier = SxIconLicenseTier.Pro,
					FallbackStyleIds = FallbackStyles("thin", "regular", "outline")
				},
				new() {
					Id = "duotone",
					DisplayName = "Duotone",
					CssClass = "fa-duotone",
					AssetPath = "fontawesome/css/duotone.min.css",
					LicenseTier = SxIconLicenseTier.Pro,
					FallbackStyleIds = FallbackStyles("duotone", "solid", "regular", "outline")
				},
				new() {
					Id = "sharp-solid",
					DisplayName = "Sharp Solid",
					CssClass = "fa-sharp fa-solid",
					AssetPath = "fontawesome/css/sharp-solid.min.css",
					LicenseTier = SxIconLicenseTier.Pro,
					FallbackStyleIds = FallbackStyles("sharp-solid", "solid", "regular", "outline")
				},
				new() {
					Id = "sharp-regular",
					DisplayName = "Sharp Regular",
					CssClass = "fa-sharp fa-regular",
					AssetPath = "fontawesome/css/sharp-regular.min.css",
					LicenseTier = SxIconLicenseTier.Pro,
					FallbackStyleIds = FallbackStyles("sharp-regular", "regular", "outline")
				},
				new() {
					Id = "sharp-light",
					DisplayName = "Sharp Light",
					CssClass = "fa-sharp fa-light",
					AssetPath = "fontawesome/css/sharp-light.min.css",
					LicenseTier = SxIconLicenseTier.Pro,
					FallbackStyleIds = FallbackStyles("sharp-light", "light", "regular", "outline")
				},
				new() {
					Id = "sharp-thin",
					DisplayName = "Sharp Thin",
					CssClass = "fa-sharp fa-thin",
					AssetPath = "fontawesome/css/sharp-thin.min.css",
					LicenseTier = SxIconLicenseTier.Pro,
					FallbackStyleIds = FallbackStyles("sharp-thin", "thin", "regular", "outline")
				},
				new() {
					Id = "sharp-duotone",
					DisplayName = "Sharp Duotone",
					CssClass = "fa-sharp-duotone fa-solid",
					AssetPath = "fontawesome/css/sharp-duotone-solid.min.css",
					LicenseTier = SxIconLicenseTier.Pro,
					FallbackStyleIds = FallbackStyles("sharp-duotone", "duotone", "solid", "regular", "outline")
				},
				new() {
					Id = "jelly",
					DisplayName = "Jelly",
					CssClass = "fa-jelly",
					AssetPath = "fontawesome/css/jelly-regular.min.css",
					LicenseTier = SxIconLicenseTier.Pro,
					FallbackStyleIds = FallbackStyles("jelly", "regular", "outline")
				},
				new() {
					Id = "jelly-fill",
					DisplayName = "Jelly Fill",
					CssClass = "fa-jelly-fill",
					AssetPath = "fontawesome/css/jelly-fill-regular.min.css",
					LicenseTier = SxIconLicenseTier.Pro,
					FallbackStyleIds = FallbackStyles("jelly-fill", "solid", "regular", "outline")
				},
				new() {
					Id = "jelly-duo",
					DisplayName = "Jelly Duo",
					CssClass = "fa-jelly-duo",
					AssetPath = "fontawesome/css/jelly-duo-regular.min.css",
					LicenseTier = SxIconLicenseTier.Pro,
					FallbackStyleIds = FallbackStyles("jelly-duo", "duotone", "solid", "regular", "outline")
				},
				new() {
					Id = "slab",
					DisplayName = "Slab",
					CssClass = "fa-slab",
					AssetPath = "fontawesome/css/slab-regular.min.css",
					LicenseTier = SxIconLicenseTier.Pro,
					FallbackStyleIds = FallbackStyles("slab", "regular", "outline")
				},
				new() {
					Id = "slab-press",
					DisplayName = "Slab Press",
					CssClass = "fa-slab-press",
					AssetPath = "fontawesome/css/slab-press-regular.min.css",
					LicenseTier = SxIconLicenseTier.Pro,
					FallbackStyleIds = FallbackStyles("slab-press", "regular", "outline")
				},
				new() {
					Id = "chisel",
					DisplayName = "Chisel",
					CssClass = "fa-chisel",
					AssetPath = "fontawesome/css/chisel-regular.min.css",
					LicenseTier = SxIconLicenseTier.Pro,
					FallbackStyleIds = FallbackStyles("chisel", "regular", "outline")
				},
				new() {
					Id = "etch",
					DisplayName = "Etch",
					CssClass = "fa-etch",
					AssetPath = "fontawesome/css/etch-solid.min.css",
					LicenseTier = SxIconLicenseTier.Pro,
					FallbackStyleIds = FallbackStyles("etch", "solid", "regular", "outline")
				},
				new() {
					Id = "whiteboard",
					DisplayName = "Whiteboard",
					CssClass = "fa-whiteboard",
					AssetPath = "fontawesome/css/whiteboard-semibold.min.css",
					LicenseTier = SxIconLicenseTier.Pro,
					FallbackStyleIds = FallbackStyles("whiteboard", "regular", "outline")
				},
				new() {
					Id = "utility",
					DisplayName = "Utility",
					CssClass = "fa-utility",
					AssetPath = "fontawesome/css/utility-semibold.min.css",
					LicenseTier = SxIconLicenseTier.Pro,
					FallbackStyleIds = FallbackStyles("utility", "regular", "outline")
				},
				new() {
					Id = "utility-fill",
					DisplayName = "Utility Fill",
					CssClass = "fa-utility-fill",
					AssetPath = "fontawesome/css/utility-fill-semibold.min.css",
					LicenseTier = SxIconLicenseTier.Pro,
					FallbackStyleIds = FallbackStyles("utility-fill", "solid", "regular", "outline")
				},
				new() {
					Id = "utility-duo",
					DisplayName = "Utility Duo",
					CssClass = "fa-utility-duo",
					AssetPath = "fontawesome/css/utility-duo-semibold.min.css",
					LicenseTier = SxIconLicenseTier.Pro,
					FallbackStyleIds = FallbackStyles("utility-duo", "duotone", "solid", "regular", "outline")
				},
				new() {
					Id = "notdog",
					DisplayName = "Notdog",
					CssClass = "fa-notdog",
					AssetPath = "fontawesome/css/notdog-solid.min.css",
					LicenseTier = SxIconLicenseTier.Pro,
					FallbackStyleIds = FallbackStyles("notdog", "solid", "regular", "outline")
				},
				new() {
					Id = "notdog-duo",
					DisplayName = "Notdog Duo",
					CssClass = "fa-notdog-duo",
					AssetPath = "fontawesome/css/notdog-duo-solid.min.css",
					LicenseTier = SxIconLicenseTier.Pro,
					FallbackStyleIds = FallbackStyles("notdog-duo", "duotone", "solid", "regular", "outline")
				}
			],
			AllowsUnknownIcons = false,

			// Build the icon catalog from the FontAwesome definitions
			Icons = FontAwesomeIconCatalog.CreateDefinitions(),

			Aliases = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase) {
				["action.add"] = "plus",
				["action.close"] = "xmark",
				["action.delete"] = "trash",
				["action.edit"] = "pen-to-square",
				["action.save"] = "floppy-disk",
				["navigation.back"] = "chevron-left",
				["navigation.forward"] = "chevron-right",
				["navigation.home"] = "house",
				["navigation.menu"] = "bars",
				["status.error"] = "circle-xmark",
				["status.info"] = "circle-info",
				["status.success"] = "circle-check",
				["status.warning"] = "triangle-exclamation"
			}
		});

		// ==========================================
		// BOOTSTRAP CONFIGURATION
		// Targets the Bootstrap Icons package stylesheet bootstrap-icons/bootstrap-icons.min.css.
		// ==========================================
		Register(new SxIconProviderManifest {
			Id = "bootstrap",
			DisplayName = "Bootstrap Icons",
			Renderer = SxIconRenderer.CssFont,
			BaseCssClass = "bi",
			IconClassPrefix = "bi-",
			DefaultStyleId = "regular",
			AllowsUnknownIcons = false,
			Styles = [
				new() {
					Id = "regular",
					DisplayName = "Regular",
					CssClass = "bi",
					AssetPath = "bootstrap-icons/bootstrap-icons.min.css",
					IsDefault = true
				}
			],

			// Build the icon catalog from the Bootstrap definitions
			Icons = BootstrapIconCatalog.CreateDefinitions(),

			Aliases = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase) {
				["action.add"] = "plus-lg",
				["action.close"] = "x-lg",
				["action.delete"] = "trash",
				["action.edit"] = "pencil-square",
				["action.save"] = "floppy",
				["navigation.back"] = "chevron-left",
				["navigation.forward"] = "chevron-right",
				["navigation.home"] = "house",
				["navigation.menu"] = "list",
				["status.error"] = "x-circle",
				["status.info"] = "info-circle",
				["status.success"] = "check-circle",
				["status.warning"] = "exclamation-triangle",
				["diagram-project"] = "diagram-3",
				["icons"] = "boxes",
				["life-ring"] = "life-preserver",
				["swatchbook"] = "palette"
			}
		});

		// ==========================================
		// LUCIDE CONFIGURATION
		// Targets the Lucide script bundle lucide/lucide.min.js
		// ==========================================
		Register(new SxIconProviderManifest {
			Id = "lucide",
			DisplayName = "Lucide",
			Renderer = SxIconRenderer.Lucide,
			// Lucide icons are rendered with this base class.
			BaseCssClass = "sx-lucide-icon",
			DefaultStyleId = "outline",
			AllowsUnknownIcons = false,
			Styles = [
				// Lucide serves a single outline-style catalog.
				new() {
					// No CssClass is set for this style, so NormalizeStyle leaves it null. The
					// asset is a script, matching SxIconRenderer.Lucide rather than a stylesheet.
					Id = "outline",
					DisplayName = "Outline",
					IsDefault = true,
					AssetPath = "lucide/lucide.min.js",
					FallbackStyleIds = FallbackStyles("outline", "regular", "solid")
				}
			],

			// Build the icon catalog from the Lucide definitions
			Icons = LucideIconCatalog.CreateDefinitions(),

			Aliases = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase) {
				["action.add"] = "plus",
				["action.close"] = "x",
				["action.delete"] = "trash-2",
				["action.edit"] = "square-pen",
				["action.save"] = "save",
				["navigation.back"] = "chevron-left",
				["navigation.forward"] = "chevron-right",
				["navigation.home"] = "house",
				["navigation.menu"] = "menu",
				["status.error"] = "circle-x",
				["status.info"] = "circle-info",
				["status.success"] = "circle-check",
				["status.warning"] = "triangle-alert",
				["diagram-project"] = "workflow", // Lucide's closest neighbor
				["icons"] = "shapes",             // Lucide's closest neighbor
				["life-ring"] = "life-buoy",
				["swatchbook"] = "swatch-book"
			}
		});
	}

	/// <summary>
	/// Creates a normalized copy of the provider manifest, ensuring case-insensitive IDs are correctly 
	/// normalized to lowercase, collections are cloned and protected against modification, and 
	/// missing fields are populated with safe defaults.
	/// </summary>
	/// <param name="manifest">The consumer-provided provider manifest definition.</param>
	/// <returns>A normalized <see cref="SxIconProviderManifest"/> safe for internal use.</returns>
	private static SxIconProviderManifest NormalizeManifest(SxIconProviderManifest manifest) {
		// TryGetProvider applies the same NormalizeId, so " FontAwesome " finds the entry stored
		// as "fontawesome". A null lookup id becomes "" and is never found, because blank ids are
		// rejected here.
		string id = NormalizeId(manifest.Id);
		// A null, empty or whitespace Id is rejected. The exception reports the parameter as "id".
		ArgumentException.ThrowIfNullOrWhiteSpace(id);

		// Each style is normalized first, then styles with the same id collapse to the last one
		// given. GroupBy keeps the position where an id first appears, so ["Solid", "regular",
		// "solid "] becomes [third entry, "regular"]. A blank style id throws inside
		// NormalizeStyle and rejects the whole manifest.
		SxIconStyleManifest[] styles = [.. manifest.Styles.Select(NormalizeStyle).GroupBy(style => style.Id, StringComparer.OrdinalIgnoreCase).Select(group => group.Last())];
		// An explicit DefaultStyleId wins after trimming and lowercasing. It is used as given,
		// with no lookup against the style list.
		string? defaultStyleId = NormalizeOptionalId(manifest.DefaultStyleId);
		// Without an explicit id, the first style flagged IsDefault is used, then the first style,
		// then null when there are no styles. After duplicates collapse, only the surviving
		// entry's IsDefault flag counts.
		if (defaultStyleId == null)
			defaultStyleId = styles.FirstOrDefault(style => style.IsDefault)?.Id ?? styles.FirstOrDefault()?.Id;
		// Properties not listed here (for example Renderer and AllowsUnknownIcons) are carried
		// over from the caller's record unchanged. Alias keys and values are copied as given,
		// without trimming or lowercasing. Copying into a case-insensitive dictionary throws
		// ArgumentException if two keys differ only by case.
		return manifest with {
			Id = id,
			DisplayName = NormalizeText(manifest.DisplayName) ?? id,
			BaseCssClass = NormalizeText(manifest.BaseCssClass),
			IconClassPrefix = manifest.IconClassPrefix ?? "",
			DefaultStyleId = defaultStyleId,
			Styles = styles,
			Aliases = new Dictionary<string, string?>(manifest.Aliases, StringComparer.OrdinalIgnoreCase),
			Icons = manifest.Icons.Select(pair => NormalizeDefinition(pair.Value)).ToDictionary(definition => definition.Name, definition => definition, StringComparer.OrdinalIgnoreCase)
		};
	}

	/// <summary>
	/// Normalizes an icon definition model, cleaning whitespace from strings and ensuring
	/// semantic metadata arrays are ordered, unique, and protected against modification.
	/// </summary>
	/// <param name="definition">The original icon definition from a Provider Manifest.</param>
	/// <returns>A safe, normalized <see cref="SxIconDefinition"/> record.</returns>
	private static SxIconDefinition NormalizeDefinition(SxIconDefinition definition) => definition with {
		Name = NormalizeText(definition.Name) ?? "",
		AssetPath = NormalizeText(definition.AssetPath),
		StyleIds = [.. definition.StyleIds.Select(NormalizeId).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase)],
	};

	/// <summary>
	/// Normalizes an icon style blueprint, securing fallback style chains and cleaning text strings
	/// to ensure reliable cascading style path lookups at runtime.
	/// </summary>
	/// <param name="style">The original icon style definition from a Provider Manifest.</param>
	/// <returns>A safe, normalized <see cref="SxIconStyleManifest"/> record.</returns>
	private static SxIconStyleManifest NormalizeStyle(SxIconStyleManifest style) {
		string id = NormalizeId(style.Id);
		// One style with a blank id makes Register throw for the whole provider.
		ArgumentException.ThrowIfNullOrWhiteSpace(id);
		// Fallback ids are trimmed and lowercased, blanks are dropped and duplicates removed,
		// keeping the first occurrence. For example, [" Solid", "solid", ""] becomes ["solid"].
		return style with {
			Id = id,
			DisplayName = NormalizeText(style.DisplayName) ?? id,
			CssClass = NormalizeText(style.CssClass),
			AssetPath = NormalizeText(style.AssetPath),
			FallbackStyleIds = [.. style.FallbackStyleIds.Select(NormalizeId).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.OrdinalIgnoreCase)]
		};
	}

	/// <summary>
	/// Normalizes an identifier by trimming whitespace and converting to lowercase using invariant culture rules. 
	/// Returns an empty string instead of null.
	/// </summary>
	private static string NormalizeId(string? value) => (value ?? "").Trim().ToLowerInvariant();

	/// <summary>
	/// Normalizes an optional identifier. Returns <c>null</c> if the resulting string is null, empty, or consists entirely of whitespace.
	/// </summary>
	private static string? NormalizeOptionalId(string? value) {
		// Trim runs before the check, so whitespace-only input yields null rather than "". This
		// lets the default-style selection fall through to the style list.
		string id = NormalizeId(value);
		return string.IsNullOrWhiteSpace(id) ? null : id;
	}

	/// <summary>
	/// Normalizes a text property by trimming leading/trailing whitespace. Returns <c>null</c> if the resulting string is empty or whitespace.
	/// </summary>
	private static string? NormalizeText(string? value) {
		// Whitespace-only text becomes null, so DisplayName fields fall back to the id through the
		// ?? in the callers.
		string? normalized = value?.Trim();
		return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
	}

	/// <summary>
	/// Captures a param array of style identifiers into a read-only list, serving as an explicit and ergonomic 
	/// constructor for fallback style arrays when defining icon providers or styles.
	/// </summary>
	private static IReadOnlyList<string> FallbackStyles(params string[] styleIds) => styleIds;
}
