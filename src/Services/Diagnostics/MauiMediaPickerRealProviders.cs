/*
 * A shared base class turns the MAUI media picker into a diagnostics capability, and thin
 * subclasses fix the id, display name and operation name for camera capture and photo library
 * picking. The capability id alone picks the behaviour: camera.capture takes a photo, and any
 * other id picks one from the library. The id also sets the file name prefix and the prompt risk.
 * An invocation is refused in a noPrompt session. Otherwise the picker runs on the main thread,
 * the chosen file is copied into the app cache, and its path becomes the result value. A missing
 * file and a thrown exception both come back as failed results, with different error codes.
 */
using System.Text.Json.Nodes;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// Base real provider for MAUI picker services. Permission may be triggered by standard files picker on supported platforms.
/// </summary>
public abstract class MauiMediaPickerRealSystemCapabilityProvider : ISystemCapabilityProvider
{
    /// <summary>
    /// These are set once in the constructor. capabilityId is compared to camera.capture in three
    /// places, so a subclass passing any other spelling gets the photo library path.
    /// </summary>
    private readonly string capabilityId;
    private readonly string displayName;
    private readonly string operationName;

    /// <summary>
    /// Initializes a provider.
    /// </summary>
    protected MauiMediaPickerRealSystemCapabilityProvider(string capabilityId, string displayName, string operationName)
    {
        this.capabilityId = capabilityId;
        this.displayName = displayName;
        this.operationName = operationName;
    }

    /// <summary>
    /// Gets the capability identifier.
    /// </summary>
    public string CapabilityId => capabilityId;

    /// <summary>
    /// Gets the kind.
    /// </summary>
    public SystemCapabilityProviderKind Kind => SystemCapabilityProviderKind.Real;

    /// <summary>
    /// Gets the descriptor.
    /// </summary>
    public ValueTask<SystemCapabilityDescriptor> GetStatusAsync(SystemCapabilityContext context, CancellationToken cancellationToken = default)
    {
        // IsMauiMediaPickerAvailable returns true, so this always reports Prompt with the
        // available message.
        return ValueTask.FromResult(Descriptor(IsMauiMediaPickerAvailable() ? SystemCapabilityStatus.Prompt : SystemCapabilityStatus.Unavailable, IsMauiMediaPickerAvailable() ? $"{displayName} real provider is available and may prompt when invoked." : $"{displayName} real provider is unavailable on this platform."));
    }

    /// <summary>
    /// Invokes the native media picker.
    /// </summary>
    public async ValueTask<SystemCapabilityInvocationResult> InvokeAsync(
        SystemCapabilityInvocation invocation,
        SystemCapabilityContext context,
        CancellationToken cancellationToken = default)
    {
        if (IsNoPromptSession(context))
        {
            return Blocked("real media picker would prompt and current diagnostics session is noPrompt");
        }
        try
        {
            // The picker call and the awaits inside this lambda run on the main thread, and only
            // the outer await uses ConfigureAwait(false).
            var localPath = await MainThread.InvokeOnMainThreadAsync<string?>(async () =>
            {
                if (!IsMauiMediaPickerAvailable())
                {
                    return null;
                }
                var result = capabilityId == "camera.capture"
                    ? await MediaPicker.Default.CapturePhotoAsync()
                    : await MediaPicker.Default.PickPhotoAsync();
                // A null result, as when the user dismisses the picker, yields null and so the
                // cancelled error code below. Capture files get the prefix camera_capture, and
                // every other id gets photo_library.
                return result is null ? null : await SaveFileResultToCacheAsync(result, capabilityId == "camera.capture" ? "camera_capture" : "photo_library");
            }).ConfigureAwait(false);
            return localPath is null
                ? Failed("media picker returned no file", "system-capability-cancelled")
                : Succeeded(JsonValue.Create(localPath));
        }
        catch (Exception ex)
        {
            // operationName labels the error, for example capture-photo failed: followed by the
            // exception message.
            return Failed($"{operationName} failed: {ex.Message}", "system-capability-real-provider-failed");
        }
    }

    private SystemCapabilityDescriptor Descriptor(SystemCapabilityStatus status, string diagnostics)
    {
        return new SystemCapabilityDescriptor(
            CapabilityId: capabilityId,
            DisplayName: displayName,
            Platforms: PlatformList(),
            PromptRisk: capabilityId == "camera.capture"
                                            ? SystemPromptRisk.ExplicitUserAction
                                            : SystemPromptRisk.PlatformPermission,
            Status: status,
            Kind: Kind,
            Supported: true,
            Interactive: true,
            Diagnostics: diagnostics,
            Properties: new Dictionary<string, object?> { ["operation"] = operationName },
            Measured: true);
    }

    private SystemCapabilityInvocationResult Succeeded(JsonNode? value)
    {
        return new SystemCapabilityInvocationResult(true, capabilityId, Kind, value);
    }

    private SystemCapabilityInvocationResult Failed(string error, string errorCode)
    {
        return new SystemCapabilityInvocationResult(
            Success: false,
            CapabilityId: capabilityId,
            Kind: Kind,
            Error: error,
            ErrorCode: errorCode);
    }

    private SystemCapabilityInvocationResult Blocked(string error)
    {
        return Failed(error, "system-capability-would-prompt");
    }

    private static async Task<string?> SaveFileResultToCacheAsync(FileResult file)
    {
        return await SaveFileResultToCacheAsync(file, "media_picker").ConfigureAwait(false);
    }

    /// <summary>
    /// A file name with no extension, or with nothing after the dot, is saved as .jpg. The name
    /// joins the prefix, the current UTC ticks and the extension, for example
    /// photo_library_&lt;ticks&gt;.png for a picked file named picked.png.
    /// </summary>
    private static async Task<string?> SaveFileResultToCacheAsync(FileResult file, string prefix)
    {
        var extension = Path.GetExtension(file.FileName);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".jpg";
        }
        var cacheDirectory = FileSystem.Current.CacheDirectory;
        var filePath = Path.Combine(cacheDirectory, $"{prefix}_{DateTime.UtcNow.Ticks}{extension}");

        // await using disposes destination before source, and only after the whole stream has been
        // copied, so the returned path points to a complete file.
        await using var source = await file.OpenReadAsync().ConfigureAwait(false);
        await using var destination = File.Create(filePath);
        await source.CopyToAsync(destination).ConfigureAwait(false);
        return filePath;
    }

    private bool IsMauiMediaPickerAvailable()
    {
        // Actual availability still depends on release profile and Android/iOS manifest/plist declarations.
        // Diagnostics keeps this provider real, but the failure remains typed when those declarations are absent.
        return true;
    }

    private static IReadOnlyList<string> PlatformList()
    {
        return ["maccatalyst", "ios", "android", "windows"];
    }

    /// <summary>
    /// A null Session counts as not noPrompt, and the comparison is exact and case-sensitive.
    /// </summary>
    private static bool IsNoPromptSession(SystemCapabilityContext context)
    {
        return context.Session?.PermissionPolicy == "noPrompt";
    }
}

/// <summary>
/// Real MAUI camera capture provider. This triggers the platform camera permission path when invoked.
/// </summary>
public sealed class MauiCameraCaptureRealSystemCapabilityProvider : MauiMediaPickerRealSystemCapabilityProvider
{
    /// <summary>
    /// Initializes a provider.
    /// </summary>
    public MauiCameraCaptureRealSystemCapabilityProvider()
        : base("camera.capture", "Camera capture", "capture-photo")
    {
    }
}

/// <summary>
/// Real MAUI photo library picker provider.
/// </summary>
public sealed class MauiPhotoLibraryPickRealSystemCapabilityProvider : MauiMediaPickerRealSystemCapabilityProvider
{
    /// <summary>
    /// Initializes a provider.
    /// </summary>
    public MauiPhotoLibraryPickRealSystemCapabilityProvider()
        : base("photoLibrary.pick", "Photo library picker", "pick-photo")
    {
    }
}
