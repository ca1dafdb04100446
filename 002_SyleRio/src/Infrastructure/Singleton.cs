using System.Collections;
using UnityEngine;

/// <summary>
/// Base of the managers that live once in a scene. Instance finds the object in the scene on first
/// use and keeps it; it is null while no such object exists, and none is created for it. The base
/// declares no Awake, so subclasses keep their own.
/// </summary>
public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    private static T _instance;

    public static T Instance
    {
        get
        {
            // A destroyed instance compares equal to null, so the next use looks again.
            if (_instance == null)
            {
                _instance = FindObjectOfType<T>();
            }
            return _instance;
        }
    }

    /// <summary>
    /// Runs a coroutine on this object, for callers that are not MonoBehaviours or may be disabled
    /// or destroyed before the coroutine ends.
    /// </summary>
    public void RunCoroutine(IEnumerator coroutine)
    {
        StartCoroutine(coroutine);
    }
}
