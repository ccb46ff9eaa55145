using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.ApplicationModel.DataTransfer;
#if IOS || MACCATALYST
using UIKit;
#endif

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Real MAUI clipboard read-text provider. This may prompt on platforms that require user action for clipboard access.
/// </summary>
public sealed class MauiClipboardReadRealSystemCapabilityProvider : ISystemCapabilityProvider
{
    /// <summary>
    /// Gets the capability identifier.
    /// </summary>
    public string CapabilityId => "clipboard.read";

    /// <summary>
    /// Gets the kind.
    /// </summary>
    public SystemCapabilityProviderKind Kind => SystemCapabilityProviderKind.Real;

    /// <summary>
    /// Gets the descriptor.
    /// </summary>
    public ValueTask<SystemCapabilityDescriptor> GetStatusAsync(SystemCapabilityContext context, CancellationToken cancellationToken = default)
    {
        return ValueTask.FromResult(Descriptor(SystemCapabilityStatus.Prompt, "Clipboard read real provider is available and may prompt when invoked."));
    }

    /// <summary>
    /// Reads clipboard text through MAUI.
    /// </summary>
    public async ValueTask<SystemCapabilityInvocationResult> InvokeAsync(
        SystemCapabilityInvocation invocation,
        SystemCapabilityContext context,
        CancellationToken cancellationToken = default)
    {
        // This check runs before the operation is read, so image reads are blocked in a noPrompt
        // session as well.
        if (context.Session?.PermissionPolicy == "noPrompt")
        {
            return Failed("real clipboard read would prompt and current diagnostics session is noPrompt", "system-capability-would-prompt");
        }

        // A null operation means text. Only "image", in any casing, selects the image path, and
        // every other value reads text.
        if (string.Equals(invocation.Operation ?? "text", "image", StringComparison.OrdinalIgnoreCase))
        {
            return ReadImage();
        }

        try
        {
            // An empty clipboard returns success with a null value, not a failure.
            return Clipboard.Default.HasText
                ? Succeeded(JsonValue.Create(await Clipboard.Default.GetTextAsync().ConfigureAwait(false)))
                : Succeeded(null);
        }
        catch (Exception ex)
        {
            return Failed($"clipboard text read failed: {ex.Message}", "system-capability-real-provider-failed");
        }
    }

    private static SystemCapabilityDescriptor Descriptor(SystemCapabilityStatus status, string diagnostics)
    {
        return new SystemCapabilityDescriptor(
            CapabilityId: "clipboard.read",
            DisplayName: "Clipboard read",
            Platforms: ["maccatalyst", "ios", "android", "windows"],
            PromptRisk: SystemPromptRisk.PlatformPermission,
            Status: status,
            Kind: SystemCapabilityProviderKind.Real,
            Supported: true,
            Interactive: true,
            Diagnostics: diagnostics,
            Properties: new Dictionary<string, object?> { ["operations"] = "text,image" },
            Measured: true);
    }

    /// <summary>
    /// Reads an image and publishes it as a JPEG data URL for CLI tooling.
    /// </summary>
    private static SystemCapabilityInvocationResult ReadImage()
    {
#if IOS || MACCATALYST
        try
        {
            // Image reads go straight to UIPasteboard, so this path depends on UIKit rather than
            // the MAUI clipboard.
            var pasteboard = UIPasteboard.General;
            // Each "no image" case below returns success with null, so a missing image is never
            // reported as an error.
            if (!pasteboard.HasImages)
            {
                return Succeeded(null);
            }

            var image = pasteboard.Image;
            if (image is null)
            {
                return Succeeded(null);
            }

            // The quality setting is 0.92 on a 0 to 1 scale. The image is always re-encoded as
            // JPEG, whatever format it had on the pasteboard.
            using var data = image.AsJPEG(0.92f);
            if (data is null || data.Length == 0)
            {
                return Succeeded(null);
            }

            var bytes = new byte[data.Length];
            // The checked cast throws OverflowException for data above int.MaxValue bytes (about 2
            // GB). The catch below turns that into a failure.
            System.Runtime.InteropServices.Marshal.Copy(data.Bytes, bytes, 0, checked((int)data.Length));
            // Base64 grows the payload by 4/3. For example, 300,000 JPEG bytes become 400,000
            // characters plus the 23-character prefix.
            return Succeeded(JsonValue.Create("data:image/jpeg;base64," + Convert.ToBase64String(bytes)));
        }
        catch (Exception ex)
        {
            return Failed($"clipboard image read failed: {ex.Message}", "system-capability-real-provider-failed");
        }
#else
        return Failed("clipboard image read needs UIKit, which only Apple targets have", "system-capability-unsupported");
#endif
    }

    /// <summary>
    /// This literal must match CapabilityId.
    /// </summary>
    private static SystemCapabilityInvocationResult Succeeded(JsonNode? value)
    {
        return new SystemCapabilityInvocationResult(
            Success: true,
            CapabilityId: "clipboard.read",
            Kind: SystemCapabilityProviderKind.Real,
            Value: value);
    }

    private static SystemCapabilityInvocationResult Failed(string error, string errorCode)
    {
        return new SystemCapabilityInvocationResult(
            Success: false,
            CapabilityId: "clipboard.read",
            Kind: SystemCapabilityProviderKind.Real,
            Error: error,
            ErrorCode: errorCode);
    }
}

/// <summary>
/// Real MAUI clipboard write-text provider. Invocation performs an intentional clipboard side effect.
/// </summary>
public sealed class MauiClipboardWriteRealSystemCapabilityProvider : ISystemCapabilityProvider
{
    /// <summary>
    /// Gets the capability identifier.
    /// </summary>
    public string CapabilityId => "clipboard.write";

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
            DisplayName: "Clipboard write",
            Platforms: ["maccatalyst", "ios", "android", "windows"],
            PromptRisk: SystemPromptRisk.PlatformPermission,
            Status: SystemCapabilityStatus.Prompt,
            Kind: Kind,
            Supported: true,
            Interactive: true,
            Diagnostics: "Clipboard write real provider is available and performs a side effect when invoked.",
            Properties: new Dictionary<string, object?> { ["operation"] = "set-text" },
            Measured: true));
    }

    /// <summary>
    /// Writes text to the clipboard through MAUI.
    /// </summary>
    public async ValueTask<SystemCapabilityInvocationResult> InvokeAsync(
        SystemCapabilityInvocation invocation,
        SystemCapabilityContext context,
        CancellationToken cancellationToken = default)
    {
        // Writing is blocked in noPrompt sessions because it changes the clipboard, even on
        // platforms where no prompt would appear.
        if (context.Session?.PermissionPolicy == "noPrompt")
        {
            return Failed("real clipboard write is side-effecting and current diagnostics session is noPrompt", "system-capability-would-prompt");
        }

        // A missing Arguments map, a missing key and a null value all map to invalid-argument. An
        // empty string passes and is written.
        var text = ArgumentString(invocation, "text");
        if (text is null)
        {
            return Failed("clipboard write requires a text argument", "system-capability-invalid-argument");
        }

        try
        {
            await Clipboard.Default.SetTextAsync(text).ConfigureAwait(false);
            return new SystemCapabilityInvocationResult(
                Success: true,
                CapabilityId: CapabilityId,
                Kind: Kind,
                Value: JsonValue.Create(true));
        }
        catch (Exception ex)
        {
            return Failed($"clipboard write failed: {ex.Message}", "system-capability-real-provider-failed");
        }
    }

    private static string? ArgumentString(SystemCapabilityInvocation invocation, string name)
    {
        if (invocation.Arguments is null || !invocation.Arguments.TryGetValue(name, out var value))
        {
            return null;
        }

        // Values that are not strings fall back to ToString(). For example, a boxed 42 writes "42"
        // and a JsonElement object writes its raw JSON text.
        return value switch
        {
            null => null,
            string text => text,
            JsonValue jsonValue when jsonValue.TryGetValue<string>(out var jsonString) => jsonString,
            JsonElement { ValueKind: JsonValueKind.String } jsonElement => jsonElement.GetString(),
            _ => value.ToString()
        };
    }

    /// <summary>
    /// This literal must match CapabilityId.
    /// </summary>
    private static SystemCapabilityInvocationResult Failed(string error, string errorCode)
    {
        return new SystemCapabilityInvocationResult(
            Success: false,
            CapabilityId: "clipboard.write",
            Kind: SystemCapabilityProviderKind.Real,
            Error: error,
            ErrorCode: errorCode);
    }
}
