/*
 * Shows one of two control-hint objects and hides the other: true shows the sustain set, false the
 * normal set.
 */
using UnityEngine;

public class KeyboardControlsOverlay : MonoBehaviour
{
    [SerializeField] private GameObject _normalControls;
    [SerializeField] private GameObject _sustainControls;
    
    public void ToggleSustainControls(bool value)
    {
        _normalControls.SetActive(!value);
        _sustainControls.SetActive(value);
    }

}
