/*
 * Wraps a toggle with a title, a remaining-count label and a tooltip, and runs a selection
 * callback whenever it turns on, whether set from code or clicked.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class RoleLicenseToggle : MonoBehaviour
{
    [Header("Canvas Group")]
    [SerializeField]
    private Toggle _toggle;
    [SerializeField]
    private TMP_Text _label;
    [SerializeField]
    private TMP_Text _remaining;
    [SerializeField]
    private SyleRio.Tooltip.TooltipHoverItem _tooltip;

    private Action _onSelect;

    /// <summary>
    /// Setting true invokes the callback even if it was already on; setting false invokes nothing.
    /// </summary>
    public bool IsOn
    {
        get => _toggle.isOn;
        set
        {
            _toggle.isOn = value;
            if (_toggle.isOn)
            {
                _onSelect?.Invoke();
            }
        }
    }

    public void Init(string title, string remaining, string info, ToggleGroup toggleGroup, Action onSelect)
    {
        _label.text = title;
        _remaining.text = "(" + remaining + ")";
        _tooltip.Text = info;
        _toggle.group = toggleGroup;
        _onSelect = onSelect;

        // Clicks go through IsOn so clicked and code selections share one callback; each Init call
        // adds another listener.
        _toggle.onValueChanged.AddListener((bool value) =>
        {
            IsOn = value;
        });
    }
}
