/*
 * Declares contracts for handling a notification activation and the argument keys it reads. The
 * activation service takes flat string arguments, returns an activation result and raises
 * NavigationRequested for navigation. Each action handler declares an ActionId and returns a
 * result from HandleAsync for a given context.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace BrinoRex.Core.Notifications;

public interface IBrinoRexNotificationActionHandler
{
    string ActionId { get; }

    Task<BrinoRexNotificationActionResult> HandleAsync(
        BrinoRexNotificationActionContext context,
        CancellationToken cancellationToken = default);
}

public interface IBrinoRexNotificationActivationService
{
    event EventHandler<BrinoRexNotificationNavigationRequestedEventArgs> NavigationRequested;

    /// <summary>
    /// Arguments arrive as flat strings, keyed by the names in BrinoRexNotificationActivationKeys.
    /// </summary>
    Task<BrinoRexNotificationActivationResult> ActivateAsync(
        IReadOnlyDictionary<string, string> activationArguments,
        CancellationToken cancellationToken = default);
}

/// <summary>
/// These values are the literal keys that callers place into activationArguments. Because they are
/// const, changing one also requires rebuilding every assembly that references it.
/// </summary>
public static class BrinoRexNotificationActivationKeys
{
    public const string NotificationId = "notificationId";
    public const string ActionId = "actionId";
    public const string NavigateTo = "navigateTo";
    public const string Source = "source";
    public const string PresentationId = "presentationId";
}
