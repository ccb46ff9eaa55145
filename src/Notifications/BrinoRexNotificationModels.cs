/*
 * Declares enums that classify notifications: permission state, severity, attention level, kind,
 * origin, audience and action button style.
 */
namespace BrinoRex.Core.Notifications;

/// <summary>
/// Every member in these enums carries an explicit value, so the numbers stay fixed even if members
/// are reordered. Unknown is 0 and is therefore the default of an unassigned field.
/// </summary>
public enum BrinoRexNotificationPermissionState
{
    Unknown = 0,
    Granted = 1,
    Denied = 2,
    NotSupported = 3
}

public enum BrinoRexNotificationSeverity
{
    Info = 0,
    Success = 1,
    Warning = 2,
    Critical = 3
}

public enum BrinoRexNotificationAttention
{
    Passive = 0,
    Normal = 1,
    Prominent = 2
}

public enum BrinoRexNotificationKind
{
    Notification = 0,
    Reminder = 1,
    Message = 2,
    Alert = 3
}

public enum BrinoRexNotificationOrigin
{
    Local = 0,
    Remote = 1,
    System = 2
}

public enum BrinoRexNotificationAudience
{
    Device = 0,
    App = 1,
    User = 2
}

public enum BrinoRexNotificationActionStyle
{
    Neutral = 0,
    Primary = 1,
    Danger = 2
}
