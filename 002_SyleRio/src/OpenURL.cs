using System;
using UnityEngine;
using UnityEngine.Networking;


public class OpenURL : MonoBehaviour
{
    /// <summary>
    /// Function used by ui widgets to open a URL in the browser.
    /// </summary>
    public void Open(string url)
    {
        OpenStatic(url);
    }

    /// <summary>
    /// url must not be null. Surrounding whitespace from data would otherwise reach the browser.
    /// </summary>
    public static void OpenStatic(string url)
    {
        //Always trim the URL string
        Application.OpenURL(url.Trim());
    }

}
