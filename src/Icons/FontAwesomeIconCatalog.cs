/*
 * Builds the Font Awesome part of the icon catalog: a case-insensitive map from each icon name to
 * its definition, listing the styles that icon ships in.
 */
namespace BrinoRex.Core.Icons;

/// <summary>
/// The Font Awesome icons that the built-in aliases point to.
/// </summary>
public static class FontAwesomeIconCatalog
{
	/// <summary>
	/// Each call builds a new dictionary, so "House" also finds "house", and a name repeated in the
	/// table would make ToDictionary throw.
	/// </summary>
	public static Dictionary<string, SxIconDefinition> CreateDefinitions() =>
		new (string Name, string[] StyleIds)[] {
			("plus", ["solid"]),
			("xmark", ["solid"]),
			("trash", ["solid"]),
			("pen-to-square", ["solid", "regular"]),
			("floppy-disk", ["solid", "regular"]),
			("chevron-left", ["solid"]),
			("chevron-right", ["solid"]),
			("house", ["solid", "regular"]),
			("bars", ["solid"]),
			("circle-xmark", ["solid", "regular"]),
			("circle-info", ["solid"]),
			("circle-check", ["solid", "regular"]),
			("triangle-exclamation", ["solid"])
		}.ToDictionary(icon => icon.Name, icon => new SxIconDefinition { Name = icon.Name, StyleIds = icon.StyleIds }, StringComparer.OrdinalIgnoreCase);
}
