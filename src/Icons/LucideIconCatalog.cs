namespace BrinoRex.Core.Icons;

/// <summary>
/// The Lucide icons that the built-in aliases point to; Lucide has the one outline style.
/// </summary>
public static class LucideIconCatalog
{
	public static Dictionary<string, SxIconDefinition> CreateDefinitions() =>
		new[] {
			"plus", "x", "trash-2", "square-pen", "save", "chevron-left", "chevron-right", "house", "menu",
			"circle-x", "circle-info", "circle-check", "triangle-alert", "workflow", "shapes", "life-buoy", "swatch-book"
		}.ToDictionary(name => name, name => new SxIconDefinition { Name = name, StyleIds = ["outline"] }, StringComparer.OrdinalIgnoreCase);
}
