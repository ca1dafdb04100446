/*
 * Sends analytics events: each public method passes a payload to the generic LogEvent, which
 * serializes it and posts it to Account/LogEvent through a DataManager coroutine.
 */
using UnityEngine;

public class AnalyticsManager
{
    private static void LogEvent<T>(string type, T data)
    {
        // A null payload, as sent by LogEvent(string), becomes an empty JSON object.
        string dataString = data == null ? "{}" : JsonUtility.ToJson(data);
        DataManager.Instance.RunCoroutine(APIUtils.POST_API_Call<string>(DataManager.Instance, $"Account/LogEvent&type={type}", dataString, null, null, null, false, true));
    }

    public static void LogEvent(string type)
    {
        LogEvent<string>(type, null);
    }

    public static void LogDevice()
    {
        LogEvent("device_info", new AnalyticsEvents.DeviceInfo());
    }

    public static void LogOnboarding(AnalyticsEvents.OnboardingEvent evt)
    {
        LogEvent("onboarding", evt);
    }
}
