/// <summary>
/// Kind of a toast shown through NotificationsManager.
/// </summary>
public enum NotificationType
{
    ERROR,
    WARNING,
    SUCCESS
}

/// <summary>
/// Accent of a confirm popup. Hidden shows the popup without a warning accent.
/// </summary>
public enum WarningColor
{
    Yellow,
    Red,
    Hidden
}
