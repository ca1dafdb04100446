/*
 * Shows a count on a slider and a label, filling the slider by currentValue / maxValue but never
 * below a minimum fraction unless the count is zero.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SliderWidget : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField]
    private Slider _slider;
    [SerializeField]
    private TMP_Text _label;

    [Header("Settings")]
    [SerializeField]
    private Color _defaultColor = new Color(0.153f, 0.216f, 0.278f);
    [SerializeField]
    private Color _emptyColor = new Color(1f, 1f, 1f, 0.4f);
    [SerializeField]
    private float _minimumSliderValue = 0.25f;

    public void SetValue(int currentValue, int maxValue)
    {
        // e.g. 1 of 10 gives 0.1, clamped up to 0.25, while 0 leaves the slider empty and the
        // label takes the empty colour.
        _slider.value = currentValue == 0 ? 0 : Mathf.Clamp((float)currentValue / maxValue, _minimumSliderValue, 1);
        _label.text = currentValue.ToString();
        _label.color = currentValue == 0 ? _emptyColor : _defaultColor;
    }
}
