/*
 * Shows a slider's value in a text label using the float's default formatting.
 */
using UnityEngine;
using UnityEngine.UI;

public class ColorSlider : MonoBehaviour
{
    public Text valueText;

    public void OnValueChanged(float value)
    {
        valueText.text = value.ToString();
    }
}
