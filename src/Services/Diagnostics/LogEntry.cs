/*
 * Collects the vocabulary shared by the diagnostics services, along with the LogEntry record for
 * one collected log line. Projection modes, input actions and targets, capture modes and recording
 * formats are open sets of string constants. Log severity and the system capability kinds,
 * statuses and prompt risks are enums, and the three capability enums take their JSON form from a
 * custom converter.
 */
using System.Text.Json.Serialization;

namespace BrinoRex.Core.Services.Diagnostics;

public static class InteractionMapProjectionModes
{
    public const string RouteCatalog = "routeCatalog";
    public const string CurrentPageControls = "currentPageControls";
}

/// <summary>
/// Underlying values run from Debug 0 to Critical 4 in declaration order, so a check such as
/// severity &gt;= LogSeverity.Warning admits Warning, Error and Critical.
/// </summary>
public enum LogSeverity { Debug, Info, Warning, Error, Critical }

/// <summary>
/// The attribute makes System.Text.Json read and write this enum through
/// SystemCapabilityJsonStringEnumConverter instead of its default numeric form; the next two enums
/// carry the same attribute.
/// </summary>
[JsonConverter(typeof(SystemCapabilityJsonStringEnumConverter))]
public enum SystemCapabilityProviderKind
{
    Real,
    Fake,
    Fixture,
    Preauthorized,
    Unsupported,
}

[JsonConverter(typeof(SystemCapabilityJsonStringEnumConverter))]
public enum SystemCapabilityStatus
{
    Granted,
    Denied,
    Prompt,
    Fake,
    Fixture,
    Unavailable,
    Restricted,
    Unknown,
}

[JsonConverter(typeof(SystemCapabilityJsonStringEnumConverter))]
public enum SystemPromptRisk
{
    None,
    BrowserPermission,
    PlatformPermission,
    SystemPicker,
    SystemWindow,
    Unknown,
}

/// <summary>
/// These constants give exact camelCase spellings such as doubleClick and waitUntil, and the string
/// set can grow without changing a type.
/// </summary>
public static class VirtualInputActionTypes
{
    public const string Click = "click";
    public const string DoubleClick = "doubleClick";
    public const string RightClick = "rightClick";
    public const string LongPress = "longPress";
    public const string Type = "type";
    public const string Key = "key";
    public const string SelectText = "selectText";
    public const string Scroll = "scroll";
    public const string Wheel = "wheel";
    public const string Drag = "drag";
    public const string DrawText = "drawText";
    public const string Pointer = "pointer";
    public const string Touch = "touch";
    public const string Gesture = "gesture";
    public const string Wait = "wait";
    public const string WaitUntil = "waitUntil";
}

public static class VirtualInputTargetKinds
{
    public const string Selector = "selector";
    public const string Point = "point";
    public const string Object = "object";
    public const string Text = "text";
    public const string Label = "label";
    public const string Role = "role";
    public const string Active = "active";
}

public static class VisualCaptureModes
{
    public const string WebView = "webView";
    public const string AppWindow = "appWindow";
    public const string SystemWindow = "systemWindow";
}

public static class VisualRecordingFormats
{
    public const string Apng = "apng";
    public const string Mp4 = "mp4";
}

/// <summary>
/// One collected log line; TimestampUtc is stamped by the collector.
/// </summary>
public record LogEntry(
    DateTime TimestampUtc,
    LogSeverity Severity,
    string Message,
    string? Source = null,
    string? StackTrace = null);
