/*
 * Collects a date range from two text fields that share one date format. Every value written into
 * a field is checked by ValidationUtils.ValidateDate and rewritten in _dateFormat, and a date that
 * fails is cleared to empty. The second field has its own error text and outlines, kept by
 * ShowError2 and HideError2 next to the base class's error state for the first field. The answer
 * is both dates joined with a comma, and AutocompleteAnswer splits a saved answer the same way. A
 * calendar popup can fill either field, chosen by index.
 */
using System;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine;
using TMPro;

#pragma warning disable 649

public class EADQuestionRangeDate : EADQuestionWidget
{
    [Header("Setup")]
    [SerializeField] private TMP_InputField _answer;
    [SerializeField] private TMP_InputField _answer2;
    /// <summary>
    /// The quoted slashes are literal, so the culture's date separator never replaces them.
    /// </summary>
    [SerializeField] private string _dateFormat = "MM'/'dd'/'yyyy";
    [SerializeField] private TextMeshProUGUI _errorMessageUI2;
    [SerializeField] private Outline[] _answerOutlines2;

    [SerializeField] private GameObject _calendarPopup;

    public override void Init(EADQuestion question, bool isSingle)
    {
        base.Init(question, isSingle);
        SetValue("");
        SetValue2("");
    }

    public override Selectable GetSelectableInput()
    {
        return _answer;
    }

    public void SetValue(string value)
    {
        HideError();
        // Invalid or empty input becomes an empty field rather than being kept as typed.
        _answer.text = ValidateValue(value);
    }

    public void SetValue(DateTime date)
    {
        HideError();
        _answer.text = date.ToString(_dateFormat);
    }

    public void SetValue2(string value)
    {
        HideError2();
        _answer2.text = ValidateValue(value);
    }

    public void SetValue2(DateTime date)
    {
        HideError2();
        _answer2.text = date.ToString(_dateFormat);
    }

    private string ValidateValue(string value)
    {
        DateTime date;

        if (IsInputValid(value, out date))
        {
            return date.ToString(_dateFormat);
        }
        else
        {
            return "";
        }
    }

    /// <summary>
    /// Both fields are checked and each shows its own error, so one bad field does not hide the
    /// error of the other; the example in the message is today's date in _dateFormat.
    /// </summary>
    public override bool IsInputValid()
    {
        bool isValid = IsInputValid(_answer.text, out DateTime date);
        if (!isValid)
            ShowError($"Select a date (e.g. {DateTime.Now.ToString(_dateFormat)})");
        bool isValid2 = IsInputValid(_answer2.text, out date);
        if (!isValid2)
            ShowError2($"Select a date (e.g. {DateTime.Now.ToString(_dateFormat)})");

        return isValid && isValid2;
    }

    public bool IsInputValid(string value, out DateTime dateTime)
    {
        return ValidationUtils.ValidateDate(value, out dateTime);
    }

    void ShowError2(string errorMessage)
    {
        if (_errorMessageUI2 != null)
        {
            _errorMessageUI2.text = errorMessage;
        }

        if (_answerOutlines2.Length > 0)
        {
            for (int i = 0; i < _answerOutlines2.Length; i++)
            {
                _answerOutlines2[i].effectColor = _errorColor;
            }
        }
    }

    void HideError2()
    {
        if (_errorMessageUI2 != null)
        {
            _errorMessageUI2.text = "";
        }

        if (_answerOutlines2.Length > 0)
        {
            for (int i = 0; i < _answerOutlines2.Length; i++)
            {
                _answerOutlines2[i].effectColor = _defaultAnswerColor;
            }
        }
    }

    public override void UpdateValue()
    {
        SetValue(_answer.text);
        SetValue2(_answer2.text);
    }

    public override string GetAnswer()
    {
        // Either half may be empty; the comma is always added, so AutocompleteAnswer can split on
        // it.
        return _answer.text + "," + _answer2.text;
    }

    /// <summary>
    /// Any index other than 0 refers to the second field.
    /// </summary>
    public string GetAnswerFromCalendar(int index)
    {
        if (index == 0)
            return _answer.text;
        else
            return _answer2.text;
    }

    public override void AutocompleteAnswer(Dictionary<string, string> answers)
    {
        string value = GetValueFromDictionary(answers);
        if (value == null)
            return;

        // A saved answer with no comma fills only the first field; parts after the second are
        // ignored.
        string[] values = value.Split(',');
        if (values.Length > 0)
        {
            SetValue(values[0]);
        }
        if (values.Length > 1)
        {
            SetValue2(values[1]);
        }
    }

    public void ShowCalendar(int index)
    {
        // The popup is placed under the nearest parent Canvas, so this widget must sit inside one.
        var popup = Instantiate(_calendarPopup, gameObject.GetComponentInParent<Canvas>().transform);
        var calendarDropdown = popup.GetComponent<CalendarPopup>();

        // The callback writes the picked date into the field chosen by index, and the field's
        // current text is passed on as the starting value.
        calendarDropdown.Init(date => {
            if (index == 0)
                SetValue(date);
            else
                SetValue2(date);
            }, GetAnswerFromCalendar(index));
    }
}
