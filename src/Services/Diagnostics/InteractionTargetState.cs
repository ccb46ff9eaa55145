#nullable enable

namespace BrinoRex.Core.Services.Diagnostics
{
    /// <summary>
    /// Stable interactive state flags for one semantic target.
    /// </summary>
    public record InteractionTargetState(
        bool? Pressed = null,
        bool? Selected = null,
        bool? Expanded = null,
        bool? Checked = null,
        bool? Current = null,
        bool? Invalid = null,
        bool? Required = null,
        bool? ReadOnly = null,
        bool? Busy = null,
        string? Value = null);
}
