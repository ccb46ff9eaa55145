/*
 * Defines the string IDs for system capabilities and a JSON enum converter, and derives nine
 * providers from StaticPreauthorizationSystemCapabilityProvider covering the file system, the
 * clipboard and system window capture. Each provider only passes fixed arguments to the base
 * constructor, so every one of them reports Unknown status and answers every invocation with the
 * preauthorization-required error code. The converter writes enum values as camelCase strings and
 * also reads integers. The All list gathers every ID constant so the IDs can be enumerated.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices.Sensors;

namespace BrinoRex.Core.Services.Diagnostics;

/// <summary>
/// IDs are dotted camelCase strings grouped by area, except Notifications, which has no area
/// prefix.
/// </summary>
public static class SystemCapabilityIds
{
    public const string MicrophoneCapture = "microphone.capture";
    public const string SpeechRecognition = "speech.recognition";
    public const string CameraCapture = "camera.capture";
    public const string PhotoLibraryPick = "photoLibrary.pick";
    public const string PhotoLibraryReadWrite = "photoLibrary.readWrite";
    public const string FileSystemUserSelectedFile = "fileSystem.userSelectedFile";
    public const string FileSystemUserSelectedFolder = "fileSystem.userSelectedFolder";
    public const string FileSystemDocumentsFolder = "fileSystem.documentsFolder";
    public const string FileSystemDesktopFolder = "fileSystem.desktopFolder";
    public const string FileSystemDownloadsFolder = "fileSystem.downloadsFolder";
    public const string FileSystemRemovableVolume = "fileSystem.removableVolume";
    public const string ClipboardRead = "clipboard.read";
    public const string ClipboardWrite = "clipboard.write";
    public const string Notifications = "notifications";
    public const string ScreenCaptureWebView = "screenCapture.webView";
    public const string ScreenCaptureAppWindow = "screenCapture.appWindow";
    public const string ScreenCaptureSystemWindow = "screenCapture.systemWindow";

    /// <summary>
    /// Holds each of the seventeen constants exactly once, in declaration order; a new ID constant
    /// is not picked up here unless it is also added to this list.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        MicrophoneCapture,
        SpeechRecognition,
        CameraCapture,
        PhotoLibraryPick,
        PhotoLibraryReadWrite,
        FileSystemUserSelectedFile,
        FileSystemUserSelectedFolder,
        FileSystemDocumentsFolder,
        FileSystemDesktopFolder,
        FileSystemDownloadsFolder,
        FileSystemRemovableVolume,
        ClipboardRead,
        ClipboardWrite,
        Notifications,
        ScreenCaptureWebView,
        ScreenCaptureAppWindow,
        ScreenCaptureSystemWindow
    ];
}

/// <summary>
/// Enums are written as camelCase names, so SystemPromptRisk.SystemPicker becomes systemPicker;
/// because integer values are allowed, a numeric value is also accepted when reading.
/// </summary>
public sealed class SystemCapabilityJsonStringEnumConverter : JsonStringEnumConverter
{
    public SystemCapabilityJsonStringEnumConverter() : base(JsonNamingPolicy.CamelCase, allowIntegerValues: true)
    {
    }
}

/// <summary>
/// Uses SystemPicker risk because a picker needs an attended user selection; the diagnostics text
/// names a fixture as the alternative.
/// </summary>
public sealed class UserSelectedFileSystemCapabilityProvider : StaticPreauthorizationSystemCapabilityProvider
{
    public UserSelectedFileSystemCapabilityProvider()
        : base(
            SystemCapabilityIds.FileSystemUserSelectedFile,
            "User selected file",
            SystemPromptRisk.SystemPicker,
            "file pickers cannot be proven ready without an attended user selection or fixture",
            SystemCapabilityStatus.Unknown)
    {
    }
}

/// <summary>
/// Mirrors the file provider, with the folder ID and folder wording.
/// </summary>
public sealed class UserSelectedFolderSystemCapabilityProvider : StaticPreauthorizationSystemCapabilityProvider
{
    public UserSelectedFolderSystemCapabilityProvider()
        : base(
            SystemCapabilityIds.FileSystemUserSelectedFolder,
            "User selected folder",
            SystemPromptRisk.SystemPicker,
            "folder pickers cannot be proven ready without an attended user selection or fixture",
            SystemCapabilityStatus.Unknown)
    {
    }
}

/// <summary>
/// The Documents, Desktop and Downloads providers share PlatformPermission risk and the same
/// diagnostics pattern, differing only in ID, display name and the folder named.
/// </summary>
public sealed class DocumentsFolderSystemCapabilityProvider : StaticPreauthorizationSystemCapabilityProvider
{
    public DocumentsFolderSystemCapabilityProvider()
        : base(
            SystemCapabilityIds.FileSystemDocumentsFolder,
            "Documents folder",
            SystemPromptRisk.PlatformPermission,
            "broad Documents folder access can trigger OS privacy prompts and must be replaced by a fixture, app data, or user-selected folder provider",
            SystemCapabilityStatus.Unknown)
    {
    }
}

public sealed class DesktopFolderSystemCapabilityProvider : StaticPreauthorizationSystemCapabilityProvider
{
    public DesktopFolderSystemCapabilityProvider()
        : base(
            SystemCapabilityIds.FileSystemDesktopFolder,
            "Desktop folder",
            SystemPromptRisk.PlatformPermission,
            "broad Desktop folder access can trigger OS privacy prompts and must be replaced by a fixture, app data, or user-selected folder provider",
            SystemCapabilityStatus.Unknown)
    {
    }
}

public sealed class DownloadsFolderSystemCapabilityProvider : StaticPreauthorizationSystemCapabilityProvider
{
    public DownloadsFolderSystemCapabilityProvider()
        : base(
            SystemCapabilityIds.FileSystemDownloadsFolder,
            "Downloads folder",
            SystemPromptRisk.PlatformPermission,
            "broad Downloads folder access can trigger OS privacy prompts and must be replaced by a fixture, app data, or user-selected folder provider",
            SystemCapabilityStatus.Unknown)
    {
    }
}

/// <summary>
/// Removable volumes use SystemPicker risk like the pickers, though the diagnostics ask for a
/// mounted test fixture or attended verification.
/// </summary>
public sealed class RemovableVolumeSystemCapabilityProvider : StaticPreauthorizationSystemCapabilityProvider
{
    public RemovableVolumeSystemCapabilityProvider()
        : base(
            SystemCapabilityIds.FileSystemRemovableVolume,
            "Removable volume",
            SystemPromptRisk.SystemPicker,
            "removable volumes require a mounted test fixture or attended verification",
            SystemCapabilityStatus.Unknown)
    {
    }
}

/// <summary>
/// Both clipboard providers use PlatformPermission risk; read and write keep separate IDs so each
/// reports its own diagnostics.
/// </summary>
public sealed class ClipboardReadSystemCapabilityProvider : StaticPreauthorizationSystemCapabilityProvider
{
    public ClipboardReadSystemCapabilityProvider()
        : base(
            SystemCapabilityIds.ClipboardRead,
            "Clipboard read",
            SystemPromptRisk.PlatformPermission,
            "clipboard read cannot be proven prompt-free without a platform-specific read authorization probe",
            SystemCapabilityStatus.Unknown)
    {
    }
}

/// <summary>
/// Write is still Unknown and fails on invoke here, since its diagnostics treat it as
/// side-effecting and needing an explicit platform provider.
/// </summary>
public sealed class ClipboardWriteSystemCapabilityProvider : StaticPreauthorizationSystemCapabilityProvider
{
    public ClipboardWriteSystemCapabilityProvider()
        : base(
            SystemCapabilityIds.ClipboardWrite,
            "Clipboard write",
            SystemPromptRisk.PlatformPermission,
            "clipboard write is treated as a side-effecting real provider and needs an explicit platform provider",
            SystemCapabilityStatus.Unknown)
    {
    }
}

/// <summary>
/// The only provider here with SystemWindow risk; its ID is the last entry in
/// SystemCapabilityIds.All.
/// </summary>
public sealed class SystemWindowCaptureSystemCapabilityProvider : StaticPreauthorizationSystemCapabilityProvider
{
    public SystemWindowCaptureSystemCapabilityProvider()
        : base(
            SystemCapabilityIds.ScreenCaptureSystemWindow,
            "System window capture",
            SystemPromptRisk.SystemWindow,
            "system window capture requires OS screen recording permission and no default no-prompt probe is registered",
            SystemCapabilityStatus.Unknown)
    {
    }
}
