/*
 * Builds one pooled toggle per option string under a container whose first child is a template,
 * and keeps the chosen string in _answerValue, in the same way as the integer radio field.
 */
using System.Collections.Generic;
using UnityEngine;

public class InputFieldRadioString : InputFieldBase
{
    [SerializeField] private Transform _container;

    private string _answerValue;
    private Dictionary<string, ToggleHoverStyling> _options = new Dictionary<string, ToggleHoverStyling>();

    public void GenerateOptions(string[] options, string initialValue)
    {
        _options.Clear();

        // Clear out the template
        _container.GetChild(0).gameObject.SetActive(false);
        // Hides and unchecks leftover children past the options plus the template, for example
        // from index 4 on for three options.
        for (var i = options.Length+1; i < _container.childCount; i++)
        {
            _container.GetChild(i).gameObject.SetActive(false);
            _container.GetChild(i).GetComponent<ToggleHoverStyling>().isOn = false;
        }

        var hasValue = false;
        for (var i = 0; i < options.Length; i++)
        {
            var value = options[i];
            var tog = _container.PoolFirstChildGameObject(i).GetComponent<ToggleHoverStyling>();
            tog.Value = value;
            tog.Label = value;
            tog.OnValueChanged = (bool isOn) =>
            {
                if (!isOn)
                {
                    return;
                }

                _answerValue = value;
            };

            if (value == initialValue)
            {
                tog.isOn = true;
                _answerValue = value;
                hasValue = true;
            }

            tog.gameObject.SetActive(true);
            // Option strings are dictionary keys, so a duplicate option makes Add throw.
            _options.Add(value, tog);
        }

        if (!hasValue && _options.Count > 0)
        {
            // Without a match the first option is selected.
            _options[options[0]].isOn = true;
            _answerValue = options[0];
        }
    }

    public override void SetValue(string value)
    {
        if (_options.ContainsKey(value))
        {
            _options[value].isOn = true;
            return;
        }

        Debug.LogWarning("Missing toggle value: " + value);
    }

    public override string GetValue()
    {
        if (_options.Count == 0)
        {
            return "";
        }

        // Returns "" when no options exist; otherwise the last string chosen by a toggle or by
        // GenerateOptions.
        return _answerValue.ToString();
    }
}
