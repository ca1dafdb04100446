/*
 * Pairs a text label and an optional tooltip with any InputFieldBase, and passes value reads and
 * writes straight through to that field.
 */
using SyleRio.Tooltip;
using TMPro;
using UnityEngine;

public class LabelInputField : MonoBehaviour
{
    [SerializeField] private TMP_Text _label;
    [SerializeField] private InputFieldBase _inputField;
    [SerializeField] private TooltipHoverItem _tooltip;

    public string Instance { get; set; }
    
    private void Awake()
    {
        if (_tooltip != null)
        {
            // The tooltip stays hidden until SetTooltip gets non-blank text.
            _tooltip.gameObject.SetActive(false);
        }
    }

    public void SetLabel(string value)
    {
        _label.text = value;
    }

    public void SetTooltip(string value)
    {
        if (_tooltip == null)
        {
            Debug.LogWarning("Missing tooltip gameobject");
            return;
        }

        // Null, empty or whitespace text hides the tooltip, but the text is still assigned.
        _tooltip.gameObject.SetActive(!string.IsNullOrWhiteSpace(value));
        _tooltip.Text = value;
    }

    public void SetValue(string value)
    {
        _inputField.SetValue(value);
    }

    public string GetValue()
    {
        return _inputField.GetValue();
    }
}
