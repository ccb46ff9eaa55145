/*
 * Carries a route to navigate to and the outcome, with Failed building an unsuccessful result that
 * may keep the attempted route.
 */
namespace BrinoRex.Core.Services.Diagnostics;

public record DiagnosticsNavigationRequest(string? Route = null);

public record DiagnosticsNavigationResult(
    bool Succeeded,
    string? Route = null,
    string? Error = null)
{
    public static DiagnosticsNavigationResult Failed(string error, string? route = null) =>
        new(false, route, error);
}
