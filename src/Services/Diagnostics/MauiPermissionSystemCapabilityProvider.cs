/*
 * Reports a MAUI permission's current state without ever requesting it, by calling
 * Permissions.CheckStatusAsync<T> through reflection with a nested permission type chosen by name.
 * GetStatusAsync runs the check synchronously and turns the MAUI status into a capability status
 * and message. InvokeAsync always fails, with a code that points callers to a real provider. Any
 * lookup failure, unexpected result or exception is reported as Unknown rather than thrown.
 */
using System.Reflection;
using Microsoft.Maui.ApplicationModel;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Status-only provider for MAUI permissions. It never requests permission; permissions that cannot be proven remain Unknown.
/// </summary>
public class MauiPermissionSystemCapabilityProvider : ISystemCapabilityProvider
{
    /// <summary>
    /// This is the name of a nested type in Permissions, matched exactly and case-sensitively, such
    /// as Camera or Photos. An unmatched name gives Unknown.
    /// </summary>
    private readonly string permissionTypeName;
    private readonly string displayName;
    private readonly string capabilityId;

    /// <summary>
    /// Initializes a provider.
    /// </summary>
    public MauiPermissionSystemCapabilityProvider(string capabilityId, string displayName, string permissionTypeName)
    {
        this.capabilityId = capabilityId;
        this.displayName = displayName;
        this.permissionTypeName = permissionTypeName;
    }

    /// <summary>
    /// Gets the capability identifier.
    /// </summary>
    public string CapabilityId => capabilityId;

    /// <summary>
    /// Gets the provider kind.
    /// </summary>
    public SystemCapabilityProviderKind Kind => SystemCapabilityProviderKind.Preauthorized;

    /// <summary>
    /// Gets the descriptor for this permission status provider.
    /// </summary>
    public ValueTask<SystemCapabilityDescriptor> GetStatusAsync(SystemCapabilityContext context, CancellationToken cancellationToken = default)
    {
        // The check blocks this call until MAUI answers, so the returned ValueTask is already
        // complete.
        var status = CheckPermissionStatus();
        return ValueTask.FromResult(new SystemCapabilityDescriptor(
            CapabilityId: capabilityId,
            DisplayName: displayName,
            Platforms: PlatformList(),
            PromptRisk: SystemPromptRisk.PlatformPermission,
            Status: status,
            Kind: SystemCapabilityProviderKind.Preauthorized,
            Supported: true,
            Interactive: true,
            Diagnostics: DiagnosticsForStatus(status),
            Properties: new Dictionary<string, object?>
            {
                ["permissionType"] = permissionTypeName,
                ["probe"] = "maui-permissions-check-status"
            },
            Measured: true));
    }

    /// <summary>
    /// Invokes are not supported for status-only permissions because they would imply an interactive prompt.
    /// </summary>
    public ValueTask<SystemCapabilityInvocationResult> InvokeAsync(
        SystemCapabilityInvocation invocation,
        SystemCapabilityContext context,
        CancellationToken cancellationToken = default)
    {
        // This is always a failure, whatever the arguments or session, so this provider can never
        // prompt.
        return ValueTask.FromResult(new SystemCapabilityInvocationResult(
            Success: false,
            CapabilityId: capabilityId,
            Kind: SystemCapabilityProviderKind.Preauthorized,
            Error: "preauthorization provider only proves permission state; use a dedicated real provider for side-effecting platform calls",
            ErrorCode: "system-capability-real-provider-required"));
    }

    private SystemCapabilityStatus CheckPermissionStatus()
    {
        try
        {
            var permissionType = typeof(Permissions).GetNestedType(permissionTypeName, BindingFlags.Public | BindingFlags.NonPublic);
            if (permissionType is null)
            {
                return SystemCapabilityStatus.Unknown;
            }

            // Selects the parameterless generic CheckStatusAsync overload, and if none exists the
            // status is Unknown.
            var method = typeof(Permissions).GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(candidate => candidate.Name == "CheckStatusAsync"
                    && candidate.IsGenericMethodDefinition
                    && candidate.GetParameters().Length == 0);
            if (method is null)
            {
                return SystemCapabilityStatus.Unknown;
            }

            // Invoking the generic method with no instance should yield a Task, and anything else
            // is treated as Unknown.
            if (method.MakeGenericMethod(permissionType).Invoke(null, null) is not Task task)
            {
                return SystemCapabilityStatus.Unknown;
            }

            // GetResult blocks the calling thread and rethrows the task's exception, which the
            // catch below turns into Unknown. Result is read by reflection because the task's
            // generic type is only known at run time.
            task.GetAwaiter().GetResult();
            var result = task.GetType().GetProperty("Result")?.GetValue(task);
            return MapMauiPermissionStatus(result);
        }
        catch
        {
            return SystemCapabilityStatus.Unknown;
        }
    }

    private static SystemCapabilityStatus MapMauiPermissionStatus(object? permissionStatus)
    {
        // Statuses are matched by enum name. Granted and Denied pass through, and Disabled and
        // Restricted both become Restricted. Any other name, such as Limited or Unknown, and a
        // null result all become Unknown.
        return permissionStatus?.ToString() switch
        {
            "Granted" => SystemCapabilityStatus.Granted,
            "Denied" => SystemCapabilityStatus.Denied,
            "Disabled" or "Restricted" => SystemCapabilityStatus.Restricted,
            _ => SystemCapabilityStatus.Unknown
        };
    }

    /// <summary>
    /// Unknown and any status other than the three named ones share the could-not-be-proven
    /// message.
    /// </summary>
    private string DiagnosticsForStatus(SystemCapabilityStatus status)
    {
        return status switch
        {
            SystemCapabilityStatus.Granted => $"{displayName} permission is already granted.",
            SystemCapabilityStatus.Denied => $"{displayName} permission is denied; diagnostics will not request it.",
            SystemCapabilityStatus.Restricted => $"{displayName} permission is restricted or disabled.",
            _ => $"{displayName} permission could not be proven without prompting."
        };
    }

    private static IReadOnlyList<string> PlatformList()
    {
        return ["maccatalyst", "ios", "android", "windows"];
    }
}
