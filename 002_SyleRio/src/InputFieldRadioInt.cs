/*
 * Builds one toggle per integer from min to max inside a container whose first child is a
 * template, and keeps the selected number in _answerValue. Later selection changes reach
 * _answerValue only through the OnValueChanged callback each toggle gets; GenerateOptions sets it
 * directly for the initial choice.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class InputFieldRadioInt : InputFieldBase
{
    [SerializeField] private Transform _container;

    [SerializeField] private int _min;
    [SerializeField] private int _max;
    private int _answerValue = 0;
    private Dictionary<int, ToggleHoverStyling> _options = new Dictionary<int, ToggleHoverStyling>();

    void Start()
    {
        if (_min > _max)
        {
            _min = _max;
            Debug.LogWarning("The minimum value is greater than the maximum. Setting min to the same as max");
        }
    }

    public void GenerateOptions(int min, int max, string initialValue, Action<bool, string> onClick = null)
    {
        _options.Clear();
        _min = min;
        _max = max;

        // Clear out the template
        _container.GetChild(0).gameObject.SetActive(false);
        // With min 1 and max 5 there are five options, so children from index 6 on are hidden and
        // switched off, leaving the template at 0 and slots 1 to 5.
        for (var i = (max - min) + 2; i < _container.childCount; i++)
        {
            _container.GetChild(i).gameObject.SetActive(false);
            _container.GetChild(i).GetComponent<ToggleHoverStyling>().isOn = false;
        }

        var hasValue = false;
        for (var i = _min; i <= _max; i++)
        {
            // A copy made on each pass, so each callback records its own number.
            var value = i;
            var tog = _container.PoolFirstChildGameObject(i - _min).GetComponent<ToggleHoverStyling>();
            tog.Value = value.ToString();
            tog.Label = value.ToString();
            tog.OnClick = onClick;
            tog.OnValueChanged = (bool isOn) =>
            {
                if (!isOn)
                {
                    return;
                }

                _answerValue = value;
            };

            if (i.ToString() == initialValue)
            {
                tog.isOn = true;
                _answerValue = value;
                hasValue = true;
            }

            tog.gameObject.SetActive(true);
            _options.Add(i, tog);
        }

        // Without a matching initial value the highest number is selected, for example 5 for a 1–5
        // range.
        if (!hasValue && _options.Count > 0)
        {
            _options[_max].isOn = true;
            _answerValue = _max;
        }
    }

    public override void SetValue(string value)
    {
        // Text that cannot be parsed becomes 0, which only selects something when 0 is in range.
        int.TryParse(value, out int parseResult);
        SetValue(parseResult);
    }

    public void SetValue(int value)
    {
        if (_options.ContainsKey(value))
        {
            // Only switches the toggle on; _answerValue follows through the toggle's callback.
            _options[value].isOn = true;
            return;
        }

        Debug.LogWarning($"Missing toggle value: {value}");
    }

    public int GetValueInt()
    {
        return _answerValue;
    }

    public override string GetValue()
    {
        if (_options.Count == 0)
        {
            return "";
        }

        return _answerValue.ToString();
    }
}
