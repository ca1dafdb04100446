/*
 * Exposes Application.Quit as an instance method that UI events can call.
 */
using UnityEngine;

public class QuitApp : MonoBehaviour
{
    public void Quit()
    {
        Application.Quit();
    }
}
