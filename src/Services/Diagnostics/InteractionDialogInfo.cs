using System.Collections.Generic;

#nullable enable

namespace BrinoRex.Core.Services.Diagnostics
{
    /// <summary>
    /// Serializable dialog description in virtual input coordinates.
    /// </summary>
    public record InteractionDialogInfo(
        string ObjectId,
        string? Title = null,
        string? Selector = null,
        VirtualInputTargetRect? Rect = null,
        bool Visible = false,
        bool Modal = false,
        IReadOnlyList<InteractionControlInfo>? Fields = null,
        IReadOnlyList<InteractionControlInfo>? Actions = null);
}
