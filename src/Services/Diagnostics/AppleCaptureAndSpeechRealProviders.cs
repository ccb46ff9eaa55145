/*
 * Two providers report Apple microphone and speech recognition permission as always needing a
 * prompt, and ask the OS for that permission when invoked. Each invocation first refuses in a
 * noPrompt session. It then bridges the OS callback into a task through a TaskCompletionSource
 * tied to the cancellation token, and awaits it. The OS answer comes back as a successful result
 * whether permission was given or refused. Exceptions and cancellation come back as failed results
 * with an error code. Each provider has a private Failed helper that repeats its capability id as
 * a literal.
 */
using System.Text.Json.Nodes;
using AVFoundation;
using Foundation;
using Speech;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Real Apple microphone authorization diagnostics.
/// </summary>
public sealed class AppleMicrophoneCaptureRealSystemCapabilityProvider : ISystemCapabilityProvider
{
    /// <summary>
    /// Gets the capability identifier.
    /// </summary>
    public string CapabilityId => "microphone.capture";

    /// <summary>
    /// Gets the kind.
    /// </summary>
    public SystemCapabilityProviderKind Kind => SystemCapabilityProviderKind.Real;

    /// <summary>
    /// Gets the descriptor.
    /// </summary>
    public ValueTask<SystemCapabilityDescriptor> GetStatusAsync(SystemCapabilityContext context, CancellationToken cancellationToken = default)
    {
        // Status is fixed at Prompt and is not read from the OS, so this descriptor never reports
        // Granted or Denied.
        return ValueTask.FromResult(new SystemCapabilityDescriptor(
            CapabilityId: CapabilityId,
            DisplayName: "Microphone capture",
            Platforms: ["maccatalyst", "ios"],
            PromptRisk: SystemPromptRisk.PlatformPermission,
            Status: SystemCapabilityStatus.Prompt,
            Kind: Kind,
            Supported: true,
            Interactive: true,
            Diagnostics: "Microphone capture real provider can request platform recording permission when invoked.",
            Properties: new Dictionary<string, object?> { ["operation"] = "authorize" },
            Measured: true));
    }

    /// <summary>
    /// Requests microphone recording permission through AVFoundation.
    /// </summary>
    public async ValueTask<SystemCapabilityInvocationResult> InvokeAsync(
        SystemCapabilityInvocation invocation,
        SystemCapabilityContext context,
        CancellationToken cancellationToken = default)
    {
        // A null Session or a null policy fails this check, so the request goes ahead. Only the
        // exact, case-sensitive string noPrompt stops it.
        if (context.Session?.PermissionPolicy == "noPrompt")
        {
            return Failed("real microphone authorization would prompt and current diagnostics session is noPrompt", "system-capability-would-prompt");
        }

        try
        {
            // RunContinuationsAsynchronously keeps the code after the await from running inline on
            // the thread that delivers the OS callback.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // If the token is already cancelled, Register runs the callback at once, but the
            // request below is still sent and its later TrySetResult is ignored. A cancelled task
            // makes the await throw, and the catch turns that into a failed result rather than a
            // thrown exception.
            using var registration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
            // iOS 17 or Mac Catalyst 17 and later take the AVAudioApplication path, and older
            // versions use the shared AVAudioSession.
            if (OperatingSystem.IsIOSVersionAtLeast(17) || OperatingSystem.IsMacCatalystVersionAtLeast(17))
            {
                AVAudioApplication.RequestRecordPermission(granted => completion.TrySetResult(granted));
            }
            else
            {
                AVAudioSession.SharedInstance().RequestRecordPermission((bool granted) => completion.TrySetResult(granted));
            }
            var granted = await completion.Task.ConfigureAwait(false);
            // A refusal is still Success true, and the value carries the answer, for example false
            // when the user refuses.
            return new SystemCapabilityInvocationResult(
                Success: true,
                CapabilityId: CapabilityId,
                Kind: Kind,
                Value: JsonValue.Create(granted));
        }
        catch (Exception ex)
        {
            return Failed($"microphone authorization failed: {ex.Message}", "system-capability-real-provider-failed");
        }
    }

    /// <summary>
    /// The literal must match CapabilityId, because this static method cannot read the instance
    /// property.
    /// </summary>
    private static SystemCapabilityInvocationResult Failed(string error, string errorCode)
    {
        return new SystemCapabilityInvocationResult(
            Success: false,
            CapabilityId: "microphone.capture",
            Kind: SystemCapabilityProviderKind.Real,
            Error: error,
            ErrorCode: errorCode);
    }
}

/// <summary>
/// Real Apple speech recognition authorization diagnostics.
/// </summary>
public sealed class AppleSpeechRecognitionRealSystemCapabilityProvider : ISystemCapabilityProvider
{
    /// <summary>
    /// Gets the capability identifier.
    /// </summary>
    public string CapabilityId => "speech.recognition";

    /// <summary>
    /// Gets the kind.
    /// </summary>
    public SystemCapabilityProviderKind Kind => SystemCapabilityProviderKind.Real;

    /// <summary>
    /// Gets the descriptor.
    /// </summary>
    public ValueTask<SystemCapabilityDescriptor> GetStatusAsync(SystemCapabilityContext context, CancellationToken cancellationToken = default)
    {
        return ValueTask.FromResult(new SystemCapabilityDescriptor(
            CapabilityId: CapabilityId,
            DisplayName: "Speech recognition",
            Platforms: ["maccatalyst", "ios"],
            PromptRisk: SystemPromptRisk.PlatformPermission,
            Status: SystemCapabilityStatus.Prompt,
            Kind: Kind,
            Supported: true,
            Interactive: true,
            Diagnostics: "Speech recognition real provider can request platform speech authorization when invoked.",
            Properties: new Dictionary<string, object?> { ["operation"] = "authorize" },
            Measured: true));
    }

    /// <summary>
    /// Requests speech recognition authorization.
    /// </summary>
    public async ValueTask<SystemCapabilityInvocationResult> InvokeAsync(
        SystemCapabilityInvocation invocation,
        SystemCapabilityContext context,
        CancellationToken cancellationToken = default)
    {
        if (context.Session?.PermissionPolicy == "noPrompt")
        {
            return Failed("real speech recognition authorization would prompt and current diagnostics session is noPrompt", "system-capability-would-prompt");
        }

        try
        {
            // This is the same bridge as the microphone provider, but the task carries the full
            // authorization status rather than a yes or no.
            var completion = new TaskCompletionSource<SFSpeechRecognizerAuthorizationStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var registration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
            SFSpeechRecognizer.RequestAuthorization(status => completion.TrySetResult(status));
            var status = await completion.Task.ConfigureAwait(false);
            // The enum name is sent as a JSON string, such as Authorized, Denied, Restricted or
            // NotDetermined, again with Success true.
            return new SystemCapabilityInvocationResult(
                Success: true,
                CapabilityId: CapabilityId,
                Kind: Kind,
                Value: JsonValue.Create(status.ToString()));
        }
        catch (Exception ex)
        {
            return Failed($"speech recognition authorization failed: {ex.Message}", "system-capability-real-provider-failed");
        }
    }

    private static SystemCapabilityInvocationResult Failed(string error, string errorCode)
    {
        return new SystemCapabilityInvocationResult(
            Success: false,
            CapabilityId: "speech.recognition",
            Kind: SystemCapabilityProviderKind.Real,
            Error: error,
            ErrorCode: errorCode);
    }
}
