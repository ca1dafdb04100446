using System.Collections.Generic;
using UnityEngine.Events;

/// <summary>
/// Named events of a training session (OnTargetSelection, OnExerciseEnd, OnAnswerEnter, ...).
/// Listeners are called in the order they started listening; an event nobody listens to does
/// nothing.
/// </summary>
public static class VELVOLIOEventManager
{
    private static readonly Dictionary<string, UnityEvent> Events = new Dictionary<string, UnityEvent>();

    public static void StartListening(string eventName, UnityAction listener)
    {
        if (!Events.TryGetValue(eventName, out UnityEvent thisEvent))
        {
            thisEvent = new UnityEvent();
            Events.Add(eventName, thisEvent);
        }
        thisEvent.AddListener(listener);
    }

    public static void StopListening(string eventName, UnityAction listener)
    {
        if (Events.TryGetValue(eventName, out UnityEvent thisEvent))
        {
            thisEvent.RemoveListener(listener);
        }
    }

    public static void TriggerEvent(string eventName)
    {
        if (Events.TryGetValue(eventName, out UnityEvent thisEvent))
        {
            thisEvent.Invoke();
        }
    }
}
