/*
 * Shows a numeric answer as a text field with step buttons and keeps the value inside the
 * template's optional min and max. SetType must run before any value is set, because it fixes the
 * number mode, widens the field and sets the first value. Every later change goes through
 * SetValue: ValidateValue clamps the value, enables or disables the step buttons and truncates
 * integers, and then the field text is rewritten. The answer is read from _answerValue, not from
 * the field text, so typed text counts only after UpdateValue parses it back.
 */
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;
using TMPro;

#pragma warning disable 649
public class EADQuestionNumber : EADQuestionWidget {
    [Header("Setup Text")]
    [SerializeField] private TMP_InputField _answer;
    [SerializeField] private Button _decreaseBtn;
    [SerializeField] private Button _increaseBtn;
    private NumberType _numberType;
    /// <summary>
    /// The clamped and, for integer mode, truncated value; GetAnswer and IsInputValid read it, and
    /// the step buttons step it by one.
    /// </summary>
    private double _answerValue;

    public override void Init(EADQuestion question, bool isSingle)
    {
        base.Init(question, isSingle);
    }

    public override Selectable GetSelectableInput()
    {
        return _answer;
    }

    public void SetType(NumberType numberType)
    {
        _numberType = numberType;

        int nrSpaces;

        // Width in characters: digits of max, plus one for a sign when there is no min or min is
        // negative, plus three in Numeric mode. Example: max 100, min -5, Numeric gives 3 + 1 + 3
        // = 7.
        nrSpaces = _answerTemplate.TryGetMax(out int max) ? max.ToString().Length : 0;

        if (!_answerTemplate.TryGetMin(out int min) || min < 0)
            nrSpaces++;

        if (_numberType == NumberType.Numeric)
        {
            nrSpaces += 3; //for the .00
        }
        
        if (nrSpaces > 1)
        {
            RectTransform t = _answer.GetComponent<RectTransform>();
            // Each character beyond the first adds 10 units of width, so the 7 characters above
            // add 60.
            t.sizeDelta = new Vector2(t.sizeDelta.x + ((nrSpaces - 1) * 10), t.sizeDelta.y);
        }

        // The first value is min if it is positive, else 0; a negative min still starts at 0.
        SetValue(Mathf.Max(0, min));
    }

    public void DecreaseValue()
    {
        SetValue(_answerValue - 1);
    }

    public void IncreaseValue()
    {
        SetValue(_answerValue + 1);
    }

    public void SetValue(double value)
    {
        HideError();

        // Clamping comes before truncation, so in integer mode 2.7 with max 10 becomes 2, and -2.7
        // becomes -2 because the cast truncates toward zero.
        _answerValue = ValidateValue(value);
        if (_numberType == NumberType.Numeric)
        {
            _answer.text = _answerValue.ToString("0.00");
        }
        else
        {
            _answer.text = _answerValue.ToString("0");
        }

        // Zeroing both offsets makes the text component fill the input's rect again after the text
        // changes.
        var temp = _answer.textComponent.GetComponent<RectTransform>();
        temp.offsetMin = new Vector2(0, 0);
        temp.offsetMax = new Vector2(0, 0);

        PointerCursor.Instance.AssignHoverEventsToChildren(transform);
    }

    /// <summary>
    /// Each call also sets both step buttons: decrease is disabled once the value is at or below
    /// min, and increase once it is at or above max.
    /// </summary>
    double ValidateValue(double value)
    {
        if (_answerTemplate.TryGetMin(out int min) && value <= min)
        {
            value = min;
            _decreaseBtn.interactable = false;
        }
        else
        {
            _decreaseBtn.interactable = true;
        }
        if (_answerTemplate.TryGetMax(out int max) && value >= max)
        {
            value = max;
            _increaseBtn.interactable = false;
        }
        else
        {
            _increaseBtn.interactable = true;
        }

        if (_numberType != NumberType.Numeric)
        {
            value = (int)value;
        }
        return value;
    }

    public override bool IsInputValid()
    {
        bool hasMin = _answerTemplate.TryGetMin(out int min);
        bool hasMax = _answerTemplate.TryGetMax(out int max);
        if (hasMin && hasMax && min > max)
        {
            return true; //Close answer, dont validate it, since its wrong ICR
        }

        var decimalDisplay = "";
        if (_numberType == NumberType.Numeric)
        {
            decimalDisplay = "0.00";
        }
        else
        {
            decimalDisplay = "0";
        }

        // ValidateValue already clamps the stored value, so these branches mostly catch values
        // that came from outside the clamp.
        if (hasMin && hasMax)
        {
            if (_answerValue < min || _answerValue > max)
            {
                ShowError($"Enter a value between {min.ToString(decimalDisplay)} "
                    + $"and {max.ToString(decimalDisplay)}");

                return false;
            }
            else
                return true;
        }
        else if (hasMin)
        {
            if (_answerValue < min)
            {
                ShowError($"Value cannot be lower than {min.ToString(decimalDisplay)}");
                return false;
            }
            else
                return true;
        }
        else if (hasMax)
        {
            if (_answerValue > max)
            {
                ShowError($"Value cannot be higher than {max.ToString(decimalDisplay)}");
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

    public override void UpdateValue()
    {
        double currentValue = 0;
        // When parsing fails TryParse leaves 0, so text that is not a number resets the field to
        // 0, or to the clamped bound.
        double.TryParse(_answer.text, out currentValue);
        SetValue(currentValue);
    }

    public override string GetAnswer()
    {
        // Integer answers are formatted with no decimals; Numeric ones use the default double
        // formatting of the current culture, so they may show more or fewer than two decimals.
        if (_numberType != NumberType.Numeric)
        {
            return string.Format("{0:0}", _answerValue);
        }
        else
        {
            return _answerValue.ToString();
        }
    }

    public override void AutocompleteAnswer(Dictionary<string, string> answers)
    {
        string value = GetValueFromDictionary(answers);
        if (value == null)
            return;

        double val = 0;
        // A saved value that is not a number becomes 0 before clamping.
        double.TryParse(value, out val);
        SetValue(val);
    }
}
