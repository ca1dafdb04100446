using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shows a toast notification. Nothing is drawn here: each notification is logged and kept in
/// Notifications, the latest last, with the time it was shown and how long it stays.
/// </summary>
public static class NotificationsManager
{
    public const string DefaultMessage = "Oops, something went wrong. Please try again later.";
    public const float DefaultSeconds = 5f;
    private const int MaxKept = 20;

    public class Notification
    {
        public NotificationType Type;
        public string Message;
        public float Seconds;
        public float ShownAt;
    }

    public static readonly List<Notification> Notifications = new List<Notification>();

    public static void ShowNotification(NotificationType type, string message = DefaultMessage, float seconds = DefaultSeconds)
    {
        Notifications.Add(new Notification
        {
            Type = type,
            Message = message,
            Seconds = seconds,
            ShownAt = Time.realtimeSinceStartup
        });

        // Only the latest notifications are kept; the oldest goes first.
        if (Notifications.Count > MaxKept)
        {
            Notifications.RemoveAt(0);
        }

        Debug.Log("Notification [" + type + ", " + seconds + "s]: " + message);
    }
}
