using Microsoft.Extensions.DependencyInjection;
using BrinoRex.Core.Notifications;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Preauthorized notification provider. Registration alone is Unknown; only presenter status can prove availability or permission.
/// </summary>
public sealed class NotificationPresenterSystemCapabilityProvider : ISystemCapabilityProvider
{
    private readonly IServiceScopeFactory scopeFactory;

    /// <summary>
    /// Initializes a provider from a scope factory so it does not capture transient presenter services.
    /// </summary>
    public NotificationPresenterSystemCapabilityProvider(IServiceScopeFactory scopeFactory)
    {
        this.scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Gets the capability identifier.
    /// </summary>
    public string CapabilityId => "notifications";

    /// <summary>
    /// Gets the provider kind.
    /// </summary>
    public SystemCapabilityProviderKind Kind => SystemCapabilityProviderKind.Preauthorized;

    /// <summary>
    /// Gets notification permission state from registered presenters without requesting permission.
    /// </summary>
    public async ValueTask<SystemCapabilityDescriptor> GetStatusAsync(SystemCapabilityContext context, CancellationToken cancellationToken = default)
    {
        // A new scope is created for every call, so presenters are resolved and disposed per
        // status check instead of being held by this singleton-style provider.
        await using var scope = scopeFactory.CreateAsyncScope();
        var presenters = scope.ServiceProvider.GetServices<IBrinoRexNotificationPresenter>().ToArray();
        // Having no presenters means Unknown, not Unavailable.
        if (presenters.Length == 0)
        {
            return Descriptor(SystemCapabilityStatus.Unknown, "no notification presenter is registered");
        }

        var states = new List<BrinoRexNotificationPermissionState>();
        foreach (var presenter in presenters)
        {
            // A presenter's failure is caught below as Unknown, unless the caller cancelled. This
            // check throws before the next presenter is queried.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                states.Add(await presenter.GetPermissionStateAsync(cancellationToken).ConfigureAwait(false));
            }
            catch when (!cancellationToken.IsCancellationRequested)
            {
                // A failing presenter counts as Unknown and does not stop the remaining
                // presenters.
                states.Add(BrinoRexNotificationPermissionState.Unknown);
            }
        }

        // The order of these checks sets priority: Granted beats Denied, so [Denied, Granted]
        // gives Granted, and Denied beats NotSupported and Unknown.
        if (states.Contains(BrinoRexNotificationPermissionState.Granted))
        {
            return Descriptor(SystemCapabilityStatus.Granted, "a notification presenter reports granted permission");
        }
        if (states.Contains(BrinoRexNotificationPermissionState.Denied))
        {
            return Descriptor(SystemCapabilityStatus.Denied, "notification permission is denied");
        }
        // This holds only when every presenter reports NotSupported. A mix such as [NotSupported,
        // Unknown] stays Unknown.
        if (states.All(state => state == BrinoRexNotificationPermissionState.NotSupported))
        {
            return Descriptor(SystemCapabilityStatus.Unavailable, "notifications are not supported by registered presenters");
        }

        return Descriptor(SystemCapabilityStatus.Unknown, "notification permission could not be proven without prompting");
    }

    /// <summary>
    /// Invoke is not a status probe and remains unsupported for the preauthorized provider.
    /// </summary>
    public ValueTask<SystemCapabilityInvocationResult> InvokeAsync(
        SystemCapabilityInvocation invocation,
        SystemCapabilityContext context,
        CancellationToken cancellationToken = default)
    {
        // This method always fails, because publishing notifications is not part of this provider.
        return ValueTask.FromResult(new SystemCapabilityInvocationResult(
            Success: false,
            CapabilityId: "notifications",
            Kind: SystemCapabilityProviderKind.Preauthorized,
            Error: "notification provider only proves permission state; publishing notifications remains owned by the notification center",
            ErrorCode: "system-capability-real-provider-required"));
    }

    private static SystemCapabilityDescriptor Descriptor(SystemCapabilityStatus status, string diagnostics)
    {
        return new SystemCapabilityDescriptor(
            CapabilityId: "notifications",
            DisplayName: "Notifications",
            Platforms: ["web", "maccatalyst", "ios", "android", "windows", "linux"],
            PromptRisk: SystemPromptRisk.PlatformPermission,
            Status: status,
            Kind: SystemCapabilityProviderKind.Preauthorized,
            Supported: true,
            Interactive: true,
            Diagnostics: diagnostics,
            Properties: new Dictionary<string, object?> { ["probe"] = "notification-presenter-get-permission-state" },
            Measured: true);
    }
}
