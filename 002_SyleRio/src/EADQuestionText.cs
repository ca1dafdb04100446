/*
 * A free-text question. Values are trimmed and cut to the template's maximum length before they
 * reach the input field, and validation requires non-blank text within that maximum.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EADQuestionText : EADQuestionWidget
{
    [Header("Setup Text")] 
    [SerializeField]
    private TMP_InputField _answer;
    private string _answerValue;

    public override void Init(EADQuestion question, bool isSingle)
    {
        base.Init(question, isSingle);
        // With no maximum the limit is 0, which TextMeshPro treats as no limit.
        _answer.characterLimit = _answerTemplate.TryGetMax(out int max)  ? max : 0;
        string answerPlaceholder = question.Placeholder != null ? question.Placeholder.GetCurrentLangText() : "";
        if (!string.IsNullOrWhiteSpace(answerPlaceholder))
            _answer.placeholder.GetComponent<TMP_Text>().text = answerPlaceholder;
        SetValue("");
    }

    public override Selectable GetSelectableInput()
    {
        return _answer;
    }

    public void SetValue(string value)
    {
        HideError();
        // Example: with a maximum of 5, "  abcdefg " is trimmed to "abcdefg" and then cut to
        // "abcde".
        _answerValue = ValidateValue(value.Trim());
        _answer.text = _answerValue;
    }

    private string ValidateValue(string value)
    {
        if (_answerTemplate.TryGetMax(out int max) && value.Length > max)
            value = value.Substring(0, max);
        return value;
    }

    public override bool IsInputValid()
    {
        bool isValid = _answer.text.Trim() != "" && (!_answerTemplate.TryGetMax(out int max) || _answer.text.Length <= max);
        if (!isValid)
            ShowError("Cannot be empty");
        return isValid;
    }

    public override void UpdateValue()
    {
        // Sends the raw field text back through SetValue, so trimming and truncation apply before
        // GetAnswer reads the field.
        SetValue(_answer.text);
    }

    public override string GetAnswer()
    {
        return _answer.text;
    }

    public override void AutocompleteAnswer(Dictionary<string, string> answers)
    {
        string value = GetValueFromDictionary(answers);
        // A blank Instance yields an empty string here, which clears the field.
        if (value != null)
            SetValue(value);
    }
}
