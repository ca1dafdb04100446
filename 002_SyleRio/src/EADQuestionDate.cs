/*
 * Implements a date question widget. Text typed into the input, or a date picked in a calendar
 * popup, is parsed by ValidationUtils.ValidateDate and rewritten in _dateFormat; the field is
 * emptied when parsing fails.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EADQuestionDate : EADQuestionWidget
{
    [Header("Setup")]
    [SerializeField]
    private string _dateFormat = "MM'/'dd'/'yyyy";
    [SerializeField]
    private TMP_InputField _answer = null;
    [SerializeField]
    private GameObject _calendarPopup = null;

    private string _answerValue;
    
    public override void Init(EADQuestion question, bool isSingle)
    {
        base.Init(question, isSingle);
        SetValue("");
    }
        
    public override Selectable GetSelectableInput()
    {
        return _answer;
    }

    public void SetValue(string value)
    {
        HideError();
        // Unparsable input clears the field instead of being kept, and the error only appears when
        // IsInputValid runs.
        _answerValue = ValidateValue(value);
        _answer.text = _answerValue;
    }

    public void SetValue(DateTime date)
    {
        HideError();
        // This overload skips parsing and leaves _answerValue unchanged; GetAnswer reads the input
        // text instead.
        _answer.text = date.ToString(_dateFormat);
    }

    private string ValidateValue(string value)
    {
        DateTime date = DateTime.Now;

        if (IsInputValid(value, out date))
        {
            return date.ToString(_dateFormat);
        }
        else
        {
            return "";
        }
    }

    public override bool IsInputValid()
    {
        DateTime date = DateTime.Now;
        bool valid = IsInputValid(_answer.text, out date);

        if (!valid)
        {
            // The example in the message is today's date in the configured format.
            ShowError("Select a date (e.g. " + DateTime.Now.ToString(_dateFormat) + ")");
        }
        
        return valid;
    }

    public bool IsInputValid(string value, out DateTime dateTime)
    {
        return ValidationUtils.ValidateDate(value, out dateTime);
    }

    public override void UpdateValue()
    {
        // Parses what the user typed again, so the field is normalised to _dateFormat.
        SetValue(_answer.text);
    }

    public override string GetAnswer()
    {
        return _answer.text;
    }

    public override void AutocompleteAnswer(Dictionary<string, string> answers)
    {
        string answer = GetValueFromDictionary(answers);

        if (answer != null)
        {
            SetValue(answer);
        }
    }
    public void ShowCalendar()
    {
        GameObject item = Instantiate(_calendarPopup, gameObject.GetComponentInParent<Canvas>().transform);
        // The popup is parented to the enclosing Canvas and receives the current text as its
        // starting value.
        item.GetComponent<CalendarPopup>().Init(date => { SetValue(date); }, GetAnswer());
    }
}
