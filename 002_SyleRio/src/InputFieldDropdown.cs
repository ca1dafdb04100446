/*
 * Fills a TMP dropdown from option strings and maps the selected row back to a stored key, so the
 * label shown and the value returned can differ.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class InputFieldDropdown : InputFieldBase
{
    [SerializeField] private TMP_Dropdown _dropdown;

    /// <summary>
    /// Each pair holds the stored key and the label shown, in the same order as the dropdown rows,
    /// so a row index reads back its key.
    /// </summary>
    private List<KeyValuePair<string, string>> _options = new List<KeyValuePair<string, string>>();
    private int _answerValue = 0;

    public Action OnToggleOn { get; set; }

    public void GenerateOptions(string[] options, string initialValue)
    {
        _options.Clear();
        _dropdown.ClearOptions();

        foreach (var option in options)
        {
            var key = option;
            var value = option;

            // Format is [DisplayValue](Value)
            if (option.StartsWith("[") && option.EndsWith(")"))
            {
                // Example "[Yes](1)": splitting on the parentheses gives "[Yes]", "1", "", so the
                // key is "1"; splitting on the brackets gives "", "Yes", "(1)", so the label is
                // "Yes".
                var valueBlock = option.Split('(', ')');
                var labelBlock = option.Split('[', ']');

                if (valueBlock.Length >= 2)
                {
                    key = valueBlock[1];
                }
                
                if (labelBlock.Length >= 2)
                {
                    value = labelBlock[1];
                }
            }
            
            _options.Add(new KeyValuePair<string, string>(key, value));
            
            _dropdown.options.Add(new TMP_Dropdown.OptionData(value));
            
            if (key == initialValue)
            {
                _dropdown.value = _options.Count - 1;
            }
        }

        // Keeps the index non-negative when no option matched the initial value.
        if (_dropdown.value < 0)
        {
            _dropdown.value = 0;
        }

        _dropdown.RefreshShownValue();
    }

    public override void SetValue(string value)
    {
        for (var i = 0; i < _options.Count; i++)
        {
            if (_options[i].Key == value)
            {
                _dropdown.value = i;
                return;
            }
        }

        Debug.LogWarning("Missing toggle value: " + value);
    }

    public override string GetValue()
    {
        if (_options.Count == 0)
        {
            return "";
        }

        return _options[_dropdown.value].Key;
    }
}
