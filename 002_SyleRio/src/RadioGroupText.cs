/*
 * Builds a list of radio options inside a ToggleGroup from localized texts, optionally led by a
 * "None" entry, and turns one option on at start.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(ToggleGroup))]
public class RadioGroupText : MonoBehaviour
{
    [Header("Radio Options")]
    [SerializeField]
    private GameObject _radioGroupOptionPrefab;
    [SerializeField]
    private Transform _optionContainer;

    private List<RadioGroupTextOption> _options;
    private bool _hasNoneOption = false;

    /// <summary>
    /// Option indices count the None entry: when it is present, None is 0 and radioOptions[0] is 1,
    /// and selectedIndex uses the same numbering.
    /// </summary>
    public void Init(MultiLanguageText[] radioOptions, int selectedIndex, Action<int> callback, bool hasNoneOption = false)
    {
        _options = new List<RadioGroupTextOption>();
        ToggleGroup optionContainer = GetComponent<ToggleGroup>();

        int offset = 0;

        _hasNoneOption = hasNoneOption;
        if (_hasNoneOption)
        {
            offset++;
            _options.Add(Instantiate(_radioGroupOptionPrefab, _optionContainer).GetComponent<RadioGroupTextOption>());
            _options[0].Init(optionContainer, "None", 0, callback);
        }

        for (int i = 0; i < radioOptions.Length; i++)
        {
            _options.Add(Instantiate(_radioGroupOptionPrefab, _optionContainer).GetComponent<RadioGroupTextOption>());
            _options[i + offset].Init(optionContainer, radioOptions[i].GetCurrentLangText(), i + offset, callback);
        }

        // All toggles are cleared first and then exactly one is turned on. Turning it on fires
        // that option's callback, so the caller is told the initial selection.
        for (int i = 0; i < _options.Count; i++)
        {
            _options[i].SetValue(false);
        }

        // A selectedIndex past the end falls back to the first option.
        if (_options.Count > selectedIndex)
        {
            _options[selectedIndex].SetValue(true);
        }
        else
        {
            if (_options.Count > 0)
            {
                _options[0].SetValue(true);
            }
        }
    }
}
