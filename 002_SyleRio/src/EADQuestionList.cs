/*
 * Implements a question answered with a TMP dropdown whose options are the current-language texts
 * of the answer template items. The answer is the selected option's index as a string.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EADQuestionList : EADQuestionWidget
{
    [Header("Setup")]
    [SerializeField]
    private TMP_Dropdown _dropdown = null;

    public override void Init(EADQuestion question, bool isSingle)
    {
        base.Init(question, isSingle);

        List<string> options = new List<string>();

        for (int i = 0; i < _answerTemplate.Items.Count; i++)
        {
            options.Add(_answerTemplate.Items[i].Text.GetCurrentLangText());
        }

        // AddOptions appends, so this relies on Init running once on a dropdown with no options
        // already added.
        _dropdown.AddOptions(options);
    }

    public override Selectable GetSelectableInput()
    {
        return _dropdown;
    }

    public void SetValue(int index)
    {
        _dropdown.value = index;
    }

    public override bool IsInputValid()
    {
        // No check is made; whatever index the dropdown holds counts as an answer.
        return true;
    }

    public override string GetAnswer()
    {
        return _dropdown.value.ToString();
    }

    public override void AutocompleteAnswer(Dictionary<string, string> answers)
    {
        // A missing or unparsable answer falls back to index 0, the first option.
        int answer = 0;
        string answerValue = GetValueFromDictionary(answers);

        if (answerValue != null)
        {
            int.TryParse(answerValue, out answer);
        }

        _dropdown.value = answer;
    }
}
