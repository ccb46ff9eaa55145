namespace BrinoRex.Core.Icons;

/// <summary>
/// Holds the icon providers known to the app, keyed by provider id.
/// </summary>
public interface IIconProviderRegistry
{
	/// <summary>
	/// Every registered provider.
	/// </summary>
	IReadOnlyList<SxIconProviderManifest> Providers { get; }

	/// <summary>
	/// Adds a provider, replacing one registered with the same id.
	/// </summary>
	void Register(SxIconProviderManifest manifest);

	/// <summary>
	/// Looks up a provider by id.
	/// </summary>
	bool TryGetProvider(string providerId, out SxIconProviderManifest? manifest);
}
