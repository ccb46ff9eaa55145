using System.Collections.Generic;

#nullable enable

namespace BrinoRex.Core.Services.Diagnostics
{
    /// <summary>
    /// Serializable static page route description.
    /// </summary>
    public record InteractionStaticPageInfo(
        string? Route = null,
        string? DisplayName = null,
        string? Source = null,
        string? ModelType = null,
        string? PageId = null,
        IReadOnlyList<string>? Aliases = null);
}
