using System;
using UnityEngine;

/// <summary>
/// The data sent with analytics events (Account/LogEvent), as JsonUtility writes it.
/// </summary>
public static class AnalyticsEvents
{
    /// <summary>
    /// The device the app runs on, read when the event is made.
    /// </summary>
    [Serializable]
    public class DeviceInfo
    {
        public string platform;
        public string operatingSystem;
        public int processorCount;
        /// <summary>
        /// Memory in megabytes.
        /// </summary>
        public int systemMemorySize;
        public int screenWidth;
        public int screenHeight;

        public DeviceInfo()
        {
            platform = Application.platform.ToString();
            operatingSystem = SystemInfo.operatingSystem;
            processorCount = Environment.ProcessorCount;
            systemMemorySize = (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
            screenWidth = Screen.width;
            screenHeight = Screen.height;
        }
    }

    /// <summary>
    /// A step of an onboarding sequence being opened or closed. Trigger is the sequence, Action
    /// "Open" or "Close".
    /// </summary>
    [Serializable]
    public class OnboardingEvent
    {
        public string Trigger;
        public string Action;
        public int Step;
    }
}
