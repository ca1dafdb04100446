/*
 * One radio option: it shows a label and reports its index through a callback when its Toggle
 * turns on, including when SetValue turns it on.
 */
using TMPro;
using UnityEngine;
using System;
using UnityEngine.UI;

[RequireComponent(typeof(Toggle))]
public class RadioGroupTextOption : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField]
    private TextMeshProUGUI _text;

    private Toggle _toggle;

    /// <summary>
    /// Must run before SetValue, which uses the Toggle fetched here.
    /// </summary>
    public void Init(ToggleGroup toggleGroup, string text, int index, Action<int> callback)
    {
        _text.text = text;
        _toggle = GetComponent<Toggle>();
        _toggle.group = toggleGroup;
        _toggle.onValueChanged.AddListener((isOn) => OnSelect(isOn, callback, index));
    }

    public void OnSelect(bool isOn, Action<int> callback, int index)
    {
        // Turning off is ignored, so when a ToggleGroup switches options only the newly selected
        // index is reported.
        if (isOn && callback != null)
        {
            callback(index);
        }
    }

    public void SetValue(bool value)
    {
        _toggle.isOn = value;
    }
}
