using System;
using SyleRio.Tooltip;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// One stat card on the org home page: label and value, an optional description shown on hover,
/// and an optional click action (a card without one is not clickable).
/// </summary>
public class OrgStatCard : MonoBehaviour
{
    [Header("Setup")]
    [SerializeField] private TMP_Text _label;
    [SerializeField] private TMP_Text _value;
    [SerializeField] private Button _button;
    [SerializeField] private GameObject _descriptionIcon;
    [SerializeField] private TooltipHoverItem _descriptionTooltip;

    public void Init(string label, string value, string description, Action onClick)
    {
        _label.text = label;
        _value.text = value;

        bool hasDescription = !string.IsNullOrWhiteSpace(description);
        if (_descriptionIcon != null)
        {
            _descriptionIcon.SetActive(hasDescription);
        }
        if (_descriptionTooltip != null)
        {
            _descriptionTooltip.Text = description;
            _descriptionTooltip.IsHoverable = hasDescription;
        }

        // Cards are refreshed with new data, so the old action goes first.
        _button.onClick.RemoveAllListeners();
        _button.interactable = onClick != null;
        if (onClick != null)
        {
            _button.onClick.AddListener(() => { onClick(); });
        }
    }
}
