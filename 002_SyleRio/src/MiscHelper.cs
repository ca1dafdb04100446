/*
 * Helpers for finding components in the active scene and for building short timezone labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

public class MiscHelper
{
    /// <summary>
    /// Searches only the active scene's root objects and their children, inactive ones included, so
    /// objects in other loaded scenes are not found.
    /// </summary>
    public static List<T> FindObjectsOfTypeIncludingDisabled<T>()
    {
        Scene scene = SceneManager.GetActiveScene();
        GameObject[] rootGameObjects = scene.GetRootGameObjects();
        List<T> results = new List<T>();
        foreach (GameObject go in rootGameObjects)
        {
            T[] arr = go.GetComponentsInChildren<T>(true);
            results.AddRange(arr);
        }
        return results;
    }


    /// <summary>
    /// Returns the readable version of the timezone, ie. using UTC+2 instead of EDT+2
    /// </summary>
    public static string GetBestTimezoneFormat(string timezone, string UTCOffset)
    {
        string[] prettyNames = new string[4] { "EST", "PST", "CST", "MST" };
        timezone = timezone.ToUpper().Trim();

        if (prettyNames.Contains(timezone))
        {
            return timezone;
        }
        else
        {
            // ("EDT", "-04:00") gives "UTC-4". An offset like "+05:30" keeps its minutes and gives
            // "UTC+5:30".
            return "UTC" + UTCOffset.Replace(":00", "").Replace("+0", "+").Replace("-0", "-");
        }
    }
}
