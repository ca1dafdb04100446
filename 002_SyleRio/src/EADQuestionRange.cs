/*
 * Shows the answer as a slider between the template's min and max, with two end labels and evenly
 * spaced step labels under it. Init sets the labels, the bounds and the start value. The answer is
 * the rounded text shown next to the slider, so it changes only through SetValue or UpdateValue,
 * not by moving the slider alone.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;
using TMPro;

#pragma warning disable 649

[RequireComponent(typeof(Selectable))]
public class EADQuestionRange : EADQuestionWidget
{
    [Header("Setup Text")]
    [SerializeField] private TMP_Text _label1;
    [SerializeField] private TMP_Text _label2;
    [SerializeField] private Slider _slider;
    [SerializeField] private TextMeshProUGUI _valueText;
    [SerializeField] private TextMeshProUGUI[] _sliderSteps;

    public override void Init(EADQuestion question, bool isSingle)
    {
        base.Init(question, isSingle);
        // The secondary title holds comma-separated end labels; only the first two parts are used,
        // and with fewer than two both labels are blank.
        string[] titleSeparation = question.TitleSecondary.GetCurrentLangText().Split(',');
        if (titleSeparation.Length >= 2)
        {
            _label1.text = titleSeparation[0];
            _label2.text = titleSeparation[1];
        }
        else
        {
            _label1.text = "";
            _label2.text = "";
        }

        _slider.minValue = _answerTemplate.TryGetMin(out int min) ? min : 0;
        // A missing bound becomes 0, so with no max the slider range ends at 0.
        _slider.maxValue = _answerTemplate.TryGetMax(out int max) ? max : 0;

        for (var i = 0; i < _sliderSteps.Length; i++)
        {
            var valueStep = (_slider.maxValue - _slider.minValue) / (_sliderSteps.Length - 1);
            var value = _slider.minValue + (i * valueStep);
            // Step labels are spread evenly over the range, and a label whose value is not a whole
            // number is left blank. Example: range 0 to 10 with five labels steps by 2.5 and shows
            // 0, blank, 5, blank, 10.
            _sliderSteps[i].text = value % 1 == 0 ? value.ToString("0") : "";
        }

        SetValue(min);
    }

    public override Selectable GetSelectableInput()
    {
        return GetComponent<Selectable>();
    }

    public void SetValue(float value)
    {
        HideError();

        _slider.value = value;
        // The display is rounded to a whole number, and GetAnswer returns that text.
        _valueText.text = value.ToString("0");
    }

    public override bool IsInputValid()
    {
        bool hasMin = _answerTemplate.TryGetMin(out int min);
        bool hasMax = _answerTemplate.TryGetMax(out int max);
        if (hasMin && hasMax && min > max)
            return true; //Close answer, dont validate it, since its wrong ICR

        if (hasMin && hasMax)
        {
            if (_slider.value < min || _slider.value > max)
            {
                ShowError($"Enter a value between {min} and {max}");
                return false;
            }
            else
                return true;
        }
        else if (hasMin)
        {
            if (_slider.value < min)
            {
                ShowError($"Value cannot be lower than {min}");
                return false;
            }
            else
                return true;
        }
        else if (hasMax)
        {
            if (_slider.value > max)
            {
                ShowError($"Value cannot be higher than {max}");
                return false;
            }
            else
                return true;
        }
        else
        {
            return true;
        }
    }

    /// <summary>
    /// Copies the slider's current position into the display text, which makes it the answer, and
    /// focuses the widget's own Selectable.
    /// </summary>
    public override void UpdateValue()
    {
        _valueText.text = _slider.value.ToString("0");
        this.GetComponent<Selectable>().Select();
    }

    public override string GetAnswer()
    {
        return _valueText.text;
    }

    public override void AutocompleteAnswer(Dictionary<string, string> answers)
    {
        string value = GetValueFromDictionary(answers);
        if (value != null)
        {
            var val = 0f;
            // A saved value that is not a number sets the slider to 0.
            float.TryParse(value, out val);
            SetValue(val);
        }
    }
}
