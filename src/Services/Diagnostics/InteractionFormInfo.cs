using System.Collections.Generic;

#nullable enable

namespace BrinoRex.Core.Services.Diagnostics
{
    /// <summary>
    /// Serializable form description in virtual input coordinates.
    /// </summary>
    public record InteractionFormInfo(
        string ObjectId,
        string? Name = null,
        string? Selector = null,
        VirtualInputTargetRect? Rect = null,
        bool Visible = false,
        IReadOnlyList<InteractionControlInfo>? Fields = null,
        IReadOnlyList<InteractionControlInfo>? Actions = null);
}
