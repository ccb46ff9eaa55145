namespace BrinoRex.Core.Icons;

/// <summary>
/// The Bootstrap Icons that the built-in aliases point to; Bootstrap has the one regular style.
/// </summary>
public static class BootstrapIconCatalog
{
	public static Dictionary<string, SxIconDefinition> CreateDefinitions() =>
		new[] {
			"plus-lg", "x-lg", "trash", "pencil-square", "floppy", "chevron-left", "chevron-right", "house", "list",
			"x-circle", "info-circle", "check-circle", "exclamation-triangle", "diagram-3", "boxes", "life-preserver", "palette"
		}.ToDictionary(name => name, name => new SxIconDefinition { Name = name, StyleIds = ["regular"] }, StringComparer.OrdinalIgnoreCase);
}
