/*
 * Inverts the assigned UI Toggle's on state each time Toggle is called.
 */
using UnityEngine;

public class ToggleToggle : MonoBehaviour
{
    public UnityEngine.UI.Toggle _Toggle;

    public void Toggle()
    {
        _Toggle.isOn = !_Toggle.isOn;
    }
}
